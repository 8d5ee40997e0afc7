/*
 * Drives one player character's client-side look and sound each frame. Initialize resolves shared
 * services, builds the helper views, subscribes them to the networked character's events and
 * applies the current skin to the voice. After that, every LateUpdate turns elapsed time into
 * whole milliseconds, builds one PlayerViewFrame snapshot, applies mind-trick hiding to the
 * model's renderers and passes the same frame to each per-frame view in a fixed order. Shutdown
 * reverses the subscriptions with the same local-only condition, restores any hidden renderers and
 * disposes the views. Static helpers let other views find characters by entity number or by
 * distance.
 */
using System.Collections.Generic;
using System.IO;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.Game.Networked;
using Synotia.JediArena.Runtime.SoundManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// The per client presentation of one player character. It owns the character's sound channels,
    /// its voice, mind trick fading, the local force effects, shell overlays, the speed trail and the
    /// seeker drone, and updates all of them inside LateUpdate.
    ///
    /// Shutdown unhooks everything from the networked character and destroys this component.
    /// </summary>
    internal sealed class PlayerPresentation : MonoBehaviour
    {
        private const float k_MillisecondsPerSecond = 1000f;
        private const string k_SoundsConfigFile = "sounds.cfg";

        /// <summary>
        /// One list shared by every instance, reused on each call to avoid allocating; it is
        /// cleared after each use so it holds no renderer references between calls.
        /// </summary>
        private static readonly List<Renderer> s_RendererBuffer = new();

        private NetworkedPlayerCharacter m_Networked;
        private NetworkedCharacterState m_CharacterState;
        private PlayerModelCatalog m_ModelCatalog;
        private PlayerVoice m_Voice;
        private PlayerEventPresenter m_Events;
        private TrackedSoundChannels m_TrackedSounds;
        private PlayerLoopSound m_LoopSound;
        private FootstepPresenter m_Footsteps;
        private ForceEffectsView m_ForceEffects;
        private PlayerShellView m_Shells;
        private SpeedTrailView m_SpeedTrail;
        private SeekerDroneView m_SeekerDrone;
        private MindTrickFade m_MindTrickFade;
        /// <summary>
        /// The model whose renderers are currently forced off, or null when nothing is hidden;
        /// ApplyVisibility compares against it so it only touches renderers on a change.
        /// </summary>
        private GameObject m_HiddenModel;
        /// <summary>
        /// Fractional milliseconds carried over between frames so the integer frame lengths add up
        /// to real elapsed time.
        /// </summary>
        private float m_FrameMsRemainder;

        private bool m_IsLocal;
        private bool m_IsInitialized;

        public bool IsHidden { get; private set; }

        public bool IsFading
        {
            get { return m_MindTrickFade.IsFading; }
        }

        public PlayerShellView Shells
        {
            get { return m_Shells; }
        }

        private void LateUpdate()
        {
            if (!m_IsInitialized)
            {
                return;
            }

            // Example: deltaTime 0.0167 s adds 16.7, so frameMs is 16 and 0.7 carries over; the
            // next 16.7 makes 17.4, so frameMs is 17 and 0.4 remains.
            m_FrameMsRemainder += Time.deltaTime * k_MillisecondsPerSecond;
            int frameMs = (int)m_FrameMsRemainder;
            m_FrameMsRemainder -= frameMs;

            // One snapshot per frame so that every view below sees the same state, time and hidden
            // flag.
            PlayerViewFrame frame = BuildFrame(frameMs);

            ApplyVisibility(frame.model, frame.isHidden);

            m_Footsteps.Tick(frame);
            m_LoopSound.Tick(frame);
            m_ForceEffects.Tick(frame);
            m_Shells.Tick(frame);
            m_SpeedTrail.Tick(frame);
            m_SeekerDrone.Tick(frame);
        }

        /// <summary>
        /// Linear scan of the spawned characters that returns the transform position of the first
        /// one with a matching entity number; false with a zero vector when none matches.
        /// </summary>
        public static bool TryGetOrigin(int entityNumber, out Vector3 origin)
        {
            IReadOnlyList<NetworkedPlayerCharacter> spawned = NetworkedPlayerCharacter.Spawned;

            for (int i = 0; i < spawned.Count; i++)
            {
                if (spawned[i].EntityNumber == entityNumber)
                {
                    origin = spawned[i].transform.position;
                    return true;
                }
            }

            origin = default(Vector3);
            return false;
        }

        public static PlayerPresentation FindNearest(Vector3 origin, float maxDistance)
        {
            IReadOnlyList<NetworkedPlayerCharacter> spawned = NetworkedPlayerCharacter.Spawned;
            PlayerPresentation candidate = null;
            // Squared distances avoid a square root; the limit shrinks to each accepted candidate,
            // so the last match is the nearest, and with `<=` a later character at an equal
            // distance replaces an earlier one. Returns null when nothing is in range.
            float limitSqr = maxDistance * maxDistance;

            for (int i = 0; i < spawned.Count; i++)
            {
                float distanceSqr = (spawned[i].transform.position - origin).sqrMagnitude;

                // Not every spawned character has a presentation, so we still confirm the component is there.
                if (distanceSqr <= limitSqr && spawned[i].TryGetComponent(out PlayerPresentation presentation))
                {
                    candidate = presentation;
                    limitSqr = distanceSqr;
                }
            }

            return candidate;
        }

        // Wires the presentation to a networked character. Until this runs LateUpdate does nothing.
        public void Initialize(NetworkedPlayerCharacter networked, bool isLocal)
        {
            m_Networked = networked;
            m_CharacterState = networked.CharacterState;
            m_IsLocal = isLocal;

            m_ModelCatalog = ServiceLocator.Get<PlayerModelCatalog>();

            SoundPlayer soundPlayer = ServiceLocator.Get<SoundPlayer>();
            // ReadSoundsConfig is passed as a delegate, so the file is only read when the voice's
            // model changes.
            m_Voice = new PlayerVoice(soundPlayer.HasSound, ReadSoundsConfig);
            // The shell view must exist before the event presenter, which receives it and the
            // voice.
            m_Shells = new PlayerShellView(transform, soundPlayer);

            EffectFactory effects = ServiceLocator.Get<EffectFactory>();
            m_Events = new PlayerEventPresenter(networked, soundPlayer, m_Voice, m_Shells, effects, isLocal);
            m_TrackedSounds = new TrackedSoundChannels(soundPlayer, transform);
            m_LoopSound = new PlayerLoopSound(soundPlayer, transform);
            m_Footsteps = new FootstepPresenter(ServiceLocator.Get<CharacterTables>().Animations, soundPlayer);
            m_ForceEffects = new ForceEffectsView(effects);
            m_SpeedTrail = new SpeedTrailView();
            m_SeekerDrone = new SeekerDroneView();

            m_Networked.OnEntityEvent += m_Events.OnEntityEvent;
            m_Networked.OnSound += m_Events.OnSound;
            m_Networked.OnTrackedSound += m_TrackedSounds.Play;
            m_Networked.OnTrackedSoundMuted += m_TrackedSounds.Mute;
            // Health changes are only forwarded for the local player, so Shutdown must unsubscribe
            // under the same condition.
            m_CharacterState.OnSkinChanged += OnSkinChanged;
            if (m_IsLocal)
            {
                m_CharacterState.OnHealthChanged += m_Events.OnLocalHealthChanged;
            }

            // Applies the current skin right away, because OnSkinChanged only fires on later
            // changes.
            OnSkinChanged(m_CharacterState.CurrentSkinName);
            // Set last, so LateUpdate never runs against half-built views.
            m_IsInitialized = true;
        }

        public void Shutdown()
        {
            // Makes repeated calls, or a call before Initialize, do nothing.
            if (!m_IsInitialized)
            {
                return;
            }

            // Cleared first so LateUpdate stops driving the views while they are being torn down.
            m_IsInitialized = false;

            m_Networked.OnEntityEvent -= m_Events.OnEntityEvent;
            m_Networked.OnSound -= m_Events.OnSound;
            m_Networked.OnTrackedSound -= m_TrackedSounds.Play;
            m_Networked.OnTrackedSoundMuted -= m_TrackedSounds.Mute;
            m_CharacterState.OnSkinChanged -= OnSkinChanged;
            if (m_IsLocal)
            {
                m_CharacterState.OnHealthChanged -= m_Events.OnLocalHealthChanged;
            }

            // Do not leave a hidden model behind.
            ApplyVisibility(m_Networked.ModelView.Model, isHidden: false);

            m_TrackedSounds.Dispose();
            m_LoopSound.Dispose();
            m_ForceEffects.Dispose();
            m_Shells.Dispose();
            m_SpeedTrail.Dispose();
            m_SeekerDrone.Dispose();

            IsHidden = false;

            // Removes only this component; the character's GameObject stays.
            Destroy(this);
        }

        private void OnSkinChanged(string skinName)
        {
            // The skin name goes through the catalog to a model name; the voice ignores it when
            // the model is unchanged.
            m_Voice.SetModel(m_ModelCatalog.ResolveModelName(skinName));
        }

        private PlayerViewFrame BuildFrame(int frameMs)
        {
            RemotePlayerState state = m_Networked.RemoteState;
            NetworkedGameState gameState = NetworkedGameState.Singleton;

            // The local player's own character is never hidden from itself by a mind trick.
            PlayerState localPlayer = LocalViewer.State;
            // Someone else's character is hidden only when there is a local player state and the
            // mind trick check against that viewer's entity number and active powers passes.
            bool isMindTricked = !m_IsLocal
                && localPlayer != null
                && MindTrickFade.IsMindTricked(state.mindTrickTargets, LocalViewer.EntityNumber, localPlayer.fd.forcePowersActive);
            // The fade advances by the whole-millisecond frame length and reports whether the
            // model should currently be hidden.
            IsHidden = m_MindTrickFade.Advance(isMindTricked, frameMs);

            return new PlayerViewFrame
            {
                state = state,
                model = m_Networked.ModelView.Model,
                origin = transform.position,
                entityNumber = m_Networked.EntityNumber,
                isLocal = m_IsLocal,
                isSeenFromOutside = !m_IsLocal || !LocalViewer.IsFirstPerson,
                isHidden = IsHidden,
                isFading = m_MindTrickFade.IsFading,
                nowMs = (int)(Time.timeAsDouble * 1000d),
                frameMs = frameMs,
                team = m_Networked.Team,
                gametype = gameState != null ? gameState.ActiveJk2Gametype : Jk2Gametype.GT_FFA,
            };
        }

        private void ApplyVisibility(GameObject model, bool isHidden)
        {
            // Null means nothing should be hidden, so showing again restores the previously hidden
            // model.
            GameObject target = isHidden ? model : null;

            // No change since the last frame, so no renderers are touched.
            if (target == m_HiddenModel)
            {
                return;
            }

            // Restores the old model before hiding the new one, so a model swapped while hidden
            // does not stay invisible.
            SetRenderingOff(m_HiddenModel, false);
            SetRenderingOff(target, true);

            m_HiddenModel = target;
        }

        // Only the body and gear. The shell overlay renderers are left alone.
        private static void SetRenderingOff(GameObject model, bool isOff)
        {
            if (model == null)
            {
                return;
            }

            // Includes inactive children, so renderers that are enabled later are also covered.
            model.GetComponentsInChildren(true, s_RendererBuffer);
            for (int i = 0; i < s_RendererBuffer.Count; i++)
            {
                if (!ShellLayer.IsShellRenderer(s_RendererBuffer[i]))
                {
                    s_RendererBuffer[i].forceRenderingOff = isOff;
                }
            }
            s_RendererBuffer.Clear();
        }

        // The voice configuration is read from the model's folder under the data path.
        private static string ReadSoundsConfig(string modelName)
        {
            // Null or missing config makes the voice fall back to its default folders.
            if (string.IsNullOrEmpty(modelName))
            {
                return null;
            }

            string path = Path.Combine(Application.dataPath, "Art", "models", "players", modelName, k_SoundsConfigFile);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }
}
