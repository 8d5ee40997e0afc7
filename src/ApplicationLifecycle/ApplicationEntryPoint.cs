using System.Reflection;
using Unity.Multiplayer.Tools.NetStatsMonitor;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.UIElements;
using Synotia.JediArena.Runtime.ConnectionManagement;
using Synotia.JediArena.Runtime.ConsoleManagement;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.EffectManagement;
using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.PlayerSkinManagement;
using Synotia.JediArena.Runtime.PrefabManagement;
using Synotia.JediArena.Runtime.SettingsManagement;
using Synotia.JediArena.Runtime.SoundManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using Synotia.JediArena.Runtime.ChatManagement;
using Synotia.JediArena.Runtime.Game.Camera;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Networked;

namespace Synotia.JediArena.Runtime.ApplicationLifecycle
{
    /// <summary>
    /// The game's start. Registers the services and builds, in code, what the scene holds: the
    /// applications with their model, view and controller objects, in the order BaseApplication
    /// needs (it takes the first of each kind among the children), and the views' documents.
    /// </summary>
    public class ApplicationEntryPoint : MonoBehaviour
    {
        const string k_UiFolder = "UI/";

        public static ApplicationEntryPoint Singleton { get; private set; }

        internal ConnectionManager ConnectionManager { get; private set; }

