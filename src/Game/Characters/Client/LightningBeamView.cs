/*
 * Draws Force lightning as up to four jagged LineRenderer bolts from the hand. Tick runs on every
 * frame and creates the objects on first activation. For each bolt in use, it either keeps the
 * current polyline or, once the bolt's short life runs out, respawns it with a new random path,
 * color, width and life. The first bolt also adds a flash sprite at the hand on each respawn.
 * Between respawns, only the start point follows the hand, and the width shrinks toward the end
 * size. Narrow mode uses one bolt aimed by raycast; wide mode uses four bolts aimed at random
 * points ahead. Inactive ticks hide everything and zero the lifetimes.
 */
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Effects;
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Client CG_ForcePower trace emitter: rerolls a jagged polyline each short window
    /// instead of redrawing one every frame.
    /// </summary>
    internal sealed class LightningBeamView
    {
        private const string k_BeamTexture = "gfx/misc/blueLine";
        private const string k_ObjectName = "LightningBeam";

        private const int k_MaxBolts = 4;
        private const int k_NarrowBolts = 1;
        private const int k_PointCount = 9;

        private const float k_NarrowLife = 0.075f;
        private const float k_WideLifeMin = 0.05f;
        private const float k_WideLifeMax = 0.06f;
        private const float k_StartSizeMinUnits = 3f;
        private const float k_StartSizeMaxUnits = 7f;
        private const float k_EndSizeUnits = 1f;
        private const float k_ChaosMin = 0.8f;
        private const float k_ChaosMax = 2f;
        private const float k_WideForwardMinUnits = 500f;
        private const float k_WideForwardMaxUnits = 524f;
        private const float k_WideSideUnits = 384f;
        private const float k_WideUpUnits = 2f;
        private const float k_FlashRadiusMinUnits = 7f;
        private const float k_FlashRadiusMaxUnits = 13f;
        private const float k_FlashLife = 0.03f;
        private const float k_MaxTraceUnits = 4096f;
        private const float k_JitterFraction = 0.02f;
        private const float k_MaxJitterUnits = 24f;

        private static readonly Color s_LightningColor = Color.white;
        private static readonly Color s_DrainColor = Color.red;
        private static readonly Color32 s_LightningFlashColor = new Color32(255, 255, 255, 255);
        private static readonly Color32 s_DrainFlashColor = new Color32(255, 0, 0, 255);

        private struct Bolt
        {
            /// <summary>
            /// Bolt is a struct, so Tick and Respawn reach it by ref to change the array entry
            /// rather than a copy.
            /// </summary>
            public LineRenderer line;
            public float startTime;
            public float endTime;
            public float startWidth;
        }

        private readonly Bolt[] m_Bolts = new Bolt[k_MaxBolts];
        private readonly Vector3[] m_Points = new Vector3[k_PointCount];
        private GameObject m_Root;
        /// <summary>
        /// Set by active ticks. It lets Hide return early on repeated inactive ticks and keeps Hide
        /// from touching bolts before Create has filled them.
        /// </summary>
        private bool m_IsShowing;

        public void Tick(bool isActive, bool isWide, bool isDrain,
            Vector3 origin, Vector3 forward)
        {
            if (!isActive) {
                Hide();
                return;
            }

            if (m_Root == null) {
                Create();
            }

            m_IsShowing = true;
            // Lifetimes are measured in seconds of Time.time.
            var now = Time.time;
            var boltCount = isWide ? k_MaxBolts : k_NarrowBolts;
            for (var i = 0; i < k_MaxBolts; i++) {
                ref var bolt = ref m_Bolts[i];
                // Narrow mode disables bolts 1 to 3.
                if (i >= boltCount) {
                    bolt.line.enabled = false;
                    continue;
                }

                // endTime starts at zero and is zeroed by Hide, so a fresh activation respawns
                // every bolt in use on its first tick.
                if (now >= bolt.endTime) {
                    Respawn(ref bolt, isWide, isDrain, origin, forward, now);
                    if (i == 0) {
                        AddFlash(origin, isDrain);
                    }
                }

                // t runs from 0 at respawn to 1 at expiry. Mathf.Lerp clamps it while taking the
                // width from startWidth down to 1 unit.
                var t = (now - bolt.startTime) / (bolt.endTime - bolt.startTime);
                bolt.line.widthMultiplier = Mathf.Lerp(bolt.startWidth,
                    Jk2Units.ToMeters(k_EndSizeUnits), t);
                // Only point 0 tracks the moving hand; the other eight points stay where Respawn
                // put them.
                bolt.line.SetPosition(0, origin);
                bolt.line.enabled = true;
            }
        }

        public void Dispose()
        {
            if (m_Root != null) {
                Object.Destroy(m_Root);
                m_Root = null;
            }
        }

        private void Hide()
        {
            if (!m_IsShowing) {
                return;
            }

            m_IsShowing = false;
            for (var i = 0; i < k_MaxBolts; i++) {
                m_Bolts[i].line.enabled = false;
                // Zeroed so that the next activation respawns at once.
                m_Bolts[i].endTime = 0f;
            }
        }

        private void Respawn(ref Bolt bolt, bool isWide, bool isDrain,
            Vector3 origin, Vector3 forward, float now)
        {
            var end = isWide ? WideEnd(origin, forward) : NarrowEnd(origin, forward);
            var toEnd = end - origin;
            // Jitter is 2% of the bolt length, capped at 24 units, times a factor from 0.8 to 2. A
            // narrow bolt reaching the full 4096 units hits the cap, so it wobbles by 19.2 to 48
            // units.
            var wobble = Mathf.Min(toEnd.magnitude * k_JitterFraction,
                             Jk2Units.ToMeters(k_MaxJitterUnits)) * Random.Range(k_ChaosMin, k_ChaosMax);

            for (var i = 0; i < k_PointCount; i++) {
                var t = i / (float)(k_PointCount - 1);
                // sin(tπ) scales the offsets to about zero at both ends. The polyline therefore
                // starts at the hand and ends at the target, bulging most in the middle.
                m_Points[i] = origin + toEnd * t + Random.insideUnitSphere * (wobble * Mathf.Sin(t * Mathf.PI));
            }

            var color = isDrain ? s_DrainColor : s_LightningColor;
            bolt.line.SetPositions(m_Points);
            bolt.line.startColor = color;
            bolt.line.endColor = color;
            bolt.startWidth = Jk2Units.ToMeters(Random.Range(k_StartSizeMinUnits, k_StartSizeMaxUnits));
            bolt.startTime = now;
            // Wide bolts live 0.05 to 0.06 s; narrow bolts live a fixed 0.075 s.
            bolt.endTime = now + (isWide
                ? Random.Range(k_WideLifeMin, k_WideLifeMax)
                : k_NarrowLife);
        }

        private static Vector3 NarrowEnd(Vector3 origin, Vector3 forward)
        {
            var distance = Jk2Units.ToMeters(k_MaxTraceUnits);
            // A narrow bolt stops at the first hit within 4096 units, or runs its full length when
            // nothing is hit.
            return PresentationWorld.Raycast(origin, forward, distance, out var hit)
                ? hit.point
                : origin + forward * distance;
        }

        private static Vector3 WideEnd(Vector3 origin, Vector3 forward)
        {
            // side is horizontal and perpendicular to forward. When forward is nearly vertical,
            // the cross product vanishes and world right stands in.
            var side = Vector3.Cross(Vector3.up, forward);
            side = side.sqrMagnitude > Mathf.Epsilon ? side.normalized : Vector3.right;
            var up = Vector3.Cross(forward, side);
            // The target lies 500 to 524 units ahead, up to 384 units to either side and up to 2
            // units up or down, which spreads the four bolts into a fan.
            return origin
                   + forward * Jk2Units.ToMeters(Random.Range(k_WideForwardMinUnits,
                       k_WideForwardMaxUnits))
                   + side * Jk2Units.ToMeters(Random.Range(-k_WideSideUnits, k_WideSideUnits))
                   + up * Jk2Units.ToMeters(Random.Range(-k_WideUpUnits, k_WideUpUnits));
        }

        private static void AddFlash(Vector3 origin, bool isDrain)
        {
            var radius = Jk2Units.ToMeters(Random.Range(k_FlashRadiusMinUnits,
                k_FlashRadiusMaxUnits));
            // The flash has no drift, a fixed size and a random spin, and it lasts 0.03 s without
            // fading.
            PresentationSprites.Instance.Add(SpriteKind.LightningFlash, origin, Vector3.zero,
                radius, radius,
                isDrain ? s_DrainFlashColor : s_LightningFlashColor, Random.Range(0f, 360f),
                k_FlashLife, isFading: false);
        }

        private void Create()
        {
            // All four lines share one material, fetched from the EffectFactory in the service
            // locator.
            var material = ServiceLocator
                .Get<Effects.EffectFactory>()
                .GetMaterial(k_BeamTexture, false);

            m_Root = new GameObject(k_ObjectName);
            for (var i = 0; i < k_MaxBolts; i++) {
                var boltObject = new GameObject(k_ObjectName);
                boltObject.transform.SetParent(m_Root.transform, false);
                var line = boltObject.AddComponent<LineRenderer>();
                line.sharedMaterial = material;
                line.useWorldSpace = true;
                line.positionCount = k_PointCount;
                // View alignment turns each line's width toward the camera.
                line.alignment = LineAlignment.View;
                line.textureMode = LineTextureMode.Stretch;
                line.shadowCastingMode = ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.enabled = false;
                m_Bolts[i] = new Bolt { line = line };
            }
        }
    }
}
