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

namespace Synotia.JediArena.Runtime.ApplicationLifecycle
{
    /// <summary>
    /// The game's start. Registers the services and builds, in code, what the scene holds: the
    /// applications with their model, view and controller objects, in the order BaseApplication
    /// needs (it takes the first of each kind among the children), and the views' documents.
    /// </summary>
    public partial class ApplicationEntryPoint : MonoBehaviour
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

            // Built first on its own line: a call of a partial method without a body is dropped
            // with its arguments.
            MetagameApplication metagame = BuildMetagame();
            BuildMatch(metagame);
        }

        /// <summary>
        /// The match's network objects and prefabs on every side, before the network starts (the
        /// server spawns them, clients find theirs by the same path); on a client also the game and
        /// chat applications, shown once the metagame enters a match. Null on the dedicated server.
        /// </summary>
        partial void BuildMatch(MetagameApplication metagame);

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
    }
}