        /// <summary>The player's skin; LoadoutController.Awake reaches it, so it comes first.</summary>
        public PlayerSkinManager PlayerSkinManager { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Launch()
        {
            GameObject go = new GameObject(nameof(ApplicationEntryPoint));
            DontDestroyOnLoad(go);
            go.AddComponent<ApplicationEntryPoint>();
        }

        void Awake()
        {
            Singleton = this;
            RegisterServices();
            PlayerSkinManager = AddChild<PlayerSkinManager>(transform);
            BuildNetwork();
            // Started with -batchmode, the game is a dedicated server: no menus, a console on
            // standard input.
            if (Application.isBatchMode)
            {
                BuildMatch(null);
                StartDedicatedServer();
                return;
            }

            BuildMatch(BuildMetagame());
        }

        /// <summary>The application ends: the services drop their caches.</summary>
        void OnDestroy()
        {
            if (Singleton != this)
                return;
            ServiceLocator.ClearAll();
            Singleton = null;
        }

        static void RegisterServices()
        {
            SoundManager soundManager = new SoundManager();
            ServiceLocator.Register(soundManager);
            ServiceLocator.Register(new SoundPlayer(soundManager));
            ServiceLocator.Register(new PrefabManager());
            ServiceLocator.Register(new TextureManager());
            ServiceLocator.Register(new CharacterTables(new CharacterDataLoader()));
            ServiceLocator.Register(new ItemDataLoader());
            ServiceLocator.Register(new MapDataLoader());
            // The skins are read per model of the catalog.
            PlayerModelCatalog modelCatalog = new PlayerModelCatalog();
            ServiceLocator.Register(modelCatalog);
            ServiceLocator.Register(new SkinDefinitionLoader(modelCatalog));
            ServiceLocator.Register(new GametypeDefinitionLoader());
            ServiceLocator.Register(new ServerConfigurationLoader());
            ServiceLocator.Register(new EffectDataLoader());
            // Builds the effect system on its first effect.
            ServiceLocator.Register(new EffectFactory());
            // The network stats overlay that the game setting shows or hides; the applier finds it.
            GameObject netStats = new GameObject(nameof(RuntimeNetStatsMonitor));
            DontDestroyOnLoad(netStats);
            netStats.AddComponent<RuntimeNetStatsMonitor>();
            // The settings are read from disk here; the applier takes over the engine's values
            // first, then applies what was stored.
            ClientSettings settings = new ClientSettings();
            ServiceLocator.Register(settings);
            ClientSettingsApplier applier = new ClientSettingsApplier(settings, soundManager);
            ServiceLocator.Register(applier);
            applier.ApplyAll();
        }

        /// <summary>
        /// The NetworkManager with its transport and the ConnectionManager.
        /// </summary>
        void BuildNetwork()
        {
            GameObject go = new GameObject(nameof(NetworkManager));
            go.transform.SetParent(transform, false);
            NetworkManager network = go.AddComponent<NetworkManager>();
            go.AddComponent<UnityTransport>();
            ServerConfiguration config = ServiceLocator.Get<ServerConfigurationLoader>().Configuration;
            if (config.sv_tickrate > 0)
                network.NetworkConfig.TickRate = (uint)config.sv_tickrate;
            ConnectionManager = go.AddComponent<ConnectionManager>();
        }

        void StartDedicatedServer()
        {
            GameObject go = new GameObject(nameof(ServerCommandListener));
            go.transform.SetParent(transform, false);
            ServerCommandListener listener = go.AddComponent<ServerCommandListener>();
            ServiceLocator.Register(listener);
            listener.ListenToStandardInput();
            ServerConfiguration config = ServiceLocator.Get<ServerConfigurationLoader>().Configuration;
            ConnectionManager.StartServerIP(config.sv_ip, (ushort)config.sv_port);
        }

        /// <summary>
        /// Built inactive and switched on at the end, so every Awake sees the whole tree.
        /// MetagameModel comes before the models below it, MetagameView before the screens.
        /// </summary>
        MetagameApplication BuildMetagame()
        {
            GameObject root = new GameObject(nameof(MetagameApplication));
            root.SetActive(false);
            root.transform.SetParent(transform, false);
            MetagameApplication application = root.AddComponent<MetagameApplication>();

            MetagameModel model = AddChild<MetagameModel>(root.transform);
            ClientConnectingModel connecting = AddChild<ClientConnectingModel>(model.transform);
            PlayerDataModel playerData = AddChild<PlayerDataModel>(model.transform);
            Assign(model, "m_ClientConnectingModel", connecting);
            Assign(model, "m_PlayerDataModel", playerData);

            MetagameView view = AddChild<MetagameView>(root.transform);
            AddScreen<LoginView>(view.transform, "LoginView", true);
            AddScreen<RegisterView>(view.transform, "RegisterView", false);
            AddScreen<LogoutView>(view.transform, "LogoutView", false);
            MainMenuView mainMenu = AddScreen<MainMenuView>(view.transform, "MainMenuView", false);
            // The sections are embedded in the main menu's document; servers is the first one shown.
            AddScreen<JoinServerView>(mainMenu.transform, "JoinServerView", true);
            AddScreen<LoadoutView>(mainMenu.transform, "LoadoutView", false);
            AddScreen<OptionsView>(mainMenu.transform, "OptionsView", false);
            AddScreen<ForceConfigView>(mainMenu.transform, "ForceConfigView", false);
            AddScreen<ClientConnectingView>(view.transform, "ClientConnectingView", false);

            AddChild<MetagameController>(root.transform);
            AddChild<AccountController>(root.transform);
            AddChild<MainMenuController>(root.transform);
            AddChild<OptionsController>(root.transform);
            AddChild<ForceConfigController>(root.transform);
            AddChild<LoadoutController>(root.transform);
            AddChild<ServerBrowserController>(root.transform);
            root.SetActive(true);
            return application;
        }

        static T AddChild<T>(Transform parent) where T : Component
        {
            GameObject go = new GameObject(typeof(T).Name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        /// <summary>A screen view with its UIDocument cloned from Resources/UI/{uxml}.uxml.</summary>
        static T AddScreen<T>(Transform parent, string uxml, bool shown) where T : Component
        {
            GameObject go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            UIDocument document = go.AddComponent<UIDocument>();
            document.visualTreeAsset = Resources.Load<VisualTreeAsset>(k_UiFolder + uxml);
            T screen = go.AddComponent<T>();
            go.SetActive(shown);
            return screen;
        }

        /// <summary>Sets a serialized field, as the scene would.</summary>
        static void Assign(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
        }
    

        const string k_PrefabHolderName = "NetworkPrefabs";
        const string k_PlayerPrefabName = "Player";
        const string k_PlayerLayerName = "Player";
        const string k_CameraRigName = "CameraRig";
        const string k_VisualRootName = "VisualRoot";

        GameApplication m_Game;
        ChatManager m_Chat;

        /// <summary>
        /// The match's network objects and prefabs on every side, before the network starts (the
        /// server spawns them, clients find theirs by the same path); on a client also the game and
        /// chat applications, shown once the metagame enters a match. Null on the dedicated server.
        /// </summary>
        void BuildMatch(MetagameApplication metagame)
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
            Assign(client, "m_ZoomLens", rig.AddComponent<ZoomLensExtension>());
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
