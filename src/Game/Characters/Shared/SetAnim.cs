/*
 * Animation target bits, where SETANIM_BOTH is 1 | 2 = 3 for torso and legs together, plus option
 * flags as distinct bits 1, 2, 4 and 8, with SETANIM_FLAG_NORMAL at 0 setting none.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public static class SetAnim
    {
        public const int SETANIM_TORSO = 1;
        public const int SETANIM_LEGS = 2;
        public const int SETANIM_BOTH = SETANIM_TORSO |	SETANIM_LEGS;

        public const int SETANIM_FLAG_NORMAL = 0;
        public const int SETANIM_FLAG_OVERRIDE = 1;
        public const int SETANIM_FLAG_HOLD = 2;
        public const int SETANIM_FLAG_RESTART = 4;
        public const int SETANIM_FLAG_HOLDLESS = 8;
    }
}
