/*
 * Base type for server-side saber entities. It holds public physics and trajectory fields plus a
 * padded axis-aligned box that is cached when Link runs. Callers set currentOrigin, mins and maxs,
 * then call Link. After that, TouchesArea tests the cached box against a query box, and Unlink
 * makes every such test fail until Link is called again.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public abstract class SaberEntity
    {
        /// <summary>
        /// Padding added on every side of the linked box, so a query box up to 0.0254 away on an
        /// axis still counts as touching.
        /// </summary>
        private const float k_LinkEpsilon = .0254f;

        /// <summary>
        /// Cached absolute bounds; they go stale if currentOrigin, mins or maxs change after Link.
        /// </summary>
        private Vector3 m_AbsMin;
        private Vector3 m_AbsMax;

        public int EntityNumber { get; }
        public bool IsLinked { get; private set; }

        public bool inuse = true;
        public int ownerNum;
        public int contents;
        public int clipmask;
        public Vector3 mins;
        public Vector3 maxs;
        public Vector3 currentOrigin;
        public Vector3 currentAngles;
        public SaberTrajectory pos = new();
        public SaberTrajectory apos = new();
        public int nextthink;
        public int speed;
        public int eFlags;
        public int mass;
        public string loopSound;

        public abstract bool IsVisibleToClients { get; }

        protected SaberEntity(int entityNumber)
        {
            EntityNumber = entityNumber;
            ownerNum = 1023;
        }

        internal void Link()
        {
            Vector3 epsilon = new(k_LinkEpsilon, k_LinkEpsilon, k_LinkEpsilon);
            // Example: origin (1,0,0), mins (-1,-1,-1) and maxs (1,1,1) give an x range of -0.0254
            // to 2.0254.
            m_AbsMin = currentOrigin + mins - epsilon;
            m_AbsMax = currentOrigin + maxs + epsilon;
            IsLinked = true;
        }

        internal void Unlink()
        {
            IsLinked = false;
        }

        internal bool TouchesArea(Vector3 areaMins, Vector3 areaMaxs)
        {
            return IsLinked &&
                m_AbsMin.x <= areaMaxs.x && m_AbsMax.x >= areaMins.x &&
                m_AbsMin.y <= areaMaxs.y && m_AbsMax.y >= areaMins.y &&
                m_AbsMin.z <= areaMaxs.z && m_AbsMax.z >= areaMins.z;
        }
    }
}
