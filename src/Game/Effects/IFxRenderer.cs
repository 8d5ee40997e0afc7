/*
 * Rendering contract the effects code draws through. Shader and model names are first registered
 * to get integer handles, and these handles are then passed to the draw calls. The draw calls
 * cover sprites, oriented quads, lines, electricity bolts, cylinders, polygons, lights and model
 * instances. Most of them take a shader handle, a shader time and a packed Color32 tint, and all
 * shader-based calls except AddPoly also take a depth-hack switch.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    public interface IFxRenderer
    {
        int RegisterShader(string shaderName);
        int RegisterModel(string modelPath);
        void AddSprite(int shader, float shaderTime, Vector3 origin, float radius, float rotation, Color32 rgba, bool depthHack);
        void AddOrientedQuad(int shader, float shaderTime, Vector3 origin, Vector3 normal, float radius, float rotation, Color32 rgba, bool depthHack);
        void AddLine(int shader, float shaderTime, Vector3 start, Vector3 end, float radius, Color32 rgba, bool depthHack);
        void AddElectricity(int shader, float shaderTime, Vector3 start, Vector3 end, float radius, float chaos, int seed, bool tapered, float growPercent, Color32 rgba, bool depthHack);
        void AddCylinder(int shader, float shaderTime, Vector3 bottom, Vector3 top, Vector3 normal, float bottomRadius, float topRadius, Color32 rgba, bool depthHack);
        /// <summary>
        /// The vertex and texture-coordinate arrays come with a separate count rather than being
        /// sized to fit.
        /// </summary>
        void AddPoly(int shader, float shaderTime, Vector3[] verts, Vector2[] st, int count, Color32 rgba);
        void AddLight(int lightId, Vector3 origin, float radius, float red, float green, float blue);
        /// <summary>
        /// Orientation is passed as three axis vectors rather than angles, and instanceId is a
        /// separate value from the model handle returned by RegisterModel.
        /// </summary>
        void AddModel(int instanceId, int model, Vector3 origin, Vector3 axis0, Vector3 axis1, Vector3 axis2, Color32 rgba);
    }
}
