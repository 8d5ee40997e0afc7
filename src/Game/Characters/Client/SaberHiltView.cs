/*
 * Keeps one hilt model instance per saber, chosen by hilt index, and moves it between a bone in
 * the character's hand and a free world pose. SetHilt only loads the prefab and destroys any old
 * instance. The instance itself is created lazily by EnsureHilt on the next ShowInHand or
 * ShowInWorld call, and it starts inactive. m_Parent and m_IsVisible cache the current attachment
 * and active state, so repeated calls neither reparent nor toggle the object each frame.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.PrefabManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// The saber's cosmetic hilt model, attached to the blade bone in hand or placed freely in world space.
    /// </summary>
    internal sealed class SaberHiltView
    {
        private readonly string m_ObjectName;

        private GameObject m_Prefab;
        private GameObject m_Hilt;
        private Transform m_Parent;
        private bool m_IsVisible;

        /// <summary>
        /// Cached index so the prefab is not reloaded when the same hilt is set again.
        /// </summary>
        private int m_HiltIndex = -1;

        public SaberHiltView(string objectName)
        {
            m_ObjectName = objectName;
            // m_HiltIndex starts at -1, so this first call never takes the same-index early return
            // and always loads the default prefab.
            SetHilt(0);
        }

        public void SetHilt(int hilt)
        {
            hilt = SaberHilts.Normalize(hilt);
            if (hilt == m_HiltIndex)
            {
                return;
            }

            m_HiltIndex = hilt;
            // The old instance is destroyed now; the replacement is only instantiated on the next
            // Show call.
            DestroyHilt();

            string key = SaberHilts.GetPrefabKey(hilt);
            // A key already known to be missing skips the load, and a missing PrefabManager also
            // leaves the prefab null.
            m_Prefab = s_ReportedMissing.Contains(key) ? null : ServiceLocator.Get<PrefabManager>()?.LoadPrefab<GameObject>(key);
            // HashSet.Add returns true only for a new key, so the warning is logged once per
            // missing key until ResetStatics clears the set.
            if (m_Prefab == null && s_ReportedMissing.Add(key))
            {
                Debug.LogWarning("[SaberHiltView] Prefab '" + key + "' fehlt - dieses Lichtschwert wird ohne Griff gezeichnet.");
            }
        }

        public void ShowInHand(Transform bladeBone)
        {
            if (bladeBone == null || !EnsureHilt())
            {
                Hide();
                return;
            }

            // Reparenting and pose setup run only when the bone changes; m_Parent is reset to null
            // whenever a new instance is created, so a fresh hilt is always attached.
            if (m_Parent != bladeBone)
            {
                m_Parent = bladeBone;
                m_Hilt.transform.SetParent(bladeBone, false);
                // Turns the hilt's own blade axis (up) onto the bone's blade axis (right).
                m_Hilt.transform.SetLocalPositionAndRotation(Vector3.zero,
                    Quaternion.FromToRotation(s_HiltBladeAxis, s_BoneBladeAxis));
                m_Hilt.transform.localScale = WithoutParentScale(m_Prefab.transform.localScale,
                    bladeBone.lossyScale);
            }

            SetVisible(true);
        }

        /// <summary>
        /// SetParent keeps the local scale, so a scaled parent would otherwise apply its scale on top of the
        /// prefab's own.
        /// </summary>
        private static Vector3 WithoutParentScale(Vector3 prefabScale, Vector3 parentScale)
        {
            // A prefab scale of (1, 1, 1) under a bone with lossy scale (2, 2, 0.5) gives a local
            // scale of (0.5, 0.5, 2), so the world size matches the prefab. An axis of near-zero
            // scale keeps the prefab value rather than dividing by zero.
            return new Vector3(
                Mathf.Approximately(parentScale.x, 0f) ? prefabScale.x : prefabScale.x / parentScale.x,
                Mathf.Approximately(parentScale.y, 0f) ? prefabScale.y : prefabScale.y / parentScale.y,
                Mathf.Approximately(parentScale.z, 0f) ? prefabScale.z : prefabScale.z / parentScale.z);
        }

        /// <summary>
        /// World-space placement, detached from any bone, with the hilt turned along the blade direction.
        /// </summary>
        public void ShowInWorld(Vector3 position, Vector3 bladeDirection)
        {
            if (!EnsureHilt())
            {
                return;
            }

            // Leaving a bone restores the prefab's local scale, because the in-hand scale was
            // divided by the bone's scale.
            if (m_Parent != null)
            {
                m_Parent = null;
                m_Hilt.transform.SetParent(null, false);
                m_Hilt.transform.localScale = m_Prefab.transform.localScale;
            }

            // The world pose is set on every call, since the position and direction can change
            // each frame.
            m_Hilt.transform.SetPositionAndRotation(position,
                Quaternion.FromToRotation(s_HiltBladeAxis, bladeDirection));
            SetVisible(true);
        }

        public void Hide()
        {
            SetVisible(false);
        }

        public void Dispose()
        {
            DestroyHilt();
        }

        private bool EnsureHilt()
        {
            if (m_Hilt != null)
            {
                return true;
            }

            if (m_Prefab == null)
            {
                return false;
            }

            m_Hilt = Object.Instantiate(m_Prefab);
            m_Hilt.name = m_ObjectName;
            // Textures are looked up with the key of the current hilt index, the same key the
            // prefab was loaded with.
            PrefabTextureApplier.ApplyTextures(m_Hilt, SaberHilts.GetPrefabKey(m_HiltIndex));
            // The instance starts inactive with m_IsVisible false, so the first SetVisible(true)
            // really activates it; m_Parent null forces ShowInHand to attach it.
            m_Hilt.SetActive(false);
            m_Parent = null;
            m_IsVisible = false;
            return true;
        }

        private void DestroyHilt()
        {
            if (m_Hilt != null)
            {
                // Object.Destroy is deferred to the end of the frame, but the reference is dropped
                // at once so EnsureHilt builds a new instance.
                Object.Destroy(m_Hilt);
                m_Hilt = null;
            }

            m_Parent = null;
            m_IsVisible = false;
        }

        private void SetVisible(bool isVisible)
        {
            // The cached flag skips redundant SetActive calls, and without an instance the call
            // does nothing.
            if (m_Hilt != null && m_IsVisible != isVisible)
            {
                m_IsVisible = isVisible;
                m_Hilt.SetActive(isVisible);
            }
        }

        /// <summary>
        /// Runs at subsystem registration when play starts, clearing the missing-key set so lookups
        /// and warnings happen again if static state survives between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_ReportedMissing.Clear();
        }

        private static readonly Vector3 s_HiltBladeAxis = Vector3.up;
        private static readonly Vector3 s_BoneBladeAxis = Vector3.right;
        private static readonly HashSet<string> s_ReportedMissing = new HashSet<string>();
    }
}
