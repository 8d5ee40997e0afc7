/*
 * Runs the in-game force power configuration screen: it loads the force power data once, keeps a
 * ForceConfiguration model in step with the server's rules, and redraws a ForceConfigView after
 * every change. Opening the screen resolves dependencies lazily and loads the saved power string
 * from ClientSettings, or a default string when nothing is saved. It then clamps the loaded powers
 * to the server rules and shows the view. Every other handler does nothing while the screen is
 * closed. Each handler changes the model, resets the template selection, sets a status line and
 * calls Refresh. Only Apply, Use Server Defaults and a rank clamp on open write the power string
 * back to ClientSettings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Controller of the in-game force power configuration: it builds the shared configuration model
    /// from the JK2 data, fills the view and translates its intents into model actions.
    /// </summary>
    [DisallowMultipleComponent]
    internal class ForceConfigController : Controller<BaseApplication>
    {
        /// <summary>
        /// Combined with Application.streamingAssetsPath in TryResolveDependencies, so the file
        /// must ship under StreamingAssets.
        /// </summary>
        private const string k_ForcePowersPath = "Data/JK2_ForcePowers.json";
        private const string k_MasteryReferencePrefix = "MASTERY";
        private const string k_AppliedText = "Saved. Takes effect the next time you spawn.";
        private const string k_ServerDefaultsText = "Using the server's default force powers.";
        private const string k_NoPointsText = "Not enough force points or power not available.";
        private const string k_RankAdjustedText = "Your force rank is higher than the server's maximum allowed rank. Please configure within the server's limit.";
        private const string k_TeamSideText = "Your team determines the side of the Force on this server.";
        /// <summary>
        /// Mastery names for ranks 0 to 7, used when the string table has no entry. Refresh also
        /// uses this array's length as the upper bound when it clamps the rank.
        /// </summary>
        private static readonly string[] s_MasteryFallbacks =
        {
            "Uninitiated",
            "Initiate",
            "Disciple",
            "Jedi Mystic",
            "Jedi Adept",
            "Jedi Guardian",
            "Jedi Knight",
            "Jedi Master"
        };

        [Tooltip("Optional. Ohne Zuweisung wird die ForceConfigView unter der Application gesucht.")]
        [SerializeField] private ForceConfigView m_View;

        private ClientSettings m_Settings;
        private ForceConfiguration m_Configuration;
        private ForceConfigTemplates m_Templates;
        private StripEdStrings m_Strings;
        /// <summary>
        /// One list is reused across refreshes and cleared each time, so redrawing the template
        /// names does not allocate a new list.
        /// </summary>
        private readonly List<string> m_TemplateNames = new List<string>();
        private Jk2Gametype m_Gametype;
        private int m_MaxForceRank;
        /// <summary>
        /// A nonzero team value locks the side toggle in the view and can make ForceSideHandleKey
        /// refuse a change.
        /// </summary>
        private int m_ForceTeam;
        private bool m_IsFreeSaber;
        /// <summary>
        /// Set back to 0 after any manual edit, reset or change of rules. Only OnSelectTemplate
        /// sets it to another index.
        /// </summary>
        private int m_TemplateIndex;
        /// <summary>
        /// Every handler except OnOpen returns early while this is false, so events that arrive
        /// before the screen opens never touch a model that may still be null.
        /// </summary>
        private bool m_IsOpen;

        /// <summary>
        /// Every subscription here has a matching removal in RemoveListeners. Adding a handler in
        /// one place and not the other would leave a listener behind after destroy.
        /// </summary>
        private void Awake()
        {
            AddListener<OpenForceConfigEvent>(OnOpen);
            AddListener<CloseForceConfigEvent>(OnClose);
            AddListener<ToggleForceSideEvent>(OnToggleSide);
            AddListener<ChangeForcePowerRankEvent>(OnChangeRank);
            AddListener<SelectForceTemplateEvent>(OnSelectTemplate);
            AddListener<ResetForcePowersEvent>(OnReset);
            AddListener<UseServerForceDefaultsEvent>(OnUseServerDefaults);
            AddListener<ApplyForcePowersEvent>(OnApply);
            AddListener<ForceServerRulesChangedEvent>(OnServerRulesChanged);
        }

        private void OnDestroy()
        {
            RemoveListeners();
        }

        internal override void RemoveListeners()
        {
            RemoveListener<OpenForceConfigEvent>(OnOpen);
            RemoveListener<CloseForceConfigEvent>(OnClose);
            RemoveListener<ToggleForceSideEvent>(OnToggleSide);
            RemoveListener<ChangeForcePowerRankEvent>(OnChangeRank);
            RemoveListener<SelectForceTemplateEvent>(OnSelectTemplate);
            RemoveListener<ResetForcePowersEvent>(OnReset);
            RemoveListener<UseServerForceDefaultsEvent>(OnUseServerDefaults);
            RemoveListener<ApplyForcePowersEvent>(OnApply);
            RemoveListener<ForceServerRulesChangedEvent>(OnServerRulesChanged);
        }

        private void OnOpen(OpenForceConfigEvent evt)
        {
            // If dependencies are missing or the data file is absent, the screen stays closed, and
            // m_IsOpen stays false so later events are ignored.
            if (!TryResolveDependencies())
            {
                return;
            }

            // The rules must be stored before ApplyServerRules runs, because that call reads the
            // fields set here.
            SetServerRules(evt.isTeamGame, evt.maxForceRank, evt.isFreeSaber, evt.forceTeam);
            bool hasSavedConfiguration = !string.IsNullOrEmpty(m_Settings.ForcePowers);
            // When nothing is saved, the model starts from a fixed default power string. This is
            // the same string OnUseServerDefaults loads.
            m_Configuration.UpdateForcePowers(hasSavedConfiguration ? m_Settings.ForcePowers : "5-1-000000000000000000");
            bool clamped = ApplyServerRules();
            m_TemplateIndex = 0;

            m_View.SetStrings(m_Strings);
            m_View.Show();
            m_IsOpen = true;
            m_View.SetStatus(string.Empty, false);

            // The clamped result is saved back only when the server actually lowered a saved
            // configuration and sets a positive maximum rank. A default configuration is never
            // written back just because it was clamped.
            if (clamped && hasSavedConfiguration && m_MaxForceRank > 0)
            {
                m_Settings.SetForcePowers(m_Configuration.UpdateClientForcePowers());
                m_View.SetStatus(k_RankAdjustedText, true);
            }

            Refresh();
        }

        /// <summary>
        /// While the screen is open, a change of server rules either closes it, when the server no
        /// longer allows configuration, or re-clamps the current model under the new limits.
        /// </summary>
        private void OnServerRulesChanged(ForceServerRulesChangedEvent evt)
        {
            if (!m_IsOpen)
            {
                return;
            }

            if (!evt.isConfigurable)
            {
                // OnClose ignores its argument, so null is enough here.
                OnClose(null);
                return;
            }

            SetServerRules(evt.isTeamGame, evt.maxForceRank, evt.isFreeSaber, evt.forceTeam);
            bool clamped = ApplyServerRules();
            m_TemplateIndex = 0;
            m_View.SetStatus(clamped ? k_RankAdjustedText : string.Empty, clamped);
            Refresh();
        }

        private void OnClose(CloseForceConfigEvent evt)
        {
            if (!m_IsOpen)
            {
                return;
            }

            m_IsOpen = false;
            m_View.Hide();
            // Listeners are told about the close only after the view is hidden, and only once,
            // because the m_IsOpen guard above stops a second call.
            Broadcast(new ForceConfigClosedEvent());
        }

        private void OnToggleSide(ToggleForceSideEvent evt)
        {
            if (!m_IsOpen)
            {
                return;
            }

            // A false result means the side cannot change under the current team rule. The model
            // is left as it was, and the status explains why.
            if (!m_Configuration.ForceSideHandleKey(m_ForceTeam))
            {
                UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Invalid);
                m_View.SetStatus(k_TeamSideText, true);
                return;
            }

            m_TemplateIndex = 0;
            m_View.SetStatus(string.Empty, false);
            Refresh();
        }

        private void OnChangeRank(ChangeForcePowerRankEvent evt)
        {
            if (!m_IsOpen)
            {
                return;
            }

            // A false result means the rank step was refused. The status text covers both a lack
            // of points and a power that is not available.
            if (!m_Configuration.ForcePowerRankHandleKey(evt.power, evt.lower))
            {
                UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Invalid);
                m_View.SetStatus(k_NoPointsText, true);
                return;
            }

            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Select);
            m_TemplateIndex = 0;
            m_View.SetStatus(string.Empty, false);
            Refresh();
        }

        private void OnSelectTemplate(SelectForceTemplateEvent evt)
        {
            if (!m_IsOpen)
            {
                return;
            }

            int side = m_Configuration.ForceSide;
            // The requested index is kept within the templates for the current side. For example,
            // with 3 templates a request for index 5 selects index 2.
            int next = Mathf.Clamp(evt.index, 0, m_Templates.GetCount(side) - 1);
            // The model receives both the previous and the new template index, along with the
            // gametype and team, before m_TemplateIndex is updated.
            m_Configuration.ForceConfigHandle(m_TemplateIndex, next, m_Templates.GetConfig(side, next), m_Gametype, m_ForceTeam);
            m_TemplateIndex = next;
            m_View.SetStatus(string.Empty, false);
            Refresh();
        }

        private void OnReset(ResetForcePowersEvent evt)
        {
            if (!m_IsOpen)
            {
                return;
            }

            m_Configuration.ResetPowers();
            // After the reset, the points used are recalculated so the available points shown by
            // Refresh match the cleared ranks.
            m_Configuration.UpdateForceUsed();
            m_TemplateIndex = 0;
            m_View.SetStatus(string.Empty, false);
            Refresh();
        }

        private void OnUseServerDefaults(UseServerForceDefaultsEvent evt)
        {
            if (!m_IsOpen)
            {
                return;
            }

            // Clearing the saved string means the next OnOpen takes the no-saved-configuration
            // path. The model itself is reloaded from the default string and clamped, so the
            // screen shows what the server would apply.
            m_Settings.SetForcePowers(string.Empty);
            m_Configuration.UpdateForcePowers("5-1-000000000000000000");
            ApplyServerRules();
            m_TemplateIndex = 0;
            m_View.SetStatus(k_ServerDefaultsText, false);
            Refresh();
        }

        private void OnApply(ApplyForcePowersEvent evt)
        {
            if (!m_IsOpen)
            {
                return;
            }

            // Only this handler and the clamp on open persist the edited configuration. All other
            // edits stay in the model until Apply is used.
            m_Settings.SetForcePowers(m_Configuration.UpdateClientForcePowers());
            m_View.SetStatus(k_AppliedText, false);
        }

        private void SetServerRules(bool isTeamGame, int maxForceRank, bool isFreeSaber, int forceTeam)
        {
            // Any team game is mapped to GT_TEAM, and every other mode to GT_FFA.
            m_Gametype = isTeamGame ? Jk2Gametype.GT_TEAM : Jk2Gametype.GT_FFA;
            m_MaxForceRank = maxForceRank;
            m_IsFreeSaber = isFreeSaber;
            m_ForceTeam = forceTeam;
        }

        private bool ApplyServerRules()
        {
            // Returns true when the rules changed the configuration. Callers use this to show
            // k_RankAdjustedText.
            return ForceConfigServerRules.Apply(m_Configuration, m_MaxForceRank, m_IsFreeSaber, m_Gametype, m_ForceTeam);
        }

        private void Refresh()
        {
            int forceSide = m_Configuration.ForceSide;
            m_View.SetSideLocked(m_ForceTeam != 0);

            // The rank is clamped into 0 to 7 so the fallback lookup cannot go out of range. For
            // example, rank 3 looks up "MASTERY3" in the "INGAMETEXT" table and falls back to
            // "Jedi Mystic".
            int rank = Mathf.Clamp(m_Configuration.ForceRank, 0, s_MasteryFallbacks.Length - 1);
            string masteryName = m_Strings.Get("INGAMETEXT", k_MasteryReferencePrefix + rank, s_MasteryFallbacks[rank]);
            m_View.SetSummary(forceSide, masteryName, m_Configuration.ForceAvailable);

            // Each power in ForcePowerCatalog.Powers gets its current rank and whether it can be
            // selected under the current rules.
            foreach (ForcePowerDisplay display in ForcePowerCatalog.Powers)
            {
                m_View.SetPower(display.Power, m_Configuration.ForcePowersRank(display.Power), m_Configuration.IsPowerSelectable(display.Power));
            }

            m_TemplateNames.Clear();
            int templateCount = m_Templates.GetCount(forceSide);
            for (int i = 0; i < templateCount; i++)
            {
                m_TemplateNames.Add(m_Templates.GetName(forceSide, i));
            }

            // The selected index is capped so it stays within the list just built for the current
            // side.
            m_View.SetTemplates(m_TemplateNames, Mathf.Min(m_TemplateIndex, templateCount - 1));
        }

        /// <summary>
        /// Resolves each dependency only while it is still null, so later opens reuse the loaded
        /// model, templates and strings. If the settings or the view cannot be found, or the data
        /// file is missing, it logs and returns false.
        /// </summary>
        private bool TryResolveDependencies()
        {
            if (m_Settings == null)
            {
                m_Settings = ServiceLocator.Get<ClientSettings>();
            }

            if (m_View == null)
            {
                // Passing true to GetComponentInChildren also finds a view whose GameObject is
                // inactive, which is the case while the screen is hidden.
                m_View = App.GetComponentInChildren<ForceConfigView>(true);
            }

            if (m_Settings == null || m_View == null)
            {
                Debug.LogWarning("[ForceConfigController] ClientSettings oder ForceConfigView fehlen - die Macht-Konfiguration bleibt geschlossen.", this);
                return false;
            }

            if (m_Configuration == null)
            {
                string path = Path.Combine(Application.streamingAssetsPath, k_ForcePowersPath);
                if (!File.Exists(path))
                {
                    Debug.LogError("[ForceConfigController] Data/JK2_ForcePowers.json fehlt - mit Tools/generate_jk2_force_data.py erzeugen.", this);
                    return false;
                }

                string json = File.ReadAllText(path);
                // The data file is read and deserialized only once, on the first successful open.
                var table = new ForcePowerTable(JsonConvert.DeserializeObject<ForcePowerDefinitionFile>(json));
                m_Configuration = new ForceConfiguration(table, 6);
            }

            if (m_Templates == null)
            {
                m_Templates = new ForceConfigTemplates();
            }

            if (m_Strings == null)
            {
                m_Strings = new StripEdStrings();
            }

            return true;
        }
    }
}
