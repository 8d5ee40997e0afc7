/*
 * Turns weapon events into client visuals and runs their short animations. OnWeaponEvent
 * dispatches on the entity event: impacts resolve to an effect name played through the
 * EffectFactory, disruptor shots start fading LineRenderer beams, and the DEMP2 play-effect event
 * spawns an expanding shell. Tick must be called every frame to advance those beams and shells.
 * When their time ends, beams go back to a pool of deactivated LineRenderers and shells are
 * destroyed. Beams and shells are parented under the constructor's root transform, and one
 * MaterialPropertyBlock is reused for all shell colour writes.
 */
using System.Collections.Generic;

using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.PrefabManagement;
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Presents WeaponEvent visuals: impact effects through the EffectFactory,
    /// fading disruptor beams and the expanding DEMP2 shell.
    /// </summary>
    internal sealed class WeaponEventPresenter
    {
        private const string k_RedLineTexture = "gfx/effects/redLine";
        private const string k_WhiteLineTexture = "gfx/misc/whiteline2";
        private const string k_Demp2ShellTexture = "gfx/effects/demp2shell";
        private const string k_Demp2ShellModel = "models/items/sphere";
        private const string k_Demp2AltEffect = "demp2/altdetonate";

        /// <summary>
        /// Lifetime of every shell in seconds; unlike beams, shells carry no per-instance duration.
        /// </summary>
        private const float k_Demp2ShellDuration = 0.8f;

        /// <summary>
        /// Tint for the extra full-charge sniper beam, drawn over the red sniper beam.
        /// </summary>
        private static readonly Color s_FullChargeColor = new Color(0.8f, 0.7f, 0f);

        /// <summary>
        /// Width every beam starts from; Tick lerps from here to the beam's own end width, so beams
        /// widen as they fade.
        /// </summary>
        private const float k_BeamStartWidth = 0.00254f;
        private const float k_MainBeamWidth = 0.1524f;
        private const float k_SniperBeamWidth = 0.254f;
        private const float k_FullChargeBeamWidth = 0.1778f;
        /// <summary>
        /// The full-charge beam also uses the main duration, so it is gone 0.025 s before the
        /// sniper beam it overlays.
        /// </summary>
        private const float k_MainBeamDuration = 0.15f;
        private const float k_SniperBeamDuration = 0.175f;

        /// <summary>
        /// Can be null; OnWeaponEvent then does nothing, which also keeps AddBeam and AddDemp2Shell
        /// from dereferencing it.
        /// </summary>
        private readonly EffectFactory m_EffectFactory;
        /// <summary>
        /// Can be null; AddDemp2Shell then skips the shell, but the DEMP2 effect still plays.
        /// </summary>
        private readonly PrefabManager m_PrefabManager;
        private readonly Transform m_Root;

        /// <summary>
        /// Active animations held as structs: Tick copies each entry out, updates it and must write
        /// it back by index, or the elapsed time would be lost.
        /// </summary>
        private readonly List<Beam> m_Beams = new List<Beam>();
        private readonly List<Shell> m_Shells = new List<Shell>();

        /// <summary>
        /// Finished beam lines are deactivated and stacked here instead of being destroyed; AddBeam
        /// pops one before creating a new GameObject, so the number of lines only grows to the peak
        /// of simultaneous beams.
        /// </summary>
        private readonly Stack<LineRenderer> m_BeamPool = new Stack<LineRenderer>();
        private readonly MaterialPropertyBlock m_PropertyBlock = new MaterialPropertyBlock();

        /// <summary>
        /// Cached shader property ID for the colour Tick writes to each shell.
        /// </summary>
        private static readonly int s_BaseColorId = Shader.PropertyToID("_BaseColor");

        public WeaponEventPresenter(EffectFactory effectFactory, PrefabManager prefabManager, Transform root)
        {
            m_EffectFactory = effectFactory;
            m_PrefabManager = prefabManager;
            m_Root = root;
        }

        /// <summary>
        /// Only the listed entity events produce visuals; any other value passes through the switch
        /// untouched. The AltFire flag and direction are read once and shared by the hit and miss
        /// handlers.
        /// </summary>
        public void OnWeaponEvent(WeaponEvent weaponEvent)
        {
            if (m_EffectFactory == null)
            {
                return;
            }

            bool altFire = weaponEvent.Has(WeaponEventFlags.AltFire);
            Vector3 dir = weaponEvent.direction;

            switch ((EntityEvent)weaponEvent.entityEvent)
            {
                case EntityEvent.EV_MISSILE_HIT:
                    MissileHitPlayer(weaponEvent.weapon, weaponEvent.origin, dir, altFire);
                    break;
                case EntityEvent.EV_MISSILE_MISS:
                case EntityEvent.EV_MISSILE_MISS_METAL:
                    // Both miss variants share one handler, and parameter is forwarded as the
                    // charge that only the Bryar alt-fire branch reads.
                    MissileHitWall(weaponEvent.weapon, weaponEvent.origin, dir, altFire, weaponEvent.parameter);
                    break;
                case EntityEvent.EV_DISRUPTOR_MAIN_SHOT:
                    // origin2 is the beam start and origin its end; both disruptor shot cases keep
                    // that order.
                    AddBeam(weaponEvent.origin2, weaponEvent.origin, k_RedLineTexture, Color.white, k_MainBeamWidth, k_MainBeamDuration);
                    break;
                case EntityEvent.EV_DISRUPTOR_SNIPER_SHOT:
                    AddBeam(weaponEvent.origin2, weaponEvent.origin, k_RedLineTexture, Color.white, k_SniperBeamWidth, k_SniperBeamDuration);
                    // A full-charge sniper shot adds a second, narrower white-line beam along the
                    // same segment: 0.1778 wide against 0.254.
                    if (weaponEvent.Has(WeaponEventFlags.FullCharge))
                    {
                        AddBeam(
                            weaponEvent.origin2,
                            weaponEvent.origin,
                            k_WhiteLineTexture,
                            s_FullChargeColor,
                            k_FullChargeBeamWidth,
                            k_MainBeamDuration);
                    }

                    break;
                case EntityEvent.EV_DISRUPTOR_SNIPER_MISS:
                    // The HitClient flag flips the miss effect: when set it plays the wall impact,
                    // when clear it plays alt_miss.
                    Play(weaponEvent.Has(WeaponEventFlags.HitClient) ? "disruptor/wall_impact" : "disruptor/alt_miss", weaponEvent.origin, dir);
                    break;
                case EntityEvent.EV_DISRUPTOR_HIT:
                    Play(weaponEvent.Has(WeaponEventFlags.HitClient) ? "disruptor/flesh_impact" : "disruptor/wall_impact", weaponEvent.origin, dir);
                    break;
                case EntityEvent.EV_PLAY_EFFECT:
                    // Only DEMP2 reacts to EV_PLAY_EFFECT; parameter becomes the shell's final
                    // radius, and the effect plays even if the shell could not be created.
                    if ((Jk2Weapon)weaponEvent.weapon == Jk2Weapon.WP_DEMP2)
                    {
                        AddDemp2Shell(weaponEvent.origin, weaponEvent.parameter);
                        Play(k_Demp2AltEffect, weaponEvent.origin, dir);
                    }

                    break;
            }
        }

        /// <summary>
        /// Advances all beams and shells by deltaTime. Both loops run backwards so RemoveAt(i) only
        /// shifts entries already visited.
        /// </summary>
        public void Tick(float deltaTime)
        {
            for (int i = m_Beams.Count - 1; i >= 0; i--)
            {
                Beam beam = m_Beams[i];
                beam.elapsed += deltaTime;

                // For example, a main beam (duration 0.15) at elapsed 0.075 gives t 0.5, width
                // 0.00254 + 0.5 * (0.1524 - 0.00254) = 0.07747 and alpha 0.5.
                float t = Mathf.Clamp01(beam.elapsed / beam.duration);
                if (t >= 1f)
                {
                    // Deactivated before pooling so a pooled line never renders; AddBeam
                    // reactivates it on reuse.
                    beam.line.gameObject.SetActive(false);
                    m_BeamPool.Push(beam.line);
                    m_Beams.RemoveAt(i);
                    continue;
                }

                float width = Mathf.Lerp(k_BeamStartWidth, beam.endWidth, t);
                beam.line.startWidth = width;
                beam.line.endWidth = width;
                Color color = beam.color;
                color.a = 1f - t;
                beam.line.startColor = color;
                beam.line.endColor = color;
                m_Beams[i] = beam;
            }

            for (int i = m_Shells.Count - 1; i >= 0; i--)
            {
                Shell shell = m_Shells[i];
                shell.elapsed += deltaTime;

                // Cubic ease on the elapsed fraction - slow start, fast end.
                float f = Mathf.Clamp01(shell.elapsed / k_Demp2ShellDuration);
                if (f >= 1f)
                {
                    Object.Destroy(shell.body);
                    m_Shells.RemoveAt(i);
                    continue;
                }

                // Cubing happens after the completion check, which uses the linear fraction;
                // elapsed 0.4 gives f 0.5, cubed to 0.125.
                f *= f * f;

                float radius = shell.radius * f;
                // Height is half the radius, so the shell is a flattened sphere; with size 100 and
                // f 0.125 the scale is (12.5, 6.25, 12.5).
                shell.body.transform.localScale = new Vector3(radius, radius * 0.5f, radius);

                float luminance = 1f - f;
                // Colour and alpha both fall as the shell grows, reaching 0.875 at f 0.125; the
                // shared block is overwritten before each renderer receives it.
                m_PropertyBlock.SetColor(s_BaseColorId, new Color(luminance, luminance, luminance, luminance));
                shell.renderer.SetPropertyBlock(m_PropertyBlock);
                m_Shells[i] = shell;
            }
        }

        /// <summary>
        /// Wall and miss effects by weapon. Weapons without a case, such as the stun baton, saber,
        /// trip mine and det pack, produce nothing.
        /// </summary>
        private void MissileHitWall(int weapon, Vector3 origin, Vector3 dir, bool altFire, int charge)
        {
            switch ((Jk2Weapon)weapon)
            {
                case Jk2Weapon.WP_BRYAR_PISTOL:
                    Play(altFire ? BryarAltImpact(charge) : "bryar/wall_impact", origin, dir);
                    break;
                case Jk2Weapon.WP_TURRET:
                    Play("bryar/wall_impact", origin, dir);
                    break;
                case Jk2Weapon.WP_BLASTER:
                case Jk2Weapon.WP_EMPLACED_GUN:
                    Play("blaster/wall_impact", origin, dir);
                    break;
                case Jk2Weapon.WP_DISRUPTOR:
                    Play("disruptor/alt_miss", origin, dir);
                    break;
                case Jk2Weapon.WP_BOWCASTER:
                    Play("bowcaster/explosion", origin, dir);
                    break;
                case Jk2Weapon.WP_REPEATER:
                    Play(altFire ? "repeater/concussion" : "repeater/wall_impact", origin, dir);
                    break;
                case Jk2Weapon.WP_DEMP2:
                    Play(altFire ? k_Demp2AltEffect : "demp2/wall_impact", origin, dir);
                    break;
                case Jk2Weapon.WP_FLECHETTE:
                    // Flechette alt fire leaves no wall effect, although its player hits play
                    // flesh_impact in either mode.
                    if (!altFire)
                    {
                        Play("flechette/wall_impact", origin, dir);
                    }

                    break;
                case Jk2Weapon.WP_ROCKET_LAUNCHER:
                    Play("rocket/explosion", origin, dir);
                    break;
                case Jk2Weapon.WP_THERMAL:
                    Play("thermal/explosion", origin, dir);
                    // Thermal adds a shockwave oriented straight up regardless of the hit
                    // direction.
                    Play("thermal/shockwave", origin, Vector3.up);
                    break;
            }
        }

        /// <summary>
        /// Player hit effects; no charge is passed, so Bryar alt fire uses the plain flesh impact
        /// here.
        /// </summary>
        private void MissileHitPlayer(int weapon, Vector3 origin, Vector3 dir, bool altFire)
        {
            switch ((Jk2Weapon)weapon)
            {
                case Jk2Weapon.WP_BRYAR_PISTOL:
                case Jk2Weapon.WP_TURRET:
                    Play("bryar/flesh_impact", origin, dir);
                    break;
                case Jk2Weapon.WP_BLASTER:
                case Jk2Weapon.WP_EMPLACED_GUN:
                    Play("blaster/flesh_impact", origin, dir);
                    break;
                case Jk2Weapon.WP_DISRUPTOR:
                    Play("disruptor/alt_hit", origin, dir);
                    break;
                case Jk2Weapon.WP_BOWCASTER:
                    Play("bowcaster/explosion", origin, dir);
                    break;
                case Jk2Weapon.WP_REPEATER:
                    Play(altFire ? "repeater/concussion" : "repeater/flesh_impact", origin, dir);
                    break;
                case Jk2Weapon.WP_DEMP2:
                    Play(altFire ? k_Demp2AltEffect : "demp2/flesh_impact", origin, dir);
                    break;
                case Jk2Weapon.WP_FLECHETTE:
                    Play("flechette/flesh_impact", origin, dir);
                    break;
                case Jk2Weapon.WP_ROCKET_LAUNCHER:
                    Play("rocket/explosion", origin, dir);
                    break;
                case Jk2Weapon.WP_THERMAL:
                    Play("thermal/explosion", origin, dir);
                    Play("thermal/shockwave", origin, Vector3.up);
                    break;
            }
        }

        // <, not <=: a charge of exactly 2 gets the medium mark, 4 gets the strongest.
        private const int k_BryarStrongImpactCharge = 4;
        private const int k_BryarMediumImpactCharge = 2;

        /// <summary>
        /// Maps the alt-fire charge to three impact marks: 1 and any negative value give
        /// wall_impact, 3 gives wall_impact2, 7 gives wall_impact3.
        /// </summary>
        private static string BryarAltImpact(int power)
        {
            if (power >= k_BryarStrongImpactCharge)
            {
                return "bryar/wall_impact3";
            }

            return power < k_BryarMediumImpactCharge ? "bryar/wall_impact" : "bryar/wall_impact2";
        }

        /// <summary>
        /// Single path to the effect factory; the null guard in OnWeaponEvent is what keeps this
        /// call from failing.
        /// </summary>
        private void Play(string effect, Vector3 origin, Vector3 direction)
        {
            m_EffectFactory.PlayEffect(effect, origin, direction);
        }

        private void AddBeam(Vector3 start, Vector3 end, string texture, Color color, float endWidth, float duration)
        {
            // A reused line keeps its old material, positions, width and colour, so each of them
            // is reset below.
            LineRenderer line = m_BeamPool.Count > 0 ? m_BeamPool.Pop() : CreateLine();
            line.sharedMaterial = m_EffectFactory.GetTrailMaterial(texture);
            line.SetPosition(0, start);
            line.SetPosition(1, end);
            // Starting at k_BeamStartWidth matches Tick's lerp at t 0, so the first frame does not
            // jump.
            line.startWidth = k_BeamStartWidth;
            line.endWidth = k_BeamStartWidth;
            line.startColor = color;
            line.endColor = color;
            line.gameObject.SetActive(true);

            // elapsed starts at zero by default.
            m_Beams.Add(new Beam { line = line, color = color, endWidth = endWidth, duration = duration });
        }

        private LineRenderer CreateLine()
        {
            GameObject go = new GameObject("DisruptorBeam");
            // Parented without keeping world position, but useWorldSpace below makes the two
            // positions world coordinates regardless of the root transform.
            go.transform.SetParent(m_Root, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            // Two points are needed before AddBeam writes index 1.
            line.positionCount = 2;
            line.useWorldSpace = true;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private void AddDemp2Shell(Vector3 origin, float size)
        {
            // A null prefab manager and a missing prefab both end here with no shell.
            GameObject prefab = m_PrefabManager?.LoadPrefab<GameObject>(k_Demp2ShellModel);
            if (prefab == null)
            {
                return;
            }

            GameObject body = Object.Instantiate(prefab, origin, Quaternion.identity, m_Root);
            Renderer renderer = body.GetComponentInChildren<Renderer>();

            // Without a renderer the shell could not be coloured, so the fresh instance is removed
            // again.
            if (renderer == null)
            {
                Object.Destroy(body);
                return;
            }

            // The material is shared; per-shell colour goes through the property block in Tick.
            renderer.sharedMaterial = m_EffectFactory.GetMaterial(k_Demp2ShellTexture, false);
            // Zero scale hides the shell until the first Tick grows it.
            body.transform.localScale = Vector3.zero;

            m_Shells.Add(new Shell { body = body, renderer = renderer, radius = size });
        }

        /// <summary>
        /// Per-beam state; endWidth is the width reached as t nears 1, and duration is the time in
        /// seconds before the line is pooled.
        /// </summary>
        private struct Beam
        {
            public LineRenderer line;
            public Color color;
            public float endWidth;
            public float duration;
            public float elapsed;
        }

        private struct Shell
        {
            public GameObject body;
            public Renderer renderer;
            public float radius;
            public float elapsed;
        }
    }
}
