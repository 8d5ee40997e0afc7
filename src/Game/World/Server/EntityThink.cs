/*
 * Think behaviours an entity can name, covering freeing, doors and movers, trains, brushes,
 * triggers, timers, effect runners, items, shields, sentries, dropped flags, holocrons and sabers.
 * None is 0, so an unset field reads as None. The values are positional, so inserting a member
 * shifts every later number.
 */
namespace Synotia.JediArena.Runtime.Game.World.Server
{
    public enum EntityThink
    {
        None,
        G_FreeEntity,
        ReturnToPos1,
        Think_SpawnNewDoorTrigger,
        Think_MatchTeam,
        Think_BeginMoving,
        Think_SetupTrainTargets,
        BrushThink,
        func_wait_return_solid,
        func_usable_think,
        multi_wait,
        trigger_always_think,
        AimAtTarget,
        func_timer_think,
        Think_Target_Delay,
        fx_runner_think,
        fx_runner_link,
        check_recharge,
        FinishSpawningItem,
        RespawnItem,
        CreateShield,
        ShieldThink,
        ShieldGoSolid,
        pas_think,
        sentryExpire,
        Team_DroppedFlagThink,
        HolocronThink,
        JMSaberThink,
    }
}
