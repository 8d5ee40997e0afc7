using Unity.Netcode;
using UnityEngine;
using Synotia.JediArena.Runtime.ChatManagement;
using Synotia.JediArena.Runtime.ConnectionManagement;
using Synotia.JediArena.Runtime.ConsoleManagement;
using Synotia.JediArena.Runtime.Game.Camera;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Networked;
using Synotia.JediArena.Runtime.SettingsManagement;

namespace Synotia.JediArena.Runtime.ApplicationLifecycle
{
    /// <summary>
    /// The match's part of the start: the scene network objects (the game state with its round
    /// flow and the combat world on the game model, the command and chat bridges), the player
    /// prefab, and on a client the game and chat applications, shown while in a match, and the
    /// console.
    /// </summary>
    public partial class ApplicationEntryPoint
    {
        const string k_PrefabHolderName = "NetworkPrefabs";
        const string k_PlayerPrefabName = "Player";
        const string k_PlayerLayerName = "Player";
        const string k_CameraRigName = "CameraRig";
        const string k_VisualRootName = "VisualRoot";

        GameApplication m_Game;
        ChatManager m_Chat;

        partial void BuildMatch(MetagameApplication metagame)
        {
            NetworkManager network = ConnectionManager.NetworkManager;
            // The hosting state's approval creates a player object once a player prefab is set.
            network.NetworkConfig.PlayerPrefab = BuildPlayerPrefab();
            network.OnClientConnectedCallback += OnClientConnected;
            AddNetworkObject<NetworkedCommandBridge>();
            AddNetworkObject<NetworkedChatBridge>();
            m_Game = BuildGame(metagame != null);
            if (metagame == null)
                return;

            m_Chat = BuildChat();
            BuildConsole();
            metagame.EventManager.AddListener<MatchEnteredEvent>(OnMatchEntered);
            ConnectionManager.EventManager.AddListener<ConnectionEvent>(OnConnectionEvent);
        }

        /// <summary>
        /// The player's template, kept active under an inactive holder so it never wakes itself;
        /// every player is a clone of it, on the server and on the clients.
        /// </summary>
        GameObject BuildPlayerPrefab()
        {
            GameObject holder = new GameObject(k_PrefabHolderName);
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);

            GameObject player = new GameObject(k_PlayerPrefabName) { layer = LayerMask.NameToLayer(k_PlayerLayerName) };
            player.transform.SetParent(holder.transform, false);
            player.AddComponent<NetworkObject>();
            // The model view finds the node its model hangs under by name.
            GameObject visualRoot = new GameObject(k_VisualRootName);
            visualRoot.transform.SetParent(player.transform, false);
            // Brings the character state, the model view, the body box and the entity number.
            player.AddComponent<NetworkedPlayerCharacter>();
            ClientPlayerCharacter client = player.AddComponent<ClientPlayerCharacter>();
            player.AddComponent<SaberBladeView>();

            // The rig carries the cameras; the client switches it on for its own player only.
            GameObject rig = new GameObject(k_CameraRigName);
            rig.transform.SetParent(player.transform, false);
            Assign(client, "m_CameraSwitcher", rig.AddComponent<CameraSwitcher>());
            Assign(client, "m_AimCameraController", rig.AddComponent<AimCameraController>());
            return player;
        }

        /// <summary>A scene network object under this one, spawned by the server, bound by path on clients.</summary>
        T AddNetworkObject<T>() where T : NetworkBehaviour
        {
            GameObject go = new GameObject(typeof(T).Name);
            go.transform.SetParent(transform, false);
            go.AddComponent<NetworkObject>();
            return go.AddComponent<T>();
        }

