/*
 * Binds networked world entity numbers to meshes and colliders registered from the loaded map. It
 * then moves, shows, hides and toggles collision on them from the replicated state. Parts are
 * registered first, keyed by model index or first line, and capture their pose and renderer state
 * at that moment. Bind later gathers them into one Body per entity and tags their markers with the
 * entity number. ResetBindings puts every part back to its registered state so binding can start
 * over.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    /// <summary>
    /// Bindet Welt-Entities (64 … 1021) an ihre Meshes und Collider, versetzt
    /// diese nach der übertragenen Pose und schaltet Sichtbarkeit und Festigkeit.
    /// Entities ohne Collider auf der Brush-Ebene erhalten bei Bedarf einen
    /// unsichtbaren Treffer-Würfel.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WorldEntityBodies : MonoBehaviour
    {
        private const string k_BrushCollisionLayerName = "BrushCollision";
        private const string k_FallbackBodyName = "EntityBody";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance, so
        /// destroying an older instance cannot unset a newer one.
        /// </summary>
        public static WorldEntityBodies Current { get; private set; }

        private readonly struct Part
        {
            public readonly Transform transform;
            public readonly Collider collider;
            public readonly Renderer renderer;
            public readonly EntityNumberMarker marker;
            /// <summary>
            /// World-space pose at registration; SetPose transforms from it and ResetBindings
            /// restores it.
            /// </summary>
            public readonly Vector3 basePosition;
            public readonly Quaternion baseRotation;
            /// <summary>
            /// Showing a body again re-enables a renderer only if it was enabled here.
            /// </summary>
            public readonly bool wasRendererEnabled;
            public readonly bool isFallback;

            public Part(Transform transform, Collider collider, Renderer renderer,
                EntityNumberMarker marker, bool isFallback = false)
            {
                this.transform = transform;
                this.collider = collider;
                this.renderer = renderer;
                this.marker = marker;
                this.isFallback = isFallback;
                basePosition = transform.position;
                baseRotation = transform.rotation;
                wasRendererEnabled = renderer != null && renderer.enabled;
            }
        }

        private sealed class Body
        {
            public readonly Vector3 pivot;
            /// <summary>
            /// Last pose applied, used to skip SetPose when nothing changed.
            /// </summary>
            public Vector3 offset;
            public Vector3 angles;
            /// <summary>
            /// Copies of the registered parts; entities bound with the same model index or first
            /// line share the same transforms.
            /// </summary>
            public readonly List<Part> parts = new List<Part>();
            public bool isSolid = true;
            public bool isVisible = true;

            public Body(Vector3 pivot)
            {
                this.pivot = pivot;
            }

            /// <summary>
            /// Only a collider on the brush collision layer counts, so a collider on any other
            /// layer still leads to a fallback box in Bind.
            /// </summary>
            public bool HasSolidCollider(int brushLayer)
            {
                for (int partIndex = 0; partIndex < parts.Count; partIndex++)
                {
                    if (parts[partIndex].collider != null
                        && parts[partIndex].collider.gameObject.layer == brushLayer)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Registrations outlive ResetBindings, so the same parts can be bound again.
        /// </summary>
        private readonly Dictionary<int, List<Part>> m_PartsByModel = new Dictionary<int, List<Part>>();
        private readonly Dictionary<int, List<Part>> m_PartsByFirstLine = new Dictionary<int, List<Part>>();
        private readonly Dictionary<int, Body> m_Bodies = new Dictionary<int, Body>();
        private int m_BrushLayer;

        /// <summary>
        /// Clears the static before scenes load, so no stale instance survives when domain reload
        /// is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Current = null;
        }

        private void Awake()
        {
            m_BrushLayer = LayerMask.NameToLayer(k_BrushCollisionLayerName);
            Current = this;
        }

        private void OnDestroy()
        {
            if (Current == this)
            {
                Current = null;
            }
        }

        public void RegisterModelPart(int modelIndex, Collider collider, Renderer renderer)
        {
            // The marker goes on the collider's object if there is a collider, otherwise on the
            // renderer's, so at least one must be non-null. An existing marker is reused. It holds
            // k_End, outside the world range, until Bind assigns a number.
            GameObject host = collider != null ? collider.gameObject : renderer.gameObject;
            if (!host.TryGetComponent(out EntityNumberMarker marker))
            {
                marker = host.AddComponent<EntityNumberMarker>();
            }

            marker.EntityNumber = WorldEntityNumbers.k_End;
            AddPart(m_PartsByModel, modelIndex, new Part(host.transform, collider, renderer, marker));
        }

        public void RegisterSurface(int firstLine, Renderer renderer, Collider collider)
        {
            // Surface parts have no marker, which makes ApplyColliderState tie their colliders to
            // visibility as well.
            AddPart(m_PartsByFirstLine, firstLine, new Part(renderer.transform, collider, renderer, null));
        }

        /// <summary>
        /// Bindet eine Entity-Nummer an ihre Meshes. Fehlt ein Collider auf der
        /// Brush-Ebene und wird einer gebraucht, entsteht ein unsichtbarer
        /// Treffer-Würfel.
        /// </summary>
        public void Bind(int entityNumber, int modelIndex, int firstLine, Vector3 origin,
            Vector3 mins, Vector3 maxs, bool needsCollider)
        {
            // Each entity binds once; a second call is ignored until ResetBindings clears the
            // body.
            if (m_Bodies.ContainsKey(entityNumber))
            {
                return;
            }

            Body body = new Body(origin);
            // A model index of 0 or below never takes model parts; surface parts are looked up by
            // firstLine in every case.
            if (modelIndex > 0 && m_PartsByModel.TryGetValue(modelIndex, out List<Part> parts))
            {
                body.parts.AddRange(parts);
            }

            if (m_PartsByFirstLine.TryGetValue(firstLine, out List<Part> surfaceParts))
            {
                body.parts.AddRange(surfaceParts);
            }

            if (needsCollider && !body.HasSolidCollider(m_BrushLayer))
            {
                // The box uses mins and maxs relative to origin and is flagged as fallback, so
                // ResetBindings destroys it.
                body.parts.Add(CreateBoxPart(entityNumber, origin, mins, maxs));
            }

            foreach (Part part in body.parts)
            {
                if (part.marker != null)
                {
                    part.marker.EntityNumber = entityNumber;
                }
            }

            m_Bodies.Add(entityNumber, body);
        }

        /// <summary>
        /// Prüft, ob die Entity an ihre Meshes gebunden ist.
        /// </summary>
        public bool IsBound(int entityNumber)
        {
            return m_Bodies.ContainsKey(entityNumber);
        }

        /// <summary>
        /// Versetzt die Meshes um ein Posen-Delta und dreht sie um den Pivot.
        /// </summary>
        public void SetPose(int entityNumber, Vector3 offset, Vector3 angles)
        {
            if (!m_Bodies.TryGetValue(entityNumber, out Body body))
            {
                return;
            }

            if (body.offset == offset && body.angles == angles)
            {
                return;
            }

            body.offset = offset;
            body.angles = angles;
            Quaternion rotation = WorldMath.ToUnityRotation(angles);
            foreach (Part part in body.parts)
            {
                // Rotates the registered position about the pivot, then adds the offset. Example:
                // with an identity rotation, base (2,0,0) and offset (0,1,0) give (2,1,0).
                Vector3 position = body.pivot + rotation * (part.basePosition - body.pivot) + offset;
                // The rotation is applied to the registered rotation, so poses are absolute, not
                // accumulated.
                part.transform.SetPositionAndRotation(position, rotation * part.baseRotation);
            }
        }

        public void SetSolid(int entityNumber, bool isSolid)
        {
            if (!m_Bodies.TryGetValue(entityNumber, out Body body) || body.isSolid == isSolid)
            {
                return;
            }

            body.isSolid = isSolid;
            ApplyColliderState(body);
        }

        public void SetVisible(int entityNumber, bool isVisible)
        {
            if (!m_Bodies.TryGetValue(entityNumber, out Body body) || body.isVisible == isVisible)
            {
                return;
            }

            body.isVisible = isVisible;
            foreach (Part part in body.parts)
            {
                if (part.renderer != null)
                {
                    // Hiding always disables a renderer; showing only restores renderers that were
                    // enabled at registration.
                    part.renderer.enabled = isVisible && part.wasRendererEnabled;
                }
            }

            ApplyColliderState(body);
        }

        /// <summary>
        /// Achsenparallele Hülle der gebundenen Renderer bzw. Collider im
        /// Unity-Weltsystem.
        /// </summary>
        public bool TryGetBounds(int entityNumber, out Bounds bounds)
        {
            bounds = default;
            if (!m_Bodies.TryGetValue(entityNumber, out Body body))
            {
                return false;
            }

            bool hasBounds = false;
            foreach (Part part in body.parts)
            {
                Bounds partBounds;
                // The renderer's bounds are preferred over the collider's. Parts with neither are
                // skipped, and false means no part had bounds.
                if (part.renderer != null)
                {
                    partBounds = part.renderer.bounds;
                }
                else if (part.collider != null)
                {
                    partBounds = part.collider.bounds;
                }
                else
                {
                    continue;
                }

                if (hasBounds)
                {
                    bounds.Encapsulate(partBounds);
                }
                else
                {
                    bounds = partBounds;
                    hasBounds = true;
                }
            }

            return hasBounds;
        }

        public void ResetBindings()
        {
            foreach (KeyValuePair<int, Body> pair in m_Bodies)
            {
                foreach (Part part in pair.Value.parts)
                {
                    if (part.isFallback)
                    {
                        // Fallback boxes are destroyed rather than restored; Unity defers the
                        // destruction until after the current update.
                        Destroy(part.transform.gameObject);
                        continue;
                    }

                    part.transform.SetPositionAndRotation(part.basePosition, part.baseRotation);
                    if (part.collider != null)
                    {
                        part.collider.enabled = true;
                    }

                    if (part.renderer != null)
                    {
                        part.renderer.enabled = part.wasRendererEnabled;
                    }

                    if (part.marker != null)
                    {
                        // k_End marks the marker as unbound again.
                        part.marker.EntityNumber = WorldEntityNumbers.k_End;
                    }
                }
            }

            m_Bodies.Clear();
        }

        private static void ApplyColliderState(Body body)
        {
            foreach (Part part in body.parts)
            {
                if (part.collider == null)
                {
                    continue;
                }

                // Parts with a marker (model parts and fallback boxes) follow only isSolid;
                // surface parts also need the body to be visible.
                bool fallback = part.marker != null;
                part.collider.enabled = fallback ? body.isSolid : body.isSolid && body.isVisible;
            }
        }

        private Part CreateBoxPart(int entityNumber, Vector3 origin, Vector3 mins, Vector3 maxs)
        {
            GameObject host = new GameObject(string.Format("{0}_{1}", k_FallbackBodyName, entityNumber))
            {
                layer = m_BrushLayer
            };
            // Parented without keeping world position, then placed at origin in world space, so
            // center and size are in the host's local space. Example: mins (-1,0,-1) and maxs
            // (1,2,1) give center (0,1,0) and size (2,2,2).
            host.transform.SetParent(transform, false);
            host.transform.position = origin;
            BoxCollider collider = host.AddComponent<BoxCollider>();
            collider.center = (mins + maxs) * 0.5f;
            collider.size = maxs - mins;
            EntityNumberMarker marker = host.AddComponent<EntityNumberMarker>();
            // Part reads the pose now, after positioning, so SetPose moves the box relative to
            // origin.
            return new Part(host.transform, collider, null, marker, true);
        }

        /// <summary>
        /// Creates the list on the first use of a key; later parts are appended, never replaced.
        /// </summary>
        private static void AddPart(Dictionary<int, List<Part>> partsByKey, int key, Part part)
        {
            if (!partsByKey.TryGetValue(key, out List<Part> parts))
            {
                parts = new List<Part>();
                partsByKey.Add(key, parts);
            }

            parts.Add(part);
        }
    }
}
