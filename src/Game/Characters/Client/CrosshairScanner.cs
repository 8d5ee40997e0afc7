/*
 * Finds what the local viewer is aiming at. Scan takes the camera's axes, or the player's view
 * angles in third person, and computes the muzzle point with CalcMuzzlePoint. If the segment from
 * the eye to the muzzle is blocked, the world is reported. Otherwise a world raycast from the
 * muzzle caps the reach, and a player-layer raycast within that reach picks the nearest collider
 * whose EntityNumberMarker names a client other than the pass entity. The result carries the end
 * point and, for a player hit, the spawned character and whether the viewer sees it as
 * mind-tricked.
 */
#nullable disable
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// The view-axis world trace and the second player-only hitbox trace. Every
    /// hitbox collider carries its owner's entity number, so a hit resolves to a
    /// collider-entity match.
    /// </summary>
    internal sealed class CrosshairScanner
    {
        // Trace reach along the view axis (8192 units).
        const float k_TraceDistance = 104.0384f;

        // ATST muzzle offset, in units.
        const float k_AtstMuzzleForwardUnits = 16f;
        const float k_AtstMuzzleUpUnits = 128f;

        const string k_PlayerLayerName = "Player";
        /// <summary>
        /// Sentinel entity numbers: the first means nothing was hit, the second means level
        /// geometry ended the trace.
        /// </summary>
        const int k_EntityNumNone = 1023;
        const int k_EntityNumWorld = 1022;
        /// <summary>
        /// Only entity numbers from 0 to 31 count as players.
        /// </summary>
        const int k_MaxClients = 32;

        readonly WeaponDataTable m_Weapons;
        /// <summary>
        /// Holds the bitmask of the Player layer, or 0 if that layer is not defined, in which case
        /// the player raycast matches nothing.
        /// </summary>
        readonly int m_PlayerMask;
        /// <summary>
        /// A reused hit buffer, so RaycastNonAlloc fills at most 32 entries per scan.
        /// </summary>
        readonly RaycastHit[] m_Hits = new RaycastHit[32];

        public CrosshairScanner(WeaponDataTable weapons)
        {
            m_Weapons = weapons;
            var playerLayer = LayerMask.NameToLayer(k_PlayerLayerName);
            m_PlayerMask = playerLayer >= 0 ? 1 << playerLayer : 0;
        }

        /// <summary>The world point a shot leaves the gun from, with the weapon's
        /// base muzzle offset (zeroed for the baton/disruptor/sabers, replaced for
        /// the ATST).</summary>
        internal static Vector3 CalcMuzzlePoint(
            PlayerState ps,
            Vector3 muzzleOffset,
            bool isThirdPerson,
            Vector3 viewOrigin,
            Vector3 forward,
            Vector3 right)
        {
            // offset.x runs along forward, offset.y along right, and offset.z straight up in world
            // Y. The ATST check comes after the weapon switch, so its offset wins whatever the
            // weapon.
            var offset = muzzleOffset;
            switch (ps.weapon)
            {
                case (int)Jk2Weapon.WP_STUN_BATON:
                case (int)Jk2Weapon.WP_DISRUPTOR:
                case (int)Jk2Weapon.WP_SABER:
                    offset = Vector3.zero;
                    break;
            }

            if (ps.usingATST)
            {
                offset = new Vector3(k_AtstMuzzleForwardUnits, 0f, k_AtstMuzzleUpUnits);
            }

            // Third person starts at the player's origin and adds viewheight to the up offset.
            // First person starts at the given view origin.
            var point = isThirdPerson ? ps.origin : viewOrigin;
            point += forward * Jk2Units.ToMeters(offset.x);
            point += right * Jk2Units.ToMeters(offset.y);
            if (isThirdPerson)
            {
                point.y += Jk2Units.ToMeters(ps.viewheight + offset.z);
            }
            else
            {
                point.y += Jk2Units.ToMeters(offset.z);
            }

            return point;
        }

        public CrosshairHit Scan(PlayerState viewer, bool isThirdPerson, int passEntityNum, int viewerEntityNum)
        {
            // Starts with no target and is returned as is, without an end point, when there is no
            // camera.
            var hit = new CrosshairHit
            {
                entityNum = k_EntityNumNone,
            };
            if (!LocalViewer.TryGetCamera(out var viewerCamera))
            {
                return hit;
            }

            var cameraTransform = viewerCamera.transform;
            Vector3 forward;
            Vector3 right;
            if (isThirdPerson)
            {
                // Third person aims along the player's view angles rather than the camera's axes.
                PmoveMath.AngleVectors(viewer.viewangles, out forward, out right, out _);
            }
            else
            {
                forward = cameraTransform.forward;
                right = cameraTransform.right;
            }

            // The weapon's muzzle offset applied on the forward/right axes.
            var muzzleOffset = viewer.weapon > (int)Jk2Weapon.WP_NONE && viewer.weapon < (int)Jk2Weapon.WP_NUM_WEAPONS
                ? m_Weapons[viewer.weapon].muzzlePoint
                : Vector3.zero;

            // If the way from the eye to the muzzle is blocked, the world is the target.
            var rayOrigin = isThirdPerson
                ? viewer.origin + (Vector3.up * Jk2Units.ToMeters(viewer.viewheight))
                : cameraTransform.position;
            // The camera position serves as the first-person view origin. In third person the eye
            // ray starts at the player's origin raised by viewheight.
            var muzzle = CalcMuzzlePoint(viewer, muzzleOffset, isThirdPerson, cameraTransform.position, forward, right);
            var toMuzzle = muzzle - rayOrigin;
            var advance = toMuzzle.magnitude;
            // A zero-length eye-to-muzzle segment skips the block test.
            if (advance > Mathf.Epsilon && PresentationWorld.Raycast(rayOrigin, toMuzzle / advance, advance, out var blockHit))
            {
                hit.entityNum = k_EntityNumWorld;
                hit.endPoint = blockHit.point;
                hit.hasEndPoint = true;
                return hit;
            }

            var directionForward = forward;
            var origin = muzzle;
            var cameraRaycastLength = k_TraceDistance;
            // A world hit shortens the player search to that distance. It also marks the world as
            // the target unless a nearer player is found.
            if (PresentationWorld.Raycast(origin, directionForward, k_TraceDistance, out var cameraHit))
            {
                cameraRaycastLength = cameraHit.distance;
                hit.entityNum = k_EntityNumWorld;
            }

            // RaycastNonAlloc returns hits in no set order, hence the nearest-hit loop below.
            // Trigger colliders are ignored.
            var hitCount = Physics.RaycastNonAlloc(
                origin,
                directionForward,
                m_Hits,
                cameraRaycastLength,
                m_PlayerMask,
                QueryTriggerInteraction.Ignore);
            var shortestDistance = cameraRaycastLength;
            var entityHit = k_EntityNumNone;
            for (var i = 0; i < hitCount; i++)
            {
                var raycastHit = m_Hits[i];
                // Each slot is cleared after it is read, so the buffer does not hold collider
                // references between scans.
                m_Hits[i] = default;
                // Only hits nearer than the closest one so far count.
                if (raycastHit.distance >= shortestDistance
                    || !raycastHit.collider.TryGetComponent<EntityNumberMarker>(out var marker))
                {
                    continue;
                }

                var entityNum = marker.EntityNumber;
                // Skips the pass entity and any number outside the client range.
                if (entityNum == passEntityNum || entityNum < 0 || entityNum >= k_MaxClients)
                {
                    continue;
                }

                shortestDistance = raycastHit.distance;
                entityHit = entityNum;
            }

            // The end point is the nearest player hit, else the world hit, else the full reach
            // along forward.
            hit.endPoint = origin + (directionForward * shortestDistance);
            hit.hasEndPoint = true;
            if (entityHit == k_EntityNumNone)
            {
                return hit;
            }

            hit.entityNum = entityHit;
            hit.player = FindPlayer(entityHit);
            // An entity number with no spawned character leaves player null and the mind-trick
            // flag false.
            hit.isMindTricked = hit.player != null
                && MindTrickFade.IsMindTricked(hit.player.RemoteState.mindTrickTargets, viewerEntityNum, viewer.fd.forcePowersActive);
            return hit;
        }

        /// <summary>
        /// Searches the spawned characters one by one, and returns null when no character has that
        /// number.
        /// </summary>
        static NetworkedPlayerCharacter FindPlayer(int entityNumber)
        {
            var spawned = NetworkedPlayerCharacter.Spawned;
            for (var i = 0; i < spawned.Count; i++)
            {
                if (spawned[i].EntityNumber == entityNumber)
                {
                    return spawned[i];
                }
            }

            return null;
        }
    }
}
