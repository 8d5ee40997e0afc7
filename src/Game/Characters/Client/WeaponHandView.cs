using System.Collections.Generic;
using UnityEngine;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.PrefabManagement;
using Synotia.JediArena.Runtime.TextureManagement;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// The held weapon world model, positioned at the right-hand bone every tick.
    /// 
    /// Orientation comes from the raw bone: local Right is the grip axis, and the
    /// barrel axis is the bone-local candidate that best agrees with the live aim
    /// direction - see the barrel pick.
    /// 
    /// The muzzle comes from the model's "*flash" tag. A missing tag falls back to
    /// a distance along the model's forward axis.
    /// </summary>
    internal sealed class WeaponHandView
    {
        private const string k_FlashTagPrefix = "*flash";
        private const float k_FallbackMuzzleDistance = 0.3048f; // about 12 inches

        // Grip axis and barrel candidates in bone-local space.
        private static readonly Vector3 s_BoneGripAxis = Vector3.right;
        /// <summary>
        /// Every candidate is perpendicular to the grip axis, so LookRotation never gets a forward
        /// parallel to its up.
        /// </summary>
        private static readonly Vector3[] s_BoneBarrelAxes =
        {
            Vector3.up,
            Vector3.down,
            Vector3.forward,
            Vector3.back
        };

        // The barrel pick is measured against the live aim: the candidate that
        // agrees best with the aim direction is committed once its agreement
        // clears k_BarrelCalibrationDot, after which the stored pick is kept
        // through frames where the aim reads below the bar.
        private const float k_BarrelCalibrationDot = 0.8f;

        private readonly Transform m_Root;

        private GameObject m_Model;
        private Transform m_FlashTag;
        private Vector3 m_FlashLocalPoint;
        private Transform m_CalibratedBone;
        private int m_Weapon;
        private int m_BarrelAxis;
        private bool m_IsVisible;

        public WeaponHandView(Transform root)
        {
            m_Root = root;
        }

        /// <summary>True when the weapon has a world model.</summary>
        public static bool HasHandModel(int weapon)
        {
            return WeaponClientTable.GetWorldModel(weapon) != null;
        }

        public void Tick(int weapon, Transform handBone, Vector3 aimForward, bool isShown)
        {
            // m_Weapon starts at 0, which has no world model, so a first tick with 0 needs no
            // rebuild.
            if (weapon != m_Weapon)
            {
                m_Weapon = weapon;
                Rebuild();
            }

            bool visible = isShown && m_Model != null && handBone != null && handBone.gameObject.activeInHierarchy;
            // Rebuild clears m_IsVisible and leaves the new model inactive, so this branch
            // activates it on the next visible tick.
            if (visible != m_IsVisible)
            {
                m_IsVisible = visible;
                if (m_Model != null)
                {
                    m_Model.SetActive(visible);
                }
            }

            if (!visible)
            {
                return;
            }

            Vector3 up = handBone.TransformDirection(s_BoneGripAxis);
            Vector3 barrel = handBone.TransformDirection(s_BoneBarrelAxes[SelectBarrelAxis(handBone, aimForward)]);
            m_Model.transform.SetPositionAndRotation(
                handBone.position,
                Quaternion.LookRotation(barrel, up));
        }

        /// <summary>
        /// Muzzle point and the model's forward direction. Returns false while the
        /// model is hidden.
        /// </summary>
        public bool TryGetMuzzle(out Vector3 origin, out Vector3 direction)
        {
            if (!m_IsVisible || m_Model == null)
            {
                origin = default;
                direction = default;
                return false;
            }

            Transform model = m_Model.transform;
            direction = model.forward;
            origin = m_FlashTag != null
                ? m_FlashTag.TransformPoint(m_FlashLocalPoint)
                : model.position + direction * k_FallbackMuzzleDistance;
            return true;
        }

        public void Dispose()
        {
            DestroyModel();
        }

        // Returns this bone's barrel axis. A new bone always takes the current
        // best candidate; for the same bone a reading is committed only once it
        // clears the calibration bar, otherwise the last committed axis is kept.
        private int SelectBarrelAxis(Transform handBone, Vector3 aimForward)
        {
            int best = 0;
            float bestDot = float.NegativeInfinity;
            for (int i = 0; i < s_BoneBarrelAxes.Length; i++)
            {
                float dot = Vector3.Dot(handBone.TransformDirection(s_BoneBarrelAxes[i]), aimForward);
                // Strict > keeps the earlier candidate on a tie. A zero aim vector makes every dot
                // 0 and picks up.
                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = i;
                }
            }

            // For unit vectors a dot of 0.8 is an angle of about 37 degrees.
            if (m_CalibratedBone != handBone || bestDot >= k_BarrelCalibrationDot)
            {
                m_CalibratedBone = handBone;
                m_BarrelAxis = best;
            }

            return m_BarrelAxis;
        }

        private void Rebuild()
        {
            // The barrel pick and calibrated bone are kept, so a weapon change on the same bone
            // keeps the committed axis.
            DestroyModel();

            string modelPath = WeaponClientTable.GetWorldModel(m_Weapon);
            // A path that failed once is not loaded again until the set is cleared.
            if (modelPath == null || s_ReportedMissing.Contains(modelPath))
            {
                return;
            }

            PrefabManager prefabManager = ServiceLocator.Get<PrefabManager>();
            GameObject prefab = prefabManager?.LoadPrefab<GameObject>(modelPath);
            if (prefab == null)
            {
                if (s_ReportedMissing.Add(modelPath))
                {
                    Debug.LogWarning($"[{nameof(WeaponHandView)}] Prefab '{modelPath}' fehlt - diese Waffe wird nicht in der Hand gezeichnet.");
                }

                return;
            }

            m_Model = Object.Instantiate(prefab, m_Root);
            m_Model.name = $"Weapon_{(Jk2Weapon)m_Weapon}";
            PrefabTextureApplier.ApplyTextures(m_Model, modelPath);
            // Stays inactive until Tick finds it visible.
            m_Model.SetActive(false);

            FindFlashTag();
        }

        private void FindFlashTag()
        {
            m_FlashTag = null;

            MeshFilter[] filters = m_Model.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                // Ordinal, so the prefix match is case-sensitive. Inactive children are searched
                // too, and the first match in hierarchy order wins.
                if (filters[i].name.StartsWith(k_FlashTagPrefix, System.StringComparison.Ordinal)
                    && filters[i].sharedMesh != null)
                {
                    m_FlashTag = filters[i].transform;
                    // The bounds centre is in the tag mesh's local space. TryGetMuzzle maps it
                    // through the tag transform so it follows the model.
                    m_FlashLocalPoint = filters[i].sharedMesh.bounds.center;
                    return;
                }
            }
        }

        private void DestroyModel()
        {
            if (m_Model != null)
            {
                Object.Destroy(m_Model);
                m_Model = null;
            }

            m_FlashTag = null;
            m_IsVisible = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // SubsystemRegistration runs at play start even with domain reload off, so paths from
            // an earlier session are neither skipped nor left unreported.
            s_ReportedMissing.Clear();
        }

        // Prefab paths that failed to load, warned about once. Shared across
        // instances so a missing prefab is reported once rather than once per
        // player; cleared on subsystem registration.
        private static readonly HashSet<string> s_ReportedMissing = new HashSet<string>();
    }
}
