namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum SaberBlockedType
    {
        BLOCKED_NONE,
        BLOCKED_PARRY_BROKEN,	// 1 - when a lightsaber attack hits and knocks a player's saber down
        BLOCKED_ATK_BOUNCE,		// 2 - when a lightsaber attack hits and bounces off player's saber (still in attack)
        BLOCKED_UPPER_RIGHT,	//	3
        BLOCKED_UPPER_LEFT,		//	4
        BLOCKED_LOWER_RIGHT,	//	5
        BLOCKED_LOWER_LEFT,		//	6
        BLOCKED_TOP,			//	7
        /// <summary>
        /// The _PROJ variants run 8 to 12, mirroring the five positions 3 to 7 in the same order.
        /// </summary>
        BLOCKED_UPPER_RIGHT_PROJ,//	8
        BLOCKED_UPPER_LEFT_PROJ,//	9
        BLOCKED_LOWER_RIGHT_PROJ,//	10
        BLOCKED_LOWER_LEFT_PROJ,//	11
        BLOCKED_TOP_PROJ,		//	12
    }
}
