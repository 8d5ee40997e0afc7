/*
 * Touch behaviours for doors, plats, buttons, triggers, items, shields, sentries, holocrons and
 * sabers; None is 0, so an unset field reads as None.
 */
namespace Synotia.JediArena.Runtime.Game.World.Server
{
    public enum EntityTouch
    {
        None,
        Touch_DoorTrigger,
        Touch_Plat,
        Touch_PlatCenterTrigger,
        Touch_Button,
        Touch_Multi,
        trigger_push_touch,
        trigger_teleporter_touch,
        hurt_touch,
        Touch_Item,
        ShieldTouch,
        SentryTouch,
        HolocronTouch,
        JMSaberTouch,
    }
}
