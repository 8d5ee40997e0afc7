/*
 * Turns TGA bytes into a readable RGBA32 Texture2D with mipmaps. Decode reads the 18-byte header
 * and accepts only images without a colour map, either 24- or 32-bit truecolor or 8-bit grayscale,
 * raw or run-length encoded. It then walks the pixel packets and fills an array in Unity's
 * bottom-up row order, with ReadPixel converting each stored pixel to a Color32. Unsupported
 * headers throw FormatException.
 */
using System;
using UnityEngine;

namespace Synotia.JediArena.Runtime.TextureManagement
{
    /// <summary>
    /// Dekodiert TGA-Dateien (8-, 24- und 32-Bit, optional RLE-komprimiert)
    /// in eine Unity-Texture2D.
    /// </summary>
    public static class TgaDecoder
    {
        private const int k_HeaderSize = 18;
        private const int k_ImageTypeTruecolor = 2;
        private const int k_ImageTypeGrayscale = 3;
        private const int k_RleFlag = 8;
        private const int k_OriginTopFlag = 32;
        private const int k_RlePacketFlag = 128;
        private const int k_RleCountMask = 127;

        public static Texture2D Decode(byte[] data)
        {
            if (data.Length < k_HeaderSize)
            {
                throw new FormatException("TGA-Header unvollstaendig");
            }

            int idLength = data[0];
            byte colorMapType = data[1];
            int imageType = data[2];
            // Width and height are little-endian 16-bit values, e.g. bytes 0x00, 0x02 give 512.
            int width = data[12] | (data[13] << 8);
            int height = data[14] | (data[15] << 8);
            // Bits per pixel divided by 8, so 24 gives 3 and 32 gives 4; other depths fail the
            // check below.
            int bytesPerPixel = data[16] / 8;
            bool originTop = (data[17] & k_OriginTopFlag) != 0;

            bool isRle = (imageType & k_RleFlag) != 0;
            // Clearing the RLE bit maps type 10 to 2 and 11 to 3, so compressed and raw images
            // share one check.
            int baseType = imageType & ~k_RleFlag;

            bool isSupported = colorMapType == 0 &&
                               ((baseType == k_ImageTypeTruecolor && (bytesPerPixel == 3 || bytesPerPixel == 4)) ||
                                (baseType == k_ImageTypeGrayscale && bytesPerPixel == 1));

            if (!isSupported || width == 0 || height == 0)
            {
                throw new FormatException(
                    $"TGA-Variante nicht unterstuetzt (Typ {imageType}, {bytesPerPixel * 8} Bit, {width}x{height})");
            }

            Color32[] pixels = new Color32[width * height];
            // Pixel data starts after the header and the image ID field, whose length is in byte
            // 0; colour maps are rejected, so none lies in between.
            int offset = k_HeaderSize + idLength;
            int pixelIndex = 0;

            while (pixelIndex < pixels.Length)
            {
                int runLength = 1;
                bool isRlePacket = false;

                if (isRle)
                {
                    // The low seven bits hold the count minus one and the high bit marks a repeat
                    // packet, e.g. 0x83 gives four copies of one pixel and 0x03 gives four
                    // distinct pixels.
                    byte packetHeader = data[offset++];
                    runLength = (packetHeader & k_RleCountMask) + 1;
                    isRlePacket = (packetHeader & k_RlePacketFlag) != 0;
                }

                Color32 color = default;

                // The pixelIndex bound stops a packet that runs past the image end from writing
                // beyond the array.
                for (int i = 0; i < runLength && pixelIndex < pixels.Length; pixelIndex++, i++)
                {
                    // A repeat packet reads its single pixel once and reuses it; raw packets and
                    // uncompressed data read one pixel per step.
                    if (!isRlePacket || i == 0)
                    {
                        color = ReadPixel(data, offset, bytesPerPixel);
                        offset += bytesPerPixel;
                    }

                    int sourceRow = pixelIndex / width;
                    // Unity's row 0 is the bottom, so top-origin images are flipped: with height
                    // 4, source row 0 lands in row 3.
                    int destRow = originTop ? height - 1 - sourceRow : sourceRow;
                    pixels[destRow * width + (pixelIndex % width)] = color;
                }
            }

            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true);
            texture.SetPixels32(pixels);
            // The texture stays readable, so its pixels can still be read on the CPU after upload.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            return texture;
        }

        private static Color32 ReadPixel(byte[] data, int offset, int bytesPerPixel)
        {
            // Grayscale copies its one byte into all three colour channels at full opacity.
            if (bytesPerPixel == 1)
            {
                byte gray = data[offset];
                return new Color32(gray, gray, gray, 255);
            }

            // TGA speichert Farben in der Reihenfolge B, G, R(, A)
            byte alpha = bytesPerPixel == 4 ? data[offset + 3] : (byte)255;
            return new Color32(data[offset + 2], data[offset + 1], data[offset], alpha);
        }
    }
}
