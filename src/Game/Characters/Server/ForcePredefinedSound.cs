/*
 * Predefined force sound codes: PDSOUND_NONE is 0, and the six named sounds take the values 1 to
 * 6.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public enum ForcePredefinedSound
    {
        PDSOUND_NONE = 0,
        PDSOUND_PROTECTHIT,
        PDSOUND_PROTECT,
        PDSOUND_ABSORBHIT,
        PDSOUND_ABSORB,
        PDSOUND_FORCEJUMP,
        PDSOUND_FORCEGRIP
    }
}
