/*
 * Plays one-shot sounds through a lazily built pool of 32 AudioSources kept under one persistent
 * root object. Clips are looked up from the SoundManager by their path without extension. Every
 * public play method funnels into Play, which refreshes the voice records from the sources, asks
 * SelectVoice for a slot and records who now owns it. Each voice record carries an entity,
 * channel, category and a rising sequence number, which drive reuse of an entity's channel,
 * per-category caps and stealing of the oldest voice. ClearCache destroys the pool, so the next
 * Play rebuilds it.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;

namespace Synotia.JediArena.Runtime.SoundManagement
{
    /// <summary>
    /// Laedt Einzelsounds ueber den SoundManager und spielt sie aus einer festen Pool-Groesse.
    /// </summary>
    public sealed class SoundPlayer
    {
        public const int k_NoEntity = -1;

        private const string k_RootName = "SoundPlayer";
        private const int k_PoolSize = 32;
        private const float k_MinDistance = 3f;
        private const float k_MaxDistance = 40f;
        private const float k_SpatialBlend3D = 1f;
        private const float k_SpatialBlend2D = 0f;

        private readonly SoundManager m_SoundManager;
        private readonly AudioSource[] m_Sources = new AudioSource[k_PoolSize];
        private readonly SoundVoice[] m_Voices = new SoundVoice[k_PoolSize];
        private readonly HashSet<string> m_ReportedMissing = new HashSet<string>();
        /// <summary>
        /// Indexed by the category's integer value. A limit of 0 means no cap; any other value is
        /// the number of playing voices of that category at which the oldest one gets replaced.
        /// </summary>
        private static readonly int[] s_CategoryLimits = { 0, 8, 10 };
        private GameObject m_Root;
        /// <summary>
        /// Increases with each Play and is stamped on the voice, so a lower value marks an older
        /// sound.
        /// </summary>
        private int m_Sequence;


        public SoundPlayer(SoundManager soundManager)
        {
            m_SoundManager = soundManager;
        }

        public void PlayAtPosition(string soundPath, Vector3 position)
        {
            Play(soundPath, position, k_NoEntity, SoundChannel.Auto, SoundCategory.General, k_SpatialBlend3D);
        }

        public void PlayAtPosition(string soundPath, Vector3 position, SoundCategory category)
        {
            Play(soundPath, position, k_NoEntity, SoundChannel.Auto, category, k_SpatialBlend3D);
        }

        public void PlayOnEntity(string soundPath, Vector3 position, int entityNumber, SoundChannel channel, SoundCategory category = SoundCategory.General)
        {
            Play(soundPath, position, entityNumber, channel, category, k_SpatialBlend3D);
        }

        public void PlayLocal(string soundPath, SoundChannel channel = SoundChannel.LocalSound)
        {
            Play(soundPath, Vector3.zero, k_NoEntity, channel, SoundCategory.General, k_SpatialBlend2D);
        }

        /// <summary>
        /// There is nothing to stop before the first Play builds the pool. A stopped voice keeps
        /// its owner, and Play later picks up the stopped state from the source.
        /// </summary>
        public void StopEntityChannel(int entityNumber, SoundChannel channel)
        {
            if (m_Root == null)
            {
                return;
            }

            for (int i = 0; i < k_PoolSize; i++)
            {
                if (m_Voices[i].entityNumber == entityNumber && m_Voices[i].channel == channel)
                {
                    m_Sources[i].Stop();
                }
            }
        }

        /// <summary>
        /// Builds a looping source outside the pool with the same mixer and distance settings; the
        /// object lives under the given parent, not under the pool root.
        /// </summary>
        public AudioSource CreateLoopSource(Transform parent, string sourceName)
        {
            GameObject go = new GameObject(sourceName);
            go.transform.SetParent(parent, false);
            AudioSource source = go.AddComponent<AudioSource>();
            Configure(source, m_SoundManager);
            source.loop = true;
            return source;
        }

        public bool HasSound(string soundPath)
        {
            return !string.IsNullOrEmpty(soundPath) && m_SoundManager.HasSound(WithoutExtension(soundPath));
        }

        public AudioClip FindClip(string soundPath)
        {
            if (string.IsNullOrEmpty(soundPath))
            {
                return null;
            }

            AudioClip clip = m_SoundManager.GetClip(WithoutExtension(soundPath));
            // The set makes each missing path warn only once until ClearCache. Its key is the path
            // as given, so "a.wav" and "a.ogg" warn separately.
            if (clip == null && m_ReportedMissing.Add(soundPath))
            {
                Debug.LogWarning("[SoundPlayer] Sound fehlt: " + soundPath);
            }

            return clip;
        }

        public void ClearCache()
        {
            if (m_Root != null)
            {
                // Destroying the root takes every pooled source with it. Clearing the reference
                // makes the next Play call CreatePool again.
                Object.Destroy(m_Root);
                m_Root = null;
            }

            m_ReportedMissing.Clear();
        }

        public static void Configure(AudioSource source, SoundManager soundManager)
        {
            source.playOnAwake = false;
            source.outputAudioMixerGroup = soundManager.SfxGroup;
            source.spatialBlend = k_SpatialBlend3D;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = k_MinDistance;
            source.maxDistance = k_MaxDistance;
        }

        /// <summary>
        /// Picks a slot in priority order. First comes a slot already owned by the same entity and
        /// channel, unless the channel is Auto or there is no entity. Next, if the category has
        /// reached its cap, comes its oldest playing voice. Otherwise it takes the first idle slot,
        /// or else the oldest playing voice of any category. For example, with a cap of 8 and eight
        /// such voices playing, a ninth sound replaces the one with the lowest sequence, even while
        /// idle slots remain.
        /// </summary>
        internal static int SelectVoice(SoundVoice[] voices, int entityNumber, SoundChannel channel, SoundCategory category)
        {
            int inactive = -1;
            int activeOldest = -1;
            int categoryOldest = -1;
            int categoryCount = 0;
            for (int i = 0; i < voices.Length; i++)
            {
                SoundVoice voice = voices[i];
                // Returns on the first owner match, whether or not that voice is still playing, so
                // a new sound on the same entity channel cuts off the previous one.
                if (channel != SoundChannel.Auto && entityNumber != k_NoEntity &&
                    voice.entityNumber == entityNumber && voice.channel == channel)
                {
                    return i;
                }

                if (!voice.isPlaying)
                {
                    inactive = inactive < 0 ? i : inactive;
                    continue;
                }

                if (activeOldest < 0 || voice.sequence < voices[activeOldest].sequence)
                {
                    activeOldest = i;
                }

                if (voice.category != category)
                {
                    continue;
                }

                categoryCount++;
                if (categoryOldest < 0 || voice.sequence < voices[categoryOldest].sequence)
                {
                    categoryOldest = i;
                }
            }

            int categoryLimit = s_CategoryLimits[(int)category];
            if (categoryLimit > 0 && categoryCount >= categoryLimit)
            {
                return categoryOldest;
            }

            return inactive >= 0 ? inactive : activeOldest;
        }

        private void Play(string soundPath, Vector3 position, int entityNumber, SoundChannel channel, SoundCategory category, float spatialBlend)
        {
            AudioClip clip = FindClip(soundPath);
            if (clip == null)
            {
                return;
            }

            if (m_Root == null)
            {
                CreatePool();
            }

            for (int i = 0; i < k_PoolSize; i++)
            {
                // Voices are stamped as playing when they start, but nothing updates them when a
                // clip ends. The live state is therefore copied in before a slot is chosen.
                m_Voices[i].isPlaying = m_Sources[i].isPlaying;
            }

            int index = SelectVoice(m_Voices, entityNumber, channel, category);
            // The new record replaces the previous owner entirely, so StopEntityChannel and later
            // Play calls find this sound by its entity and channel.
            m_Voices[index] = new SoundVoice
            {
                entityNumber = entityNumber,
                channel = channel,
                category = category,
                sequence = ++m_Sequence,
                isPlaying = true
            };
            AudioSource source = m_Sources[index];
            source.transform.position = position;
            // Set on each call because pooled sources are shared between 3D sounds and local 2D
            // sounds.
            source.spatialBlend = spatialBlend;
            source.clip = clip;
            source.Play();
        }

        private void CreatePool()
        {
            m_Root = new GameObject(k_RootName);
            Object.DontDestroyOnLoad(m_Root);
            for (int i = 0; i < k_PoolSize; i++)
            {
                GameObject go = new GameObject(string.Format("{0}.Source{1}", k_RootName, i));
                go.transform.SetParent(m_Root.transform, false);
                AudioSource source = go.AddComponent<AudioSource>();
                Configure(source, m_SoundManager);
                m_Sources[i] = source;
                // Marks each slot as owned by no entity, so the owner check in SelectVoice cannot
                // match a fresh slot.
                m_Voices[i] = new SoundVoice { entityNumber = k_NoEntity };
            }
        }

        private static string WithoutExtension(string soundPath)
        {
            // Strips the extension, so "weapons/saber.wav" becomes "weapons/saber"; a path without
            // an extension passes through unchanged.
            return Path.HasExtension(soundPath) ? Path.ChangeExtension(soundPath, null) : soundPath;
        }
    }
}
