// Stand-in for the networking library: NetworkTransform, which replicates a transform from the server to the clients.
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        readonly NetworkVariable<Vector3> m_Position = new NetworkVariable<Vector3>();
        readonly NetworkVariable<Quaternion> m_Rotation = new NetworkVariable<Quaternion>(Quaternion.identity);

        public override void OnNetworkSpawn() => Sync();

        void LateUpdate()
        {
            if (IsSpawned)
                Sync();
        }

        void Sync()
        {
            if (IsServer)
            {
                m_Position.Value = transform.position;
                m_Rotation.Value = transform.rotation;
            }
            else
                transform.SetPositionAndRotation(m_Position.Value, m_Rotation.Value);
        }
    }
}
