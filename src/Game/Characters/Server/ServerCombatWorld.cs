/*
 * Runs the server side of player combat for up to 32 client slots. Each frame it drains queued
 * player commands through movement, duels, cheats, inactivity and spectator handling, then runs
 * per-player force and saber updates, world entities, thrown sabers and missiles, publishes player
 * state, and finally advances the game rules and the body queue. It builds its damage, force,
 * saber, weapon and missile subsystems in the constructor, and acts as their host by answering
 * queries about entities, traces, teams and sounds. Game-rule callbacks are matched back to client
 * slots by client number. A player has to be registered before it can spawn, and is spawned
 * through the rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>
    /// The `m_Clients` slot index, the player's entity number and its `GameRulesClient.clientNum`
    /// are the same number, and every lookup by number depends on that.
    /// </summary>
    public sealed class ServerCombatWorld : ITeamGameHost, ITeamCombatHost, IGametypeWorldHost, IForceHost, ISaberCombatHost, ICombatHost, ISaberBladeSource, IGameRulesHost, IWeaponHost, IWorldEntityHost, ICombatWorld, IDisposable
    {
        private const string k_NoCheatsMessage = "Cheats are not enabled on this server.";
        private const string k_MustBeAliveMessage = "You must be alive to use this command.";
        private const string k_SetViewposUsage = "usage: setviewpos x y z yaw";
        private const int k_SetViewposArgumentCount = 4;
        private const int k_GiveAmmoDefault = 999;
        /// <summary>
        /// Bounds for clamping a command's serverTime: at most 200 ms ahead of or 1000 ms behind
        /// the world clock. A single command may also cover at most 200 ms of movement.
        /// </summary>
        private const int k_MaxCommandLeadMs = 200;
        private const int k_MaxCommandLagMs = 1000;
        private const int k_MaxCommandMsec = 200;
        private const int k_OtherKillerDebounceMs = 100;
        private const int k_MillisecondsPerSecond = 1000;
        private const float k_KickStrengthScale = 0.05f;
        private const float k_KickPushPerStrength = 40f;
        private const float k_KickLift = 200f;
        /// <summary>
        /// Tested against `m_Random.Next(1, 11)`, which returns 1..10, so a kick knocks the target
        /// down in 3 of 10 cases.
        /// </summary>
        private const int k_KickKnockdownChanceOutOfTen = 3;
        private const int k_KnockdownDurationMs = 1100;
        private const int k_OtherKillerDurationMs = 5000;
        private const int k_PunchSoundCount = 4;
        private const int k_DebugBoxTime = 100;
        private const int k_DebugBoxColor = 0;
        private const string k_SaberOffSound = "sound/weapons/saber/saberoffquick.wav";
        private const string k_SaberOnSound = "sound/weapons/saber/saberon.wav";
        private const int k_DuelCooldownMs = 10000;
        private const int k_DuelStartDelayMs = 2000;
        private const int k_DuelChallengeWindowMs = 5000;
        private const int k_DuelChallengeAnimMs = 1000;
        private const int k_DuelSaberOffWeaponTimeMs = 400;
        private const float k_DuelChallengeRange = 6.5024f;
        private const float k_DuelMaxDistance = 26.0096f;
        /// <summary>
        /// Parameters of the `EV_PRIVATE_DUEL` event: end, start, and saber-ignite.
        /// </summary>
        private const int k_DuelEventEnd = 0;
        private const int k_DuelEventStart = 1;
        private const int k_DuelEventSaberOn = 2;
        internal const int k_FryLoopSound = 1;
        private const int k_AnyEntity = -1;
        private const string k_InactivityDropReason = "Dropped due to inactivity";
        private const string k_InactivityWarningMessage = "Ten seconds until inactivity drop!\n";
        /// <summary>
        /// With inactivity turned off, the timer is still pushed 60 s ahead on every command. The
        /// warning comes 10 s before the drop time.
        /// </summary>
        private const int k_InactivityGraceMs = 60000;
        private const int k_InactivityWarningLeadMs = 10000;
        private const int k_SpectatorSpeed = 400;
        private const float k_BodyDropDistance = 208.0768f;
        private const int k_SpectatorTraceMask = 17;
        private const int k_NoFollowTarget = -1;
        /// <summary>
        /// Used by `ForcePowersOf` when the player has not asked for a force power setting.
        /// </summary>
        private const string k_DefaultForcePowers = "6-1-232330000010001331";
        private const int k_SuicideDamage = 100000;
        private const int k_SpawnBlasterAmmo = 100;
        private const int k_SpawnKnockbackTimeMs = 100;
        private const int k_SpawnCommandLeadMs = 100;
        private const string k_ForcePowerChangedMessage = "^2Changes to your force power settings will take effect the next time you respawn.";
        private const string k_ForcePowersPath = "Data/JK2_ForcePowers.json";
        /// <summary>
        /// Bits of `config.dmflags` tested in the constructor: one turns off falling damage in
        /// `CombatRules`, the other turns off footsteps for movement.
        /// </summary>
        private const int k_DmFlagNoFalling = 8;
        private const int k_DmFlagNoFootsteps = 32;

        /// <summary>
        /// Splits the combined cheat arguments in `CheatCommand`, so that several values can arrive
        /// inside one argument string.
        /// </summary>
        private static readonly char[] s_ArgumentSeparators = new char[] { ' ', '\t' };
        /// <summary>
        /// All-default template that `SpawnClient` copies over a player's state before restoring
        /// the values that must survive a respawn.
        /// </summary>
        private static readonly PlayerState s_BlankState = new PlayerState();

        private ITurretMissileLauncher m_MissileLauncher;
        private HoldableSystem m_Holdables;
        private GameRulesSystem m_Rules;
        private SpawnPointSelector m_SpawnPointSelector;
        /// <summary>
        /// Bound to `SpotWouldTelefrag` on first use, so that spawn selection does not create a new
        /// delegate on every call.
        /// </summary>
        private Func<Vector3, bool> m_SpotWouldTelefrag;
        private AbsBoundsProvider m_GetLinkedAbsBounds;
        private IReadOnlyList<SpawnPointData> m_DeathmatchSpots;
        /// <summary>
        /// The entity that the telefrag box test ignores. It is set only while a spawn point is
        /// being chosen, so the spawning player does not block its own spot.
        /// </summary>
        private ICombatEntity m_UnlinkedEntity;
        private Vector3 m_IntermissionOrigin;
        private Vector3 m_IntermissionAngle;
        /// <summary>
        /// The `intermissiontime` value for which `m_IntermissionOrigin` and `m_IntermissionAngle`
        /// were last computed.
        /// </summary>
        private int m_IntermissionPointTime;
        private MissileSystem m_Missiles;
        private WeaponFireSystem m_WeaponFire;

        private readonly ServerConfiguration m_Config;
        private readonly IServerCombatEvents m_Events;
        private readonly Func<Jk2Gametype> m_GetGametype;
        private readonly PmoveRunner m_Runner;
        private readonly WeaponDataTable m_Weapons;
        private readonly DamageSystem m_Damage;
        private readonly ForcePowerSystem m_Force;
        private readonly SaberCombatSystem m_Saber;
        private readonly bool m_NoFootsteps;

        private readonly BodyQueue m_BodyQue = new BodyQueue();
        /// <summary>
        /// Scratch buffers that `SpawnClient` uses to carry force data and persistant values across
        /// the reset to the blank state.
        /// </summary>
        private readonly ForceData m_SavedForce = new ForceData();
        private readonly int[] m_SavedPersistant = new int[16];
        private readonly UnityPmoveWorld m_PmoveWorld = new UnityPmoveWorld();
        private readonly System.Random m_Random = new System.Random();
        /// <summary>
        /// Player entities that take part in combat queries. Spectators are taken out by
        /// `SpawnSession` and put back when they spawn into a team.
        /// </summary>
        private readonly List<ICombatEntity> m_Entities = new List<ICombatEntity>();
        /// <summary>
        /// Indexed by entity number. A null slot is free, and `Register` takes the lowest free one.
        /// </summary>
        private readonly ServerClientState[] m_Clients = new ServerClientState[32];

        /// <summary>
        /// Result of `UpdateInactivity`: `ClientInactivityTimer` prints a warning on `Warn` and
        /// drops the client on `Drop`.
        /// </summary>
        internal enum InactivityAction
        {
            None = 0,
            Warn = 1,
            Drop = 2,
        }

        public ServerCombatWorld(ServerConfiguration config, CharacterTables tables, IServerCombatEvents events, Func<Jk2Gametype> getGametype)
        {
            m_Config = config;
            m_Events = events;
            m_GetGametype = getGametype;
            m_NoFootsteps = (config.dmflags & k_DmFlagNoFootsteps) != 0;
            m_Weapons = tables.Weapons;
            // The force power definitions are read from StreamingAssets; `ReadDataFile` throws if
            // the JSON file is missing, so construction fails early.
            ForcePowerTable forcePowers = new ForcePowerTable(JsonConvert.DeserializeObject<ForcePowerDefinitionFile>(ReadDataFile(k_ForcePowersPath)));
            m_Runner = new PmoveRunner(m_PmoveWorld, tables.Animations, tables.SaberMoves, m_Weapons);
            CombatRules combatRules = new CombatRules(config.g_knockback, config.g_gravity, config.g_dismember, config.g_spawnInvulnerability, (config.dmflags & k_DmFlagNoFalling) != 0);
            ForceRules forceRules = new ForceRules(config.g_maxForceRank, config.g_forceBasedTeams != 0, config.g_forceRegenTime, config.g_forcePowerDisable, config.g_weaponDisable, config.g_duelWeaponDisable, config.g_MaxHolocronCarry, config.g_forceDodge, config.g_teamAutoJoin);
            SaberRules saberRules = new SaberRules(config.g_saberLocking != 0, true, config.g_friendlySaber != 0, config.g_weaponDisable, config.g_duelWeaponDisable, config.g_knockback, config.g_gravity, config.g_saberDebugLines != 0);
            // The subsystems get this object as their host. `InitWeapons` comes last because it
            // wires missiles into `m_Force`, which must exist by then.
            m_Damage = new DamageSystem(this, combatRules, this, m_Random);
            m_Force = new ForcePowerSystem(this, forcePowers, this, forceRules);
            m_Saber = new SaberCombatSystem(this, tables.SaberMoves, tables.Animations, saberRules, this, this, m_Random);
            InitWeapons();
        }

        /// <summary>
        /// Handles commands that `ClientCommand` did not recognise. It returns false for unknown
        /// names, so the caller can report the command as unhandled.
        /// </summary>
        private bool CheatCommand(IServerPlayer ent, string command, string arg1, string arg2)
        {
            switch (command)
            {
                case "god":
                    God(ent);
                    return true;
                case "noclip":
                    Noclip(ent);
                    return true;
                case "setviewpos":
                    // The four setviewpos values are taken from `arg1` and `arg2` joined with a
                    // space. For example, "10 20" and "30 90" give four tokens, while "10" and
                    // "20" give two and print the usage text.
                    SetViewpos(ent, (arg1 + " " + arg2).Split(s_ArgumentSeparators, StringSplitOptions.RemoveEmptyEntries));
                    return true;
                case "give":
                    Give(ent, arg1, arg2);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Cheats must be on and the player alive (`stats[0]` above zero); otherwise the reason is
        /// printed to the player and the command does nothing.
        /// </summary>
        private bool CheatsOk(IServerPlayer ent)
        {
            if (m_Config.sv_cheats == 0)
            {
                ent.SendPrint(k_NoCheatsMessage, false);
                return false;
            }

            if (ent.ps.stats[0] <= 0)
            {
                ent.SendPrint(k_MustBeAliveMessage, false);
                return false;
            }

            return true;
        }

        private void God(IServerPlayer ent)
        {
            if (!CheatsOk(ent))
            {
                return;
            }

            CombatClientState combatState = m_Damage.GetClientState(ent.EntityNumber);
            // Bit 16 of the combat flags is toggled here; `PlayerDie(GameRulesClient, int)` clears
            // it before a forced death.
            combatState.flags ^= 16;
            ent.SendPrint((combatState.flags & 16) != 0 ? "godmode ON" : "godmode OFF", false);
        }

        private void Noclip(IServerPlayer ent)
        {
            if (!CheatsOk(ent))
            {
                return;
            }

            CombatClientState combatState = m_Damage.GetClientState(ent.EntityNumber);
            combatState.noclip = !combatState.noclip;
            ent.SendPrint(combatState.noclip ? "noclip ON" : "noclip OFF", false);
        }

        /// <summary>
        /// Unlike the other cheats, this one only checks `sv_cheats`, not whether the player is
        /// alive.
        /// </summary>
        private void SetViewpos(IServerPlayer ent, string[] arguments)
        {
            if (m_Config.sv_cheats == 0)
            {
                ent.SendPrint(k_NoCheatsMessage, false);
                return;
            }

            float[] values = new float[k_SetViewposArgumentCount];
            bool isValid = arguments.Length == k_SetViewposArgumentCount;
            for (int i = 0; isValid && i < k_SetViewposArgumentCount; i++)
            {
                isValid = float.TryParse(arguments[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]);
            }

            if (!isValid)
            {
                ent.SendPrint(k_SetViewposUsage, false);
                return;
            }

            // Maps the x y z input to Unity axes (x to -x, z to up, y to -z) and scales by 0.0254.
            // For example, 100 200 50 becomes (-2.54, 1.27, -5.08).
            Vector3 origin = new Vector3(-values[0], values[2], -values[1]) * 0.0254f;
            Vector3 angles = new Vector3(0f, values[3], 0f);
            WorldEntities?.TeleportPlayer(ent, origin, angles);
        }

        /// <summary>
        /// "all" goes through every branch in order: stat bits, health, weapons, ammo and armor. A
        /// single name returns after its own branch. An amount that does not parse leaves `value`
        /// at 0 and falls back to the defaults.
        /// </summary>
        private void Give(IServerPlayer ent, string name, string amount)
        {
            if (!CheatsOk(ent))
            {
                return;
            }

            PlayerState ps = ent.ps;
            bool giveAll = string.Equals(name, "all", StringComparison.OrdinalIgnoreCase);
            bool hasAmount = int.TryParse(amount, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value);
            int maxHealth = ps.stats[8];

            if (giveAll)
            {
                ps.stats[2] |= 127;
            }

            if (giveAll || string.Equals(name, "health", StringComparison.OrdinalIgnoreCase))
            {
                // A given amount is capped at the max health in `stats[8]`. For example, "give
                // health 500" with a max of 100 sets 100.
                SetHealth(ent, hasAmount ? Mathf.Min(value, maxHealth) : maxHealth);
                if (!giveAll)
                {
                    return;
                }
            }

            if (giveAll || string.Equals(name, "weapons", StringComparison.OrdinalIgnoreCase))
            {
                ps.stats[4] = 16383;
                if (!giveAll)
                {
                    return;
                }
            }

            if (!giveAll && string.Equals(name, "weaponnum", StringComparison.OrdinalIgnoreCase))
            {
                // "weaponnum" is skipped by "all" and sets a single weapon bit. An amount that
                // does not parse leaves `value` at 0, so bit 0 is set.
                ps.stats[4] |= 1 << value;
                return;
            }

            if (giveAll || string.Equals(name, "ammo", StringComparison.OrdinalIgnoreCase))
            {
                int ammo = hasAmount ? value : k_GiveAmmoDefault;
                for (int i = 0; i < 16; i++)
                {
                    ps.ammo[i] = ammo;
                }

                if (!giveAll)
                {
                    return;
                }
            }

            if (giveAll || string.Equals(name, "armor", StringComparison.OrdinalIgnoreCase))
            {
                ps.stats[5] = hasAmount ? value : maxHealth;
            }
        }

        /// <summary>
        /// Processes one movement command. Inactivity and spectators are handled first, then the
        /// move type, duel, falling death, movement, the generic command and events. The order
        /// matters: the duel can zero the move before movement runs, and bounds are synced before
        /// triggers are touched.
        /// </summary>
        private void ClientThink(ServerClientState client, PlayerCommand ucmd)
        {
            IServerPlayer player = client.player;
            PlayerState ps = player.ps;
            // For example, with `Time` at 5000, a command stamped 5500 becomes 5200 and one
            // stamped 3000 becomes 4000.
            ucmd.serverTime = Mathf.Clamp(ucmd.serverTime, Time - k_MaxCommandLagMs, Time + k_MaxCommandLeadMs);
            if (ThinkOutsideMatch(client, ref ucmd))
            {
                return;
            }

            // Movement time is the gap to the last processed command, capped at 200 ms. A gap
            // below 1 (a duplicate or older command) is ignored before any state changes.
            int msec = Mathf.Min(ucmd.serverTime - ps.commandTime, k_MaxCommandMsec);
            if (msec < 1)
            {
                return;
            }

            CombatClientState combatState = m_Damage.GetClientState(player.EntityNumber);
            // Spawn invulnerability ends as soon as its timer is reached. `MarkAsAttacking` can
            // end it earlier.
            if ((ps.eFlags & 67108864) != 0 && combatState.invulnerableTimer <= Time)
            {
                ps.eFlags &= ~67108864;
            }

            // False only when the client was just dropped for inactivity, so nothing more runs for
            // that player.
            if (!ClientInactivityTimer(client, in ucmd))
            {
                return;
            }

            ps.pm_type = (int)SelectMoveType(player, combatState);
            ps.gravity = m_Config.g_gravity;
            ps.speed = m_Config.g_speed;
            ps.basespeed = m_Config.g_speed;
            // `ucmd` is passed by reference, so the duel's movement freeze applies to the move
            // that `m_Runner.Run` makes below.
            if (ps.duelInProgress)
            {
                DuelThink(player, ref ucmd);
            }

            // A player flagged as falling to death is killed and respawned 3000 ms after
            // `fallingToDeath` was set.
            if (ps.fallingToDeath != 0 && Time - 3000 > ps.fallingToDeath)
            {
                m_Damage.PlayerDie(player, player, player, k_SuicideDamage, MeansOfDeath.MOD_FALLING, out _);
                Respawn(player);
                ps.fallingToDeath = 0;
            }

            UpdateOtherKiller(ps);
            player.AcceptCommand(in ucmd);
            // Gets the buttons of the previous command, because `client.buttons` is only updated
            // further down.
            m_Saber.SaberLockThink(player, client.buttons);
            m_Runner.Run(ps, in ucmd, Gametype, m_NoFootsteps);
            PmoveContext pm = m_Runner.Context;
            ExecuteGenericCommand(player, ucmd.generic_cmd);
            combatState.mins = pm.mins;
            combatState.maxs = pm.maxs;
            client.waterlevel = pm.waterlevel;
            client.watertype = pm.watertype;
            // The body is synced and the physics transforms flushed before `TouchWorld`, so
            // trigger and impact queries see the position after this move.
            player.SyncBody(pm.mins, pm.maxs, (combatState.contents & 256) != 0);
            Physics.SyncTransforms();
            TouchWorld(player, combatState);
            ClientEvents(player, pm);
            client.oldbuttons = client.buttons;
            client.buttons = ucmd.buttons;
            if (ps.forceKickFlip != 0)
            {
                KickFlipHit(player);
            }

            // Dead players go to the respawn check instead of the per-second health and armor
            // decay.
            if (ps.stats[0] <= 0)
            {
                DeadThink(player, combatState, in ucmd);
                return;
            }

            ClientTimerActions(client, msec);
        }

        /// <summary>
        /// Picks the move type in priority order: noclip, or eFlags bit 33554432, then dead,
        /// locked, and the grip override. For example, a dead player in noclip still gets
        /// `PM_NOCLIP`.
        /// </summary>
        private PlayerMoveType SelectMoveType(IServerPlayer ent, CombatClientState combatState)
        {
            PlayerState ps = ent.ps;
            if (combatState.noclip || (ps.eFlags & 33554432) != 0)
            {
                return PlayerMoveType.PM_NOCLIP;
            }

            if (ps.stats[0] <= 0)
            {
                return PlayerMoveType.PM_DEAD;
            }

            if (ent.IsMovementLocked)
            {
                return PlayerMoveType.PM_FREEZE;
            }

            if (ps.forceGripChangeMovetype == 0)
            {
                return PlayerMoveType.PM_NORMAL;
            }

            // A nonzero `forceGripChangeMovetype` is used directly as the move type.
            return (PlayerMoveType)ps.forceGripChangeMovetype;
        }

        /// <summary>
        /// Keeps `otherKiller` alive while the player is airborne. Each airborne think pushes the
        /// debounce to at least Time + 100, and it is cleared only once the player is on the ground
        /// (`groundEntityNum` not 1023) past the debounce. So the credit ends about 100 ms after
        /// landing, or when `otherKillerTime` runs out.
        /// </summary>
        private void UpdateOtherKiller(PlayerState ps)
        {
            if (ps.otherKillerTime <= Time)
            {
                return;
            }

            bool isOnGround = ps.groundEntityNum != 1023;
            if (isOnGround && ps.otherKillerDebounceTime < Time)
            {
                ps.otherKillerTime = 0;
                ps.otherKiller = 1023;
                return;
            }

            if (!isOnGround && ps.otherKillerDebounceTime < Time + k_OtherKillerDebounceMs)
            {
                ps.otherKillerDebounceTime = Time + k_OtherKillerDebounceMs;
            }
        }

        /// <summary>
        /// Saber switch, duel and attack cycle are handled here. Any other code is offered to the
        /// holdable system first, and goes to the force system only if no holdable claims it.
        /// </summary>
        private void ExecuteGenericCommand(IServerPlayer ent, int genericCommand)
        {
            switch ((GenericCommand)genericCommand)
            {
                case GenericCommand.GENCMD_SABERSWITCH:
                    m_Saber.ToggleSaber(ent);
                    return;
                case GenericCommand.GENCMD_ENGAGE_DUEL:
                    EngageDuel(ent);
                    return;
                case GenericCommand.GENCMD_SABERATTACKCYCLE:
                    m_Saber.SaberAttackCycle(ent);
                    return;
                default:
                    if (!ExecuteHoldableCommand(ent, (GenericCommand)genericCommand))
                    {
                        m_Force.ExecuteGenericCommand(ent, genericCommand);
                    }
                    return;
            }
        }

        /// <summary>
        /// Each movement event is sent to the player's own entity as a non-foreign event, then
        /// mapped to its server-side effect: fall damage, firing, attack marking or item use.
        /// </summary>
        private void ClientEvents(IServerPlayer ent, PmoveContext pm)
        {
            for (int i = 0; i < pm.events.Count; i++)
            {
                PmoveEvent pmoveEvent = pm.events[i];
                ent.SendEntityEvent(pmoveEvent.entityEvent, pmoveEvent.parameter, false);
                switch (pmoveEvent.entityEvent)
                {
                    case EntityEvent.EV_FALL:
                    case EntityEvent.EV_ROLL:
                        m_Damage.FallDamage(ent, pmoveEvent.parameter);
                        break;
                    case EntityEvent.EV_FIRE_WEAPON:
                        FireWeapon(ent, false);
                        break;
                    case EntityEvent.EV_ALT_FIRE:
                        FireWeapon(ent, true);
                        break;
                    case EntityEvent.EV_SABER_ATTACK:
                        MarkAsAttacking(ent);
                        break;
                    case EntityEvent.EV_USE_ITEM1:
                    case EntityEvent.EV_USE_ITEM2:
                    case EntityEvent.EV_USE_ITEM3:
                    case EntityEvent.EV_USE_ITEM5:
                    case EntityEvent.EV_USE_ITEM6:
                        // The item index is the offset from `EV_USE_ITEM0`: `EV_USE_ITEM3` gives
                        // holdable 3. `EV_USE_ITEM4` is not among the cases, so that event only
                        // gets sent.
                        ItemUse(ent, (Holdable)((int)pmoveEvent.entityEvent - (int)EntityEvent.EV_USE_ITEM0));
                        break;
                }
            }
        }

        /// <summary>
        /// Attacking sets both danger times to now and ends spawn invulnerability at once, by
        /// clearing the eFlags bit and zeroing the timer.
        /// </summary>
        private void MarkAsAttacking(IServerPlayer ent)
        {
            m_Force.GetClientState(ent).dangerTime = Time;
            m_Saber.GetClientState(ent.EntityNumber).dangerTime = Time;
            ent.ps.eFlags &= ~67108864;
            m_Damage.GetClientState(ent.EntityNumber).invulnerableTimer = 0;
        }

        private void KickFlipHit(IServerPlayer ent)
        {
            PlayerState ps = ent.ps;
            // `forceKickFlip` holds the target's entity number plus one, with 0 meaning none. It
            // is cleared before the checks, so each kick is resolved only once even if it is
            // rejected.
            ICombatEntity target = GetEntity(ps.forceKickFlip - 1);
            ps.forceKickFlip = 0;
            // The kick is rejected for missing, friendly (without friendly fire), dead or
            // undamageable targets, and for anyone outside the kicker's or target's own duel.
            if (target == null
                || (m_Damage.OnSameTeam(ent, target) && !FriendlyFire)
                || (target.ps.duelInProgress && target.ps.duelIndex != ent.EntityNumber)
                || (ps.duelInProgress && ps.duelIndex != target.EntityNumber)
                || target.Health == 0
                || !m_Damage.GetClientState(target.EntityNumber).takedamage)
            {
                return;
            }

            Vector3 direction = ps.velocity;
            // Damage is the kicker's speed in Quake units times 0.05. For example, a speed of 400
            // gives 20 damage, and the knock-back uses the reverse of the kicker's direction of
            // travel.
            int strength = (int)Jk2Units.ToQuakeUnits(PmoveMath.VectorNormalize(ref direction));
            strength = (int)(strength * k_KickStrengthScale);
            direction = -direction;

            DamageRequest request = default;
            request.target = target;
            request.attacker = ent;
            request.direction = direction;
            request.point = ps.origin;
            request.damage = strength;
            request.dflags = 2;
            request.mod = MeansOfDeath.MOD_MELEE;
            Damage(in request);

            PlayerState targetPs = target.ps;
            // A target that survives and is not already knocked down may be knocked down. It is
            // always credited to the kicker as `otherKiller` for 5 s and pushed by 40 times the
            // strength in Quake units, with a fixed upward lift.
            if (target.Health > 0 && targetPs.forceHandExtend != 8)
            {
                if (m_Random.Next(1, 11) <= k_KickKnockdownChanceOutOfTen)
                {
                    targetPs.forceHandExtend = 8;
                    targetPs.forceHandExtendTime = Time + k_KnockdownDurationMs;
                    targetPs.forceDodgeAnim = 0;
                }

                targetPs.otherKiller = ent.EntityNumber;
                targetPs.otherKillerTime = Time + k_OtherKillerDurationMs;
                targetPs.otherKillerDebounceTime = Time + k_OtherKillerDebounceMs;
                float push = Jk2Units.ToMeters(strength * k_KickPushPerStrength);
                targetPs.velocity = new Vector3(direction.x * push, Jk2Units.ToMeters(k_KickLift), direction.z * push);
            }

            // `Next(1, 5)` picks one of four punch sounds, punch1 to punch4.
            PlaySound(target, string.Format("sound/weapons/melee/punch{0}", m_Random.Next(1, k_PunchSoundCount + 1)));
        }

        /// <summary>
        /// Waits until `respawnTime`, then respawns on button mask 5 or after `g_forcerespawn`
        /// seconds. For example, with a value of 20 and a `respawnTime` of 10000, the forced
        /// respawn comes at a `Time` above 30000.
        /// </summary>
        private void DeadThink(IServerPlayer ent, CombatClientState combatState, in PlayerCommand ucmd)
        {
            if (Time <= combatState.respawnTime)
            {
                return;
            }

            bool isForced = m_Config.g_forcerespawn > 0 && Time - combatState.respawnTime > m_Config.g_forcerespawn * k_MillisecondsPerSecond;
            bool isPressed = (ucmd.buttons & 5) != 0;
            // The non-short-circuit | evaluates both conditions, which are plain booleans, so the
            // result is the same as ||.
            if (isForced | isPressed)
            {
                Respawn(ent);
            }
        }

        /// <summary>
        /// Decays health and armor that are above max health by 1 for each full second of command
        /// time. For example, five 200 ms commands add up to one tick, and a 1500 ms residual gives
        /// one tick and keeps 500.
        /// </summary>
        private void ClientTimerActions(ServerClientState client, int msec)
        {
            PlayerState ps = client.player.ps;
            client.timeResidual += msec;
            while (client.timeResidual >= k_MillisecondsPerSecond)
            {
                client.timeResidual -= k_MillisecondsPerSecond;
                int maxHealth = ps.stats[8];
                if (ps.stats[0] > maxHealth)
                {
                    ps.stats[0]--;
                }

                if (ps.stats[5] > maxHealth)
                {
                    ps.stats[5]--;
                }
            }
        }

        /// <summary>
        /// Compiled in only for editor or DEBUG builds. It draws the player's bounding box when
        /// saber debug lines are on and the player is alive.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        [System.Diagnostics.Conditional("DEBUG")]
        private void DebugPlayerBox(IServerPlayer ent)
        {
            if (m_Config.g_saberDebugLines == 0 || ent.Health < 1)
            {
                return;
            }

            CombatClientState combatState = m_Damage.GetClientState(ent.EntityNumber);
            m_Events.TestBox(ent.ps.origin + combatState.mins, ent.ps.origin + combatState.maxs, k_DebugBoxColor, k_DebugBoxTime);
        }

        /// <summary>
        /// Runs for each think of a player in a duel. Until `duelTime` passes, movement is frozen;
        /// after that both sabers are lit once. The duel ends if the opponent stops pointing back,
        /// dies, or moves 26.0096 units or more away.
        /// </summary>
        private void DuelThink(IServerPlayer ent, ref PlayerCommand ucmd)
        {
            PlayerState ps = ent.ps;
            IServerPlayer opponent = GetEntity(ps.duelIndex) as IServerPlayer;
            // Refreshed on every duel think, so the 10 s cooldown for a new challenge counts from
            // the duel's last think.
            ps.fd.privateDuelTime = Time + k_DuelCooldownMs;
            if (ps.duelTime < Time)
            {
                IgniteDuelSaber(ent);
                if (opponent != null)
                {
                    IgniteDuelSaber(opponent);
                }
            }
            else
            {
                ps.speed = 0;
                ps.basespeed = 0;
                ucmd.forwardmove = 0;
                ucmd.rightmove = 0;
                ucmd.upmove = 0;
            }

            // Only this side is ended here. The opponent's own think detects the broken link and
            // ends its side.
            if (opponent == null || opponent.ps.duelIndex != ent.EntityNumber)
            {
                ps.duelInProgress = false;
                AddEvent(ent, EntityEvent.EV_PRIVATE_DUEL, k_DuelEventEnd);
                return;
            }

            if (opponent.Health < 1)
            {
                EndDuel(ent, opponent);
                if (ent.Health > 0)
                {
                    // A winner who is still alive gets max health and, if configured, spawn
                    // invulnerability. If both are dead, it is announced as a tie.
                    FinishDuelAsWinner(ent);
                    m_Events.BroadcastPrint(ent.PlayerName + " has won the duel against " + opponent.PlayerName + "!", true);
                    return;
                }

                m_Events.BroadcastPrint("The duel ended in a tie.", true);
                return;
            }

            if ((ps.origin - opponent.ps.origin).magnitude >= k_DuelMaxDistance)
            {
                EndDuel(ent, opponent);
                m_Events.BroadcastPrint("The duel was stopped.", false);
            }
        }

        /// <summary>
        /// Lights the saber only when the saber is the current weapon (index 2), holstered, and
        /// `duelTime` is not yet zeroed. Zeroing `duelTime` makes this run once per duel.
        /// </summary>
        private void IgniteDuelSaber(IServerPlayer ent)
        {
            PlayerState ps = ent.ps;
            if (ps.weapon != 2 || !ps.saberHolstered || ps.duelTime == 0)
            {
                return;
            }

            ps.saberHolstered = false;
            PlaySound(ent, k_SaberOnSound);
            AddEvent(ent, EntityEvent.EV_PRIVATE_DUEL, k_DuelEventSaberOn);
            ps.duelTime = 0;
        }

        private void EndDuel(IServerPlayer ent, IServerPlayer duelAgainst)
        {
            ent.ps.duelInProgress = false;
            duelAgainst.ps.duelInProgress = false;
            AddEvent(ent, EntityEvent.EV_PRIVATE_DUEL, k_DuelEventEnd);
            AddEvent(duelAgainst, EntityEvent.EV_PRIVATE_DUEL, k_DuelEventEnd);
        }

        private void FinishDuelAsWinner(IServerPlayer ent)
        {
            PlayerState ps = ent.ps;
            int maxHealth = ps.stats[8];
            if (ps.stats[0] < maxHealth)
            {
                ps.stats[0] = maxHealth;
            }

            if (m_Config.g_spawnInvulnerability != 0)
            {
                ps.eFlags |= 67108864;
                m_Damage.GetClientState(ent.EntityNumber).invulnerableTimer = Time + m_Config.g_spawnInvulnerability;
            }
        }

        /// <summary>
        /// Starts or answers a challenge: a trace along the view must hit a living saber-wielding
        /// player. If that player challenged this one within their window, both players start the
        /// duel; otherwise a challenge is sent. Either way, the challenger's `duelIndex` and a 5 s
        /// window are recorded.
        /// </summary>
        private void EngageDuel(IServerPlayer ent)
        {
            PlayerState ps = ent.ps;
            if (m_Config.g_privateDuel == 0)
            {
                return;
            }

            // This relies on the order of the `Jk2Gametype` values: every type from `GT_TEAM` up,
            // as well as `GT_TOURNAMENT`, is excluded.
            if (Gametype == Jk2Gametype.GT_TOURNAMENT || Gametype >= Jk2Gametype.GT_TEAM)
            {
                ent.SendPrint("Private duels are not available in this game type.", false);
                return;
            }

            if (ps.duelTime >= Time || ps.weapon != 2 || ps.saberInFlight || ps.duelInProgress)
            {
                return;
            }

            if (ps.fd.privateDuelTime > Time)
            {
                ent.SendPrint("You cannot duel again so soon.", false);
                return;
            }

            if (IsAnyoneDueling())
            {
                ent.SendPrint("Another duel is already in progress.", false);
                return;
            }

            PmoveMath.AngleVectors(ps.viewangles, out Vector3 forward, out _, out _);
            Vector3 end = ps.origin + Vector3.up * Jk2Units.ToMeters(ps.viewheight) + forward * k_DuelChallengeRange;
            // Traces a zero-size ray, skipping the challenger, from the feet to a point at eye
            // height 6.5024 units ahead, with content mask 273.
            PmoveTrace tr = Trace(ps.origin, Vector3.zero, Vector3.zero, end, ent.EntityNumber, 273);
            if (tr.fraction == 1f)
            {
                return;
            }

            IServerPlayer challenged = GetEntity(tr.entityNum) as IServerPlayer;
            if (challenged == null)
            {
                return;
            }

            PlayerState challengedPs = challenged.ps;
            if (challenged.Health < 1 || challengedPs.weapon != 2 || challengedPs.duelInProgress || challengedPs.saberInFlight)
            {
                return;
            }

            if (challengedPs.duelIndex == ent.EntityNumber && challengedPs.duelTime >= Time)
            {
                m_Events.BroadcastPrint(challenged.PlayerName + " has become engaged in a duel with " + ent.PlayerName + "!", false);
                StartDuel(ent);
                StartDuel(challenged);
            }
            else
            {
                challenged.SendPrint(ent.PlayerName + " has challenged you to a duel!", true);
                ent.SendPrint("You have challenged " + challenged.PlayerName + " to a duel.", true);
            }

            // Clears the challenged player's cooldown, so they can answer the challenge at once.
            challengedPs.fd.privateDuelTime = 0;
            ps.forceHandExtend = 9;
            ps.forceHandExtendTime = Time + k_DuelChallengeAnimMs;
            ps.duelIndex = challenged.EntityNumber;
            ps.duelTime = Time + k_DuelChallengeWindowMs;
        }

        /// <summary>
        /// Marks one side as dueling with a 2000 ms start delay, and holsters an active saber with
        /// a 400 ms weapon lockout. `DuelThink` lights it again later.
        /// </summary>
        private void StartDuel(IServerPlayer ent)
        {
            PlayerState ps = ent.ps;
            ps.duelInProgress = true;
            ps.duelTime = Time + k_DuelStartDelayMs;
            AddEvent(ent, EntityEvent.EV_PRIVATE_DUEL, k_DuelEventStart);
            if (!ps.saberHolstered)
            {
                PlaySound(ent, k_SaberOffSound);
                ps.weaponTime = k_DuelSaberOffWeaponTimeMs;
                ps.saberHolstered = true;
            }
        }

        /// <summary>
        /// Checks every combat entity, so only one private duel can run on the server at a time.
        /// </summary>
        private bool IsAnyoneDueling()
        {
            foreach (ICombatEntity entity in m_Entities)
            {
                if (entity.ps.duelInProgress)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// One server tick. First every occupied slot drains its commands, then spawned clients get
        /// their per-frame updates, then world entities, thrown sabers and missiles run. Only then
        /// is player state published and the rules advanced, so published state reflects the whole
        /// tick.
        /// </summary>
        public void RunFrame(int time)
        {
            // A clock that goes backwards gives a delta of 0 instead of a negative pose advance.
            int deltaMs = Mathf.Max(time - Time, 0);
            Time = time;
            foreach (ServerClientState client in m_Clients)
            {
                if (client != null)
                {
                    RunClientCommands(client);
                }
            }

            foreach (ServerClientState client in m_Clients)
            {
                if (client != null && client.hasSpawned)
                {
                    RunClientFrame(client, deltaMs);
                }
            }

            WorldEntities?.RunFrame();
            m_Saber.RunSaberEntities();
            RunMissiles();
            foreach (ServerClientState client in m_Clients)
            {
                if (client != null && client.hasSpawned)
                {
                    ClientEndFrame(client);
                }
            }

            RunRules();
        }

        /// <summary>
        /// A client that has not spawned but already sent its force powers is begun through the
        /// rules first. The loop then dequeues every pending command, and commands that arrive
        /// before spawning are thrown away.
        /// </summary>
        private void RunClientCommands(ServerClientState client)
        {
            IServerPlayer player = client.player;
            if (!client.hasSpawned && player.RequestedForcePowers != null)
            {
                Rules.ClientBegin(client.rules, true);
            }

            int clientNum = player.EntityNumber;
            do
            {
                if (!player.TryDequeueCommand(out PlayerCommand ucmd))
                {
                    return;
                }

                if (client.hasSpawned)
                {
                    ClientThink(client, ucmd);
                }
            }
            while (m_Clients[clientNum] == client);
        }

        /// <summary>
        /// Skipped during intermission and for spectators. Danger times are merged before the force
        /// and saber updates read them.
        /// </summary>
        private void RunClientFrame(ServerClientState client, int deltaMs)
        {
            if (Rules.Level.IsIntermission || client.rules.sessionTeam == Jk2Team.TEAM_SPECTATOR)
            {
                return;
            }

            IServerPlayer player = client.player;
            ShareDangerTime(player);
            player.AdvancePose(deltaMs);
            PlayerCommand lastCommand = player.LastCommand;
            m_Force.ForcePowersUpdate(player, in lastCommand);
            m_Saber.SaberPositionUpdate(player, player.LastCommand);
        }

        /// <summary>
        /// Both subsystems keep their own danger time. Each frame both are set to the later of the
        /// two, so an attack seen by one counts for both.
        /// </summary>
        private void ShareDangerTime(IServerPlayer ent)
        {
            ForceClientState forceState = m_Force.GetClientState(ent);
            SaberClientState saberState = m_Saber.GetClientState(ent.EntityNumber);
            int dangerTime = Mathf.Max(forceState.dangerTime, saberState.dangerTime);
            forceState.dangerTime = dangerTime;
            saberState.dangerTime = dangerTime;
        }

        /// <summary>
        /// Spectators and intermission clients are published by `EndFrameOutsideMatch`. Players in
        /// the match get powerup expiry, world effects, damage feedback, loop sound and foreign
        /// events before their state is published.
        /// </summary>
        private void ClientEndFrame(ServerClientState client)
        {
            if (EndFrameOutsideMatch(client))
            {
                return;
            }

            IServerPlayer player = client.player;
            PlayerState ps = player.ps;
            for (int i = 0; i < ps.powerups.Length; i++)
            {
                // Powerup slots hold expiry times, so any slot below `Time` drops to 0. A slot
                // already at 0 stays 0.
                if (ps.powerups[i] < Time)
                {
                    ps.powerups[i] = 0;
                }
            }

            m_Damage.WorldEffects(player, client.waterlevel, client.watertype);
            m_Damage.DamageFeedback(player);
            SetClientSound(ps, client.waterlevel, client.watertype);
            SendForeignEvents(client);
            player.PublishState();
        }

        internal static void SetClientSound(PlayerState ps, int waterlevel, int watertype)
        {
            // The loop sound is set only when the player is in water whose type has a bit of mask
            // 131074. Otherwise it is cleared.
            bool isInHazard = waterlevel != 0 && (watertype & 131074) != 0;
            ps.loopSound = isInHazard ? k_FryLoopSound : 0;
        }

        /// <summary>
        /// `ps.events` is a two-slot ring indexed by sequence &amp; 1, so at most the last two
        /// unsent events are sent again as foreign events. For example, a sent mark of 3 with
        /// `eventSequence` 7 sends sequences 5 and 6 (slots 1 and 0).
        /// </summary>
        private void SendForeignEvents(ServerClientState client)
        {
            PlayerState ps = client.player.ps;
            for (int sequence = Mathf.Max(client.sentEventSequence, ps.eventSequence - 2); sequence < ps.eventSequence; sequence++)
            {
                int slot = sequence & 1;
                client.player.SendEntityEvent((EntityEvent)ps.events[slot], ps.eventParms[slot], true);
            }

            client.sentEventSequence = ps.eventSequence;
        }

        /// <summary>
        /// Null when no world entities are set, or when they do not support gametype objects. Every
        /// caller checks for that.
        /// </summary>
        private IGametypeWorldEntities GametypeEntities
        {
            get { return WorldEntities as IGametypeWorldEntities; }
        }

        private bool IsFlagGame
        {
            get { return Gametype == Jk2Gametype.GT_CTF || Gametype == Jk2Gametype.GT_CTY; }
        }

        public void SendCtfMessage(int clientNum, int team, CtfMessage message)
        {
            m_Events.TempEntityEvent(EntityEvent.EV_CTFMESSAGE, Vector3.zero, Vector3.zero, CtfMessageEvent.Pack(clientNum, team, message));
        }

        public void PlayGlobalTeamSound(Vector3 origin, GlobalTeamSound sound)
        {
            m_Events.TempEntityEvent(EntityEvent.EV_GLOBAL_TEAM_SOUND, origin, Vector3.zero, (int)sound);
        }

        public void SetFlagStatus(FlagStatus redStatus, FlagStatus blueStatus)
        {
        }

        /// <summary>
        /// Rules callbacks use client numbers, and an empty slot ignores the score.
        /// </summary>
        void ITeamGameHost.AddScore(GameRulesClient client, int score)
        {
            ServerClientState state = m_Clients[client.clientNum];
            if (state != null)
            {
                AddScore(state.player, score);
            }
        }

        public void SetRewardTime(GameRulesClient client, int rewardTime)
        {
            m_Damage.GetClientState(client.clientNum).rewardTime = rewardTime;
        }

        /// <summary>
        /// `origin` is default and the result false when there are no gametype entities.
        /// </summary>
        bool ITeamGameHost.ResetFlag(Jk2Team team, out Vector3 origin)
        {
            origin = default;
            IGametypeWorldEntities gametypeEntities = GametypeEntities;
            return gametypeEntities != null && gametypeEntities.ResetFlag(team, out origin);
        }

        bool ITeamGameHost.FindFlag(Jk2Team team, out Vector3 origin)
        {
            origin = default;
            IGametypeWorldEntities gametypeEntities = GametypeEntities;
            return gametypeEntities != null && gametypeEntities.FindFlag(team, out origin);
        }

        public void ResetGametypeObjects()
        {
            GametypeEntities?.ResetGametypeObjects();
        }

        public void CheckHurtCarrier(ICombatEntity targ, ICombatEntity attacker)
        {
            Rules.CheckHurtCarrier(RulesClientOf(targ), RulesClientOf(attacker));
        }

        public int MaxHolocronCarry
        {
            get { return m_Config.g_MaxHolocronCarry; }
        }

        /// <summary>
        /// Returns 0 for an entity that is not a registered client. Otherwise the rules decide the
        /// pickup result.
        /// </summary>
        public int PickupTeam(in FlagEntityInfo ent, ICombatEntity other, Jk2Team team)
        {
            GameRulesClient rulesClient = RulesClientOf(other);
            if (rulesClient == null)
            {
                return 0;
            }

            return Rules.PickupTeam(in ent, rulesClient, team);
        }

        public void CheckDroppedItem(int giTag)
        {
            Rules.CheckDroppedItem(giTag);
        }

        public void DroppedFlagThink(int giTag)
        {
            Rules.DroppedFlagThink(giTag);
        }

        public void FreeFlagEntity(int giTag)
        {
            Rules.FreeEntity(giTag);
        }

        public void ReturnFlag(Jk2Team team)
        {
            Rules.ReturnFlag(team);
        }

        public int PointContents(Vector3 point)
        {
            return m_PmoveWorld.PointContents(point, k_AnyEntity);
        }

        public string GetNetname(ICombatEntity ent)
        {
            GameRulesClient rulesClient = RulesClientOf(ent);
            if (rulesClient == null)
            {
                return string.Empty;
            }

            return rulesClient.netname;
        }

        /// <summary>
        /// With `g_spawnInvulnerability` at 0 nothing is set. Otherwise the eFlags bit is set and
        /// the timer is set to Time plus that value, and `ClientThink` clears the bit once the
        /// timer is reached.
        /// </summary>
        public void GiveSpawnInvulnerability(ICombatEntity ent)
        {
            if (m_Config.g_spawnInvulnerability == 0)
            {
                return;
            }

            ent.ps.eFlags |= 67108864;
            m_Damage.GetClientState(ent.EntityNumber).invulnerableTimer = Time + m_Config.g_spawnInvulnerability;
        }

        /// <summary>
        /// Reports the owner's thrown saber trajectory and current position. It returns false, with
        /// default outputs, when no saber entity is in use.
        /// </summary>
        public bool TryGetFlyingSaber(ICombatEntity owner, out Vector3 trBase, out Vector3 trDelta, out Vector3 currentOrigin)
        {
            ThrownSaber saber = m_Saber.GetSaberEntity(owner.ps.saberEntityNum);
            if (saber == null || !saber.inuse)
            {
                trBase = default;
                trDelta = default;
                currentOrigin = default;
                return false;
            }

            trBase = saber.pos.trBase;
            trDelta = saber.pos.trDelta;
            currentOrigin = saber.currentOrigin;
            return true;
        }

        /// <summary>
        /// On a kill, a released Jedi Master saber is thrown toward its target and frag bonuses are
        /// applied. Carried items are then either tossed, or, if the victim is in contents bit 2048
        /// or falling to death, the carried flag is returned.
        /// </summary>
        private void OnPlayerKilledGametypes(in KillInfo killInfo)
        {
            ICombatEntity victim = killInfo.victim;
            IGametypeWorldEntities gametypeEntities = GametypeEntities;
            if (killInfo.isJediMasterSaberReleased && gametypeEntities != null)
            {
                gametypeEntities.ThrowSaberToAttacker(victim, killInfo.jediMasterSaberTarget);
            }

            int[] powerups = killInfo.victimPowerups;
            Rules.FragBonuses(RulesClientOf(victim), RulesClientOf(killInfo.attacker), powerups);
            // A suicide returns the carried flag and clears that powerup, so the toss below does
            // not also drop it.
            if (killInfo.mod == MeansOfDeath.MOD_SUICIDE)
            {
                ReturnCarriedFlag(powerups, true);
            }

            if ((PointContents(victim.ps.origin) & 2048) == 0 && victim.ps.fallingToDeath == 0)
            {
                gametypeEntities?.TossClientItems(victim, powerups);
            }
            else
            {
                ReturnCarriedFlag(powerups, false);
            }
        }

        /// <summary>
        /// Only the first carried flag is handled, checked in the order neutral, red, blue. With
        /// `isCleared` false the powerup value is left as is.
        /// </summary>
        private void ReturnCarriedFlag(int[] powerups, bool isCleared)
        {
            Powerup flag;
            Jk2Team team;
            if (powerups[(int)Powerup.PW_NEUTRALFLAG] != 0)
            {
                flag = Powerup.PW_NEUTRALFLAG;
                team = Jk2Team.TEAM_FREE;
            }
            else if (powerups[(int)Powerup.PW_REDFLAG] != 0)
            {
                flag = Powerup.PW_REDFLAG;
                team = Jk2Team.TEAM_RED;
            }
            else if (powerups[(int)Powerup.PW_BLUEFLAG] != 0)
            {
                flag = Powerup.PW_BLUEFLAG;
                team = Jk2Team.TEAM_BLUE;
            }
            else
            {
                return;
            }

            Rules.ReturnFlag(team);
            if (isCleared)
            {
                powerups[(int)flag] = 0;
            }
        }

        private void DisconnectGametypes(IServerPlayer player)
        {
            ServerClientState client = m_Clients[player.EntityNumber];
            if (client != null && client.hasSpawned && client.rules.sessionTeam != Jk2Team.TEAM_SPECTATOR)
            {
                GametypeEntities?.TossClientItems(player, player.ps.powerups);
            }
        }

        /// <summary>
        /// The gametype entities pick a team spawn with the player excluded from the telefrag test.
        /// If that fails, or there are no gametype entities, a general spawn is chosen with nothing
        /// to avoid (`Vector3.zero`).
        /// </summary>
        private bool SelectCTFSpawnPoint(ServerClientState client, IServerPlayer player, IReadOnlyList<SpawnPointData> spots, out Vector3 origin, out float yaw)
        {
            IGametypeWorldEntities gametypeEntities = GametypeEntities;
            if (gametypeEntities != null && client != null)
            {
                if (m_SpotWouldTelefrag == null)
                {
                    m_SpotWouldTelefrag = SpotWouldTelefrag;
                }

                m_UnlinkedEntity = player;
                GameRulesClient rulesClient = client.rules;
                bool isFound = gametypeEntities.SelectCTFSpawnPoint(rulesClient.sessionTeam, rulesClient.teamState.state, m_SpotWouldTelefrag, out origin, out yaw);
                m_UnlinkedEntity = null;
                if (isFound)
                {
                    return true;
                }
            }

            return SelectSpawnPoint(spots, Vector3.zero, player, out origin, out yaw);
        }

        /// <summary>
        /// Returns null for null, out-of-range or unregistered entities, and for an entity whose
        /// slot now holds a different player.
        /// </summary>
        private GameRulesClient RulesClientOf(ICombatEntity ent)
        {
            if (ent == null)
            {
                return null;
            }

            int clientNum = ent.EntityNumber;
            if (clientNum < 0 || clientNum >= m_Clients.Length || m_Clients[clientNum] == null || !ReferenceEquals(m_Clients[clientNum].player, ent))
            {
                return null;
            }

            return m_Clients[clientNum].rules;
        }

        /// <summary>
        /// The setter passes the launcher on to the force system and, if present, to the world
        /// entities. World entities assigned later do not receive it from here.
        /// </summary>
        public ITurretMissileLauncher MissileLauncher
        {
            get { return m_MissileLauncher; }
            set
            {
                m_MissileLauncher = value;
                m_Force.MissileLauncher = value;
                if (WorldEntities != null)
                {
                    WorldEntities.MissileLauncher = value;
                }
            }
        }

        /// <summary>
        /// Created on first use. The lambda reads `WorldEntities` on every call, so a later
        /// assignment is seen.
        /// </summary>
        private HoldableSystem Holdables
        {
            get { return m_Holdables ?? (m_Holdables = new HoldableSystem(this, this, m_Weapons, () => WorldEntities)); }
        }

        private void ItemUse(IServerPlayer ent, Holdable holdable)
        {
            Holdables.ItemUse(ent, holdable);
        }

        private bool ExecuteHoldableCommand(IServerPlayer ent, GenericCommand command)
        {
            return Holdables.ExecuteGenericCommand(ent, command);
        }

        public void SetHealth(ICombatEntity entity, int health)
        {
            entity.ps.stats[0] = health;
        }

        public bool InPVS(Vector3 pointA, Vector3 pointB)
        {
            return true;
        }

        public void GetAbsBounds(ICombatEntity entity, out Vector3 absmin, out Vector3 absmax)
        {
            m_Damage.GetAbsBounds(entity, out absmin, out absmax);
        }

        public void PlayTrackedSound(ICombatEntity entity, ForceTrackChannel channel, string soundPath)
        {
            ((IServerPlayer)entity).SendTrackedSound((int)channel, soundPath);
        }

        public void MuteTrackedSound(ICombatEntity entity, ForceTrackChannel channel)
        {
            ((IServerPlayer)entity).SendMuteTrackedSound((int)channel);
        }

        public void PlayEntitySound(ICombatEntity entity, string soundPath)
        {
            ((IServerPlayer)entity).SendSound(soundPath);
        }

        public void TossClientWeapon(ICombatEntity entity, Vector3 direction, float speed)
        {
            WorldEntities?.TossClientWeapon(entity, direction, speed);
        }

        public void ForceThrowDoors(ICombatEntity self, Vector3 forward, float radius, bool pull, int aimedEntityNum)
        {
            WorldEntities?.ForceThrowDoors(self, forward, radius, pull, aimedEntityNum);
        }

        public void SendForceRank(ICombatEntity entity, int maxRank, bool showForceMenu, Jk2Team team)
        {
        }

        public void MoveToSpectator(ICombatEntity entity)
        {
        }

        public void TempEntityEvent(EntityEvent entityEvent, Vector3 origin, Vector3 direction, int eventParm)
        {
            m_Events.TempEntityEvent(entityEvent, origin, direction, eventParm);
        }

        public void PlaySoundAtPosition(Vector3 origin, string soundPath)
        {
            m_Events.PlaySoundAtPosition(origin, soundPath);
        }

        public void UpdateSaberEntity(SaberEntity saber)
        {
            m_Events.UpdateSaberEntity(saber.EntityNumber, saber.ownerNum, saber.currentOrigin, saber.currentAngles);
        }

        public void RemoveSaberEntity(SaberEntity saber)
        {
            m_Events.RemoveSaberEntity(saber.EntityNumber);
        }

        public void TestLine(Vector3 start, Vector3 end, int color, int time)
        {
            m_Events.TestLine(start, end, color, time);
        }

        public bool TryGetBlade(ICombatEntity entity, out Vector3 basePoint, out Vector3 direction)
        {
            return ((IServerPlayer)entity).TryGetBlade(out basePoint, out direction);
        }

        /// <summary>
        /// Both read the rules' level state, which creates `Rules` if it does not exist yet.
        /// </summary>
        public bool IsIntermissionQueued
        {
            get { return Rules.Level.intermissionQueued != 0; }
        }

        public bool IsIntermission
        {
            get { return Rules.Level.IsIntermission; }
        }

        /// <summary>
        /// Returns -1 for any rank outside the connected client count.
        /// </summary>
        public int GetSortedClient(int rank)
        {
            LevelState level = Rules.Level;
            if (rank < 0 || rank >= level.numConnectedClients)
            {
                return -1;
            }

            return level.sortedClients[rank];
        }

        /// <summary>
        /// An unknown killer, or the victim itself, is sent with an empty killer name, marking a
        /// self or world kill.
        /// </summary>
        public void BroadcastObituary(ICombatEntity victim, int killerEntityNumber, MeansOfDeath meansOfDeath, bool wasJediMaster)
        {
            IServerPlayer killer = GetEntity(killerEntityNumber) as IServerPlayer;
            bool isSelfKill = killer == null || ReferenceEquals(killer, victim);
            m_Events.BroadcastObituary(isSelfKill ? string.Empty : killer.PlayerName, ((IServerPlayer)victim).PlayerName, meansOfDeath);
        }

        public void ShieldHit(ICombatEntity target, Vector3 direction, int absorbed)
        {
            m_Events.TempEntityEvent(EntityEvent.EV_SHIELD_HIT, target.ps.origin, direction, absorbed);
        }

        /// <summary>
        /// Order on death: the victim's death count, then the score change for the recipient, then
        /// gametype items and flags, then detpacks.
        /// </summary>
        public void OnPlayerKilled(in KillInfo killInfo)
        {
            ((IServerPlayer)killInfo.victim).AddDeath();
            IServerPlayer scoreRecipient = killInfo.scoreRecipient as IServerPlayer;
            if (scoreRecipient != null && killInfo.scoreDelta != 0)
            {
                AddScore(scoreRecipient, killInfo.scoreDelta);
            }

            OnPlayerKilledGametypes(in killInfo);
            OnPlayerKilledWeapons(in killInfo);
        }

        /// <summary>
        /// Maps the inactivity result to actions. A warning still lets the command run; a drop
        /// returns false so `ClientThink` stops.
        /// </summary>
        private bool ClientInactivityTimer(ServerClientState client, in PlayerCommand ucmd)
        {
            IServerPlayer player = client.player;
            InactivityAction action = UpdateInactivity(client, in ucmd, m_Config.g_inactivity, Time, player.IsLocalClient, player.IsMovementLocked);
            if (action == InactivityAction.Warn)
            {
                player.SendPrint(k_InactivityWarningMessage, true);
                return true;
            }

            if (action == InactivityAction.Drop)
            {
                player.DropClient(k_InactivityDropReason);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Static and stateless apart from `client`. Movement or button mask 129 resets the timer
        /// to `inactivity` seconds ahead, and a locked player counts as active. For example, with
        /// 30 and activity at 1000, the warning comes once after 21000 and the drop after 31000.
        /// Local clients never warn or drop.
        /// </summary>
        internal static InactivityAction UpdateInactivity(ServerClientState client, in PlayerCommand ucmd, int inactivity, int time, bool isLocalClient, bool isInputLocked)
        {
            if (inactivity == 0)
            {
                client.inactivityTime = time + k_InactivityGraceMs;
                client.inactivityWarning = false;
                return InactivityAction.None;
            }

            bool isActive = ucmd.forwardmove != 0 || ucmd.rightmove != 0 || ucmd.upmove != 0 || (ucmd.buttons & 129) != 0;
            if (isActive | isInputLocked)
            {
                client.inactivityTime = time + inactivity * k_MillisecondsPerSecond;
                client.inactivityWarning = false;
                return InactivityAction.None;
            }

            if (isLocalClient)
            {
                return InactivityAction.None;
            }

            if (time > client.inactivityTime)
            {
                return InactivityAction.Drop;
            }

            if (time > client.inactivityTime - k_InactivityWarningLeadMs && !client.inactivityWarning)
            {
                client.inactivityWarning = true;
                return InactivityAction.Warn;
            }

            return InactivityAction.None;
        }

        /// <summary>
        /// Created on first access with this object as host and cvars taken from the configuration.
        /// </summary>
        public GameRulesSystem Rules
        {
            get { return m_Rules ?? (m_Rules = new GameRulesSystem(this, GameRulesCvars.From(m_Config))); }
        }

        public BodyQueue BodyQue
        {
            get { return m_BodyQue; }
        }

        public IServerMatchEvents MatchEvents { get; set; }

        /// <summary>
        /// Created once and passed to the box queries in `SpotWouldTelefrag` and `SpawnSession`.
        /// </summary>
        private AbsBoundsProvider LinkedAbsBounds
        {
            get { return m_GetLinkedAbsBounds ?? (m_GetLinkedAbsBounds = new AbsBoundsProvider(GetLinkedAbsBounds)); }
        }

        /// <summary>
        /// Stores the raw model for later team-model lookup, cleans the name through the rules,
        /// then republishes userinfo.
        /// </summary>
        public void ClientUserinfoChanged(IServerPlayer player, string name, string model)
        {
            ServerClientState client = ClientOf(player);
            if (client == null)
            {
                return;
            }

            client.userinfoModel = model;
            Rules.SetNetname(client.rules, ClientUserinfoRules.ClientCleanName(name));
            ClientUserinfoChanged(client.rules);
        }

        /// <summary>
        /// Commands are lowercased first. "score" is accepted and does nothing, and rules commands
        /// are refused during intermission. Anything not listed falls through to the cheat
        /// commands, whose false result means the command is unknown.
        /// </summary>
        public bool ClientCommand(IServerPlayer player, string cmd, string arg1, string arg2)
        {
            ServerClientState client = ClientOf(player);
            if (client == null || string.IsNullOrEmpty(cmd))
            {
                return false;
            }

            GameRulesClient rulesClient = client.rules;
            string command = cmd.ToLowerInvariant();
            if (command == "score")
            {
                return true;
            }

            if (Rules.Level.IsIntermission && command != "forcechanged" && IsGameCommand(command))
            {
                player.SendPrint("You cannot perform this task (" + command + ") during the intermission.", false);
                return true;
            }

            switch (command)
            {
                case "kill":
                    Rules.Kill(rulesClient);
                    return true;
                case "follow":
                    Rules.Follow(rulesClient, arg1);
                    return true;
                case "follownext":
                    Rules.FollowCycle(rulesClient, 1);
                    return true;
                case "followprev":
                    Rules.FollowCycle(rulesClient, -1);
                    return true;
                case "team":
                    Rules.Team(rulesClient, arg1);
                    return true;
                // Applies the new force setting, and also joins the given team when an argument is
                // present.
                case "forcechanged":
                    SetForcePowers(player);
                    if (!string.IsNullOrEmpty(arg1))
                    {
                        Rules.Team(rulesClient, arg1);
                    }
                    return true;
                case "callvote":
                    Rules.CallVote(rulesClient, arg1, arg2);
                    return true;
                case "vote":
                    Rules.Vote(rulesClient, arg1);
                    return true;
                default:
                    return CheatCommand(player, command, arg1, arg2);
            }
        }

        /// <summary>
        /// A target that is not a registered client is passed to the rules as null.
        /// </summary>
        public void Say(IServerPlayer player, IServerPlayer target, SayMode mode, string text, List<ChatDelivery> deliveries)
        {
            ServerClientState client = ClientOf(player);
            if (client == null)
            {
                return;
            }

            ServerClientState targetClient = target != null ? ClientOf(target) : null;
            Rules.Say(client.rules, targetClient != null ? targetClient.rules : null, mode, text, deliveries);
        }

        /// <summary>
        /// Stores the spot list for later intermission lookups. Spectators get the intermission
        /// point and succeed only if there are spots. Flag games use team spawns, and other games
        /// pick a spot away from the player's current origin.
        /// </summary>
        public bool SelectSpawnPoint(IServerPlayer player, IReadOnlyList<SpawnPointData> spots, out Vector3 origin, out float yaw)
        {
            m_DeathmatchSpots = spots;
            ServerClientState client = ClientOf(player);
            if (client != null && client.rules.sessionTeam == Jk2Team.TEAM_SPECTATOR)
            {
                FindIntermissionPoint();
                origin = m_IntermissionOrigin;
                yaw = m_IntermissionAngle.y;
                return spots.Count > 0;
            }

            if (IsFlagGame)
            {
                return SelectCTFSpawnPoint(client, player, spots, out origin, out yaw);
            }

            return SelectSpawnPoint(spots, player.ps.origin, player, out origin, out yaw);
        }

        /// <summary>
        /// Both the selector and the delegate are created lazily. `m_UnlinkedEntity` is set only
        /// for the duration of the selection call.
        /// </summary>
        private bool SelectSpawnPoint(IReadOnlyList<SpawnPointData> spots, Vector3 avoidPoint, ICombatEntity unlinked, out Vector3 origin, out float yaw)
        {
            if (m_SpawnPointSelector == null)
            {
                m_SpawnPointSelector = new SpawnPointSelector(m_Random);
            }

            if (m_SpotWouldTelefrag == null)
            {
                m_SpotWouldTelefrag = SpotWouldTelefrag;
            }

            m_UnlinkedEntity = unlinked;
            bool isFound = m_SpawnPointSelector.SelectSpawnPoint(spots, avoidPoint, m_SpotWouldTelefrag, out origin, out yaw);
            m_UnlinkedEntity = null;
            return isFound;
        }

        /// <summary>
        /// A spot counts as blocked when any linked player box other than `m_UnlinkedEntity`
        /// overlaps a player-sized box at the spot.
        /// </summary>
        public bool SpotWouldTelefrag(Vector3 spotOrigin)
        {
            return EntityBoxQuery.AnyInBox(this, LinkedAbsBounds, spotOrigin + CombatClientState.PlayerMins, spotOrigin + CombatClientState.PlayerMaxs, m_UnlinkedEntity);
        }

        /// <summary>
        /// A negative client number broadcasts. Numbers out of range or empty slots are ignored.
        /// </summary>
        public void SendServerCommand(int clientNum, string message, bool isCenterPrint)
        {
            if (clientNum < 0)
            {
                m_Events.BroadcastPrint(message, isCenterPrint);
                return;
            }

            if (clientNum < m_Clients.Length && m_Clients[clientNum] != null)
            {
                m_Clients[clientNum].player.SendPrint(message, isCenterPrint);
            }
        }

        /// <summary>
        /// Clears every persistant value except the spawn count at index 4, then respawns.
        /// `SpawnClient` increments that count, so an unchanged count means no spawn took place and
        /// the call reports failure.
        /// </summary>
        public bool ClientSpawn(GameRulesClient rulesClient)
        {
            ServerClientState client = m_Clients[rulesClient.clientNum];
            if (client == null || client.player.RequestedForcePowers == null)
            {
                return false;
            }

            IServerPlayer player = client.player;
            int[] persistant = player.ps.persistant;
            int spawnCount = persistant[4];
            Array.Clear(persistant, 0, persistant.Length);
            persistant[4] = spawnCount;
            player.ResetScore();
            player.RespawnAtNextSpawnPoint();
            if (persistant[4] == spawnCount)
            {
                return false;
            }

            if (rulesClient.sessionTeam != Jk2Team.TEAM_SPECTATOR)
            {
                m_Events.TempEntityEvent(EntityEvent.EV_PLAYER_TELEPORT_IN, player.ps.origin, Vector3.zero, player.EntityNumber);
            }

            return true;
        }

        /// <summary>
        /// The model sent depends on the session team and gametype, and the spectator target is
        /// resolved through `FollowTargetOf`.
        /// </summary>
        public void ClientUserinfoChanged(GameRulesClient rulesClient)
        {
            ServerClientState client = m_Clients[rulesClient.clientNum];
            if (client == null)
            {
                return;
            }

            IServerPlayer player = client.player;
            ClientUserinfo userinfo = default;
            userinfo.netname = rulesClient.netname;
            userinfo.model = ClientUserinfoRules.TeamModel(client.userinfoModel, rulesClient.sessionTeam, Gametype);
            userinfo.team = rulesClient.sessionTeam;
            userinfo.spectatorClient = FollowTargetOf(rulesClient);
            userinfo.wins = rulesClient.wins;
            userinfo.losses = rulesClient.losses;
            player.PublishUserinfo(in userinfo);
        }

        public void Respawn(GameRulesClient rulesClient)
        {
            ServerClientState client = m_Clients[rulesClient.clientNum];
            if (client != null && client.hasSpawned)
            {
                Respawn(client.player);
            }
        }

        /// <summary>
        /// Clears the god-mode bit so the forced suicide cannot be blocked, and sets health to the
        /// given value before dying.
        /// </summary>
        public void PlayerDie(GameRulesClient rulesClient, int health)
        {
            ServerClientState client = m_Clients[rulesClient.clientNum];
            if (client == null || !client.hasSpawned)
            {
                return;
            }

            IServerPlayer player = client.player;
            m_Damage.GetClientState(player.EntityNumber).flags &= ~16;
            player.ps.stats[0] = health;
            m_Damage.PlayerDie(player, player, player, k_SuicideDamage, MeansOfDeath.MOD_SUICIDE, out _);
        }

        public void CopyToBodyQue(GameRulesClient rulesClient)
        {
            ServerClientState client = m_Clients[rulesClient.clientNum];
            if (client != null)
            {
                CopyToBodyQue(client);
            }
        }

        public void MoveClientToIntermission(GameRulesClient rulesClient)
        {
            ServerClientState client = m_Clients[rulesClient.clientNum];
            if (client != null && client.hasSpawned)
            {
                MoveClientToIntermission(client);
            }
        }

        /// <summary>
        /// Puts the player at the shared intermission spot: still, with no powerups or eFlags, and
        /// with contents cleared so it no longer collides.
        /// </summary>
        private void MoveClientToIntermission(ServerClientState client)
        {
            GameRulesClient rulesClient = client.rules;
            if (rulesClient.spectatorState == SpectatorState.SPECTATOR_FOLLOW)
            {
                Rules.StopFollowing(rulesClient);
            }

            FindIntermissionPoint();
            IServerPlayer player = client.player;
            PlayerState ps = player.ps;
            ps.origin = m_IntermissionOrigin;
            ps.viewangles = m_IntermissionAngle;
            ps.velocity = Vector3.zero;
            ps.pm_type = (int)PlayerMoveType.PM_INTERMISSION;
            Array.Clear(ps.powerups, 0, ps.powerups.Length);
            ps.eFlags = 0;
            CombatClientState combatState = m_Damage.GetClientState(player.EntityNumber);
            combatState.contents = 0;
            player.SyncBody(combatState.mins, combatState.maxs, false);
        }

        public void MapRestart()
        {
            MatchEvents?.MapRestart();
        }

        public void NextMap()
        {
            MatchEvents?.NextMap();
        }

        public bool HasNextMap
        {
            get { return MatchEvents != null && MatchEvents.HasNextMap; }
        }

        public bool DoesMapSupportGametype(string mapName, Jk2Gametype gametype)
        {
            return MatchEvents != null && MatchEvents.DoesMapSupportGametype(mapName, gametype);
        }

        public void ExecuteVote(string command, string argument)
        {
            MatchEvents?.ExecuteVote(command, argument);
        }

        private void ConnectRules(ServerClientState client)
        {
            IServerPlayer player = client.player;
            client.rules = Rules.ClientConnect(player.EntityNumber, player.ps, false);
        }

        /// <summary>
        /// Each set bit in the mask returned by the body queue is a slot removed this frame. For
        /// example, 0b101 removes slots 0 and 2.
        /// </summary>
        private void RunRules()
        {
            Rules.RunFrame();
            int removedMask = m_BodyQue.RunFrame(Time);
            int index = 0;
            for (; removedMask != 0; removedMask >>= 1)
            {
                if ((removedMask & 1) != 0)
                {
                    MatchEvents?.BodyQueueRemove(index);
                }

                index++;
            }
        }

        private void AddScore(IServerPlayer ent, int score)
        {
            ServerClientState client = ClientOf(ent);
            if (client != null && Rules.AddScore(client.rules, score))
            {
                ent.AddScore(score);
            }
        }

        /// <summary>
        /// Returns true when the command was consumed outside normal play. Players in the match
        /// return false at once. Stale commands are skipped unless the player is following someone.
        /// During intermission only the buttons reach the rules. Spectators who are not on the
        /// scoreboard move.
        /// </summary>
        private bool ThinkOutsideMatch(ServerClientState client, ref PlayerCommand ucmd)
        {
            GameRulesClient rulesClient = client.rules;
            bool isIntermission = Rules.Level.IsIntermission;
            if (!isIntermission && rulesClient.sessionTeam != Jk2Team.TEAM_SPECTATOR)
            {
                return false;
            }

            if (ucmd.serverTime - client.player.ps.commandTime < 1 && rulesClient.spectatorState != SpectatorState.SPECTATOR_FOLLOW)
            {
                return true;
            }

            if (isIntermission)
            {
                client.player.AcceptCommand(in ucmd);
                client.oldbuttons = client.buttons;
                client.buttons = ucmd.buttons;
                Rules.ClientIntermissionThink(rulesClient, client.oldbuttons, client.buttons);
                return true;
            }

            if (rulesClient.spectatorState != SpectatorState.SPECTATOR_SCOREBOARD)
            {
                SpectatorThink(client, ref ucmd);
            }

            return true;
        }

        /// <summary>
        /// Free spectators fly with the spectator move type at speed 400. A new press of button bit
        /// 1 cycles the followed player, and an upward move stops following.
        /// </summary>
        private void SpectatorThink(ServerClientState client, ref PlayerCommand ucmd)
        {
            IServerPlayer player = client.player;
            GameRulesClient rulesClient = client.rules;
            if (rulesClient.spectatorState != SpectatorState.SPECTATOR_FOLLOW)
            {
                PlayerState ps = player.ps;
                ps.pm_type = (int)PlayerMoveType.PM_SPECTATOR;
                ps.speed = k_SpectatorSpeed;
                ps.basespeed = k_SpectatorSpeed;
                player.AcceptCommand(in ucmd);
                m_Runner.Run(ps, in ucmd, Gametype, m_NoFootsteps);
                player.SyncBody(m_Runner.Context.mins, m_Runner.Context.maxs, false);
            }

            client.oldbuttons = client.buttons;
            client.buttons = ucmd.buttons;
            if ((client.buttons & 1) != 0 && (client.oldbuttons & 1) == 0)
            {
                Rules.FollowCycle(rulesClient, 1);
            }

            if (rulesClient.spectatorState == SpectatorState.SPECTATOR_FOLLOW && ucmd.upmove > 0)
            {
                Rules.StopFollowing(rulesClient);
            }
        }

        /// <summary>
        /// Marks all events as sent without sending them, so a return to play does not replay the
        /// backlog.
        /// </summary>
        private bool EndFrameOutsideMatch(ServerClientState client)
        {
            bool isSpectator = client.rules.sessionTeam == Jk2Team.TEAM_SPECTATOR;
            if (!isSpectator && !Rules.Level.IsIntermission)
            {
                return false;
            }

            if (isSpectator)
            {
                SpectatorClientEndFrame(client);
            }

            client.sentEventSequence = client.player.ps.eventSequence;
            client.player.PublishState();
            return true;
        }

        /// <summary>
        /// A follower copies the followed player's state, but keeps its own bits of mask 540672 in
        /// eFlags and marks pm_flags 4096. If the target is gone and a specific client was being
        /// followed, it falls back to free spectating. pm_flags 8192 tracks the scoreboard state.
        /// </summary>
        private void SpectatorClientEndFrame(ServerClientState client)
        {
            GameRulesClient rulesClient = client.rules;
            PlayerState ps = client.player.ps;
            if (rulesClient.spectatorState == SpectatorState.SPECTATOR_FOLLOW)
            {
                int followTarget = FollowTargetOf(rulesClient);
                if (followTarget >= 0)
                {
                    GameRulesClient followed = Rules.GetClient(followTarget);
                    if (followed != null && followed.connected == ClientConnected.CON_CONNECTED && followed.sessionTeam != Jk2Team.TEAM_SPECTATOR)
                    {
                        int keptFlags = 540672;
                        int eFlags = (followed.ps.eFlags & ~keptFlags) | (ps.eFlags & keptFlags);
                        ps.CopyFrom(followed.ps);
                        ps.pm_flags |= 4096;
                        ps.eFlags = eFlags;
                        return;
                    }

                    if (rulesClient.spectatorClient >= 0)
                    {
                        rulesClient.spectatorState = SpectatorState.SPECTATOR_FREE;
                        ClientUserinfoChanged(rulesClient);
                        Rules.ClientBegin(rulesClient, true);
                    }
                }
            }

            if (rulesClient.spectatorState == SpectatorState.SPECTATOR_SCOREBOARD)
            {
                ps.pm_flags |= 8192;
                return;
            }

            ps.pm_flags &= ~8192;
        }

        /// <summary>
        /// Spectators are stripped of weapons and stats, become untouchable and leave the combat
        /// list. Team players join the list, and anyone in their box is telefragged. Both go to the
        /// intermission spot while it lasts.
        /// </summary>
        private void SpawnSession(IServerPlayer ent)
        {
            ServerClientState client = m_Clients[ent.EntityNumber];
            GameRulesClient rulesClient = client.rules;
            CombatClientState combatState = m_Damage.GetClientState(ent.EntityNumber);
            PlayerState ps = ent.ps;
            if (rulesClient.sessionTeam == Jk2Team.TEAM_SPECTATOR)
            {
                ps.stats[4] = 0;
                ps.stats[2] = 0;
                ps.stats[1] = 0;
                ps.weapon = 1;
                ps.eFlags &= ~67108864;
                combatState.takedamage = false;
                combatState.contents = 0;
                m_Entities.Remove(ent);
            }
            else
            {
                if (!m_Entities.Contains(ent))
                {
                    m_Entities.Add(ent);
                }

                EntityBoxQuery.KillBox(this, LinkedAbsBounds, ent, combatState.mins, combatState.maxs);
            }

            if (Rules.Level.IsIntermission)
            {
                MoveClientToIntermission(client);
            }
        }

        /// <summary>
        /// No body is left for unspawned players, spectators, during intermission, in contents bit
        /// 2048, or with eFlags bit 33554432. An airborne player's body is dropped along a down
        /// trace of up to 208.0768 units, unless the trace starts solid or hits nothing.
        /// </summary>
        private void CopyToBodyQue(ServerClientState client)
        {
            if (!client.hasSpawned || client.rules.sessionTeam == Jk2Team.TEAM_SPECTATOR || Rules.Level.IsIntermission)
            {
                return;
            }

            IServerPlayer player = client.player;
            PlayerState ps = player.ps;
            if ((m_PmoveWorld.PointContents(ps.origin, player.EntityNumber) & 2048) != 0 || (ps.eFlags & 33554432) != 0)
            {
                return;
            }

            Vector3 origin = ps.origin;
            if (ps.groundEntityNum == 1023)
            {
                CombatClientState combatState = m_Damage.GetClientState(player.EntityNumber);
                PmoveTrace tr = Trace(origin, combatState.mins, combatState.maxs, origin + Vector3.down * k_BodyDropDistance, player.EntityNumber, k_SpectatorTraceMask);
                if (!tr.startsolid && tr.fraction < 1f)
                {
                    origin = tr.endpos;
                }
            }

            int bodyIndex = m_BodyQue.CopyToBodyQue(player.EntityNumber, ps, origin, Time);
            string model = ClientUserinfoRules.TeamModel(client.userinfoModel, client.rules.sessionTeam, Gametype);
            IServerMatchEvents matchEvents = MatchEvents;
            if (matchEvents == null)
            {
                return;
            }

            BodyQueueEntry entry = m_BodyQue[bodyIndex];
            matchEvents.BodyQueueCopy(bodyIndex, in entry, model);
        }

        /// <summary>
        /// The point is cached per `intermissiontime`. When that value is 0 it is recomputed on
        /// every call. It needs the spot list stored by the public `SelectSpawnPoint`, and keeps
        /// its old value if selection fails.
        /// </summary>
        private void FindIntermissionPoint()
        {
            int intermissionTime = Rules.Level.intermissiontime;
            if ((intermissionTime != 0 && intermissionTime == m_IntermissionPointTime) || m_DeathmatchSpots == null)
            {
                return;
            }

            m_IntermissionPointTime = intermissionTime;
            if (SelectSpawnPoint(m_DeathmatchSpots, Vector3.zero, null, out Vector3 origin, out float yaw))
            {
                m_IntermissionOrigin = origin;
                m_IntermissionAngle = new Vector3(0f, yaw, 0f);
            }
        }

        /// <summary>
        /// Unspawned slots report an inverted infinite box, so they overlap nothing in box queries.
        /// </summary>
        private void GetLinkedAbsBounds(ICombatEntity entity, out Vector3 absmin, out Vector3 absmax)
        {
            ServerClientState client = m_Clients[entity.EntityNumber];
            if (client == null || !client.hasSpawned)
            {
                absmin = Vector3.positiveInfinity;
                absmax = Vector3.negativeInfinity;
                return;
            }

            m_Damage.GetAbsBounds(entity, out absmin, out absmax);
        }

        /// <summary>
        /// Returns -1 when not following. A `spectatorClient` of -1 or -2 selects the level's
        /// `follow1` or `follow2` player; any other value is used as a client number.
        /// </summary>
        private int FollowTargetOf(GameRulesClient rulesClient)
        {
            if (!rulesClient.IsFollowing)
            {
                return k_NoFollowTarget;
            }

            switch (rulesClient.spectatorClient)
            {
                case -1:
                    return Rules.Level.follow1;
                case -2:
                    return Rules.Level.follow2;
                default:
                    return rulesClient.spectatorClient;
            }
        }

        private ServerClientState ClientOf(IServerPlayer player)
        {
            int clientNum = player.EntityNumber;
            if (clientNum < 0 || clientNum >= m_Clients.Length || m_Clients[clientNum] == null || m_Clients[clientNum].player != player)
            {
                return null;
            }

            return m_Clients[clientNum];
        }

        private static bool IsGameCommand(string command)
        {
            return command == "kill" || command == "follow" || command == "follownext" || command == "followprev" || command == "team" || command == "callvote" || command == "vote";
        }

        /// <summary>
        /// Resets a player to a fresh spawn state. Force data, persistant values, event sequence,
        /// ping and part of eFlags survive; everything else comes from the blank template. It then
        /// runs the subsystems' spawn hooks and one `ClientThink` with cleared buttons.
        /// </summary>
        public void SpawnClient(IServerPlayer ent, Vector3 origin, float yaw)
        {
            PlayerState ps = ent.ps;
            int clientNum = ent.EntityNumber;
            ServerClientState client = m_Clients[clientNum];
            if (ps.fd.forceDoInit != 0)
            {
                m_Force.InitForcePowers(ent);
                ps.fd.forceDoInit = 0;
            }

            m_Force.StopAllForcePowers(ent);
            // Keeps the bits of mask 540676 and flips bit 4, so that bit alternates on each spawn.
            int eFlags = (ps.eFlags & 540676) ^ 4;
            int eventSequence = ps.eventSequence;
            int ping = ps.ping;
            m_SavedForce.CopyFrom(ps.fd);
            Array.Copy(ps.persistant, m_SavedPersistant, m_SavedPersistant.Length);
            ps.CopyFrom(s_BlankState);
            ps.fd.CopyFrom(m_SavedForce);
            Array.Copy(m_SavedPersistant, ps.persistant, m_SavedPersistant.Length);
            ps.eventSequence = eventSequence;
            ps.ping = ping;
            ps.duelIndex = 1023;
            ps.persistant[4]++;
            ps.persistant[3] = (int)ent.Team;
            ps.eFlags = eFlags;
            ps.clientNum = clientNum;
            ps.groundEntityNum = 1023;
            GiveSpawnWeapons(ps);
            ps.rocketLockIndex = 32;
            ps.genericEnemyIndex = -1;
            m_Saber.ClientSpawn(ent);
            m_Force.SpawnInitForcePowers(ent);
            m_Damage.InitializeSpawnedClient(ent);
            ps.origin = origin;
            ps.pm_flags |= 512;
            // The view angle is set before `SpawnSession`, which may move the player to
            // intermission and must not be overwritten afterwards.
            SetClientViewAngle(ent, new Vector3(0f, yaw, 0f));
            SpawnSession(ent);
            ps.pm_flags |= 64;
            ps.pm_time = k_SpawnKnockbackTimeMs;
            ps.weaponstate = 0;
            ps.torsoAnim = PlayerMovement.WeaponReadyAnim(ps.weapon);
            ps.legsAnim = ps.torsoAnim;
            client.buttons = 0;
            client.oldbuttons = 0;
            client.sentEventSequence = ps.eventSequence;
            client.hasSpawned = true;
            client.inactivityTime = Time + m_Config.g_inactivity * k_MillisecondsPerSecond;
            client.inactivityWarning = false;
            // Sets the command time 100 ms back so the think below has time to move. For example,
            // with `Time` at 8000 the command covers 100 ms.
            ps.commandTime = Time - k_SpawnCommandLeadMs;
            PlayerCommand ucmd = ent.LastCommand;
            ucmd.serverTime = Time;
            ucmd.buttons = 0;
            ucmd.generic_cmd = 0;
            ClientThink(client, ucmd);
        }

        /// <summary>
        /// Weapon bits: bit 0 always, bit 2 for saber holders (Holocron, or force power 15 above 0)
        /// or bit 1 otherwise, and bit 3 unless disabled. Jedi Master swaps bit 2 for bit 1. For
        /// example, 1 + 4 + 8 = 13 selects weapon 3, the highest set bit above 0.
        /// </summary>
        private void GiveSpawnWeapons(PlayerState ps)
        {
            Jk2Gametype gametype = Gametype;
            int weapons = 1;
            bool hasSaber = gametype == Jk2Gametype.GT_HOLOCRON || ps.fd.forcePowerLevel[15] != 0;
            weapons |= 1 << (hasSaber ? 2 : 1);
            // Tournament games use the duel weapon mask; every other game type uses
            // `g_weaponDisable`.
            int weaponDisable = gametype == Jk2Gametype.GT_TOURNAMENT ? m_Config.g_duelWeaponDisable : m_Config.g_weaponDisable;
            if ((weaponDisable & 8) == 0 || gametype == Jk2Gametype.GT_JEDIMASTER)
            {
                weapons |= 8;
            }

            if (gametype == Jk2Gametype.GT_JEDIMASTER)
            {
                weapons &= ~4;
                weapons |= 2;
            }

            ps.stats[4] = weapons;
            ps.ammo[m_Weapons[Jk2Weapon.WP_BRYAR_PISTOL].ammoIndex] = k_SpawnBlasterAmmo;
            ps.weapon = 1;
            for (int weapon = 15; weapon > 0; weapon--)
            {
                if ((weapons & (1 << weapon)) != 0)
                {
                    ps.weapon = weapon;
                    return;
                }
            }
        }

        /// <summary>
        /// `delta_angles` holds the offset between the wanted angle and the client's current
        /// command angle, so later commands stay at the new view without the client turning.
        /// </summary>
        private void SetClientViewAngle(IServerPlayer ent, Vector3 angle)
        {
            PlayerState ps = ent.ps;
            PlayerCommand lastCommand = ent.LastCommand;
            for (int i = 0; i < 3; i++)
            {
                ps.delta_angles[i] = PmoveMath.AngleToShort(angle[i]) - PmoveMath.CommandAngle(in lastCommand, i);
            }

            ps.viewangles = angle;
            m_Damage.GetClientState(ent.EntityNumber).angles = angle;
        }

        /// <summary>
        /// Leaves a body first, while the old state still exists, then respawns and plays the
        /// teleport-in effect at the new origin.
        /// </summary>
        private void Respawn(IServerPlayer ent)
        {
            CopyToBodyQue(m_Clients[ent.EntityNumber]);
            ent.RespawnAtNextSpawnPoint();
            m_Events.TempEntityEvent(EntityEvent.EV_PLAYER_TELEPORT_IN, ent.ps.origin, Vector3.zero, ent.EntityNumber);
        }

        /// <summary>
        /// Takes effect at once for players who have not spawned or are spectators. Otherwise it
        /// sets `forceDoInit`, which `SpawnClient` applies at the next spawn.
        /// </summary>
        public void SetForcePowers(IServerPlayer player)
        {
            int clientNum = player.EntityNumber;
            if (clientNum < 0 || clientNum >= m_Clients.Length || m_Clients[clientNum] == null || m_Clients[clientNum].player != player)
            {
                return;
            }

            m_Force.GetClientState(player).forcePowers = ForcePowersOf(player);
            bool isSpectator = m_Clients[clientNum].rules != null && m_Clients[clientNum].rules.sessionTeam == Jk2Team.TEAM_SPECTATOR;
            if (!m_Clients[clientNum].hasSpawned | isSpectator)
            {
                m_Force.InitForcePowers(player);
                return;
            }

            player.SendPrint(k_ForcePowerChangedMessage, false);
            player.ps.fd.forceDoInit = 1;
        }

        private static string ForcePowersOf(IServerPlayer player)
        {
            if (!string.IsNullOrEmpty(player.RequestedForcePowers))
            {
                return player.RequestedForcePowers;
            }

            return k_DefaultForcePowers;
        }

        public MissileSystem Missiles
        {
            get { return m_Missiles; }
        }

        public WeaponFireSystem WeaponFire
        {
            get { return m_WeaponFire; }
        }

        public bool CheatsOn
        {
            get { return m_Config.sv_cheats != 0; }
        }

        public float Gravity
        {
            get { return m_Config.g_gravity; }
        }

        /// <summary>
        /// Missile events go to `m_Events` when it supports them; otherwise they go to a sink that
        /// does nothing. The setter of `MissileLauncher` also passes the missile system to the
        /// force system and the world entities.
        /// </summary>
        private void InitWeapons()
        {
            IMissileEvents missileEvents = m_Events as IMissileEvents ?? new SilentMissileEvents();
            m_Missiles = new MissileSystem(this, this, missileEvents, m_Random);
            m_WeaponFire = new WeaponFireSystem(this, this, missileEvents, m_Missiles, m_Weapons);
            m_Force.MissileTargets = m_Missiles;
            MissileLauncher = m_Missiles;
        }

        private void FireWeapon(IServerPlayer ent, bool altFire)
        {
            m_WeaponFire.FireWeapon(ent, altFire);
            MarkAsAttacking(ent);
        }

        private void RunMissiles()
        {
            m_Missiles.RunMissiles();
        }

        private void OnPlayerKilledWeapons(in KillInfo killInfo)
        {
            m_WeaponFire.BlowDetpacks(killInfo.victim);
        }

        public void ClearMissiles()
        {
            m_Missiles.Clear();
        }

        /// <summary>
        /// Weapon traces go through the saber system's trace, unlike the public `Trace`, which goes
        /// straight to the movement world.
        /// </summary>
        PmoveTrace IWeaponHost.Trace(Vector3 start, Vector3 mins, Vector3 maxs, Vector3 end, int passEntityNum, int contentMask)
        {
            return m_Saber.Trace(start, mins, maxs, end, passEntityNum, contentMask);
        }

        bool IWeaponHost.RadiusDamage(Vector3 origin, ICombatEntity attacker, float damage, float radius, ICombatEntity ignore, MeansOfDeath mod)
        {
            return m_Damage.RadiusDamage(origin, attacker, damage, radius, ignore, mod);
        }

        public bool OnSameTeam(ICombatEntity ent1, ICombatEntity ent2)
        {
            return m_Damage.OnSameTeam(ent1, ent2);
        }

        public int GetHitLocation(ICombatEntity target, Vector3 point)
        {
            return (int)m_Damage.GetHitLocation(target, point);
        }

        public bool Jedi_DodgeEvasion(ICombatEntity self, ICombatEntity shooter, in PmoveTrace tr, int hitLoc)
        {
            return m_Force.Jedi_DodgeEvasion(self, shooter, in tr, hitLoc);
        }

        public bool SaberCanBlock(ICombatEntity self, Vector3 point, int dflags, MeansOfDeath mod, bool projectile, int attackStr)
        {
            return m_Saber.SaberCanBlock(self, point, dflags, mod, projectile, attackStr);
        }

        public ICombatEntity GetSaberOwner(int entityNumber)
        {
            ThrownSaber saber = m_Saber.GetSaberEntity(entityNumber);
            if (saber == null)
            {
                return null;
            }

            return GetEntity(saber.ownerNum);
        }

        public IDamageableWorldEntity GetWorldEntity(int entityNumber)
        {
            return WorldEntities?.GetWorldEntity(entityNumber);
        }

        void IWeaponHost.DamageWorldEntity(IDamageableWorldEntity target, ICombatEntity attacker, Vector3 direction, Vector3 point, int damage, int dflags, MeansOfDeath mod)
        {
            WorldEntities?.Damage(target, attacker, direction, point, damage, dflags, mod);
        }

        public void ClearContents(ICombatEntity ent)
        {
            m_Damage.GetClientState(ent.EntityNumber).contents = 0;
        }

        public IServerWorldEntities WorldEntities { get; set; }

        /// <summary>
        /// A new view of the configuration is built on each access.
        /// </summary>
        public ServerConfigurationView WorldConfiguration
        {
            get { return new ServerConfigurationView(m_Config); }
        }

        public WeaponDataTable Weapons
        {
            get { return m_Weapons; }
        }

        public int NumPlayingClients
        {
            get { return Rules.Level.numPlayingClients; }
        }

        public bool IsSaberOnly
        {
            get { return m_Saber.HasSetSaberOnly(); }
        }

        public void GetBounds(ICombatEntity ent, out Vector3 mins, out Vector3 maxs)
        {
            CombatClientState combatState = m_Damage.GetClientState(ent.EntityNumber);
            mins = combatState.mins;
            maxs = combatState.maxs;
        }

        /// <summary>
        /// An entity must be in use and marked as taking damage.
        /// </summary>
        public bool TakesDamage(ICombatEntity ent)
        {
            return ent.IsInUse && m_Damage.GetClientState(ent.EntityNumber).takedamage;
        }

        void IWorldEntityHost.Respawn(ICombatEntity ent)
        {
            IServerPlayer player = ent as IServerPlayer;
            if (player != null)
            {
                Respawn(player);
            }
        }

        void IWorldEntityHost.SetClientViewAngle(ICombatEntity ent, Vector3 angles)
        {
            IServerPlayer player = ent as IServerPlayer;
            if (player != null)
            {
                SetClientViewAngle(player, angles);
            }
        }

        /// <summary>
        /// Only players are synced. The physics transforms are flushed so later queries see the new
        /// bounds.
        /// </summary>
        public void LinkEntity(ICombatEntity ent)
        {
            IServerPlayer player = ent as IServerPlayer;
            if (player != null)
            {
                CombatClientState combatState = m_Damage.GetClientState(ent.EntityNumber);
                player.SyncBody(combatState.mins, combatState.maxs, (combatState.contents & 256) != 0);
                Physics.SyncTransforms();
            }
        }

        public void SendPrint(ICombatEntity ent, string message, bool isCenterPrint)
        {
            IServerPlayer player = ent as IServerPlayer;
            if (player != null && !string.IsNullOrEmpty(message))
            {
                player.SendPrint(message, isCenterPrint);
            }
        }

        void IWorldEntityHost.AddScore(ICombatEntity ent, int score)
        {
            IServerPlayer player = ent as IServerPlayer;
            if (player != null)
            {
                AddScore(player, score);
            }
        }

        public void RadiusDamage(Vector3 origin, ICombatEntity attacker, int damage, float radius, MeansOfDeath mod)
        {
            m_Damage.RadiusDamage(origin, attacker, damage, radius, null, mod);
        }

        /// <summary>
        /// Returns false without damage when there are no world entities, or when the target is
        /// missing, not in use or does not take damage.
        /// </summary>
        public bool DamageWorldEntity(int entityNumber, ICombatEntity attacker, Vector3 direction, Vector3 point, int damage, MeansOfDeath mod)
        {
            IDamageableWorldEntity target = WorldEntities?.GetWorldEntity(entityNumber);
            if (target == null || !target.IsInUse || !target.TakesDamage)
            {
                return false;
            }

            WorldEntities.Damage(target, attacker, direction, point, damage, 0, mod);
            return true;
        }

        /// <summary>
        /// Noclip players can still use entities and collide with them, but do not fire triggers.
        /// </summary>
        private void TouchWorld(IServerPlayer ent, CombatClientState combatState)
        {
            IServerWorldEntities worldEntities = WorldEntities;
            if (worldEntities == null)
            {
                return;
            }

            worldEntities.TryUse(ent);
            if (!combatState.noclip)
            {
                worldEntities.TouchTriggers(ent);
            }

            worldEntities.ClientImpacts(ent, m_Runner.Extras);
        }

        public int Time { get; private set; }

        /// <summary>
        /// Read through the delegate on every access, so a gametype change applies at once.
        /// </summary>
        public Jk2Gametype Gametype
        {
            get { return m_GetGametype(); }
        }

        public bool FriendlyFire
        {
            get { return m_Config.g_friendlyFire != 0; }
        }

        public IReadOnlyList<ICombatEntity> Entities
        {
            get { return m_Entities; }
        }

        /// <summary>
        /// Takes the lowest free slot as the entity number, then sets up the client, movement,
        /// rules, force and saber state in that order. It returns false when all 32 slots are
        /// taken.
        /// </summary>
        public bool Register(IServerPlayer player)
        {
            int slot = Array.FindIndex(m_Clients, client => client == null);
            if (slot < 0)
            {
                Debug.LogError("[ServerCombatWorld] Kein freier Client-Slot fuer " + player.PlayerName + ".");
                return false;
            }

            player.AssignEntityNumber(slot);
            m_Clients[slot] = new ServerClientState(player);
            m_Entities.Add(player);
            m_Runner.SetClient(slot, player.ps);
            ConnectRules(m_Clients[slot]);
            m_Force.GetClientState(player).forcePowers = ForcePowersOf(player);
            m_Force.InitForcePowers(player);
            m_Saber.SaberInitBladeData(player);
            return true;
        }

        /// <summary>
        /// Unregistered or replaced players are ignored. The `finally` block frees the slot and the
        /// per-client state even if a disconnect hook throws.
        /// </summary>
        public void Unregister(IServerPlayer player)
        {
            int clientNum = player.EntityNumber;
            if (clientNum < 0 || clientNum >= m_Clients.Length || m_Clients[clientNum] == null || m_Clients[clientNum].player != player)
            {
                return;
            }

            try
            {
                DisconnectGametypes(player);
                Rules.ClientDisconnect(clientNum);
                m_Force.StopAllForcePowers(player);
                m_Saber.ClientDisconnect(player);
                m_Missiles.ClientDisconnect(player);
            }
            finally
            {
                m_Force.RemoveClient(clientNum);
                m_Damage.RemoveClientState(clientNum);
                m_Runner.SetClient(clientNum, null);
                m_Entities.Remove(player);
                m_Clients[clientNum] = null;
            }
        }

        /// <summary>
        /// Only player slots count as entities here. Numbers outside 0..31 and empty slots give
        /// null.
        /// </summary>
        public ICombatEntity GetEntity(int entityNumber)
        {
            if (entityNumber < 0 || entityNumber >= m_Clients.Length)
            {
                return null;
            }

            return m_Clients[entityNumber]?.player;
        }

        public PmoveTrace Trace(Vector3 start, Vector3 mins, Vector3 maxs, Vector3 end, int passEntityNum, int contentMask)
        {
            return m_PmoveWorld.Trace(start, mins, maxs, end, passEntityNum, contentMask);
        }

        /// <summary>
        /// Confirms a hit to the attacker when health and armor together lost more than 0, and the
        /// attacker is a player other than the target.
        /// </summary>
        public void Damage(in DamageRequest request)
        {
            DamageResult result = m_Damage.Damage(in request);
            int dealt = result.healthTaken + result.armorAbsorbed;
            if (dealt > 0 && request.attacker is IServerPlayer attacker && !ReferenceEquals(request.attacker, request.target))
            {
                attacker.SendHitConfirmation(dealt);
            }
        }

        public void AddEvent(ICombatEntity entity, EntityEvent entityEvent, int parameter)
        {
            ((IServerPlayer)entity).SendEntityEvent(entityEvent, parameter, true);
        }

        public void PlaySound(ICombatEntity entity, string soundPath)
        {
            ((IServerPlayer)entity).SendSound(soundPath);
        }

        public void PlayEffect(string effectName, Vector3 origin, Vector3 direction)
        {
            m_Events.PlayEffect(effectName, origin, direction);
        }

        public void Dispose()
        {
            m_PmoveWorld.Dispose();
        }

        /// <summary>
        /// The path is relative to StreamingAssets. A missing file throws `FileNotFoundException`
        /// instead of returning an empty string.
        /// </summary>
        private static string ReadDataFile(string relativePath)
        {
            string path = Path.Combine(Application.streamingAssetsPath, relativePath);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("[ServerCombatWorld] " + relativePath + " fehlt - mit den Tools/generate_jk2_*-Skripten erzeugen.", path);
            }

            return File.ReadAllText(path);
        }

        /// <summary>
        /// Used when the event sink does not support missile events: every callback does nothing.
        /// </summary>
        private sealed class SilentMissileEvents : IMissileEvents
        {
            public void PublishMissileState(in MissileState state)
            {
            }

            public void RemoveMissileState(int entityNumber)
            {
            }

            public void WeaponEvent(in WeaponEvent weaponEvent)
            {
            }

            public void TempEntityEvent(EntityEvent entityEvent, Vector3 origin, Vector3 direction, int parameter)
            {
            }

            public void PlaySoundAtPosition(Vector3 origin, string soundPath)
            {
            }
        }
    }
}
