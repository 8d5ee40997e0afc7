/*
 * Shows a browsable list of game servers and a direct-connect form, and turns the user's choice
 * into a ConnectToServerEvent. OnEnable looks up the named UI elements, wires the ListView and
 * buttons, prefills the form from ClientSettings and broadcasts a RefreshServerListEvent. Results
 * come back through the internal methods: ShowLoading or ShowError for status, then
 * BeginServerList to reset the list and one AppendServerBatch per batch. Each batch that reports
 * more to come schedules a LoadMoreServersEvent, so batches keep arriving until hasMore is false.
 * Rows are built once by MakeRow and refilled by BindRow from m_Entries, the list the ListView
 * reads directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Core;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.SettingsManagement;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The join screen of the menu. Lists the servers it is given in batches
    /// and offers a direct connect form for anything not listed. Chosen
    /// servers are announced as <see cref="ConnectToServerEvent"/>.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    internal class JoinServerView : View<MetagameApplication>
    {
        const string k_ServerListName = "server-list";
        const string k_ListStateName = "list-state";
        const string k_ListStateLabelName = "list-state-label";
        const string k_StatusLabelName = "status-label";
        const string k_SelectedLabelName = "selected-label";
        const string k_RefreshButtonName = "refresh-button";
        const string k_JoinButtonName = "join-button";
        const string k_DirectButtonName = "direct-button";
        const string k_AddressFieldName = "address-field";
        const string k_PortFieldName = "port-field";
        const string k_SpinnerName = "spinner";
        const string k_HiddenClass = "ja-hidden";
        const string k_RowClass = "ja-list__row";
        const string k_CellClass = "ja-list__cell";
        const string k_CellDimClass = "ja-list__cell--dim";
        const string k_IconClass = "ja-list__icon";
        const string k_LockClass = "ja-list__icon--lock";
        const string k_IconOffClass = "ja-list__icon--off";
        const string k_StateErrorClass = "ja-list-state__text--error";
        const string k_UnknownText = "-";

        /// <summary>
        /// Fixed row height handed to the ListView so it can position rows without measuring them.
        /// </summary>
        const float k_RowHeight = 44f;

        /// <summary>
        /// Indexed by column position: MakeRow uses index 0 for the lock cell, and AddCell gets 1
        /// to 5 for the text cells, so adding a column means adding a class here and a matching
        /// AddCell index.
        /// </summary>
        static readonly string[] s_ColumnClasses =
        {
            "servers__col-lock",
            "servers__col-name",
            "servers__col-map",
            "servers__col-type",
            "servers__col-players",
            "servers__col-ping"
        };

        UIDocument m_UIDocument;
        ListView m_ListView;
        VisualElement m_ListState;
        Label m_ListStateLabel;
        Label m_StatusLabel;
        Label m_SelectedLabel;
        Button m_RefreshButton;
        Button m_JoinButton;
        Button m_DirectButton;
        TextField m_AddressField;
        TextField m_PortField;
        VisualElement m_SpinnerElement;
        UISpinner m_Spinner;

        /// <summary>
        /// Shared with the ListView as its itemsSource, so it is changed in place and followed by
        /// RefreshItems rather than replaced.
        /// </summary>
        readonly List<ServerBrowserEntry> m_Entries = new List<ServerBrowserEntry>();

        /// <summary>
        /// True while the source reports further batches; RequestMore checks it before asking for
        /// more, and BeginServerList resets it.
        /// </summary>
        bool m_HasMore;
        /// <summary>
        /// Records whether AllFound accepted every looked-up element; when it did not, OnEnable
        /// stops before wiring anything and OnDisable has nothing to undo.
        /// </summary>
        bool m_IsBound;

        void Awake()
        {
            m_UIDocument = GetComponent<UIDocument>();
        }

        void OnEnable()
        {
            var root = m_UIDocument.rootVisualElement;
            UIEmbeddedScreen.Apply(m_UIDocument);

            m_ListView = root.Require<ListView>(k_ServerListName, nameof(JoinServerView));
            m_ListState = root.Require<VisualElement>(k_ListStateName, nameof(JoinServerView));
            m_ListStateLabel = root.Require<Label>(k_ListStateLabelName, nameof(JoinServerView));
            m_StatusLabel = root.Require<Label>(k_StatusLabelName, nameof(JoinServerView));
            m_SelectedLabel = root.Require<Label>(k_SelectedLabelName, nameof(JoinServerView));
            m_RefreshButton = root.Require<Button>(k_RefreshButtonName, nameof(JoinServerView));
            m_JoinButton = root.Require<Button>(k_JoinButtonName, nameof(JoinServerView));
            m_DirectButton = root.Require<Button>(k_DirectButtonName, nameof(JoinServerView));
            m_AddressField = root.Require<TextField>(k_AddressFieldName, nameof(JoinServerView));
            m_PortField = root.Require<TextField>(k_PortFieldName, nameof(JoinServerView));
            m_SpinnerElement = root.Require<VisualElement>(k_SpinnerName, nameof(JoinServerView));

            m_IsBound = UIQueryExtensions.AllFound(new VisualElement[] { m_ListView, m_ListState, m_ListStateLabel, m_StatusLabel,
                m_SelectedLabel, m_RefreshButton, m_JoinButton, m_DirectButton, m_AddressField,
                m_PortField, m_SpinnerElement });
            if (!m_IsBound)
                return;

            m_Spinner = new UISpinner(m_SpinnerElement);

            // The ListView keeps a reference to m_Entries, so later AddRange and Clear calls show
            // up after RefreshItems.
            m_ListView.itemsSource = m_Entries;
            m_ListView.fixedItemHeight = k_RowHeight;
            m_ListView.selectionType = SelectionType.Single;
            m_ListView.makeItem = MakeRow;
            m_ListView.bindItem = BindRow;
            m_ListView.selectionChanged += OnSelectionChanged;
            m_ListView.itemsChosen += OnItemsChosen;

            m_RefreshButton.RegisterCallback<ClickEvent>(OnClickRefresh);
            m_JoinButton.RegisterCallback<ClickEvent>(OnClickJoin);
            m_DirectButton.RegisterCallback<ClickEvent>(OnClickDirect);

            // SetValueWithoutNotify fills the fields without raising change events; the port is
            // written with the invariant culture so it reads back through the parser in
            // OnClickDirect.
            var settings = ServiceLocator.Get<ClientSettings>();
            if (settings != null)
            {
                m_AddressField.SetValueWithoutNotify(settings.LastServerAddress);
                m_PortField.SetValueWithoutNotify(settings.LastServerPort.ToString(CultureInfo.InvariantCulture));
            }

            // Empties any entries from an earlier enable and keeps Join disabled until a row is
            // selected again.
            m_Entries.Clear();
            m_ListView.RefreshItems();
            m_JoinButton.SetEnabled(false);

            Broadcast(new RefreshServerListEvent());
        }

        void OnDisable()
        {
            if (!m_IsBound)
                return;

            // Cleared first so a repeated OnDisable returns early instead of unregistering the
            // same handlers twice.
            m_IsBound = false;
            m_Spinner?.Stop();

            m_ListView.selectionChanged -= OnSelectionChanged;
            m_ListView.itemsChosen -= OnItemsChosen;
            m_RefreshButton.UnregisterCallback<ClickEvent>(OnClickRefresh);
            m_JoinButton.UnregisterCallback<ClickEvent>(OnClickJoin);
            m_DirectButton.UnregisterCallback<ClickEvent>(OnClickDirect);
        }

        internal void ShowLoading()
        {
            m_RefreshButton.SetEnabled(false);
            m_StatusLabel.text = string.Empty;
            ShowListState("Fetching servers...", isError: false, isBusy: true);
        }

        internal void ShowError(string message)
        {
            m_RefreshButton.SetEnabled(true);
            m_StatusLabel.text = string.Empty;
            ShowListState(message, isError: true, isBusy: false);
        }

        /// <summary>
        /// Must run before the first AppendServerBatch of a refresh, since it drops the old
        /// entries, the selection and the Join state. A totalCount of 0 shows the empty message;
        /// any other count hides the state panel so batches can fill the list.
        /// </summary>
        internal void BeginServerList(int totalCount)
        {
            m_Entries.Clear();
            m_ListView.ClearSelection();
            m_ListView.RefreshItems();

            m_RefreshButton.SetEnabled(true);
            m_JoinButton.SetEnabled(false);
            m_SelectedLabel.text = string.Empty;
            m_HasMore = false;

            if (totalCount == 0)
            {
                m_StatusLabel.text = string.Empty;
                ShowListState("No servers found. Use direct connect or refresh.", isError: false, isBusy: false);
                return;
            }

            HideListState();
        }

        internal void AppendServerBatch(ServerBrowserEntry[] batch, int loadedSoFar, int totalCount, bool hasMore)
        {
            // Entries are appended, not replaced, so each batch adds to what BeginServerList
            // started.
            m_HasMore = hasMore;
            m_Entries.AddRange(batch);
            m_ListView.RefreshItems();

            // With loadedSoFar 50 and totalCount 120 this reads "50 / 120 servers"; on the last
            // batch it reads "120 servers".
            m_StatusLabel.text = hasMore
                ? $"{loadedSoFar} / {totalCount} servers"
                : $"{totalCount} servers";

            // Deferred through the ListView's scheduler so this batch is shown before the next
            // request goes out; each batch that has more schedules exactly one request.
            if (hasMore)
                m_ListView.schedule.Execute(RequestMore);
        }

        void RequestMore()
        {
            // The flag may have been reset by a new BeginServerList, or the view disabled, between
            // scheduling and running.
            if (m_HasMore && isActiveAndEnabled)
                Broadcast(new LoadMoreServersEvent());
        }

        void ShowListState(string message, bool isError, bool isBusy)
        {
            m_ListState.RemoveFromClassList(k_HiddenClass);
            m_ListStateLabel.text = message;
            m_ListStateLabel.EnableInClassList(k_StateErrorClass, isError);

            // The spinner element is hidden and its animation stopped whenever the message is not
            // a busy state.
            m_SpinnerElement.EnableInClassList(k_HiddenClass, !isBusy);
            if (isBusy)
                m_Spinner.Start();
            else
                m_Spinner.Stop();
        }

        void HideListState()
        {
            m_Spinner.Stop();
            m_ListState.AddToClassList(k_HiddenClass);
        }

        /// <summary>
        /// Builds one reusable row: a lock icon cell followed by five text cells, with references
        /// to them kept in a ServerRow.
        /// </summary>
        static VisualElement MakeRow()
        {
            var row = new VisualElement();
            row.AddToClassList(k_RowClass);

            var lockCell = new VisualElement();
            lockCell.AddToClassList(s_ColumnClasses[0]);

            var lockIcon = new VisualElement();
            lockIcon.AddToClassList(k_IconClass);
            lockIcon.AddToClassList(k_LockClass);
            lockCell.Add(lockIcon);
            row.Add(lockCell);

            var refs = new ServerRow
            {
                lockIcon = lockIcon,
                name = AddCell(row, 1, isDim: false),
                map = AddCell(row, 2, isDim: true),
                gametype = AddCell(row, 3, isDim: true),
                players = AddCell(row, 4, isDim: false),
                ping = AddCell(row, 5, isDim: true)
            };
            // Stored on the row so BindRow can reach the labels without querying the tree each
            // time a row is recycled.
            row.userData = refs;
            return row;
        }

        static Label AddCell(VisualElement row, int column, bool isDim)
        {
            var label = new Label();
            label.AddToClassList(k_CellClass);
            label.AddToClassList(s_ColumnClasses[column]);
            label.EnableInClassList(k_CellDimClass, isDim);
            row.Add(label);
            return label;
        }

        void BindRow(VisualElement row, int index)
        {
            var entry = m_Entries[index];
            var refs = (ServerRow)row.userData;

            // The icon gets the off class for servers without a password, so the lock shows only
            // on protected ones.
            refs.lockIcon.EnableInClassList(k_IconOffClass, !entry.hasPassword);
            refs.name.text = DisplayName(entry);
            refs.map.text = DisplayMap(entry.mapName);
            // A null gametype becomes an empty cell; otherwise it is shown in upper case.
            refs.gametype.text = (entry.gametype ?? string.Empty).ToUpperInvariant();
            refs.players.text = $"{entry.currentPlayers}/{entry.maxPlayers}";
            // A ping of 0 or less shows as "-" instead of a number.
            refs.ping.text = entry.ping > 0 ? entry.ping.ToString(CultureInfo.InvariantCulture) : k_UnknownText;
        }

        /// <summary>
        /// The server name, colour codes removed.
        /// </summary>
        static string DisplayName(ServerBrowserEntry entry)
        {
            // Empty or null hostnames fall back to "Unknown"; others are shown with colour codes
            // removed.
            if (!string.IsNullOrEmpty(entry.hostname))
                return QuakeColorText.StripColors(entry.hostname);

            return "Unknown";
        }

        /// <summary>
        /// The part of the map name after its last slash.
        /// </summary>
        static string DisplayMap(string mapName)
        {
            if (string.IsNullOrEmpty(mapName))
                return string.Empty;

            // For "maps/ctf/yavin" this gives "yavin"; a name with no slash is returned as is, and
            // a trailing slash gives an empty string.
            var slash = mapName.LastIndexOf('/');
            return slash < 0 ? mapName : mapName.Substring(slash + 1);
        }

        void OnSelectionChanged(System.Collections.Generic.IEnumerable<object> selection)
        {
            var entry = m_ListView.selectedItem as ServerBrowserEntry;

            // Join is enabled only while a ServerBrowserEntry is selected, and the label mirrors
            // its display name.
            m_JoinButton.SetEnabled(entry != null);
            m_SelectedLabel.text = entry != null ? DisplayName(entry) : string.Empty;

            if (entry != null)
                UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Select);
        }

        void OnItemsChosen(System.Collections.Generic.IEnumerable<object> chosen)
        {
            // Uses the current selection rather than the chosen items argument; Connect ignores a
            // null entry.
            Connect(m_ListView.selectedItem as ServerBrowserEntry);
        }

        void OnClickRefresh(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            Broadcast(new RefreshServerListEvent());
        }

        void OnClickJoin(ClickEvent evt)
        {
            Connect(m_ListView.selectedItem as ServerBrowserEntry);
        }

        void Connect(ServerBrowserEntry entry)
        {
            if (entry == null)
                return;

            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.ApplyChanges);
            // The raw hostname is sent as the server name, colour codes included, unlike the
            // stripped name shown in the list.
            Broadcast(new ConnectToServerEvent
            {
                ipAddress = entry.ip,
                port = (ushort)entry.port,
                serverName = entry.hostname,
                serverDescription = entry.description
            });
        }

        void OnClickDirect(ClickEvent evt)
        {
            var address = m_AddressField.value.Trim();
            // NumberStyles.None rejects signs, spaces and separators, and ushort parsing rejects
            // anything above 65535; for example "27960" passes, while "-1" and "70000" fail.
            var portParsed = ushort.TryParse(m_PortField.value.Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out var port);

            // A port of 0 parses but is refused here, so only 1 to 65535 reach the event.
            if (address.Length == 0 || !portParsed || port == 0)
            {
                UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Invalid);
                m_StatusLabel.text = "Enter an address and a port between 1 and 65535.";
                return;
            }

            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.ApplyChanges);
            Broadcast(new ConnectToServerEvent
            {
                ipAddress = address,
                port = port,
                serverName = $"{address}:{port}",
                serverDescription = string.Empty,
                isDirectConnect = true
            });
        }

        /// <summary>
        /// Holds the label and icon references of one row, filled in MakeRow and read in BindRow.
        /// </summary>
        sealed class ServerRow
        {
            public VisualElement lockIcon;
            public Label name;
            public Label map;
            public Label gametype;
            public Label players;
            public Label ping;
        }
    }
}
