/*
 * Keeps a fixed ring of corpse records. CopyToBodyQue snapshots a dead player's state into the
 * next slot. RunFrame, called with the current time, sinks each corpse after its wait, then frees
 * it and reports the freed slots as a bit mask. Clear empties every slot and restarts the ring.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    using System;
    using Synotia.JediArena.Runtime.Game.Characters.Shared;
    using UnityEngine;

    /// <summary>
    /// Die acht Ringplaetze fuer liegende Leichen.
    /// </summary>
    public sealed class BodyQueue
    {
        // 45 Sekunden nach dem Tod beginnt die Leiche zu versinken.
        public const int BODY_SINK_TIME = 45000;
        public const int k_SinkDurationMs = 1500;
        public const int k_SinkStepMs = 100;
        /// <summary>
        /// If frames land exactly on schedule, sinking steps run from 45000 to 46500 ms after
        /// death: 16 steps that lower y by 0.4064 in total. The slot is then freed at 46600.
        /// </summary>
        public const float k_SinkStep = 0.0254f;

        private const int k_BodySize = 8;
        private const int ANIM_TOGGLEBIT = 2048;

        private readonly BodyQueueEntry[] m_BodyQue = new BodyQueueEntry[k_BodySize];
        private int m_BodyQueIndex;

        public int Count => this.m_BodyQue.Length;

        public BodyQueueEntry this[int index] => this.m_BodyQue[index];

        public int CopyToBodyQue(int ownerNum, PlayerState ps, Vector3 origin, int time)
        {
            var originalIndex = this.m_BodyQueIndex;
            // The write slot advances modulo 8, so the ninth corpse overwrites the first and the
            // returned index wraps from 7 to 0.
            this.m_BodyQueIndex = (this.m_BodyQueIndex + 1) % this.m_BodyQue.Length;
            int weaponState = ps.weapon;
            // A saber still in flight is stored as a blaster, so the corpse record never holds a
            // saber that was thrown at death.
            if (weaponState == (int)Jk2Weapon.WP_SABER && ps.saberInFlight)
            {
                weaponState = (int)Jk2Weapon.WP_BLASTER;
            }

            this.m_BodyQue[originalIndex] = new BodyQueueEntry
            {
                isActive = true,
                ownerNum = ownerNum,
                origin = origin,
                yaw = ps.viewangles.y,
                legsAnim = ps.legsAnim & (~ANIM_TOGGLEBIT),
                weapon = weaponState,
                timestamp = time,
                nextthink = time + BODY_SINK_TIME,
            };

            return originalIndex;
        }

        /// <returns>Bitmaske der freigegebenen Plaetze (bit 1 &lt;&lt; index).</returns>
        public int RunFrame(int time)
        {
            var freedBits = 0;
            for (var index = 0; index < this.m_BodyQue.Length; index++)
            {
                ref BodyQueueEntry entry = ref this.m_BodyQue[index];
                if (!entry.isActive || entry.nextthink > time)
                {
                    continue;
                }

                // The test is strictly greater, so at exactly 46500 ms after death the corpse
                // still takes one more sinking step.
                if (time - entry.timestamp > BODY_SINK_TIME + k_SinkDurationMs)
                {
                    entry.isActive = false;
                    freedBits |= 1 << index;
                    continue;
                }

                entry.nextthink = time + k_SinkStepMs;
                entry.origin.y -= k_SinkStep;
            }

            return freedBits;
        }

        public void Clear()
        {
            Array.Clear(this.m_BodyQue, 0, this.m_BodyQue.Length);
            this.m_BodyQueIndex = 0;
        }
    }
}
