/*
 * Turns combat events raised by the networked combat world into positional sounds and impact
 * effects, using the SoundPlayer and EffectFactory resolved from the service locator. The
 * constructor subscribes to three world events, and Dispose removes the same three handlers. Until
 * Dispose is called, every raised event keeps reaching this instance.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.Game.Networked;
using Synotia.JediArena.Runtime.SoundManagement;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    public sealed class CombatWorldPresenter : System.IDisposable
    {
        const string k_SaberHitSound = "sound/weapons/saber/saberhit";
        const string k_SaberBlockSoundPrefix = "sound/weapons/saber/saberblock";
        const int k_SaberBlockSoundCount = 9;
        const string k_BloodSparksEffect = "saber/blood_sparks";
        const string k_SparkEffect = "saber/spark";
        const string k_SaberBlockEffect = "saber/saber_block";
        const string k_DeflectEffect = "blaster/deflect";
        readonly NetworkedCombatWorld m_World;
        readonly SoundPlayer m_SoundPlayer;
        readonly EffectFactory m_EffectFactory;

        public CombatWorldPresenter(NetworkedCombatWorld world)
        {
            m_World = world;
            m_SoundPlayer = ServiceLocator.Get<SoundPlayer>();
            m_EffectFactory = ServiceLocator.Get<EffectFactory>();

            m_World.OnTempEntityEvent += OnTempEntityEvent;
            m_World.OnWorldSound += OnWorldSound;
            m_World.OnEffect += OnEffect;
        }

        public void Dispose()
        {
            m_World.OnTempEntityEvent -= OnTempEntityEvent;
            m_World.OnWorldSound -= OnWorldSound;
            m_World.OnEffect -= OnEffect;
        }

        void OnTempEntityEvent(EntityEvent entityEvent, Vector3 origin, Vector3 direction, int parameter)
        {
            // A zero direction gives no usable normal, so forward is used in its place.
            var normal = direction == Vector3.zero ? Vector3.forward : direction;

            // Only saber hits and saber blocks are handled. Any other event is ignored.
            switch (entityEvent)
            {
                case EntityEvent.EV_SABER_HIT:
                    m_SoundPlayer.PlayAtPosition(k_SaberHitSound, origin);
                    // A nonzero parameter selects the blood-spark effect, and zero selects the
                    // plain spark.
                    m_EffectFactory.SpawnImpactEffect(origin, normal, parameter != 0 ? k_BloodSparksEffect : k_SparkEffect);
                    break;
                case EntityEvent.EV_SABER_BLOCK:
                    // A nonzero parameter plays a random block sound plus the block effect. Zero
                    // plays only the deflect effect, with no sound.
                    if (parameter != 0)
                    {
                        // Random.Range with integer bounds excludes the upper bound, so the index
                        // runs 1 to 9, giving saberblock1 through saberblock9.
                        var soundIndex = Random.Range(1, k_SaberBlockSoundCount + 1);
                        m_SoundPlayer.PlayAtPosition(k_SaberBlockSoundPrefix + soundIndex, origin);
                        m_EffectFactory.SpawnImpactEffect(origin, normal, k_SaberBlockEffect);
                    }
                    else
                    {
                        m_EffectFactory.SpawnImpactEffect(origin, normal, k_DeflectEffect);
                    }
                    break;
            }
        }

        void OnWorldSound(Vector3 origin, string soundPath)
        {
            // The path is played exactly as sent.
            m_SoundPlayer.PlayAtPosition(soundPath, origin);
        }

        void OnEffect(string effectName, Vector3 origin, Vector3 direction)
        {
            // Uses the same zero-direction fallback as temp-entity events.
            var normal = direction == Vector3.zero ? Vector3.forward : direction;
            m_EffectFactory.SpawnImpactEffect(origin, normal, effectName);
        }
    }
}
