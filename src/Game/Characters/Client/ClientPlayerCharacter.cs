/*
 * Runs a networked player character on the client, taking one of two paths chosen when it spawns.
 * On the owning client, each Update samples input into PlayerCommand records kept in a 64-slot
 * ring and sends them. It then replays the commands the server has not yet processed on top of the
 * latest authoritative PlayerState. The resulting predicted state places the view rig, animates
 * the model and feeds a HUD snapshot. On other clients it interpolates position and yaw between
 * remote state updates, snapping on large jumps. OnSpawned starts the owner's prediction, input,
 * camera, follow, user-info and settings parts in a fixed order, and OnDespawned stops them; most
 * of these parts read or write m_Predicted and m_Authoritative.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.ChatManagement;
using Synotia.JediArena.Runtime.Game.Camera;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Networked;
using Synotia.JediArena.Runtime.ConsoleManagement;
using Synotia.JediArena.Runtime.SoundManagement;
using Synotia.JediArena.Runtime.SettingsManagement;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Execution order 10 makes this Update run after components with a lower order in the same
    /// frame. Every instance starts disabled and only runs on a client once the network spawn hook
    /// has enabled it.
    /// </summary>
    [DefaultExecutionOrder(10)]
    [RequireComponent(typeof(NetworkedPlayerCharacter))]
    [RequireComponent(typeof(NetworkedCharacterState))]
    public class ClientPlayerCharacter : MonoBehaviour
    {
        /// <summary>
        /// Stays false until the first loaded-model call to ApplyPlayerAngles. Clearing it makes
        /// the next call reseed m_Angles from the current view angles instead of continuing from
        /// the old ones.
        /// </summary>
        bool m_HasAngles;
        PlayerPresentation m_Presentation;

        /// <summary>
        /// Called from SnapRemote, so a snapped remote character does not carry its previous body
        /// angles across the jump.
        /// </summary>
        void ResetPlayerAngles() { m_HasAngles = false; }

        /// <summary>
        /// Shared by the owner path (predicted state) and the remote path (interpolated state). It
        /// turns one frame of state into a PlayerAnglesInput, advances m_Angles with it, and pushes
        /// the resulting legs, lumbar and thoracic angles onto the model.
        /// </summary>
        void ApplyPlayerAngles(float pitch, float yaw, Vector3 velocity, int movementDir,
                                      bool isDead, bool isOnGround, int legsAnim, int torsoAnim,
                                      int weapon, int saberMove, int frameMs)
        {
            CharacterModelView model = m_Networked.ModelView;
            // Returns while the model is still loading, leaving m_HasAngles untouched, so the
            // first loaded frame is the one that seeds m_Angles.
            if (!model.IsLoaded) return;
            // Velocity axes are reordered and partly negated before being divided by 0.0254f. For
            // example, (1, 2, 3) becomes (-1, -3, 2) / 0.0254.
            PlayerAnglesInput input = new PlayerAnglesInput
            {
                viewAngles = new Vector3(pitch, QuakeYaw(yaw), 0f),
                velocity = new Vector3(-velocity.x, -velocity.z, velocity.y) / 0.0254f,
                movementDir = movementDir,
                isDead = isDead,
                isOnGround = isOnGround,
                legsAnim = legsAnim & ~k_AnimToggleBit,
                torsoAnim = torsoAnim & ~k_AnimToggleBit,
                weapon = weapon,
                saberMove = saberMove,
                frametime = frameMs,
                motionForward = model.MotionForward()
            };
            // On the first frame after a reset, m_Angles starts from the current view angles and
            // does not blend from stale values.
            if (!m_HasAngles)
            {
                m_Angles.Reset(input.viewAngles);
                m_HasAngles = true;
            }
            m_Angles.Update(input);
            Vector3 legsAngles = m_Angles.LegsAngles;
            // The legs yaw goes through QuakeYaw again. Because the mapping is its own inverse,
            // this undoes the conversion applied when building viewAngles.
            model.ApplyPlayerAngles(legsAngles.x, QuakeYaw(legsAngles.y),
                                    m_Angles.LowerLumbarAngles, m_Angles.UpperLumbarAngles,
                                    m_Angles.ThoracicAngles);
        }

        /// <summary>
        /// Maps a yaw y to -y - 90. For example, 0 becomes -90 and 90 becomes -180. Applying it
        /// twice returns the input: -(-y - 90) - 90 = y.
        /// </summary>
        static float QuakeYaw(float yaw) { return -yaw - 90f; }

        internal PlayerState PredictedState => m_Predicted;
        /// <summary>
        /// True only on the owning client while the camera switcher reports first person.
        /// </summary>
        internal bool IsFirstPerson => m_IsOwner && m_CameraSwitcher != null && m_CameraSwitcher.IsFirstPerson;

        #region Extracted - PlayerPresentation
        /// <summary>
        /// Adds a fresh PlayerPresentation component on every spawn, for owner and remote alike.
        /// Only the owner registers itself as LocalViewer.
        /// </summary>
        void StartEvents()
        {
            m_Presentation = gameObject.AddComponent<PlayerPresentation>();
            m_Presentation.Initialize(m_Networked, m_IsOwner);
            if (m_IsOwner) LocalViewer.Set(this);
        }

        /// <summary>
        /// LocalViewer.Clear is called for remote characters too; it receives this instance so it
        /// can tell which viewer is being cleared.
        /// </summary>
        void StopEvents()
        {
            LocalViewer.Clear(this);
            if (m_Presentation != null)
            {
                m_Presentation.Shutdown();
                m_Presentation = null;
            }
        }
        #endregion

        #region Extracted - SpectatorFollowView
        /// <summary>
        /// Raised by UpdateFollowTarget with the newly followed client number, or k_NoFollowClient
        /// when following stops.
        /// </summary>
        public event Action<int> OnFollowTargetChanged;

        public bool IsFollowing => m_FollowClientNum != k_NoFollowClient;

        public int FollowClientNum => m_FollowClientNum;

        internal float RemoteViewYaw => m_RemoteYaw;

        /// <summary>
        /// Needs m_ViewTarget, which StartCamera creates; OnSpawned calls StartCamera first.
        /// </summary>
        void StartFollow()
        {
            m_FollowView = gameObject.AddComponent<SpectatorFollowView>();
            m_FollowView.Initialize(this, m_ViewTarget, m_CameraSwitcher);
        }

        void StopFollow()
        {
            if (m_FollowView != null)
            {
                m_FollowView.Shutdown();
                m_FollowView = null;
            }
            // Resets the followed client without raising OnFollowTargetChanged.
            m_FollowClientNum = k_NoFollowClient;
        }

        /// <summary>
        /// The followed client comes from the owner snapshot. If pm_flags has the 4096 bit,
        /// state.clientNum is used; otherwise it is k_NoFollowClient. For example, flags 4096 with
        /// clientNum 3 gives 3, and flags 0 gives -1. It returns true only on a change, and
        /// OnOwnerSnapshot uses that to reseed prediction.
        /// </summary>
        bool UpdateFollowTarget(PlayerState state)
        {
            int clientNum = (state.pm_flags & k_FollowFlag) != 0
                ? state.clientNum : k_NoFollowClient;
            if (clientNum == m_FollowClientNum) return false;
            m_FollowClientNum = clientNum;
            OnFollowTargetChanged?.Invoke(clientNum);
            return true;
        }

        /// <summary>
        /// Sends the follow-previous client command when a spectator presses the second-attack
        /// action. Nothing is sent while input is blocked or during an intermission.
        /// </summary>
        internal void SampleFollowInput()
        {
            if (m_Actions == null || IsInputBlocked || !m_CharacterState.IsSpectator) return;
            if (!m_Actions.Player.SecondAttack.WasPressedThisFrame()) return;
            NetworkedGameState gameState = NetworkedGameState.Singleton;
            if (gameState != null && gameState.Level.IsIntermission) return;
            m_Networked.SubmitClientCommand(k_FollowPrevCommand, string.Empty, string.Empty);
        }
        #endregion

        #region Extracted - HoldableInputController
        public event Action OnInventorySelected;

        internal int InventorySelect => m_InventorySelect;

        /// <summary>
        /// Selection 0 is sent as 255 (byte.MaxValue). Any other tag is cast to byte as is.
        /// </summary>
        byte InventorySelectCommandValue =>
            m_InventorySelect == 0 ? k_NoInventorySelect : (byte)m_InventorySelect;

        /// <summary>
        /// Runs at the end of StartInput, because FindOrCreateAction looks up names in
        /// m_Actions.asset. The chat and console views are captured once here; if their managers do
        /// not exist yet, typing detection stays off until the next spawn.
        /// </summary>
        void StartHoldableInput()
        {
            m_HoldableTable = ServiceLocator.Get<CharacterTables>().Weapons;
            m_UseHoldable = FindOrCreateAction(k_UseHoldableActionName, k_UseHoldableBinding);
            m_InventoryNext = FindOrCreateAction(k_InventoryNextActionName, k_InventoryNextBinding);
            m_InventoryPrevious = FindOrCreateAction(k_InventoryPreviousActionName, k_InventoryPreviousBinding);
            m_ChatView = ChatManager.Instance != null ? ChatManager.Instance.View : null;
            m_ConsoleView = ConsoleManager.Instance != null ? ConsoleManager.Instance.View : null;
        }

        void StopHoldableInput()
        {
            ReleaseAction(ref m_UseHoldable);
            ReleaseAction(ref m_InventoryNext);
            ReleaseAction(ref m_InventoryPrevious);
            m_ChatView = null;
            m_ConsoleView = null;
        }

        /// <summary>
        /// Drops the current selection when its bit is missing from the holdable-items stat. For
        /// example, selection 3 with items mask 0b0100 lacks bit 8, so it resets to 0. It then
        /// writes the selection's item index into the predicted holdable-item stat so CycleInven
        /// starts from it, and maps the cycled result back to a tag. These writes into m_Predicted
        /// are replaced by the next Predict, which copies from m_Authoritative.
        /// </summary>
        void SampleHoldableInput()
        {
            int[] persistant = m_Predicted.stats;
            if (m_InventorySelect != 0 && (persistant[k_StatHoldableItems] & (1 << m_InventorySelect)) == 0)
            {
                m_InventorySelect = 0;
            }
            // No cycling happens while chat or console is open, or while following another client.
            int step = IsTypingText() || IsFollowing ? 0 : PressDirection(m_InventoryNext, m_InventoryPrevious);
            if (step == 0) return;
            if (m_InventorySelect != 0)
            {
                persistant[k_StatHoldableItem] = m_HoldableTable.GetItemIndexByTag(m_InventorySelect);
            }
            PlayerMovement.CycleInven(m_HoldableTable, m_Predicted, step);
            int active = persistant[k_StatHoldableItem];
            if (active != 0)
            {
                m_InventorySelect = m_HoldableTable.GetHoldableTag(active);
                OnInventorySelected?.Invoke();
            }
        }

        /// <summary>
        /// Latches a block. Once chat or console opens while the key is involved, the button stays
        /// suppressed until the key is released. Closing chat with Enter still held therefore does
        /// not also fire use-holdable.
        /// </summary>
        int HeldHoldableButtons()
        {
            bool pressed = m_UseHoldable.IsPressed();
            if (IsTypingText()) m_IsUseHoldableBlocked = true;
            else if (!pressed) m_IsUseHoldableBlocked = false;
            return pressed && !m_IsUseHoldableBlocked ? k_ButtonUseHoldable : 0;
        }

        bool IsTypingText()
        {
            return (m_ChatView != null && m_ChatView.IsOpen)
                || (m_ConsoleView != null && m_ConsoleView.IsOpen);
        }

        /// <summary>
        /// An action defined in the asset under that name wins (the lookup does not throw).
        /// Otherwise a standalone button action with the default binding is created and enabled
        /// here.
        /// </summary>
        InputAction FindOrCreateAction(string actionName, string binding)
        {
            InputAction existing = m_Actions.asset.FindAction(actionName, false);
            if (existing != null) return existing;
            InputAction action = new InputAction(actionName, InputActionType.Button, binding);
            action.Enable();
            return action;
        }

        /// <summary>
        /// Only standalone actions (no action map) are disabled and disposed here. Actions owned by
        /// the asset are disposed with m_Actions in StopInput, which calls StopHoldableInput before
        /// that dispose.
        /// </summary>
        static void ReleaseAction(ref InputAction action)
        {
            if (action != null && action.actionMap == null)
            {
                action.Disable();
                action.Dispose();
            }
            action = null;
        }
        #endregion

        #region Extracted - PlayerInputController
        /// <summary>
        /// Builds the lookup tables the per-frame sampling relies on. Held buttons become bit flags
        /// in every command; generic commands are one-shot presses queued for later commands;
        /// weapon keys map index i to slot i + 1.
        /// </summary>
        void StartInput()
        {
            m_Actions = new AvatarActions();
            AvatarActions.PlayerActions a = m_Actions.Player;
            m_HeldButtons = new (InputAction, int)[]
            {
                (a.Attack, k_ButtonAttack),
                (a.SecondAttack, k_ButtonAltAttack),
                (a.UseForce, k_ButtonUseForce),
                (a.ForceGrip, k_ButtonForceGrip),
                (a.ForceLightning, k_ButtonForceLightning),
                (a.ForceDrain, k_ButtonForceDrain),
                (a.Taunt, k_ButtonTaunt),
                (a.Use, k_ButtonUse)
            };
            m_WeaponKeys = new[]
            {
                a.Weapon1, a.Weapon2, a.Weapon3, a.Weapon4, a.Weapon5,
                a.Weapon6, a.Weapon7, a.Weapon8, a.Weapon9, a.Weapon10
            };
            m_GenericCommands = new (InputAction, GenericCommand)[]
            {
                (a.ToggleSaber, GenericCommand.GENCMD_SABERSWITCH),
                (a.SaberStance, GenericCommand.GENCMD_SABERATTACKCYCLE),
                (a.EngageDuel, GenericCommand.GENCMD_ENGAGE_DUEL),
                (a.ForcePush, GenericCommand.GENCMD_FORCE_THROW),
                (a.ForcePull, GenericCommand.GENCMD_FORCE_PULL),
                (a.ForceSpeed, GenericCommand.GENCMD_FORCE_SPEED),
                (a.ForceHeal, GenericCommand.GENCMD_FORCE_HEAL),
                (a.ForceMindTrick, GenericCommand.GENCMD_FORCE_DISTRACT),
                (a.ForceRage, GenericCommand.GENCMD_FORCE_RAGE),
                (a.ForceProtect, GenericCommand.GENCMD_FORCE_PROTECT),
                (a.ForceAbsorb, GenericCommand.GENCMD_FORCE_ABSORB),
                (a.ForceSeeing, GenericCommand.GENCMD_FORCE_SEEING),
                (a.ForceTeamHeal, GenericCommand.GENCMD_FORCE_HEALOTHER),
                (a.ForceTeamEnergize, GenericCommand.GENCMD_FORCE_FORCEPOWEROTHER),
                (a.UseBacta, GenericCommand.GENCMD_USE_BACTA),
                (a.UseSentry, GenericCommand.GENCMD_USE_SENTRY),
                (a.UseSeeker, GenericCommand.GENCMD_USE_SEEKER),
                (a.UseShield, GenericCommand.GENCMD_USE_FIELD)
            };
            // These three subscriptions must match the removals in StopInput; otherwise the
            // disposed asset would keep calling into this component.
            a.TogglePauseMenu.performed += OnMenuToggle;
            a.ShowScoreboard.started += OnScoreboardShow;
            a.ShowScoreboard.canceled += OnScoreboardHide;
            a.Enable();
            StartHoldableInput();
        }

        void StopInput()
        {
            StopHoldableInput();
            AvatarActions.PlayerActions a = m_Actions.Player;
            a.TogglePauseMenu.performed -= OnMenuToggle;
            a.ShowScoreboard.started -= OnScoreboardShow;
            a.ShowScoreboard.canceled -= OnScoreboardHide;
            a.Disable();
            m_Actions.Dispose();
            m_Actions = null;
        }

        /// <summary>
        /// Runs once per owner frame before a command may be built. Generic commands wait in a
        /// queue capped at 4, and extra presses in the same burst are dropped. BuildCommand takes
        /// one per command, so a burst spreads across successive commands.
        /// </summary>
        void SampleOneShotInput()
        {
            if (IsInputBlocked || IsFollowing) return;
            AvatarActions.PlayerActions a = m_Actions.Player;
            foreach ((InputAction action, GenericCommand command) in m_GenericCommands)
            {
                if (action.WasPressedThisFrame() && m_PendingGenericCommands.Count < k_MaxPendingGenericCommands)
                {
                    m_PendingGenericCommands.Enqueue(command);
                }
            }
            int forceStep = PressDirection(a.ForceNext, a.ForcePrevious);
            if (forceStep != 0)
            {
                // Cycling uses the predicted known-powers mask, so only powers the player
                // currently has can be selected.
                m_ForceSelect = ForceSelection.Cycle(m_Predicted.fd.forcePowersKnown, m_ForceSelect, forceStep);
            }
            int weaponStep = PressDirection(a.NextWeapon, a.PreviousWeapon);
            if (weaponStep != 0 && m_HoldableTable != null)
            {
                // Weapon cycling needs the weapon table, which StartHoldableInput loads.
                m_WeaponSelect = WeaponSelection.NextWeapon(m_Predicted, m_HoldableTable,
                                                            m_WeaponSelect, weaponStep);
            }
            SampleWeaponKeys();
            SampleHoldableInput();
        }

        /// <summary>
        /// The sequence number is m_CommandCount + 1 because UpdateOwner increments the count only
        /// after storing the command. Pitch is taken from the local euler angle and mapped into
        /// -180..180 by DeltaAngle, so 350 becomes -10.
        /// </summary>
        PlayerCommand BuildCommand(int serverTime)
        {
            PlayerCommand command = new PlayerCommand();
            command.serverTime = serverTime;
            command.sequenceNumber = m_CommandCount + 1u;
            command.yaw = m_LookYaw.eulerAngles.y;
            command.pitch = Mathf.DeltaAngle(0f, m_LookPitch.localEulerAngles.x);
            command.weapon = (byte)m_WeaponSelect;
            command.forcesel = (byte)m_ForceSelect;
            command.invensel = InventorySelectCommandValue;
            // While input is blocked, the command keeps its angles and selections but has zero
            // movement and no buttons, and the generic-command queue is left untouched.
            if (IsInputBlocked) return command;
            AvatarActions.PlayerActions actions = m_Actions.Player;
            bool isRunning = actions.Walk.IsPressed() == m_IsAlwaysRun;
            int moveSpeed = isRunning ? k_WalkMove : k_RunMove;
            Vector2 move = actions.Move.ReadValue<Vector2>();
            // Stick input is clamped to -1..1 and then scaled. For example, 0.5 at speed 64 gives
            // 32. The magnitude never exceeds 127, so the sbyte cast cannot overflow.
            command.forwardmove = (sbyte)Mathf.RoundToInt(Mathf.Clamp(move.y, -1f, 1f) * moveSpeed);
            command.rightmove = (sbyte)Mathf.RoundToInt(Mathf.Clamp(move.x, -1f, 1f) * moveSpeed);
            // Pressing jump and crouch together cancels to 0.
            command.upmove = (sbyte)((actions.Jump.IsPressed() ? moveSpeed : 0) - (actions.Crouch.IsPressed() ? moveSpeed : 0));
            int buttons = isRunning ? k_WalkingFlag : 0;
            foreach ((InputAction action, int flag) in m_HeldButtons)
            {
                if (action.IsPressed()) buttons |= flag;
            }
            // Holdable use is added separately because its chat latch is kept apart from the
            // table-driven buttons.
            command.buttons = buttons | HeldHoldableButtons();
            if (m_PendingGenericCommands.TryDequeue(out GenericCommand oneShot))
            {
                command.generic_cmd = (byte)oneShot;
            }
            return command;
        }

        /// <summary>
        /// When both actions fire in the same frame, next wins.
        /// </summary>
        static int PressDirection(InputAction next, InputAction previous)
        {
            if (next.WasPressedThisFrame()) return 1;
            return previous.WasPressedThisFrame() ? -1 : 0;
        }

        /// <summary>
        /// If several number keys fire in one frame, the last one that yields a weapon wins. A
        /// gauntlet result queues a saber switch instead of changing the selection, and
        /// k_NoWeaponChange leaves the selection as it is.
        /// </summary>
        void SampleWeaponKeys()
        {
            if (m_HoldableTable == null) return;
            for (int i = 0; i < m_WeaponKeys.Length; i++)
            {
                if (!m_WeaponKeys[i].WasPressedThisFrame()) continue;
                int weapon = WeaponSelection.Weapon(m_Predicted, m_HoldableTable, i + 1, out bool gauntlet);
                if (gauntlet)
                {
                    if (m_PendingGenericCommands.Count < k_MaxPendingGenericCommands)
                        m_PendingGenericCommands.Enqueue(GenericCommand.GENCMD_SABERSWITCH);
                }
                else if (weapon != k_NoWeaponChange)
                {
                    m_WeaponSelect = weapon;
                }
            }
        }

        void OnMenuToggle(InputAction.CallbackContext context)
        {
            GameApplication.Instance.Broadcast(new MenuToggleEvent());
        }

        void OnScoreboardShow(InputAction.CallbackContext context)
        {
            GameApplication.Instance.Broadcast(new ScoreboardShowEvent());
        }

        void OnScoreboardHide(InputAction.CallbackContext context)
        {
            GameApplication.Instance.Broadcast(new ScoreboardHideEvent());
        }

        /// <summary>
        /// The runner gets its animation, saber-move and weapon tables from the service locator.
        /// From here on, each owner snapshot reaches OnOwnerSnapshot.
        /// </summary>
        void StartPrediction()
        {
            CharacterTables tables = ServiceLocator.Get<CharacterTables>();
            m_PmoveWorld = new UnityPmoveWorld();
            m_Runner = new PmoveRunner(m_PmoveWorld, tables.Animations, tables.SaberMoves, tables.Weapons);
            m_Networked.OnOwnerSnapshot += OnOwnerSnapshot;
        }

        void StopPrediction()
        {
            m_Networked.OnOwnerSnapshot -= OnOwnerSnapshot;
            // The pmove world is disposed, so StartPrediction must run again before any further
            // Predict.
            m_PmoveWorld.Dispose();
            m_PmoveWorld = null;
            m_Runner = null;
            m_HasSnapshot = false;
        }

        /// <summary>
        /// Keeps the newest authoritative state. A snapshot older than the stored one is ignored
        /// unless the follow target or spawn count changed. For example, with commandTime 1000
        /// stored and a new one at 990 in the same spawn, the new one is dropped.
        /// </summary>
        void OnOwnerSnapshot(PlayerState state)
        {
            int spawnCount = state.persistant[k_PersistantSpawnCount];
            bool followChanged = UpdateFollowTarget(state);
            if (m_HasSnapshot && !followChanged && spawnCount == m_SpawnCount && state.commandTime < m_Authoritative.commandTime)
            {
                return;
            }
            m_Authoritative.CopyFrom(state);
            // On the first snapshot, a respawn or a follow change, the local selections and queued
            // one-shots are reset from the server state, and the runner is rebound to the client.
            if (!m_HasSnapshot || followChanged || spawnCount != m_SpawnCount)
            {
                m_SpawnCount = spawnCount;
                m_WeaponSelect = state.weapon;
                m_ForceSelect = state.fd.forcePowerSelected;
                m_PendingGenericCommands.Clear();
                m_Predicted.CopyFrom(state);
                // The client number must lie in 0..31 before it is used as a runner slot.
                if (state.clientNum >= 0 && state.clientNum < k_MaxClients)
                {
                    m_Runner.SetClient(state.clientNum, m_Predicted);
                }
            }
            m_HasSnapshot = true;
        }

        /// <summary>
        /// Does nothing until the first snapshot arrives. serverTime is the network local time in
        /// milliseconds.
        /// </summary>
        void UpdateOwner(int frameMs)
        {
            if (!m_HasSnapshot) return;
            SampleOneShotInput();
            int serverTime = (int)(NetworkManager.Singleton.LocalTime.Time * 1000.0);
            // If the clock jumps back by more than 1000 ms, the last command time is rewound so
            // the next check sends at once. For example, last 5000 and now 3900: 3900 < 4000 sets
            // last to 3892, the difference is 8, so a command is sent.
            if (serverTime < m_LastCommandTime - k_ClockResyncThresholdMs)
            {
                m_LastCommandTime = serverTime - k_MinCommandIntervalMs;
            }
            // Builds at most one command per 8 ms. Frames inside that window only re-predict.
            if (serverTime - m_LastCommandTime >= k_MinCommandIntervalMs)
            {
                PlayerCommand command = BuildCommand(serverTime);
                // Slot count % 64. Once more than 64 commands exist, the oldest is overwritten.
                m_Commands[m_CommandCount % k_CommandBackup] = command;
                m_CommandCount++;
                m_LastCommandTime = serverTime;
                m_Networked.SubmitCommand(in command);
            }
            // Prediction runs every frame, including frames where no command was sent.
            Predict();
            ApplyOwnerView(frameMs);
            PublishHudState(new PlayerHudState
            {
                forcePower = m_Predicted.fd.forcePower,
                forcePowerMax = m_Predicted.fd.forcePowerMax,
                forcePowerSelected = m_ForceSelect,
                forcePowersActive = m_Predicted.fd.forcePowersActive,
                forcePowersKnown = m_Predicted.fd.forcePowersKnown,
                saberAnimLevel = m_Predicted.fd.saberAnimLevel,
                saberDrawAnimLevel = m_Predicted.fd.saberDrawAnimLevel,
                isSaberActive = !m_Predicted.saberHolstered,
                weapon = m_Predicted.weapon,
                ammo = GetWeaponAmmo(out int ammoMax),
                ammoMax = ammoMax,
                isRageRecovering = m_Predicted.fd.forceRageRecoveryTime > m_Predicted.commandTime,
                isDueling = m_Predicted.duelInProgress,
                duelIndex = m_Predicted.duelIndex,
                isFallingToDeath = m_Predicted.fallingToDeath != 0,
                holdableItem = m_Predicted.stats[k_StatHoldableItem],
                holdableItems = m_Predicted.stats[k_StatHoldableItems]
            });
        }

        /// <summary>
        /// Returns 0 and a max of 0 when the table is missing, or when the weapon's ammo index is 0
        /// or not below the table's ammo type count.
        /// </summary>
        int GetWeaponAmmo(out int ammoMax)
        {
            ammoMax = 0;
            if (m_HoldableTable == null) return 0;
            int ammoIndex = m_HoldableTable[m_Predicted.weapon].ammoIndex;
            if (ammoIndex <= 0 || ammoIndex >= m_HoldableTable.AmmoTypeCount) return 0;
            ammoMax = m_HoldableTable.GetAmmoMax(ammoIndex);
            return m_Predicted.ammo[ammoIndex];
        }

        /// <summary>
        /// Prediction restarts from the authoritative state every frame and replays the stored
        /// commands on top. Following another client leaves the predicted state equal to the
        /// authoritative one.
        /// </summary>
        void Predict()
        {
            m_Predicted.CopyFrom(m_Authoritative);
            // Pushes pending transform changes into the physics engine before the runner queries
            // it.
            Physics.SyncTransforms();
            if (IsFollowing) return;
            NetworkedGameState gameState = NetworkedGameState.Singleton;
            Jk2Gametype gametype = gameState != null ? gameState.ActiveJk2Gametype : Jk2Gametype.GT_FFA;
            // Replays at most the last 64 commands. The check keeps the unsigned subtraction from
            // wrapping; for example, a count of 70 starts at 6.
            uint first = m_CommandCount > k_CommandBackup ? m_CommandCount - k_CommandBackup : 0u;
            for (uint i = first; i < m_CommandCount; i++)
            {
                ref PlayerCommand command = ref m_Commands[i % k_CommandBackup];
                // Commands the server has already processed (serverTime up to commandTime) are
                // skipped.
                if (command.serverTime <= m_Predicted.commandTime) continue;
                m_Runner.Run(m_Predicted, in command, gametype, false);
                // The same commands are replayed on many frames, so their events are raised only
                // the first time a given server time is simulated.
                if (command.serverTime > m_EventsRaisedThroughTime)
                {
                    m_EventsRaisedThroughTime = command.serverTime;
                    RaisePredictedEvents(m_Runner.Context);
                }
            }
        }

        void RaisePredictedEvents(PmoveContext context)
        {
            for (int i = 0; i < context.events.Count; i++)
            {
                PmoveEvent e = context.events[i];
                m_Networked.RaisePredictedEvent(e.entityEvent, e.parameter);
            }
        }
        #endregion

        #region Extracted - ClientSettingsApplier
        /// <summary>
        /// Needs m_Settings from StartUserInfo and m_Actions from StartInput, which OnSpawned runs
        /// earlier. Binding overrides go to all three input assets, and each setting group is
        /// applied once right away rather than waiting for a change event.
        /// </summary>
        void StartClientSettings()
        {
            m_Settings.ApplyBindingOverrides(m_Actions.asset);
            m_Settings.ApplyBindingOverrides(m_CameraSwitcher.InputAsset);
            m_Settings.ApplyBindingOverrides(m_AimCameraController.InputAsset);
            m_Settings.OnMouseChanged += ApplyMouseSettings;
            m_Settings.OnVideoChanged += ApplyViewSettings;
            m_Settings.OnGameChanged += ApplyGameSettings;
            ApplyMouseSettings();
            ApplyViewSettings();
            ApplyGameSettings();
            m_SettingsApplier = ServiceLocator.Get<SettingsManagement.ClientSettingsApplier>();
            m_ViewCamera = m_CameraSwitcher.OutputCamera;
            // The view camera is remembered so StopClientSettings can unbind the same camera.
            m_SettingsApplier?.BindViewCamera(m_ViewCamera);
        }

        void StopClientSettings()
        {
            m_Settings.OnMouseChanged -= ApplyMouseSettings;
            m_Settings.OnVideoChanged -= ApplyViewSettings;
            m_Settings.OnGameChanged -= ApplyGameSettings;
            m_SettingsApplier?.UnbindViewCamera(m_ViewCamera);
            m_SettingsApplier = null;
            m_ViewCamera = null;
        }

        void ApplyMouseSettings()
        {
            // ApplyZoom also calls SetMouseLook on every owner frame, using the same settings
            // times the zoom factor.
            m_AimCameraController.SetMouseLook(m_Settings.MouseSensitivity, m_Settings.InvertPitch);
        }

        void ApplyViewSettings()
        {
            m_CameraSwitcher.SetFieldOfView(m_Settings.FieldOfView);
        }

        /// <summary>
        /// Copies the always-run flag read by BuildCommand. The third-person distances are
        /// converted with Jk2Units.ToMeters before reaching the camera.
        /// </summary>
        void ApplyGameSettings()
        {
            GameSettings game = m_Settings.Game;
            m_IsAlwaysRun = game.alwaysRun;
            m_CameraSwitcher.SetThirdPersonOffset(
                Jk2Units.ToMeters(game.thirdPersonRange),
                Jk2Units.ToMeters(game.thirdPersonVertOffset));
        }
        #endregion

        #region Extracted - ClientUserInfoSubmitter
        /// <summary>
        /// Fetches the shared ClientSettings that StartClientSettings and ApplyZoom also read, and
        /// sends the current user info once.
        /// </summary>
        void StartUserInfo()
        {
            m_Settings = ServiceLocator.Get<ClientSettings>();
            m_Settings.OnForcePowersChanged += OnUserInfoSettingChanged;
            m_Settings.OnSaberColorChanged += OnUserInfoSettingChanged;
            m_Settings.OnSaberHiltChanged += OnUserInfoSettingChanged;
            SubmitUserInfo();
        }

        void StopUserInfo()
        {
            m_Settings.OnForcePowersChanged -= OnUserInfoSettingChanged;
            m_Settings.OnSaberColorChanged -= OnUserInfoSettingChanged;
            m_Settings.OnSaberHiltChanged -= OnUserInfoSettingChanged;
        }

        /// <summary>
        /// Two overloads exist so the same handler matches both event signatures. The argument is
        /// ignored and all three values are resent.
        /// </summary>
        void OnUserInfoSettingChanged(string forcePowers) { SubmitUserInfo(); }
        void OnUserInfoSettingChanged(int saberColorOrHilt) { SubmitUserInfo(); }

        void SubmitUserInfo()
        {
            m_Networked.SubmitUserInfo(m_Settings.ForcePowers, m_Settings.SaberColor, m_Settings.SaberHilt);
        }
        #endregion

        #region Extracted - PlayerViewRig
        /// <summary>
        /// Builds the view rig under this transform: a yaw pivot with a child pitch pivot driven by
        /// the aim controller, plus a view target that both cameras follow. It then syncs model
        /// visibility and cursor state with the current camera mode.
        /// </summary>
        void StartCamera()
        {
            m_LookYaw = CreateChild("LookInput", transform);
            m_LookPitch = CreateChild("LookInputPitch", m_LookYaw);
            m_ViewTarget = CreateChild("ViewTarget", transform);
            SetCamerasActive(true);
            m_AimCameraController.SetTargets(m_LookYaw, m_LookPitch);
            m_CameraSwitcher.SetAimCamFollowTarget(m_ViewTarget);
            m_CameraSwitcher.SetFirstPersonFollowTarget(m_ViewTarget);
            m_CameraSwitcher.OnCameraModeChanged += OnCameraModeChanged;
            OnCameraModeChanged(m_CameraSwitcher.IsFirstPerson);
            ApplyCursorAndLook();
        }

        void StopCamera()
        {
            m_CameraSwitcher.OnCameraModeChanged -= OnCameraModeChanged;
            SetCamerasActive(false);
            // Releases the cursor unconditionally, even if a menu had already freed it.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Moves the root to the predicted origin and puts the view target at origin plus
        /// viewheight (converted to meters), turned by the predicted view angles. The model is then
        /// animated and angled from the same predicted state.
        /// </summary>
        void ApplyOwnerView(int frameMs)
        {
            Vector3 viewAngles = m_Predicted.viewangles;
            transform.position = m_Predicted.origin;
            m_ViewTarget.SetPositionAndRotation(
                m_Predicted.origin + Vector3.up * Jk2Units.ToMeters(m_Predicted.viewheight),
                Quaternion.Euler(viewAngles.x, viewAngles.y, 0f));
            AdvanceModel(m_Predicted.legsAnim, m_Predicted.torsoAnim, m_Predicted.fd.forcePowersActive,
                         m_Predicted.saberLockFrame, frameMs);
            ApplyPlayerAngles(viewAngles.x, viewAngles.y, m_Predicted.velocity, m_Predicted.movementDir,
                              (m_Predicted.eFlags & k_DeadFlag) != 0,
                              m_Predicted.groundEntityNum != k_EntityNumNone,
                              m_Predicted.legsAnim, m_Predicted.torsoAnim, m_Predicted.weapon, m_Predicted.saberMove,
                              frameMs);
            ApplyZoom(frameMs);
        }

        /// <summary>
        /// The predicted zoom narrows the camera's lens, and the mouse turns slower by as much.
        /// </summary>
        void ApplyZoom(int frameMs)
        {
            // Every zoom calculation is made against this reference field of view, and the lens
            // compares against it too.
            const float cgFov = ZoomFieldOfView.k_ReferenceFov;
            float fov = m_Zoom.CalcFov(cgFov, m_Predicted.zoomMode, m_Predicted.zoomLocked, m_ZoomFovOnRelease,
                                       m_Predicted.zoomTime, m_Predicted.commandTime, frameMs);
            // The zoom out goes back from where the zoom was.
            if (m_Predicted.zoomMode != 0) m_ZoomFovOnRelease = fov;
            // Only an exact match with the reference clears the lens; any other value narrows it.
            if (fov == cgFov) m_ZoomLens.ClearZoom();
            else m_ZoomLens.SetZoom(fov, cgFov);
            float sensitivity = m_Zoom.ZoomSensitivity(cgFov, m_Predicted.zoomMode);
            m_AimCameraController.SetMouseLook(m_Settings.MouseSensitivity * sensitivity, m_Settings.InvertPitch);

            // The log key is 0 when unzoomed, otherwise mode * 2 plus 1 when locked. For example,
            // mode 1 gives 2, and mode 1 locked gives 3. A line is logged only when the key
            // changes.
            int zoom = m_Predicted.zoomMode == 0 ? 0 : m_Predicted.zoomMode * 2 + (m_Predicted.zoomLocked ? 1 : 0);
            if (zoom != m_LoggedZoom)
                Debug.Log($"[ClientPlayerCharacter] Zoom mode {m_Predicted.zoomMode}{(zoom % 2 == 1 ? " locked" : "")}: field of view {fov:F1} of {cgFov}, camera {m_CameraSwitcher.OutputCamera.fieldOfView:F1}, mouse x{sensitivity:F2}");
            m_LoggedZoom = zoom;
        }

        void OnCameraModeChanged(bool isFirstPerson)
        {
            RefreshModelVisibility();
        }

        void OnTeamChanged(uint team)
        {
            RefreshModelVisibility();
        }

        /// <summary>
        /// The model is hidden for spectators, and for the owner in first person. Camera-mode and
        /// team changes both route here.
        /// </summary>
        void RefreshModelVisibility()
        {
            bool hideInFirstPerson = m_IsOwner && m_CameraSwitcher != null && m_CameraSwitcher.IsFirstPerson;
            m_Networked.ModelView.SetVisible(!m_CharacterState.IsSpectator && !hideInFirstPerson);
        }

        /// <summary>
        /// An open menu turns off both camera controllers and frees the cursor; a closed menu locks
        /// and hides it.
        /// </summary>
        void ApplyCursorAndLook()
        {
            m_AimCameraController.enabled = !m_IsMenuOpen;
            m_CameraSwitcher.enabled = !m_IsMenuOpen;
            Cursor.lockState = m_IsMenuOpen ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = m_IsMenuOpen;
        }

        /// <summary>
        /// The switcher's GameObject carries the cameras, so this toggles them as a group. The null
        /// check lets Awake call it on remote or unconfigured instances.
        /// </summary>
        void SetCamerasActive(bool isActive)
        {
            if (m_CameraSwitcher != null) m_CameraSwitcher.gameObject.SetActive(isActive);
        }

        /// <summary>
        /// Passing false to SetParent keeps the new child at the parent's origin with no local
        /// offset.
        /// </summary>
        static Transform CreateChild(string childName, Transform parent)
        {
            Transform child = new GameObject(childName).transform;
            child.SetParent(parent, false);
            return child;
        }
        #endregion

        #region Extracted - RemoteStateInterpolator
        /// <summary>
        /// One interpolation step lasts one network tick. For example, a tick rate of 20 gives 0.05
        /// s. The character starts snapped to the current remote state.
        /// </summary>
        void StartRemote()
        {
            m_RemoteInterval = 1f / NetworkManager.Singleton.NetworkTickSystem.TickRate;
            RemotePlayerState state = m_Networked.RemoteState;
            SnapRemote(state);
            m_Networked.OnRemoteStateUpdated += OnRemoteStateUpdated;
        }

        void StopRemote()
        {
            m_Networked.OnRemoteStateUpdated -= OnRemoteStateUpdated;
        }

        void OnRemoteStateUpdated(RemotePlayerState state)
        {
            // A target more than 2 units away from the previous target is treated as a teleport
            // and snapped instead of blended.
            if ((state.origin - m_RemoteToPosition).sqrMagnitude > k_TeleportDistance * k_TeleportDistance)
            {
                SnapRemote(state);
                return;
            }
            // Blending restarts from where the character currently is, not from the old target, so
            // a late update does not make it jump back.
            m_RemoteFromPosition = transform.position;
            m_RemoteToPosition = state.origin;
            m_RemoteFromYaw = m_RemoteYaw;
            m_RemoteToYaw = state.yaw;
            m_RemoteElapsed = 0f;
        }

        /// <summary>
        /// Setting elapsed to one full interval makes the next UpdateRemote compute t = 1, holding
        /// the character on the snapped state.
        /// </summary>
        void SnapRemote(RemotePlayerState state)
        {
            m_RemoteFromPosition = state.origin;
            m_RemoteToPosition = state.origin;
            m_RemoteFromYaw = state.yaw;
            m_RemoteToYaw = state.yaw;
            m_RemoteYaw = state.yaw;
            m_RemoteElapsed = m_RemoteInterval;
            transform.position = state.origin;
            ResetPlayerAngles();
        }

        /// <summary>
        /// t is clamped at 1, so the character waits at the target if the next update is late. For
        /// example, with an interval of 0.05 and elapsed 0.025, it sits halfway between the two
        /// positions.
        /// </summary>
        void UpdateRemote(int frameMs)
        {
            m_RemoteElapsed += Time.deltaTime;
            float t = Mathf.Clamp01(m_RemoteElapsed / m_RemoteInterval);
            transform.position = Vector3.Lerp(m_RemoteFromPosition, m_RemoteToPosition, t);
            m_RemoteYaw = Mathf.LerpAngle(m_RemoteFromYaw, m_RemoteToYaw, t);
            RemotePlayerState state = m_Networked.RemoteState;
            AdvanceModel(state.legsAnim, state.torsoAnim, state.forcePowersActive, state.saberLockFrame, frameMs);
            // Pitch comes straight from the latest state, while yaw uses the interpolated value.
            ApplyPlayerAngles(state.pitch, m_RemoteYaw, state.velocity, state.movementDir,
                              (state.eFlags & k_DeadFlag) != 0, !state.IsAirborne,
                              state.legsAnim, state.torsoAnim, state.weapon, state.saberMove, frameMs);
        }

        void AdvanceModel(int legsAnim, int torsoAnim, int forcePowersActive, int saberLockFrame, int frameMs)
        {
            // Leg and torso playback speeds depend on the active force powers.
            m_Networked.ModelView.Advance(legsAnim, torsoAnim, frameMs,
                                          AnimationSpeed.ClientLegs(forcePowersActive),
                                          AnimationSpeed.ClientTorso(forcePowersActive),
                                          saberLockFrame);
        }
        #endregion

        #region Extracted - PlayerWeaponController
        void StartWeaponEvents()
        {
            m_Networked.OnEntityEvent += OnOwnerEntityEvent;
        }

        void StopWeaponEvents()
        {
            m_Networked.OnEntityEvent -= OnOwnerEntityEvent;
        }

        /// <summary>
        /// Reacts only to out-of-ammo events, and only once the weapon table is loaded.
        /// </summary>
        void OnOwnerEntityEvent(EntityEvent entityEvent, int parameter)
        {
            if (entityEvent == EntityEvent.EV_NOAMMO && m_HoldableTable != null)
            {
                NoAmmo(parameter);
            }
        }

        /// <summary>
        /// A parameter from 1 to 15 clears that bit from the weapons stat in both states, and the
        /// current authoritative weapon counts as emptied. A parameter of 16 or more names the
        /// emptied weapon as parameter minus 16; for example, 18 means weapon 2. Zero leaves
        /// k_NoWeapon. A replacement selection is then chosen and the entity's weapon sound channel
        /// is stopped.
        /// </summary>
        void NoAmmo(int eventParm)
        {
            int emptiedWeapon = k_NoWeapon;
            if (eventParm != 0 && eventParm < k_AmmoMax)
            {
                int invenMask = ~(1 << eventParm);
                // Clearing the bit in both copies keeps the next Predict (which copies from
                // m_Authoritative) consistent with the current frame.
                m_Authoritative.stats[k_StatWeapons] &= invenMask;
                m_Predicted.stats[k_StatWeapons] &= invenMask;
                emptiedWeapon = m_Authoritative.weapon;
            }
            else if (eventParm != 0)
            {
                emptiedWeapon = eventParm - k_AmmoMax;
            }
            m_WeaponSelect = WeaponSelection.OutOfAmmoChange(m_Predicted, m_HoldableTable, m_WeaponSelect,
                                                             emptiedWeapon, 1);
            SoundPlayer player = ServiceLocator.Get<SoundPlayer>();
            player.StopEntityChannel(m_Networked.EntityNumber, SoundChannel.Weapon);
        }
        #endregion

        /// <summary>
        /// Button constants are single bits OR'ed into PlayerCommand.buttons. The stat constants
        /// index into PlayerState.stats, and k_PersistantSpawnCount indexes into
        /// PlayerState.persistant.
        /// </summary>
        const int k_AnimToggleBit = 2048;
        const int k_FollowFlag = 4096;
        const int k_StatHoldableItem = 1;
        const int k_StatHoldableItems = 2;
        const int k_StatWeapons = 4;
        const int k_PersistantSpawnCount = 4;
        const int k_MaxClients = 32;
        const int k_EntityNumNone = 1023;
        const int k_DeadFlag = 1;
        const int k_AmmoMax = 16;
        const int k_NoWeapon = 0;
        const int k_NoWeaponChange = -1;
        const int k_ButtonAttack = 1;
        const int k_ButtonUseHoldable = 4;
        const int k_ButtonTaunt = 8;
        const int k_WalkingFlag = 16;
        const int k_ButtonUse = 32;
        const int k_ButtonForceGrip = 64;
        const int k_ButtonAltAttack = 128;
        const int k_ButtonUseForce = 512;
        const int k_ButtonForceLightning = 1024;
        const int k_ButtonForceDrain = 2048;

        /// <summary>
        /// Public so listeners of OnFollowTargetChanged can recognise the value that means no one
        /// is followed.
        /// </summary>
        public const int k_NoFollowClient = -1;
        const string k_FollowPrevCommand = "followprev";
        SpectatorFollowView m_FollowView;
        int m_FollowClientNum = k_NoFollowClient;
        const string k_UseHoldableActionName = "UseHoldable";
        const string k_InventoryNextActionName = "InventoryNext";
        const string k_InventoryPreviousActionName = "InventoryPrevious";
        const string k_UseHoldableBinding = "<Keyboard>/enter";
        const string k_InventoryNextBinding = "<Keyboard>/rightBracket";
        const string k_InventoryPreviousBinding = "<Keyboard>/leftBracket";
        /// <summary>
        /// The value sent in the command when nothing is selected.
        /// </summary>
        const byte k_NoInventorySelect = byte.MaxValue;
        InputAction m_UseHoldable;
        InputAction m_InventoryNext;
        InputAction m_InventoryPrevious;
        WeaponDataTable m_HoldableTable;
        ChatView m_ChatView;
        ConsoleView m_ConsoleView;
        int m_InventorySelect;
        bool m_IsUseHoldableBlocked;
        const int k_RunMove = 127;
        const int k_WalkMove = 64;
        /// <summary>
        /// Cap on queued one-shot commands; presses beyond it are dropped.
        /// </summary>
        const int k_MaxPendingGenericCommands = 4;
        /// <summary>
        /// Created in StartInput and disposed in StopInput; it is null outside a spawn.
        /// </summary>
        AvatarActions m_Actions;
        (InputAction action, int flag)[] m_HeldButtons;
        (InputAction action, GenericCommand command)[] m_GenericCommands;
        readonly Queue<GenericCommand> m_PendingGenericCommands = new Queue<GenericCommand>(k_MaxPendingGenericCommands);
        int m_WeaponSelect;
        int m_ForceSelect;
        InputAction[] m_WeaponKeys;
        /// <summary>
        /// Size of the command ring and the most commands Predict ever replays.
        /// </summary>
        const int k_CommandBackup = 64;
        /// <summary>
        /// Minimum gap between sent commands, in milliseconds.
        /// </summary>
        const int k_MinCommandIntervalMs = 8;
        /// <summary>
        /// How far the clock may step back before the send timer is rewound.
        /// </summary>
        const int k_ClockResyncThresholdMs = 1000;
        readonly PlayerCommand[] m_Commands = new PlayerCommand[k_CommandBackup];
        readonly PlayerState m_Authoritative = new PlayerState();
        readonly PlayerState m_Predicted = new PlayerState();
        UnityPmoveWorld m_PmoveWorld;
        PmoveRunner m_Runner;
        /// <summary>
        /// Total commands built this session. The ring index and the replay window are both derived
        /// from it.
        /// </summary>
        uint m_CommandCount;
        int m_LastCommandTime;
        /// <summary>
        /// Server time of the newest command whose predicted events were already raised.
        /// </summary>
        int m_EventsRaisedThroughTime;
        int m_SpawnCount;
        bool m_HasSnapshot;
        ClientSettingsApplier m_SettingsApplier;
        UnityEngine.Camera m_ViewCamera;
        /// <summary>
        /// Starts true until ApplyGameSettings copies the user's value.
        /// </summary>
        bool m_IsAlwaysRun = true;
        ClientSettings m_Settings;
        /// <summary>
        /// Distance in position units beyond which a remote update snaps rather than blends.
        /// </summary>
        const float k_TeleportDistance = 2f;
        Transform m_LookYaw;
        Transform m_LookPitch;
        Transform m_ViewTarget;
        Vector3 m_RemoteFromPosition;
        Vector3 m_RemoteToPosition;
        float m_RemoteFromYaw;
        float m_RemoteToYaw;
        float m_RemoteYaw;
        float m_RemoteElapsed;
        float m_RemoteInterval;
        const float k_MillisecondsPerSecond = 1000f;

        [SerializeField]
        [Tooltip("Wertet die Maus aus und schreibt die rohen Blickwinkel.")]
        AimCameraController m_AimCameraController;

        [SerializeField]
        [Tooltip("Schaltet zwischen First- und Third-Person-Kamera; sein GameObject traegt alle Kameras.")]
        CameraSwitcher m_CameraSwitcher;

        [SerializeField]
        [Tooltip("Verengt das Sichtfeld der Kamera beim Zoomen.")]
        ZoomLensExtension m_ZoomLens;

        readonly ZoomFieldOfView m_Zoom = new ZoomFieldOfView();
        /// <summary>
        /// The field of view at which a zoom-out starts; it is updated every frame while zoomed.
        /// </summary>
        float m_ZoomFovOnRelease = ZoomFieldOfView.k_ReferenceFov;
        int m_LoggedZoom;

        readonly PlayerAngles m_Angles = new PlayerAngles();
        NetworkedPlayerCharacter m_Networked;
        NetworkedCharacterState m_CharacterState;
        PlayerHudState m_HudState;
        bool m_IsOwner;
        bool m_IsMovementFrozen;
        bool m_IsMenuOpen;
        /// <summary>
        /// Fractional milliseconds carried between frames so that frameMs does not drift.
        /// </summary>
        float m_FrameMsRemainder;

        public NetworkedPlayerCharacter Networked => m_Networked;
        public NetworkedCharacterState CharacterState => m_CharacterState;

        public PlayerHudState HudState => m_HudState;
        public event Action<PlayerHudState> OnHudStateChanged;
        bool IsInputBlocked => m_IsMovementFrozen || m_IsMenuOpen;

        /// <summary>
        /// Caches sibling components and waits for the network spawn. Cameras stay off and Update
        /// does not run until OnSpawned.
        /// </summary>
        void Awake()
        {
            m_Networked = GetComponent<NetworkedPlayerCharacter>();
            m_CharacterState = GetComponent<NetworkedCharacterState>();
            m_Networked.OnNetworkSpawnHook += OnSpawned;
            m_Networked.OnNetworkDespawnHook += OnDespawned;
            SetCamerasActive(false);
            enabled = false;
        }

        void OnDestroy()
        {
            m_Networked.OnNetworkSpawnHook -= OnSpawned;
            m_Networked.OnNetworkDespawnHook -= OnDespawned;
        }

        /// <summary>
        /// Splits real frame time into whole milliseconds and carries the remainder. For example,
        /// 16.6 ms yields 16 with 0.6 carried, and next frame 0.6 + 16.6 = 17.2 yields 17.
        /// </summary>
        void Update()
        {
            m_FrameMsRemainder += Time.deltaTime * k_MillisecondsPerSecond;
            int frameMs = (int)m_FrameMsRemainder;
            m_FrameMsRemainder -= frameMs;
            if (m_IsOwner)
            {
                UpdateOwner(frameMs);
            }
            else
            {
                UpdateRemote(frameMs);
            }
        }

        public void SetMovementFrozen(bool isFrozen)
        {
            m_IsMovementFrozen = isFrozen;
        }

        /// <summary>
        /// Only the owner owns the cursor and camera controllers, so remote instances just record
        /// the flag.
        /// </summary>
        public void SetMenuOpen(bool isOpen)
        {
            m_IsMenuOpen = isOpen;
            if (m_IsOwner) ApplyCursorAndLook();
        }

        /// <summary>
        /// Server instances stay disabled. For the owner, the start order matters: StartInput loads
        /// the weapon table and actions, StartCamera creates m_ViewTarget for StartFollow, and
        /// StartUserInfo sets m_Settings for StartClientSettings.
        /// </summary>
        void OnSpawned()
        {
            if (m_Networked.IsServer)
            {
                return;
            }
            m_IsOwner = m_Networked.IsOwner;
            m_CharacterState.OnTeamChanged += OnTeamChanged;
            StartEvents();
            if (m_IsOwner)
            {
                // Reads the menu state first so StartCamera's cursor setup reflects it.
                m_IsMenuOpen = GameApplication.Instance.Model.MenuVisible;
                StartPrediction();
                StartInput();
                StartWeaponEvents();
                StartCamera();
                StartFollow();
                StartUserInfo();
                StartClientSettings();
                GameApplication.Instance.Model.PlayerCharacter = this;
            }
            else
            {
                StartRemote();
            }
            RefreshModelVisibility();
            enabled = true;
        }

        /// <summary>
        /// The enabled check makes this a no-op for server instances, which are never enabled, and
        /// for a repeated despawn. Owner parts stop with prediction last.
        /// </summary>
        void OnDespawned()
        {
            if (!enabled) return;
            enabled = false;
            m_CharacterState.OnTeamChanged -= OnTeamChanged;
            StopEvents();
            if (!m_IsOwner)
            {
                StopRemote();
                return;
            }
            StopClientSettings();
            StopUserInfo();
            StopWeaponEvents();
            StopInput();
            StopFollow();
            StopCamera();
            StopPrediction();
            GameApplication app = GameApplication.Instance;
            // Clears the global reference only if it still points at this instance.
            if (app != null && app.Model.PlayerCharacter == this)
            {
                app.Model.PlayerCharacter = null;
            }
        }

        /// <summary>
        /// Raises OnHudStateChanged only when the snapshot differs by Equals. The first publish is
        /// compared against the default struct.
        /// </summary>
        void PublishHudState(PlayerHudState hudState)
        {
            if (hudState.Equals(m_HudState)) return;
            m_HudState = hudState;
            OnHudStateChanged?.Invoke(hudState);
        }
    }
}
