/*
 * Drives an effects system from Unity's frame loop. Each frame it turns real time elapsed since
 * Initialize into whole milliseconds and advances the system's clock only when that value moved
 * forward. It then feeds in the active camera's pose and fires any due repeating effects.
 * Initialize must come first, since BeginFrame and LateUpdate return early without a system.
 * BeginFrame runs at most once per frame, so outside callers and LateUpdate can both call it.
 * Repeating effects are addressed by integer handles and their entries are recycled through a
 * pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    using Camera = UnityEngine.Camera;
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(k_ExecutionOrder)]
    internal sealed class FxRunner : MonoBehaviour
    {
        /// <summary>
        /// A repeating effect that either reads a followed transform's position and forward on each
        /// firing or plays at a fixed origin and axis.
        /// </summary>
        private sealed class LoopEntry
        {
            public int Handle;
            public int EffectId;
            public int Interval;
            public int NextTime;
            public Transform Follow;
            /// <summary>
            /// Separates a destroyed follow target, which Unity compares equal to null, from a loop
            /// that never had one.
            /// </summary>
            public bool HasFollow;
            public Vector3 Origin;
            public FxAxis Axis;
        }

        private const int k_ExecutionOrder = 10000;
        private const double k_MillisecondsPerSecond = 1000.0;
        private const float k_SecondsPerMillisecond = 0.001f;

        private FxSystem m_System;
        private FxRenderer m_Renderer;
        private UnityFxWorld m_World;
        private double m_StartTime;
        /// <summary>
        /// Starts at -1 so the first call is never mistaken for a frame already begun.
        /// </summary>
        private int m_BegunFrame = -1;
        private bool m_IsAdvancing;
        private Camera m_Camera;
        private Camera[] m_CameraBuffer = new Camera[4];
        private readonly List<LoopEntry> m_Loops = new List<LoopEntry>();
        private readonly Stack<LoopEntry> m_LoopPool = new Stack<LoopEntry>();
        private int m_NextLoopHandle = 1;

        public void Initialize(FxSystem system, FxRenderer renderer, UnityFxWorld world)
        {
            m_System = system;
            m_Renderer = renderer;
            m_World = world;
            m_StartTime = Time.timeAsDouble;
        }

        public void BeginFrame()
        {
            if (m_System == null || m_BegunFrame == Time.frameCount)
                return;

            m_BegunFrame = Time.frameCount;
            // Truncates to milliseconds: 2.3456 s elapsed gives 2345.
            int targetTime = (int)((Time.timeAsDouble - m_StartTime) * k_MillisecondsPerSecond);
            // When the value did not move, for example two frames inside one millisecond, the
            // clock, view and loops are left untouched this frame.
            m_IsAdvancing = targetTime > m_System.Time;
            // The previous view origin and axis are passed here; the camera's current pose is
            // applied later by AdjustPos in LateUpdate.
            if (m_IsAdvancing)
                m_System.AdjustTime_Pos(targetTime, m_System.ViewOrigin, m_System.ViewAxis0);
        }

        private void LateUpdate()
        {
            if (m_System == null)
                return;

            BeginFrame();
            Camera camera = GetCamera();
            Transform cameraTransform = camera != null ? camera.transform : null;
            // The renderer receives a horizontal field of view, or 90 degrees when no camera is
            // found.
            float fieldOfView = camera != null ? Camera.VerticalToHorizontalFieldOfView(camera.fieldOfView, camera.aspect) : 90f;
            // Clock converted back to seconds: 2345 ms becomes 2.345.
            m_Renderer.BeginFrame(cameraTransform, fieldOfView, m_System.Time * k_SecondsPerMillisecond);

            if (m_IsAdvancing)
            {
                // Positions and directions are converted to the effect system's coordinates; with
                // no camera the view sits at zero, looking along +X.
                Vector3 origin = cameraTransform != null ? FxMath.ToQuakePoint(cameraTransform.position) : Vector3.zero;
                Vector3 axis0 = cameraTransform != null ? FxMath.ToQuakeDirection(cameraTransform.forward) : new Vector3(1.0f, 0.0f, 0.0f);
                m_System.AdjustPos(origin, axis0);
                RunLoops();
            }

            // Runs every frame, with a flag telling whether time advanced.
            m_System.Scheduler.AddScheduledEffects(m_IsAdvancing);
            m_Renderer.EndFrame();
        }

        private void OnDestroy()
        {
            m_Renderer?.Dispose();
            m_World?.Dispose();
        }

        public int StartLoop(int effectId, Transform follow, Vector3 origin, FxAxis axis, int intervalMs)
        {
            LoopEntry entry = m_LoopPool.Count > 0 ? m_LoopPool.Pop() : new LoopEntry();
            entry.Handle = m_NextLoopHandle++;
            entry.EffectId = effectId;
            // Zero or negative intervals become 1 ms.
            entry.Interval = Math.Max(1, intervalMs);
            // Due immediately, so the first firing happens on the next advancing frame.
            entry.NextTime = m_System.Time;
            entry.Follow = follow;
            entry.HasFollow = follow != null;
            entry.Origin = origin;
            entry.Axis = axis;
            m_Loops.Add(entry);
            return entry.Handle;
        }

        /// <summary>
        /// Handles only increase, so the first match is the only one; an unknown handle does
        /// nothing.
        /// </summary>
        public void StopLoop(int handle)
        {
            for (int index = 0; index < m_Loops.Count; index++)
            {
                if (m_Loops[index].Handle != handle)
                    continue;

                RemoveLoopAt(index);
                return;
            }
        }

        public void StopAllLoops()
        {
            // Walks backwards so removals do not shift the entries still to visit.
            for (int index = m_Loops.Count - 1; index >= 0; index--)
                RemoveLoopAt(index);
        }

        public void ResetWorld()
        {
            m_World?.Dispose();
        }

        private void RunLoops()
        {
            int time = m_System.Time;
            // Backwards for the same reason, since dead followers are removed mid-loop.
            for (int index = m_Loops.Count - 1; index >= 0; index--)
            {
                LoopEntry entry = m_Loops[index];
                if (entry.HasFollow && entry.Follow == null)
                {
                    RemoveLoopAt(index);
                    continue;
                }

                if (time < entry.NextTime)
                    continue;

                // Measured from the current time, so missed intervals are not caught up: interval
                // 100, due at 1000, reached at 1250, fires once and is next due at 1350.
                entry.NextTime = time + entry.Interval;
                if (entry.HasFollow)
                {
                    Vector3 axis = FxMath.ToQuakeDirection(entry.Follow.forward);
                    m_System.Scheduler.PlayEffect(entry.EffectId, FxMath.ToQuakePoint(entry.Follow.position), axis);
                }
                else
                {
                    m_System.Scheduler.PlayEffect(entry.EffectId, entry.Origin, entry.Axis, -1);
                }
            }
        }

        private void RemoveLoopAt(int index)
        {
            LoopEntry entry = m_Loops[index];
            // Drops the transform reference before the entry goes back to the pool.
            entry.Follow = null;
            m_Loops.RemoveAt(index);
            m_LoopPool.Push(entry);
        }

        private Camera GetCamera()
        {
            // A cached camera is reused while it stays active and enabled.
            if (m_Camera != null && m_Camera.isActiveAndEnabled)
                return m_Camera;

            m_Camera = null;
            int cameraCount = Camera.allCamerasCount;
            // The buffer grows to fit every camera and is never shrunk.
            if (cameraCount > m_CameraBuffer.Length)
                m_CameraBuffer = new Camera[cameraCount];

            cameraCount = Camera.GetAllCameras(m_CameraBuffer);
            for (int index = 0; index < cameraCount; index++)
            {
                // Picks the first camera with no render texture, one that draws to the screen, and
                // clears every slot so the buffer keeps no camera references.
                if (m_Camera == null && m_CameraBuffer[index].targetTexture == null)
                    m_Camera = m_CameraBuffer[index];
                m_CameraBuffer[index] = null;
            }

            return m_Camera;
        }
    }
}
