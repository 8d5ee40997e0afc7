using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.World.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Client
{
    /// <summary>
    /// Pure mapping from gametype pickups and objects to their world models and scales.
    /// </summary>
    internal static class GametypeItemVisuals
    {
        /// <summary>Render scale of the CTF/CTY flags.</summary>
        public const float k_FlagScale = 0.7f;

        public const string k_HolocronClassname = "misc_holocron";

        public const string k_JediMasterStartClassname = "info_jedimaster_start";
        public const string k_JediMasterSaberModel = "models/weapons/saber";

        private const int k_YsalamiriModelIndex = 1;
        private const string k_CountKey = "count";

        /// <summary>
        /// Indexed by force power, in the same order as the server's holocron power names.
        /// </summary>
        private static readonly string[] s_ForceHolocronModels =
        {
            "models/map_objects/mp/lt_heal",       // Heal
            "models/map_objects/mp/force_jump",    // Jump
            "models/map_objects/mp/force_speed",   // Speed
            "models/map_objects/mp/force_push",    // Push
            "models/map_objects/mp/force_pull",    // Pull
            "models/map_objects/mp/lt_telepathy",  // Mind Trick
            "models/map_objects/mp/dk_grip",       // Grip
            "models/map_objects/mp/dk_lightning",  // Lightning
            "models/map_objects/mp/dk_rage",       // Dark Rage
            "models/map_objects/mp/lt_protect",    // Protect
            "models/map_objects/mp/lt_absorb",     // Absorb
            "models/map_objects/mp/lt_healother",  // Team Heal
            "models/map_objects/mp/dk_powerother", // Team Replenish
            "models/map_objects/mp/dk_drain",      // Drain
            "models/map_objects/mp/force_sight",   // Seeing
            "models/map_objects/mp/saber_attack",  // Saber Attack
            "models/map_objects/mp/saber_defend",  // Saber Defend
            "models/map_objects/mp/saber_throw",   // Saber Throw
        };

        public static bool IsFlag(in ItemData item) => item.giType == ItemType.IT_TEAM && (item.giTag == 4 || item.giTag == 5);

        /// <summary>
        /// Holocron model for a force power index, clamped to the known models.
        /// </summary>
        public static string GetHolocronModel(int forcePower)
        {
            // Out-of-range powers clamp to the ends: -3 gives the Heal model and 40 gives the
            // Saber Throw model.
            int power = forcePower < 0 ? 0 : (forcePower >= s_ForceHolocronModels.Length ? s_ForceHolocronModels.Length - 1 : forcePower);
            return s_ForceHolocronModels[power];
        }

        public static int GetHolocronPower(MapEntityData data)
        {
            // The power comes from the map's "count" key and defaults to "0", which is Heal.
            data.SpawnInt(k_CountKey, "0", out int forcePower);
            return forcePower;
        }

        public static string GetWorldModel(in ItemData item, Jk2Gametype gametype)
        {
            string[] models = item.world_model;
            if (models == null || models.Length == 0) return null;

            // In CTY, flags use their second world model when one is set. Every other item, and a
            // flag with no second entry, uses the first.
            string model = gametype == Jk2Gametype.GT_CTY && IsFlag(in item) && models.Length > 1 && !string.IsNullOrEmpty(models[1])
                ? models[1]
                : models[0];

            // An empty model name returns null, the same as having no model.
            return string.IsNullOrEmpty(model) ? null : model;
        }

        /// <summary>
        /// Flags use k_FlagScale; every other pickup keeps 1.
        /// </summary>
        public static float GetModelScale(in ItemData item) => IsFlag(in item) ? k_FlagScale : 1f;
    }
}
