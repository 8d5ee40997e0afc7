using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Networked;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.ChatManagement
{
    /// <summary>
    /// Carries chat between the clients and the server: a client's message goes to the server's
    /// combat world, whose rules decide who hears it, and each receiver gets the line. The server
    /// also sends each joining client the message of the day and every client the kill feed.
    /// </summary>
    public class NetworkedChatBridge : NetworkBehaviour
    {
        const int k_MaxMessageLength = 256;
        const string k_ColorEscape = "^";

        /// <summary>Set on network spawn, and cleared on despawn only while it still points here.</summary>
        public static NetworkedChatBridge Instance { get; private set; }

        readonly List<ChatDelivery> m_Deliveries = new List<ChatDelivery>();

        public override void OnNetworkSpawn()
        {
            Instance = this;
            if (IsServer)
                NetworkManager.OnClientConnectedCallback += SendMotd;
        }

        public override void OnNetworkDespawn()
        {
            if (IsServer && NetworkManager != null)
                NetworkManager.OnClientConnectedCallback -= SendMotd;
            if (Instance == this)
                Instance = null;
        }

        // ---------------- CLIENT SIDE API ----------------

        internal void SendChatMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || message.Length > k_MaxMessageLength)
                return;
            SayRpc(message);
        }

        // ---------------- SERVER SIDE ----------------

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void SayRpc(string message, RpcParams rpcParams = default)
        {
            // Any client may invoke this RPC, so the client-side check is repeated here.
            if (string.IsNullOrWhiteSpace(message) || message.Length > k_MaxMessageLength)
                return;
            NetworkObject playerObject = NetworkManager.SpawnManager.GetPlayerNetworkObject(rpcParams.Receive.SenderClientId);
            ServerCombatWorld world = RoundFlowStateMachine.ServerWorld;
            if (playerObject == null || world == null
                || !playerObject.TryGetComponent(out NetworkedPlayerCharacter speaker))
                return;

            m_Deliveries.Clear();
            world.Say(speaker, null, SayMode.SAY_ALL, message, m_Deliveries);
            foreach (ChatDelivery delivery in m_Deliveries)
            {
                NetworkedPlayerCharacter receiver = FindCharacter(delivery.clientNum);
                // Practice targets are server-side players and hear nothing.
                if (receiver == null || receiver.IsLocalClient)
                    continue;
                ChatMessageRpc(delivery.name, k_ColorEscape + delivery.color + delivery.message,
                    RpcTarget.Single(receiver.OwnerClientId, RpcTargetUse.Temp));
            }
        }

        static NetworkedPlayerCharacter FindCharacter(int clientNum)
        {
            foreach (NetworkedPlayerCharacter character in NetworkedPlayerCharacter.Spawned)
            {
                if (character.EntityNumber == clientNum)
                    return character;
            }
            return null;
        }

        void SendMotd(ulong clientId)
        {
            string motd = ServiceLocator.Get<ServerConfigurationLoader>()?.Configuration.sv_motd;
            if (!string.IsNullOrEmpty(motd) && clientId != NetworkManager.ServerClientId)
                MotdRpc(motd, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        /// <summary>
        /// Every client gets the obituary's parts; the means of death travels by its name.
        /// </summary>
        public void BroadcastKillFeed(string killerName, string victimName, string meansOfDeath)
        {
            KillFeedRpc(killerName ?? string.Empty, victimName ?? string.Empty, meansOfDeath ?? string.Empty);
        }

        // ---------------- CLIENT SIDE ----------------

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void ChatMessageRpc(string senderName, string message, RpcParams rpcParams)
        {
            ChatManager chat = ChatManager.Instance;
            if (chat != null)
                chat.Broadcast(new ChatMessageReceivedEvent { senderName = senderName, message = message });
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void MotdRpc(string message, RpcParams rpcParams)
        {
            ChatManager chat = ChatManager.Instance;
            if (chat != null)
                chat.Broadcast(new MotdReceivedEvent { message = message });
        }

        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        void KillFeedRpc(string killerName, string victimName, string meansOfDeath)
        {
            GameApplication game = GameApplication.Instance;
            if (game != null)
                game.Broadcast(new KillFeedReceivedEvent { killerName = killerName, victimName = victimName, meansOfDeath = meansOfDeath });
        }
    }
}
