// Stand-in for the Unity engine's networking library: NetworkBehaviour, the base of networked scripts.
namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
    }
}
