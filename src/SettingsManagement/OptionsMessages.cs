/*
 * Declares data-only event classes derived from AppEvent for the options screen: requests to
 * rebind, clear or reset key bindings, per-setting changes that carry the new value, opening,
 * closing and tab selection for the options form, and the force-power configuration dialog. The
 * rebind events carry the same row and slot indices that InputBindingEditor's methods take. None
 * of these classes has behaviour of its own; fields are public and set by whoever raises the
 * event.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    // Rebind-Events kennen nur Zeilenindizes.
    internal class StartRebindEvent : AppEvent { public int rowIndex; public int slot; }
    internal class ClearBindingEvent : AppEvent { public int rowIndex; public int slot; }
    internal class ResetBindingsEvent : AppEvent { }

    // Änderungen im Optionsformular.
    internal class ApplyGraphicsSettingsEvent : AppEvent { public GraphicsQualitySettings graphics; }
    internal class ApplyVideoSettingsEvent : AppEvent { public VideoSettings video; }
    /// <summary>
    /// volume is not range-checked here; SettingsMath.ClampVolume is the 0..1 clamp in this
    /// namespace.
    /// </summary>
    internal class ChangeVolumeEvent : AppEvent { public AudioChannel channel; public float volume; }
    internal class ChangeMusicEnabledEvent : AppEvent { public bool isEnabled; }
    internal class ChangeMouseSensitivityEvent : AppEvent { public float sensitivity; }
    internal class ChangeMutedWhenUnfocusedEvent : AppEvent { public bool isMuted; }
    internal class ChangeInvertPitchEvent : AppEvent { public bool invertPitch; }
    internal class ChangeGameSettingsEvent : AppEvent { public GameSettings game; }

    // Optionsformular und Formular-Events.
    internal class CloseOptionsEvent : AppEvent { }
    internal class OptionsClosedEvent : AppEvent { }
    internal class SelectOptionsTabEvent : AppEvent { public OptionsTab tab; }
    internal class ResetOptionsTabEvent : AppEvent { public OptionsTab tab; }

    // Force-Power-Konfiguration.
    internal class CloseForceConfigEvent : AppEvent { }
    internal class ForceConfigClosedEvent : AppEvent { }
    internal class ToggleForceSideEvent : AppEvent { }
    internal class ChangeForcePowerRankEvent : AppEvent { public ForcePower power; public bool lower; }
    internal class SelectForceTemplateEvent : AppEvent { public int index; }
    internal class ResetForcePowersEvent : AppEvent { }
    internal class UseServerForceDefaultsEvent : AppEvent { }
    internal class ApplyForcePowersEvent : AppEvent { }
}
