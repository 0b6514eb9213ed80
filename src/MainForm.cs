/*
 * Hosts the main map window, driven by two timers: a 100 ms poll reads telemetry snapshots from
 * the configured folder, and a 50 ms render tick interpolates them onto the map canvas, applies
 * follow mode and publishes view changes. Each accepted snapshot goes to the layer panel, the
 * follow list, the LAN viewer server and the hub client. A map or session change starts a
 * background image load, and its result is dropped if a newer load or a session reset has happened
 * since. Polling, rendering and ClearSession share the session fields (sequence, map key, session
 * id, latest snapshot), and ClearSession resets them when the game session ends or its telemetry
 * goes stale. Presentation settings travel both ways: local view changes are captured, serialised
 * and pushed out, while remote presentation requests are moved onto the UI thread and applied.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelreTo
{
    /// <summary>
    /// Work done on background tasks, and requests raised by the LAN server and hub client, is
    /// brought back to the UI thread with BeginInvoke before it reads or changes the form's fields.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private CheckBox _helpersToggle;
        private CheckBox _contractsToggle;
        private FilterDropdown _displays;
        /// <summary>
        /// Earliest UTC time an unforced helper request may be written. The value
        /// DateTime.MinValue, set when the helpers toggle changes or the map changes, lets the next
        /// call write at once.
        /// </summary>
        private DateTime _helperRequestAt;
        /// <summary>
        /// Throttle for RefreshHelperStatus, which the 50 ms render tick calls. Moving this time
        /// 500 ms ahead on each pass limits the full helper and contract update to about twice a
        /// second instead of twenty times.
        /// </summary>
        private DateTime _helperUiAt;
        /// <summary>
        /// Runs the full helper and contract update at most once per 500 ms, however often the
        /// render tick calls it.
        /// </summary>
        private void RefreshHelperStatus()
        {
            if (DateTime.UtcNow < _helperUiAt) return;
            _helperUiAt = DateTime.UtcNow.AddMilliseconds(500);
            UpdateHelperMonitor();
        }
        /// <summary>
        /// Re-labels the helper and contract toggles and the displays dropdown, then hands the
        /// canvas the latest snapshot for contracts and for helpers. The third argument is true
        /// only when a snapshot exists and nothing newer has arrived for more than 3 seconds, so
        /// having no snapshot at all never counts as old data. The first check returns early when
        /// the helpers toggle does not exist yet.
        /// </summary>
        private void UpdateHelperMonitor()
        {
            if (_helpersToggle == null) return;
            _helpersToggle.Text = UiText.Get("helpers");
            if (_contractsToggle != null) _contractsToggle.Text = UiText.Get("contracts");
            if (_displays != null) _displays.UpdateSummary();
            if (_canvas != null)
            {
                _canvas.UpdateContracts(_latestSnapshot, _config.ShowContracts,
                    _latestSnapshot != null && DateTime.UtcNow - _lastTelemetryUtc > TimeSpan.FromSeconds(3));
            }
            // Called unforced, so the request file is rewritten at most every 10 seconds unless a
            // toggle change or a map change has reset _helperRequestAt.
            WriteHelperRequest(false);
            if (_canvas != null) _canvas.UpdateHelpers(_latestSnapshot, _config.ShowHelpers,
                _latestSnapshot != null && DateTime.UtcNow - _lastTelemetryUtc > TimeSpan.FromSeconds(3));
        }
        /// <summary>
        /// Writes helper_request.xml into the telemetry folder, carrying the current map id,
        /// session id and whether helpers should be shown. Nothing is written until a snapshot with
        /// a map exists. The force flag skips the 10-second throttle, as StopHelperMonitor needs.
        /// </summary>
        private void WriteHelperRequest(bool force)
        {
            TelemetrySnapshot snap = _latestSnapshot;
            if (snap == null || snap.Map == null) return;
            if (!force && DateTime.UtcNow < _helperRequestAt) return;
            // The next allowed time is set before the write is tried, so a write that fails with
            // an I/O or access error is also not retried for 10 seconds unless forced.
            _helperRequestAt = DateTime.UtcNow.AddSeconds(10);
            try
            {
                string path = Path.Combine(_config.TelemetryPath, "helper_request.xml");
                // The document is saved to a side file first and then swapped in, so the request
                // file only changes by a whole-file replace or rename and never holds half a
                // document.
                string tmp = path + ".tmp";
                new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement("helperRequest",
                    new System.Xml.Linq.XAttribute("schemaVersion", "1"),
                    new System.Xml.Linq.XAttribute("mapId", snap.Map.Id),
                    new System.Xml.Linq.XAttribute("sessionId", snap.SessionId),
                    new System.Xml.Linq.XAttribute("sequence", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture)),
                    new System.Xml.Linq.XAttribute("enabled", _config.ShowHelpers ? "true" : "false"),
                    new System.Xml.Linq.XAttribute("complete", "true"))).Save(tmp);
                // File.Replace needs an existing target, so the first write renames the temporary
                // file instead. The null argument means no backup copy of the old file is kept.
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Sends one last forced request with enabled set to false, then restores the user's
        /// choice. OnFormClosing calls this before saving the config, so the ShowHelpers value
        /// written to disk is the user's and not the shutdown value.
        /// </summary>
        private void StopHelperMonitor()
        {
            bool show = _config.ShowHelpers;
            _config.ShowHelpers = false;
            WriteHelperRequest(true);
            _config.ShowHelpers = show;
        }
        /// <summary>
        /// Shared settings object: toggles and view changes write into it directly. It is saved on
        /// language change, on a new telemetry folder, on a LAN toggle in the connections dialog
        /// and on close.
        /// </summary>
        private readonly AppConfig _config;
        private readonly MapCanvas _canvas;
        private readonly ToolStrip _toolbar;
        private readonly WrappingMapToolbar _mapToolbar;
        private readonly ComboBox _monitorCombo;
        private readonly ToolStripButton _fullscreenButton;
        /// <summary>
        /// Three slots: the GPS toggle, the vehicle HUD toggle and, at index 2, the HUD unit combo,
        /// which is filled in after it is built. ApplyLanguage reads slot 2 back as a ComboBox.
        /// </summary>
        private readonly Control[] _localControls;
        private readonly ToolStripButton _alwaysOnTopButton;
        private readonly ToolStripLabel _zoomLabel;
        private readonly ComboBox _followCombo;
       private readonly ComboBox _layerCombo;
       private readonly CheckBox _fieldBordersToggle;
       private readonly CheckBox _fieldNumbersToggle;
       private readonly CheckBox _farmlandNumbersToggle;
       private readonly CheckBox _ownNumbersToggle;
       private readonly CheckBox _poisToggle;
        private readonly ComboBox _languageCombo;
        private readonly ToolStripStatusLabel _statusLabel;
        private readonly TelemetryReader _reader;
        /// <summary>
        /// Receives every accepted snapshot in PollTelemetry and supplies the RenderState that
        /// RenderFrame draws on each tick.
        /// </summary>
        private readonly SnapshotInterpolator _interpolator = new SnapshotInterpolator();
        /// <summary>
        /// These are Windows Forms timers, so their Tick handlers run on the UI thread between
        /// other UI messages. Both start only in the Shown handler and stop in OnFormClosing.
        /// </summary>
        private readonly Timer _pollTimer;
        private readonly Timer _renderTimer;
        private readonly LayerPanel _layers;
        private readonly LanViewerServer _lanServer;
        private readonly ToolStripButton _lanButton;
        private readonly ToolStripButton _lanAddress;
        private readonly ToolStripButton _hubButton;
        private readonly ToolStripButton _gameButton;
        /// <summary>
        /// MinValue lets the first unforced folder check run right away.
        /// </summary>
        private DateTime _nextGameFolderCheckUtc = DateTime.MinValue;
        private readonly HubSourceClient _hubClient;
        private readonly bool _dediHost;
        private NotifyIcon _hostTray;
        /// <summary>
        /// Follows the latest snapshot's source mode. Together with _dediHost it decides whether
        /// the tray icon exists and whether closing the window only hides it.
        /// </summary>
        private bool _automaticDediTray;
        /// <summary>
        /// Set when closing only hid the window, so ObserveHostSource can bring the window back
        /// once the source switches to desktop.
        /// </summary>
        private bool _hiddenToTray;

        /// <summary>
        /// Reacts to the source mode of each new snapshot by creating or removing the tray icon.
        /// </summary>
        private void ObserveHostSource(string sourceMode)
        {
            // Any other source mode, including null, leaves the tray and window state as they are.
            if (sourceMode != "dedicated" && sourceMode != "desktop") return;
            _automaticDediTray = sourceMode == "dedicated";
            // A dedicated host keeps its tray and background polling even when the current source
            // reports desktop. Only a form that was not started as host drops the tray again.
            if (_dediHost || _automaticDediTray)
            {
                _layers.EnsureBackgroundPolling();
                EnsureHostTray();
            }
            else
            {
                DisposeHostTray();
                // A window that was hidden to the tray is shown again, because once the tray is
                // gone nothing else could bring it back.
                if (_hiddenToTray) { _hiddenToTray = false; Show(); WindowState = FormWindowState.Normal; Activate(); }
            }
        }

        /// <summary>
        /// Creates the tray icon once; later calls return at once. Its menu offers open and exit,
        /// and a double click also restores the window.
        /// </summary>
        private void EnsureHostTray()
        {
            if (_hostTray != null) return;
            _hostTray = new NotifyIcon { Icon = AppTheme.ApplicationIcon, Text = "SELVILOR External Map – Dedi Host", Visible = true };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(UiText.Get("hostOpen"), null, delegate { _hiddenToTray = false; Show(); WindowState = FormWindowState.Normal; Activate(); });
            // Setting _allowDediExit before Close makes ShouldHideOnClose return false, so this
            // menu item really ends the application instead of hiding it again.
            menu.Items.Add(UiText.Get("hostExit"), null, delegate { _allowDediExit = true; Close(); });
            _hostTray.ContextMenuStrip = menu;
            _hostTray.DoubleClick += delegate { _hiddenToTray = false; Show(); WindowState = FormWindowState.Normal; Activate(); };
        }

        /// <summary>
        /// Hides the icon before disposing it. The menu reference is kept so the menu can be
        /// disposed after the icon is gone. Without a tray the method does nothing.
        /// </summary>
        private void DisposeHostTray()
        {
            if (_hostTray == null) return;
            _hostTray.Visible = false;
            ContextMenuStrip old = _hostTray.ContextMenuStrip;
            _hostTray.Dispose();
            _hostTray = null;
            if (old != null) old.Dispose();
        }
        /// <summary>
        /// Starts at -1 so the first snapshot with a sequence of 0 or more is accepted;
        /// PollTelemetry drops any sequence not greater than this.
        /// </summary>
        private long _lastSequence = -1;
        /// <summary>
        /// Time of the last accepted snapshot. RenderFrame treats more than 1.5 seconds without one
        /// as stale; the contract and helper views use 3 seconds.
        /// </summary>
        private DateTime _lastTelemetryUtc = DateTime.MinValue;
        /// <summary>
        /// True from the first accepted snapshot until ClearSession. It gates the session-end,
        /// stale and process checks, so an empty start never triggers a clear.
        /// </summary>
        private bool _hasTelemetry;
        /// <summary>
        /// Makes sure loss and recovery of telemetry are each logged once per outage rather than on
        /// every tick.
        /// </summary>
        private bool _lossLogged;
        /// <summary>
        /// Together with _sessionId it identifies the loaded map image. A change in either starts a
        /// new map load, and background results that no longer match are dropped.
        /// </summary>
        private string _mapKey;
        private string _sessionId;
        /// <summary>
        /// Raised for every map load and by ClearSession. A load continuation compares it with the
        /// value it captured, so only the newest load may set the image.
        /// </summary>
        private int _mapLoadToken;
        /// <summary>
        /// Status text shown while the map image loads or after a failed load; null once the image
        /// is in place.
        /// </summary>
        private string _mapLoadStatus;
        private bool _isFullscreen;
        /// <summary>
        /// Windowed bounds, restored when fullscreen ends and written to the config on close.
        /// </summary>
        private Rectangle _normalBounds;
        private bool _populatingMonitors;
        private DateTime _nextGameProcessCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Set once the game process has been seen since the last ClearSession. It lets a dedicated
        /// source be cleared later, after the local game has closed.
        /// </summary>
        private bool _observedLocalGame;
        /// <summary>
        /// Process probe used by RenderFrame. It is internal and can be reassigned, so another
        /// check can take its place; the default is IsGameRunning.
        /// </summary>
        internal Func<bool> GameProcessProbe = IsGameRunning;
        /// <summary>
        /// Empty means follow is off. Otherwise the key has the form "local:", "player:" or
        /// "vehicle:" followed by the marker id; ApplyFollow and CapturePresentation take it apart
        /// by that prefix.
        /// </summary>
        private string _followKey = "";
        /// <summary>
        /// Text built from everything that shapes the follow list. An empty string forces the next
        /// UpdateFollowChoices call to rebuild the list.
        /// </summary>
        private string _followSignature = "";
        /// <summary>
        /// Both guards are set while code refills a combo, so the selection handlers do not treat
        /// the programmatic change as a user choice.
        /// </summary>
        private bool _updatingFollow;
        private bool _updatingLayerCombo;
        /// <summary>
        /// URLs returned by the last successful LAN start, shown in the LAN tooltip and in the
        /// connections dialog.
        /// </summary>
        private readonly List<string> _lanUrls = new List<string>();
        /// <summary>
        /// Newest accepted snapshot, null between sessions. Helper requests, republishing, language
        /// refresh and the connections dialog read it.
        /// </summary>
        private TelemetrySnapshot _latestSnapshot;
        private bool _allowDediExit;
        private HelpForm _helpForm;
        /// <summary>
        /// JSON of the last presentation published or applied. The render tick compares a fresh
        /// capture with it to detect local changes.
        /// </summary>
        private string _presentationSignature = "";
        /// <summary>
        /// Id attached to the last presentation change. A request that comes back with this id is
        /// recognised as an echo of this window's own change.
        /// </summary>
        private string _presentationChangeId = "";
        /// <summary>
        /// True while a remote presentation is being applied, so the render tick does not publish
        /// the partly applied state as a local change.
        /// </summary>
        private bool _applyingPresentation;

        /// <summary>
        /// Builds the whole UI in one pass: a top toolbar with window, language, connection and
        /// help items, a wrapping map toolbar with zoom, follow, layer and display controls, the
        /// map canvas, the layer panel and the status strip. The wiring between layer panel,
        /// canvas, LAN server and hub client is done here too. Timers, the LAN server and the hub
        /// client only start once the form is first shown.
        /// </summary>
        public MainForm(AppConfig config, bool dediHost = false)
        {
            _config = config;
            _dediHost = dediHost;
            UiText.Language = config.Language;
            _reader = new TelemetryReader(config.TelemetryPath);
            _lanServer = new LanViewerServer(AppDomain.CurrentDomain.BaseDirectory, config.LanViewerToken);
            _hubClient = new HubSourceClient(config);
             // The start time goes to the reader before any poll. ClearSession makes the same call
             // with the time a session is cleared.
             DateTime sessionStartedUtc = DateTime.UtcNow;
             _reader.RequireFreshWritesAfter(sessionStartedUtc);
            Text = UiText.Get("appTitle");
            BackColor = Color.FromArgb(18, 22, 25);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9F);
            MinimumSize = new Size(640, 480);
            KeyPreview = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            // Manual placement must be set first, so the bounds from SetInitialBounds are not
            // replaced by a default window position.
            StartPosition = FormStartPosition.Manual;
            SetInitialBounds();
            _toolbar = new ToolStrip();
            _toolbar.GripStyle = ToolStripGripStyle.Hidden;
            _toolbar.RenderMode = ToolStripRenderMode.Professional;
            _toolbar.BackColor = AppTheme.Panel;
            _toolbar.ForeColor = AppTheme.Text;
            _toolbar.Dock = DockStyle.Top;
            // Flow layout with wrapping lets the top toolbar break into more rows on a narrow
            // window instead of hiding items.
            _toolbar.LayoutStyle = ToolStripLayoutStyle.Flow;
            _toolbar.AutoSize = false;
            ((FlowLayoutSettings)_toolbar.LayoutSettings).WrapContents = true;
            _mapToolbar = new WrappingMapToolbar
            {
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text
            };
             // The game status button is built this early because RefreshGameConnectionStatus
             // writes its text and check state at once.
             _gameButton = new ToolStripButton
             {
                 Name = "GameConnectionStatus",
                 Overflow = ToolStripItemOverflow.Never
             };
             // Forced, so the folder check runs now instead of waiting for the 2-second throttle.
             RefreshGameConnectionStatus(true);
            _monitorCombo = new WfComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = false,
                Width = 190,
                AccessibleName = UiText.Get("monitor"),
                BackColor = AppTheme.Surface,
                ForeColor = AppTheme.Text
            };
            _monitorCombo.SelectedIndexChanged += MonitorChanged;
            _toolbar.Items.Add(Host(_monitorCombo));
            _fullscreenButton = new ToolStripButton(UiText.Get("fullscreen"));
            _fullscreenButton.CheckOnClick = true;
            // SetFullscreen returns early when the state has not changed, so the checked button
            // and _isFullscreen stay in step.
            _fullscreenButton.Click += delegate { SetFullscreen(_fullscreenButton.Checked); };
            _alwaysOnTopButton = new ToolStripButton(UiText.Get("alwaysOnTop"));
            _alwaysOnTopButton.CheckOnClick = true;
            _alwaysOnTopButton.Checked = config.AlwaysOnTop;
            _alwaysOnTopButton.Click += delegate
            {
                TopMost = _alwaysOnTopButton.Checked;
                _config.AlwaysOnTop = TopMost;
            };
            _toolbar.Items.Add(_alwaysOnTopButton);
            WfButton zoomOut = MapButton("−");
            // Zoom in and zoom out use the same factor, so one click each way returns to the
            // start: 1.0 × 1.18 = 1.18, then 1.18 ÷ 1.18 = 1.0.
            zoomOut.Click += delegate { _canvas.ChangeZoom(1.0 / 1.18); };
            _mapToolbar.Controls.Add(zoomOut);
            WfButton zoomIn = MapButton("+");
            zoomIn.Click += delegate { _canvas.ChangeZoom(1.18); };
            _mapToolbar.Controls.Add(zoomIn);
            WfButton reset = MapButton(UiText.Get("resetView"));
            reset.Click += delegate { _canvas.ResetView(); };
            _mapToolbar.Controls.Add(reset);
            _zoomLabel = new ToolStripLabel();
           _followCombo = new WfComboBox
           {
               DropDownStyle = ComboBoxStyle.DropDownList,
               AutoSize = false,
                Width = 230
            };
            // The "off" entry with an empty key always sits at index 0; UpdateFollowChoices and
            // ResetFollow rebuild the list with it in front.
            _followCombo.Items.Add(new FollowChoice("", UiText.Get("followOff")));
            _followCombo.SelectedIndex = 0;
           _followCombo.SelectedIndexChanged += delegate
           {
               // Programmatic rebuilds set _updatingFollow; they set _followKey themselves
               // afterwards, so this handler only records choices made by the user.
               if (_updatingFollow) return;
               FollowChoice choice = _followCombo.SelectedItem as FollowChoice;
               _followKey = choice == null ? "" : choice.Key;
           };
           _mapToolbar.Controls.Add(_followCombo);
           _layerCombo = new WfComboBox
           {
               DropDownStyle = ComboBoxStyle.DropDownList,
               Width = 190,
               BackColor = AppTheme.Surface,
               ForeColor = AppTheme.Text
           };
           _layerCombo.SelectedIndexChanged += delegate
           {
               // The guard skips rebuilds made by PopulateLayerCombo and SelectLayerCombo, so
               // refilling the list never reselects a layer in the panel.
               if (_updatingLayerCombo || _layers == null) return;
               LayerChoice choice = _layerCombo.SelectedItem as LayerChoice;
               if (choice != null) _layers.SelectLayer(choice.Id);
           };
           _mapToolbar.Controls.Add(_layerCombo);
           // MapCheck sets Checked before it attaches the handler, so building these toggles calls
           // no callbacks. The null checks cover changes raised before _layers or _canvas is
           // assigned further down.
           _fieldBordersToggle = MapCheck(UiText.Get("bordersToggle"), config.ShowFieldBorders, delegate(bool value) {
               if (_layers != null) _layers.FieldBordersVisible = value;
           });
           _fieldNumbersToggle = MapCheck(UiText.Get("fieldNumbers"), config.ShowFieldNumbers, delegate(bool value) {
               if (_layers != null) _layers.FieldNumbersVisible = value;
           });
           _farmlandNumbersToggle = MapCheck(UiText.Get("farmlandNumbers"), config.ShowFarmlandNumbers, delegate(bool value) {
               if (_layers != null) _layers.FarmlandNumbersVisible = value;
           });
            _ownNumbersToggle = MapCheck(UiText.Get("ownNumbersTop"), config.OnlyOwnNumbers, delegate(bool value) {
                // The inequality check matters because OwnNumbersChanged sets this toggle's
                // Checked from the panel; without it that round trip would assign the same value
                // back to the panel.
                if (_layers != null && _layers.OnlyOwnNumbers != value) _layers.OnlyOwnNumbers = value;
            });
           // The POI toggle starts checked rather than from the config. The layer panel's
           // PoiDisplayChanged event later sets it to the panel's value.
           _poisToggle = MapCheck(UiText.Get("poisToggle"), true, delegate(bool value) {
               if (_canvas != null)
               {
                   _canvas.ShowPois = value;
                   _canvas.InvalidateStatic();
               }
           });
           _mapToolbar.Controls.Add(_fieldBordersToggle);
           _mapToolbar.Controls.Add(_fieldNumbersToggle);
           _mapToolbar.Controls.Add(_farmlandNumbersToggle);
           _mapToolbar.Controls.Add(_ownNumbersToggle);
           _mapToolbar.Controls.Add(_poisToggle);
            _helpersToggle = MapCheck(UiText.Get("helpers"), config.ShowHelpers, delegate(bool value)
            {
                _config.ShowHelpers = value;
                // Clearing the throttle means the following UpdateHelperMonitor writes the new
                // helper request at once instead of up to 10 seconds later.
                _helperRequestAt = DateTime.MinValue;
                UpdateHelperMonitor();
            });
            _toolbar.Items.Add(_fullscreenButton);
            CheckBox gps = MapCheck("GPS", config.ShowGpsLines, delegate(bool value)
            {
                _config.ShowGpsLines = value;
                if (_canvas != null)
                {
                    _canvas.ShowGpsLines = value;
                    _canvas.Invalidate();
                }
            });
            CheckBox vehicleHud = MapCheck(UiText.Get("vehicleHud"), config.ShowVehicleHud, delegate(bool value)
            {
                _config.ShowVehicleHud = value;
                if (_canvas != null)
                {
                    _canvas.ShowVehicleHud = value;
                    _canvas.Invalidate();
                }
            });
            // Slot 2 is a placeholder; the HUD unit combo is built next and put there before the
            // array is added to the toolbar.
            _localControls = new Control[] { gps, vehicleHud, null };
            WfComboBox hudUnit = new WfComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 65,
                DisplayPrefix = "",
                AccessibleName = UiText.Get("fillUnitLabel")
            };
            string[] hudUnits = new string[] { "L", "m³", "kg", "t" };
            hudUnit.Items.AddRange(hudUnits);
            // An unknown or missing saved unit gives IndexOf -1, which Math.Max turns into 0, so
            // the combo falls back to "L".
            hudUnit.SelectedIndex = Math.Max(0, Array.IndexOf(hudUnits, config.VehicleHudUnit ?? "L"));
            // Fits the combo to its text plus 37 pixels for the drop arrow and padding, never
            // below 65. For example, text measuring 20 pixels gives 57, so the width stays 65.
            Action fitUnit = delegate
            {
                hudUnit.Width = Math.Max(65, TextRenderer.MeasureText(
                    hudUnit.Text, hudUnit.Font).Width + 37);
            };
            fitUnit();
            hudUnit.FontChanged += delegate { fitUnit(); };
            hudUnit.SelectedIndexChanged += delegate
            {
                fitUnit();
                // Math.Max keeps the array index valid if the selection is ever -1.
                _config.VehicleHudUnit = hudUnits[Math.Max(0, hudUnit.SelectedIndex)];
                if (_canvas != null) { _canvas.VehicleHudUnit = _config.VehicleHudUnit; _canvas.Invalidate(); }
            };
            _localControls[2] = hudUnit;
            _mapToolbar.Controls.AddRange(_localControls);
            FlowLayoutPanel displayPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };
            _contractsToggle = MapCheck(UiText.Get("contracts"), config.ShowContracts, delegate(bool value) {
                _config.ShowContracts = value;
                UpdateHelperMonitor();
            });
            // Adding the HUD toggle here moves it out of the map toolbar, since a Windows Forms
            // control has only one parent; only the GPS toggle and the unit combo stay on the
            // toolbar.
            displayPanel.Controls.Add(vehicleHud);
            displayPanel.Controls.Add(_helpersToggle);
            displayPanel.Controls.Add(_contractsToggle);
            // The displays dropdown holds the HUD, helpers and contracts toggles; its summary text
            // is computed again by UpdateSummary, which UpdateHelperMonitor calls after a language
            // change.
            _displays = new FilterDropdown("", displayPanel)
            {
                Summary = delegate { return UiText.Get("displays"); }
            };
            _displays.UpdateSummary();
            _mapToolbar.Controls.Add(_displays);
            _languageCombo = new WfComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 120,
                AccessibleName = UiText.Get("language")
            };
            _languageCombo.Items.Add(new LanguageChoice("de", "Deutsch"));
            _languageCombo.Items.Add(new LanguageChoice("en", "English"));
            // Any language other than "en" shows the German entry.
            _languageCombo.SelectedIndex = config.Language == "en" ? 1 : 0;
            _languageCombo.SelectedIndexChanged += delegate
            {
                LanguageChoice choice = _languageCombo.SelectedItem as LanguageChoice;
                // Choosing the language already in use does nothing, so no save or relabelling
                // happens.
                if (choice == null || choice.Code == _config.Language) return;
                _config.Language = choice.Code;
                _config.Save();
                ApplyLanguage(choice.Code);
            };
            ToolStripControlHost languageHost = Host(_languageCombo);
            languageHost.Overflow = ToolStripItemOverflow.Never;
            _toolbar.Items.Add(languageHost);
            _lanButton = new ToolStripButton(UiText.Get("connections"));
            _lanButton.Overflow = ToolStripItemOverflow.Never;
            _lanButton.Click += delegate { ShowConnections(); };
            _toolbar.Items.Add(_lanButton);
            _toolbar.Items.Add(_gameButton);
            _lanAddress = new ToolStripButton(UiText.Get("lanOff"));
            _lanAddress.Overflow = ToolStripItemOverflow.Never;
            _toolbar.Items.Add(_lanAddress);
            _hubButton = new ToolStripButton("SELVILOR Hub");
            _hubButton.Overflow = ToolStripItemOverflow.Never;
            // The first text and check state come from the saved credential. Later updates come
            // from StatusChanged.
            _hubButton.ToolTipText = _hubClient.Status;
            _hubButton.Checked = _config.HasHubCredential;
            _hubButton.Text = _config.HasHubCredential ? UiText.Get("hubPairedToolbar") : "SELVILOR Hub";
            // The hub client may raise this off the UI thread, so the update is posted with
            // BeginInvoke. InvalidOperationException is swallowed for the case where the window
            // handle goes away between the check and the call.
            _hubClient.StatusChanged += delegate(string value)
            {
                try
                {
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke((Action)delegate
                        {
                            _hubButton.ToolTipText = UiText.HubStatus(value);
                            _hubButton.Checked = _config.HasHubCredential && !_hubClient.CredentialRejected;
                            // A rejected credential takes priority, then the "Online" status.
                            // Otherwise the text shows whether a credential is stored.
                            _hubButton.Text = _hubClient.CredentialRejected ? UiText.Get("hubRejectedToolbar") : value == "Online" ? "Hub: Online" : _config.HasHubCredential ? UiText.Get("hubPairedToolbar") : "SELVILOR Hub";
                        });
                }
                catch (InvalidOperationException) { }
            };
            _toolbar.Items.Add(_hubButton);
            ToolStripButton helpButton = new ToolStripButton("?")
            {
                Name = "HelpButton",
                AccessibleName = UiText.Get("helpTitle"),
                ToolTipText = ""
            };
            helpButton.Click += delegate { ShowHelp(); };
            _toolbar.Items.Add(helpButton);
            StatusStrip statusStrip = new StatusStrip();
            _statusLabel = new ToolStripStatusLabel();
            _statusLabel.Spring = true;
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusStrip.Items.Add(_statusLabel);
            _canvas = new MapCanvas();
            // The canvas starts from the saved HUD, GPS, unit and view settings, so the first
            // frame matches the last session.
            _canvas.ConfigureHud(config);
            _canvas.ShowGpsLines = config.ShowGpsLines;
            _canvas.ShowVehicleHud = config.ShowVehicleHud;
            _canvas.VehicleHudUnit = config.VehicleHudUnit ?? "L";
            _canvas.Dock = DockStyle.Fill;
            _canvas.SetView(config.Zoom, config.PanX, config.PanY);
            // Every pan or zoom is written straight into the config, so the close handler and any
            // earlier save store the current view.
            _canvas.ViewChanged += delegate
            {
                _config.Zoom = _canvas.Zoom;
                _config.PanX = _canvas.PanX;
                _config.PanY = _canvas.PanY;
                UpdateZoomLabel();
            };
            Controls.Add(_canvas);
            _layers = new LayerPanel(_canvas, config.TelemetryPath, config, _dediHost);
            // A new layer catalog is pushed to both remote viewers and also rebuilds the local
            // layer combo.
            _layers.BrowserCatalogChanged += delegate(LayerCatalog catalog) {
                _lanServer.SetLayerCatalog(catalog);
                _hubClient.SetLayerCatalog(catalog);
                PopulateLayerCombo(catalog);
            };
            _layers.SelectedLayerChanged += SelectLayerCombo;
            // Rebuilding on an availability change adds or removes the FOLLOW entry, which only
            // exists while that option is available.
            _layers.MinimapPlusAvailabilityChanged += delegate { PopulateLayerCombo(_layers.CurrentCatalog); };
           _layers.PoiDisplayChanged += delegate(bool value) { _poisToggle.Checked = value; };
           _layers.OwnNumbersChanged += delegate(bool value) { _ownNumbersToggle.Checked = value; };
           _layers.FieldDisplayChanged += delegate(bool borders, bool fieldNumbers, bool farmlandNumbers) {
               _fieldBordersToggle.Checked = borders;
               _fieldNumbersToggle.Checked = fieldNumbers;
               _farmlandNumbersToggle.Checked = farmlandNumbers;
           };
            // Finished layer bitmaps go to QueueLanLayerImage, which takes ownership of each
            // bitmap.
            _layers.BrowserLayerReady += QueueLanLayerImage;
            _lanServer.PresentationRequested += delegate(PresentationState value) { QueuePresentation(value); };
            _hubClient.PresentationReceived += delegate(PresentationState value) { QueuePresentation(value); };
            _layers.BrowserGrowthReady += _lanServer.SetGrowthSamples;
            // Hover and layer requests come from the LAN server and hub client, so they are posted
            // to the UI thread. A layer is only fetched if it is still the one selected when the
            // posted call runs.
            _lanServer.HoverRequested += delegate {
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke((Action)delegate { if (!IsDisposed) _layers.RequestHoverGrowth(); }); }
                catch (InvalidOperationException) { }
            };
            _lanServer.LayerRequested += delegate(string layerId) {
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke((Action)delegate { if (!IsDisposed && _layers.SelectedLayerId == layerId) _layers.RequestBrowserLayer(layerId); }); }
                catch (InvalidOperationException) { }
            };
            _hubClient.LayerRequested += delegate(string layerId) {
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke((Action)delegate { if (!IsDisposed && _layers.SelectedLayerId == layerId) _layers.RequestBrowserLayer(layerId); }); }
                catch (InvalidOperationException) { }
            };
            Controls.Add(_layers);
            ToolStripButton layersButton = new ToolStripButton(UiText.Get("layers"));
            layersButton.CheckOnClick = true;
            layersButton.Checked = true;
            layersButton.CheckedChanged += delegate { _layers.Visible = layersButton.Checked; };
            // Inserted at index 0 so the layers button comes first. This happens before the margin
            // loop below, so it gets the same spacing.
            _toolbar.Items.Insert(0, layersButton);
            Controls.Add(statusStrip);
            ToolbarHeader header = new ToolbarHeader(_toolbar, _mapToolbar);
            Controls.Add(header);
            foreach (ToolStripItem item in _toolbar.Items)
            {
                if (!(item is ToolStripSeparator)) item.Margin = new Padding(5, 0, 5, 0);
            }
            // Without a catalog the combo holds only NONE, plus FOLLOW when it is available.
            PopulateLayerCombo(null);
            // A dedicated host starts with the layer panel hidden, background polling on and the
            // tray icon present.
            if (_dediHost) { _layers.EnsureBackgroundPolling(); _layers.Visible = false; layersButton.Checked = false; EnsureHostTray(); }
            PopulateMonitors();
            TopMost = config.AlwaysOnTop;
            UpdateZoomLabel();
            ShowWaitingState(UiText.Get("waiting"));
            _pollTimer = new Timer();
            // The poll runs every 100 ms and the render tick every 50 ms, so each snapshot is
            // drawn in about two interpolated frames.
            _pollTimer.Interval = 100;
            _pollTimer.Tick += delegate { PollTelemetry(); };
            _renderTimer = new Timer();
            _renderTimer.Interval = 50;
            _renderTimer.Tick += delegate { RenderFrame(); };
            // A second Tick handler; handlers run in the order they were added, so the
            // presentation check and helper status run after the frame is drawn.
            _renderTimer.Tick += delegate { PublishPresentationIfChanged(); RefreshHelperStatus(); };
            // Fullscreen is applied once the window exists, then polling, rendering, the LAN
            // server and the hub client start. The welcome window opens last, owned by this form,
            // unless the user turned it off.
            Shown += delegate
            {
                if (_config.Fullscreen) SetFullscreen(true);
                _pollTimer.Start();
                _renderTimer.Start();
                ApplyLanSettings(true);
                _hubClient.Start();
                 if (!_config.HideWelcome)
                 {
                     WelcomeForm welcome = new WelcomeForm(_config);
                     welcome.OpenHelpRequested += delegate { ShowHelp(); };
                     welcome.Show(this);
                 }
            };
            FormClosing += OnFormClosing;
            AppTheme.Apply(this);
            // The toolbar's parent is the ToolbarHeader added above, and it lays out again now
            // that the theme has changed the sizes.
            _toolbar.Parent.PerformLayout();
        }

        /// <summary>
        /// Keeps one help window. A second request brings the existing window forward, and a new
        /// one is only made after the old one has been disposed.
        /// </summary>
        private void ShowHelp()
        {
            if (_helpForm != null && !_helpForm.IsDisposed)
            {
                _helpForm.Activate();
                return;
            }
            _helpForm = new HelpForm();
            _helpForm.Show(this);
        }

        /// <summary>
        /// Creates a themed checkbox that calls changed with the new state. Checked is set before
        /// the handler is attached, so the initial value raises no call.
        /// </summary>
        private static CheckBox MapCheck(string text, bool value, Action<bool> changed)
        {
            CheckBox check = new WfCheckBox
            {
                Text = text,
                Checked = value,
                AutoSize = false,
                Margin = new Padding(3, 0, 3, 0)
            };
            check.CheckedChanged += delegate { changed(check.Checked); };
            return check;
        }
        /// <summary>
        /// Buttons are as wide as their text plus 16 pixels, at least 26. A one-character label
        /// such as "+" normally ends at the 26-pixel minimum.
        /// </summary>
        private static WfButton MapButton(string text)
        {
            return new WfButton
            {
                Text = text,
                Width = Math.Max(26, TextRenderer.MeasureText(text,
                    SystemFonts.MessageBoxFont).Width + 16),
                Height = 28,
                Margin = new Padding(0, 0, 3, 0)
            };
        }

        /// <summary>
        /// Wraps a control for the top toolbar. Checkboxes are first sized to their preferred size
        /// and size themselves in the host; other controls keep the width they were given. Each
        /// host is 30 pixels high around a 28-pixel control.
        /// </summary>
        private static ToolStripControlHost Host(Control control)
        {
            if (control is CheckBox) control.Size = control.GetPreferredSize(Size.Empty);
            control.Height = 28;
            return new ToolStripControlHost(control)
            {
                AutoSize = control is CheckBox,
                Width = control.Width,
                Height = 30,
                Margin = new Padding(3, 0, 3, 0)
            };
        }

        /// <summary>
        /// Switches UiText to the new language and relabels this form, the displays menu, every
        /// owned form, the layer panel, the follow list, the HUD units, the tray menu, the status
        /// and the LAN viewer. The old language is captured first because each Reapply call
        /// receives it.
        /// </summary>
        private void ApplyLanguage(string language)
        {
            string oldLanguage = UiText.Language;
            UiText.Language = language;
            UiText.Reapply(this, oldLanguage);
            _displays.ReapplyMenu(oldLanguage);
            foreach (Form ownedForm in OwnedForms)
            {
                UiText.Reapply(ownedForm, oldLanguage);
                HelpForm helpForm = ownedForm as HelpForm;
                if (helpForm != null) helpForm.SelectTopic(helpForm.SelectedTopic);
                HubSettingsDialog dialog = ownedForm as HubSettingsDialog;
                if (dialog != null) dialog.RefreshLanguage();
            }
            if (_layers != null)
            {
                _layers.RefreshLanguage();
                PopulateLayerCombo(_layers.CurrentCatalog);
            }
            _followSignature = ""; // Reihenfolge enthält sprachabhängige Fallbanamen
            if (_latestSnapshot != null) UpdateFollowChoices(_latestSnapshot);
            else ResetFollow();
            // Assigning the same strings back to the HUD unit items makes the combo refresh its
            // shown text, and the saved index restores the selection.
            ComboBox hud = _localControls[2] as ComboBox;
            if (hud != null)
            {
                int hudIndex = hud.SelectedIndex;
                string[] hudUnits = new string[] { "L", "m³", "kg", "t" };
                for (int h = 0; h < hudUnits.Length; h++) hud.Items[h] = hudUnits[h];
                hud.SelectedIndex = hudIndex;
            }
            // Forced, so the game status button gets the new language at once.
            RefreshGameConnectionStatus(true);
             _hubButton.ToolTipText = UiText.HubStatus(_hubClient.Status);
            if (_hostTray != null && _hostTray.ContextMenuStrip != null) UiText.Reapply(_hostTray.ContextMenuStrip, oldLanguage);
            _canvas.ConfigureHud(_config);
            _canvas.InvalidateStatic();
            UpdateStatus(_latestSnapshot, false);
            if (_latestSnapshot == null) ShowWaitingState(UiText.Get("waiting"));
            // The language is written into the local vehicle HUD values of the latest snapshot, so
            // the republished snapshot carries it to LAN viewers without waiting for the next
            // poll.
            if (_latestSnapshot != null)
            {
                if (_latestSnapshot.LocalVehicleHud != null)
                    _latestSnapshot.LocalVehicleHud.values["uiLanguage"] = language;
                if (_lanServer.IsRunning) _lanServer.Publish(_latestSnapshot, _canvas.Fields, _canvas.Pois, _canvas.Bales);
            }
            if (_lanServer.IsRunning) _lanServer.RefreshLanguage();
            PopulateMonitors();
            PerformLayout();
        }

        /// <summary>
        /// Rebuilds the layer combo from NONE, an optional FOLLOW and the catalog layers, keeping
        /// the previous choice. If the old id is no longer present the combo falls back to index 0,
        /// NONE.
        /// </summary>
        private void PopulateLayerCombo(LayerCatalog catalog)
        {
            if (_layerCombo == null) return;
            _updatingLayerCombo = true;
            try
            {
                // The id to keep is NONE without a layer panel, FOLLOW while that mode is on and
                // available, and otherwise the panel's selected layer.
                string oldId = _layers == null ? "NONE"
                    : (_config.FollowMinimapPlusLayer && _layers.MinimapPlusAvailable ? "FOLLOW" : _layers.SelectedLayerId);
                _layerCombo.Items.Clear();
                _layerCombo.Items.Add(new LayerChoice("NONE", UiText.Get("none")));
                if (_layers != null && _layers.MinimapPlusAvailable)
                    _layerCombo.Items.Add(new LayerChoice("FOLLOW", UiText.Get("followMinimapPlus")));
                if (catalog != null)
                {
                    foreach (LayerDefinition layer in catalog.Layers)
                        _layerCombo.Items.Add(new LayerChoice(layer.Id, layer.Title));
                }
                int selected = 0;
                for (int i = 0; i < _layerCombo.Items.Count; i++)
                {
                    if (((LayerChoice)_layerCombo.Items[i]).Id == oldId) { selected = i; break; }
                }
                _layerCombo.SelectedIndex = selected;
            }
            finally
            {
                _updatingLayerCombo = false;
            }
        }

        /// <summary>
        /// Moves the combo to the given layer id without notifying the panel. While FOLLOW mode is
        /// on and available the combo shows FOLLOW whatever id is passed. An unknown id leaves the
        /// selection unchanged.
        /// </summary>
        private void SelectLayerCombo(string id)
        {
            if (_config.FollowMinimapPlusLayer && _layers.MinimapPlusAvailable)
                id = "FOLLOW";
            _updatingLayerCombo = true;
            try
            {
                for (int i = 0; i < _layerCombo.Items.Count; i++)
                {
                    if (((LayerChoice)_layerCombo.Items[i]).Id == id)
                    {
                        _layerCombo.SelectedIndex = i;
                        break;
                    }
                }
            }
            finally
            {
                _updatingLayerCombo = false;
            }
        }
        /// <summary>
        /// Restores the saved window bounds if at least 100 × 100 pixels of them lie on some
        /// screen's working area. Otherwise the size is clamped to the preferred screen and
        /// centred. Example: a saved 1600 × 900 window on a missing monitor, with the fallback work
        /// area 1280 × 1024 at (0, 0), becomes 1280 × 900 at (0, 62).
        /// </summary>
        private void SetInitialBounds()
        {
            Rectangle bounds = new Rectangle(_config.WindowX, _config.WindowY, _config.WindowWidth, _config.WindowHeight);
            bool visible = false;
            foreach (Screen screen in Screen.AllScreens)
            {
                Rectangle intersection = Rectangle.Intersect(bounds, screen.WorkingArea);
                if (intersection.Width >= 100 && intersection.Height >= 100)
                {
                    visible = true;
                    break;
                }
            }
            if (!visible)
            {
                Screen screen = FindPreferredScreen();
                bounds.Size = new Size(
                    Math.Min(bounds.Width, screen.WorkingArea.Width),
                    Math.Min(bounds.Height, screen.WorkingArea.Height));
                bounds.Location = new Point(
                    screen.WorkingArea.Left + (screen.WorkingArea.Width - bounds.Width) / 2,
                    screen.WorkingArea.Top + (screen.WorkingArea.Height - bounds.Height) / 2);
            }
            Bounds = bounds;
            _normalBounds = bounds;
        }
        /// <summary>
        /// Lists every screen, numbered from 1, and selects the saved preferred monitor, or the
        /// first screen if no device name matches. The flag keeps MonitorChanged from moving the
        /// window while the list is refilled.
        /// </summary>
        private void PopulateMonitors()
        {
            _populatingMonitors = true;
            _monitorCombo.Items.Clear();
            int selected = 0;
            for (int i = 0; i < Screen.AllScreens.Length; i++)
            {
                ScreenChoice choice = new ScreenChoice(Screen.AllScreens[i], i + 1);
                _monitorCombo.Items.Add(choice);
                if (string.Equals(Screen.AllScreens[i].DeviceName, _config.PreferredMonitor, StringComparison.OrdinalIgnoreCase))
                    selected = i;
            }
            if (_monitorCombo.Items.Count > 0)
                _monitorCombo.SelectedIndex = selected;
            _populatingMonitors = false;
        }
        /// <summary>
        /// Matches the saved device name case-insensitively. If none matches, the primary screen is
        /// used, or the first screen if there is no primary.
        /// </summary>
        private Screen FindPreferredScreen()
        {
            foreach (Screen screen in Screen.AllScreens)
            {
                if (string.Equals(screen.DeviceName, _config.PreferredMonitor, StringComparison.OrdinalIgnoreCase))
                    return screen;
            }
            return Screen.PrimaryScreen ?? Screen.AllScreens[0];
        }
        /// <summary>
        /// Falls back to FindPreferredScreen while the combo has no valid selection.
        /// </summary>
        private Screen SelectedScreen
        {
            get
            {
                ScreenChoice choice = _monitorCombo.SelectedItem as ScreenChoice;
                return choice == null ? FindPreferredScreen() : choice.Screen;
            }
        }
        /// <summary>
        /// Stores the chosen monitor and moves the window there. In fullscreen the window covers
        /// the whole screen; windowed, it keeps its size clamped to the working area, is centred,
        /// and that placement becomes the new normal bounds.
        /// </summary>
        private void MonitorChanged(object sender, EventArgs e)
        {
            if (_populatingMonitors || _monitorCombo.SelectedItem == null) return;
            Screen screen = SelectedScreen;
            _config.PreferredMonitor = screen.DeviceName;
            if (_isFullscreen)
            {
                Bounds = screen.Bounds;
            }
            else
            {
                Rectangle work = screen.WorkingArea;
                int width = Math.Min(Width, work.Width);
                int height = Math.Min(Height, work.Height);
                Bounds = new Rectangle(
                    work.Left + (work.Width - width) / 2,
                    work.Top + (work.Height - height) / 2,
                    width,
                    height);
                _normalBounds = Bounds;
            }
        }
        /// <summary>
        /// Lets the user pick a telemetry folder. The dialog is owned by the sending form, such as
        /// the connections dialog, when there is one. A new folder is saved, handed to the reader
        /// and ends the current session display.
        /// </summary>
        private void ChooseTelemetryFolder(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = UiText.Get("chooseTelemetry");
                dialog.SelectedPath = _config.TelemetryPath;
                dialog.ShowNewFolderButton = false;
                Form owner = sender as Form;
                if (dialog.ShowDialog(owner ?? this) != DialogResult.OK) return;
                _config.TelemetryPath = dialog.SelectedPath;
                _config.Save();
                _reader.SetDirectory(dialog.SelectedPath);
                ClearSession(UiText.Get("waiting"));
                RefreshGameConnectionStatus(true);
                AppLog.Write("Telemetriepfad geändert: " + dialog.SelectedPath);
            }
        }
        /// <summary>
        /// Checks whether the telemetry folder is ready and shows the result on the game button,
        /// with the path as tooltip. Unforced calls from the poll run at most every 2 seconds.
        /// </summary>
        private void RefreshGameConnectionStatus(bool force)
        {
            if (!force && DateTime.UtcNow < _nextGameFolderCheckUtc) return;
            _nextGameFolderCheckUtc = DateTime.UtcNow.AddSeconds(2);
            bool ready = TelemetryReader.IsDirectoryReady(_config.TelemetryPath);
            _gameButton.Checked = ready;
            _gameButton.Text = UiText.Get(ready ? "gameReadyToolbar" : "gameMissingToolbar");
            _gameButton.ToolTipText = _config.TelemetryPath;
        }
        /// <summary>
        /// Handles one poll tick: session end, missing files, the duplicate check, then the update
        /// of every consumer with the new snapshot. The helper request needs _latestSnapshot to be
        /// set before UpdateHelperMonitor runs, which is the order used here.
        /// </summary>
        private void PollTelemetry()
        {
            RefreshGameConnectionStatus(false);
            // Der letzte Datensatz kann exakt während des Verlassens fehlen oder beschädigt sein.
            // Sitzungsstatus daher vor jedem Best-Effort-Snapshot auswerten.
            if (_hasTelemetry && _reader.IsSessionEnded(_sessionId))
            {
                ClearSession(UiText.Get("waiting"));
                AppLog.Write("Spielsitzung verlassen; expliziter Sessionstatus empfangen und Anzeige geleert");
                return;
            }
            TelemetrySnapshot snapshot = _reader.ReadBest();
            if (snapshot == null)
            {
                // Verschwinden alle Ansichtsdateien, ist die Sitzung beendet; lokale Bilder werden verworfen.
                if (_hasTelemetry && !_reader.HasSnapshotFiles)
                {
                    ClearSession(UiText.Get("gameEnded"));
                    AppLog.Write("Spielsitzung verlassen; Kartenbild, Marker und Layercache verworfen");
                }
                return;
            }
            // Sequences not above the last accepted one are ignored, so a snapshot read twice, or
            // an older one, changes nothing.
            if (snapshot.Sequence <= _lastSequence) return;
            ObserveHostSource(snapshot.SourceMode);
             // The own-numbers toggle is hidden whenever the source is dedicated.
             _ownNumbersToggle.Visible = snapshot.SourceMode != "dedicated";
            DateTime now = DateTime.UtcNow;
            // The map counts as changed when either the map key or the session id differs. After
            // ClearSession both are null, so the first snapshot of a new session always starts a
            // map load.
            bool changedMap = !string.Equals(_mapKey, snapshot.Map.Key, StringComparison.Ordinal) ||
                !string.Equals(_sessionId, snapshot.SessionId, StringComparison.Ordinal);
            _lastSequence = snapshot.Sequence;
            _lastTelemetryUtc = now;
            _layers.SetPrecisionFarmingStatus(snapshot.PrecisionFarmingStatus);
            _layers.SetMarkerFarms(snapshot);
            UpdateFollowChoices(snapshot);
            if (!_hasTelemetry)
            {
                _hasTelemetry = true;
                AppLog.Write("Telemetrie gefunden: " + _reader.DirectoryPath);
            }
            if (_lossLogged)
            {
                _lossLogged = false;
                AppLog.Write("Telemetrie wieder verfügbar");
            }
            if (changedMap)
            {
                _layers.SetMap(snapshot.Map, snapshot.SessionId, _config.TelemetryPath);
                _mapKey = snapshot.Map.Key;
                _sessionId = snapshot.SessionId;
                // Clearing the throttle lets UpdateHelperMonitor, called below, send the helper
                // request for the new map straight away.
                _helperRequestAt = DateTime.MinValue;
                _interpolator.Push(snapshot, true);
                BeginMapLoad(snapshot.Map);
                AppLog.Write("Mapwechsel: " + snapshot.Map.Name + " (" + snapshot.Map.Id + ")");
            }
            else
            {
                _interpolator.Push(snapshot, false);
            }
            _layers.ObserveTelemetry(snapshot);
            _layers.SetMinimapPlusAvailable(snapshot.MinimapPlusAvailable);
            _layers.SetMinimapPlusActiveLayer(snapshot.MinimapPlusActiveLayer);
            _latestSnapshot = snapshot;
            UpdateHelperMonitor();
            _lanServer.SetTelemetryStale(false);
            _hubClient.SetTelemetryStale(false);
            // Both remote outputs get the snapshot together with the fields, POIs and bales the
            // canvas currently holds; the hub only gets it while enabled.
            if (_lanServer.IsRunning) _lanServer.Publish(snapshot, _canvas.Fields, _canvas.Pois, _canvas.Bales);
            if (_config.HubEnabled) _hubClient.Publish(snapshot, _canvas.Fields, _canvas.Pois, _canvas.Bales);
            UpdateStatus(snapshot, false);
            MarkerDebugLog.Write(snapshot, _canvas);
        }

        /// <summary>
        /// Loads the map image on a background task. The old bitmap is removed from the canvas and
        /// the LAN server first, so nothing draws it while the new one loads. The loading status
        /// stays visible until the result arrives.
        /// </summary>
        private void BeginMapLoad(MapData map)
        {
            int token = ++_mapLoadToken;
            string expectedKey = map.Key;
            _mapLoadStatus = UiText.Get("mapLoading");
            // Alte Kartenbitmap zuerst vom Canvas lösen.
            _canvas.SetMapImage(null);
            _lanServer.ClearMap();
            Task.Factory.StartNew(delegate { return MapImageLoader.Load(map.ImageFilename); })
                .ContinueWith(delegate(Task<LoadedMapImage> task)
                {
                    // The continuation runs on a pool thread, so it posts back to the UI thread
                    // before touching the canvas.
                    if (IsDisposed) return;
                    BeginInvoke((Action)delegate
                    {
                        // A newer load or a session reset has raised the token or changed the map
                        // key, so this result is disposed instead of shown.
                        if (token != _mapLoadToken || !string.Equals(expectedKey, _mapKey, StringComparison.Ordinal))
                        {
                            if (task.Status == TaskStatus.RanToCompletion) task.Result.Dispose();
                            return;
                        }
                        if (task.Status == TaskStatus.RanToCompletion)
                        {
                            LoadedMapImage result = task.Result;
                            Bitmap image = result.Bitmap;
                            // The bitmap is taken out of the load result before Dispose, so
                            // disposing the wrapper does not dispose the image the canvas now
                            // owns.
                            result.Bitmap = null;
                            result.Dispose();
                            _canvas.SetMapImage(image);
                            _canvas.ResetView();
                            // The new image is only encoded for remote viewers when the LAN server
                            // runs or the hub is enabled.
                            if (_lanServer.IsRunning || _config.HubEnabled)
                                QueueLanMapImage(expectedKey, _sessionId);
                            _mapLoadStatus = null;
                            AppLog.Write("Kartenbild geladen: " + result.Source);
                        }
                        else
                        {
                            Exception error = task.Exception == null ? null : task.Exception.GetBaseException();
                            string message = error == null ? "Unbekannter Fehler" : error.Message;
                            _mapLoadStatus = UiText.Get("mapLoadFailed");
                            // Failures are logged at most every 30 seconds per map key, and the
                            // status shows the load failure.
                            AppLog.WriteRateLimited("map-image:" + expectedKey, "Bildladefehler: " + message,
                                TimeSpan.FromSeconds(30));
                        }
                    });
                });
        }
        /// <summary>
        /// Draws one interpolated frame. Telemetry counts as stale after 1.5 seconds without a new
        /// snapshot. Once per second the game process is checked, and a stale session may be
        /// cleared. Otherwise the stale flag goes to both remote outputs and the frame goes to the
        /// canvas, with follow mode and the status line applied.
        /// </summary>
        private void RenderFrame()
        {
            bool stale = _hasTelemetry && DateTime.UtcNow - _lastTelemetryUtc > TimeSpan.FromMilliseconds(1500);
            if (_hasTelemetry && DateTime.UtcNow >= _nextGameProcessCheckUtc)
            {
                _nextGameProcessCheckUtc = DateTime.UtcNow.AddSeconds(1);
                // The source counts as dedicated on a host instance or when the latest snapshot
                // says so; a dedicated source alone does not prove the game ran on this machine.
                bool dedicated = _dediHost || (_latestSnapshot != null && _latestSnapshot.SourceMode == "dedicated");
                bool gameRunning = GameProcessProbe();
                if (gameRunning) _observedLocalGame = true;
                if (stale && ShouldClearStaleSession(dedicated, gameRunning, _dediHost || _observedLocalGame))
                {
                    ClearSession(UiText.Get("waiting"));
                    AppLog.Write("Spielsitzung/Telemetriequelle beendet; Kartenbild, Marker und Layercache verworfen");
                    return;
                }
            }
            _lanServer.SetTelemetryStale(stale);
            _hubClient.SetTelemetryStale(stale);
            if (stale && !_lossLogged)
            {
                _lossLogged = true;
                AppLog.Write("Telemetrie verloren oder angehalten; letzter Stand wird gehalten");
            }
            // Without telemetry the waiting text replaces any map load status.
            string status = _mapLoadStatus;
            if (!_hasTelemetry) status = UiText.Get("waiting");
            RenderState state = _interpolator.GetState(stale, status);
            _canvas.SetRenderState(state);
            ApplyFollow(state);
            if (_interpolator.Current != null) UpdateStatus(_interpolator.Current, stale);
        }

        /// <summary>
        /// Same decision without confirmation that the source was local.
        /// </summary>
        internal static bool ShouldClearStaleSession(bool dedicatedSource, bool gameRunning)
        {
            return ShouldClearStaleSession(dedicatedSource, gameRunning, false);
        }

        /// <summary>
        /// The session is never cleared while the game process is running. With no game running, a
        /// desktop source is cleared; a dedicated source is cleared only when it is confirmed as
        /// local. Example: a dedicated snapshot, no game seen on this machine and no host mode
        /// gives false, so the last state stays on screen.
        /// </summary>
        internal static bool ShouldClearStaleSession(bool dedicatedSource, bool gameRunning,
            bool localSourceConfirmed)
        {
            if (!gameRunning) return dedicatedSource ? localSourceConfirmed : true;
            return false;
        }

        /// <summary>
        /// Looks for either of two game process names and disposes every Process object it gets
        /// back, even after a match.
        /// </summary>
        private static bool IsGameRunning()
        {
            try
            {
                foreach (string name in new string[] { "FarmingSimulator2025Game", "FarmingSimulator2025" })
                {
                    Process[] processes = Process.GetProcessesByName(name);
                    try { if (processes.Length > 0) return true; }
                    finally { foreach (Process process in processes) process.Dispose(); }
                }
                return false;
            }
            catch { return true; } // Im Zweifel keine Anzeige löschen.
        }

        /// <summary>
        /// Resets all per-session state so the next snapshot is handled like the first one: the
        /// sequence check starts over, the map key and session are null, and raising _mapLoadToken
        /// drops any load still running. The layer panel, LAN server, hub session, follow list and
        /// session cache are cleared, and the waiting message is shown.
        /// </summary>
        private void ClearSession(string message)
        {
            DateTime sessionStartedUtc = DateTime.UtcNow;
            _reader.RequireFreshWritesAfter(sessionStartedUtc);
            _layers.ClearSession(_config.TelemetryPath);
            _interpolator.Clear();
            _lastSequence = -1;
            _lastTelemetryUtc = DateTime.MinValue;
            _hasTelemetry = false;
            _observedLocalGame = false;
            _lossLogged = false;
            _mapKey = null;
            _sessionId = null;
            _latestSnapshot = null;
            _lanServer.ClearSession();
            if (_config.HubEnabled) _hubClient.EndSession();
            _mapLoadStatus = null;
            _mapLoadToken++;
            _canvas.SetMapImage(null);
            ResetFollow();
            AppStorage.ClearSessionCache();
            ShowWaitingState(message);
        }
        /// <summary>
        /// Shows map name, local speed (0 without a local player), player count and vehicle count,
        /// plus the halted marker while stale.
        /// </summary>
        private void UpdateStatus(TelemetrySnapshot snapshot, bool stale)
        {
            if (snapshot == null)
            {
                _statusLabel.Text = UiText.Get("waitingShort");
                return;
            }
            _statusLabel.Text = UiText.Format("status", snapshot.Map.Name, snapshot.LocalPlayer == null ? 0.0 : snapshot.LocalPlayer.Speed, snapshot.PlayerCount, snapshot.Vehicles.Count, stale ? UiText.Get("halted") : "");
        }
        /// <summary>
        /// Replaces the canvas state with empty marker lists and only the message, so no stale
        /// markers remain on screen.
        /// </summary>
        private void ShowWaitingState(string message)
        {
            _statusLabel.Text = message;
            _canvas.SetRenderState(new RenderState
            {
                StatusMessage = message,
                OtherPlayers = new List<MarkerData>(),
                Vehicles = new List<MarkerData>()
            });
        }
        /// <summary>
        /// Shows the zoom as a percentage, for example 1.18 as "118%".
        /// </summary>
        private void UpdateZoomLabel()
        {
            _zoomLabel.Text = string.Format(CultureInfo.CurrentCulture, "{0:0}%", _canvas.Zoom * 100.0);
        }

        /// <summary>
        /// Rebuilds the follow list only when something that shapes it has changed: visibility
        /// flags, hidden farms, farm names, players or vehicles. Because the poll calls this every
        /// 100 ms, an unchanged signature returns early and the open list is not rebuilt.
        /// </summary>
        private void UpdateFollowChoices(TelemetrySnapshot snapshot)
        {
            if (snapshot == null) return;
            StringBuilder signature = new StringBuilder();
            signature.Append(_canvas.ShowVehicles).Append(_canvas.ShowLocalPlayer).Append(_canvas.ShowOtherPlayers)
                .Append(_canvas.ShowEnterableVehicles).Append(_canvas.ShowNonEnterableVehicles);
            foreach (int farmId in _canvas.HiddenVehicleFarmIds) signature.Append("|hv:").Append(farmId);
            foreach (int farmId in _canvas.HiddenPlayerFarmIds) signature.Append("|hp:").Append(farmId);
            foreach (FarmData farm in snapshot.Farms) signature.Append("|farm:").Append(farm.Id).Append(':').Append(farm.Name);
            if (snapshot.LocalPlayer != null) signature.Append("local:").Append(snapshot.LocalPlayer.Id);
            foreach (MarkerData player in snapshot.OtherPlayers) signature.Append("|player:").Append(player.Id).Append('=')
                .Append(player.Name).Append(':').Append(player.FarmId);
            foreach (MarkerData vehicle in snapshot.Vehicles) signature.Append("|vehicle:").Append(vehicle.Id).Append('=')
                .Append(vehicle.Name).Append(':').Append(vehicle.FarmId).Append(':').Append(vehicle.IsEnterable).Append(':').Append(vehicle.IsAiActive);
            string value = signature.ToString();
            if (value == _followSignature) return;
            _followSignature = value;
            _updatingFollow = true;
            try
            {
                string oldKey = _followKey;
                _followCombo.Items.Clear();
                _followCombo.Items.Add(new FollowChoice("", UiText.Get("followOff")));
                if (snapshot.LocalPlayer != null && _canvas.ShowLocalPlayer)
                    _followCombo.Items.Add(new FollowChoice("local:" + snapshot.LocalPlayer.Id, UiText.Get("followSelf")));
                foreach (MarkerData player in snapshot.OtherPlayers)
                {
                    if (_canvas.ShowOtherPlayers && !_canvas.HiddenPlayerFarmIds.Contains(player.FarmId))
                    {
                        FarmData farm = snapshot.GetFarm(player.FarmId);
                        _followCombo.Items.Add(new FollowChoice("player:" + player.Id,
                            UiText.Format("followPlayer", player.Name) + (farm == null ? "" : " · " + farm.Name)));
                    }
                }
                // AI-driven vehicles come first, then vehicles of the local player's farm, then
                // the rest; non-enterable and hidden vehicles are skipped below.
                foreach (MarkerData vehicle in snapshot.Vehicles.OrderByDescending(v => v.IsAiActive).ThenBy(v => snapshot.LocalPlayer != null && v.FarmId == snapshot.LocalPlayer.FarmId ? 0 : 1))
                {
                    if (!vehicle.IsEnterable || !_canvas.VehicleVisible(vehicle)) continue;
                    string name = String.IsNullOrWhiteSpace(vehicle.Name) ? (UiText.Language == "en" ? "Unnamed vehicle" : "Unbenanntes Fahrzeug") : vehicle.Name;
                    FarmData farm = snapshot.GetFarm(vehicle.FarmId);
                    _followCombo.Items.Add(new FollowChoice("vehicle:" + vehicle.Id, name + (farm == null ? "" : " · " + farm.Name)));
                }
                // The old key is kept if its target is still listed. Otherwise the selection falls
                // back to index 0 and following stops.
                int selected = 0;
                for (int i = 0; i < _followCombo.Items.Count; i++)
                {
                    FollowChoice choice = (FollowChoice)_followCombo.Items[i];
                    if (choice.Key == oldKey) { selected = i; break; }
                }
                _followCombo.SelectedIndex = selected;
                _followKey = ((FollowChoice)_followCombo.SelectedItem).Key;
            }
            finally
            {
                _updatingFollow = false;
            }
        }

        /// <summary>
        /// Centres the canvas on the followed marker in the interpolated frame. The id after the
        /// prefix is compared; for example "vehicle:42" gives Substring(8) = "42". A local key
        /// always uses the local player. A target that is not in the frame leaves the view
        /// unchanged.
        /// </summary>
        private void ApplyFollow(RenderState state)
        {
            if (state == null || String.IsNullOrEmpty(_followKey)) return;
            MarkerData target = null;
            if (_followKey.StartsWith("local:", StringComparison.Ordinal)) target = state.LocalPlayer;
            else if (_followKey.StartsWith("player:", StringComparison.Ordinal))
            {
                string id = _followKey.Substring(7);
                if (state.OtherPlayers != null) target = state.OtherPlayers.Find(m => m.Id == id);
            }
            else if (_followKey.StartsWith("vehicle:", StringComparison.Ordinal))
            {
                string id = _followKey.Substring(8);
                if (state.Vehicles != null) target = state.Vehicles.Find(m => m.Id == id);
            }
            if (target != null) _canvas.CenterOn(target.MapU, target.MapV);
        }

        /// <summary>
        /// Turns following off and leaves only the "off" entry. The emptied signature makes the
        /// next snapshot rebuild the list.
        /// </summary>
        private void ResetFollow()
        {
            _followKey = "";
            _followSignature = "";
            _updatingFollow = true;
            try
            {
                _followCombo.Items.Clear();
                _followCombo.Items.Add(new FollowChoice("", UiText.Get("followOff")));
                _followCombo.SelectedIndex = 0;
            }
            finally
            {
                _updatingFollow = false;
            }
        }
        /// <summary>
        /// Switches between a borderless window covering the selected screen and the sizable
        /// window. Bounds are only saved while the window still has a border, so calling this from
        /// a borderless state does not overwrite the stored normal bounds.
        /// </summary>
        private void SetFullscreen(bool enabled)
        {
            if (_isFullscreen == enabled) return;
            _isFullscreen = enabled;
            _fullscreenButton.Checked = enabled;
            ((ToolbarHeader)_toolbar.Parent).TopHidden = enabled;
            _toolbar.Visible = !enabled;
            _toolbar.Parent.PerformLayout();
            if (enabled)
            {
                if (FormBorderStyle != FormBorderStyle.None)
                    _normalBounds = Bounds;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                Bounds = SelectedScreen.Bounds;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Normal;
                Bounds = _normalBounds;
            }
            _config.Fullscreen = enabled;
        }
        /// <summary>
        /// F1 opens help and F11 toggles fullscreen. Escape is only taken in fullscreen; otherwise
        /// it reaches the normal key handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F1)
            {
                ShowHelp();
                return true;
            }
            if (keyData == Keys.F11)
            {
                SetFullscreen(!_isFullscreen);
                return true;
            }
            if (keyData == Keys.Escape && _isFullscreen)
            {
                SetFullscreen(false);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// In host or tray mode a user close only hides the window. A real close first sends the
        /// final helper request, stops both timers before the LAN server and hub client are
        /// disposed, and then saves window, view and monitor settings.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (ShouldHideOnClose(e.CloseReason))
            {
                e.Cancel = true;
                _hiddenToTray = true;
                Hide();
                return;
            }
            StopHelperMonitor();
            _pollTimer.Stop();
            _renderTimer.Stop();
            _lanServer.Dispose();
            _hubClient.EndRuntime();
            _hubClient.Dispose();
            // In fullscreen the current bounds are the screen, so the stored windowed bounds are
            // saved instead.
            if (!_isFullscreen) _normalBounds = Bounds;
            _config.WindowX = _normalBounds.X;
            _config.WindowY = _normalBounds.Y;
            _config.WindowWidth = _normalBounds.Width;
            _config.WindowHeight = _normalBounds.Height;
            _config.Fullscreen = _isFullscreen;
            _config.AlwaysOnTop = TopMost;
            _config.Zoom = _canvas.Zoom;
            _config.PanX = _canvas.PanX;
            _config.PanY = _canvas.PanY;
            _config.PreferredMonitor = SelectedScreen.DeviceName;
            _config.Save();
            DisposeHostTray();
            AppLog.Write("Anwendung beendet");
        }

        /// <summary>
        /// Only a close started by the user is turned into hiding. A close from the tray's exit
        /// item, or any other close reason, goes ahead.
        /// </summary>
        private bool ShouldHideOnClose(CloseReason reason)
        {
            return (_dediHost || _automaticDediTray) && reason == CloseReason.UserClosing && !_allowDediExit;
        }

        private void ShowLanSettings() { ShowConnections(); }
        private void ShowHubSettings() { ShowConnections(); }
        /// <summary>
        /// Opens the modal connections dialog. Its callbacks republish to the hub, switch the LAN
        /// viewer and return its new URLs, or choose another telemetry folder with the dialog as
        /// owner.
        /// </summary>
        private void ShowConnections()
        {
            using (HubSettingsDialog dialog = new HubSettingsDialog(_config, _hubClient, _dediHost,
                   _latestSnapshot == null ? "" : _latestSnapshot.LocalPlayerGameName,
                   delegate {
                       if (_config.HubEnabled && _latestSnapshot != null)
                       {
                           _hubClient.Publish(_latestSnapshot, _canvas.Fields, _canvas.Pois, _canvas.Bales);
                           if (_mapKey != null) QueueLanMapImage(_mapKey, _sessionId);
                       }
                   },
                   _config.LanViewerEnabled, string.Join(Environment.NewLine, _lanUrls.ToArray()),
                   delegate(bool enabled)
                   {
                       _config.LanViewerEnabled = enabled;
                       _config.Save();
                       ApplyLanSettings(true);
                       return string.Join(Environment.NewLine, _lanUrls.ToArray());
                   },
                   false,
                   delegate(Form owner) { ChooseTelemetryFolder(owner, EventArgs.Empty); }))
                dialog.ShowDialog(this);
        }
        /// <summary>
        /// Restarts the LAN viewer from the config: it always stops the server and clears the URLs
        /// first, then starts it if enabled. On success the current snapshot, layer state and map
        /// image are sent again; a failure shows the error text on the toolbar and, when showError
        /// is true, in a message box.
        /// </summary>
        private void ApplyLanSettings(bool showError)
        {
            _lanServer.Stop();
            _lanUrls.Clear();
            if (!_config.LanViewerEnabled)
            {
                _lanAddress.Text = UiText.Get("lanOff");
                _lanAddress.Checked = false;
                _lanAddress.ToolTipText = "";
                return;
            }
            _lanAddress.Text = UiText.Get("lanStarting");
            _lanAddress.Checked = false;
            string error = null;
            if (_config.LanViewerEnabled)
            {
                try
                {
                    _lanUrls.AddRange(_lanServer.Start(_config.LanViewerPort, _config.LanBindAddress));
                    AppLog.Write("LAN-Browser gestartet · Bind: " + _config.LanBindAddress + " · " + String.Join(", ", _lanUrls.ToArray()));
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    AppLog.Write("LAN-Browser konnte nicht gestartet werden: " + ex.Message);
                }
            }
            if (_lanServer.IsRunning)
            {
                _lanAddress.Text = UiText.Get("lanOn");
                _lanAddress.Checked = true;
                _lanAddress.ToolTipText = String.Join(Environment.NewLine, _lanUrls.ToArray());
                if (_latestSnapshot != null) _lanServer.Publish(_latestSnapshot, _canvas.Fields, _canvas.Pois, _canvas.Bales);
                _layers.PublishBrowserState();
                if (_mapKey != null) QueueLanMapImage(_mapKey, _sessionId);
            }
            else
            {
                _lanAddress.Text = UiText.Get("browserError");
                _lanAddress.Checked = false;
                _lanAddress.ToolTipText = error ?? "";
            }
            if (error != null && showError)
                WfMessageBox.Show(error, UiText.Get("information"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Encodes a copy of the canvas map image as PNG in the background. The copy keeps the
        /// encoder off the bitmap the canvas draws and is disposed after encoding. The result is
        /// dropped if the map or session changed meanwhile.
        /// </summary>
        private void QueueLanMapImage(string expectedMapKey, string expectedSession)
        {
            Bitmap copy = _canvas.CloneMapImage();
            if (copy == null) return;
            Task.Factory.StartNew(delegate { using (copy) return LanViewerServer.EncodePng(copy); })
                .ContinueWith(delegate(Task<byte[]> task)
                {
                    if (IsDisposed) return;
                    BeginInvoke((Action)delegate
                    {
                        if (task.Status != TaskStatus.RanToCompletion || expectedMapKey != _mapKey || expectedSession != _sessionId)
                            return;
                        if (_lanServer.IsRunning)
                        {
                            _lanServer.SetMapImage(task.Result);
                            if (_latestSnapshot != null) _lanServer.Publish(_latestSnapshot, _canvas.Fields, _canvas.Pois, _canvas.Bales);
                        }
                        if (_config.HubEnabled)
                        {
                            _hubClient.SetOverview(task.Result, expectedSession);
                            if (_latestSnapshot != null) _hubClient.Publish(_latestSnapshot, _canvas.Fields, _canvas.Pois, _canvas.Bales);
                        }
                    });
                });
        }
        /// <summary>
        /// Takes ownership of the bitmap: each early return disposes it, and the task disposes it
        /// after encoding. It is encoded once per needed target, and slot 0 (LAN) or 1 (hub) stays
        /// null when that target is not sent. Results for a session or layer that is no longer
        /// current are dropped.
        /// </summary>
        private void QueueLanLayerImage(string sessionId, string layerId, long revision, RectangleF bounds, Bitmap bitmap)
        {
            if (bitmap == null) return;
            if (_layers.SelectedLayerId != layerId) { bitmap.Dispose(); return; }
            bool sendLan = _lanServer.IsRunning;
            bool sendHub = _config.HubEnabled && HubSourceClient.IsHubLayer(layerId);
            if (!sendLan && !sendHub) { bitmap.Dispose(); return; }
            Task.Factory.StartNew(delegate {
                using (bitmap)
                {
                    byte[] lan = sendLan ? LanViewerServer.EncodePng(bitmap) : null;
                    byte[] hub = sendHub ? HubPresentation.EncodeLayer(bitmap) : null;
                    return new byte[][] { lan, hub };
                }
            }).ContinueWith(delegate(Task<byte[][]> task)
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke((Action)delegate
                {
                    if (task.Status != TaskStatus.RanToCompletion || sessionId != _sessionId || _layers.SelectedLayerId != layerId)
                        return;
                    if (sendLan && _lanServer.IsRunning)
                        _lanServer.SetLayerImage(sessionId, layerId, revision, bounds, task.Result[0]);
                    if (sendHub && _config.HubEnabled)
                        _hubClient.SetLayerImage(sessionId, layerId, revision, bounds, task.Result[1]);
                });
            });
        }

        /// <summary>
        /// Collects the shared view and filter settings into one state. Farm id lists are sorted
        /// and numbers are rounded to 6 places, so equal settings always give the same JSON.
        /// </summary>
        private PresentationState CapturePresentation()
        {
            // While following, the centre is fixed at 0.5, 0.5, so the published state does not
            // change with every pan the follow target causes.
            PointF center = String.IsNullOrEmpty(_followKey) ? _canvas.PresentationCenter() : new PointF(0.5f, 0.5f);
            return new PresentationState
            {
               layerId = _config.FollowMinimapPlusLayer ? "FOLLOW" : _layers.SelectedLayerId,
               followKey = _followKey.StartsWith("local:") ? "player:" + _followKey.Substring(6) : _followKey,
               zoom = Math.Round(_canvas.Zoom, 6),
               centerU = Math.Round(center.X, 6),
               centerV = Math.Round(center.Y, 6),
               opacity = _canvas.LayerOpacity,
               contracts = _config.ShowContracts,
               helpers = _config.ShowHelpers,
               helperFarmId = _config.HelperFarmId,
               bales = _canvas.ShowBales,
               balesOwn = _canvas.BalesOwnFarmOnly,
               hiddenBaleFarms = _canvas.HiddenBaleFarmIds.OrderBy(x => x).ToArray(),
               poiMode = _canvas.PoiOwnershipMode,
               husbandries = _canvas.PoiCategories.Contains("HUSBANDRY"),
               selling = _canvas.PoiCategories.Contains("SELLING"),
               productions = _canvas.PoiCategories.Contains("PRODUCTION"),
               purchase = _canvas.PoiCategories.Contains("PURCHASE"),
               otherPois = _canvas.PoiCategories.Contains("OTHER"),
               resolution = _config.LayerResolution,
               layerClasses = _layers.CaptureClassFilters(),
               hiddenPropertyFarms = _canvas.HiddenPropertyFarmIds.OrderBy(x => x).ToArray(),
               borders = _canvas.ShowFieldBorders,
               numbers = _canvas.ShowFieldNumbers,
               farmlands = _canvas.ShowFarmlandNumbers,
               ownFarmlands = _canvas.OnlyOwnNumbers,
               pois = _canvas.ShowPois,
               localPlayer = _canvas.ShowLocalPlayer,
               otherPlayers = _canvas.ShowOtherPlayers,
               vehicles = _canvas.ShowVehicles,
               enterable = _canvas.ShowEnterableVehicles,
               nonEnterable = _canvas.ShowNonEnterableVehicles,
               hiddenPoiFarms = _canvas.HiddenPoiFarmIds.OrderBy(x => x).ToArray(),
               colourBlind = _config.ColorBlind,
               hiddenVehicleFarms = _canvas.HiddenVehicleFarmIds.OrderBy(x => x).ToArray(),
               hiddenPlayerFarms = _canvas.HiddenPlayerFarmIds.OrderBy(x => x).ToArray()
            };
        }

        /// <summary>
        /// Runs on every render tick. It publishes only when the JSON of the captured state differs
        /// from the last one, and gives each change a new id so the echo can be recognised when it
        /// comes back.
        /// </summary>
        private void PublishPresentationIfChanged()
        {
            if (_applyingPresentation || _layers == null) return;
            PresentationState state = CapturePresentation();
            string json = state.Json();
            if (json == _presentationSignature) return;
            _presentationSignature = json;
            _presentationChangeId = Guid.NewGuid().ToString("N"); state.changeId = _presentationChangeId;
            _lanServer.SetPresentation(state); _hubClient.SetPresentation(state, true);
        }

        /// <summary>
        /// Remote presentation requests may come from other threads, so they are posted to the UI
        /// thread. InvalidOperationException is ignored when the handle goes away in between.
        /// </summary>
        private void QueuePresentation(PresentationState value)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke((Action)delegate { if (!IsDisposed) ApplyPresentation(value); }); }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// A request carrying this window's last change id is an echo and is only forwarded. Any
        /// other request is applied to the toggles, layer panel, canvas filters, view and follow
        /// key, and is then stored as the current signature so the next render tick does not
        /// publish it again as a local change.
        /// </summary>
        private void ApplyPresentation(PresentationState value)
        {
            if (value.changeId == _presentationChangeId) { _lanServer.SetPresentation(value); _hubClient.SetPresentation(value, false); return; }
            _applyingPresentation = true;
            try
            {
                _config.HelperFarmId = value.helperFarmId; _helpersToggle.Checked = value.helpers; _contractsToggle.Checked = value.contracts; UpdateHelperMonitor();
                _layers.ApplyPresentation(value); SelectLayerCombo(value.layerId); _canvas.ShowPois = value.pois; _poisToggle.Checked = value.pois;
                _canvas.ShowEnterableVehicles = value.enterable; _canvas.ShowNonEnterableVehicles = value.nonEnterable;
                _canvas.HiddenVehicleFarmIds.Clear(); foreach (int id in value.hiddenVehicleFarms) _canvas.HiddenVehicleFarmIds.Add(id);
                _canvas.HiddenPlayerFarmIds.Clear(); foreach (int id in value.hiddenPlayerFarms) _canvas.HiddenPlayerFarmIds.Add(id);
                _canvas.HiddenPoiFarmIds.Clear(); foreach (int id in value.hiddenPoiFarms) _canvas.HiddenPoiFarmIds.Add(id);
                _canvas.HiddenBaleFarmIds.Clear(); foreach (int id in value.hiddenBaleFarms) _canvas.HiddenBaleFarmIds.Add(id);
                _canvas.HiddenPropertyFarmIds.Clear(); foreach (int id in value.hiddenPropertyFarms) _canvas.HiddenPropertyFarmIds.Add(id);
                _layers.RefreshPresentationFarms(_latestSnapshot);
                _canvas.SetPresentationView(value.zoom, value.centerU, value.centerV);
                _followKey = value.followKey; if (_latestSnapshot != null && _latestSnapshot.LocalPlayer != null && _followKey == "player:" + _latestSnapshot.LocalPlayer.Id) _followKey = "local:" + _latestSnapshot.LocalPlayer.Id;
                _followSignature = ""; if (_latestSnapshot != null) UpdateFollowChoices(_latestSnapshot);
                _presentationChangeId = value.changeId;
                _presentationSignature = CapturePresentation().Json();
                _lanServer.SetPresentation(value); _hubClient.SetPresentation(value, false);
                _canvas.InvalidateStatic();
            }
            finally { _applyingPresentation = false; }
        }

        /// <summary>
        /// Combo entry for one monitor, shown with its 1-based number, a primary marker and its
        /// resolution.
        /// </summary>
        private sealed class ScreenChoice
        {
            public readonly Screen Screen;
            private readonly int _number;
            public ScreenChoice(Screen screen, int number) { Screen = screen; _number = number; }
            public override string ToString()
            {
                return UiText.Format("monitorName", _number, Screen.Primary ? UiText.Get("primary") : "", Screen.Bounds.Width, Screen.Bounds.Height);
            }
        }

        /// <summary>
        /// Follow entry. It remembers the language it was created in and translates its text from
        /// that language when it is displayed.
        /// </summary>
        private sealed class FollowChoice
        {
            public readonly string Key;
            private readonly string _text;
            private readonly string _language = UiText.Language;
            public FollowChoice(string key, string text) { Key = key; _text = text; }
            public override string ToString() { return UiText.Translate(_text, _language); }
        }

        /// <summary>
        /// Layer combo entry shown by its catalog title.
        /// </summary>
        private sealed class LayerChoice
        {
            public readonly string Id;
            private readonly string _text;
            public LayerChoice(string id, string text) { Id = id; _text = text; }
            public override string ToString() { return _text; }
        }

        /// <summary>
        /// Language combo entry shown by its native name.
        /// </summary>
        private sealed class LanguageChoice
        {
            public readonly string Code;
            private readonly string _text;
            public LanguageChoice(string code, string text) { Code = code; _text = text; }
            public override string ToString() { return _text; }
        }
    }
}
