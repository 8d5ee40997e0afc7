/*
 * Places one realtime reflection probe at the centre of the combined world bounds of a map
 * instance's enabled renderers, sized to those bounds plus 5% and rendered once from script.
 * ApplyProbe first destroys any probe this object created earlier, so a second call for a new map
 * replaces the probe rather than adding another; ClearProbe can also be called alone. The probe is
 * parented to the map instance, so destroying the map removes it too.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    /// <summary>
    /// Creates a box-projected ReflectionProbe covering the map bounds.
    /// </summary>
    public class MapReflectionProbeApplier
    {
        private const string k_ProbeObjectName = "JK2_ReflectionProbe";
        private const int k_ProbeResolution = 256;
        private const float k_BoundsPadding = 1.05f;

        private GameObject m_ProbeObject;

        public void ApplyProbe(GameObject mapInstance)
        {
            if (mapInstance == null)
                return;

            // Clearing comes before the bounds check, so a map with no enabled renderers still
            // loses the previous probe.
            ClearProbe();

            if (!TryGetMapBounds(mapInstance, out Bounds bounds))
            {
                Debug.LogWarning("[MapReflectionProbeApplier] No renderers found, skipping reflection probe.");
                return;
            }

            m_ProbeObject = new GameObject(k_ProbeObjectName);
            m_ProbeObject.transform.SetParent(mapInstance.transform, false);
            // Set after parenting because the bounds are world-space renderer bounds.
            m_ProbeObject.transform.position = bounds.center;

            var probe = m_ProbeObject.AddComponent<ReflectionProbe>();
            probe.mode = ReflectionProbeMode.Realtime;
            probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
            probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
            probe.boxProjection = true;
            probe.size = bounds.size * k_BoundsPadding;
            probe.resolution = k_ProbeResolution;
            probe.hdr = true;
            probe.clearFlags = ReflectionProbeClearFlags.Skybox;
            probe.nearClipPlane = 0.1f;
            // The far plane is twice the half-diagonal, i.e. the full diagonal, with a floor of
            // 50; extents (30, 10, 40) have magnitude about 50.99, giving about 102.
            probe.farClipPlane = Mathf.Max(bounds.extents.magnitude * 2f, 50f);
            probe.importance = 1;
            probe.intensity = 1f;

            // With ViaScripting refresh the probe renders only when RenderProbe is called, so this
            // single call captures it once.
            int renderId = probe.RenderProbe();
            Debug.Log($"[MapReflectionProbeApplier] Probe created at {bounds.center}, size={probe.size}, renderId={renderId}");
        }

        public void ClearProbe()
        {
            if (m_ProbeObject != null)
            {
                Object.Destroy(m_ProbeObject);
                m_ProbeObject = null;
            }
        }

        private static bool TryGetMapBounds(GameObject mapInstance, out Bounds bounds)
        {
            Renderer[] renderers = mapInstance.GetComponentsInChildren<Renderer>(includeInactive: false);
            bounds = default;
            bool found = false;

            foreach (Renderer renderer in renderers)
            {
                // Inactive objects are already excluded by the query; this skips disabled renderer
                // components.
                if (!renderer.enabled)
                    continue;

                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            return found;
        }
    }
}
