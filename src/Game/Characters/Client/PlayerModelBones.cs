/*
 * Keeps left-hand and head bone transforms for the current model and reports their world
 * positions. Refresh must be called with the active model before the getters are used. It searches
 * the hierarchy only when the model instance changes.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    // Caches the model's left hand and head bone transforms.
    internal sealed class PlayerModelBones
    {
        const string k_LeftHandBoneName = "lhand";
        const string k_HeadBoneName = "cranium";
        GameObject m_Model;
        Transform m_LeftHand;
        Transform m_Head;

        public void Refresh(GameObject model)
        {
            // Passing the same model again, or null twice, does nothing. Null clears both bones.
            if (model == m_Model)
                return;

            m_Model = model;
            m_LeftHand = model != null ? FindDeep(model.transform, k_LeftHandBoneName) : null;
            m_Head = model != null ? FindDeep(model.transform, k_HeadBoneName) : null;
        }

        public bool TryGetLeftHand(out Vector3 position)
        {
            return TryGetPosition(m_LeftHand, out position);
        }

        public bool TryGetHead(out Vector3 position)
        {
            return TryGetPosition(m_Head, out position);
        }

        static bool TryGetPosition(Transform bone, out Vector3 position)
        {
            // A missing or inactive bone yields false, so callers never get a stale position from
            // a hidden part.
            if (bone == null || !bone.gameObject.activeInHierarchy)
            {
                position = default;
                return false;
            }

            position = bone.position;
            return true;
        }

        /// <summary>
        /// Depth-first, checking the node itself first, so the first match in child order wins and
        /// the root can match.
        /// </summary>
        static Transform FindDeep(Transform parent, string boneName)
        {
            if (parent.name == boneName)
                return parent;

            for (int i = 0; i < parent.childCount; i++)
            {
                var found = FindDeep(parent.GetChild(i), boneName);
                if (found != null)
                    return found;
            }

            return null;
        }
    }
}
