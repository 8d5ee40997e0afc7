/*
 * Spawns glass shards and thrown debris chunks through an owning FxSystem, which supplies the
 * random source, the world for sounds, the renderer for models and shaders, and the local-entity
 * spawner. GlassShatter cuts a four-corner pane into a grid of jittered quads and spawns each one
 * as a falling poly. A shard's release delay grows with its distance from the damage point.
 * GlassShatter_Old and CreateDebris instead throw chunk models scattered over a bounding box. The
 * jitter tables are filled once at construction, and the glass sound and shard shader are
 * registered on first use.
 */
using System;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>JK2 fx_MainSystem.cpp CFxSystem glass/debris code.</summary>
    public sealed class FxWorldEffects
    {
        private const string k_GlassBreakSound = "sound/effects/glassbreak1.wav";
        private const string k_GlassShardShader = "gfx/misc/test_crackle";
        /// <summary>
        /// Only the first 20 rows and columns of the 21x21 jitter tables are filled, and OffsetX
        /// and OffsetZ never read past this size.
        /// </summary>
        private const int k_OffsetTableSize = 20;
        private const float k_TimeDecaySlow = 0.1f;
        private const float k_TimeDecayMed = 0.04f;
        private const float k_TimeDecayFast = 0.009f;
        private const int k_ShardLife = 6000;
        private const int k_ShardFlags = 0x0A000004;

        private readonly FxSystem m_System;
        private readonly float[,] m_OffX = new float[21, 21];
        private readonly float[,] m_OffZ = new float[21, 21];
        /// <summary>
        /// These scratch buffers are shared by every quad of every call, and each quad overwrites
        /// their contents.
        /// </summary>
        private readonly Vector3[] m_SubVerts = new Vector3[4];
        private readonly Vector2[] m_BiPoints = new Vector2[4];
        private readonly Vector3[] m_QuadVerts = new Vector3[4];
        private readonly int[] m_ChunkModels = new int[6];
        private int m_GlassBreakSound;
        private int m_GlassShardShader;
        /// <summary>
        /// This is set once EnsureRegistered has asked for the sound and shader handles, and it is
        /// never cleared.
        /// </summary>
        private bool m_IsRegistered;

        internal FxWorldEffects(FxSystem system)
        {
            m_System = system;
            // The jitter tables are filled here, so the FxSystem random source must already work
            // when the constructor runs.
            InitGlass();
        }

        public void GlassShatter(Vector3[] verts, Vector3 normal, Vector3 dmgPt, Vector3 dmgDir, float dmgRadius, int maxShards)
        {
            // Fewer than four corners can't form the pane that CalcBiLerp indexes, so the call is
            // silently dropped; any corners past index 3 are ignored.
            if (verts == null || verts.Length < 4)
                return;

            DoGlass(verts, normal, dmgPt, dmgDir, dmgRadius, maxShards);
        }

        public void GlassShatter_Old(Vector3 org, Vector3 mins, Vector3 maxs)
        {
            // This path plays the glass sound itself, so the handle must be registered first.
            EnsureRegistered();

            m_System.World.PlaySound(org, m_GlassBreakSound);
            // Model 0 with kind Glass makes ThrowDebris pick a random glass chunk model for each
            // chunk, and 254 is passed through as the start alpha.
            ThrowDebris(org, mins, maxs, 0, 0, FxDebrisKind.Glass, 254);
        }

        public void CreateDebris(Vector3 org, Vector3 mins, Vector3 maxs, int debrissound, int debrismodel)
        {
            // A negative value is read as an FxDebrisKind, so a model of that kind is picked for
            // each chunk. A non-negative value is a model handle used for every chunk, with kind 0
            // selecting it.
            if (debrismodel < 0)
                ThrowDebris(org, mins, maxs, debrissound, 0, (FxDebrisKind)debrismodel, 0);
            else
                ThrowDebris(org, mins, maxs, debrissound, debrismodel, (FxDebrisKind)0, 0);
        }

        /// <summary>
        /// Each result is the mean point-to-line distance |a×b|/|a|. Width averages corners 1 and 2
        /// measured from the 0–3 edge, and height averages corners 2 and 3 measured from the 0–1
        /// edge. For example, corners (0,0),(100,0),(100,50),(0,50) give width 100 and height 50.
        /// Both edges must have nonzero length.
        /// </summary>
        public static void CalcHeightWidth(Vector3[] verts, out float height, out float width)
        {
            Vector3 v = verts[3] - verts[0];
            width = Vector3.Cross(v, verts[1] - verts[0]).magnitude / v.magnitude;
            width += Vector3.Cross(v, verts[2] - verts[0]).magnitude / v.magnitude;
            width *= 0.5f;

            v = verts[1] - verts[0];
            height = Vector3.Cross(v, verts[2] - verts[0]).magnitude / v.magnitude;
            height += Vector3.Cross(v, verts[3] - verts[0]).magnitude / v.magnitude;
            height *= 0.5f;
        }

        /// <summary>
        /// Bilinear map from pane coordinates to world space: uv.x runs from corner 0 toward 1 and
        /// from 3 toward 2, and uv.y runs from the 0–1 edge to the 3–2 edge. So (0,0) is corner 0,
        /// (1,1) is corner 2, and values outside 0..1 extrapolate.
        /// </summary>
        public static Vector3 CalcBiLerp(Vector3[] verts, Vector2 uv)
        {
            Vector3 v1 = verts[0] * (1f - uv.x) + uv.x * verts[1];
            Vector3 v2 = verts[3] * (1f - uv.x) + uv.x * verts[2];
            return v1 * (1f - uv.y) + uv.y * v2;
        }

        /// <summary>
        /// Each entry is crandom()*0.03, an offset in pane units. m_OffZ is written transposed, but
        /// both indices cover the same 0..19 range, so every cell is still filled.
        /// </summary>
        private void InitGlass()
        {
            for (int j = 0; j < k_OffsetTableSize; j++)
            {
                for (int i = 0; i < k_OffsetTableSize; i++)
                {
                    m_OffX[i, j] = m_System.Random.crandom() * 0.030f;
                    m_OffZ[j, i] = m_System.Random.crandom() * 0.030f;
                }
            }
        }

        private void DoGlass(Vector3[] verts, Vector3 normal, Vector3 dmgPt, Vector3 dmgDir, float dmgRadius, int maxShards)
        {
            EnsureRegistered();

            FxRandom random = m_System.Random;
            int shardCount = 0;
            float height;
            float width;
            CalcHeightWidth(verts, out height, out width);
            m_System.World.PlaySound(dmgPt, m_GlassBreakSound);

            float heightFrac;
            int mxHeight;
            float timeDecay;
            // Taller panes get finer rows and more jittered rows: below 100 units the row step is
            // 0.2 with jitter up to row 5, above 220 it is 0.05 up to row 20, and otherwise 0.1 up
            // to row 10.
            if (height < 100f)
            {
                heightFrac = 0.2f;
                mxHeight = 5;
                timeDecay = k_TimeDecaySlow;
            }
            else if (height > 220f)
            {
                heightFrac = 0.05f;
                mxHeight = 20;
                timeDecay = k_TimeDecayFast;
            }
            else
            {
                heightFrac = 0.1f;
                mxHeight = 10;
                timeDecay = k_TimeDecayMed;
            }

            // The column step shrinks as the pane widens and is floored at 0.01, while mxWidth is
            // at least 5. For example, width 500 gives a step of 0.25-0.1=0.15 and mxWidth 100,
            // and the table size still limits jitter to columns 1 to 19.
            float shardWidthFrac = 0.25f - width * 0.0002f;
            int mxWidth = (int)(width * 0.2f);
            // The chosen decay is averaged with the fast one, so a short pane's 0.1 becomes
            // (0.1+0.009)/2 = 0.0545.
            timeDecay = (timeDecay + k_TimeDecayFast) * 0.5f;
            if (shardWidthFrac < 0.01f)
                shardWidthFrac = 0.01f;
            if (mxWidth < 5)
                mxWidth = 5;

            int r = 0;
            // r and c count grid rows and columns. A quad's corner reads the same table cell as
            // the matching corner of its neighbour, so the jittered shards tile without gaps. Row
            // 0 and column 0 are never jittered, which keeps the pane's starting edges straight.
            for (float h = 0f; h < 1f; h += heightFrac)
            {
                int c = 0;
                for (float w = 0f; w < 1f; w += shardWidthFrac)
                {
                    m_BiPoints[0] = new Vector2(OffsetX(w, r, c, mxWidth), OffsetZ(h, c, r, mxHeight));
                    m_BiPoints[1] = new Vector2(OffsetX(w, r, c + 1, mxWidth) + shardWidthFrac, OffsetZ(h, c + 1, r, mxHeight));
                    m_BiPoints[2] = new Vector2(OffsetX(w, r + 1, c + 1, mxWidth) + shardWidthFrac, OffsetZ(h, c + 1, r + 1, mxHeight) + heightFrac);
                    m_BiPoints[3] = new Vector2(OffsetX(w, r + 1, c, mxWidth), OffsetZ(h, c, r + 1, mxHeight) + heightFrac);

                    for (int i = 0; i < 4; i++)
                        m_SubVerts[i] = CalcBiLerp(verts, m_BiPoints[i]);

                    // The delay is the squared distance of corner 0 from the damage point times
                    // timeDecay, minus up to 32 at random, minus the squared damage radius. For
                    // example, 100 units away with decay 0.0545 gives 545, less 0..32, less 100
                    // for radius 10, which is about 413–445.
                    float len = (m_SubVerts[0] - dmgPt).sqrMagnitude * timeDecay - random.random() * 32f;
                    len -= dmgRadius * dmgRadius;

                    bool stick;
                    int time;
                    // Shards that land at 1 or below fall at once with time 0, and DoGlassQuad
                    // also pushes them along dmgDir; the others stick and get up to 200 extra at
                    // random.
                    if (len > 1f)
                    {
                        stick = true;
                        time = (int)(len + random.random() * 200f);
                    }
                    else
                    {
                        stick = false;
                        time = 0;
                    }

                    DoGlassQuad(m_SubVerts, m_BiPoints, stick, time, dmgDir);
                    shardCount++;
                    // maxShards 0 means no limit; otherwise generation stops partway through the
                    // grid once that many quads have been spawned.
                    if (maxShards != 0 && shardCount >= maxShards)
                        return;

                    c++;
                }

                r++;
            }
        }

        private float OffsetX(float x, int row, int column, int mxWidth)
        {
            if (column > 0 && column < mxWidth && row < k_OffsetTableSize && column < k_OffsetTableSize)
                return x - m_OffX[row, column];
            return x;
        }

        /// <summary>
        /// Rows follow the same rule as OffsetX, checked against mxHeight, and this table is
        /// indexed [column,row].
        /// </summary>
        private float OffsetZ(float z, int column, int row, int mxHeight)
        {
            if (row > 0 && row < mxHeight && row < k_OffsetTableSize && column < k_OffsetTableSize)
                return z - m_OffZ[column, row];
            return z;
        }

        private void DoGlassQuad(Vector3[] p, Vector2[] uv, bool stick, int time, Vector3 dmgDir)
        {
            FxRandom random = m_System.Random;
            // Each shard gets a random sideways drift within ±12 and a slight downward start, and
            // loose shards add 0.3 times dmgDir.
            Vector3 velocity = new Vector3(random.crandom() * 12f, random.crandom() * 12f, -1f);
            if (!stick)
                velocity += 0.3f * dmgDir;

            // The downward pull along z is a random value from 600 to 700.
            Vector3 accel = new Vector3(0f, 0f, -(600f + random.random() * 100f));
            Vector3 color = Vector3.one;
            float width = random.random() * 0.2f + 0.15f;
            Vector3 rotDelta = new Vector3(random.crandom() * 40f, random.crandom() * 40f, 0f);

            for (int i = 0; i < 4; i++)
                m_QuadVerts[i] = p[i];

            m_System.FX_AddPoly(m_QuadVerts, uv, 4, velocity, accel, 0.15f, 0f, 85f, color, color, 0f, rotDelta,
                width, time, k_ShardLife, m_GlassShardShader, k_ShardFlags);
        }

        /// <summary>
        /// One chunk is thrown per 10 units of the box diagonal, rounding up. For example, a
        /// 30x40x0 box has a diagonal of 50 and yields 5 chunks, while a zero-size box yields none.
        /// </summary>
        private void ThrowDebris(Vector3 org, Vector3 mins, Vector3 maxs, int debrissound, int debrismodel, FxDebrisKind kind, int startalpha)
        {
            const float DebrisRate = 10f;

            FxRandom random = m_System.Random;
            Vector3 dif3 = maxs - mins;
            for (float dif = dif3.magnitude; dif > 0f; dif -= DebrisRate)
            {
                Vector3 vel = new Vector3(random.crandom() * 150f, random.crandom() * 150f, 150f + random.crandom() * 75f);
                int model = (int)kind == 0 ? debrismodel : PickDebrisModel(kind);

                // The half-extents are floored at 2 so RandomOffset still has a range to pick from
                // on flat or tiny boxes.
                Vector3 dif2 = dif3 * 0.5f;
                dif2.x = Mathf.Max(dif2.x, 2f);
                dif2.y = Mathf.Max(dif2.y, 2f);
                dif2.z = Mathf.Max(dif2.z, 2f);

                Vector3 k = org;
                k.x += RandomOffset(dif2.x);
                k.y += RandomOffset(dif2.y);
                k.z += RandomOffset(dif2.z);

                m_System.LocalEntities.ThrowChunk(k, vel, model, debrissound, startalpha);
            }
        }

        /// <summary>
        /// irand picks from 1 to the truncated 1.8*dif. Picks up to dif are negated and larger
        /// picks are shifted down by dif, so the result lies in about [-dif, 0.8*dif]. For example,
        /// with dif 10 a pick of 7 gives -7 and a pick of 15 gives 5.
        /// </summary>
        private float RandomOffset(float dif)
        {
            FxRandom random = m_System.Random;
            float offset = random.irand(1, (int)(dif * 0.9f * 2f));
            if (offset <= dif)
                return -offset;
            return offset - dif;
        }

        /// <summary>
        /// A numbered variant is chosen separately for each chunk. Rock maps pick 1 to small, pick
        /// 2 to medium and anything else to big, and any other kind gives model 0.
        /// </summary>
        private int PickDebrisModel(FxDebrisKind kind)
        {
            FxRandom random = m_System.Random;
            IFxRenderer r = m_System.Renderer;
            switch (kind)
            {
                case FxDebrisKind.Glass:
                    return r.RegisterModel("models/chunks/glass/glchunks_" + random.irand(1, 6));
                case FxDebrisKind.Wood:
                    return r.RegisterModel("models/chunks/generic/wood_" + random.irand(1, 3));
                case FxDebrisKind.Chunks:
                    return r.RegisterModel("models/chunks/generic/chunks_" + random.irand(1, 6));
                case FxDebrisKind.Rock:
                {
                    int pick = random.irand(1, 3);
                    switch (pick)
                    {
                        case 1: return r.RegisterModel("models/chunks/rock/rock_small");
                        case 2: return r.RegisterModel("models/chunks/rock/rock_med");
                        default: return r.RegisterModel("models/chunks/rock/rock_big");
                    }
                }
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The flag is set before the registration calls, so if one of them throws, registration is
        /// not tried again.
        /// </summary>
        private void EnsureRegistered()
        {
            if (m_IsRegistered)
                return;

            m_IsRegistered = true;
            m_GlassBreakSound = m_System.World.RegisterSound(k_GlassBreakSound);
            m_GlassShardShader = m_System.Renderer.RegisterShader(k_GlassShardShader);
        }
    }
}
