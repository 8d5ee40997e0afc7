/*
 * Powerup identifiers from PW_NONE at 0 to PW_YSALAMIRI at 15; PW_NUM_POWERUPS is 16, equal to
 * Jk2Constants.MAX_POWERUPS, so one more member would push the count past that constant.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum Powerup
    {
        PW_NONE,
        PW_QUAD,
        PW_BATTLESUIT,
        PW_HASTE,
        PW_REDFLAG,
        PW_BLUEFLAG,
        PW_NEUTRALFLAG,
        PW_SHIELDHIT,
        PW_SPEEDBURST,
        PW_DISINT_4,
        PW_SPEED,
        PW_FORCE_LIGHTNING,
        PW_FORCE_ENLIGHTENED_LIGHT,
        PW_FORCE_ENLIGHTENED_DARK,
        PW_FORCE_BOON,
        PW_YSALAMIRI,
        PW_NUM_POWERUPS
    }
}
