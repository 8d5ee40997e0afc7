/*
 * Tests the effects system, both through the shipped effect data and on a bare FxSystem. The bare
 * system traces against FloorWorld, a flat floor, and draws into SpriteRecorder, which keeps only
 * sprites. A test creates the system at 100 ms, then calls Step with later absolute times; each
 * step advances the clock, adds any scheduled effects that are now due, and leaves the sprites
 * drawn on that frame in the recorder. The tests cover particle motion, fading and death, bouncing
 * or dying on the floor, template parsing, and how long a cloud of delayed spawns stays alive.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.EffectManagement;
using Synotia.JediArena.Runtime.Game.Effects;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    public class EffectsTests
    {
        /// <summary>A floor at z 0: everything below it is solid.</summary>
        class FloorWorld : IFxWorld
        {
            public Vector3 WindVector => Vector3.zero;
            public bool IsPointSolid(Vector3 point) => point.z < 0f;
            public bool IsPointNoDrop(Vector3 point) => false;
            /// <summary>
            /// No entity has an origin here, and sounds register as handle 0 and play nothing.
            /// </summary>
            public bool TryGetLerpOrigin(int entNum, out Vector3 origin) { origin = Vector3.zero; return false; }
            public int RegisterSound(string soundPath) => 0;
            public void PlaySound(Vector3 origin, int soundHandle) { }

            /// <summary>
            /// Only a segment that crosses z 0 going down hits anything; the mins and maxs are
            /// ignored. For example, from z 10 to z -30 the fraction is 10 / 40 = 0.25, the end
            /// point lands on z 0, and the normal points up.
            /// </summary>
            public void Trace(out FxTrace trace, Vector3 start, bool useBounds, Vector3 mins, Vector3 maxs, Vector3 end)
            {
                trace = new FxTrace { fraction = 1f, endpos = end };
                if (end.z < 0f && start.z >= 0f)
                {
                    trace.fraction = start.z / (start.z - end.z);
                    trace.endpos = Vector3.Lerp(start, end, trace.fraction);
                    trace.planeNormal = new Vector3(0f, 0f, 1f);
                }
            }
        }

        /// <summary>
        /// Every shader or model name registers as handle 1; sprite origin, radius and colour are
        /// recorded in draw order, and all other primitives are dropped.
        /// </summary>
        class SpriteRecorder : IFxRenderer
        {
            public readonly List<(Vector3 origin, float radius, Color32 rgba)> Sprites = new List<(Vector3, float, Color32)>();
            public int RegisterShader(string shaderName) => 1;
            public int RegisterModel(string modelPath) => 1;
            public void AddSprite(int shader, float shaderTime, Vector3 origin, float radius, float rotation, Color32 rgba, bool depthHack) => Sprites.Add((origin, radius, rgba));
            public void AddOrientedQuad(int shader, float shaderTime, Vector3 origin, Vector3 normal, float radius, float rotation, Color32 rgba, bool depthHack) { }
            public void AddLine(int shader, float shaderTime, Vector3 start, Vector3 end, float radius, Color32 rgba, bool depthHack) { }
            public void AddElectricity(int shader, float shaderTime, Vector3 start, Vector3 end, float radius, float chaos, int seed, bool tapered, float growPercent, Color32 rgba, bool depthHack) { }
            public void AddCylinder(int shader, float shaderTime, Vector3 bottom, Vector3 top, Vector3 normal, float bottomRadius, float topRadius, Color32 rgba, bool depthHack) { }
            public void AddPoly(int shader, float shaderTime, Vector3[] verts, Vector2[] st, int count, Color32 rgba) { }
            public void AddLight(int lightId, Vector3 origin, float radius, float red, float green, float blue) { }
            public void AddModel(int instanceId, int model, Vector3 origin, Vector3 axis0, Vector3 axis1, Vector3 axis2, Color32 rgba) { }
        }

        /// <summary>
        /// Starts the clock at 100 ms; without a lookup, every effect name resolves to null.
        /// </summary>
        static FxSystem NewSystem(SpriteRecorder renderer, System.Func<string, EffectDefinition> lookup = null)
        {
            var system = new FxSystem(new FloorWorld(), renderer, new FxRandom(), lookup ?? (name => null));
            system.AdjustTime_Pos(100, Vector3.zero, Vector3.zero);
            return system;
        }

        /// <summary>
        /// The time is absolute in milliseconds, not a delta.
        /// </summary>
        static void Step(FxSystem system, int time)
        {
            system.AdjustTime_Pos(time, Vector3.zero, Vector3.zero);
            system.Scheduler.AddScheduledEffects();
        }

        /// <summary>
        /// The particle gets a downward acceleration of 800 units/s² and a start size of 10, and,
        /// as the timings below show, it lives 1000 ms from its spawn at 100 ms.
        /// </summary>
        static FxPrimitive AddParticle(FxSystem system, Vector3 origin, Vector3 velocity, float elasticity, int flags) =>
            system.FX_AddParticle(default, origin, velocity, new Vector3(0f, 0f, -800f), 10f, 0f, 0f, 1f, 0f, 0f,
                Vector3.one, Vector3.one, 0f, 0f, 0f, Vector3.zero, Vector3.zero, elasticity, 0, 0, 1000, 1, flags);

        [Fact]
        public void TheShippedEffectsPlayThroughTheFactoryAndEndWithTheirLife()
        {
            Game.Start();
            var loader = ServiceLocator.Get<EffectDataLoader>();
            // The path form, with its folder, capital letters, backslash and extension, resolves
            // to the same definition as the short id.
            Assert.Same(loader.GetById("saber/spark"), loader.GetById(@"Effects\Saber\Spark.efx"));
            Assert.NotNull(loader.GetById("tripMine/explosion"));
            Assert.Null(loader.GetById("saber/none"));

            var effects = ServiceLocator.Get<EffectFactory>();
            effects.PlayEffect("saber/none", Vector3.zero, Vector3.up);
            Game.Frames(2);
            // Playing an unknown id starts nothing.
            Assert.Equal(0, effects.ActiveEffectCount);

            effects.SpawnImpactEffect(Vector3.zero, Vector3.up, "saber/spark");
            Game.Frames(2);
            // One spark effect starts more than one primitive.
            Assert.True(effects.ActiveEffectCount > 1);
            // The longest spark lives 350 ms.
            Game.Frames(30);
            Assert.Equal(0, effects.ActiveEffectCount);
        }

        [Fact]
        public void ATemplateReadsRangesDefaultsAndFlagGroups()
        {
            var fx = FxPrimitiveTemplate.FromDefinition(new EffectPrimitive
            {
                Type = "tail", Cull = 100f, Count = new[] { 2f, 4f }, Velocity = new[] { 1f, 2f, 3f, 10f, 20f, 30f },
                Flags = new List<string> { "useAlpha", "nonsense" }, AlphaFlags = new List<string> { "linear" },
                SizeFlags = new List<string> { "wave", "linear" },
            });

            Assert.Equal(FxPrimitiveType.Tail, fx.Type);
            // A cull distance of 100 is stored squared, as 10000.
            Assert.Equal(10000f, fx.CullRange);
            Assert.Equal((2f, 4f), (fx.SpawnCount.Min, fx.SpawnCount.Max));
            // Six velocity values are the minimum x, y, z and then the maximum x, y, z, so y runs
            // from 2 to 20; GetVal(0.5) interpolates 2 + 0.5 × 18 = 11.
            Assert.Equal((2f, 20f), (fx.VelY.Min, fx.VelY.Max));
            Assert.Equal(11f, fx.VelY.GetVal(0.5f));
            // Colour and alpha starts default to 1 when they are missing, and the life defaults to
            // 0.
            Assert.Equal((1f, 1f), (fx.RedStart.Min, fx.AlphaStart.Max));
            Assert.Equal(0f, fx.Life.Max);
            // The unknown flag "nonsense" is ignored; the size group's wave and linear bits
            // combine to 0x09, shifted into place by FX_SIZE_SHIFT.
            Assert.Equal(FxFlags.FX_USE_ALPHA | FxFlags.FX_LINEAR | (0x09 << FxFlags.FX_SIZE_SHIFT), fx.Flags);
            Assert.Equal(FxPrimitiveType.None, FxPrimitiveTemplate.FromDefinition(new EffectPrimitive { Type = "Unknown" }).Type);
        }

        [Fact]
        public void AParticleMovesAndFadesOverItsLifeAndIsFreedPastIt()
        {
            var renderer = new SpriteRecorder();
            FxSystem system = NewSystem(renderer);
            AddParticle(system, new Vector3(0f, 0f, 500f), new Vector3(100f, 0f, 0f), 0f,
                FxFlags.FX_LINEAR | (FxFlags.FX_LINEAR << FxFlags.FX_SIZE_SHIFT));

            // Half its life: 0.5 s at 100 units/s forward, 100 units fallen, half size, half colour.
            Step(system, 600);
            var half = Assert.Single(renderer.Sprites);
            // After 500 ms the particle has moved x = 100 × 0.5 = 50 and z = 500 - ½ × 800 × 0.5²
            // = 400; the radius is half of 10, and red 255 × 0.5 = 127.5 truncates to 127.
            Assert.Equal(new Vector3(50f, 0f, 400f), half.origin);
            Assert.Equal(5f, half.radius, 3);
            Assert.Equal(127, half.rgba.r);

            // Still drawn on its kill time, gone one millisecond later.
            Step(system, 1100);
            // At exactly 1000 ms of age the particle is still drawn, at size 0; 1 ms later nothing
            // new is drawn and no effects are left.
            Assert.Equal(0f, renderer.Sprites[1].radius, 3);
            Step(system, 1101);
            Assert.Equal(2, renderer.Sprites.Count);
            Assert.Equal(0, system.ActiveFx);
        }

        [Fact]
        public void OnTheFloorAPhysicsParticleBouncesOrDiesOnImpact()
        {
            var renderer = new SpriteRecorder();
            FxSystem system = NewSystem(renderer);
            AddParticle(system, new Vector3(0f, 0f, 10f), new Vector3(0f, 0f, -400f), 0.5f, FxFlags.FX_APPLY_PHYSICS);
            AddParticle(system, new Vector3(0f, 0f, 10f), new Vector3(0f, 0f, -400f), 0.5f,
                FxFlags.FX_APPLY_PHYSICS | FxFlags.FX_KILL_ON_IMPACT);

            // In 100 ms both particles would reach 10 - 40 - 4 = -34, crossing the floor. The
            // kill-on-impact particle is removed, and the other is drawn at the hit point on z 0.
            Step(system, 200);
            Assert.Equal(1, system.ActiveFx);
            Assert.Equal(0f, Assert.Single(renderer.Sprites).origin.z, 3);
            Step(system, 250);
            // With an elasticity of 0.5 the surviving particle has bounced and is back above the
            // floor.
            Assert.True(renderer.Sprites[1].origin.z > 0f);
        }

        [Fact]
        public void ACloudLivesWhileItsPrimitivesOrDelayedSpawnsDo()
        {
            var primitive = new EffectPrimitive { Type = "Particle", Life = new[] { 100f }, SizeStart = new[] { 4f }, Shaders = new List<string> { "glow" } };
            var delayed = new EffectPrimitive { Type = "Particle", Life = new[] { 100f }, Delay = new[] { 300f }, Shaders = new List<string> { "glow" } };
            var definition = new EffectDefinition { Primitives = new List<EffectPrimitive> { primitive, delayed } };
            FxSystem system = NewSystem(new SpriteRecorder(), name => name == "test/burst" ? definition : null);

            // The path is looked up as "test/burst", the only name the lookup answers; an
            // unresolved name registers as 0.
            int id = system.Scheduler.RegisterEffect("Effects/Test/Burst.efx");
            Assert.Equal(0, system.Scheduler.RegisterEffect("test/missing"));
            system.Scheduler.PlayEffect(id, Vector3.zero);
            // The count includes the cloud itself: the cloud plus the first particle. The delayed
            // particle is only queued.
            Assert.Equal(2, system.ActiveFx);

            // The first particle is gone, the queued one keeps the cloud.
            Step(system, 250);
            Assert.Equal(1, system.ActiveFx);
            Step(system, 400);
            // At 400 ms, 300 ms after the play, the delayed particle spawns next to the waiting
            // cloud.
            Assert.Equal(2, system.ActiveFx);
            Step(system, 550);
            // The delayed particle dies at 500 ms, and with nothing left queued the cloud goes
            // too.
            Assert.Equal(0, system.ActiveFx);
        }
    }
}
