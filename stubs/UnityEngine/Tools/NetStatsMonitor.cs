// Stand-in for the multiplayer tools package: the runtime network stats monitor as a plain holder of its visibility; nothing is drawn.
namespace Unity.Multiplayer.Tools.NetStatsMonitor
{
    public class RuntimeNetStatsMonitor : UnityEngine.MonoBehaviour
    {
        public bool Visible { get; set; } = true;
    }
}
