namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    /// <summary>
    /// The number comments below hold only while the order is unchanged, because inserting a member
    /// shifts every later value. LS_MOVE_MAX is 118.
    /// </summary>
    public enum SaberMove
    {
        LS_NONE = 0,					// Not attacking
        LS_READY,
        LS_DRAW,
        LS_PUTAWAY,

        // General attacks
        LS_A_TL2BR,
        LS_A_L2R,
        LS_A_BL2TR,
        LS_A_BR2TL,
        LS_A_R2L,
        LS_A_TR2BL,
        LS_A_T2B,

        // Special attacks
        // Strong attacks
        LS_A_BACKSTAB,					// 11 - Player attacking backwards
        LS_A_BACK,						// 12 - Knockdown type attack from behind
        LS_A_BACK_CR,					// 13 - Knockdown type attack from behind while crouched
        LS_A_LUNGE,
        LS_A_JUMP_T__B_,				// 15 - Strong jump down attack
        LS_A_FLIP_STAB,					// 16 - Strong flip-over-player attack
        LS_A_FLIP_SLASH,				// 17 - Strong Flip-over-player-attack and hit them as you land

        // Quick attacks
        LS_S_TL2BR,
        LS_S_L2R,
        LS_S_BL2TR,
        LS_S_BR2TL,						//	21
        LS_S_R2L,						//	22
        LS_S_TR2BL,						//	23
        LS_S_T2B,						//	24

        // Synced moves for actually clashing
        LS_R_TL2BR,
        LS_R_L2R,
        LS_R_BL2TR,
        LS_R_BR2TL,						//	28
        LS_R_R2L,						//	29
        LS_R_TR2BL,						//	30
        LS_R_T2B,						//	31

        // Transition moves
        LS_T1_BR__R,
        LS_T1_BR_TR,
        LS_T1_BR_T_,
        LS_T1_BR_TL,
        LS_T1_BR__L,
        LS_T1_BR_BL,
        LS_T1__R_BR,
        LS_T1__R_TR,
        LS_T1__R_T_,
        LS_T1__R_TL,
        LS_T1__R__L,
        LS_T1__R_BL,
        LS_T1_TR_BR,
        LS_T1_TR__R,
        LS_T1_TR_T_,
        LS_T1_TR_TL,
        LS_T1_TR__L,
        LS_T1_TR_BL,
        LS_T1_T__BR,
        LS_T1_T___R,
        LS_T1_T__TR,
        LS_T1_T__TL,
        LS_T1_T___L,
        LS_T1_T__BL,
        LS_T1_TL_BR,
        LS_T1_TL__R,
        LS_T1_TL_TR,
        LS_T1_TL_T_,
        LS_T1_TL__L,
        LS_T1_TL_BL,
        LS_T1__L_BR,
        LS_T1__L__R,
        LS_T1__L_TR,
        LS_T1__L_T_,
        LS_T1__L_TL,
        LS_T1__L_BL,
        LS_T1_BL_BR,
        LS_T1_BL__R,
        LS_T1_BL_TR,
        LS_T1_BL_T_,
        LS_T1_BL_TL,
        LS_T1_BL__L,

        // Bounces
        LS_B1_BR,						//	-- from a bounce BACK to a regular attack
        LS_B1__R,
        LS_B1_TR,
        LS_B1_T_,
        LS_B1_TL,
        LS_B1__L,
        LS_B1_BL,

        // Deflected attacks
        LS_D1_BR,						//	-- from a deflection BACK to a regular attack
        LS_D1__R,
        LS_D1_TR,
        LS_D1_T_,
        LS_D1_TL,
        LS_D1__L,
        LS_D1_BL,
        LS_D1_B_,

        // Reflected attacks
        LS_V1_BR,
        LS_V1__R,
        LS_V1_TR,
        LS_V1_T_,
        LS_V1_TL,
        LS_V1__L,
        LS_V1_BL,
        LS_V1_B_,

        // Broken parries
        LS_H1_T_,	//	97	//  -- TOP
        LS_H1_TR,//	98	//		 -- TOP_RIGHT
        LS_H1_TL,//	99	//		 -- TOP_LEFT
        LS_H1_BR,//	100	//		 -- BOTTOM_RIGHT
        LS_H1_B_,//	101	//		 -- BOTTOM
        LS_H1_BL,//	102	//	BOTTOM_LEFT

        // Knockaways
        LS_K1_T_,//	103	//	TOP
        LS_K1_TR,//	104	//	TOP_RIGHT
        LS_K1_TL,//	105	//	TOP_LEFT
        /// <summary>
        /// K1 has only five members, 103 to 107, so the parries start at 108.
        /// </summary>
        LS_K1_BR,
        LS_K1_BL,

        // Special parries
        LS_PARRY_UP,				// 108
        LS_PARRY_UR,				// 109
        LS_PARRY_UL,				// 110
        LS_PARRY_LR,				// 111
        LS_PARRY_LL,				// 112

        // Special reflections
        LS_REFLECT_UP,				// 113
        LS_REFLECT_UR,				// 114
        LS_REFLECT_UL,				// 115
        LS_REFLECT_LR,				// 116
        LS_REFLECT_LL,				// 117

        LS_MOVE_MAX,
    }
}
