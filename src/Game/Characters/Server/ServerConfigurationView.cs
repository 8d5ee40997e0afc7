/*
 * Copies five gameplay settings out of a ServerConfiguration into a readonly struct. Later changes
 * to the configuration object do not show up in a view that already exists.
 */
using Synotia.JediArena.Runtime.DataManagement;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary> Schnappschuss der gameplayrelevanten Server-Konfiguration. </summary>
    public readonly struct ServerConfigurationView
    {
        public readonly float gravity;
        public readonly int weaponDisable;
        public readonly int duelWeaponDisable;
        public readonly int forcePowerDisable;
        public readonly int weaponRespawn;

        /// <summary>
        /// Each value is read once, here, so a new view must be built to pick up changed settings.
        /// </summary>
        public ServerConfigurationView(ServerConfiguration config)
        {
            gravity = config.g_gravity;
            weaponDisable = config.g_weaponDisable;
            duelWeaponDisable = config.g_duelWeaponDisable;
            forcePowerDisable = config.g_forcePowerDisable;
            weaponRespawn = config.g_weaponrespawn;
        }
    }
}
