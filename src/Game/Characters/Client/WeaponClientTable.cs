/*
 * Maps an integer weapon index to client presentation data: a WeaponClientInfo entry built once by
 * Build into s_Weapons, plus parallel string tables for world models, HUD icons and display names.
 * Every lookup casts the index to uint before the bounds check. As a result, negative and
 * too-large indices fall through to a default (default info, null model or icon, empty name)
 * instead of throwing. s_Weapons has sixteen entries while the three string tables have fourteen,
 * so the last two weapon slots resolve only through Get. The tables are filled once during type
 * initialization, and nothing here writes them afterwards.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Client-side weapon presentation table: sounds, effect names, projectile
    /// models, HUD icons and display names, indexed by weapon enum value.
    /// </summary>
    internal static class WeaponClientTable
    {
        public const string k_SelectSound = "sound/weapons/change.wav";

        // Disruptor scope sounds.
        public const string k_ZoomStartSound = "sound/weapons/disruptor/zoomstart.wav";
        public const string k_ZoomEndSound = "sound/weapons/disruptor/zoomend.wav";
        public const string k_ZoomLoopSound = "sound/weapons/disruptor/zoomloop.wav";

        /// <summary>
        /// GetIcon appends this to the base icon path only when the weapon has no ammo, so
        /// "gfx/hud/w_icon_blaster" becomes "gfx/hud/w_icon_blaster_na"; a null icon gets no
        /// suffix.
        /// </summary>
        private const string k_NoAmmoIconSuffix = "_na";

        /// <summary>
        /// Projectile models fed to the missileModel and missileAltModel arguments in Build.
        /// Flechette is the only entry whose two models differ; rocket, thermal, trip mine and det
        /// pack pass one constant for both.
        /// </summary>
        private const string k_FlechetteModel = "models/weapons2/golan_arms/projectilemain";
        private const string k_FlechetteAltModel = "models/weapons2/golan_arms/projectile";
        private const string k_RocketModel = "models/weapons2/merr_sonn/projectile";
        private const string k_ThermalModel = "models/weapons2/thermal/thermal_proj";
        /// <summary>
        /// The trip mine and det pack projectile paths are the same strings as their entries in
        /// s_WorldModels, so the thrown and held forms share one model.
        /// </summary>
        private const string k_TripMineModel = "models/weapons2/laser_trap/laser_trap_w";
        private const string k_DetPackModel = "models/weapons2/detpack/det_pack_proj";

        /// <summary>
        /// Looping sounds passed as missileSound; only the rocket and thermal entries set one.
        /// </summary>
        private const string k_RocketLoop = "sound/weapons/rocket/missileloop.wav";
        private const string k_ThermalLoop = "sound/weapons/thermal/thermloop.wav";

        /// <summary>
        /// Returns the presentation entry for a weapon index. Slots written as default in Build
        /// (none, saber, emplaced gun) return the same value as an out-of-range index, so callers
        /// cannot tell the two apart from the result.
        /// </summary>
        public static WeaponClientInfo Get(int weapon)
        {
            // The uint cast folds the negative check into one comparison: -1 becomes 4294967295,
            // which is never below the length of 16, so it lands in the default branch along with
            // 16 and above.
            if ((uint)weapon >= (uint)s_Weapons.Length)
            {
                return default;
            }

            return s_Weapons[weapon];
        }

        /// <summary>Third-person/projectile model path, null when none is registered.</summary>
        public static string GetWorldModel(int weapon)
        {
            // Entries exist for indices 0 to 13 only: 1 gives the stun baton model, 0 and 2 hold
            // null, and 14 or 15 fall off the end and also give null.
            return (uint)weapon < (uint)s_WorldModels.Length ? s_WorldModels[weapon] : null;
        }

        /// <summary>
        /// HUD weapon icon: the "_na" variant is used when the weapon has no ammo.
        /// </summary>
        public static string GetIcon(int weapon, bool hasAmmo)
        {
            // Same bounds rule as Get; index 0 yields the null none entry, while index 2 has an
            // icon even though its world model is null.
            string icon = (uint)weapon < (uint)s_Icons.Length ? s_Icons[weapon] : null;
            // The suffix is applied only to a real path: weapon 4 with hasAmmo false returns
            // "gfx/hud/w_icon_blaster_na", and weapon 0 returns null either way.
            return icon != null && !hasAmmo ? icon + k_NoAmmoIconSuffix : icon;
        }

        public static string GetName(int weapon)
        {
            // Falls back to string.Empty rather than null, matching the none entry, so the result
            // can be displayed or concatenated without a null check; index 15 returns empty.
            return (uint)weapon < (uint)s_Names.Length ? s_Names[weapon] : string.Empty;
        }

        /// <summary>
        /// Builds the sixteen-entry info array in index order; each slot must sit at the position
        /// of the weapon its trailing comment names, since Get indexes positionally. Only named
        /// arguments are passed, so any field a weapon omits keeps its optional parameter default.
        /// </summary>
        private static WeaponClientInfo[] Build()
        {
            // Several weapons reuse one sound for fire and alt fire (stun baton, bowcaster,
            // thermal, trip mine, det pack), and the turret entry carries only effects, no sounds.
            return new WeaponClientInfo[]
            {
                default,                // WP_NONE
                new WeaponClientInfo(                       // WP_STUN_BATON
                    fireSound: "sound/weapons/baton/fire",
                    altFireSound: "sound/weapons/baton/fire"),
                default,                // WP_SABER
                new WeaponClientInfo(                       // WP_BRYAR_PISTOL
                    fireSound: "sound/weapons/bryar/fire.wav",
                    altFireSound: "sound/weapons/bryar/alt_fire.wav",
                    altChargeSound: "sound/weapons/bryar/altcharge.wav",
                    muzzleEffect: "bryar/muzzle_flash",
                    stunEffect: "bryar/shot",
                    fleshEffect: "bryar/shot"),
                new WeaponClientInfo(                       // WP_BLASTER
                    fireSound: "sound/weapons/blaster/fire.wav",
                    altFireSound: "sound/weapons/blaster/alt_fire.wav",
                    muzzleEffect: "blaster/muzzle_flash",
                    stunEffect: "blaster/shot",
                    fleshEffect: "blaster/shot"),
                new WeaponClientInfo(                       // WP_DISRUPTOR
                    fireSound: "sound/weapons/disruptor/fire.wav",
                    altFireSound: "sound/weapons/disruptor/alt_fire.wav",
                    altChargeSound: "sound/weapons/disruptor/altCharge.wav",
                    muzzleEffect: "disruptor/muzzle_flash"),
                new WeaponClientInfo(                       // WP_BOWCASTER
                    fireSound: "sound/weapons/bowcaster/fire.wav",
                    altFireSound: "sound/weapons/bowcaster/fire.wav",
                    chargeSound: "sound/weapons/bowcaster/altcharge.wav",
                    muzzleEffect: "bowcaster/muzzle_flash",
                    stunEffect: "bowcaster/shot",
                    fleshEffect: "bowcaster/shot"),
                new WeaponClientInfo(                       // WP_REPEATER
                    fireSound: "sound/weapons/repeater/fire.wav",
                    altFireSound: "sound/weapons/repeater/alt_fire.wav",
                    muzzleEffect: "repeater/muzzle_flash",
                    stunEffect: "repeater/projectile",
                    fleshEffect: "repeater/alt_projectile"),
                new WeaponClientInfo(                       // WP_DEMP2
                    fireSound: "sound/weapons/demp2/fire.wav",
                    altFireSound: "sound/weapons/demp2/altfire.wav",
                    altChargeSound: "sound/weapons/demp2/altCharge.wav",
                    muzzleEffect: "demp2/muzzle_flash",
                    stunEffect: "demp2/projectile"),
                new WeaponClientInfo(                       // WP_FLECHETTE
                    fireSound: "sound/weapons/flechette/fire.wav",
                    altFireSound: "sound/weapons/flechette/alt_fire.wav",
                    muzzleEffect: "flechette/muzzle_flash",
                    stunEffect: "flechette/shot",
                    fleshEffect: "flechette/alt_shot",
                    missileModel: k_FlechetteModel,
                    missileAltModel: k_FlechetteAltModel),
                new WeaponClientInfo(                       // WP_ROCKET_LAUNCHER
                    fireSound: "sound/weapons/rocket/fire.wav",
                    altFireSound: "sound/weapons/rocket/alt_fire.wav",
                    muzzleEffect: "rocket/muzzle_flash",
                    stunEffect: "rocket/shot",
                    fleshEffect: "rocket/shot",
                    missileModel: k_RocketModel,
                    missileAltModel: k_RocketModel,
                    missileSound: k_RocketLoop),
                new WeaponClientInfo(                       // WP_THERMAL
                    fireSound: "sound/weapons/thermal/fire.wav",
                    altFireSound: "sound/weapons/thermal/fire.wav",
                    chargeSound: "sound/weapons/thermal/charge.wav",
                    altChargeSound: "sound/weapons/thermal/charge.wav",
                    missileModel: k_ThermalModel,
                    missileAltModel: k_ThermalModel,
                    missileSound: k_ThermalLoop),
                new WeaponClientInfo(                       // WP_TRIP_MINE
                    fireSound: "sound/weapons/laser_trap/fire.wav",
                    altFireSound: "sound/weapons/laser_trap/fire.wav",
                    missileModel: k_TripMineModel,
                    missileAltModel: k_TripMineModel),
                new WeaponClientInfo(                       // WP_DET_PACK
                    fireSound: "sound/weapons/detpack/fire.wav",
                    altFireSound: "sound/weapons/detpack/fire.wav",
                    missileModel: k_DetPackModel,
                    missileAltModel: k_DetPackModel),
                default,                // WP_EMPLACED_GUN
                new WeaponClientInfo(                       // WP_TURRET
                    muzzleEffect: "turret/muzzle_flash",
                    stunEffect: "turret/shot",
                    fleshEffect: "turret/shot")
            };
        }

        /// <summary>
        /// Filled by calling Build during static initialization; field initializers run in textual
        /// order, and Build reads only constants, so placing this after the method and before the
        /// other tables does not affect the result.
        /// </summary>
        private static readonly WeaponClientInfo[] s_Weapons = Build();

        /// <summary>
        /// Third-person weapon models, indexed by enum value.
        /// </summary>
        private static readonly string[] s_WorldModels =
        {
            null,                       // WP_NONE
            "models/weapons2/stun_baton/baton_w",   // WP_STUN_BATON
            null,                       // WP_SABER
            "models/weapons2/briar_pistol/briar_pistol_w", // WP_BRYAR_PISTOL
            "models/weapons2/blaster_r/blaster_w",  // WP_BLASTER
            "models/weapons2/disruptor/disruptor_w", // WP_DISRUPTOR
            "models/weapons2/bowcaster/bowcaster_w", // WP_BOWCASTER
            "models/weapons2/heavy_repeater/heavy_repeater_w", // WP_REPEATER
            "models/weapons2/demp2/demp2_w",        // WP_DEMP2
            "models/weapons2/golan_arms/golan_arms_w", // WP_FLECHETTE
            "models/weapons2/merr_sonn/merr_sonn_w", // WP_ROCKET_LAUNCHER
            "models/weapons2/thermal/thermal_w",    // WP_THERMAL
            "models/weapons2/laser_trap/laser_trap_w", // WP_TRIP_MINE
            "models/weapons2/detpack/det_pack_proj" // WP_DET_PACK
        };

        /// <summary>
        /// HUD weapon icons, indexed by enum value. The none entry is null.
        /// </summary>
        private static readonly string[] s_Icons =
        {
            null,   // WP_NONE
            "gfx/hud/w_icon_stunbaton",
            "gfx/hud/w_icon_lightsaber",
            "gfx/hud/w_icon_briar",
            "gfx/hud/w_icon_blaster",
            "gfx/hud/w_icon_disruptor",
            "gfx/hud/w_icon_bowcaster",
            "gfx/hud/w_icon_repeater",
            "gfx/hud/w_icon_demp2",
            "gfx/hud/w_icon_flechette",
            "gfx/hud/w_icon_merrsonn",
            "gfx/hud/w_icon_thermal",
            "gfx/hud/w_icon_tripmine",
            "gfx/hud/w_icon_detpack"
        };

        /// <summary>Display names, indexed by enum value.</summary>
        private static readonly string[] s_Names =
        {
            string.Empty,                               // WP_NONE
            "Stun Baton",
            "Lightsaber",
            "Bryar Blaster Pistol",
            "E11-Blaster Rifle",
            "Tenloss DXR-6 Disruptor rifle",
            "Wookiee Bowcaster",
            "Imperial Heavy Repeater",
            "Destructive Electro-Magnetic Pulse 2 Gun",
            "Golan Arms FC1 Flechette Weapon",
            "Merr-Sonn PLX-2M Portable Missile System",
            "Thermal Detonator",
            "Trip Mines",
            "Detonation Packs"
        };
    }
}
