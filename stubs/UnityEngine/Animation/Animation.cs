// Stand-in for the Unity engine: animators, clips, masks and playable graphs as plain holders of their wiring, times and weights; nothing is played.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
    }

    public sealed class AnimationClip : Object
    {
        /// <summary>Seconds; set by whoever builds the clip (no curves here).</summary>
        public float length { get; set; }
    }

    public sealed class AvatarMask : Object
    {
        string[] m_Paths = Array.Empty<string>();
        bool[] m_Active = Array.Empty<bool>();

        public int transformCount
        {
            get => m_Paths.Length;
            set
            {
                Array.Resize(ref m_Paths, value);
                Array.Resize(ref m_Active, value);
            }
        }

        public void SetTransformPath(int index, string path) => m_Paths[index] = path;
        public string GetTransformPath(int index) => m_Paths[index];
        public void SetTransformActive(int index, bool value) => m_Active[index] = value;
        public bool GetTransformActive(int index) => m_Active[index];
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    /// <summary>One node of a graph: its inputs with their weights, time, speed and what it holds.</summary>
    public sealed class PlayableHandle
    {
        internal Graph m_Graph;
        internal PlayableHandle[] m_Inputs;
        internal float[] m_Weights;
        internal double m_Time;
        internal double m_Speed = 1.0;
        internal AnimationClip m_Clip;
        internal readonly Dictionary<uint, AvatarMask> m_LayerMasks = new Dictionary<uint, AvatarMask>();
        internal bool m_Destroyed;

        internal PlayableHandle(Graph graph, int inputCount)
        {
            m_Graph = graph;
            m_Inputs = new PlayableHandle[inputCount];
            m_Weights = new float[inputCount];
            graph.m_Nodes.Add(this);
        }

        internal bool IsValid => !m_Destroyed && m_Graph != null && !m_Graph.m_Destroyed;
    }

    internal sealed class Graph
    {
        internal readonly List<PlayableHandle> m_Nodes = new List<PlayableHandle>();
        internal DirectorUpdateMode m_UpdateMode = DirectorUpdateMode.GameTime;
        internal bool m_Playing;
        internal bool m_Destroyed;
    }

    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    public struct PlayableGraph
    {
        Graph m_Graph;

        /// <summary>
        /// The name is dropped in this stub, unlike Unity, which keeps it as the graph's name for
        /// its debugging tools.
        /// </summary>
        public static PlayableGraph Create(string name = null) => new PlayableGraph { m_Graph = new Graph() };

        internal Graph graph => m_Graph;

        public bool IsValid() => m_Graph != null && !m_Graph.m_Destroyed;
        public bool IsPlaying() => IsValid() && m_Graph.m_Playing;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => m_Graph.m_UpdateMode = value;
        public DirectorUpdateMode GetTimeUpdateMode() => m_Graph.m_UpdateMode;
        public void Play() => m_Graph.m_Playing = true;

        /// <summary>Advances every playable's time by deltaTime times its speed.</summary>
        public void Evaluate(float deltaTime = 0f)
        {
            foreach (var node in m_Graph.m_Nodes)
                if (!node.m_Destroyed)
                    node.m_Time += deltaTime * node.m_Speed;
        }

        public void Destroy()
        {
            m_Graph.m_Destroyed = true;
            m_Graph.m_Nodes.Clear();
        }

        /// <summary>Plugs source into destination's input port (the port must be free).</summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            // sourceOutputPort is ignored in this stub, unlike Unity, where it chooses which
            // output of the source is connected.
            var dest = destination.GetHandle();
            if (dest.m_Inputs[destinationInputPort] != null)
                return false;
            dest.m_Inputs[destinationInputPort] = source.GetHandle();
            return true;
        }
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle()?.IsValid == true;

        public static void Destroy<U>(this U playable) where U : struct, IPlayable
        {
            var h = playable.GetHandle();
            h.m_Destroyed = true;
            h.m_Graph.m_Nodes.Remove(h);
        }

        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().m_Time = value;
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().m_Time;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().m_Speed = value;
        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().m_Speed;
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable => playable.GetHandle().m_Weights[inputIndex] = weight;
        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable => playable.GetHandle().m_Weights[inputIndex];
        public static void DisconnectInput<U>(this U playable, int inputPort) where U : struct, IPlayable => playable.GetHandle().m_Inputs[inputPort] = null;
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        PlayableHandle m_Handle;

        public PlayableHandle GetHandle() => m_Handle;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) =>
            new AnimationClipPlayable { m_Handle = new PlayableHandle(graph.graph, 0) { m_Clip = clip } };

        public AnimationClip GetAnimationClip() => m_Handle.m_Clip;
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        PlayableHandle m_Handle;

        public PlayableHandle GetHandle() => m_Handle;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) =>
            new AnimationMixerPlayable { m_Handle = new PlayableHandle(graph.graph, inputCount) };
    }

    public struct AnimationLayerMixerPlayable : IPlayable
    {
        PlayableHandle m_Handle;

        public PlayableHandle GetHandle() => m_Handle;

        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0) =>
            new AnimationLayerMixerPlayable { m_Handle = new PlayableHandle(graph.graph, inputCount) };

        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask) => m_Handle.m_LayerMasks[layerIndex] = mask;
    }

    public struct AnimationPlayableOutput
    {
        PlayableHandle m_Handle;

        public string name { get; private set; }
        public Animator target { get; private set; }

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) =>
            new AnimationPlayableOutput { m_Handle = new PlayableHandle(graph.graph, 1), name = name, target = target };

        /// <summary>The source is kept as the output's one input.</summary>
        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable => m_Handle.m_Inputs[0] = value.GetHandle();
    }
}
