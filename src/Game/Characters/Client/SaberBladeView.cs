/*
 * Drives the client view of one player's lightsaber and held weapon from the networked
 * RemotePlayerState. The component starts disabled. OnSpawned enables it on non-server instances
 * after creating the blade mesh, light, loop audio source, trail, hilt, thrown-saber and
 * weapon-hand helpers, and OnDespawned disposes them and disables it again, so LateUpdate runs
 * only while those helpers exist. Each LateUpdate plays switch sounds and refreshes color, hilt,
 * held weapon and hum. It then grows the blade, clips it against the world with sparks, marks and
 * wall sounds, ticks the trail, and draws the blade and light. Lengths are kept in Quake units and
 * converted to meters through Jk2Units.
 */
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.Game.Networked;
using Synotia.JediArena.Runtime.SoundManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// Client-side lightsaber presentation for a networked player model.
    /// </summary>
    [RequireComponent(typeof(NetworkedPlayerCharacter))]
    public sealed class SaberBladeView : MonoBehaviour
    {
        /// <summary>
        /// Blade lengths are in Quake units: the blade starts at 1, grows toward 40, and is not
        /// drawn below 0.5.
        /// </summary>
        const float k_MaxLengthUnits = 40;
        const float k_StartLengthUnits = 1;
        const float k_MinDrawnLengthUnits = 0.5f;
        /// <summary>
        /// 50 units per second, so a blade growing from 1 reaches 40 after 780 ms of frames.
        /// </summary>
        const float k_ExtendUnitsPerMs = 50f / 1000f;

        /// <summary>
        /// The raycast reaches one unit past the tip, so surfaces just beyond the blade already
        /// count as contact.
        /// </summary>
        const float k_ContactExtraUnits = 1;
        /// <summary>
        /// The trail's end point is pushed three units past the clipped tip.
        /// </summary>
        const float k_TrailTipExtraUnits = 3;

        /// <summary>
        /// Light range is length times 2 plus up to 8 units of random flicker; a 40-unit blade
        /// gives 80 to 88 units.
        /// </summary>
        const float k_LightRadiusPerLength = 2;
        const float k_LightRadiusFlickerUnits = 8;
        const float k_LightIntensity = 1.5f;

        /// <summary>
        /// While the blade touches geometry, sparks appear at most every 50 ms and wall sounds play
        /// at most every 100 ms.
        /// </summary>
        const float k_SparkInterval = 50f / 1000f;
        const float k_WallSoundInterval = 100f / 1000f;
        const int k_WallSoundCount = 3;

        const float k_HandGlowRadiusUnits = 8;
        const float k_HiltGlowRadiusUnits = 5.5f;
        /// <summary>
        /// The returning-throw glow places one sprite per unit offset from -4 to 9, 14 in all,
        /// along the saber direction.
        /// </summary>
        const int k_HiltGlowFirstStep = -4;
        const int k_HiltGlowLastStep = 9;

        /// <summary>
        /// Glow alpha is (sin(t*3)*0.08+0.1)*255, which swings between about 5 and 45 after
        /// truncation.
        /// </summary>
        const float k_GlowWaveFrequency = 3;
        const float k_GlowWaveAmplitude = 0.08f;
        const float k_GlowWaveOffset = 0.1f;

        const string k_HumSound = "sound/weapons/saber/saberhum1";
        const string k_SpinSound = "sound/weapons/saber/saberspin";
        const string k_OffSound = "sound/weapons/saber/saberoffquick";
        const string k_OnSound = "sound/weapons/saber/saberon";
        const string k_WallSoundPrefix = "sound/weapons/saber/saberhitwall";
        const string k_SparkEffect = "saber/spark";

        /// <summary>
        /// Wall hit sound names are the prefix plus 1 to 3. k_WallSoundCount must equal this
        /// length, because Random.Range excludes its upper bound.
        /// </summary>
        static readonly string[] s_WallSounds =
        {
            k_WallSoundPrefix + 1,
            k_WallSoundPrefix + 2,
            k_WallSoundPrefix + 3,
        };

        NetworkedPlayerCharacter m_Networked;
        PlayerPresentation m_Presentation;
        SoundPlayer m_SoundPlayer;
        EffectFactory m_EffectFactory;
        SaberMoveTable m_SaberMoves;
        SaberBladeMesh m_Blade;
        Light m_Light;
        AudioSource m_Loop;
        AudioClip m_HumClip;
        AudioClip m_SpinClip;
        SaberTrailView m_Trail;
        SaberHiltView m_Hilt;
        ThrownSaberView m_Thrown;
        WeaponHandView m_WeaponHand;
        SaberColor m_Color;
        Color32 m_TrailColor;
        /// <summary>
        /// Current grown length in units. It is reset to 0 whenever the saber is not out, so the
        /// next ignition grows from the start.
        /// </summary>
        float m_LengthUnits;
        float m_NextSparkTime;
        float m_WallSoundTime;
        /// <summary>
        /// Last weapon seen, used to detect switches. It is set to WP_NONE on spawn, so the first
        /// real weapon counts as a switch.
        /// </summary>
        byte m_Weapon;
        bool m_HasColor;
        /// <summary>
        /// Remembers last frame's hit so a scorch mark can join it to this frame's hit.
        /// </summary>
        bool m_HasContactPoint;
        Vector3 m_ContactPoint;

        void Awake()
        {
            m_Networked = GetComponent<NetworkedPlayerCharacter>();
            m_Networked.OnNetworkSpawnHook += OnSpawned;
            m_Networked.OnNetworkDespawnHook += OnDespawned;
            // Stays disabled until OnSpawned has built the helpers that LateUpdate uses.
            enabled = false;
        }

        void LateUpdate()
        {
            RemotePlayerState state = m_Networked.RemoteState;
            bool isWeaponSelected = state.weapon == (byte)Jk2Weapon.WP_SABER;
            bool hasSaber = isWeaponSelected && !state.IsSaberHolstered;
            bool isHidden = IsHiddenByMindTrick();
            // isFlying also requires m_Thrown.Update to return true; the short-circuit skips that
            // call unless the saber is out and in flight.
            bool isFlying = hasSaber
                && state.IsSaberInFlight
                && m_Thrown.Update(m_Networked.EntityNumber, transform.position);

            // These run before the hasSaber check, so sounds, hilt, held weapon and hum still
            // update when the saber is holstered or another weapon is selected.
            PlayWeaponSwitchSound(state);
            UpdateColor();
            UpdateHilt(state, isWeaponSelected, isFlying, isHidden);
            UpdateWeaponInHand(state, isHidden);
            UpdateLoopSound(state, hasSaber, isFlying);

            if (!hasSaber)
            {
                m_LengthUnits = 0;
                HideBlade();
                return;
            }

            // When the blade has no pose the grown length is kept, unlike the holstered case
            // above.
            if (!TryGetBlade(state, isFlying, isHidden, out Vector3 basePoint, out Vector3 direction))
            {
                HideBlade();
                return;
            }

            ExtendBlade();
            float lengthUnits = ClipToWorld(
                basePoint,
                direction,
                m_LengthUnits,
                out Vector3 end);
            // The trail shows for moves with a trail length, under the speed powerup, or for a
            // thrown saber; otherwise Tick still runs with hasTrail false.
            bool hasTrail = m_SaberMoves[state.saberMove].trailLength > 0
                || state.HasPowerup(Powerup.PW_SPEED)
                || isFlying;
            m_Trail.Tick(
                true,
                hasTrail,
                basePoint,
                end + direction * Jk2Units.ToMeters(k_TrailTipExtraUnits),
                m_TrailColor);
            DrawBlade(basePoint, direction, lengthUnits);
            if (isFlying)
                AddThrowGlow(m_Thrown.IsReturning);
        }

        void OnDestroy()
        {
            m_Networked.OnNetworkSpawnHook -= OnSpawned;
            m_Networked.OnNetworkDespawnHook -= OnDespawned;
        }

        void OnSpawned()
        {
            // Servers build no presentation and stay disabled, so LateUpdate never runs there.
            if (m_Networked.IsServer)
                return;
            m_EffectFactory = ServiceLocator.Get<EffectFactory>();
            m_SoundPlayer = ServiceLocator.Get<SoundPlayer>();
            m_SaberMoves = ServiceLocator.Get<CharacterTables>().SaberMoves;
            m_Blade = new SaberBladeMesh(name);
            m_Light = CreateLight();
            m_Loop = m_SoundPlayer.CreateLoopSource(null, name + ".SaberLoop");
            m_HumClip = m_SoundPlayer.FindClip(k_HumSound);
            m_SpinClip = m_SoundPlayer.FindClip(k_SpinSound);
            m_Trail = new SaberTrailView();
            m_Hilt = new SaberHiltView(name + ".SaberHilt");
            m_Thrown = new ThrownSaberView();
            m_WeaponHand = new WeaponHandView(transform);
            // Clearing these makes UpdateColor set materials on the first frame and treats the
            // first weapon as a change.
            m_HasColor = false;
            m_Weapon = (byte)Jk2Weapon.WP_NONE;
            enabled = true;
        }

        void OnDespawned()
        {
            // enabled doubles as the spawned marker, so a despawn without a client spawn disposes
            // nothing.
            if (!enabled)
                return;
            enabled = false;
            m_Blade.Dispose();
            DestroyBladeObject(m_Light);
            DestroyBladeObject(m_Loop);
            m_Trail.Dispose();
            m_Hilt.Dispose();
            m_WeaponHand.Dispose();
        }

        static void DestroyBladeObject(Component part)
        {
            if (part != null)
                Destroy(part.gameObject);
        }

        void UpdateWeaponInHand(RemotePlayerState state, bool isHidden)
        {
            // The owner's own held weapon is hidden in first-person view.
            bool hideForFirstPerson = m_Networked.IsOwner && LocalViewer.IsFirstPerson;
            bool visible = !state.IsDead
                && !isHidden
                && !hideForFirstPerson
                && !m_Networked.CharacterState.IsSpectator;
            // Pitch and yaw become a facing vector; roll is not used.
            Vector3 forward = Quaternion.Euler(state.pitch, state.yaw, 0) * Vector3.forward;
            m_WeaponHand.Tick(state.weapon, m_Networked.ModelView.BladeBone, forward, visible);
        }

        /// <summary>
        /// Returns false until OnSpawned has created the weapon-hand helper.
        /// </summary>
        internal bool TryGetWeaponMuzzle(out Vector3 origin, out Vector3 direction)
        {
            if (m_WeaponHand == null)
            {
                origin = default;
                direction = default;
                return false;
            }
            return m_WeaponHand.TryGetMuzzle(out origin, out direction);
        }

        bool IsHiddenByMindTrick()
        {
            // PlayerPresentation is fetched once and cached; while none is found, the player is
            // never treated as hidden.
            if (m_Presentation == null && !TryGetComponent(out m_Presentation))
                return false;
            return m_Presentation.IsHidden;
        }

        bool TryGetBlade(RemotePlayerState state, bool isFlying, bool isHidden, out Vector3 basePoint, out Vector3 direction)
        {
            // A flying saber uses the thrown pose. A saber in flight that cannot be shown, a dead
            // player, or a hidden player gives no blade.
            if (isFlying)
            {
                basePoint = m_Thrown.BladeBase;
                direction = m_Thrown.Direction;
                return true;
            }
            if (state.IsSaberInFlight || state.IsDead || isHidden)
            {
                basePoint = default;
                direction = default;
                return false;
            }
            return m_Networked.ModelView.TryGetBlade(out basePoint, out direction);
        }

        void ExtendBlade()
        {
            // The first frame after ignition jumps to 1 unit, and growth then follows frame time:
            // at 60 fps, about 16.7 ms adds about 0.83 units.
            if (m_LengthUnits < k_StartLengthUnits)
            {
                m_LengthUnits = k_StartLengthUnits;
            }
            else if (m_LengthUnits < k_MaxLengthUnits)
            {
                float elapsedMilliseconds = Time.deltaTime * 1000;
                m_LengthUnits = Mathf.Min(
                    m_LengthUnits + elapsedMilliseconds * k_ExtendUnitsPerMs,
                    k_MaxLengthUnits);
            }
        }

        float ClipToWorld(Vector3 basePoint, Vector3 direction, float lengthUnits, out Vector3 end)
        {
            // On a miss, the returned length leaves out the extra unit, but end includes it.
            float requestMeters = Jk2Units.ToMeters(lengthUnits + k_ContactExtraUnits);
            if (!PresentationWorld.Raycast(basePoint, direction, requestMeters, out RaycastHit hit))
            {
                m_HasContactPoint = false;
                end = basePoint + direction * requestMeters;
                return lengthUnits;
            }

            float now = Time.time;
            if (now >= m_NextSparkTime)
            {
                m_NextSparkTime = now + k_SparkInterval;
                m_EffectFactory.SpawnImpactEffect(hit.point, hit.normal, k_SparkEffect);
            }
            // Marks and wall sounds need a hit on the previous frame as well, so a one-frame touch
            // only makes sparks.
            if (m_HasContactPoint)
            {
                m_EffectFactory.SpawnSaberMarks(m_ContactPoint, hit.point, hit.normal);
                if (now - m_WallSoundTime >= k_WallSoundInterval)
                {
                    m_WallSoundTime = now;
                    m_SoundPlayer.PlayAtPosition(
                        s_WallSounds[UnityEngine.Random.Range(0, k_WallSoundCount)],
                        hit.point,
                        SoundCategory.Impact);
                }
            }
            // On a hit, the drawn length becomes the hit distance converted back to units, so the
            // blade stops at the surface.
            m_HasContactPoint = true;
            m_ContactPoint = hit.point;
            end = hit.point;
            return Jk2Units.ToQuakeUnits(hit.distance);
        }

        void DrawBlade(Vector3 basePoint, Vector3 direction, float lengthUnits)
        {
            if (lengthUnits < k_MinDrawnLengthUnits)
            {
                HideBlade();
                return;
            }

            // While the blade is shorter than full length this is 1 + 2/length, giving 2 at 2
            // units and 1.1 at 20 units, then 1 at full length; clipped blades also count as
            // shorter.
            float lengthBase = lengthUnits < k_MaxLengthUnits
                ? 1 + k_LightRadiusPerLength / lengthUnits
                : 1;
            float lengthMeters = Jk2Units.ToMeters(lengthUnits);
            // Without a camera the mesh is hidden, but the light is still placed and sized.
            if (LocalViewer.TryGetCamera(out Camera camera))
                m_Blade.DrawSaber(basePoint, direction, lengthUnits, lengthBase, camera.transform);
            else
                m_Blade.Hide();
            // The light sits at the blade's midpoint.
            m_Light.transform.position = basePoint + direction * (lengthMeters * 0.5f);
            m_Light.range = Jk2Units.ToMeters(
                lengthUnits * k_LightRadiusPerLength
                + UnityEngine.Random.value * k_LightRadiusFlickerUnits);
            // The light is enabled only when dynamic lights are turned on.
            m_Light.enabled = DynamicLights.IsEnabled;
        }

        void HideBlade()
        {
            m_Blade.Hide();
            m_Light.enabled = false;
            // Clearing contact makes the next touch start a new mark instead of joining an old
            // point.
            m_HasContactPoint = false;
            m_Trail.Tick(false, false, default, default, m_TrailColor);
        }

        void PlayWeaponSwitchSound(RemotePlayerState state)
        {
            // No sound plays while dead, and m_Weapon is left unchanged, so the switch is handled
            // after respawn.
            if (state.weapon == m_Weapon || state.IsDead)
                return;
            // Switching away from an unholstered saber plays the off sound and switching to the
            // saber plays the on sound; other switches are silent.
            if (m_Weapon == (byte)Jk2Weapon.WP_SABER && !state.IsSaberHolstered)
            {
                m_SoundPlayer.PlayOnEntity(
                    k_OffSound,
                    transform.position,
                    m_Networked.EntityNumber,
                    SoundChannel.Auto,
                    SoundCategory.General);
            }
            else if (state.weapon == (byte)Jk2Weapon.WP_SABER)
            {
                m_SoundPlayer.PlayOnEntity(
                    k_OnSound,
                    transform.position,
                    m_Networked.EntityNumber,
                    SoundChannel.Auto,
                    SoundCategory.General);
            }
            m_Weapon = state.weapon;
        }

        void UpdateColor()
        {
            NetworkedGameState shared = NetworkedGameState.Singleton;
            // Without a shared game state, the color is resolved as free-for-all.
            Jk2Gametype gametype = shared != null ? shared.ActiveJk2Gametype : Jk2Gametype.GT_FFA;
            SaberColor color = SaberColors.Resolve(
                m_Networked.CharacterState.SaberColor,
                gametype,
                m_Networked.Team);
            // Materials, light color and trail color are rebuilt only when the resolved color
            // changes.
            if (m_HasColor && color == m_Color)
                return;
            m_HasColor = true;
            m_Color = color;
            m_Blade.SetMaterials(
                m_EffectFactory.GetMaterial(SaberColors.GetGlowTexture(color), false),
                m_EffectFactory.GetMaterial(SaberColors.GetCoreTexture(color), false));
            m_Light.color = SaberColors.GetLightColor(color);
            m_TrailColor = SaberColors.GetTrailColor(color);
        }

        void UpdateHilt(RemotePlayerState state, bool hasSaber, bool isFlying, bool isHidden)
        {
            m_Hilt.SetHilt(m_Networked.CharacterState.SaberHilt);
            if (isFlying)
            {
                m_Hilt.ShowInWorld(m_Thrown.Position, m_Thrown.Direction);
            }
            else if (!hasSaber || state.IsSaberInFlight || isHidden)
            {
                m_Hilt.Hide();
            }
            else
            {
                m_Hilt.ShowInHand(m_Networked.ModelView.BladeBone);
            }
        }

        void UpdateLoopSound(RemotePlayerState state, bool isBladeOn, bool isFlying)
        {
            AudioClip desired = null;
            // An ignited saber hums at the player, in 2D for the owner and 3D for others. A flying
            // saber spins at its own position until it returns, then hums there.
            if (isBladeOn && !state.IsDead && !state.IsSaberInFlight)
            {
                desired = m_HumClip;
                m_Loop.transform.position = transform.position;
                m_Loop.spatialBlend = m_Networked.IsOwner ? 0 : 1;
            }
            else if (isFlying)
            {
                desired = m_Thrown.IsReturning ? m_HumClip : m_SpinClip;
                m_Loop.transform.position = m_Thrown.Position;
                m_Loop.spatialBlend = 1;
            }
            if (desired == null)
            {
                if (m_Loop.isPlaying)
                    m_Loop.Stop();
            }
            else if (m_Loop.clip != desired || !m_Loop.isPlaying)
            {
                m_Loop.clip = desired;
                m_Loop.Play();
            }
        }

        void AddThrowGlow(bool isReturning)
        {
            byte alpha = (byte)(
                (Mathf.Sin(Time.time * k_GlowWaveFrequency) * k_GlowWaveAmplitude + k_GlowWaveOffset)
                * byte.MaxValue);
            Color32 color = new Color32(alpha, alpha, alpha, byte.MaxValue);
            PresentationSprites sprites = PresentationSprites.Instance;

            Transform handBone = m_Networked.ModelView.BladeBone;
            // The hand glow is drawn only while the blade bone is active.
            if (handBone != null && handBone.gameObject.activeInHierarchy)
            {
                float handRadius = Jk2Units.ToMeters(k_HandGlowRadiusUnits);
                sprites.Add(SpriteKind.YellowGlow, handBone.position, Vector3.zero,
                    handRadius, handRadius, color, 0, 0, false);
            }

            // The line of hilt glows is added only while the saber is returning.
            if (!isReturning)
                return;
            float hiltRadius = Jk2Units.ToMeters(k_HiltGlowRadiusUnits);
            for (int step = k_HiltGlowFirstStep; step <= k_HiltGlowLastStep; step++)
            {
                Vector3 position = m_Thrown.Position
                    - m_Thrown.Direction * Jk2Units.ToMeters(step);
                sprites.Add(SpriteKind.YellowGlow, position, Vector3.zero,
                    hiltRadius, hiltRadius, color, 0, 0, false);
            }
        }

        Light CreateLight()
        {
            GameObject obj = new GameObject(name + ".SaberLight");
            Light light = obj.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.intensity = k_LightIntensity;
            // The light starts off; DrawBlade turns it on.
            light.enabled = false;
            return light;
        }
    }
}
