using System;
using System.Collections.Generic;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    /// <summary>
    /// Recovers surface content flags for injected world geometry.
    ///
    /// Import stores content flags per Ghoul2Meta as content_flags_N; this class reads them back
    /// and keeps only the liquid content bits.
    /// </summary>
    internal sealed class MapLiquidContents
    {
        /// <summary>
        /// Slots are named content_flags_0 up to content_flags_31, matching the names built by
        /// BuildPropertyNames.
        /// </summary>
        private const string k_ContentFlagsPrefix = "content_flags_";
        private const int k_MaxSlots = 32;
        private const float k_BoundsTolerance = 0.1f;
        private const int k_LiquidContents = 131078;
        private const int k_DefaultContents = 4;

        /// <summary>
        /// The names are built once, so reading a renderer does no string concatenation.
        /// </summary>
        private static readonly string[] s_ContentFlagsProperties = BuildPropertyNames();
        private readonly List<Bounds> m_SurfaceBounds = new();
        private readonly List<int> m_SurfaceContents = new();

        /// <summary>
        /// Returns the liquid content bits of the imported surface on the given renderer, or 0 when it has none.
        /// </summary>
        public static int ReadSurfaceContents(Renderer renderer)
        {
            Ghoul2Meta meta;
            if (!renderer.TryGetComponent(out meta)) return 0;

            int contents = 0;
            // Slots are read in index order and the scan stops at the first missing slot, so a gap
            // hides every later slot. At most 32 slots are read, and each adds only its liquid
            // bits.
            for (int index = 0; index < k_MaxSlots && meta.HasProperty(s_ContentFlagsProperties[index]); index++)
                contents |= meta.GetProperty(s_ContentFlagsProperties[index], 0) & k_LiquidContents;

            return contents;
        }

        private static string[] BuildPropertyNames()
        {
            var propertyNames = new string[k_MaxSlots];
            for (int index = 0; index < k_MaxSlots; index++)
                propertyNames[index] = k_ContentFlagsPrefix + index;

            return propertyNames;
        }

        public void Clear()
        {
            m_SurfaceBounds.Clear();
            m_SurfaceContents.Clear();
        }

        public void AddSurface(Bounds bounds, int contents)
        {
            // Surfaces without liquid bits are never stored, so only liquid surfaces are scanned
            // later. Both lists grow together and stay index-aligned.
            int liquid = contents & k_LiquidContents;
            if (liquid == 0) return;

            m_SurfaceBounds.Add(bounds);
            m_SurfaceContents.Add(liquid);
        }

        /// <summary>
        /// Returns the liquid content bits of the tagged surfaces that lie inside the brush,
        /// or the default contents when no tagged surface lies inside it.
        /// </summary>
        public int ContentsOfBrush(Bounds brushBounds)
        {
            // Expand grows the total size, so 0.2 moves each face out by 0.1.
            brushBounds.Expand(k_BoundsTolerance * 2f);

            int contents = 0;
            for (int index = 0; index < m_SurfaceBounds.Count; index++)
            {
                Bounds surfaceBounds = m_SurfaceBounds[index];
                // The surface must lie fully inside the grown brush, with both corners inside.
                // Bits from every matching surface are ORed together.
                if (brushBounds.Contains(surfaceBounds.min) && brushBounds.Contains(surfaceBounds.max))
                    contents |= m_SurfaceContents[index];
            }

            return contents != 0 ? contents : k_DefaultContents;
        }
    }
}
