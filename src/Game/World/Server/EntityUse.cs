/*
 * Use behaviours for movers, breakables, triggers, timers, targets, teleporters, relays, effect
 * runners, shield converters and items. None is 0, so an unset field reads as None. Members are
 * positional, so inserting one renumbers everything after it.
 */
namespace Synotia.JediArena.Runtime.Game.World.Server
{
    public enum EntityUse
    {
        None,
        Use_BinaryMover,
        BreakableBrushUse,
        GlassUse,
        func_usable_use,
        Use_Multi,
        Use_target_push,
        hurt_use,
        func_timer_use,
        Use_Target_Give,
        Use_target_remove_powerups,
        Use_Target_Delay,
        Use_Target_Score,
        Use_Target_Print,
        Use_Target_Speaker,
        target_teleporter_use,
        target_relay_use,
        target_kill_use,
        fx_runner_use,
        shield_power_converter_use,
        Use_Item,
    }
}
