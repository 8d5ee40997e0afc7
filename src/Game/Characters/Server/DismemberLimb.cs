/*
 * Dismemberable limb identifiers; numbering starts at 10, so HEAD is 10 and RLEG is 15.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public enum DismemberLimb
    {
        G2_MODELPART_HEAD = 10,
        G2_MODELPART_WAIST,
        G2_MODELPART_LARM,
        G2_MODELPART_RARM,
        G2_MODELPART_LLEG,
        G2_MODELPART_RLEG
    }
}
