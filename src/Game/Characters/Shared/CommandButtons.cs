/*
 * Button bits of a player command. Each is a single power of two, so pressed buttons combine with
 * OR: BUTTON_ATTACK | BUTTON_ALT_ATTACK gives 129. No constant uses the bit value 2.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public static class CommandButtons
    {
        public const int BUTTON_ATTACK = 1;
        public const int BUTTON_USE_HOLDABLE = 4;
        public const int BUTTON_GESTURE = 8;
        public const int BUTTON_WALKING = 16;
        public const int BUTTON_USE = 32;
        public const int BUTTON_FORCEGRIP = 64;
        public const int BUTTON_ALT_ATTACK = 128;
        public const int BUTTON_ANY = 256;
        public const int BUTTON_FORCEPOWER = 512;
        public const int BUTTON_FORCE_LIGHTNING = 1024;
        public const int BUTTON_FORCE_DRAIN = 2048;
    }
}
