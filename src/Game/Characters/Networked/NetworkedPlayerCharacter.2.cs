using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Unity.Netcode;

namespace Synotia.JediArena.Runtime.Game.Characters.Networked
{
    /// <summary>
    /// The receiving halves of the owner's command stream and of the server's owner snapshot.
    /// </summary>
    public partial class NetworkedPlayerCharacter
    {
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void SubmitCommandRpc(PlayerCommand command)
        {
            // A full queue drops the new command, so a flooding client cannot grow it past 64.
            if (m_CommandQueue.Count < k_MaxQueuedCommands)
                m_CommandQueue.Enqueue(command);
        }

        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        void OwnerSnapshotRpc(PlayerStateSnapshot snapshot)
        {
            OnOwnerSnapshot?.Invoke(snapshot.state);
        }
    }
}
