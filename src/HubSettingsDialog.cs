/*
 * Builds the connections dialog as a column of cards inside a scrolling panel: the game telemetry
 * folder, a local-network address with QR code, the hub pairing with its public live link, and a
 * pairing form that can be hidden. Values from the shared AppConfig fill the controls. Button
 * handlers write back to that config, call HubSourceClient, and set Changed so the caller can tell
 * that something was modified. Live-link requests run on a background task and return to the UI
 * thread through BeginInvoke, and _liveBusy stops a second request from starting while one is in
 * flight. Client status events are subscribed in the constructor and removed on close, and
 * UpdateState recomputes every hub control from the stored credential, the rejection flag and the
 * status text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelreTo
{
    internal sealed class HubSettingsDialog : Form
    {
        /// <summary>
        /// Shared configuration object: it is read for display, and the pairing, reconnect, unpair
        /// and name handlers change it and save it.
        /// </summary>
        private readonly AppConfig _config;
        private readonly HubSourceClient _client;
        private readonly bool _dediHost;
        /// <summary>
        /// Optional callback run after saved changes that affect the hub connection; every call
        /// site checks it for null first.
        /// </summary>
        private readonly Action _connectionChanged;
        /// <summary>
        /// When true, the Shown handler skips the first live-link fetch. Fetches after pairing, or
        /// after the hub status turns active, still run.
        /// </summary>
        private readonly bool _suppressLiveRefresh;
        /// <summary>
        /// Optional folder chooser that receives this dialog as its owner; when it is null, the
        /// choose-folder button is disabled.
        /// </summary>
        private readonly Action<Form> _chooseTelemetryFolder;
        private readonly WfStatusChip _gameStatus;
        private readonly TextBox _gameDirectory;
        private readonly Label _gameHint;
        /// <summary>
        /// The scroll host is docked to fill the window. The content panel has AutoSize off, so
        /// UpdateContentSize sets its width and height by hand, and the host scrolls when the
        /// content is taller than its client area.
        /// </summary>
        private readonly Panel _scrollHost;
        private readonly TableLayoutPanel _content;
        /// <summary>
        /// Helper that owns the local-network card's controls and its QR bitmap; the bitmap is
        /// released through the Dispose override at the end of this class.
        /// </summary>
        private readonly LanCard _lan;
        private readonly WfStatusChip _hubStatus;
        private readonly Label _hubServer;
        private readonly TextBox _externalPlayerName;
        private readonly WfStatusChip _liveStatus;
        private readonly TextBox _liveAddress;
        private readonly Button _liveCreate;
        private readonly Button _liveCopy;
        private readonly Button _liveOpen;
        private readonly Button _liveRevoke;
        /// <summary>
        /// Last live-link result; null means nothing is known or there is no link. The URL is only
        /// shown or used while Active is true.
        /// </summary>
        private HubLiveLinkState _liveState;
        /// <summary>
        /// True while a live-link task is running. RunLiveLink returns early while it is set, and
        /// the button-enabling code reads it.
        /// </summary>
        private bool _liveBusy;
        /// <summary>
        /// Starts visible only when no hub credential is stored. The toggle button flips it, and a
        /// successful pairing hides it.
        /// </summary>
        private readonly WfCard _pairingCard;
        private readonly Button _pairingToggle;
        private readonly Button _connect;
        private readonly Button _disconnect;
        private readonly TextBox _code;
        private readonly TextBox _name;
        /// <summary>
        /// Set to true after any saved config change, pairing or unpairing; nothing in this class
        /// sets it back to false.
        /// </summary>
        public bool Changed { get; private set; }

        /// <summary>
        /// lanAddresses and the string returned by applyLanEnabled are newline-separated address
        /// lists, which PreferredLanAddress reduces to a single entry. applyLanEnabled receives the
        /// new checkbox state and may be null.
        /// </summary>
        public HubSettingsDialog(AppConfig config, HubSourceClient client, bool dediHost, string gamePlayerName, Action connectionChanged, bool lanEnabled, string lanAddresses, Func<bool, string> applyLanEnabled, bool suppressLiveRefresh = false, Action<Form> chooseTelemetryFolder = null)
        {
            _chooseTelemetryFolder = chooseTelemetryFolder;
            _config = config;
            _client = client;
            _dediHost = dediHost;
            _connectionChanged = connectionChanged;
            _suppressLiveRefresh = suppressLiveRefresh;
            Text = UiText.Get("connectionsTitle");
            Font = new Font("Segoe UI", 9.5F);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(680, 520);
            ClientSize = new Size(880, 760);
            AutoScaleMode = AutoScaleMode.Dpi;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;

            _scrollHost = new Panel { Name = "ConnectionsScrollHost", Dock = DockStyle.Fill, AutoScroll = true, BackColor = AppTheme.Background };
            // Seven auto-sized rows, in this order: title, intro, game card, LAN card, hub card,
            // pairing card, footer. The row indexes in the Controls.Add calls below must match.
            // The bottom padding of 72 leaves empty space under the footer.
            _content = new TableLayoutPanel
            {
                Name = "ConnectionsContent",
                Dock = DockStyle.Top,
                AutoSize = false,
                Padding = new Padding(18, 18, 18, 72),
                ColumnCount = 1,
                RowCount = 7
            };
            _content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label title = new Label { Text = UiText.Get("connectionsTitle"), UseMnemonic = false, AutoSize = true, Font = new Font(Font.FontFamily, 18, FontStyle.Bold), Margin = new Padding(4, 0, 0, 4) };
            Label intro = new Label { Text = UiText.Get("connectionsIntro"), AutoSize = true, ForeColor = AppTheme.Muted, Margin = new Padding(4, 0, 0, 18) };
            _content.Controls.Add(title, 0, 0);
            _content.Controls.Add(intro, 0, 1);
            // Height 240 is only a starting value; UpdateContentSize replaces every card's height
            // with its inner grid's preferred height.
            WfCard gameCard = new WfCard { Name = "GameConnectionCard", Dock = DockStyle.Top, AutoSize = false, Height = 240, Margin = new Padding(0, 0, 0, 14), Padding = new Padding(20) };
            // Three columns: a 180-pixel label column, a stretching field column, and a 180-pixel
            // column that holds the status chip on the header row.
            TableLayoutPanel gameGrid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, RowCount = 5, Margin = new Padding(0) };
            gameGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            gameGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            gameGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            for (int i = 0; i < 5; i++) gameGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label gameHeader = SectionTitle(UiText.Get("gameConnection"));
            gameGrid.Controls.Add(gameHeader, 0, 0);
            // The header spans two columns, so the status chip sits alone at the right in column
            // 2.
            gameGrid.SetColumnSpan(gameHeader, 2);
            _gameStatus = new WfStatusChip { Name = "GameStatusChip", Anchor = AnchorStyles.Right };
            gameGrid.Controls.Add(_gameStatus, 2, 0);
            Label gameDescription = FieldLabel(UiText.Get("gameConnectionDirection"));
            gameGrid.Controls.Add(gameDescription, 0, 1); gameGrid.SetColumnSpan(gameDescription, 3);
            gameGrid.Controls.Add(FieldLabel(UiText.Get("gameTelemetryFolder")), 0, 2);
            _gameDirectory = ReadOnlyAddress("GameTelemetryDirectory");
            gameGrid.Controls.Add(_gameDirectory, 1, 2); gameGrid.SetColumnSpan(_gameDirectory, 2);
            FlowLayoutPanel gameActions = Actions();
            Button chooseFolder = ActionButton(UiText.Get("chooseGameFolder"));
            // The enabled state follows whether a chooser was supplied; the click handler still
            // checks for null before calling it.
            chooseFolder.Name = "ChooseGameFolder"; chooseFolder.Enabled = _chooseTelemetryFolder != null;
            // The chooser may change _config.TelemetryPath, so the chip and path text are read
            // again afterwards, and the content is remeasured because the chip width and the
            // wrapped text can change.
            chooseFolder.Click += (_, __) => { if (_chooseTelemetryFolder != null) _chooseTelemetryFolder(this); RefreshGameConnection(); UpdateContentSize(); };
            gameActions.Controls.Add(chooseFolder); gameGrid.Controls.Add(gameActions, 1, 3); gameGrid.SetColumnSpan(gameActions, 2);
            _gameHint = new Label { Name = "GameConnectionHint", Text = UiText.Get("gameConnectionHint"), AutoSize = true, ForeColor = AppTheme.Muted, Margin = new Padding(0, 12, 0, 0) };
            gameGrid.Controls.Add(_gameHint, 0, 4); gameGrid.SetColumnSpan(_gameHint, 3);
            gameCard.Controls.Add(gameGrid);
            _content.Controls.Add(gameCard, 0, 2);

            // LanCard builds its own card, which goes into content row 3.
            _lan = new LanCard(lanEnabled, applyLanEnabled);
            _content.Controls.Add(_lan.Card, 0, 3);

            // Height 350 is only a starting value; UpdateContentSize recalculates it.
            WfCard hubCard = new WfCard
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 350,
                Margin = new Padding(0, 0, 0, 14),
                Padding = new Padding(20)
            };
            // Seven rows: header with status chip, paired connection, external view name,
            // live-link status, address, live-link actions, pairing toggle.
            TableLayoutPanel hubGrid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, RowCount = 7, Margin = new Padding(0) };
            for (int i = 0; i < 7; i++) hubGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            hubGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            hubGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The third column is 122 pixels here, narrower than in the game card, and holds only
            // the status chip.
            hubGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
            Label hubHeader = SectionTitle("WelriNex Hub");
            hubGrid.Controls.Add(hubHeader, 0, 0);
            hubGrid.SetColumnSpan(hubHeader, 2);
            _hubStatus = new WfStatusChip
            {
                Name = "HubStatusChip",
                Text = UiText.Get("notPaired"),
                Anchor = AnchorStyles.Right
            };
            hubGrid.Controls.Add(_hubStatus, 2, 0);
            hubGrid.Controls.Add(FieldLabel(UiText.Get("pairedConnection")), 0, 1);
            _hubServer = new Label
            {
                Name = "HubServerName",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 0, 8)
            };
            hubGrid.Controls.Add(_hubServer, 1, 1);
            hubGrid.SetColumnSpan(_hubServer, 2);
            hubGrid.Controls.Add(FieldLabel(UiText.Get("externalViewName")), 0, 2);
            // Starts from the saved external name, falls back to the game player name when the
            // saved value is null or empty, and ends up empty when both are missing. It is saved
            // on Leave and on FormClosing.
            _externalPlayerName = new WfTextBox { Name = "ExternalPlayerName", Dock = DockStyle.Fill, Text = string.IsNullOrEmpty(config.HubExternalPlayerName) ? (gamePlayerName ?? "") : config.HubExternalPlayerName, Margin = new Padding(0, 4, 0, 4) };
            hubGrid.Controls.Add(_externalPlayerName, 1, 2);
            hubGrid.SetColumnSpan(_externalPlayerName, 2);
            hubGrid.Controls.Add(FieldLabel(UiText.Get("publicLiveLink")), 0, 3);
            // This starting text is replaced when the constructor ends with UpdateLiveState(null).
            _liveStatus = new WfStatusChip { Name = "LiveLinkStatus", Text = UiText.Get("connectionInactive"), Anchor = AnchorStyles.Left };
            hubGrid.Controls.Add(_liveStatus, 1, 3);
            hubGrid.SetColumnSpan(_liveStatus, 2);
            hubGrid.Controls.Add(FieldLabel(UiText.Get("address")), 0, 4);
            _liveAddress = ReadOnlyAddress("LiveLinkAddress");
            hubGrid.Controls.Add(_liveAddress, 1, 4);
            hubGrid.SetColumnSpan(_liveAddress, 2);
            FlowLayoutPanel liveActions = Actions();
            // The role strings "primary" and "danger" go into the button's Tag through
            // ActionButton.
            _liveCreate = ActionButton(UiText.Get("createLiveLink"), "primary");
            _liveCreate.Name = "LiveLinkCreate";
            _liveCopy = ActionButton(UiText.Get("copy"));
            _liveCopy.Name = "LiveLinkCopy";
            _liveOpen = ActionButton(UiText.Get("open"));
            _liveOpen.Name = "LiveLinkOpen";
            _liveRevoke = ActionButton(UiText.Get("revoke"), "danger");
            _liveRevoke.Name = "LiveLinkRevoke";
            liveActions.Controls.Add(_liveCreate);
            liveActions.Controls.Add(_liveCopy);
            liveActions.Controls.Add(_liveOpen);
            liveActions.Controls.Add(_liveRevoke);
            hubGrid.Controls.Add(liveActions, 1, 5);
            hubGrid.SetColumnSpan(liveActions, 2);
            // Shows or hides the pairing card; the click handler also resizes the dialog and
            // scrolls.
            _pairingToggle = ActionButton(UiText.Get("managePairing"));
            _pairingToggle.Anchor = AnchorStyles.Left;
            hubGrid.Controls.Add(_pairingToggle, 1, 6);
            hubGrid.SetColumnSpan(_pairingToggle, 2);
            hubCard.Controls.Add(hubGrid);
            _content.Controls.Add(hubCard, 0, 4);

            // An installation that already holds a credential opens with this form hidden, and the
            // toggle can show it again.
            _pairingCard = new WfCard
            {
                Name = "PairingCard",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 292,
                Visible = !config.HasHubCredential,
                Margin = new Padding(0, 0, 0, 14),
                Padding = new Padding(20)
            };
            TableLayoutPanel pairingGrid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 6, Margin = new Padding(0) };
            for (int i = 0; i < 6; i++) pairingGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            pairingGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            pairingGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Label pairingHeader = SectionTitle(UiText.Get("managePairing"));
            pairingGrid.Controls.Add(pairingHeader, 0, 0);
            pairingGrid.SetColumnSpan(pairingHeader, 2);
            pairingGrid.Controls.Add(FieldLabel(UiText.Get("pairingCode")), 0, 1);
            // Upper casing turns typed letters into capitals; Pair requires at least 8 characters
            // after trimming.
            _code = new WfTextBox { Name = "PairingCode", Width = 220, CharacterCasing = CharacterCasing.Upper, Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 0, 4) };
            pairingGrid.Controls.Add(_code, 1, 1);
            pairingGrid.Controls.Add(FieldLabel(UiText.Get("connectionName")), 0, 2);
            // Uses the saved server name when it is not blank; otherwise one of two fixed default
            // names, chosen by dediHost.
            _name = new WfTextBox { Name = "PairingName", Dock = DockStyle.Fill, Text = string.IsNullOrWhiteSpace(config.HubServerName) ? (dediHost ? "externalTelemetry Dedi" : "externalTelemetry") : config.HubServerName, Margin = new Padding(0, 4, 0, 4) };
            pairingGrid.Controls.Add(_name, 1, 2);
            FlowLayoutPanel pairingActions = Actions();
            _connect = ActionButton(UiText.Get("addConnection"), "primary");
            _disconnect = ActionButton(UiText.Get("removePairing"), "danger");
            pairingActions.Controls.Add(_connect);
            pairingActions.Controls.Add(_disconnect);
            pairingGrid.Controls.Add(pairingActions, 1, 3);
            // A maximum width of 700 with height 0 makes the auto-sized label wrap at 700 pixels
            // and grow downwards.
            Label help = new Label { Name = "CredentialHelp", Text = UiText.Get("pairingSecurity"), AutoSize = true, MaximumSize = new Size(700, 0), ForeColor = AppTheme.Muted, Margin = new Padding(0, 12, 0, 0) };
            pairingGrid.Controls.Add(help, 0, 4);
            pairingGrid.SetColumnSpan(help, 2);
            _pairingCard.Controls.Add(pairingGrid);
            _content.Controls.Add(_pairingCard, 0, 5);

            // Right-to-left flow keeps the Close button at the right edge.
            FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0) };
            Button close = ActionButton(UiText.Get("connectionClose"));
            close.Name = "ConnectionsClose";
            // DialogResult OK closes the form when clicked. Because this button is also the
            // CancelButton, pressing Escape closes with OK as well.
            close.DialogResult = DialogResult.OK;
            close.MinimumSize = new Size(110, 38);
            footer.Controls.Add(close);
            _content.Controls.Add(footer, 0, 6);
            CancelButton = close;

            // The content panel goes into the scroll host before the host is added to the form, so
            // the host is the only direct child.
            _scrollHost.Controls.Add(_content);
            Controls.Add(_scrollHost);

            // Saving on Leave keeps edits when focus moves away; the FormClosing handler below
            // covers closing while focus is still in the box.
            _externalPlayerName.Leave += (s, e) => SaveExternalPlayerName();
            // Creating a link passes showError true, so failures open a message box; background
            // refreshes pass false.
            _liveCreate.Click += (s, e) => RunLiveLink(() => _client.CreateLiveLink(), true);
            // Null is passed when there is no state; CopyText ignores blank values and OpenUrl
            // ignores anything that is not an absolute http or https address.
            _liveCopy.Click += (s, e) => CopyText(_liveState == null ? null : _liveState.Url, _liveCopy, UiText.Get("linkCopied"));
            _liveOpen.Click += (s, e) => OpenUrl(_liveState == null ? null : _liveState.Url);
            _liveRevoke.Click += (s, e) => RevokeLiveLink();
            _pairingToggle.Click += (s, e) => { _pairingCard.Visible = !_pairingCard.Visible; UpdateDialogHeight(); };
            _connect.Click += (s, e) => Connect();
            _disconnect.Click += (s, e) => Disconnect();
            // The client may raise this event at any time. Removing the handler in FormClosed
            // stops the client from calling into a closed form.
            _client.StatusChanged += ClientStatusChanged;
            FormClosed += (s, e) => _client.StatusChanged -= ClientStatusChanged;
            FormClosing += (s, e) => SaveExternalPlayerName();
            // Shown runs once the window handle exists, which the BeginInvoke calls in RunLiveLink
            // need. The window is first clamped to the screen, then the content is measured, and
            // then the live link is fetched unless suppressLiveRefresh is set.
            Shown += (s, e) => { FitToWorkingArea(); UpdateContentSize(); if (!_suppressLiveRefresh) RefreshLiveLink(); };
            // Runs whenever the viewport changes, for example on window resize or when a scrollbar
            // appears, so the card widths keep following the visible width.
            _scrollHost.ClientSizeChanged += (s, e) => UpdateContentSize();

            // Initial fill after all controls exist. The theme is applied before measuring, and
            // the live section starts in the no-link state until a fetch completes.
            RefreshGameConnection();
            AppTheme.Apply(this);
            _lan.UpdateLanAddress(lanAddresses);
            UpdateState(_client.Status);
            UpdateLiveState(null);
            UpdateContentSize();
        }

        /// <summary>
        /// Shared by the hub, pairing and LAN cards so that every section header uses the same font
        /// and spacing.
        /// </summary>
        internal static Label SectionTitle(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 8)
            };
        }

        internal static Label FieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 16, 8),
                ForeColor = AppTheme.Muted
            };
        }

        internal static TextBox ReadOnlyAddress(string name)
        {
            return new WfTextBox
            {
                Name = name,
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Margin = new Padding(0, 4, 0, 4)
            };
        }

        /// <summary>
        /// Tag carries the optional role string that callers pass ("primary", "danger" or null),
        /// alongside a common minimum size and margin.
        /// </summary>
        internal static Button ActionButton(string text, string role = null)
        {
            return new WfButton
            {
                Text = text,
                Tag = role,
                AutoSize = true,
                MinimumSize = new Size(112, 36),
                Margin = new Padding(0, 4, 8, 4)
            };
        }

        /// <summary>
        /// A wrapping flow panel, so the action buttons move onto a new line when the card is too
        /// narrow for all of them.
        /// </summary>
        internal static FlowLayoutPanel Actions()
        {
            return new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                WrapContents = true,
                Margin = new Padding(0)
            };
        }

        private void RefreshGameConnection()
        {
            // The folder check and the displayed path both read _config.TelemetryPath, so each
            // refresh reflects the current setting.
            bool ready = TelemetryReader.IsDirectoryReady(_config.TelemetryPath);
            _gameStatus.Active = ready;
            _gameStatus.Text = UiText.Get(ready ? "gameReady" : "gameFolderMissing");
            // Chip width is the measured text width plus 24, with a floor of 110. For example,
            // text 70 pixels wide gives 110, and text 120 pixels wide gives 144.
            _gameStatus.Width = Math.Max(110, TextRenderer.MeasureText(_gameStatus.Text, Font).Width + 24);
            _gameDirectory.Text = _config.TelemetryPath;
        }

        /// <summary>
        /// Re-applies the texts that depend on state after a language change. These are the game
        /// chip, the LAN placeholder, the live-link placeholder and the hub controls, followed by
        /// remeasuring.
        /// </summary>
        internal void RefreshLanguage()
        {
            RefreshGameConnection();
            _lan.RefreshLanguage();
            // An active link's URL is left as it is; only the placeholder is replaced.
            if (_liveState == null || !_liveState.Active) _liveAddress.Text = UiText.Get("noLiveLink");
            UpdateState(_client.Status);
            UpdateContentSize();
        }

        /// <summary>
        /// Handler for the client's status event, which may arrive on any thread. The work is
        /// queued to the UI thread with BeginInvoke.
        /// </summary>
        private void ClientStatusChanged(string value)
        {
            try
            {
                // wasActive is read before UpdateState. Only a change from inactive to active
                // fetches the live link, so repeated status updates while the hub stays active
                // cause no extra requests.
                if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { bool wasActive = _hubStatus.Active; UpdateState(value); if (!wasActive && _hubStatus.Active) RefreshLiveLink(); }));
            }
            catch (InvalidOperationException)
            {
                // The dialog closed between the check and the synchronization callback.
            }
        }

        /// <summary>
        /// Derives the hub chip and the pairing and connect controls from three inputs: whether a
        /// credential is stored, whether the client reports it as rejected, and the status text.
        /// Example: with a stored credential, no rejection and status "Online", the chip is active
        /// and reads Online, Connect is disabled and labelled as reconnect, and the code and name
        /// boxes are disabled. With a rejected credential the chip is inactive, the boxes are
        /// enabled, and Connect reads as pair-again and stays enabled.
        /// </summary>
        private void UpdateState(string value)
        {
            bool hasCredential = _config.HasHubCredential;
            bool rejected = _client.CredentialRejected;
            // The status string is matched against fixed values: a case-insensitive prefix marks
            // connecting, and an exact "Online" marks online. Any other value counts as simply
            // paired when a credential is stored.
            bool connecting = value.StartsWith("Verbinde", StringComparison.OrdinalIgnoreCase);
            bool online = string.Equals(value, "Online", StringComparison.OrdinalIgnoreCase);
            // The chip is active for any stored credential that has not been rejected, whatever
            // the status text says.
            _hubStatus.Active = hasCredential && !rejected;
            if (!hasCredential) _hubStatus.Text = UiText.Get("notPaired");
            else if (rejected) _hubStatus.Text = UiText.Get("pairingRejected");
            else if (online) _hubStatus.Text = "Online";
            else if (connecting) _hubStatus.Text = UiText.Get("connecting");
            else _hubStatus.Text = UiText.Get("paired");
            // Shows the server name, falls back to the server id when the name is blank, and shows
            // a placeholder when there is no credential.
            _hubServer.Text = hasCredential ? (string.IsNullOrWhiteSpace(_config.HubServerName) ? _config.HubServerId : _config.HubServerName) : UiText.Get("noPairedConnection");
            _hubServer.ForeColor = hasCredential ? AppTheme.Text : AppTheme.Muted;
            // The code and name can only be edited when a new pairing is possible: when there is
            // no credential or the stored one was rejected.
            _code.Enabled = !hasCredential || rejected;
            _name.Enabled = !hasCredential || rejected;
            _disconnect.Enabled = hasCredential;
            // Connect stays enabled after a rejection. With a valid credential it is enabled only
            // when the client is neither online nor connecting; without a credential it is enabled
            // unless the client is connecting.
            _connect.Enabled = rejected || (hasCredential ? (!online && !connecting) : !connecting);
            _connect.Text = rejected ? UiText.Get("pairAgain") : (hasCredential ? UiText.Get("reconnect") : UiText.Get("addConnection"));
            // Same rule as the create button in UpdateLiveButtons, kept here so hub state changes
            // update it immediately.
            _liveCreate.Enabled = hasCredential && !rejected && !_liveBusy && (_liveState == null || !_liveState.Active);
            // Without a usable credential, any stored live link is cleared, which hides its URL
            // and disables the copy, open and revoke buttons.
            if (!hasCredential || rejected)
            {
                UpdateLiveState(null);
            }
        }

        /// <summary>
        /// Builds and runs the local-network card. The dialog only places Card and forwards address
        /// updates, language refreshes and QR release.
        /// </summary>
        internal sealed class LanCard
        {
            internal readonly WfCard Card;
            private readonly Func<bool, string> _applyLanEnabled;
            private readonly WfCheckBox _lanEnabled;
            private readonly WfStatusChip _lanStatus;
            private readonly TextBox _lanAddress;
            private readonly Button _lanCopy;
            private readonly Button _lanOpen;
            private readonly PictureBox _lanQr;
            /// <summary>
            /// QR bitmap owned by this card; ReleaseQrCode disposes it before it is replaced and
            /// when the dialog is disposed.
            /// </summary>
            private Bitmap _qrCode;
            /// <summary>
            /// The single address chosen from the last address list. Null means there is no usable
            /// address, which disables copy and open and shows the placeholder text.
            /// </summary>
            private string _currentLanAddress;
            /// <summary>
            /// Re-entry guard: unchecking the box inside LanEnabledChanged raises CheckedChanged
            /// again, and this flag makes that second call return at once.
            /// </summary>
            private bool _updatingLan;

            internal LanCard(bool lanEnabled, Func<bool, string> applyLanEnabled)
            {
                _applyLanEnabled = applyLanEnabled;
                WfCard lanCard = new WfCard
                {
                    Dock = DockStyle.Top,
                    AutoSize = false,
                    Height = 218,
                    Margin = new Padding(0, 0, 0, 14),
                    Padding = new Padding(20)
                };
                // Three columns matching the hub card; column 2 holds the status chip and the QR
                // image.
                TableLayoutPanel lanGrid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, RowCount = 5, Margin = new Padding(0) };
                lanGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
                lanGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                lanGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
                lanGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                lanGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                lanGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                lanGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // The last row takes the remaining height, so the rows above keep their natural
                // sizes.
                lanGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                Label lanHeader = SectionTitle(UiText.Get("localNetwork"));
                lanGrid.Controls.Add(lanHeader, 0, 0);
                lanGrid.SetColumnSpan(lanHeader, 2);
                _lanStatus = new WfStatusChip
                {
                    Name = "LanStatusChip",
                    Text = UiText.Get("connectionInactive"),
                    Anchor = AnchorStyles.Right
                };
                lanGrid.Controls.Add(_lanStatus, 2, 0);
                _lanEnabled = new WfCheckBox
                {
                    Name = "LanEnabled",
                    Text = UiText.Get("connectionLanEnable"),
                    Checked = lanEnabled,
                    AutoSize = true,
                    Margin = new Padding(0, 10, 0, 9)
                };
                lanGrid.Controls.Add(_lanEnabled, 0, 1);
                lanGrid.SetColumnSpan(_lanEnabled, 2);
                lanGrid.Controls.Add(FieldLabel(UiText.Get("localAddress")), 0, 2);
                _lanAddress = ReadOnlyAddress("LanAddress");
                lanGrid.Controls.Add(_lanAddress, 1, 2);
                FlowLayoutPanel lanActions = Actions();
                _lanCopy = ActionButton(UiText.Get("copyAddress"));
                _lanOpen = ActionButton(UiText.Get("openBrowser"));
                lanActions.Controls.Add(_lanCopy);
                lanActions.Controls.Add(_lanOpen);
                lanGrid.Controls.Add(lanActions, 1, 3);
                _lanQr = new PictureBox
                {
                    Name = "LanQrCode",
                    Size = new Size(96, 96),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.White,
                    Visible = false,
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    Margin = new Padding(14, 6, 10, 0)
                };
                lanGrid.Controls.Add(_lanQr, 2, 1);
                // The QR image spans rows 1 to 3 beside the checkbox, address and buttons.
                lanGrid.SetRowSpan(_lanQr, 3);
                lanCard.Controls.Add(lanGrid);
                Card = lanCard;
                _lanEnabled.CheckedChanged += LanEnabledChanged;
                _lanCopy.Click += (s, e) => CopyText(_currentLanAddress, _lanCopy, UiText.Get("addressCopied"));
                _lanOpen.Click += (s, e) => OpenUrl(_currentLanAddress);
            }

            internal void RefreshLanguage()
            {
                // Only the placeholder is refreshed; a real address stays as it is.
                if (_currentLanAddress == null) _lanAddress.Text = UiText.Get("lanInactive");
            }

            /// <summary>
            /// Passes the new checkbox state to the caller's callback and shows the address list it
            /// returns. If enabling produced no usable address, the box is unchecked again; the
            /// guard stops that revert from calling the callback a second time.
            /// </summary>
            private void LanEnabledChanged(object sender, EventArgs e)
            {
                if (_updatingLan) return;
                _updatingLan = true;
                try
                {
                    // Without a callback the address list is null, so no address is found.
                    string addresses = _applyLanEnabled == null ? null : _applyLanEnabled(_lanEnabled.Checked);
                    UpdateLanAddress(addresses);
                    if (_lanEnabled.Checked && _currentLanAddress == null)
                    {
                        // With an empty or loopback-only list, the checkbox cannot stay checked.
                        _lanEnabled.Checked = false;
                    }
                }
                finally
                {
                    _updatingLan = false;
                }
            }

            internal void UpdateLanAddress(string addresses)
            {
                // The address is stored even when the box is unchecked, so the text field can show
                // it while copy and open stay disabled.
                _currentLanAddress = PreferredLanAddress(addresses);
                bool active = _lanEnabled.Checked && _currentLanAddress != null;
                _lanStatus.Active = active;
                _lanStatus.Text = active ? UiText.Get("connectionActive") : UiText.Get("connectionInactive");
                _lanAddress.Text = _currentLanAddress ?? UiText.Get("lanInactive");
                _lanCopy.Enabled = _lanOpen.Enabled = active;
                // The previous bitmap is always released first, so repeated updates do not pile up
                // images.
                ReleaseQrCode();
                if (active)
                {
                    try
                    {
                        // The bitmap is kept in _qrCode so that ReleaseQrCode can dispose it
                        // later.
                        _qrCode = QrCode.Encode(_currentLanAddress, 4);
                        _lanQr.Image = _qrCode;
                        _lanQr.Visible = true;
                    }
                    catch (ArgumentException)
                    {
                        // If encoding rejects the text, only the QR image is hidden; the address
                        // and buttons stay usable.
                        _lanQr.Visible = false;
                    }
                }
                else _lanQr.Visible = false;
            }

            /// <summary>
            /// Safe to call repeatedly; it returns at once when no bitmap is held.
            /// </summary>
            internal void ReleaseQrCode()
            {
                if (_qrCode == null) return;
                // The PictureBox is detached before the bitmap is disposed, so it never refers to
                // a disposed image.
                _lanQr.Image = null;
                _qrCode.Dispose();
                _qrCode = null;
            }
        }

        internal static string PreferredLanAddress(string addresses)
        {
            if (string.IsNullOrWhiteSpace(addresses)) return null;
            // The CRLF separator is listed before LF, so Windows line endings split cleanly
            // without leaving a trailing carriage return.
            foreach (string raw in addresses.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string address = raw.Trim();
                if (address.Length > 0 && address.IndexOf("127.0.0.1", StringComparison.Ordinal) < 0) return address;
            }
            return null;
        }

        /// <summary>
        /// Without a stored credential, the live state is cleared locally and no request is made.
        /// Otherwise the link is fetched quietly, with no error dialog.
        /// </summary>
        private void RefreshLiveLink()
        {
            if (!_config.HasHubCredential) { UpdateLiveState(null); return; }
            RunLiveLink(() => _client.GetLiveLink(), false);
        }

        /// <summary>
        /// Runs one live-link operation at a time. It marks the section busy and disables the
        /// buttons, runs the operation on the thread pool, and then returns to the UI thread to
        /// apply the result. Success goes through UpdateLiveState. A fault re-checks the hub state,
        /// restores the buttons and shows the link as unreachable.
        /// </summary>
        private void RunLiveLink(Func<HubLiveLinkState> operation, bool showError)
        {
            if (_liveBusy) return;
            _liveBusy = true;
            UpdateLiveButtons();
            _liveStatus.Text = UiText.Get("loading");
            // The continuation uses TaskScheduler.Default and so runs on a pool thread; control
            // access therefore goes through BeginInvoke.
            Task.Factory.StartNew(operation).ContinueWith(task =>
            {
                try
                {
                    // If the dialog closed while the request was running, the result is dropped.
                    if (IsDisposed || !IsHandleCreated) return;
                    // The catch below handles BeginInvoke failing when the handle is destroyed
                    // between the check and the call.
                    BeginInvoke(new Action(() =>
                    {
                        // The busy flag is cleared on the UI thread before anything else, so the
                        // button updates below see the request as finished.
                        _liveBusy = false;
                        if (task.IsFaulted)
                        {
                            // Re-checking the hub state lets a credential rejection reported
                            // during the call clear the live section. The status text is then
                            // overwritten with the unreachable message.
                            UpdateState(_client.Status);
                            UpdateLiveButtons();
                            _liveStatus.Active = false;
                            _liveStatus.Text = UiText.Get("unreachable");
                            // GetBaseException unwraps the task's AggregateException, so the
                            // message shows the innermost error.
                            if (showError) WfMessageBox.Show(UiText.Get("liveManageError") + task.Exception.GetBaseException().Message, "WelriNex Hub", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else UpdateLiveState(task.Result);
                    }));
                }
                catch (InvalidOperationException) { }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Stores the result and clears the busy flag, so every outcome that passes through here
        /// ends the busy period. A null or inactive state shows the inactive chip and the no-link
        /// placeholder instead of a URL.
        /// </summary>
        private void UpdateLiveState(HubLiveLinkState state)
        {
            _liveState = state;
            _liveBusy = false;
            bool active = state != null && state.Active;
            _liveStatus.Active = active;
            _liveStatus.Text = active ? UiText.Get("connectionActive") : UiText.Get("connectionInactive");
            _liveAddress.Text = active ? state.Url : UiText.Get("noLiveLink");
            UpdateLiveButtons();
        }

        /// <summary>
        /// Create is available only when there is no active link; copy, open and revoke only when
        /// there is one. All four are off while a request runs or when the credential is missing or
        /// rejected.
        /// </summary>
        private void UpdateLiveButtons()
        {
            bool credential = _config.HasHubCredential && !_client.CredentialRejected;
            bool active = _liveState != null && _liveState.Active;
            _liveCreate.Enabled = credential && !active && !_liveBusy;
            _liveCopy.Enabled = _liveOpen.Enabled = _liveRevoke.Enabled = credential && active && !_liveBusy;
        }

        private void RevokeLiveLink()
        {
            // Without an active link there is nothing to revoke, so no dialog is shown.
            if (_liveState == null || !_liveState.Active) return;
            // Revoking needs an explicit Yes; its failures are reported because showError is true.
            if (WfMessageBox.Show(UiText.Get("revokeLiveConfirm"), "WelriNex Hub", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            RunLiveLink(() => _client.RevokeLiveLink(), true);
        }

        /// <summary>
        /// Saves the external name first. With a valid stored credential it reconnects: it resets
        /// the base URL to the release address, enables the hub, saves, restarts the client and
        /// notifies the caller. With no credential, or a rejected one, it runs the pairing flow
        /// instead.
        /// </summary>
        private void Connect()
        {
            SaveExternalPlayerName();
            if (_config.HasHubCredential && !_client.CredentialRejected)
            {
                _config.HubBaseUrl = HubSourceClient.ReleaseHubBaseUrl;
                _config.HubEnabled = true;
                _config.Save();
                _client.Start();
                if (_connectionChanged != null) _connectionChanged();
                Changed = true;
                UpdateState(_client.Status);
            }
            else Pair();
        }

        /// <summary>
        /// Pairs synchronously under a wait cursor. It protects the returned credential and checks
        /// that unprotecting it gives back the same value, saves the config, then loads a fresh
        /// config and compares the ids and credential to confirm they were stored. Either check
        /// failing throws CryptographicException, which restores the earlier hub settings.
        /// </summary>
        private void Pair()
        {
            string baseUrl = HubSourceClient.ReleaseHubBaseUrl;
            string code = _code.Text.Trim();
            string name = _name.Text.Trim();
            // Both values are trimmed first; a code shorter than 8 characters or an empty name
            // stops here with a warning and changes nothing.
            if (code.Length < 8 || name.Length < 1)
            {
                WfMessageBox.Show(UiText.Get("pairingRequired"), "WelriNex Hub", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Snapshot of every hub field that pairing overwrites, used by RestoreHubConfiguration
            // when saving or verification fails.
            bool previousEnabled = _config.HubEnabled;
            string previousBaseUrl = _config.HubBaseUrl;
            string previousServerId = _config.HubServerId;
            string previousSourceId = _config.HubSourceId;
            string previousName = _config.HubServerName;
            string previousKind = _config.HubSourceKind;
            string previousCredential = _config.HubSourceCredentialProtected;
            try
            {
                UseWaitCursor = true;
                // Disabled during the blocking call; the finally block enables it again through
                // UpdateState.
                _connect.Enabled = false;
                // The source kind sent here and the kind saved below both come from dediHost:
                // "dedi" or "app".
                HubPairResult result = HubSourceClient.Pair(baseUrl, code, name, _dediHost ? "dedi" : "app");
                string protectedCredential = PublicAccessSecurity.ProtectCurrentUserStrict(result.SourceCredential);
                // Round-trip check: if the protected value cannot be read back as the same
                // credential, nothing is written.
                if (PublicAccessSecurity.UnprotectCurrentUserStrict(protectedCredential) != result.SourceCredential) throw new CryptographicException(UiText.Get("pairingKeyVerify"));
                _config.HubBaseUrl = baseUrl;
                _config.HubServerId = result.ServerId;
                _config.HubSourceId = result.SourceId;
                _config.HubServerName = name;
                _config.HubSourceKind = _dediHost ? "dedi" : "app";
                _config.HubSourceCredentialProtected = protectedCredential;
                _config.HubEnabled = true;
                _config.Save();
                // The freshly loaded config has to match the pairing result exactly, which
                // confirms that the saved data can be read back with the same credential.
                AppConfig reloaded = AppConfig.Load();
                if (!reloaded.HasHubCredential || reloaded.HubServerId != result.ServerId || reloaded.HubSourceId != result.SourceId || reloaded.GetHubSourceCredential() != result.SourceCredential) throw new CryptographicException(UiText.Get("pairingKeySaveVerify"));
                Changed = true;
                _code.Clear();
                // The client starts only after both checks pass, so it never runs with an
                // unverified credential.
                _client.Start();
                if (_connectionChanged != null) _connectionChanged();
                // On success the pairing form is hidden, the view returns to the top, the hub
                // controls refresh, and the live link is fetched.
                _pairingCard.Visible = false;
                ResetScroll();
                UpdateState(_client.Status);
                RefreshLiveLink();
                WfMessageBox.Show(UiText.Get("pairingSuccess"), "WelriNex Hub", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (CryptographicException)
            {
                // Only this branch rolls back, because the CryptographicExceptions come from the
                // checks that follow writes to _config.
                RestoreHubConfiguration(previousEnabled, previousBaseUrl, previousServerId, previousSourceId, previousName, previousKind, previousCredential);
                WfMessageBox.Show(UiText.Get("pairingSaveError"), "WelriNex Hub", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (HubPairException ex)
            {
                // HubPairException comes from the pairing request itself, before any config field
                // is written, so showing the message is enough.
                WfMessageBox.Show(PairErrorMessage(ex), "WelriNex Hub", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                WfMessageBox.Show(UiText.Get("pairingFailedDetail") + ex.Message, "WelriNex Hub", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                UseWaitCursor = false;
                // Runs on every path, so the connect button and the other controls reflect the
                // final credential state.
                UpdateState(_client.Status);
            }
        }

        /// <summary>
        /// Asks for confirmation, with an extra warning when a live link is active. It then unpairs
        /// through the client, clears the live state and refreshes the hub controls; failures are
        /// reported with the exception text.
        /// </summary>
        private void Disconnect()
        {
            string liveNotice = (_liveState != null && _liveState.Active) ? UiText.Get("removeLiveWarning") : "";
            if (WfMessageBox.Show(UiText.Get("removePairingConfirm") + liveNotice, "WelriNex Hub", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                UseWaitCursor = true;
                _client.DisconnectAndUnpair();
                Changed = true;
                // The live section is cleared directly, because no link can remain usable without
                // the pairing.
                UpdateLiveState(null);
                UpdateState(_client.Status);
            }
            catch (Exception ex)
            {
                WfMessageBox.Show(UiText.Get("disconnectError") + ex.Message, "WelriNex Hub", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                UseWaitCursor = false;
                // Runs even after a failure, so the controls match whatever credential state the
                // client left.
                UpdateState(_client.Status);
            }
        }

        /// <summary>
        /// Saves the trimmed external name only when it differs from the saved value. The ordinal
        /// comparison makes repeated Leave and closing events cheap; a stored null compared with an
        /// empty box still saves once, as an empty string.
        /// </summary>
        private void SaveExternalPlayerName()
        {
            string value = _externalPlayerName.Text.Trim();
            if (string.Equals(_config.HubExternalPlayerName, value, StringComparison.Ordinal)) return;
            _config.HubExternalPlayerName = value;
            _config.Save();
            Changed = true;
            // A changed name also notifies the caller, like the other connection changes.
            if (_connectionChanged != null) _connectionChanged();
        }

        /// <summary>
        /// Copies a non-blank value to the clipboard and briefly swaps the button text for a
        /// confirmation, then puts the old text back after 1400 ms. Shared with LanCard for the
        /// address copy button.
        /// </summary>
        internal static void CopyText(string value, Button button, string confirmation)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            try
            {
                Clipboard.SetText(value);
                // A second click while the confirmation is showing only copies, so the
                // confirmation text is never saved as the text to restore.
                if (button.Text == confirmation) return;
                string old = button.Text;
                button.Text = confirmation;
                // Timer here is the Windows Forms timer, so Tick runs on the UI thread and can
                // change the button text directly.
                Timer timer = new Timer { Interval = 1400 };
                // The timer stops and disposes itself on its first tick; the IsDisposed check
                // skips the restore if the dialog has already closed.
                timer.Tick += (s, e) => { timer.Stop(); timer.Dispose(); if (!button.IsDisposed) button.Text = old; };
                timer.Start();
            }
            catch (Exception ex)
            {
                WfMessageBox.Show(UiText.Get("copyFailed") + ex.Message, "Information", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Opens only absolute http or https addresses; null, relative or other-scheme values are
        /// ignored silently.
        /// </summary>
        internal static void OpenUrl(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return;
            // Shell execution hands the normalised AbsoluteUri to the system's default handler for
            // that scheme.
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { WfMessageBox.Show(UiText.Get("browserOpenError") + ex.Message, "Information", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// When the pairing card becomes visible, grows a short window and scrolls the card into
        /// view; hiding it scrolls back to the top. The window is never shrunk here.
        /// </summary>
        private void UpdateDialogHeight()
        {
            if (_pairingCard.Visible && Height < 680)
            {
                // The target is 680 or the screen's working-area height minus 40, whichever is
                // smaller. Example: a 600-high window on a 1040 working area becomes 680, and on a
                // 700 working area it becomes 660.
                Height = Math.Min(680, Screen.FromControl(this).WorkingArea.Height - 40);
            }
            UpdateContentSize();
            PerformLayout();
            // Runs after the layout pass, so the card's position is current when it is scrolled
            // to.
            if (_pairingCard.Visible) _scrollHost.ScrollControlIntoView(_pairingCard);
            else ResetScroll();
        }

        /// <summary>
        /// Sizes the content panel by hand. It reserves the vertical scrollbar's width, sets each
        /// card's inner grid to the remaining width, sizes each card from the grid's preferred
        /// height, and makes the panel at least as tall as the viewport.
        /// </summary>
        private void UpdateContentSize()
        {
            // The guard covers calls that arrive while the form is disposing or before both
            // containers exist.
            if (IsDisposed || Disposing || _content == null || _scrollHost == null) return;
            // Subtracting the scrollbar width plus 2 keeps a vertical scrollbar from forcing
            // horizontal scrolling. Example: an 864 viewport with a 17-pixel bar gives 845; the
            // floor is 520.
            int width = Math.Max(520, _scrollHost.ClientSize.Width - (SystemInformation.VerticalScrollBarWidth + 2));
            _content.Width = width;
            // Only cards are resized; the title, intro and footer rows keep their auto sizes.
            foreach (Control control in _content.Controls)
            {
                WfCard card = control as WfCard;
                if (card == null || card.Controls.Count == 0) continue;
                Control child = card.Controls[0];
                // The inner width takes away the panel padding (18+18), the card margin (0) and
                // the card padding (20+20). Example: 845 − 36 − 0 − 40 = 769.
                int childWidth = Math.Max(1, width - _content.Padding.Horizontal - card.Margin.Horizontal - card.Padding.Horizontal);
                // The game hint gets a matching maximum width so it wraps inside the card instead
                // of widening it.
                if (card.Name == "GameConnectionCard") _gameHint.MaximumSize = new Size(childWidth, 0);
                child.Width = childWidth;
                child.PerformLayout();
                // Card height is the child's preferred height at the new width plus the vertical
                // padding (40), so cards grow and shrink as their text wraps.
                card.Height = child.GetPreferredSize(new Size(childWidth, 0)).Height + card.Padding.Vertical;
            }
            _content.PerformLayout();
            int contentHeight = _content.GetPreferredSize(new Size(width, 0)).Height;
            // A panel shorter than the viewport is stretched to fill it; a taller one lets the
            // scroll host scroll.
            _content.Height = Math.Max(_scrollHost.ClientSize.Height, contentHeight);
        }

        /// <summary>
        /// Keeps the window 40 pixels inside the current screen's working area in each direction.
        /// Example: a window 800 high on a 720-high working area becomes 680.
        /// </summary>
        private void FitToWorkingArea()
        {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            if (Height > area.Height - 40) Height = area.Height - 40;
            if (Width > area.Width - 40) Width = area.Width - 40;
        }

        private void ResetScroll()
        {
            // Point.Empty scrolls back to the top-left corner.
            _scrollHost.AutoScrollPosition = Point.Empty;
            _scrollHost.PerformLayout();
        }

        /// <summary>
        /// Writes the snapshot taken before pairing back to the config and saves it, including the
        /// earlier protected credential, which may be null.
        /// </summary>
        private void RestoreHubConfiguration(bool enabled, string baseUrl, string serverId, string sourceId, string serverName, string sourceKind, string protectedCredential)
        {
            _config.HubEnabled = enabled;
            _config.HubBaseUrl = baseUrl;
            _config.HubServerId = serverId;
            _config.HubSourceId = sourceId;
            _config.HubServerName = serverName;
            _config.HubSourceKind = sourceKind;
            _config.HubSourceCredentialProtected = protectedCredential;
            _config.Save();
        }

        /// <summary>
        /// Turns a pairing failure into a message for the user. Network failures get the technical
        /// detail after a blank line. Rejected and server failures, and every other kind including
        /// invalid replies, get HTTP details appended through HttpDetail.
        /// </summary>
        internal static string PairErrorMessage(HubPairException error)
        {
            if (error == null) return UiText.Get("pairingFailed");
            if (error.Kind == HubPairFailureKind.Network)
            {
                return UiText.Get("hubUnavailable") + (string.IsNullOrEmpty(error.TechnicalDetail) ? "" : "\r\n\r\n" + error.TechnicalDetail);
            }
            if (error.Kind == HubPairFailureKind.Rejected)
            {
                return UiText.Get("hubCodeRejected") + HttpDetail(error);
            }
            if (error.Kind == HubPairFailureKind.Server)
            {
                return UiText.Get("hubServerError") + HttpDetail(error);
            }
            // Any kind not matched above is reported as an invalid pairing reply.
            return UiText.Get("hubInvalidPairReply") + HttpDetail(error);
        }

        /// <summary>
        /// Builds the detail text from three optional parts: the HTTP status when it is above zero,
        /// the server's message when it is present, and the technical detail only for
        /// invalid-response failures. With none of them the result is an empty string.
        /// </summary>
        private static string HttpDetail(HubPairException error)
        {
            string value = error.HttpStatus > 0 ? UiText.Get("httpStatus") + error.HttpStatus : "";
            if (!string.IsNullOrEmpty(error.ServerMessage)) value += UiText.Get("hubMessage") + error.ServerMessage;
            if (error.Kind == HubPairFailureKind.InvalidResponse && !string.IsNullOrEmpty(error.TechnicalDetail))
            {
                value += "\r\nDetail: " + error.TechnicalDetail;
            }
            return value;
        }

        /// <summary>
        /// When called with disposing true, the LAN card's QR bitmap is released before the base
        /// class disposes the form's controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _lan.ReleaseQrCode();
            base.Dispose(disposing);
        }
    }
}
