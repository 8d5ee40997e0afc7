/*
 * Enumerations for the settings code: graphics presets, options tabs, shadow levels, control
 * groups, and the availability and section of each force power.
 */
namespace Synotia.JediArena.Runtime.SettingsManagement
{
    public enum GraphicsPreset
    {
        /// <summary>
        /// Custom is value zero, so an unset GraphicsPreset field reads as Custom rather than Low.
        /// </summary>
        Custom,
        Low,
        Medium,
        High,
    }

    public enum OptionsTab
    {
        Video,
        Graphics,
        Audio,
        Game,
        Mouse,
        Controls,
    }

    public enum ShadowQuality
    {
        Off,
        Low,
        Medium,
        High,
        VeryHigh,
    }

    public enum ControlGroup
    {
        Movement,
        Look,
        Attack,
        Saber,
        Items,
        ForcePowers,
        Misc,
    }

    public enum ForceConfigAvailability
    {
        Available,
        Disabled,
        Holocron,
        JediMaster,
    }

    public enum ForcePowerSection
    {
        Neutral,
        Light,
        Dark,
        Saber,
    }
}
