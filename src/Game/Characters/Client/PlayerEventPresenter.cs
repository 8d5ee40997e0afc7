/*
 * Maps a player's networked entity events to sound paths and channels, and plays them on that
 * player's entity. PlayerEventSounds is a stateless lookup from events and parameters to paths.
 * PlayerEventPresenter receives each event through OnEntityEvent, or a raw path through OnSound,
 * and resolves the path through PlayerVoice before handing it to SoundPlayer. Pain voices come
 * from remote EV_PAIN events, or from local health drops reported through OnLocalHealthChanged.
 * Both paths share a 500 ms debounce with painful landings.
 */
using System;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.SoundManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// One playable cue: the caller picks a random entry from variants and plays it on channel.
    /// </summary>
    public readonly struct EventSound
    {
        public readonly string[] variants;
        public readonly SoundChannel channel;

        public EventSound(string[] variants, SoundChannel channel)
        {
            this.variants = variants;
            this.channel = channel;
        }
    }

    public static class PlayerEventSounds
    {
        public const string k_JumpVoice = "*jump1";
        public const string k_LandVoice = "*land1";
        public const string k_RollSound = "sound/player/roll1";
        public const string k_FallSound = "sound/player/fallsplat";
        public const string k_LandSound = "sound/player/land1";
        public const string k_CorpseHitSound = "sound/movers/objects/objectHit";
        public const string k_TeamHealSound = "sound/weapons/force/teamheal";
        public const string k_TeamRegenSound = "sound/weapons/force/teamforce";
        public const string k_DrainedSound = "sound/weapons/force/drained";
        public const string k_DuelFightSound = "sound/chars/mothma/misc/40MOM038";
        public const string k_CrackleSound = "sound/effects/energy_crackle";
        public const int k_TeamPowerHeal = 1;
        public const int k_PainDebounceMs = 500;
        const int k_CorpseHardFallDelta = 25;
        const int k_PainfulFallDelta = 44;
        const int k_FootstepVariants = 4;
        const int k_SaberSwingVariants = 8;

        static readonly string[] s_Footsteps = Numbered("sound/player/footsteps/boot", k_FootstepVariants);
        static readonly string[] s_MetalFootsteps = Numbered("sound/player/footsteps/clank", k_FootstepVariants);
        static readonly string[] s_SplashFootsteps = Numbered("sound/player/footsteps/splash", k_FootstepVariants);
        static readonly string[] s_SaberSwings = Numbered("sound/weapons/saber/saberhup", k_SaberSwingVariants);
        static readonly string[] s_Jump = { k_JumpVoice };
        static readonly string[] s_Taunt = { "*taunt" };
        static readonly string[] s_Gasp = { "*gasp" };
        static readonly string[] s_WaterIn = { "sound/player/watr_in" };
        static readonly string[] s_WaterOut = { "sound/player/watr_out" };
        static readonly string[] s_WaterUnder = { "sound/player/watr_un" };
        static readonly string[] s_ChangeWeapon = { "sound/weapons/change" };
        static readonly string[] s_SaberOn = { "sound/weapons/saber/saberon" };
        static readonly string[] s_Death1 = { "*death1" };
        static readonly string[] s_Death2 = { "*death2" };
        static readonly string[] s_Death3 = { "*death3" };
        static readonly string[] s_DeploySeeker = { "sound/chars/seeker/misc/hiss" };
        static readonly string[] s_Medkit = { "sound/items/use_bacta" };

        /// <summary>
        /// Indexed by the EV_PREDEFSOUND parameter; slot 0 is null and GetPredefinedSound never
        /// returns it.
        /// </summary>
        static readonly string[] s_PredefinedSounds =
        {
            null,
            "sound/weapons/force/protecthit",
            "sound/weapons/force/protect",
            "sound/weapons/force/absorbhit",
            "sound/weapons/force/absorb",
            "sound/weapons/force/jump",
            "sound/weapons/force/grip",
        };

        public static string[] Footsteps => s_Footsteps;

        public static string[] MetalFootsteps => s_MetalFootsteps;

        /// <summary>
        /// Events listed here are fully handled by a random variant of their sound. OnEntityEvent
        /// returns as soon as this yields true, so its own switch never sees them.
        /// </summary>
        public static bool TryGetSound(EntityEvent entityEvent, out EventSound sound)
        {
            switch (entityEvent)
            {
                case EntityEvent.EV_FOOTSTEP: sound = new EventSound(s_Footsteps, SoundChannel.Body); return true;
                case EntityEvent.EV_FOOTSTEP_METAL: sound = new EventSound(s_MetalFootsteps, SoundChannel.Body); return true;
                case EntityEvent.EV_FOOTSPLASH:
                case EntityEvent.EV_FOOTWADE:
                case EntityEvent.EV_SWIM: sound = new EventSound(s_SplashFootsteps, SoundChannel.Body); return true;
                case EntityEvent.EV_JUMP: sound = new EventSound(s_Jump, SoundChannel.Voice); return true;
                case EntityEvent.EV_TAUNT: sound = new EventSound(s_Taunt, SoundChannel.Voice); return true;
                case EntityEvent.EV_WATER_TOUCH: sound = new EventSound(s_WaterIn, SoundChannel.Auto); return true;
                case EntityEvent.EV_WATER_LEAVE: sound = new EventSound(s_WaterOut, SoundChannel.Auto); return true;
                case EntityEvent.EV_WATER_UNDER: sound = new EventSound(s_WaterUnder, SoundChannel.Auto); return true;
                case EntityEvent.EV_WATER_CLEAR: sound = new EventSound(s_Gasp, SoundChannel.Auto); return true;
                case EntityEvent.EV_CHANGE_WEAPON: sound = new EventSound(s_ChangeWeapon, SoundChannel.Auto); return true;
                case EntityEvent.EV_SABER_ATTACK: sound = new EventSound(s_SaberSwings, SoundChannel.Weapon); return true;
                case EntityEvent.EV_SABER_UNHOLSTER: sound = new EventSound(s_SaberOn, SoundChannel.Auto); return true;
                case EntityEvent.EV_DEATH1: sound = new EventSound(s_Death1, SoundChannel.Voice); return true;
                case EntityEvent.EV_DEATH2: sound = new EventSound(s_Death2, SoundChannel.Voice); return true;
                case EntityEvent.EV_DEATH3: sound = new EventSound(s_Death3, SoundChannel.Voice); return true;
                case EntityEvent.EV_USE_ITEM1: sound = new EventSound(s_DeploySeeker, SoundChannel.Auto); return true;
                case EntityEvent.EV_USE_ITEM3: sound = new EventSound(s_Medkit, SoundChannel.Auto); return true;
                default:
                    sound = default;
                    return false;
            }
        }

        /// <summary>
        /// Parameters of 0 or less, or past the end of the table, return null; for example, 3
        /// returns the absorb-hit path.
        /// </summary>
        public static string GetPredefinedSound(int parameter)
        {
            return parameter > 0 && parameter < s_PredefinedSounds.Length
                ? s_PredefinedSounds[parameter]
                : null;
        }

        /// <summary>
        /// Buckets health into quarter bands; 25 is the shared k_CorpseHardFallDelta constant. For
        /// example, health 60 fails &lt; 25 and &lt; 50 but passes &lt; 75, giving "*pain75".
        /// </summary>
        public static string GetPainVoice(int health)
        {
            return health < k_CorpseHardFallDelta ? "*pain25"
                : health < 50 ? "*pain50"
                : health < 75 ? "*pain75"
                : "*pain100";
        }

        /// <summary>
        /// A dead body plays the object hit for delta up to 25 and the splat above that, with no
        /// voice. A living player plays a plain land for delta up to 44. Above 44 they get the
        /// splat plus the land voice, so 50 gives fallsplat and "*land1".
        /// </summary>
        public static string GetFallSounds(int delta, bool isDead, out string voice)
        {
            voice = null;
            if (isDead)
            {
                return delta <= k_CorpseHardFallDelta ? k_CorpseHitSound : k_FallSound;
            }

            if (delta > k_PainfulFallDelta)
            {
                voice = k_LandVoice;
                return k_FallSound;
            }

            return k_LandSound;
        }

        /// <summary>
        /// Only parameter 1 maps to heal; any other value, including 0, maps to regenerate.
        /// </summary>
        public static string GetTeamPowerSound(int parameter)
        {
            return parameter == k_TeamPowerHeal ? k_TeamHealSound : k_TeamRegenSound;
        }

        /// <summary>
        /// Builds one-based names, so ("…/boot", 4) yields boot1 through boot4.
        /// </summary>
        static string[] Numbered(string prefix, int count)
        {
            var variants = new string[count];
            for (int i = 0; i < count; i++)
                variants[i] = prefix + (i + 1);

            return variants;
        }
    }

    // Turns a player's entity events into sounds and effects, played on the player's
    // entity through SoundPlayer.
    internal sealed class PlayerEventPresenter
    {
        /// <summary>
        /// Minimum health drop, in points, before a local health change counts as pain.
        /// </summary>
        const int k_LocalPainThreshold = 3;
        const int k_DuelEventSaberOn = 2;

        readonly NetworkedPlayerCharacter m_Networked;
        readonly SoundPlayer m_SoundPlayer;
        readonly PlayerVoice m_Voice;
        readonly PlayerShellView m_Shells;
        readonly EffectFactory m_EffectFactory;
        readonly bool m_IsLocal;
        SaberBladeView m_BladeView;
        /// <summary>
        /// Time in NowMs units of the last pain or painful-landing voice, used to debounce
        /// PainEvent.
        /// </summary>
        int m_PainTime;
        int m_LastHealth;

        public PlayerEventPresenter(
            NetworkedPlayerCharacter networked,
            SoundPlayer soundPlayer,
            PlayerVoice voice,
            PlayerShellView shells,
            EffectFactory effectFactory,
            bool isLocal)
        {
            m_Networked = networked;
            m_SoundPlayer = soundPlayer;
            m_Voice = voice;
            m_Shells = shells;
            m_EffectFactory = effectFactory;
            m_IsLocal = isLocal;
            // Seeded from the current health so the first OnLocalHealthChanged compares against
            // the starting value instead of 0.
            m_LastHealth = networked.CharacterState.Health;
        }

        /// <summary>
        /// Milliseconds since startup, truncated to int.
        /// </summary>
        static int NowMs => (int)(Time.timeAsDouble * 1000);

        public void OnEntityEvent(EntityEvent entityEvent, int parameter)
        {
            if (PlayerEventSounds.TryGetSound(entityEvent, out var sound))
            {
                // Random.Range with int bounds excludes the upper bound, so every variant index is
                // reachable and none is out of range.
                Play(sound.variants[UnityEngine.Random.Range(0, sound.variants.Length)], sound.channel);
                return;
            }

            switch (entityEvent)
            {
                case EntityEvent.EV_FALL:
                    // While the local player is falling to death, the landing sound is skipped.
                    if (!IsFallingToDeath())
                        DoFall(parameter);
                    break;

                case EntityEvent.EV_ROLL: Roll(parameter); break;
                case EntityEvent.EV_FIRE_WEAPON: FireWeapon(false); break;
                case EntityEvent.EV_ALT_FIRE: FireWeapon(true); break;

                case EntityEvent.EV_PREDEFSOUND:
                    Play(PlayerEventSounds.GetPredefinedSound(parameter), SoundChannel.Auto);
                    break;

                case EntityEvent.EV_TEAM_POWER:
                {
                    Play(PlayerEventSounds.GetTeamPowerSound(parameter), SoundChannel.Auto);
                    // The shell effect takes the same heal/regenerate split as GetTeamPowerSound,
                    // so sound and visual stay matched.
                    m_Shells.StartTeamPower(parameter == PlayerEventSounds.k_TeamPowerHeal
                        ? TeamPowerEffect.Heal
                        : TeamPowerEffect.Regenerate, NowMs);
                    break;
                }

                case EntityEvent.EV_FORCE_DRAINED:
                    Play(PlayerEventSounds.k_DrainedSound, SoundChannel.Auto);
                    m_Shells.StartTeamPower(TeamPowerEffect.Drained, NowMs);
                    break;

                case EntityEvent.EV_PAIN:
                    // local pain is driven by OnLocalHealthChanged instead
                    if (!m_IsLocal)
                        PainEvent(parameter);
                    break;

                case EntityEvent.EV_MUTE_SOUND:
                    // The parameter is taken directly as a SoundChannel value, stopping whatever
                    // plays on that channel of this entity.
                    m_SoundPlayer.StopEntityChannel(m_Networked.EntityNumber, (SoundChannel)parameter);
                    break;

                // local player's announcer cue when the duel fight begins
                case EntityEvent.EV_PRIVATE_DUEL:
                    if (m_IsLocal && parameter == k_DuelEventSaberOn)
                        m_SoundPlayer.PlayLocal(PlayerEventSounds.k_DuelFightSound, SoundChannel.Announcer);
                    break;

                case EntityEvent.EV_JUMP_PAD:
                case EntityEvent.EV_JUMP:
                    break;
            }
        }

        public void OnSound(string soundPath)
        {
            if (string.IsNullOrEmpty(soundPath))
                return;

            // '*' names a voice sound; any other path plays on the auto channel
            bool isVoice = soundPath[0] == '*';
            Play(soundPath, isVoice ? SoundChannel.Voice : SoundChannel.Auto);
        }

        public void OnLocalHealthChanged(int health)
        {
            // For example, going from 100 to 90 is a drop of more than 3, so it triggers pain;
            // going from 100 to 98 does not. A drop to 0 or below plays nothing, but the new value
            // is still stored.
            if (health < m_LastHealth - k_LocalPainThreshold && health > 0)
                PainEvent(health);

            m_LastHealth = health;
        }

        void PainEvent(int health)
        {
            int now = NowMs;
            // Calls within 500 ms of the last pain or hard landing are dropped without moving
            // m_PainTime.
            if (now - m_PainTime < PlayerEventSounds.k_PainDebounceMs)
                return;

            Play(PlayerEventSounds.GetPainVoice(health), SoundChannel.Voice);
            m_PainTime = now;
        }

        void DoFall(int delta)
        {
            string fall = PlayerEventSounds.GetFallSounds(delta, m_Networked.RemoteState.IsDead, out string voice);
            Play(fall, SoundChannel.Auto);

            if (voice != null)
            {
                Play(voice, SoundChannel.Voice);
                // Stamping the pain time here keeps an immediate pain voice from overlapping the
                // landing voice.
                m_PainTime = NowMs;
            }
        }

        void FireWeapon(bool altFire)
        {
            // The local player reads its weapon from the predicted LocalViewer state when
            // available; others use the networked state.
            var state = m_IsLocal ? LocalViewer.State : null;
            int weapon = state != null ? state.weapon : m_Networked.RemoteState.weapon;
            // Weapon 0 and anything at or past WP_NUM_WEAPONS have no table entry and play
            // nothing.
            if (weapon <= 0 || weapon >= (int)Jk2Weapon.WP_NUM_WEAPONS)
                return;

            WeaponClientInfo info = WeaponClientTable.Get(weapon);
            string flashSound = altFire ? info.altFlashSound : info.flashSound;
            if (!string.IsNullOrEmpty(flashSound))
            {
                // Flash sounds go straight to SoundPlayer without PlayerVoice resolution, unlike
                // Play.
                m_SoundPlayer.PlayOnEntity(
                    flashSound, m_Networked.transform.position, m_Networked.EntityNumber,
                    SoundChannel.Weapon, SoundCategory.General);
            }

            if (string.IsNullOrEmpty(info.muzzleEffect) || m_EffectFactory == null)
                return;

            // The blade view is looked up once and cached. If the component is missing, the lookup
            // repeats on each later shot.
            if (m_BladeView == null && !m_Networked.TryGetComponent(out m_BladeView))
                return;

            if (m_BladeView.TryGetWeaponMuzzle(out Vector3 origin, out Vector3 direction))
                m_EffectFactory.PlayEffect(info.muzzleEffect, origin, direction);
        }

        // a non-zero parameter means the roll landed too hard and also plays as a fall
        void Roll(int parameter)
        {
            if (IsFallingToDeath())
                return;

            // The fall sound and its optional voice play before the roll voice and roll sound.
            if (parameter != 0)
                DoFall(parameter);

            Play(PlayerEventSounds.k_JumpVoice, SoundChannel.Voice);
            Play(PlayerEventSounds.k_RollSound, SoundChannel.Body);
        }

        bool IsFallingToDeath()
        {
            // Only the local player can be falling to death here; remote players always return
            // false.
            return m_IsLocal && LocalViewer.State != null && LocalViewer.State.fallingToDeath != 0;
        }

        void Play(string soundPath, SoundChannel channel)
        {
            // Every path, voice ('*') or plain, goes through PlayerVoice.Resolve. An empty result
            // means nothing plays.
            string path = m_Voice.Resolve(soundPath);
            if (!string.IsNullOrEmpty(path))
            {
                m_SoundPlayer.PlayOnEntity(
                    path, m_Networked.transform.position, m_Networked.EntityNumber, channel, SoundCategory.General);
            }
        }
    }
}
