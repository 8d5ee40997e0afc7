namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    using Synotia.JediArena.Runtime.Game.Characters.Shared;
    using UnityEngine;

    /// <summary>
    /// Die Box-Anfragen aus g_utils.c: welche Entities in einem Quader stehen
    /// und das Telefraggen aller Entities in einer Box.
    /// </summary>
    public static class EntityBoxQuery
    {
        private const int k_TelefragDamage = 100000;

        /// <summary>
        /// absmin/absmax ueberlappen den Quader. Die Beruehrung zaehlt, nicht
        /// erst die Durchdringung.
        /// </summary>
        public static bool Intersects(Vector3 absmin, Vector3 absmax, Vector3 mins, Vector3 maxs)
        {
            return absmin.x <= maxs.x && absmin.y <= maxs.y && absmin.z <= maxs.z
                   && absmax.x >= mins.x && absmax.y >= mins.y && absmax.z >= mins.z;
        }

        /// <summary>Gibt es eine andere Entity im Quader?</summary>
        public static bool AnyInBox(
            ICombatWorld world, AbsBoundsProvider getAbsBounds, Vector3 mins, Vector3 maxs, ICombatEntity ignore)
        {
            // Here mins and maxs are world coordinates, unlike KillBox. ignore is compared by
            // reference; a null ignore checks every entity.
            for (var index = 0; index < world.Entities.Count; index++)
            {
                ICombatEntity other = world.Entities[index];
                if (other == ignore)
                {
                    continue;
                }

                getAbsBounds(other, out Vector3 absmin, out Vector3 absmax);
                if (Intersects(absmin, absmax, mins, maxs))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// KillBox: jede andere Entity in der Box um ent.ps.origin + mins bis
        /// ent.ps.origin + maxs bekommt Schaden mit MOD_TELEFRAG.
        /// </summary>
        public static void KillBox(
            ICombatWorld world, AbsBoundsProvider getAbsBounds, ICombatEntity ent, Vector3 mins, Vector3 maxs)
        {
            // KillBox takes mins and maxs relative to the entity's origin.
            Vector3 boxMins = ent.ps.origin + mins;
            Vector3 boxMaxs = ent.ps.origin + maxs;
            for (var index = 0; index < world.Entities.Count; index++)
            {
                ICombatEntity other = world.Entities[index];
                if (other == ent)
                {
                    continue;
                }

                getAbsBounds(other, out Vector3 absmin, out Vector3 absmax);
                if (!Intersects(absmin, absmax, boxMins, boxMaxs))
                {
                    continue;
                }

                // Each entity that touches the box is damaged separately, in list order.
                var request = new DamageRequest
                {
                    target = other,
                    attacker = ent,
                    damage = k_TelefragDamage,
                    dflags = 8,
                    mod = MeansOfDeath.MOD_TELEFRAG,
                };
                world.Damage(in request);
            }
        }
    }
}
