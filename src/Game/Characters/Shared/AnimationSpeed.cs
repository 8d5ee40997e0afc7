/*
 * Turns a bitmask of active force powers into animation speed multipliers. The server values
 * double both legs and torso under rage, and the torso value then goes by reference through
 * PlayerAnimation.SaberStartTransAnim so the saber level and torso animation can change it. The
 * client values use their own smaller scales, and there speed also affects the legs.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public static class AnimationSpeed
    {
        private const float k_ServerRageScale = 2.0f;

        private const float k_ClientRageLegsScale = 1.3f;
        private const float k_ClientSpeedLegsScale = 1.7f;
        private const float k_ClientRageTorsoScale = 1.7f;

        public static float ServerLegs(int forcePowersActive)
        {
            return IsActive(forcePowersActive, ForcePower.FP_RAGE) ? k_ServerRageScale : 1.0f;
        }

        public static float ServerTorso(int forcePowersActive, int saberAnimLevel, int torsoAnim)
        {
            float speed = ServerLegs(forcePowersActive);
            PlayerAnimation.SaberStartTransAnim(saberAnimLevel, torsoAnim, ref speed);
            return speed;
        }

        public static float ClientLegs(int forcePowersActive)
        {
            if (IsActive(forcePowersActive, ForcePower.FP_RAGE))
                return k_ClientRageLegsScale;
            // Rage is tested first, so when both the rage and speed bits are set the legs get 1.3
            // rather than 1.7.
            if (IsActive(forcePowersActive, ForcePower.FP_SPEED))
                return k_ClientSpeedLegsScale;
            return 1.0f;
        }

        public static float ClientTorso(int forcePowersActive)
        {
            return IsActive(forcePowersActive, ForcePower.FP_RAGE) ? k_ClientRageTorsoScale : 1.0f;
        }

        private static bool IsActive(int forcePowersActive, ForcePower power)
        {
            // Each ForcePower value is a bit index into the mask, so a power with value 3 would
            // count as active when bit 0x8 is set.
            return (forcePowersActive & (1 << (int)power)) != 0;
        }
    }
}
