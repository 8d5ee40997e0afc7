/*
 * Loads the arena map and builds shader materials, water volumes and zoom values in the running
 * game, then checks what renderers, render settings and physics queries end up with. LoadArena
 * starts the game and runs one frame per load phase the MapLoader yields. The unit-style tests
 * build surfaces themselves with Surface and Meta, the latter writing import key-value properties
 * into a Ghoul2Meta by reflection. Material tests go from a JSON shader set through
 * MapShaderDataLoader to MapShaderMaterialBuilder, and stage rules through MapShaderMaterialRules.
 * The zoom tests feed ZoomFieldOfView times in milliseconds directly, while the last test drives a
 * dedicated server and input devices to see the same zoom in the player's camera.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Camera;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.Game.Environment;
using Synotia.JediArena.Runtime.Management.MapManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.StandIn;
using Xunit;

namespace Runtime.Tests
{
    /// <summary>The map's look: its surfaces' materials, sky, probe, water and surface types; and the disruptor's zoom.</summary>
    public class MapVisualTests
    {
        /// <summary>
        /// Property IDs are looked up once so the asserts can read material floats by ID.
        /// </summary>
        static readonly int s_ZWrite = Shader.PropertyToID("_ZWrite");
        static readonly int s_SrcBlend = Shader.PropertyToID("_SrcBlend");
        static readonly int s_DstBlend = Shader.PropertyToID("_DstBlend");
        static readonly int s_Cutoff = Shader.PropertyToID("_Cutoff");

        /// <summary>
        /// The map loads as phases that advance only while enumerated; one frame runs after each,
        /// and Instance is read only once the loop has ended.
        /// </summary>
        static MapLoader LoadArena()
        {
            Game.Start();
            var loader = new MapLoader();
            foreach (MapLoadPhase _ in loader.Load("arena"))
                Game.Frames(1);
            return loader;
        }

        /// <summary>Gives the object the import's properties, as the map prefab's surfaces carry them.</summary>
        static Ghoul2Meta Meta(GameObject surface, params string[] keysAndValues)
        {
            var meta = surface.AddComponent<Ghoul2Meta>();
            var properties = new List<Ghoul2Meta.Property>();
            // keysAndValues alternates key then value, so it must hold an even count.
            for (int i = 0; i < keysAndValues.Length; i += 2)
                properties.Add(new Ghoul2Meta.Property { key = keysAndValues[i], value = keysAndValues[i + 1] });
            // The list goes into the private m_Properties field by reflection, replacing whatever
            // the component held.
            typeof(Ghoul2Meta).GetField("m_Properties", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(meta, properties);
            return meta;
        }

        static Renderer Surface(Vector3 center, Vector3 size)
        {
            // A unit cube scaled to size; a zero y size gives the flat surfaces the water tests
            // use.
            GameObject surface = GameObject.CreatePrimitive(PrimitiveType.Cube);
            surface.transform.position = center;
            surface.transform.localScale = size;
            return surface.GetComponent<Renderer>();
        }

        [Fact]
        public void TheArenaGetsItsSurfacesMaterialsSkySunProbeAndSurfaceTypesAndLosesThemOnUnload()
        {
            MapLoader loader = LoadArena();
            Transform map = loader.Instance.transform;

            // The floor is lit with its filter layer over it; the pool is water, blended, with its scrolling layer.
            Renderer floor = map.Find("floor").GetComponent<Renderer>();
            // The first name is the base material, the second its layer 0 drawn over it.
            Assert.Equal(new[] { "textures/arena/floor", "textures/arena/floor|layer0|o" }, floor.sharedMaterials.Select(m => m.name));
            Assert.Equal(SurfaceShaderProperties.k_ShaderName, floor.sharedMaterials[0].shader.name);
            // AlphaTest is 2450 in Unity, so the first layer over a lit base sits one above it:
            // 2450 + 1 = 2451.
            Assert.Equal(2451, floor.sharedMaterials[1].renderQueue);
            Renderer pool = map.Find("pool").GetComponent<Renderer>();
            Assert.Equal(MapSurfaceClassifier.k_WaterShaderName, pool.sharedMaterial.shader.name);
            // Water draws in the transparent range, with its base at 3000 and its layer at 3001.
            Assert.Equal(new[] { 3000, 3001 }, pool.sharedMaterials.Select(m => m.renderQueue));

            // The sky shader's far box and sun; the probe over the map's bounds with 5% to spare.
            Assert.Equal("Skybox_textures/skies/arena", RenderSettings.skybox.name);
            // The sun is a directional light pointing along Euler(60, 45, 0), checked to three
            // decimals.
            Assert.Equal(LightType.Directional, RenderSettings.sun.type);
            Assert.Equal(0f, Vector3.Distance(Quaternion.Euler(60f, 45f, 0f) * Vector3.forward, RenderSettings.sun.transform.forward), 3);
            ReflectionProbe probe = map.GetComponentInChildren<ReflectionProbe>();
            // The probe's size is the bounds 21 by 4.5 by 21 grown by 5%, giving 22.05 by 4.725 by
            // 22.05.
            Assert.Equal(0f, Vector3.Distance(new Vector3(0f, 1.75f, 0f), probe.transform.position), 3);
            Assert.Equal(0f, Vector3.Distance(new Vector3(21f, 4.5f, 21f) * 1.05f, probe.size), 3);

            // Footsteps read the metal floor's flags; the pool is water down to the floor.
            Assert.True(PresentationWorld.TryGetSurfaceFlags(new Vector3(0f, 0.61f, 0f), Vector3.down, 2.2f, out int flags));
            // A 2.2 m ray straight down from 0.61 m hits the floor, and its flags are the metal
            // footsteps.
            Assert.Equal(JK2SurfaceFlags.MetalSteps, flags);
            Assert.Equal("SolidMetal", floor.GetComponent<SurfaceTypeMarker>().SurfaceType);
            // (8, 1, 8) lies inside the pool's volume and (5, 1, 5) outside it.
            Assert.Equal(ContentFlags.CONTENTS_WATER, WaterVolume.PointContents(new Vector3(8f, 1f, 8f)));
            Assert.Equal(0, WaterVolume.PointContents(new Vector3(5f, 1f, 5f)));

            // Unload also has to clear the global sky and sun, the probe and the water volume; one
            // frame runs before they are checked.
            loader.Unload();
            Game.Frames(1);
            Assert.Null(RenderSettings.skybox);
            Assert.Null(RenderSettings.sun);
            Assert.Empty(Object.FindObjectsByType<ReflectionProbe>());
            Assert.Equal(0, WaterVolume.PointContents(new Vector3(8f, 1f, 8f)));
        }

        [Fact]
        public void APlayerWalksIntoTheArenasPoolAndSwimsUp()
        {
            LoadArena();
            CharacterTables tables = ServiceLocator.Get<CharacterTables>();
            // A movement runner over the loaded map's physics, using the game's animation, saber
            // move and weapon tables.
            var runner = new PmoveRunner(new UnityPmoveWorld(), tables.Animations, tables.SaberMoves, tables.Weapons);
            // South of the pool, facing it (+z).
            var ps = new PlayerState
            {
                origin = new Vector3(8f, Jk2Units.ToMeters(24f) + 0.002f, 3f),
                groundEntityNum = Jk2Constants.ENTITYNUM_NONE,
                gravity = Jk2Constants.DEFAULT_GRAVITY,
                speed = 250,
                viewheight = 36,
            };
            ps.stats[(int)StatIndex.STAT_HEALTH] = 100;
            // The state is registered as client 0 before any command runs.
            runner.SetClient(0, ps);
            var events = new List<EntityEvent>();
            void Run(int commands, sbyte forward, sbyte up)
            {
                for (int i = 0; i < commands; i++)
                {
                    // Each command is 8 ms after the last one the state ran, so 125 commands cover
                    // 1 s and 250 cover 2 s.
                    var cmd = new PlayerCommand { serverTime = ps.commandTime + 8, forwardmove = forward, upmove = up };
                    runner.Run(ps, in cmd, Jk2Gametype.GT_FFA, false);
                    // Events from every command are gathered, so the asserts see the whole run.
                    events.AddRange(runner.Context.events.Select(e => e.entityEvent));
                }
            }

            // A second at full forward takes the player from z 3 into the pool, touching the water
            // and then going under.
            Run(125, 127, 0);
            Assert.InRange(ps.origin.z, 6f, 10f);
            Assert.Contains(EntityEvent.EV_WATER_TOUCH, events);
            Assert.Contains(EntityEvent.EV_WATER_UNDER, events);

            // Up in the water is a swim, not a jump, until the head is out.
            float bottom = ps.origin.y;
            // Only the events of the upward run count from here.
            events.Clear();
            Run(250, 0, 127);
            // Two seconds at full up lift the player more than half a metre with no jump event,
            // until the head clears the water.
            Assert.True(ps.origin.y > bottom + 0.5f);
            Assert.DoesNotContain(EntityEvent.EV_JUMP, events);
            Assert.Contains(EntityEvent.EV_WATER_CLEAR, events);
        }

        [Fact]
        public void AShadersStagesBecomeABaseMaterialAndUpToThreeBlendedLayersEachBuiltOnce()
        {
            Game.Start();
            // The grate has a base and five layers: alpha blend, unblended, additive, filter and
            // additive again; the missing shader's only texture does not exist.
            var shaders = new MapShaderDataLoader(@"{""shaders"": {
                ""grate"": {""renderClass"": ""alphaTest"", ""stages"": [
                    {""role"": ""base"", ""texture"": ""textures/arena/wall"", ""alphaFunc"": ""GE128"", ""alphaCutoff"": 0.5},
                    {""role"": ""layer"", ""texture"": ""textures/arena/water"", ""srcBlend"": ""SrcAlpha"", ""dstBlend"": ""OneMinusSrcAlpha""},
                    {""role"": ""layer"", ""texture"": ""textures/arena/water""},
                    {""role"": ""layer"", ""texture"": ""textures/arena/water"", ""srcBlend"": ""One"", ""dstBlend"": ""One""},
                    {""role"": ""layer"", ""texture"": ""textures/arena/floor"", ""srcBlend"": ""DstColor"", ""dstBlend"": ""Zero""},
                    {""role"": ""layer"", ""texture"": ""textures/arena/floor"", ""srcBlend"": ""One"", ""dstBlend"": ""One""}]},
                ""missing"": {""fullbright"": true, ""stages"": [{""role"": ""base"", ""texture"": ""textures/arena/nosuch""}]}}}");
            shaders.TryGetShader("grate", out MapShaderDefinition grate);
            shaders.TryGetShader("missing", out MapShaderDefinition missing);
            var builder = new MapShaderMaterialBuilder();
            TextureManager textures = ServiceLocator.Get<TextureManager>();
            Renderer first = Surface(Vector3.zero, Vector3.one), second = Surface(Vector3.zero, Vector3.one);

            // Returns true here and puts the base and its layers on the renderer.
            Assert.True(builder.ApplyUnlit(first, "grate", grate, textures));
            Material[] materials = first.sharedMaterials;
            // The alpha-tested base replaces what is behind it and writes depth; the unblended layer is left out.
            Assert.Equal(new[] { "grate|base", "grate|layer0|t", "grate|layer1|t", "grate|layer2|t" }, materials.Select(m => m.name));
            // The base takes the stage's alphaCutoff of 0.5 and blends One, Zero.
            Assert.Equal((int)RenderQueue.AlphaTest, materials[0].renderQueue);
            Assert.Equal(0.5f, materials[0].GetFloat(s_Cutoff));
            Assert.Equal(1f, materials[0].GetFloat(s_ZWrite));
            Assert.Equal((float)BlendMode.One, materials[0].GetFloat(s_SrcBlend));
            Assert.Equal((float)BlendMode.Zero, materials[0].GetFloat(s_DstBlend));
            // Unlit layers count up from the transparent queue: 3000 + 1, + 2, + 3.
            Assert.Equal(new[] { 3001, 3002, 3003 }, materials.Skip(1).Select(m => m.renderQueue));
            // Blended layers do not write depth.
            Assert.Equal(0f, materials[1].GetFloat(s_ZWrite));
            Assert.Equal((float)BlendMode.OneMinusSrcAlpha, materials[1].GetFloat(s_DstBlend));
            // materials[3] is layer2, so its DstColor source shows that the filter stage took the
            // third slot.
            Assert.Equal((float)BlendMode.DstColor, materials[3].GetFloat(s_SrcBlend));

            // Over a lit base the same layers sit in the alpha-test range; a second surface shares the built materials.
            builder.ApplyLayersOverLit(second, materials[0], "grate", grate, textures);
            // Over a lit base the same three layers count from AlphaTest instead: 2451, 2452,
            // 2453.
            Assert.Equal(new[] { 2451, 2452, 2453 }, second.sharedMaterials.Skip(1).Select(m => m.renderQueue));
            Assert.True(builder.ApplyUnlit(second, "grate", grate, textures));
            // The second surface gets the same Material objects built for the first.
            Assert.Same(materials[2], second.sharedMaterials[2]);

            // A stage whose texture is missing gives no material, and is reported once.
            Assert.False(builder.ApplyUnlit(second, "missing", missing, textures));
            Assert.False(builder.ApplyUnlit(second, "missing", missing, textures));
            Assert.Equal(new[] { "textures/arena/nosuch" }, builder.MissingTextures);
            Assert.Equal(4, second.sharedMaterials.Length);
        }

        [Fact]
        public void AStagesTcModsFoldInOrderItsWaveAndFogFollowItsBlendAndTheShaderClassPicksHowItDraws()
        {
            // One additive layer with a sawtooth colour wave and four texture modifiers.
            var stage = new MapShaderStage
            {
                Role = MapShaderStage.k_RoleLayer, Texture = "t", SrcBlendName = "One", DstBlendName = "One", RgbGen = "wave",
                RgbWave = new MapShaderWave { Func = "sawtooth", Base = 0.2f, Amplitude = 0.5f, Phase = 0.1f, Frequency = 2f },
                TcMods = new List<MapShaderTcMod>
                {
                    new MapShaderTcMod { Type = "scroll", Values = new[] { 0.5f, 0f } },
                    new MapShaderTcMod { Type = "scale", Values = new[] { 2f, 3f } },
                    new MapShaderTcMod { Type = "rotate", Values = new[] { 10f } },
                    new MapShaderTcMod { Type = "rotate", Values = new[] { 30f } },
                },
            };
            // Initialize has to run after every change to the stage, as it does after each blend
            // change below, before its settings are built.
            stage.Initialize();
            MapStageMaterialSettings settings = MapShaderMaterialRules.BuildStageSettings(null, stage, 0, false);
            // A scale scales the scroll before it; the last rotate wins.
            Assert.Equal(new Vector2(2f, 3f), settings.UvScale);
            // The scroll comes before the scale, so its 0.5 on u is scaled by 2 to 1, and v stays
            // 0.
            Assert.Equal(new Vector2(1f, 0f), settings.UvScroll);
            Assert.Equal(30f, settings.UvRotate);
            // The wave is packed as base, amplitude, phase, frequency, and sawtooth is function 4.
            Assert.Equal(new Vector4(0.2f, 0.5f, 0.1f, 2f), settings.Wave);
            Assert.Equal(4, settings.WaveFunction);
            // Fog: additive to black, alpha blend to the fog colour, a filter to white, an opaque stage to the fog colour.
            Assert.Equal(1, settings.FogMode);
            stage.SrcBlendName = "SrcAlpha";
            stage.DstBlendName = "OneMinusSrcAlpha";
            stage.Initialize();
            // SrcAlpha, OneMinusSrcAlpha gives 2 and DstColor, Zero gives 3.
            Assert.Equal(2, MapShaderMaterialRules.BuildStageSettings(null, stage, 0, false).FogMode);
            stage.SrcBlendName = "DstColor";
            stage.DstBlendName = "Zero";
            stage.Initialize();
            Assert.Equal(3, MapShaderMaterialRules.BuildStageSettings(null, stage, 0, false).FogMode);
            stage.SrcBlendName = null;
            stage.Initialize();
            // With no blend and -1 as the third argument, the stage is taken as opaque and gets
            // mode 2.
            Assert.Equal(2, MapShaderMaterialRules.BuildStageSettings(null, stage, -1, false).FogMode);

            MapShaderDefinition Definition(string json)
            {
                var definition = Newtonsoft.Json.JsonConvert.DeserializeObject<MapShaderDefinition>(json);
                definition.Initialize();
                return definition;
            }
            const string k_Base = @"""stages"": [{""role"": ""base"", ""texture"": ""t""}]";
            // No definition draws lit, fullbright and additive draw unlit, opaque without stages
            // and sky are hidden, and alphaBlend with the Water parameter is water.
            Assert.Equal(MapSurfaceShaderKind.Lit, MapShaderMaterialRules.ResolveKind(null));
            Assert.Equal(MapSurfaceShaderKind.Lit, MapShaderMaterialRules.ResolveKind(Definition("{" + k_Base + "}")));
            Assert.Equal(MapSurfaceShaderKind.Unlit, MapShaderMaterialRules.ResolveKind(Definition(@"{""fullbright"": true, " + k_Base + "}")));
            Assert.Equal(MapSurfaceShaderKind.Hidden, MapShaderMaterialRules.ResolveKind(Definition(@"{""renderClass"": ""opaque""}")));
            Assert.Equal(MapSurfaceShaderKind.Hidden, MapShaderMaterialRules.ResolveKind(Definition(@"{""renderClass"": ""sky"", " + k_Base + "}")));
            Assert.Equal(MapSurfaceShaderKind.Water, MapShaderMaterialRules.ResolveKind(Definition(@"{""renderClass"": ""alphaBlend"", ""surfaceParms"": [""Water""], " + k_Base + "}")));
            Assert.Equal(MapSurfaceShaderKind.Unlit, MapShaderMaterialRules.ResolveKind(Definition(@"{""renderClass"": ""additive"", " + k_Base + "}")));
        }

        [Fact]
        public void ASurfacesLiquidFlagsBecomeAWaterVolumeDownToTheFloorBelowIt()
        {
            Game.Start();
            // A 10 m square floor collider on the BrushCollision layer with its top at y = 0.
            var floor = new GameObject("floor") { layer = LayerMask.NameToLayer("BrushCollision") };
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);

            // Solid and water, then slime; the slot after a gap is not read.
            Renderer surface = Surface(new Vector3(0f, 1.5f, 0f), new Vector3(2f, 0f, 2f));
            // Slots are read upward from 0 and stop at the first missing key, so slot 3 never
            // counts; water and slime are what remain.
            Meta(surface.gameObject, "content_flags_0", "5", "content_flags_1", "131072", "content_flags_3", "2");
            int liquid = MapLiquidContents.ReadSurfaceContents(surface);
            Assert.Equal(ContentFlags.CONTENTS_WATER | ContentFlags.CONTENTS_SLIME, liquid);
            surface.gameObject.AddComponent<WaterVolume>().SetContents(liquid);

            // From the surface down to the floor, 5 cm wider on each side.
            Assert.Equal(liquid, WaterVolume.PointContents(new Vector3(1.04f, 1.45f, 0f)));
            Assert.Equal(liquid, WaterVolume.PointContents(new Vector3(0f, 0.01f, 0f)));
            Assert.Equal(0, WaterVolume.PointContents(new Vector3(0f, 1.55f, 0f)));
            Assert.Equal(0, WaterVolume.PointContents(new Vector3(1.06f, 1f, 0f)));

            // With no floor in reach the water is 3 m deep; only liquid bits are kept, and overlapping volumes add up.
            Renderer deep = Surface(new Vector3(20f, 0f, 20f), new Vector3(2f, 0f, 2f));
            // ~0 sets every bit, yet only the water mask survives.
            deep.gameObject.AddComponent<WaterVolume>().SetContents(~0);
            // Nothing lies under (20, 0, 20), so the volume reaches down to y -3: -2.9 is in and
            // -3.1 out.
            Assert.Equal(ContentFlags.MASK_WATER, WaterVolume.PointContents(new Vector3(20f, -2.9f, 20f)));
            Assert.Equal(0, WaterVolume.PointContents(new Vector3(20f, -3.1f, 20f)));
            Renderer lava = Surface(new Vector3(0f, 1f, 0f), new Vector3(1f, 0f, 1f));
            lava.gameObject.AddComponent<WaterVolume>().SetContents(ContentFlags.CONTENTS_LAVA);
            // (0, 0.5, 0) lies in both the first volume and the lava one, and their contents are
            // ORed into the whole water mask.
            Assert.Equal(ContentFlags.MASK_WATER, WaterVolume.PointContents(new Vector3(0f, 0.5f, 0f)));
            // The lava surface has no import properties, so its contents read as 0.
            Assert.Equal(0, MapLiquidContents.ReadSurfaceContents(lava));
        }

        [Fact]
        public void TheDisruptorZoomJumpsDrainsLocksAndReturnsAndTheMouseSlowsAsMuch()
        {
            var zoom = new ZoomFieldOfView();
            // The first zoomed frame starts at 50, then 0.035 degrees go per millisecond, down to 3.
            Assert.Equal(50f - 16f * 0.035f, zoom.CalcFov(80f, 1, false, 80f, 0, 16, 16f), 3);
            // Mode 1 from time 0: 16 ms gives 50 - 0.56 = 49.44 and 32 ms gives 48.88, while 5000
            // ms is far past the floor of 3.
            Assert.Equal(50f - 32f * 0.035f, zoom.CalcFov(80f, 1, false, 80f, 0, 32, 16f), 3);
            Assert.Equal(3f, zoom.CalcFov(80f, 1, false, 80f, 0, 5000, 5000f));
            // The mouse scales by the zoomed field of view over the client's: 3 / 80 = 0.0375.
            Assert.Equal(3f / 80f, zoom.ZoomSensitivity(80f, 1), 4);
            // Locked, the field of view stays where the zoom stopped.
            var locked = new ZoomFieldOfView();
            float stopped = locked.CalcFov(80f, 1, false, 80f, 0, 16, 16f);
            // Once locked, a later time changes nothing, and the sensitivity follows the value
            // where the zoom stopped.
            Assert.Equal(stopped, locked.CalcFov(80f, 1, true, 80f, 0, 1000, 1000f));
            Assert.Equal(stopped / 80f, locked.ZoomSensitivity(80f, 1), 4);

            // Zoomed out, it goes back from where it was to the client's within 100 ms, and the mouse is at full speed.
            Assert.Equal(41.5f, zoom.CalcFov(80f, 0, false, 3f, 1000, 1050, 16f), 3);
            Assert.Equal(80f, zoom.CalcFov(80f, 0, false, 3f, 1000, 1101, 16f));
            Assert.Equal(1f, zoom.ZoomSensitivity(80f, 0));
            // A client value of 120 comes back as 97 once the zoom has ended.
            Assert.Equal(97f, zoom.CalcFov(120f, 0, false, 3f, 0, 1000, 16f));

            // Binoculars go to 40 at 0.075 degrees per millisecond, lock or not.
            Assert.Equal(80f - 16f * 0.075f, zoom.CalcFov(80f, 2, true, 80f, 0, 16, 16f), 3);
            // 80 - 16 × 0.075 = 78.8 after one frame, with a floor of 40.
            Assert.Equal(40f, zoom.CalcFov(80f, 2, true, 80f, 0, 2000, 2000f));

            // The camera's vertical lens narrows by the ratio of the half-angle tangents.
            Assert.Equal(60f, ZoomFieldOfView.ToCameraFieldOfView(80f, 80f, 60f), 3);
            // 2 × atan(tan 30° × tan 20° / tan 40°) = 2 × atan(0.2505) ≈ 28.1, and at equal angles
            // the lens stays at 60.
            Assert.Equal(28.1f, ZoomFieldOfView.ToCameraFieldOfView(40f, 80f, 60f), 1);
        }

        [Fact]
        public void TheDisruptorsAltAttackNarrowsThePlayersCameraAndSlowsItsMouseLook()
        {
            // The server is disposed by using when the test ends.
            using var server = new NetworkTests.DedicatedServer();
            Game.Start();
            // Waits up to 30 s for the server to report that it is listening before connecting.
            Game.Until(() => server.Output.Contains("Server hoert auf 127.0.0.1:7777"), 30);
            server.Type("sv_cheats 1");
            Game.Click("offline-button");
            Game.Click("direct-button");
            CameraSwitcher switcher = null;
            // The camera switcher appears only once the player's character exists, and the loop
            // keeps the one it found.
            Game.Until(() => (switcher = Object.FindAnyObjectByType<CameraSwitcher>()) != null);
            ClientPlayerCharacter player = switcher.GetComponentInParent<ClientPlayerCharacter>();
            Transform look = player.transform.Find("LookInput");
            float unzoomed = switcher.OutputCamera.fieldOfView;
            // Cheats are for the living.
            Game.Until(() => server.Output.Contains("[RoundFlow] Enter RunningState") && player.PredictedState.stats[(int)StatIndex.STAT_HEALTH] > 0);

            // Shift and backquote toggle the console, here opening it so give all can fill the
            // weapons.
            Device.Key("leftShift", true);
            Device.Key("backquote", null);
            Device.Key("leftShift", false);
            Game.Until(() => Game.Screen.Contains("#console-input"));
            Game.Type("console-input", "give all");
            Device.Key("enter", null);
            Game.Frames(1);
            Device.Key("leftShift", true);
            Device.Key("backquote", null);
            Device.Key("leftShift", false);
            // Waits for the disruptor's bit in the weapons stat before key 4 can select it.
            Game.Until(() => (player.PredictedState.stats[(int)StatIndex.STAT_WEAPONS] & 1 << (int)Jk2Weapon.WP_DISRUPTOR) != 0);
            Game.Frames(1);
            Device.Key("4", null);

            // Gives the switch 5 s to finish and the weapon to become ready.
            Game.Until(() => player.PredictedState.weapon == (int)Jk2Weapon.WP_DISRUPTOR && player.PredictedState.weaponstate == (int)WeaponState.WEAPON_READY, 5);

            float Turn()
            {
                // Looks 100 to the side over two frames and returns the yaw change; DeltaAngle
                // keeps it within -180 to 180 across the wrap.
                float before = look.localEulerAngles.y;
                Device.Look(100f, 0f);
                Game.Frames(2);
                return Mathf.DeltaAngle(before, look.localEulerAngles.y);
            }
            // The unzoomed turn is the yardstick for the zoomed ones.
            float fullTurn = Turn();

            // Held, the alt attack zooms in; let go, the zoom locks.
            Device.MouseButton("right", true);
            // zoomMode 1 is the disruptor zoom, the same mode CalcFov takes.
            Game.Until(() => player.PredictedState.zoomMode == 1);
            // Held for a second of real time: a player's clock running ahead of the server's gets its commands clamped.
            for (int i = 0; i < 60; i++)
            {
                // 60 frames 17 ms apart take about a second, long enough for the zoom to go well
                // down.
                Game.Frames(1);
                System.Threading.Thread.Sleep(17);
            }
            Device.MouseButton("right", false);
            Game.Until(() => player.PredictedState.zoomLocked);
            Game.Frames(2);
            // Zoomed and locked, the camera is at less than half its field of view and a turn is
            // 5% to 50% of a full one.
            Assert.True(switcher.OutputCamera.fieldOfView < unzoomed / 2f);
            Assert.InRange(Turn(), 0.05f * fullTurn, 0.5f * fullTurn);

            // The next press zooms out.
            Device.MouseButton("right", true);
            // Two frames let the press reach the player before the release.
            Game.Frames(2);
            Device.MouseButton("right", false);
            Game.Until(() => player.PredictedState.zoomMode == 0);
            // 20 frames at 1/60 s are about 333 ms, well past the 100 ms zoom-out.
            Game.Frames(20);
            Assert.Equal(unzoomed, switcher.OutputCamera.fieldOfView, 3);
            // The mouse is back at full speed.
            Assert.Equal(fullTurn, Turn(), 3);
        }
    }
}
