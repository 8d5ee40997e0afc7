/*
 * Turns a killer name, a victim name and a means-of-death name into one kill-feed line. Format
 * parses the name into the MeansOfDeath enum and hands off to Obituary. Obituary picks a self or
 * environment phrase when there is no killer and a killer phrase otherwise, and each phrase comes
 * from a switch with a catch-all default.
 */
using System;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Builds client obituary lines from means-of-death names carried in RPCs.
    /// </summary>
    internal static class ObituaryText
    {
        /// <summary>
        /// Appended after each name, the victim's and the killer's, in every line built here.
        /// </summary>
        const string k_ColorWhite = "^7";
        const string k_DiedGeneric = "died.";

        internal static string Format(string killerName, string victimName, string meansOfDeath)
        {
            // An unparseable or null name falls back to MOD_UNKNOWN. Enum.TryParse also accepts a
            // numeric string, and a number with no named member lands in the switches' default
            // cases.
            if (!Enum.TryParse(meansOfDeath, out MeansOfDeath mod))
            {
                mod = MeansOfDeath.MOD_UNKNOWN;
            }

            return Obituary(killerName, victimName, mod);
        }

        internal static string Obituary(string killerName, string victimName, MeansOfDeath mod)
        {
            var victim = victimName + k_ColorWhite;
            // A null or empty killer means the victim died alone, so victim "V" with MOD_LAVA
            // gives "V^7 died.".
            if (string.IsNullOrEmpty(killerName))
            {
                return victim + " " + GetSingleClientMessage(mod);
            }

            // The victim comes first, then the phrase, then the killer: "V", "K" and MOD_SABER
            // give "V^7 was sabered by K^7".
            return victim + " " + GetKillMessage(mod) + " " + killerName + k_ColorWhite;
        }

        private static string GetSingleClientMessage(MeansOfDeath mod)
        {
            switch (mod)
            {
                // Environment causes, and MOD_UNKNOWN, read as a plain death with no mention of
                // the victim's own weapon.
                case MeansOfDeath.MOD_UNKNOWN:
                case MeansOfDeath.MOD_WATER:
                case MeansOfDeath.MOD_SLIME:
                case MeansOfDeath.MOD_LAVA:
                case MeansOfDeath.MOD_CRUSH:
                case MeansOfDeath.MOD_FALLING:
                case MeansOfDeath.MOD_TARGET_LASER:
                case MeansOfDeath.MOD_TRIGGER_HURT:
                    return k_DiedGeneric;
                // Weapon causes are grouped by phrase; MOD_DEMP2_ALT has no case here and so falls
                // to the default.
                case MeansOfDeath.MOD_BRYAR_PISTOL:
                case MeansOfDeath.MOD_BRYAR_PISTOL_ALT:
                case MeansOfDeath.MOD_BLASTER:
                case MeansOfDeath.MOD_DISRUPTOR:
                case MeansOfDeath.MOD_DISRUPTOR_SPLASH:
                case MeansOfDeath.MOD_DISRUPTOR_SNIPER:
                case MeansOfDeath.MOD_BOWCASTER:
                case MeansOfDeath.MOD_REPEATER:
                case MeansOfDeath.MOD_REPEATER_ALT:
                case MeansOfDeath.MOD_FLECHETTE:
                    return "shot himself";
                case MeansOfDeath.MOD_REPEATER_ALT_SPLASH:
                case MeansOfDeath.MOD_FLECHETTE_ALT_SPLASH:
                case MeansOfDeath.MOD_ROCKET:
                case MeansOfDeath.MOD_ROCKET_SPLASH:
                case MeansOfDeath.MOD_ROCKET_HOMING:
                case MeansOfDeath.MOD_ROCKET_HOMING_SPLASH:
                case MeansOfDeath.MOD_THERMAL:
                case MeansOfDeath.MOD_THERMAL_SPLASH:
                case MeansOfDeath.MOD_TRIP_MINE_SPLASH:
                case MeansOfDeath.MOD_TIMED_MINE_SPLASH:
                case MeansOfDeath.MOD_DET_PACK_SPLASH:
                    return "blew himself up";
                case MeansOfDeath.MOD_DEMP2:
                    return "electrocuted himself";
                // Any cause not listed, such as MOD_SABER or MOD_DEMP2_ALT, reads as a suicide.
                default:
                    return "killed himself";
            }
        }

        private static string GetKillMessage(MeansOfDeath mod)
        {
            // Several causes share a phrase, including MOD_THERMAL and MOD_DET_PACK_SPLASH, which
            // both read "was detonated by".
            switch (mod)
            {
                case MeansOfDeath.MOD_STUN_BATON:
                    return "was brutally stunned by";
                case MeansOfDeath.MOD_MELEE:
                    return "received a swift kick to the face from";
                case MeansOfDeath.MOD_SABER:
                    return "was sabered by";
                case MeansOfDeath.MOD_BRYAR_PISTOL:
                case MeansOfDeath.MOD_BRYAR_PISTOL_ALT:
                    return "was shot by";
                case MeansOfDeath.MOD_BLASTER:
                    return "was blasted by";
                case MeansOfDeath.MOD_DISRUPTOR:
                case MeansOfDeath.MOD_DISRUPTOR_SPLASH:
                    return "was disrupted by";
                case MeansOfDeath.MOD_DISRUPTOR_SNIPER:
                    return "was sniped by";
                case MeansOfDeath.MOD_BOWCASTER:
                    return "was bolted by";
                case MeansOfDeath.MOD_REPEATER:
                    return "was riddled by";
                case MeansOfDeath.MOD_REPEATER_ALT:
                case MeansOfDeath.MOD_REPEATER_ALT_SPLASH:
                    return "was smashed by";
                case MeansOfDeath.MOD_DEMP2:
                case MeansOfDeath.MOD_DEMP2_ALT:
                    return "was electrocuted by";
                case MeansOfDeath.MOD_FLECHETTE:
                    return "was spiked by";
                case MeansOfDeath.MOD_FLECHETTE_ALT_SPLASH:
                    return "was shrapnelled by";
                case MeansOfDeath.MOD_ROCKET:
                case MeansOfDeath.MOD_ROCKET_SPLASH:
                    return "was rocketed by";
                case MeansOfDeath.MOD_ROCKET_HOMING:
                case MeansOfDeath.MOD_ROCKET_HOMING_SPLASH:
                    return "was homed by";
                case MeansOfDeath.MOD_THERMAL:
                case MeansOfDeath.MOD_THERMAL_SPLASH:
                    return "was detonated by";
                case MeansOfDeath.MOD_TRIP_MINE_SPLASH:
                    return "was tripped by";
                case MeansOfDeath.MOD_TIMED_MINE_SPLASH:
                    return "was mined by";
                case MeansOfDeath.MOD_DET_PACK_SPLASH:
                    return "was detonated by";
                case MeansOfDeath.MOD_FORCE_DARK:
                    return "was annihilated by";
                case MeansOfDeath.MOD_SENTRY:
                    return "was sentry-killed by";
                case MeansOfDeath.MOD_TELEFRAG:
                    return "was crushed into another dimension by";
                // MOD_FALLING with a killer reads as being thrown, while without a killer
                // GetSingleClientMessage gives the plain death.
                case MeansOfDeath.MOD_FALLING:
                    return "was thrown to their doom by";
                default:
                    // Includes MOD_UNKNOWN, so an unrecognised name with a killer still yields a
                    // complete line.
                    return "was killed by";
            }
        }
    }
}
