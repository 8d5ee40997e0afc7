/*
 * Selects a missile's think behavior; None is 0, which is also the value of an unset field.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public enum MissileThink
    {
        None,
        G_FreeEntity,
        G_RunObject,
        rocketThink,
        thermalThinkStandard,
        thermalDetonatorExplode,
        TrapThink,
        laserTrapThink,
        laserTrapExplode,
        DetPackBlow,
        DEMP2_AltDetonate,
        DEMP2_AltRadiusDamage,
        WP_flechette_alt_blow
    }
}
