/*
 * Holds the mouse sensitivity and pitch inversion, and Sanitize clamps the sensitivity to the
 * allowed range.
 */
using System;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    [Serializable]
    public sealed class MouseSettings
    {
        public float sensitivity = 1.0f;
        public bool invertPitch;

        public void Sanitize()
        {
            sensitivity = SettingsMath.ClampMouseSensitivity(sensitivity);
        }
    }
}
