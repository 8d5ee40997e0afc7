/*
 * Gathers the sub-models assigned in the Inspector and exposes the client-connecting and
 * player-data models read-only inside the assembly.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime
{
    public class MetagameModel : Model<MetagameApplication>
    {
        [SerializeField] ClientConnectingModel m_ClientConnectingModel;
        [SerializeField] PlayerDataModel m_PlayerDataModel;

        internal ClientConnectingModel ClientConnecting => m_ClientConnectingModel;
        internal PlayerDataModel PlayerData => m_PlayerDataModel;
    }
}