        /// <summary>
        /// The model's object is the match's scene network object, the game state first: the round
        /// flow and the combat world beside it find it there, and so do the controllers. The
        /// dedicated server has no screens or controllers.
        /// </summary>
        GameApplication BuildGame(bool withScreens)
        {
            GameObject root = new GameObject(nameof(GameApplication));
            root.SetActive(false);
            root.transform.SetParent(transform, false);
            GameApplication game = root.AddComponent<GameApplication>();

            GameModel model = AddChild<GameModel>(root.transform);
            model.gameObject.AddComponent<NetworkObject>();
            model.gameObject.AddComponent<NetworkedGameState>();
            model.gameObject.AddComponent<RoundFlowStateMachine>();
            model.gameObject.AddComponent<NetworkedCombatWorld>();

            if (withScreens)
            {
                GameView view = AddChild<GameView>(root.transform);
                AddScreen<GameMenuView>(view.transform, "GameMenuView", false);
                AddScreen<MatchView>(view.transform, "MatchView", false);
                AddScreen<ScoreboardView>(view.transform, "ScoreboardView", false);
                // The game menu opens its own options and force screens.
                AddScreen<OptionsView>(view.transform, "OptionsView", false);
                AddScreen<ForceConfigView>(view.transform, "ForceConfigView", false);

                AddChild<GameController>(root.transform);
                AddChild<GameMenuController>(root.transform);
                AddChild<MatchController>(root.transform);
                AddChild<OptionsController>(root.transform);
                AddChild<ForceConfigController>(root.transform);
            }
            root.SetActive(true);
            return game;
        }

        ChatManager BuildChat()
        {
            GameObject root = new GameObject(nameof(ChatManager));
            root.SetActive(false);
            root.transform.SetParent(transform, false);
            ChatManager chat = root.AddComponent<ChatManager>();
            AddChild<ChatModel>(root.transform);
            AddScreen<ChatView>(root.transform, "ChatView", false);
            AddChild<ChatController>(root.transform);
            root.SetActive(true);
            return chat;
        }

        /// <summary>
        /// The client's console, up in the menus and in a match alike: its view shows and hides its
        /// own panel; the command bridge brings the server's replies to it.
        /// </summary>
        void BuildConsole()
        {
            GameObject root = new GameObject(nameof(ConsoleManager));
            root.SetActive(false);
            root.transform.SetParent(transform, false);
            root.AddComponent<ConsoleManager>();
            AddChild<ConsoleModel>(root.transform);
            AddScreen<ConsoleView>(root.transform, "ConsoleView", true);
            AddChild<ConsoleController>(root.transform);
            root.SetActive(true);
        }

        /// <summary>On the server a joining player's character takes the name and skin its client sent.</summary>
        void OnClientConnected(ulong clientId)
        {
            NetworkManager network = ConnectionManager.NetworkManager;
            if (!network.IsServer)
                return;
            NetworkObject player = network.SpawnManager.GetPlayerNetworkObject(clientId);
            HostingState hosting = ConnectionManager.m_Hosting;
            if (player == null || !hosting.PlayerNames.TryGetValue(clientId, out string playerName))
                return;
            hosting.PlayerSkins.TryGetValue(clientId, out string skinName);
            player.GetComponent<NetworkedPlayerCharacter>().ServerSetIdentity(playerName, skinName);
        }

        void OnMatchEntered(MatchEnteredEvent evt) => ShowMatch(true);

        void OnConnectionEvent(ConnectionEvent evt)
        {
            if (evt.status != ConnectStatus.Success)
                ShowMatch(false);
        }

        /// <summary>
        /// In a match the HUD, the scoreboard (hidden until asked for) and the chat are up; the
        /// game menu opens on its key. Leaving the match closes them all.
        /// </summary>
        void ShowMatch(bool isInMatch)
        {
            GameView view = m_Game.View;
            view.Match.gameObject.SetActive(isInMatch);
            view.Scoreboard.gameObject.SetActive(isInMatch);
            m_Chat.View.gameObject.SetActive(isInMatch);
            if (isInMatch)
                return;
            view.Menu.gameObject.SetActive(false);
            m_Game.Model.MenuVisible = false;
        }
    }
}
