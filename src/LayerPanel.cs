/*
 * Drives what a MapCanvas shows and exchanges layer data with an external producer through files
 * in a shared directory. The panel builds marker, farm, POI, field and raster-layer controls and
 * mirrors each change into both the canvas and AppConfig. It writes layer_request.xml to name the
 * wanted layer. A 500 ms timer polls layers.xml, fields.xml, pois.xml, bales.xml and the
 * double-buffered raster and delta slot files on a background task, then applies the results on
 * the UI thread. Request sequence numbers and a generation counter discard results that arrive
 * after the map, session or request has changed. Decoded rasters are cached per layer id,
 * recoloured when filters change and handed to browser events with increasing revisions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace BelreTo {
  /// <summary>
  /// Every field is read and written on the UI thread. Poll copies the values its background task
  /// needs into locals, and the continuation marshals back through BeginInvoke before it touches
  /// any state.
  /// </summary>
  internal sealed class LayerPanel : UserControl {
    private readonly MapCanvas _canvas;
    private readonly AppConfig _config;
    /// <summary>
    /// When true, MinimapPlus following and availability are forced off. Written requests are
    /// logged. A browser layer asked for before the catalog exists is kept in _pendingBrowserLayer.
    /// No fallback request for the selected layer follows a browser request.
    /// </summary>
    private readonly bool _featureOnly;
    private readonly FlowLayoutPanel _choices, _legend, _vehicleFarms, _playerFarms, _poiFarms, _baleFarms, _propertyFarms, _poiCategories, _vehicleTypes;
    /// <summary>
    /// Keyed by the items panel each dropdown lists. Handlers index this with
    /// _filterDropdowns[panel], so every FarmPanel must first be registered through AddFarmDropdown
    /// or AddSelectionDropdown.
    /// </summary>
    private readonly Dictionary<FlowLayoutPanel, FilterDropdown> _filterDropdowns = new Dictionary<FlowLayoutPanel, FilterDropdown>();
    /// <summary>
    /// Each signature is the last string built by UpdateFarmPanel for that panel. The panel is
    /// rebuilt only when the newly built string differs, so resetting a signature to "" forces the
    /// next update to rebuild the checkboxes.
    /// </summary>
    private string _baleFarmSignature = "", _propertyFarmSignature = "";
    /// <summary>
    /// Latest telemetry used to name farms and find the local farm. It is null until the first
    /// SetMarkerFarms and again after ClearSession; while null, SetFarmSelection and
    /// UpdateFeatureFarmDropdowns do nothing.
    /// </summary>
    private TelemetrySnapshot _farmSnapshot;
    private string _poiFarmSignature = "";
    private readonly Label _status, _pfStatus, _opacityLabel;
    private readonly WfTrackBar _opacity;
    private readonly ComboBox _baleMode, _poiMode, _quality;
    private readonly CheckBox _otherPlayersCheck;
    private CheckBox _ownPlayerCheck;
    private readonly CheckBox _followMinimapPlus, _fieldBordersCheck, _fieldNumbersCheck, _farmlandNumbersCheck, _ownNumbersCheck;
    private readonly Label _poiModeLabel;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// One decoded raster per layer id, owned by this panel. A replaced entry is disposed at swap
    /// time, and every entry is disposed by ResetData and Dispose.
    /// </summary>
    private readonly Dictionary<string, RasterLayer> _cache = new Dictionary<string, RasterLayer>();
    /// <summary>
    /// Revision last sent with BrowserLayerReady for each layer id. It only rises through
    /// MarkBrowserLayerChanged and is cleared with the cache.
    /// </summary>
    private readonly Dictionary<string, long> _browserImageRevisions = new Dictionary<string, long>(StringComparer.Ordinal);
    /// <summary>
    /// Pending browser layer ids in arrival order. _browserQueued mirrors the queue's contents, so
    /// EnqueueBrowserLayer keeps each id in the queue at most once.
    /// </summary>
    private readonly Queue<string> _browserQueue = new Queue<string>();
    private readonly HashSet<string> _browserQueued = new HashSet<string>(StringComparer.Ordinal);
    private readonly Dictionary<string, RadioButton> _radios = new Dictionary<string, RadioButton>();
    /// <summary>
    /// Per-layer legend class filter state, created lazily by GetFilterState and cleared when the
    /// session data is reset.
    /// </summary>
    private readonly Dictionary<string, ClassFilterState> _filterStates = new Dictionary<string, ClassFilterState>();
    /// <summary>
    /// One legend panel per catalog layer. Only the selected layer's panel is parented into _legend
    /// at any time.
    /// </summary>
    private readonly Dictionary<string, FlowLayoutPanel> _legendPanels = new Dictionary<string, FlowLayoutPanel>();
    private string _directory, _mapId, _mapKey, _sessionId, _selected, _minimapPlusLayer = "NONE";
    private LayerCatalog _catalog;
    /// <summary>
    /// _request starts at the current UTC time in milliseconds (ticks / 10000) and only grows, so a
    /// fresh panel normally writes a higher sequence than earlier runs did. _sequence is the
    /// sequence of the last accepted full raster, and _deltaSequence is the last delta applied on
    /// top of it.
    /// </summary>
    private long _request = DateTime.UtcNow.Ticks / 10000, _sequence, _deltaSequence;
    /// <summary>
    /// _busy marks a poll task in flight. _changing and _changingFilters mute radio and
    /// class-checkbox handlers during programmatic updates. _requestPending means the request file
    /// still has to be written. _awaitingRaster means a non-NONE request has no accepted raster
    /// yet. _backgroundRequest suppresses status text.
    /// </summary>
    private bool _busy, _changing, _changingFilters, _blind, _requestPending, _awaitingRaster, _autoRefresh = true, _backgroundRequest;
    /// <summary>
    /// _browserRequestActive marks the current request as one made for the browser queue.
    /// _hoverRequestActive marks one started by the hover growth window, whose result only feeds
    /// BrowserGrowthReady.
    /// </summary>
    private bool _browserRequestActive, _hoverRequestActive;
    /// <summary>
    /// Hover growth requests are allowed until _hoverGrowthUntilUtc, and no sooner than three
    /// seconds after _hoverGrowthAcceptedUtc, the time a growth raster was last accepted.
    /// </summary>
    private DateTime _hoverGrowthUntilUtc = DateTime.MinValue, _hoverGrowthAcceptedUtc = DateTime.MinValue;
    private string _pendingBrowserLayer;
    private int _generation, _resolution;
    private string _requestLayerId = "NONE";
    /// <summary>
    /// _activityRevision counts observed marker movements and date changes.
    /// _requestActivityRevision snapshots it when a request starts. _acceptedActivityRevision is
    /// raised to that snapshot when the raster arrives, so only activity newer than the shown
    /// raster schedules a refresh.
    /// </summary>
    private long _activityRevision, _acceptedActivityRevision, _requestActivityRevision;
    /// <summary>
    /// Last-write times of the files already consumed. A poll reads a file only when its current
    /// timestamp differs from the stored one.
    /// </summary>
    private DateTime _catalogStamp, _fieldsStamp, _poisStamp, _balesStamp, _aStamp, _bStamp, _nativeAStamp, _nativeBStamp, _deltaAStamp, _deltaBStamp;
    // Dedis füllen die Filterlisten erst mit Empfang des ersten gültigen Feature-Snapshots.
    // Bis dahin darf es keinen frei erfundenen Farmbesitzer geben.
    private string _vehicleFarmSignature = "", _playerFarmSignature = "";
    /// <summary>
    /// Last positions keyed by a "local:", "player:" or "vehicle:" prefix plus the marker id, so
    /// ids from different kinds cannot collide.
    /// </summary>
    private readonly Dictionary<string, MarkerPosition> _observedMarkers = new Dictionary<string, MarkerPosition>(StringComparer.Ordinal);
    private string _observedDate;
    private DateTime _requestStartedUtc = DateTime.MinValue;
    /// <summary>
    /// DateTime.MaxValue means no activity refresh is scheduled.
    /// </summary>
    private DateTime _nextAutoRefreshUtc = DateTime.MaxValue;
    private DateTime _lastRasterAcceptedUtc = DateTime.MinValue;
    public event Action<bool> PoiDisplayChanged;
    public event Action<LayerCatalog> BrowserCatalogChanged;
    /// <summary>
    /// Arguments are session id, layer id, revision, layer bounds and a bitmap rendered with the
    /// current colour mode and enabled classes.
    /// </summary>
    public event Action<string, string, long, RectangleF, Bitmap> BrowserLayerReady;
    public event Action<string> SelectedLayerChanged;
    public event Action<bool, bool, bool> FieldDisplayChanged; // borders, numbers, farmlands
    internal event Action<bool> OwnNumbersChanged;

    /// <summary>
    /// Reading Handle forces the window handle to be created. Poll's continuation drops results
    /// when IsHandleCreated is false, so this lets a panel that was never shown still apply polled
    /// data.
    /// </summary>
    public void EnsureBackgroundPolling() {
      var _ = Handle;
    }

    /// <summary>
    /// Falls back to default settings and full (not feature-only) mode.
    /// </summary>
    public LayerPanel(MapCanvas canvas, string directory) : this(canvas, directory, new AppConfig(), false) { }
    public LayerPanel(MapCanvas canvas, string directory, AppConfig config) : this(canvas, directory, config, false) { }
    /// <summary>
    /// Canvas state is seeded from config before any control exists, so control handlers that fire
    /// later find the canvas already consistent. The timer is started last, so Poll never runs
    /// against half-built controls.
    /// </summary>
    public LayerPanel(MapCanvas canvas, string directory, AppConfig config, bool featureOnly) {
      _canvas = canvas;
      _directory = directory;
      _config = config ?? new AppConfig();
      _featureOnly = featureOnly;
      // Each hover query over the canvas reopens the three-second growth window. It answers from
      // the cached VANILLA_GROWTH raster, or with "" while none is cached.
      _canvas.LocalGrowthState = (u, v) => { RequestHoverGrowth(); RasterLayer growth; return !_cache.TryGetValue("VANILLA_GROWTH", out growth) ? "" : MapCanvas.RasterState(growth, u, v); };
      _selected = _config.SelectedLayer;
      _resolution = _config.LayerResolution;
      _blind = _config.ColorBlind;
      _canvas.ShowLocalPlayer = _config.ShowLocalPlayer;
      _canvas.ShowOtherPlayers = _config.ShowOtherPlayers;
      _canvas.ShowVehicles = _config.ShowVehicles;
      LoadFarmIds(_config.HiddenVehicleFarmIds, _canvas.HiddenVehicleFarmIds);
      LoadFarmIds(_config.HiddenPlayerFarmIds, _canvas.HiddenPlayerFarmIds);
      LoadFarmIds(_config.HiddenPoiFarmIds, _canvas.HiddenPoiFarmIds);
      LoadFarmIds(_config.HiddenPropertyFarmIds, _canvas.HiddenPropertyFarmIds);
      LoadFarmIds(_config.HiddenBaleFarmIds, _canvas.HiddenBaleFarmIds);
      _canvas.ShowFieldBorders = _config.ShowFieldBorders;
      _canvas.ShowFieldNumbers = _config.ShowFieldNumbers;
      // Field colours are switched off on every start, and the off value is written back to
      // config.
      _canvas.ShowFieldColors = false;
      _config.ShowFieldColors = false;
      _canvas.ShowFarmlandNumbers = _config.ShowFarmlandNumbers;
      _canvas.OnlyOwnNumbers = _config.OnlyOwnNumbers; _canvas.ShowBales = _config.ShowBales;
      // BaleMode 1 means own-farm bales only; any other value shows all bales.
      _canvas.BalesOwnFarmOnly = _config.BaleMode == 1;
      // Opacity is stored as a percent and the canvas uses a 0..1 fraction, e.g. 75 becomes 0.75f.
      _canvas.LayerOpacity = _config.LayerOpacity / 100f;
      _canvas.PoiOwnershipMode = _config.PoiOwnershipMode;
      // The canvas category set is rebuilt from the five stored booleans; the string keys must
      // match those passed to SetPoi below.
      if (_config.ShowHusbandries) _canvas.PoiCategories.Add("HUSBANDRY");
      if (_config.ShowSelling) _canvas.PoiCategories.Add("SELLING");
      if (_config.ShowProductions) _canvas.PoiCategories.Add("PRODUCTION");
      if (_config.ShowPurchase) _canvas.PoiCategories.Add("PURCHASE");
      if (_config.ShowOtherPois) _canvas.PoiCategories.Add("OTHER");
      Width = 265;
      Dock = DockStyle.Left;
      BackColor = Color.FromArgb(29, 34, 38);
      ForeColor = Color.White;
      AutoScroll = true;

      var panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10) };
      Controls.Add(panel);
      // Group returns the body panel that receives the controls. The callback stores the expanded
      // state whenever the header is clicked.
      var markers = Group(panel, "markerGroup", _config.MarkerGroupExpanded, v => _config.MarkerGroupExpanded = v);
      _ownPlayerCheck = Check(markers, "ownPlayer", _config.ShowLocalPlayer, v => { _canvas.ShowLocalPlayer = v; _config.ShowLocalPlayer = v; });
      _otherPlayersCheck = Check(markers, "otherPlayers", _config.ShowOtherPlayers, v => { _canvas.ShowOtherPlayers = v; _config.ShowOtherPlayers = v; });
      _playerFarms = FarmPanel(); AddFarmDropdown(markers, _playerFarms, "filterPlayerFarms");
      Check(markers, "vehicles", _config.ShowVehicles, v => { _canvas.ShowVehicles = v; _config.ShowVehicles = v; });
      _vehicleTypes = FarmPanel(); AddSelectionDropdown(markers, _vehicleTypes, "filterTypes", "filterAllTypes", "filterTypeCount");
      // The vehicle type checkboxes are not created through Check, so their state is not persisted
      // and always starts as enterable on, non-enterable off. Their string Tags let
      // SetPresentationChecks find them.
      var enterableCheck = new WfCheckBox { UseMnemonic = false, Text = UiText.Get("enterableVehicles"), Tag = "enterableVehicles", Checked = true, AutoSize = true };
      var nonEnterableCheck = new WfCheckBox { UseMnemonic = false, Text = UiText.Get("nonEnterableVehicles"), Tag = "nonEnterableVehicles", Checked = false, AutoSize = true };
                  // Each handler updates the canvas, repaints and refreshes the dropdown summary.
                  // The dropdown was registered on the line above, so the lookup succeeds.
                  enterableCheck.CheckedChanged += (s, e) => { _canvas.ShowEnterableVehicles = enterableCheck.Checked; _canvas.InvalidateStatic(); _filterDropdowns[_vehicleTypes].UpdateSummary(); };
                  nonEnterableCheck.CheckedChanged += (s, e) => { _canvas.ShowNonEnterableVehicles = nonEnterableCheck.Checked; _canvas.InvalidateStatic(); _filterDropdowns[_vehicleTypes].UpdateSummary(); };
      _vehicleTypes.Controls.Add(enterableCheck); _vehicleTypes.Controls.Add(nonEnterableCheck);
      _vehicleFarms = FarmPanel(); AddFarmDropdown(markers, _vehicleFarms, "filterVehicleFarms");
      // The summary is computed once after both type checkboxes exist, so the closed dropdown
      // shows the right text from the start.
      _filterDropdowns[_vehicleTypes].UpdateSummary();
      // This container stays hidden and zero-sized. Its checkboxes only hold field display state,
      // driven through the FieldBordersVisible-style properties and SetPresentationChecks, which
      // walks hidden controls as well.
      var fields = new FlowLayoutPanel { Visible = false, AutoSize = false, Size = Size.Empty }; panel.Controls.Add(fields);
      _fieldBordersCheck = Check(fields, "fieldBorders", _config.ShowFieldBorders, v => { _canvas.ShowFieldBorders = v; _config.ShowFieldBorders = v; NotifyFieldDisplayChanged(); });
      _fieldNumbersCheck = Check(fields, "fieldNumbers", _config.ShowFieldNumbers, v => { _canvas.ShowFieldNumbers = v; _config.ShowFieldNumbers = v; NotifyFieldDisplayChanged(); });
      _farmlandNumbersCheck = Check(fields, "farmlandNumbers", _config.ShowFarmlandNumbers, v => { _canvas.ShowFarmlandNumbers = v; _config.ShowFarmlandNumbers = v; NotifyFieldDisplayChanged(); });
      _fieldBordersCheck.Visible = _fieldNumbersCheck.Visible = _farmlandNumbersCheck.Visible = false;
      // Besides updating canvas and config, this raises OwnNumbersChanged. SetFarmSelection and
      // OnlyOwnNumbers reach it indirectly by setting the checkbox.
      _ownNumbersCheck = Check(fields, "ownNumbers", _config.OnlyOwnNumbers, v => { _canvas.OnlyOwnNumbers = v; _config.OnlyOwnNumbers = v; OwnNumbersChanged?.Invoke(v); });
      var bales = Group(panel, "balesGroup", _config.BalesGroupExpanded, v => _config.BalesGroupExpanded = v);
      Check(bales, "showBales", _config.ShowBales, v => { _canvas.ShowBales = v; _config.ShowBales = v; });
      _baleMode = new WfComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
      _baleMode.Items.AddRange(new object[] { UiText.Get("allBales"), UiText.Get("ownBales") });
      // Assumes the stored BaleMode is 0 or 1, the only valid indices of this two-item list.
      _baleMode.SelectedIndex = _config.BaleMode;
      // Any index other than 1 is stored as 0 (all bales).
      _baleMode.SelectedIndexChanged += (s, e) => { _config.BaleMode = _baleMode.SelectedIndex == 1 ? 1 : 0; _canvas.BalesOwnFarmOnly = _config.BaleMode == 1; _canvas.InvalidateStatic(); };
      // The combo stays hidden. Own-only bale filtering is switched through the bale farm
      // dropdown's own selection and SetFarmSelection instead.
      _baleMode.Visible = false;
      bales.Controls.Add(_baleMode);
      _baleFarms = FarmPanel(); AddFarmDropdown(bales, _baleFarms, "filterFarms");
      var pois = Group(panel, "poisGroup", _config.PoisGroupExpanded, v => _config.PoisGroupExpanded = v);
      // The POI master toggle starts from the canvas value and is not written to config; listeners
      // learn of changes through PoiDisplayChanged.
      Check(pois, "poisToggle", _canvas.ShowPois, v => { _canvas.ShowPois = v; PoiDisplayChanged?.Invoke(v); });
      _poiCategories = FarmPanel(); AddSelectionDropdown(pois, _poiCategories, "filterCategories", "filterAllCategories", "filterCategoryCount");
      Check(_poiCategories, "husbandries", _config.ShowHusbandries, v => { SetPoi("HUSBANDRY", v); _config.ShowHusbandries = v; });
      Check(_poiCategories, "selling", _config.ShowSelling, v => { SetPoi("SELLING", v); _config.ShowSelling = v; });
      Check(_poiCategories, "productions", _config.ShowProductions, v => { SetPoi("PRODUCTION", v); _config.ShowProductions = v; });
      Check(_poiCategories, "purchase", _config.ShowPurchase, v => { SetPoi("PURCHASE", v); _config.ShowPurchase = v; });
      Check(_poiCategories, "otherPois", _config.ShowOtherPois, v => { SetPoi("OTHER", v); _config.ShowOtherPois = v; });
      _poiModeLabel = new Label { Text = UiText.Get("poiMode"), AutoSize = true, Margin = new Padding(3, 8, 3, 2) };
      pois.Controls.Add(_poiModeLabel);
      _poiMode = new WfComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
      _poiMode.Items.AddRange(new object[] { new SettingChoice("OWN_RELEVANT", UiText.Get("poiRelevant")), new SettingChoice("OWN", UiText.Get("poiOwn")), new SettingChoice("ALL", UiText.Get("poiAll")) });
      // SelectChoice falls back to the first entry, OWN_RELEVANT, when the stored key matches none
      // of the three.
      SelectChoice(_poiMode, _config.PoiOwnershipMode);
      // SelectedItem can be null while the list is being changed, so nothing is applied then.
      _poiMode.SelectedIndexChanged += (s, e) => { var item = _poiMode.SelectedItem as SettingChoice; if (item != null) { _config.PoiOwnershipMode = item.Key; _canvas.PoiOwnershipMode = item.Key; _canvas.InvalidateStatic(); } };
      pois.Controls.Add(_poiMode);
      _poiFarms = FarmPanel(); AddFarmDropdown(pois, _poiFarms, "filterFarms");
      _filterDropdowns[_poiCategories].UpdateSummary();
      // The properties group always starts expanded, and its expanded state is not saved.
      var properties = Group(panel, "filterProperties", true, v => { });
      _propertyFarms = FarmPanel(); AddFarmDropdown(properties, _propertyFarms, "filterFarms");
      // Dedi-Feature-Filter gehören fachlich zu Ballen/Grundstücken, bleiben aber optisch
      // innerhalb der bestehenden Kartenmarkierungen sichtbar.
      panel.Controls.SetChildIndex(bales.Parent, panel.Controls.IndexOf(properties.Parent));
      var layers = Group(panel, "layersGroup", _config.LayersGroupExpanded, v => _config.LayersGroupExpanded = v);
      _pfStatus = new Label { AutoSize = true, Visible = false };
      layers.Controls.Add(_pfStatus);
      // The radio list stays hidden, but its radios remain the single path for changing the
      // selected layer through SelectLayer and ApplyMinimapPlusLayer.
      _choices = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 225, Visible = false };
      layers.Controls.Add(_choices);
      // At construction the catalog is null, so only the NONE radio is created. _selected keeps
      // the configured id so a later catalog can restore it.
      BuildChoices();
      // Turning following on applies the last reported MinimapPlus layer at once. The checkbox
      // itself stays hidden and is driven by SelectLayer("FOLLOW").
      _followMinimapPlus = Check(layers, "followMinimapPlus", _config.FollowMinimapPlusLayer, v => { _config.FollowMinimapPlusLayer = v; if (v) ApplyMinimapPlusLayer(); });
      _followMinimapPlus.Visible = false;
      _legend = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 225 };
      layers.Controls.Add(_legend);
      layers.Controls.Add(new Label { Text = UiText.Get("quality"), AutoSize = true, Margin = new Padding(3, 10, 3, 2) });
      _quality = new WfComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
      _quality.Items.AddRange(new object[] { UiText.Get("normal512"), UiText.Get("medium1024"), UiText.Get("high2048") });
      // Maps 512 to index 0, 2048 to index 2, and any other stored resolution to index 1 (1024).
      _quality.SelectedIndex = _resolution == 512 ? 0 : _resolution == 2048 ? 2 : 1;
      _quality.SelectedIndexChanged += (s, e) => {
        var selected = _quality.SelectedIndex == 0 ? 512 : _quality.SelectedIndex == 2 ? 2048 : 1024;
        // Choosing the same resolution again, as ApplyPresentation may do, does not start a new
        // request.
        if (selected == _resolution) return;
        _resolution = selected; _config.LayerResolution = selected; Request(false);
      };
      layers.Controls.Add(_quality);
      _opacityLabel = new Label { Text = UiText.Format("opacity", _config.LayerOpacity), AutoSize = true, Margin = new Padding(3, 12, 3, 0) };
      layers.Controls.Add(_opacityLabel);
      // Values run from 0 to 100 percent, matching the stored LayerOpacity.
      var opacity = _opacity = new WfTrackBar { Minimum = 0, Maximum = 100, Value = _config.LayerOpacity, TickFrequency = 20, Width = 220, Height = 36 };
      opacity.ValueChanged += (s, e) => {
        _config.LayerOpacity = opacity.Value;
        _canvas.LayerOpacity = opacity.Value / 100f;
        _opacityLabel.Text = UiText.Format("opacity", opacity.Value);
        _canvas.InvalidateStatic();
      };
      layers.Controls.Add(opacity);

      // Switching colour-blind mode recolours every cached raster and every legend swatch. It then
      // re-sends the selected layer to the browser under a bumped revision, so the browser does
      // not keep the old colours.
      Check(layers, "colourBlind", _config.ColorBlind, v => {
        _blind = v; _config.ColorBlind = v;
        foreach (var item in _cache.Values) item.Colorize(v, GetFilterState(item.Definition).Enabled);
        // Walks legend panel, then row, then cell. Only the colour swatch panel carries a
        // LayerClass tag, so checkboxes and labels are skipped.
        foreach (var target in _legendPanels.Values) foreach (Control group in target.Controls)
          foreach (Control row in group.Controls) if (row.Tag is LayerClass item) row.BackColor = Color.FromArgb(255, v ? item.Blind : item.Normal);
        _canvas.InvalidateStatic();
        RasterLayer current;
        // Only the selected layer is re-sent; other cached layers get their recolour when next
        // emitted.
        if (_cache.TryGetValue(_selected, out current)) {
          MarkBrowserLayerChanged(current);
          EmitBrowserLayer(current);
        }
      });

      // This label is not placed in the layout. Its text still records request progress and is
      // read through StatusTextForTest.
      _status = new Label { Visible = false, Text = UiText.Get("layerWaiting") };
      // Poll fires every 500 ms on the UI thread. Poll itself skips a tick while the previous read
      // is still in flight.
      _timer = new System.Windows.Forms.Timer { Interval = 500 };
      _timer.Tick += (s, e) => Poll();
      _timer.Start();
    }

    /// <summary>
    /// Indented panel that holds one checkbox per farm or category inside a FilterDropdown.
    /// </summary>
    private static FlowLayoutPanel FarmPanel() { return new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 215, Padding = new Padding(14, 0, 0, 0), Margin = new Padding(3, 0, 3, 2) }; }
    /// <summary>
    /// Builds a collapsible card made of a header button above a body panel, adds the card to
    /// parent and returns the body. The lambda flips the captured expanded flag, so each card keeps
    /// its own state.
    /// </summary>
    private static FlowLayoutPanel Group(FlowLayoutPanel parent, string titleKey, bool expanded, Action<bool> changed) {
      var card = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 235, Margin = new Padding(0, 2, 0, 2) };
      var body = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 225, Visible = expanded, Padding = new Padding(6, 0, 0, 2) };
      var header = new WfButton { Text = (expanded ? "▼ " : "▶ ") + UiText.Get(titleKey), TextAlign = ContentAlignment.MiddleLeft, Width = 225, Height = 28, Margin = new Padding(0) };
      header.FlatAppearance.BorderSize = 0;
      header.Click += (s, e) => { expanded = !expanded; body.Visible = expanded; header.Text = (expanded ? "▼ " : "▶ ") + UiText.Get(titleKey); changed(expanded); };
      card.Controls.Add(header); card.Controls.Add(body); parent.Controls.Add(card);
      return body;
    }
    /// <summary>
    /// The summary shows the all-text when every checkbox is checked, otherwise a count. The
    /// ControlAdded hook wires summary refreshes for checkboxes added after the dropdown exists.
    /// </summary>
    private void AddSelectionDropdown(FlowLayoutPanel parent, FlowLayoutPanel items, string title, string all, string count) {
      var dropdown = new FilterDropdown(UiText.Get(title), items);
      dropdown.Summary = () => FilterDropdown.CheckedSummary(items, all, count);
      dropdown.SelectAll = () => { foreach (CheckBox item in items.Controls.OfType<CheckBox>()) item.Checked = true; };
      items.ControlAdded += (s, e) => { var check = e.Control as CheckBox; if (check != null) check.CheckedChanged += (a, b) => dropdown.UpdateSummary(); };
      _filterDropdowns.Add(items, dropdown); parent.Controls.Add(dropdown);
    }
    /// <summary>
    /// The bale and property dropdowns show the own-only text while their own-only mode is on and
    /// an own farm is known. Otherwise they use the usual all/count summary.
    /// </summary>
    private void AddFarmDropdown(FlowLayoutPanel parent, FlowLayoutPanel items, string title) {
      var dropdown = new FilterDropdown(UiText.Get(title), items);
      // Reine Besitzerauswahl ist nur außerhalb von Dedis mit erkannter farmId verfügbar.
      dropdown.Summary = () => items == _baleFarms && _canvas.BalesOwnFarmOnly && dropdown.HasOwn
        || items == _propertyFarms && _canvas.OnlyOwnNumbers && dropdown.HasOwn
        ? UiText.Get("filterOwn")
        : FilterDropdown.CheckedSummary(items, "filterAllFarms", "filterFarmCount");
      dropdown.SelectAll = () => SetFarmSelection(items, false);
      dropdown.SelectOwn = () => SetFarmSelection(items, true);
      _filterDropdowns.Add(items, dropdown); parent.Controls.Add(dropdown);
    }
    /// <summary>
    /// own=true keeps only the local farm checked and own=false checks every farm. Own is refused
    /// without a snapshot, in dedicated mode or when the local farm id is 0 or below.
    /// </summary>
    private void SetFarmSelection(FlowLayoutPanel items, bool own) {
      if (_farmSnapshot == null) return;
      var localFarm = _farmSnapshot.LocalPlayer == null ? 0 : _farmSnapshot.LocalPlayer.FarmId;
      if (own && (_farmSnapshot.SourceMode == "dedicated" || localFarm <= 0)) return;
      // Setting Checked fires each farm checkbox's handler from UpdateFarmPanel, which rewrites
      // hidden ids and switches own-only modes off. The panel-specific code below runs afterwards
      // and restores the mode that was actually chosen.
      foreach (CheckBox item in items.Controls.OfType<CheckBox>()) item.Checked = !own || (int)item.Tag == localFarm;
      if (items == _baleFarms) {
        _canvas.BalesOwnFarmOnly = own; _config.BaleMode = own ? 1 : 0;
        // In own mode the hidden set is emptied because the canvas flag does the filtering. In all
        // mode every box was just checked, so the loop adds nothing and the set ends empty as
        // well.
        _canvas.HiddenBaleFarmIds.Clear();
        if (!own) foreach (CheckBox item in items.Controls.OfType<CheckBox>()) if (!item.Checked) _canvas.HiddenBaleFarmIds.Add((int)item.Tag);
        _config.HiddenBaleFarmIds = SaveFarmIds(_canvas.HiddenBaleFarmIds);
      }
      if (items == _propertyFarms) {
        // Setting the checkbox fires its handler, which updates canvas and config and raises
        // OwnNumbersChanged when the value actually changes.
        _canvas.OnlyOwnNumbers = own; _config.OnlyOwnNumbers = own; _ownNumbersCheck.Checked = own;
        // "Nur mein Eigentum" darf nicht additiv zu einer älteren manuellen Abwahl wirken.
        if (own) _canvas.HiddenPropertyFarmIds.Clear();
        _config.HiddenPropertyFarmIds = SaveFarmIds(_canvas.HiddenPropertyFarmIds);
      }
      // For POI farms the choice maps onto the ownership mode, OWN or ALL.
      if (items == _poiFarms) SelectChoice(_poiMode, own ? "OWN" : "ALL");
      _filterDropdowns[items].UpdateSummary(); _canvas.InvalidateStatic();
    }
    /// <summary>
    /// Bale farm ids come from the canvas bales. Property farm ids combine FARMLAND POI owners with
    /// field owners, so one checkbox list covers both.
    /// </summary>
    private void UpdateFeatureFarmDropdowns() {
      if (_farmSnapshot == null) return;
      var localFarm = _farmSnapshot.LocalPlayer == null ? 0 : _farmSnapshot.LocalPlayer.FarmId;
      UpdateFarmPanel(_baleFarms, _canvas.Bales == null ? Enumerable.Empty<int>() : _canvas.Bales.Bales.Select(x => x.OwnerFarmId), localFarm, false, _farmSnapshot, ref _baleFarmSignature);
      UpdateFarmPanel(_propertyFarms, (_canvas.Pois == null ? Enumerable.Empty<int>() : _canvas.Pois.Points.Where(x => x.Category == "FARMLAND").Select(x => x.OwnerFarmId)).Concat(_canvas.Fields == null ? Enumerable.Empty<int>() : _canvas.Fields.Fields.Select(x => x.OwnerFarmId)), localFarm, false, _farmSnapshot, ref _propertyFarmSignature);
    }
    /// <summary>
    /// Entry point for each telemetry snapshot. It refreshes all five farm panels; the signatures
    /// keep unchanged ones as they are. In dedicated mode it hides the own-player and own-numbers
    /// checks and offers no own selection.
    /// </summary>
    public void SetMarkerFarms(TelemetrySnapshot snapshot) {
      if (snapshot == null) return;
      _farmSnapshot = snapshot; UpdatePoiFarms();
      _ownNumbersCheck.Visible = snapshot.SourceMode != "dedicated";
      _ownPlayerCheck.Visible = snapshot.SourceMode != "dedicated";
      _baleMode.Visible = false;
      SetMultiplayerUi(snapshot.IsMultiplayer);
      var localFarm = snapshot.LocalPlayer == null ? 0 : snapshot.LocalPlayer.FarmId;
      _otherPlayersCheck.Text = UiText.Get(snapshot.SourceMode == "dedicated" ? "filterPlayers" : "otherPlayers");
      _poiModeLabel.Visible = _poiMode.Visible = false;
      // A dropdown can offer own selection only outside dedicated mode with a local farm id above
      // 0.
      foreach (var item in _filterDropdowns.Values) item.HasOwn = snapshot.SourceMode != "dedicated" && localFarm > 0;
      UpdateFeatureFarmDropdowns();
      UpdateFarmPanel(_playerFarms, snapshot.OtherPlayers.Select(x => x.FarmId), localFarm, false, snapshot, ref _playerFarmSignature);
      UpdateFarmPanel(_vehicleFarms, snapshot.Vehicles.Select(x => x.FarmId), localFarm, true, snapshot, ref _vehicleFarmSignature);
    }
    /// <summary>
    /// Player farm filtering and the other-players toggle are meaningful only in multiplayer, so
    /// both follow the flag.
    /// </summary>
    internal void SetMultiplayerUi(bool multiplayer) {
      _otherPlayersCheck.Visible = multiplayer; _filterDropdowns[_playerFarms].Visible = multiplayer;
      _poiModeLabel.Visible = _poiMode.Visible = false;
    }
    /// <summary>
    /// Rebuilds one farm checkbox list when anything that affects its labels or checks changed. For
    /// ids 0 and 2 with no farm data, local farm 2 and singleplayer, the names part reads "0:,2:"
    /// followed by the local farm, mode flags, colours and language.
    /// </summary>
    private void UpdateFarmPanel(FlowLayoutPanel panel, IEnumerable<int> values, int localFarm, bool vehicles, TelemetrySnapshot snapshot, ref string signature, bool poi = false) {
      // Duplicates collapse and ids sort ascending. An empty source leaves the panel empty after
      // the rebuild.
      var ids = values.Distinct().OrderBy(x => x).ToArray();
      string names = string.Join(",", ids.Select(x => x.ToString(LayerFiles.Invariant) + ":" + (snapshot.GetFarm(x) == null ? "" : snapshot.GetFarm(x).Name)).ToArray()),
        colors = string.Join(",", ids.Select(x => snapshot.GetFarm(x) == null ? "" : snapshot.GetFarm(x).Color.ToArgb().ToString())),
        language = UiText.Language;
      var current = string.Concat(names, "|", localFarm, "|", snapshot.IsMultiplayer, "|", snapshot.SourceMode, "|", colors, "|", language);
      if (current == signature) return;
      signature = current;
      panel.SuspendLayout(); ClearControls(panel);
      // The hidden set is picked by panel identity first (bales, properties), then by the poi
      // flag, then by the vehicles flag. The player set is the default.
      var hidden = panel == _baleFarms ? _canvas.HiddenBaleFarmIds : panel == _propertyFarms ? _canvas.HiddenPropertyFarmIds : poi ? _canvas.HiddenPoiFarmIds : vehicles ? _canvas.HiddenVehicleFarmIds : _canvas.HiddenPlayerFarmIds;
      foreach (var id in ids) {
        var farm = snapshot.GetFarm(id);
        // Label precedence: singleplayer local farm as "own"; then the farm's name; then "none"
        // for ids of 0 or less; then "own" for the local farm; otherwise the numeric id.
        var text = !snapshot.IsMultiplayer && id > 0 && id == localFarm ? UiText.Format("farmOwn", id) : farm != null && !string.IsNullOrWhiteSpace(farm.Name) ? farm.Name : id <= 0 ? UiText.Get("farmNone") : id == localFarm ? UiText.Format("farmOwn", id) : UiText.Format("farmId", id);
        // A box starts unchecked if its id is hidden. In multiplayer outside dedicated mode with a
        // POI mode other than ALL, only the local farm is checked, plus farms of 0 or less under
        // OWN_RELEVANT. In bale or property own-only mode outside dedicated mode, only the local
        // farm is checked.
        var check = new WfCheckBox { Text = text, FarmSwatch = id > 0 && farm != null ? farm.Color : Color.White, Checked = !hidden.Contains(id) && !(poi && snapshot.IsMultiplayer && snapshot.SourceMode != "dedicated" && _canvas.PoiOwnershipMode != "ALL" && id != localFarm && !(_canvas.PoiOwnershipMode == "OWN_RELEVANT" && id <= 0)) && !((panel == _baleFarms && _canvas.BalesOwnFarmOnly || panel == _propertyFarms && _canvas.OnlyOwnNumbers) && snapshot.SourceMode != "dedicated" && id != localFarm) };
        check.AutoSize = true; check.MaximumSize = new Size(320, 0); check.Tag = id;
        // While an implicit own-only or POI ownership mode is active, every box's current state is
        // first copied into the hidden set. The clicked change then applies, the mode drops to all
        // and the set is saved. For example, bales own-only with farms 1, 2, 3 and local farm 2:
        // checking 3 leaves hidden as {1} and BaleMode 0.
        check.CheckedChanged += (s, e) => { var value = (int)check.Tag; if (panel == _baleFarms && _canvas.BalesOwnFarmOnly || panel == _propertyFarms && _canvas.OnlyOwnNumbers) foreach (CheckBox item in panel.Controls.OfType<CheckBox>()) { var farmId = (int)item.Tag; if (item.Checked) hidden.Remove(farmId); else hidden.Add(farmId); } if (poi && _canvas.PoiOwnershipMode != "ALL") foreach (CheckBox item in panel.Controls.OfType<CheckBox>()) { var farmId = (int)item.Tag; if (item.Checked) hidden.Remove(farmId); else hidden.Add(farmId); } if (check.Checked) hidden.Remove(value); else hidden.Add(value); if (panel == _baleFarms) { _canvas.BalesOwnFarmOnly = false; _config.BaleMode = 0; _config.HiddenBaleFarmIds = SaveFarmIds(hidden); } else if (panel == _propertyFarms) { _canvas.OnlyOwnNumbers = false; _config.OnlyOwnNumbers = false; _ownNumbersCheck.Checked = false; _config.HiddenPropertyFarmIds = SaveFarmIds(hidden); } else if (poi) { _config.HiddenPoiFarmIds = SaveFarmIds(hidden); SelectChoice(_poiMode, "ALL"); } else if (vehicles) _config.HiddenVehicleFarmIds = SaveFarmIds(hidden); else _config.HiddenPlayerFarmIds = SaveFarmIds(hidden); _canvas.InvalidateStatic(); };
        // A second handler keeps the dropdown summary in step with each box.
        panel.Controls.Add(check); check.CheckedChanged += (s, e) => _filterDropdowns[panel].UpdateSummary();
      }
      // Layout resumes once after all rows are added, and the summary is recomputed for the new
      // list.
      panel.ResumeLayout(); _filterDropdowns[panel].UpdateSummary();
    }
    /// <summary>
    /// FARMLAND points are left out here because their owners feed the property farm list instead.
    /// </summary>
    private void UpdatePoiFarms() {
      if (_farmSnapshot == null || _canvas.Pois == null) return;
      var localFarm = _farmSnapshot.LocalPlayer == null ? 0 : _farmSnapshot.LocalPlayer.FarmId;
      UpdateFarmPanel(_poiFarms, _canvas.Pois.Points.Where(x => x.Category != "FARMLAND").Select(x => x.OwnerFarmId), localFarm, false, _farmSnapshot, ref _poiFarmSignature, true);
    }

    /// <summary>
    /// Parses a comma list of invariant integers into target and skips anything unparsable; null
    /// yields an empty set. "3,x,5" becomes {3, 5}.
    /// </summary>
    private static void LoadFarmIds(string text, HashSet<int> target) { target.Clear(); foreach (var value in (text ?? "").Split(',')) { int id; if (int.TryParse(value, NumberStyles.Integer, LayerFiles.Invariant, out id)) target.Add(id); } }
    /// <summary>
    /// Writes ids sorted and invariant, so {5, 3} saves as "3,5" and an empty set as "".
    /// </summary>
    private static string SaveFarmIds(HashSet<int> values) { return string.Join(",", values.OrderBy(x => x).Select(x => x.ToString(LayerFiles.Invariant)).ToArray()); }

    /// <summary>
    /// The category keys must match those seeded from config in the constructor.
    /// </summary>
    private void SetPoi(string category, bool visible) {
      if (visible) _canvas.PoiCategories.Add(category);
      else _canvas.PoiCategories.Remove(category);
    }

    /// <summary>
    /// The status argument is ignored; the label is kept hidden.
    /// </summary>
    public void SetPrecisionFarmingStatus(string status) {
      _pfStatus.Visible = false;
    }
    internal bool MinimapPlusAvailable { get; private set; }
    internal event Action MinimapPlusAvailabilityChanged;
    /// <summary>
    /// Availability is always false in feature-only mode. The event fires only on a real change,
    /// and losing availability forgets the last reported layer.
    /// </summary>
    public void SetMinimapPlusAvailable(bool available) {
      bool changed = MinimapPlusAvailable != (available && !_featureOnly);
      MinimapPlusAvailable = available && !_featureOnly; _followMinimapPlus.Visible = false;
      if (changed && MinimapPlusAvailabilityChanged != null) MinimapPlusAvailabilityChanged();
      if (!available) _minimapPlusLayer = "NONE";
    }
    /// <summary>
    /// Blank and repeated layer ids are ignored, so only a real change can move the selection while
    /// following is on.
    /// </summary>
    public void SetMinimapPlusActiveLayer(string layer) {
      if (_featureOnly) return;
      if (string.IsNullOrWhiteSpace(layer)) return;
      if (string.Equals(_minimapPlusLayer, layer, StringComparison.Ordinal)) return;
      _minimapPlusLayer = layer;
      if (_config.FollowMinimapPlusLayer) ApplyMinimapPlusLayer();
    }
    /// <summary>
    /// Detects game activity since the last raster. Activity means a marker seen in the previous
    /// snapshot moved by at least 0.01, or the game date string changed. Markers that only appear
    /// or disappear do not count. Activity bumps the revision and schedules a refresh.
    /// </summary>
    public void ObserveTelemetry(TelemetrySnapshot snapshot) {
      if (snapshot == null) return;
      var changed = false;
      var next = new Dictionary<string, MarkerPosition>(StringComparer.Ordinal);
      ObserveMarker(next, "local:", snapshot.LocalPlayer, ref changed);
      foreach (var player in snapshot.OtherPlayers) ObserveMarker(next, "player:", player, ref changed);
      foreach (var vehicle in snapshot.Vehicles) ObserveMarker(next, "vehicle:", vehicle, ref changed);
      // The map is replaced rather than merged, so markers missing from this snapshot are
      // forgotten and start fresh if they return.
      _observedMarkers.Clear();
      foreach (var item in next) _observedMarkers[item.Key] = item.Value;

      var date = snapshot.Environment == null ? null : snapshot.Environment.Date;
      // The first date seen after a reset does not count as a change.
      if (_observedDate != null && date != null && !string.Equals(_observedDate, date, StringComparison.Ordinal)) changed = true;
      _observedDate = date;
      if (!changed) return;

      _activityRevision++;
      ScheduleActivityRefresh();
    }
    /// <summary>
    /// Markers without an id cannot be tracked between snapshots and are skipped.
    /// </summary>
    private void ObserveMarker(Dictionary<string, MarkerPosition> next, string prefix, MarkerData marker, ref bool changed) {
      if (marker == null || string.IsNullOrEmpty(marker.Id)) return;
      var key = prefix + marker.Id;
      var position = new MarkerPosition(marker.WorldX, marker.WorldZ);
      next[key] = position;
      MarkerPosition old;
      if (_observedMarkers.TryGetValue(key, out old) && HasMeaningfulMovement(old.X, old.Z, position.X, position.Z)) changed = true;
    }
    /// <summary>
    /// Compares the squared distance with 0.0001, i.e. a distance of 0.01, and avoids a square
    /// root. dx = 0.02 gives 0.0004 and counts; dx = 0.005 gives 0.000025 and does not.
    /// </summary>
    internal static bool HasMeaningfulMovement(double oldX, double oldZ, double newX, double newZ) {
      double dx = newX - oldX, dz = newZ - oldZ;
      return dx * dx + dz * dz >= 0.0001d;
    }
    private void ScheduleActivityRefresh() {
      // Wachstum und Erntestatus sind Delta-Ebenen und werden hier nicht zeitgesteuert neu angefordert.
      if (IsDeltaRefreshLayer(_selected) || !_autoRefresh || _awaitingRaster || _selected == "NONE" || _activityRevision <= _acceptedActivityRevision) { _nextAutoRefreshUtc = DateTime.MaxValue; return; }
      // A refresh is due no sooner than three seconds after the last accepted raster, or at once
      // if none was accepted. Accepted at t = 10 s and checked at t = 11 s gives t = 13 s; checked
      // at t = 15 s gives t = 15 s.
      var earliest = _lastRasterAcceptedUtc == DateTime.MinValue ? DateTime.UtcNow : _lastRasterAcceptedUtc.AddSeconds(3d);
      _nextAutoRefreshUtc = earliest > DateTime.UtcNow ? earliest : DateTime.UtcNow;
    }

    // Vegetation and harvest status are delta layers.
    internal static bool IsDeltaRefreshLayer(string layerId) { return layerId == "VANILLA_CROPS" || layerId == "VANILLA_GROWTH"; }

    /// <summary>
    /// Checking the target radio runs AddRadio's handler, which selects, persists and requests the
    /// layer. Nothing happens when the id has no mapping, the catalog has no such radio, or it is
    /// already selected.
    /// </summary>
    private void ApplyMinimapPlusLayer() {
      var desired = MapMinimapPlusLayer(_minimapPlusLayer);
      RadioButton target;
      if (desired == null || !_radios.TryGetValue(desired, out target) || string.Equals(_selected, desired, StringComparison.Ordinal)) return;
      target.Checked = true;
    }

    /// <summary>
    /// Translates the external layer ids into catalog ids. FIELDS means no raster (NONE), PF_ ids
    /// pass through unchanged, and unknown ids return null, which ApplyMinimapPlusLayer ignores.
    /// </summary>
    internal static string MapMinimapPlusLayer(string id) {
      switch (id) {
        case "CROPS": return "VANILLA_CROPS";
        case "GROWTH": return "VANILLA_GROWTH";
        case "WEEDS": return "VANILLA_WEEDS";
        case "STONES": return "VANILLA_STONES";
        case "NEEDS_PLOWING": return "VANILLA_NEEDS_PLOWING";
        case "NEEDS_ROLLING": return "VANILLA_NEEDS_ROLLING";
        case "MULCHED": return "VANILLA_MULCHED";
        case "NEEDS_LIME": return "VANILLA_NEEDS_LIME";
        case "FERTILIZED": return "VANILLA_FERTILIZED";
        case "FIELDS": return "NONE";
        case "PF_SOIL_TYPE":
        case "PF_PH":
        case "PF_NITROGEN":
        case "PF_YIELD":
        case "PF_SEED_RATE": return id;
        default: return null;
      }
    }

    /// <summary>
    /// SetMap with a null map resets all layer data. The farm lists, their signatures and the
    /// snapshot are then dropped so no farm from the old session survives.
    /// </summary>
    public void ClearSession(string directory) {
      SetMap(null, null, directory);
      _playerFarmSignature = _vehicleFarmSignature = "";
      ClearControls(_playerFarms); ClearControls(_vehicleFarms); ClearControls(_poiFarms);
      _farmSnapshot = null; _poiFarmSignature = ""; SetPrecisionFarmingStatus(null);
      SetMinimapPlusAvailable(false);
    }

    /// <summary>
    /// Shared by every panel instance and never disposed.
    /// </summary>
    private static readonly Font TitleFont = new Font("Segoe UI", 9, FontStyle.Bold);
    private static void AddTitle(FlowLayoutPanel panel, string text) { panel.Controls.Add(new Label { Text = text, AutoSize = true, Font = TitleFont, Margin = new Padding(3, 12, 3, 5) }); }
    /// <summary>
    /// The setting key doubles as Tag, which is how SetPresentationChecks finds this checkbox
    /// later. The canvas is repainted after each change.
    /// </summary>
    private CheckBox Check(FlowLayoutPanel panel, string textKey, bool value, Action<bool> change) {
      var check = new WfCheckBox { Text = UiText.Get(textKey), Tag = textKey, Checked = value, AutoSize = true, MaximumSize = new Size(230, 0) };
      check.CheckedChanged += (s, e) => { change(check.Checked); _canvas.InvalidateStatic(); };
      panel.Controls.Add(check);
      return check;
    }
    /// <summary>
    /// Items are cast to SettingChoice, so this only suits combos filled with SettingChoice. An
    /// unknown key selects the first item.
    /// </summary>
    private static void SelectChoice(ComboBox combo, string key) { for (int i = 0; i < combo.Items.Count; i++) if (((SettingChoice)combo.Items[i]).Key == key) { combo.SelectedIndex = i; return; } if (combo.Items.Count > 0) combo.SelectedIndex = 0; }
    /// <summary>
    /// Removes the first child until none are left and disposes each one, so rebuilt rows release
    /// their handles.
    /// </summary>
    private static void ClearControls(Control parent) { while (parent.Controls.Count > 0) { var child = parent.Controls[0]; parent.Controls.Remove(child); child.Dispose(); } }
    /// <summary>
    /// Radio titles come from the catalog definitions. SettingChoice entries translate themselves
    /// in ToString, so the combos need no refresh here.
    /// </summary>
    internal void RefreshLanguage() {
      foreach (var item in _radios) { if (_catalog != null) { var definition = _catalog.Layers.Find(x => x.Id == item.Key); if (definition != null) item.Value.Text = definition.Title; } }
      _opacityLabel.Text = UiText.Format("opacity", _config.LayerOpacity);
      _canvas.InvalidateStatic();
    }
    /// <summary>
    /// _changing keeps the radios' handlers from firing while the list is rebuilt. NONE always
    /// comes first, followed by the catalog layers under the two group titles in fixed order.
    /// </summary>
    private void BuildChoices() {
      _changing = true; _choices.SuspendLayout(); ClearControls(_choices); _radios.Clear();
      AddRadio("NONE", UiText.Get("none"));
      if (_catalog != null)
        foreach (string group in new[] { "Vanilla", "Precision Farming" }) {
          AddTitle(_choices, group == "Vanilla" ? UiText.Get("vanilla") : UiText.Get("precisionFarming"));
          foreach (var item in _catalog.Layers.Where(x => x.Group == group)) AddRadio(item.Id, item.Title);
        }
      // An id missing from the new catalog checks NONE visually, but _selected keeps the old id so
      // a later catalog can bring it back.
      _radios[_radios.ContainsKey(_selected) ? _selected : "NONE"].Checked = true;
      _choices.ResumeLayout(); _changing = false;
      if (_config.FollowMinimapPlusLayer) ApplyMinimapPlusLayer();
    }
    /// <summary>
    /// The handler ignores unchecks and rebuild-time changes. On a real pick it stores the id,
    /// shows any cached raster, requests fresh data and raises SelectedLayerChanged. Ids must be
    /// unique because _radios.Add throws on duplicates.
    /// </summary>
    private void AddRadio(string id, string title) {
      var radio = new WfRadioButton { Name = id == "NONE" ? "" : "GameLayerTitle", Text = title, AutoSize = true, MaximumSize = new Size(220, 0) };
      radio.CheckedChanged += (s, e) => { if (_changing || !radio.Checked) return; _selected = id; _config.SelectedLayer = id; ShowSelected(); Request(false); var selectionHandler = SelectedLayerChanged; if (selectionHandler != null) selectionHandler(id); };
      _radios.Add(id, radio); _choices.Controls.Add(radio);
    }
    internal LayerCatalog CurrentCatalog { get { return _catalog; } }
    internal string SelectedLayerId { get { return _selected; } }
    internal bool FieldBordersVisible { get { return _fieldBordersCheck.Checked; } set { _fieldBordersCheck.Checked = value; } }
    internal bool FieldNumbersVisible { get { return _fieldNumbersCheck.Checked; } set { _fieldNumbersCheck.Checked = value; } }
    internal bool FarmlandNumbersVisible { get { return _farmlandNumbersCheck.Checked; } set { _farmlandNumbersCheck.Checked = value; } }
    /// <summary>
    /// Setting this clears manual property exclusions both on the canvas and in config before
    /// toggling the checkbox. It then blanks the signature so the property farm list is rebuilt
    /// with matching checks.
    /// </summary>
    internal bool OnlyOwnNumbers { get { return _ownNumbersCheck.Checked; } set { _canvas.HiddenPropertyFarmIds.Clear(); _config.HiddenPropertyFarmIds = ""; _ownNumbersCheck.Checked = value; _propertyFarmSignature = ""; UpdateFeatureFarmDropdowns(); _canvas.InvalidateStatic(); } }
    /// <summary>
    /// Before a catalog exists the id is only recorded, and BuildChoices later checks its radio.
    /// "FOLLOW" turns following on. Any other id turns following off and is ignored if no radio
    /// exists for it.
    /// </summary>
    internal void SelectLayer(string id) {
      if (_catalog == null && id != "FOLLOW") { _followMinimapPlus.Checked = false; _selected = id; _config.SelectedLayer = id; return; }
      if (id == "FOLLOW") { _followMinimapPlus.Checked = true; ApplyMinimapPlusLayer(); return; }
      _followMinimapPlus.Checked = false;
      RadioButton target;
      if (string.IsNullOrEmpty(id) || !_radios.TryGetValue(id, out target)) return;
      target.Checked = true;
    }
    /// <summary>
    /// Restores a saved view in one layout pass and keeps the scroll position. Layer selection
    /// comes first; then checkboxes, summaries, POI and bale modes and resolution; then class
    /// filters; then the legend is rebuilt and opacity set.
    /// </summary>
    internal void ApplyPresentation(PresentationState value) {
      var scroll = AutoScrollPosition; SuspendLayout();
      try {
        SelectLayer(value.layerId);
        SetPresentationChecks(this, value); SetPresentationChecks(_poiCategories, value); SetPresentationChecks(_vehicleTypes, value);
        foreach (var dropdown in _filterDropdowns.Values) dropdown.UpdateSummary();
        SelectChoice(_poiMode, value.poiMode);
        _baleMode.SelectedIndex = value.balesOwn ? 1 : 0;
        // Index changes fire the quality handler, which starts a request only when the resolution
        // really differs.
        if (_resolution != value.resolution) _quality.SelectedIndex = value.resolution == 512 ? 0 : value.resolution == 2048 ? 2 : 1;
        foreach (var item in value.layerClasses) {
          var definition = _catalog == null ? null : _catalog.Layers.Find(x => x.Id == item.Key);
          // Only layers whose stored class set differs are saved and recoloured, which avoids
          // needless bitmap re-emits.
          if (definition != null) { var state = GetFilterState(definition); if (!state.Enabled.SetEquals(item.Value)) { state.Enabled.Clear(); state.Enabled.UnionWith(item.Value); SaveClassState(item.Key, state); ApplyClassFilter(item.Key); } }
        }
        RebuildLegendPanels();
        // value.opacity is a 0..1 fraction rounded to a percent, e.g. 0.456 gives 46. If the track
        // bar value changes, its handler re-derives the canvas opacity from that percent (0.46).
        _config.LayerOpacity = (int)Math.Round(value.opacity * 100); _canvas.LayerOpacity = (float)value.opacity; _opacityLabel.Text = UiText.Format("opacity", _config.LayerOpacity); _opacity.Value = _config.LayerOpacity;
      } finally { ResumeLayout(true); AutoScrollPosition = new Point(-scroll.X, -scroll.Y); }
    }
    /// <summary>
    /// Blanking every signature forces all farm lists to rebuild against the snapshot. The hidden
    /// sets are then written back so config matches what the rebuilt lists applied.
    /// </summary>
    internal void RefreshPresentationFarms(TelemetrySnapshot snapshot) {
      _playerFarmSignature = _vehicleFarmSignature = _poiFarmSignature = _baleFarmSignature = _propertyFarmSignature = "";
      SetMarkerFarms(snapshot);
      _config.HiddenPoiFarmIds = SaveFarmIds(_canvas.HiddenPoiFarmIds);
      _config.HiddenPropertyFarmIds = SaveFarmIds(_canvas.HiddenPropertyFarmIds);
      _config.HiddenBaleFarmIds = SaveFarmIds(_canvas.HiddenBaleFarmIds);
      _config.HiddenVehicleFarmIds = SaveFarmIds(_canvas.HiddenVehicleFarmIds);
      _config.HiddenPlayerFarmIds = SaveFarmIds(_canvas.HiddenPlayerFarmIds);
    }
    /// <summary>
    /// Recurses through the whole control tree, hidden containers included, and matches string Tags
    /// only. Farm and legend checkboxes carry int Tags and are skipped.
    /// </summary>
    private void SetPresentationChecks(Control root, PresentationState value) {
      foreach (Control child in root.Controls) {
        var check = child as CheckBox;
        if (check != null && check.Tag is string) switch ((string)check.Tag) {
          case "fieldBorders": check.Checked = value.borders; break;
          case "fieldNumbers": check.Checked = value.numbers; break;
          case "farmlandNumbers": check.Checked = value.farmlands; break;
          case "ownNumbers": check.Checked = value.ownFarmlands; break;
          case "ownPlayer": check.Checked = value.localPlayer; break;
          case "otherPlayers": check.Checked = value.otherPlayers; break;
          case "showBales": check.Checked = value.bales; break; case "husbandries": check.Checked = value.husbandries; break;
          case "selling": check.Checked = value.selling; break; case "productions": check.Checked = value.productions; break;
          case "purchase": check.Checked = value.purchase; break; case "otherPois": check.Checked = value.otherPois; break;
          case "poisToggle": check.Checked = value.pois; break; case "vehicles": check.Checked = value.vehicles; break; case "colourBlind": check.Checked = value.colourBlind; break;
          case "enterableVehicles": check.Checked = value.enterable; break; case "nonEnterableVehicles": check.Checked = value.nonEnterable; break;
        }
        SetPresentationChecks(child, value);
      }
    }
    /// <summary>
    /// Always reports all three field toggles together, read from the checkboxes rather than from
    /// config.
    /// </summary>
    private void NotifyFieldDisplayChanged() { var handler = FieldDisplayChanged; if (handler != null) handler(_fieldBordersCheck.Checked, _fieldNumbersCheck.Checked, _farmlandNumbersCheck.Checked); }

    /// <summary>
    /// Nothing happens unless map key, session or directory changes. Incrementing _generation makes
    /// any poll already in flight discard its result on arrival.
    /// </summary>
    public void SetMap(MapData map, string sessionId, string directory) {
      var key = map == null ? null : map.Key;
      if (key == _mapKey && sessionId == _sessionId && directory == _directory) return;
      _generation++; _mapKey = key; _mapId = map == null ? null : map.Id; _sessionId = sessionId; _directory = directory;
      ResetData(); _status.Text = UiText.Get("layerWaiting");
    }

    /// <summary>
    /// Disposes every cached raster and forgets catalog, filters, stamps, queues and activity
    /// state. The next poll then rereads every file from scratch, and the browser is told there is
    /// no catalog.
    /// </summary>
    private void ResetData() {
      _canvas.ActiveLayer = null; _canvas.Fields = null; _canvas.Pois = null; _canvas.Bales = null;
      foreach (var layer in _cache.Values) layer.Dispose();
      _cache.Clear(); _browserImageRevisions.Clear(); _filterStates.Clear(); _catalog = null; _sequence = 0; _deltaSequence = 0;
      ClearLegendPanels();
      _catalogStamp = _fieldsStamp = _poisStamp = _balesStamp = _aStamp = _bStamp = _nativeAStamp = _nativeBStamp = _deltaAStamp = _deltaBStamp = DateTime.MinValue;
      _awaitingRaster = false; _requestStartedUtc = DateTime.MinValue; _nextAutoRefreshUtc = DateTime.MaxValue;
      _hoverRequestActive = false; _hoverGrowthUntilUtc = _hoverGrowthAcceptedUtc = DateTime.MinValue;
      _requestLayerId = "NONE"; _browserRequestActive = false; _browserQueue.Clear(); _browserQueued.Clear();
      _activityRevision = _acceptedActivityRevision = _requestActivityRevision = 0;
      _lastRasterAcceptedUtc = DateTime.MinValue;
      _observedMarkers.Clear(); _observedDate = null;
      // With the catalog now null, only the NONE radio is rebuilt.
      BuildChoices();
      ShowSelected();
      if (BrowserCatalogChanged != null) BrowserCatalogChanged(null);
    }
    /// <summary>
    /// A browser fetch in flight is put back in the queue so it is retried after the selected
    /// layer's request replaces it.
    /// </summary>
    private void Request(bool background = false) {
      if (_catalog == null) return;
      if (_browserRequestActive && _requestLayerId != "NONE") EnqueueBrowserLayer(_requestLayerId);
      StartRequest(_selected, background, false);
    }
    /// <summary>
    /// Every request resets the raster and delta baselines and stamps so that slot files are read
    /// again. NONE requests expect no raster, so _awaitingRaster stays false for them.
    /// </summary>
    private void StartRequest(string layerId, bool background, bool browser) {
      _hoverRequestActive = false;
      _backgroundRequest = background; _browserRequestActive = browser; _requestLayerId = layerId ?? "NONE";
      // The new sequence is the largest of previous + 1, the current time in milliseconds and the
      // catalog's sequence + 1. Previous 1000, clock 900 and catalog 1500 give 1501.
      _request = Math.Max(_request + 1, DateTime.UtcNow.Ticks / 10000);
      _request = Math.Max(_request, _catalog.RequestSequence + 1);
      _requestActivityRevision = _activityRevision; _sequence = 0; _deltaSequence = 0;
      _aStamp = _bStamp = _nativeAStamp = _nativeBStamp = _deltaAStamp = _deltaBStamp = DateTime.MinValue;
      _requestPending = true;
      _awaitingRaster = _requestLayerId != "NONE"; _requestStartedUtc = _awaitingRaster ? DateTime.UtcNow : DateTime.MinValue; _nextAutoRefreshUtc = DateTime.MaxValue;
      WriteRequest();
    }
    /// <summary>
    /// Test hooks exposing a background request, the status text and whether an activity refresh is
    /// scheduled.
    /// </summary>
    internal void RequestBackgroundForTest() { Request(true); }
    internal string StatusTextForTest { get { return _status.Text; } }
    internal bool ActivityRefreshScheduledForTest { get { return _nextAutoRefreshUtc != DateTime.MaxValue; } }
    /// <summary>
    /// Writes a single layerRequest element whose attributes are schema version, sequence, map,
    /// session, layer, resolution and complete="true". FileMode.Create truncates the old request.
    /// FileShare.Read lets the producer read while the file is open.
    /// </summary>
    private void WriteRequest() {
      if (!_requestPending || _catalog == null) return;
      try {
        using (var stream = new FileStream(Path.Combine(_directory, "layer_request.xml"), FileMode.Create, FileAccess.Write, FileShare.Read))
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true })) {
          writer.WriteStartElement("layerRequest"); writer.WriteAttributeString("schemaVersion", "1"); writer.WriteAttributeString("requestSequence", _request.ToString(LayerFiles.Invariant)); writer.WriteAttributeString("mapId", _catalog.MapId); writer.WriteAttributeString("sessionId", _catalog.SessionId); writer.WriteAttributeString("layerId", _requestLayerId); writer.WriteAttributeString("resolution", _resolution.ToString(LayerFiles.Invariant)); writer.WriteAttributeString("complete", "true"); writer.WriteEndElement();
        }
        // Cleared only after a successful write. An IO or access failure leaves it set, so the
        // next Poll tries again.
        _requestPending = false;
        if (_featureOnly) AppLog.Write(string.Format(LayerFiles.Invariant, "Dedi-Layerrequest geschrieben: layer={0} requestSequence={1} session={2}", _requestLayerId, _request, _catalog.SessionId));
        if (!_backgroundRequest) _status.Text = UiText.Get(_requestLayerId == "NONE" ? "layerNone" : "layerRequested");
      } catch (IOException) { if (!_backgroundRequest) _status.Text = UiText.Get("layerFileWait"); }
      catch (UnauthorizedAccessException) { if (!_backgroundRequest) _status.Text = UiText.Get("layerNoWrite"); }
    }
    /// <summary>
    /// Serves a layer to the browser from cache when possible and otherwise queues a fetch. Ids not
    /// in the catalog are ignored once a catalog exists.
    /// </summary>
    public void RequestBrowserLayer(string layerId) {
      // An explicit growth request cancels hover mode, so its result is emitted as a full browser
      // bitmap rather than only as growth samples.
      if (layerId == "VANILLA_GROWTH") _hoverRequestActive = false;
      if (string.IsNullOrWhiteSpace(layerId)) return;
      // Remembered until a catalog arrives, and the poll continuation replays it.
      if (_featureOnly) _pendingBrowserLayer = layerId;
      if (_catalog == null) return;
      // In feature-only mode a browser request for NONE stops the current layer by writing a NONE
      // request.
      if (layerId == "NONE" && _featureOnly) {
        _pendingBrowserLayer = null;
        if (_requestLayerId != "NONE") StartRequest("NONE", true, false);
        return;
      }
      if (!_catalog.Layers.Any(x => x.Id == layerId)) return;
      _pendingBrowserLayer = null;
      RasterLayer cached;
      // A cached layer is emitted at once. In feature-only mode a fresh copy is also fetched when
      // another layer is currently requested.
      if (_cache.TryGetValue(layerId, out cached)) {
        EmitBrowserLayer(cached);
        if (_featureOnly && _requestLayerId != layerId) { EnqueueBrowserLayer(layerId); TryStartNextBrowserRequest(); }
        return;
      }
      EnqueueBrowserLayer(layerId);
      TryStartNextBrowserRequest();
    }
    /// <summary>
    /// Opens or extends the three-second window in which Poll may fetch VANILLA_GROWTH in the
    /// background.
    /// </summary>
    public void RequestHoverGrowth() { _hoverGrowthUntilUtc = DateTime.UtcNow.AddSeconds(3); }
    /// <summary>
    /// Replays the catalog and every cached layer to browser listeners, for example after one
    /// subscribes.
    /// </summary>
    public void PublishBrowserState() {
      if (BrowserCatalogChanged != null) BrowserCatalogChanged(_catalog);
      foreach (var layer in _cache.Values) EmitBrowserLayer(layer);
    }
    /// <summary>
    /// Ids already waiting are not queued twice.
    /// </summary>
    private void EnqueueBrowserLayer(string layerId) { if (_browserQueued.Add(layerId)) _browserQueue.Enqueue(layerId); }
    /// <summary>
    /// Starts at most one browser request and only while nothing else is requested, being read or
    /// waiting to be written. Cached ids are emitted and dropped on the way, and ids missing from
    /// the catalog are dropped as well.
    /// </summary>
    private void TryStartNextBrowserRequest() {
      if (_catalog == null || _awaitingRaster || _busy || _requestPending) return;
      while (_browserQueue.Count > 0) {
        var id = _browserQueue.Dequeue(); _browserQueued.Remove(id);
        RasterLayer layer;
        bool cached = _cache.TryGetValue(id, out layer);
        if (cached) EmitBrowserLayer(layer);
        if (_catalog.Layers.Any(x => x.Id == id) && (!cached || (_featureOnly && _requestLayerId != id))) { StartRequest(id, true, true); return; }
      }
    }
    internal void CacheBrowserLayerForTest(RasterLayer layer) { _cache[layer.LayerId] = layer; }
    /// <summary>
    /// Growth samples go out before the bitmap check. On first emission the revision starts at the
    /// layer's sequence, at least 1. The bitmap is rendered only when a listener is attached.
    /// </summary>
    private void EmitBrowserLayer(RasterLayer layer) {
      EmitGrowthSamples(layer);
      var handler = BrowserLayerReady;
      if (handler == null || layer == null) return;
      long revision;
      if (!_browserImageRevisions.TryGetValue(layer.LayerId, out revision)) { revision = Math.Max(1, layer.Sequence); _browserImageRevisions[layer.LayerId] = revision; }
      handler(_sessionId, layer.LayerId, revision, layer.Bounds, layer.CreateBitmap(_blind, GetFilterState(layer.Definition).Enabled));
    }
    public event Action<RasterLayer> BrowserGrowthReady;
    /// <summary>
    /// Only the VANILLA_GROWTH raster feeds BrowserGrowthReady.
    /// </summary>
    private void EmitGrowthSamples(RasterLayer layer) {
      if (layer != null && layer.LayerId == "VANILLA_GROWTH") {
        var handler = BrowserGrowthReady;
        if (handler != null) handler(layer);
      }
    }
    /// <summary>
    /// The revision grows by at least one each time and never falls below the raster's sequence.
    /// Previous 7 and sequence 3 give 8; previous 2 and sequence 5 give 5.
    /// </summary>
    private void MarkBrowserLayerChanged(RasterLayer layer) {
      long previous, current = Math.Max(1, layer.Sequence);
      _browserImageRevisions[layer.LayerId] = _browserImageRevisions.TryGetValue(layer.LayerId, out previous) ? Math.Max(previous + 1, current) : current;
    }
    /// <summary>
    /// Puts the selected layer's cached raster on the canvas, or none for NONE. If the selected
    /// layer has no cached raster yet, ActiveLayer is left as it was. It then shows the matching
    /// legend panel.
    /// </summary>
    private void ShowSelected() {
      RasterLayer selected;
      if (_selected == "NONE") _canvas.ActiveLayer = null;
      else if (_cache.TryGetValue(_selected, out selected)) _canvas.ActiveLayer = selected;
      _canvas.InvalidateStatic();
      if (_legend == null) return;
      var definition = _catalog == null ? null : _catalog.Layers.FirstOrDefault(x => x.Id == _selected);
      FlowLayoutPanel panel = null;
      if (definition != null) _legendPanels.TryGetValue(definition.Id, out panel);
      // && binds tighter than ||. The legend is left alone when it already holds exactly this
      // panel, or when it is empty and no panel is wanted.
      if (_legend.Controls.Count == 1 && _legend.Controls[0] == panel || _legend.Controls.Count == 0 && panel == null) return;
      var scroll = AutoScrollPosition;
      SuspendLayout(); _legend.SuspendLayout(); _legend.Controls.Clear();
      if (panel != null) _legend.Controls.Add(panel);
      _legend.ResumeLayout(); ResumeLayout(true);
      AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
    }
    /// <summary>
    /// Rebuilds one legend panel per catalog layer from the current filter states, then re-shows
    /// the selected one without changing the scroll position.
    /// </summary>
    private void RebuildLegendPanels() {
      var scroll = AutoScrollPosition;
      SuspendLayout();
      try {
        ClearLegendPanels();
        if (_catalog != null)
          foreach (var definition in _catalog.Layers) {
            var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 225 };
            BuildClassFilters(definition, panel);
            _legendPanels.Add(definition.Id, panel);
          }
        ShowSelected();
      } finally { ResumeLayout(true); AutoScrollPosition = new Point(-scroll.X, -scroll.Y); }
    }
    /// <summary>
    /// _legend.Controls.Clear detaches the panel without disposing it, so every stored panel is
    /// disposed explicitly here.
    /// </summary>
    private void ClearLegendPanels() {
      if (_legend != null) _legend.Controls.Clear();
      foreach (var panel in _legendPanels.Values) panel.Dispose();
      _legendPanels.Clear();
    }
    /// <summary>
    /// Sorted enabled class values per catalog layer, in the form ApplyPresentation accepts back as
    /// layerClasses.
    /// </summary>
    internal Dictionary<string, int[]> CaptureClassFilters() {
      var result = new Dictionary<string, int[]>();
      if (_catalog != null) foreach (var definition in _catalog.Layers) result[definition.Id] = GetFilterState(definition).Enabled.OrderBy(x => x).ToArray();
      return result;
    }
    /// <summary>
    /// Known holds every class value seen for the layer, and Enabled the shown ones. Loaded means a
    /// saved choice exists, so classes appearing later start disabled rather than enabled.
    /// </summary>
    private sealed class ClassFilterState { public readonly HashSet<int> Known = new HashSet<int>(); public readonly HashSet<int> Enabled = new HashSet<int>(); public bool Loaded; }
    /// <summary>
    /// With saved "1,3" and classes {1, 2, 3}, the state is Loaded with Enabled {1, 3} and Known
    /// {1, 2, 3}, so class 2 stays off. Without a saved entry every class is enabled. Unparsable
    /// saved entries are skipped.
    /// </summary>
    private ClassFilterState GetFilterState(LayerDefinition definition) {
      ClassFilterState state;
      if (!_filterStates.TryGetValue(definition.Id, out state)) {
        state = new ClassFilterState();
        var saved = _config.LayerClasses.Find(x => x.LayerId == definition.Id);
        if (saved != null) {
          state.Loaded = true;
          foreach (var text in (saved.EnabledValues ?? "").Split(',')) { int value; if (int.TryParse(text, out value)) state.Enabled.Add(value); }
        }
        _filterStates.Add(definition.Id, state);
      }
      var current = new HashSet<int>(definition.Classes.Values.Select(x => x.FilterValue));
      foreach (var value in current)
        if (state.Known.Add(value) && !state.Loaded)
          state.Enabled.Add(value);
      // Layer metadata can legitimately change between updates. Keep only still
      // available classes, while preserving the user's known/disabled decisions.
      state.Known.RemoveWhere(x => !current.Contains(x));
      // Values that vanished from the layer are dropped from both sets, so Enabled stays a subset
      // of the current classes.
      state.Enabled.RemoveWhere(x => !current.Contains(x));
      return state;
    }
    /// <summary>
    /// Builds an All/None button row, then one row per distinct filter value holding a checkbox, a
    /// colour swatch and a title.
    /// </summary>
    private void BuildClassFilters(LayerDefinition definition, FlowLayoutPanel panel) {
      var state = GetFilterState(definition);
      var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Width = 220 };
      var all = new WfButton { Text = UiText.Get("all"), Width = 78, Height = 30, Margin = new Padding(3, 3, 3, 6) };
      var none = new WfButton { Text = UiText.Get("none"), Width = 78, Height = 30, Margin = new Padding(3, 3, 3, 6) };
      all.Click += (s, e) => SetAllClassFilters(definition, true);
      none.Click += (s, e) => SetAllClassFilters(definition, false);
      actions.Controls.Add(all); actions.Controls.Add(none); panel.Controls.Add(actions);
      // Classes sharing a FilterValue get a single row, shown by the first class in Value order
      // with Show set, else simply the first.
      var visible = definition.Classes.Values.OrderBy(x => x.Value).GroupBy(x => x.FilterValue)
        .Select(g => g.FirstOrDefault(x => x.Show) ?? g.First());
      // Soil pH classes are ordered by their numeric label.
      if (definition.Id == "PF_PH") visible = visible.OrderBy(PhOrder).ThenBy(x => x.Value);
      foreach (var item in visible) {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, MaximumSize = new Size(225, 0) };
        // The int Tag keeps SetPresentationChecks from matching this box and gives the handler its
        // filter value.
        var check = new WfCheckBox { Checked = state.Enabled.Contains(item.FilterValue), AutoSize = true, Tag = item.FilterValue, Margin = new Padding(3, 1, 1, 1) };
        check.CheckedChanged += (s, e) => {
          if (_changingFilters) return;
          var value = (int)check.Tag; if (check.Checked) state.Enabled.Add(value); else state.Enabled.Remove(value);
          SaveClassState(definition.Id, state);
          ApplyClassFilter(definition.Id);
        };
        var color = _blind ? item.Blind : item.Normal;
        row.Controls.Add(check);
        // The swatch is forced to full alpha. Its LayerClass Tag lets the colour-blind toggle
        // repaint it.
        row.Controls.Add(new Panel { Tag = item, BackColor = Color.FromArgb(255, color), Width = 18, Height = 15, Margin = new Padding(1, 4, 4, 3) });
        row.Controls.Add(new Label { Name = "GameLayerClass", Text = item.Title, AutoSize = true, MaximumSize = new Size(165, 0), Margin = new Padding(1, 3, 0, 0) });
        panel.Controls.Add(row);
      }
    }
    /// <summary>
    /// Sorts pH classes by their title read as an invariant number, so "5.5" comes before "6.0".
    /// Titles that do not parse get double.MaxValue and sort last.
    /// </summary>
    internal static double PhOrder(LayerClass value) { double result; return double.TryParse(value.Title, System.Globalization.NumberStyles.Float, LayerFiles.Invariant, out result) ? result : double.MaxValue; }
    /// <summary>
    /// Writes the sorted enabled values, e.g. "1,3", and marks the state Loaded so classes added
    /// later start disabled.
    /// </summary>
    private void SaveClassState(string layerId, ClassFilterState state) {
      var saved = _config.LayerClasses.Find(x => x.LayerId == layerId);
      if (saved == null) _config.LayerClasses.Add(saved = new LayerClassSetting { LayerId = layerId });
      saved.EnabledValues = string.Join(",", state.Enabled.OrderBy(x => x).Select(x => x.ToString(LayerFiles.Invariant)).ToArray());
      state.Loaded = true;
    }
    /// <summary>
    /// "All" enables every known class and "None" clears the set. _changingFilters mutes the row
    /// handlers while the boxes are ticked, and the raster is recoloured once at the end.
    /// </summary>
    private void SetAllClassFilters(LayerDefinition definition, bool enabled) {
      var state = GetFilterState(definition); state.Enabled.Clear(); if (enabled) state.Enabled.UnionWith(state.Known); SaveClassState(definition.Id, state);
      _changingFilters = true;
      FlowLayoutPanel panel;
      if (!_legendPanels.TryGetValue(definition.Id, out panel)) return;
      // Walks rows, then cells; only the cells that are checkboxes change, and the button row
      // holds none.
      foreach (Control group in panel.Controls) foreach (Control row in group.Controls) if (row is CheckBox) ((CheckBox)row).Checked = enabled;
      _changingFilters = false;
      ApplyClassFilter(definition.Id);
    }
    /// <summary>
    /// Recolours the cached raster, if any, with the current filter. It bumps the browser revision
    /// and re-sends the layer only when it is the selected one.
    /// </summary>
    private void ApplyClassFilter(string layerId) {
      RasterLayer layer;
      if (_cache.TryGetValue(layerId, out layer)) {
        layer.Colorize(_blind, GetFilterState(layer.Definition).Enabled);
        if (_selected == layerId) _canvas.ActiveLayer = layer;
        MarkBrowserLayerChanged(layer);
        if (_selected == layerId) EmitBrowserLayer(layer);
      }
      _canvas.Invalidate();
    }
    /// <summary>
    /// Last write time in UTC, compared against the stored stamps to detect changed files.
    /// </summary>
    private DateTime Stamp(string path) { return File.GetLastWriteTimeUtc(path); }
    /// <summary>
    /// Each tick the UI thread may start pending browser, hover or auto-refresh requests and
    /// retries the request write. It then snapshots state into locals and reads changed files on a
    /// worker task. The continuation applies the result on the UI thread.
    /// </summary>
    private void Poll() {
      // Only one read runs at a time; no polling happens without a map or after disposal.
      if (_busy || _mapId == null || IsDisposed) return;
      TryStartNextBrowserRequest();
      // Wachstumsdaten nur innerhalb der Hover-Freigabe und frühestens drei Sekunden nach der letzten Übernahme anfordern.
      if (!_awaitingRaster && !_requestPending && _catalog != null && _catalog.Status == "ready" && _requestLayerId != "VANILLA_GROWTH"
        && DateTime.UtcNow < _hoverGrowthUntilUtc && DateTime.UtcNow >= _hoverGrowthAcceptedUtc.AddSeconds(3)
        && _catalog.Layers.Any(x => x.Id == "VANILLA_GROWTH")) { StartRequest("VANILLA_GROWTH", true, true); _hoverRequestActive = true; }
      // A due activity refresh becomes a background request, which changes no status text.
      if (_autoRefresh && !_awaitingRaster && _selected != "NONE" && _catalog != null && _catalog.Status == "ready" && DateTime.UtcNow >= _nextAutoRefreshUtc) Request(true);
      WriteRequest();
      // From here on the worker task reads only these copies, never the fields, so UI-side changes
      // during the read cannot mix into it.
      _busy = true;
      int generation = _generation;
      long request = _request, newest = _sequence, newestDelta = _deltaSequence;
      int resolution = _resolution;
      string directory = _directory, map = _mapId, session = _sessionId, selected = _requestLayerId;
      bool browserRequest = _browserRequestActive;
      var current = _catalog;
      var cs = _catalogStamp; var fs = _fieldsStamp; var ps = _poisStamp; var bs = _balesStamp; var sa = _aStamp; var sb = _bStamp; var sna = _nativeAStamp; var snb = _nativeBStamp; var sda = _deltaAStamp; var sdb = _deltaBStamp;
      Task.Factory.StartNew(() => {
        // Stamps default to the old values, so files that are unchanged or fail to read keep their
        // stored stamps and are tried again next time.
        var result = new PollResult { CatalogStamp = cs, FieldsStamp = fs, PoisStamp = ps, BalesStamp = bs, AStamp = sa, BStamp = sb, NativeAStamp = sna, NativeBStamp = snb, DeltaAStamp = sda, DeltaBStamp = sdb };
        try {
          var catalogPath = Path.Combine(directory, "layers.xml"); var stamp = Stamp(catalogPath);
          // A catalog for another map or session is ignored and its stamp not recorded, so it is
          // reread on every poll until it matches.
          if (stamp != cs) { var value = LayerFiles.ReadCatalog(catalogPath); if (value.MapId == map && value.SessionId == session) { result.Catalog = value; result.CatalogStamp = stamp; } }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        catch (XmlException ex) { AppLog.WriteRateLimited("layer-catalog-xml", "Layerkatalog konnte nicht gelesen werden: " + ex.Message, TimeSpan.FromSeconds(30)); }
        catch (InvalidDataException ex) { AppLog.WriteRateLimited("layer-catalog-invalid", "Layerkatalog abgelehnt: " + ex.Message, TimeSpan.FromSeconds(30)); }
        catch (FormatException ex) { AppLog.WriteRateLimited("layer-catalog-format", "Layerkatalog hat ungültige Werte: " + ex.Message, TimeSpan.FromSeconds(30)); }
        // Feature files are matched against the newly read catalog's session when there is one. A
        // session switch and its fields, POIs and bales can therefore be accepted in the same
        // poll.
        LayerCatalog activeCatalog = result.Catalog ?? current; string activeSession = activeCatalog == null ? session : activeCatalog.SessionId;
        try {
          var fieldsPath = Path.Combine(directory, "fields.xml"); var stamp = Stamp(fieldsPath);
          if (stamp != fs) { var p = LayerFiles.ReadFields(fieldsPath); if (p.MapId == map && p.SessionId == activeSession) { result.Fields = p; result.FieldsStamp = stamp; } }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        catch (XmlException ex) { AppLog.WriteRateLimited("fields-xml", "Felder konnten nicht gelesen werden: " + ex.Message, TimeSpan.FromSeconds(30)); }
        catch (InvalidDataException ex) { AppLog.WriteRateLimited("fields-invalid", "Felder abgelehnt: " + ex.Message, TimeSpan.FromSeconds(30)); }
        catch (FormatException ex) { AppLog.WriteRateLimited("fields-format", "Felder enthalten ungültige Werte: " + ex.Message, TimeSpan.FromSeconds(30)); }
        try {
          var poiPath = Path.Combine(directory, "pois.xml"); var stamp = Stamp(poiPath);
          if (stamp != ps) { var p = LayerFiles.ReadPois(poiPath); if (p.MapId == map && p.SessionId == activeSession) { result.Pois = p; result.PoisStamp = stamp; } }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        catch (XmlException ex) { AppLog.WriteRateLimited("pois-xml", "POIs konnten nicht gelesen werden: " + ex.Message, TimeSpan.FromSeconds(30)); }
        catch (InvalidDataException ex) { AppLog.WriteRateLimited("pois-invalid", "POIs abgelehnt: " + ex.Message, TimeSpan.FromSeconds(30)); }
        catch (FormatException ex) { AppLog.WriteRateLimited("pois-format", "POIs enthalten ungültige Werte: " + ex.Message, TimeSpan.FromSeconds(30)); }
        try {
          var balesPath = Path.Combine(directory, "bales.xml"); var stamp = Stamp(balesPath);
          if (stamp != bs) { var p = LayerFiles.ReadBales(balesPath); if (p.MapId == map && p.SessionId == activeSession) { result.Bales = p; result.BalesStamp = stamp; } }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        catch (XmlException ex) { AppLog.WriteRateLimited("bales-xml", "Ballen konnten nicht gelesen werden: " + ex.Message, TimeSpan.FromSeconds(30)); }
        catch (InvalidDataException ex) { AppLog.WriteRateLimited("bales-invalid", "Ballen abgelehnt: " + ex.Message, TimeSpan.FromSeconds(30)); }
        catch (FormatException ex) { AppLog.WriteRateLimited("bales-format", "Ballen enthalten ungültige Werte: " + ex.Message, TimeSpan.FromSeconds(30)); }
        // No raster is read without a catalog, when the session just changed (the UI thread will
        // reset and request again), or when the requested id is not a catalog layer, such as NONE.
        if (activeCatalog == null) return result;
        bool sessionChanged = current == null || activeCatalog.SessionId != current.SessionId;
        var definition = activeCatalog.Layers.FirstOrDefault(x => x.Id == selected);
        if (sessionChanged || definition == null) return result;
        // Layers that use native export are read from native_layer_*.xml at 1024 or 2048. At 512,
        // and for other layers, the layer_*.dat slots are used.
        bool preferNative = definition.UsesNative && resolution >= 1024;
        // Both slots are checked. Each read gets the sequence of the raster already taken this
        // poll, or the last accepted one, as its reference, and a later successful read replaces
        // and disposes the earlier one.
        foreach (var slot in new[] { "A", "B" }) {
          var path = Path.Combine(directory, preferNative ? "native_layer_" + slot + ".xml" : "layer_" + slot + ".dat");
          DateTime stamp = DateTime.MinValue;
          try {
            stamp = Stamp(path); var oldStamp = preferNative ? (slot == "A" ? sna : snb) : (slot == "A" ? sa : sb);
            if (stamp == oldStamp) continue;
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var raster = preferNative
              ? LayerFiles.ReadNativeRaster(path, directory, activeCatalog, definition, request, result.Raster == null ? newest : result.Raster.Sequence, resolution)
              : LayerFiles.ReadRaster(path, activeCatalog, definition, request, result.Raster == null ? newest : result.Raster.Sequence);
            timer.Stop(); if (result.Raster != null) result.Raster.Dispose(); result.Raster = raster; result.RasterReadMilliseconds = timer.ElapsedMilliseconds;
            // The slot stamp is recorded only after a successful read, so a slot that threw is
            // read again on the next poll.
            if (preferNative) { if (slot == "A") result.NativeAStamp = stamp; else result.NativeBStamp = stamp; } else if (slot == "A") result.AStamp = stamp; else result.BStamp = stamp;
          }
          catch (ObsoleteLayerException) {
            // Ein veralteter Kandidat gilt nur dann als verarbeitet, wenn sich der native Stempel nicht geändert hat.
            var nativePath = Path.Combine(directory, "native_layer_" + slot + ".xml"); var nativeStamp = Stamp(nativePath);
            // The native slot counts as handled only if the native file's stamp equals the one
            // just read; in native mode that is the same file, so it is not reread until it
            // changes.
            if (nativeStamp != stamp) continue;
            if (slot == "A") result.NativeAStamp = nativeStamp; else result.NativeBStamp = nativeStamp;
          }
          catch (IOException) { }
          catch (UnauthorizedAccessException) { }
          catch (XmlException) { }
          catch (InvalidDataException rejected) {
            // Native rejections are logged only once the catalog reports ready, and at most every
            // 30 s per slot.
            if (preferNative && activeCatalog.Status == "ready") AppLog.WriteRateLimited("native-layer-" + slot, "Native layer rejected: " + definition.Id + ": " + rejected.Message, TimeSpan.FromSeconds(30));
          }
          catch (FormatException) { }
        }
        // Deltas are read only when no full raster arrived in this poll, a full baseline exists
        // (newest > 0) and the layer is a delta layer.
        if (result.Raster == null && newest > 0 && IsDeltaRefreshLayer(selected)) {
          foreach (var slot in new[] { "A", "B" }) {
            var path = Path.Combine(directory, "layer_delta_" + slot + ".dat");
            try {
              var stamp = Stamp(path);
              var oldStamp = slot == "A" ? sda : sdb;
              if (stamp == oldStamp) continue;
              // The delta stamp is recorded before reading, so a delta file that fails to read is
              // skipped until it changes.
              if (slot == "A") result.DeltaAStamp = stamp; else result.DeltaBStamp = stamp;
              var delta = LayerFiles.ReadDelta(path, activeCatalog, definition, request, newest, 0L);
              // Deltas at or below the last applied sequence are dropped here already.
              if (delta.Sequence > newestDelta) result.Deltas.Add(delta);
            } catch (IOException) { } catch (UnauthorizedAccessException) {
            } catch (InvalidDataException) { } catch (FormatException) { }
          }
          // Sorted ascending so the UI thread can apply them one after another and spot gaps.
          result.Deltas.Sort((left, right) => left.Sequence.CompareTo(right.Sequence));
        }
        return result;
      }).ContinueWith(task => {
        // If the panel is gone, a freshly read raster is disposed here because nobody else owns
        // it.
        if (IsDisposed || !IsHandleCreated) { if (task.Status == TaskStatus.RanToCompletion && task.Result.Raster != null) task.Result.Raster.Dispose(); return; }
        BeginInvoke((Action)(() => {
          // Cleared first, so even early returns below let the next tick poll again.
          _busy = false;
          // On a failed task a browser request is released and the queue moves on, so one bad read
          // does not stall later browser fetches.
          if (task.Status != TaskStatus.RanToCompletion) { _status.Text = UiText.Get("layerReadFailed"); if (task.Exception != null) AppLog.WriteRateLimited("layers", task.Exception.GetBaseException().Message, TimeSpan.FromSeconds(30)); if (browserRequest) { _awaitingRaster = false; _browserRequestActive = false; ContinueAfterBrowserRequest(selected); } return; }
          var pollResult = task.Result;
          // Results from an older map, session or request are dropped and their raster disposed;
          // stamps stay unchanged so newer files are read again.
          if (generation != _generation || request != _request) { if (pollResult.Raster != null) pollResult.Raster.Dispose(); return; }
          if (pollResult.Catalog != null) {
            // A new session clears all data before the catalog is stored. A new revision only
            // rebuilds the radios and legends, and notifies the browser.
            bool sessionChanged = _catalog == null || _catalog.SessionId != pollResult.Catalog.SessionId;
            bool catalogChanged = sessionChanged || _catalog.Revision != pollResult.Catalog.Revision;
            if (sessionChanged) ResetData();
            _catalog = pollResult.Catalog; _catalogStamp = pollResult.CatalogStamp;
            if (catalogChanged) { BuildChoices(); RebuildLegendPanels(); ShowSelected(); }
            if (catalogChanged && BrowserCatalogChanged != null) BrowserCatalogChanged(_catalog);
            // After a session switch the selected layer is requested again under the new session.
            if (sessionChanged) Request(false);
            if (_featureOnly && _pendingBrowserLayer != null) RequestBrowserLayer(_pendingBrowserLayer);
            // Stops waiting when the producer rejected this exact request, and frees the browser
            // queue if it was a browser fetch.
            if (_catalog.RequestSequence == _request && _catalog.Status.StartsWith("rejected", StringComparison.Ordinal)) { _status.Text = UiText.Get("layerRejected"); _awaitingRaster = false; _nextAutoRefreshUtc = DateTime.MaxValue; if (browserRequest) { _browserRequestActive = false; ContinueAfterBrowserRequest(selected); } }
          }
          // Native stamps are adopted even without a raster, so obsolete-marked slots are not
          // reread.
          if (generation == _generation && request == _request) { _nativeAStamp = pollResult.NativeAStamp; _nativeBStamp = pollResult.NativeBStamp; }
          if (pollResult.Fields != null) { _canvas.Fields = pollResult.Fields; _fieldsStamp = pollResult.FieldsStamp; _canvas.Invalidate(); }
          if (pollResult.Pois != null) { _canvas.Pois = pollResult.Pois; UpdatePoiFarms(); _poisStamp = pollResult.PoisStamp; _canvas.Invalidate(); }
          if (pollResult.Bales != null) { _canvas.Bales = pollResult.Bales; _balesStamp = pollResult.BalesStamp; _canvas.Invalidate(); }
          // Any feature change can add or remove owners, so the bale and property farm lists are
          // refreshed.
          if (pollResult.Bales != null || pollResult.Pois != null || pollResult.Fields != null) UpdateFeatureFarmDropdowns();
          if (pollResult.Raster != null) {
            // A raster produced for an older request is discarded.
            if (pollResult.Raster.RequestSequence != _request) { pollResult.Raster.Dispose(); return; }
            var appliedTimer = System.Diagnostics.Stopwatch.StartNew();
            pollResult.Raster.Colorize(_blind, GetFilterState(pollResult.Raster.Definition).Enabled);
            RasterLayer oldRaster; _cache.TryGetValue(pollResult.Raster.LayerId, out oldRaster);
            // The cache takes ownership and _sequence becomes the baseline for later deltas, which
            // restart from zero.
            _cache[pollResult.Raster.LayerId] = pollResult.Raster; _sequence = pollResult.Raster.Sequence;
            if (pollResult.Raster.LayerId == "VANILLA_GROWTH") _hoverGrowthAcceptedUtc = DateTime.UtcNow;
            _deltaSequence = 0; _deltaAStamp = _deltaBStamp = DateTime.MinValue;
            _aStamp = pollResult.AStamp; _bStamp = pollResult.BStamp; _nativeAStamp = pollResult.NativeAStamp; _nativeBStamp = pollResult.NativeBStamp;
            // The canvas switches when this is the selected layer, or when it was still showing
            // the raster being replaced.
            if (_selected == pollResult.Raster.LayerId || (oldRaster != null && _canvas.ActiveLayer == oldRaster)) _canvas.ActiveLayer = pollResult.Raster;
            if (oldRaster != null) oldRaster.Dispose();
            double endToEndSeconds = _requestStartedUtc == DateTime.MinValue ? 0 : (DateTime.UtcNow - _requestStartedUtc).TotalSeconds;
            _awaitingRaster = false;
            // Browser- und Hover-Anfragen setzen die Aktivitätsuhr der ausgewählten Ebene nicht zurück.
            if (!browserRequest) { _acceptedActivityRevision = Math.Max(_acceptedActivityRevision, _requestActivityRevision); _lastRasterAcceptedUtc = DateTime.UtcNow; ScheduleActivityRefresh(); }
            _canvas.Invalidate();
            if (!_backgroundRequest && _selected == pollResult.Raster.LayerId) _status.Text = UiText.Format("layerCurrent", DateTime.Now.ToString("HH:mm:ss"));
            // Browser-Bitmaps werden für jede übernommene Antwort mit einer
            // eigenen monotonen Generation gesendet.
            MarkBrowserLayerChanged(pollResult.Raster);
            // Hover fetches only refresh growth samples, without rendering a browser bitmap.
            if (_hoverRequestActive) EmitGrowthSamples(pollResult.Raster); else EmitBrowserLayer(pollResult.Raster);
            appliedTimer.Stop();
            if (AppLog.PerformanceEnabled) AppLog.WritePerformance(string.Format(LayerFiles.Invariant, "layer={0} resolution={1} request={2} endToEndMs={3:F1} readMs={4} swapMs={5} nativeExportMs={6:F3} nativeDecodeMs={7:F3}", pollResult.Raster.LayerId, pollResult.Raster.Width, _request, endToEndSeconds * 1000.0, pollResult.RasterReadMilliseconds, appliedTimer.ElapsedMilliseconds, pollResult.Raster.NativeExportMilliseconds, pollResult.Raster.NativeDecodeMilliseconds));
            // A browser fetch hands control back to ContinueAfterBrowserRequest, which may return
            // to the selected layer.
            if (browserRequest) { _browserRequestActive = false; ContinueAfterBrowserRequest(pollResult.Raster.LayerId); return; }
            TryStartNextBrowserRequest();
          }
          else {
            // Delta stamps are adopted whether or not any delta applies.
            _deltaAStamp = pollResult.DeltaAStamp; _deltaBStamp = pollResult.DeltaBStamp;
            if (pollResult.Deltas.Count > 0) {
              RasterLayer cachedLayer;
              // Deltas apply only on top of the exact cached full raster they were read against.
              // Otherwise they are ignored.
              if (!_cache.TryGetValue(selected, out cachedLayer) || cachedLayer.Sequence != _sequence) return;
              var next = cachedLayer; var cloned = false; bool gap = false;
              try {
                foreach (var delta in pollResult.Deltas) {
                  // Deltas must follow one another without a gap. With _deltaSequence 2 and deltas
                  // 2, 3, 4, delta 2 is skipped and 3 and 4 are applied; with deltas 3 and 5, 3 is
                  // applied and 5 is a gap. Each intermediate copy is disposed once the next
                  // replaces it.
                  if (delta.Sequence <= _deltaSequence) continue;
                  if (delta.Sequence != _deltaSequence + 1L) { gap = true; break; }
                  var applied = LayerFiles.ApplyDelta(next, delta); if (cloned) next.Dispose(); next = applied; cloned = true; _deltaSequence = delta.Sequence;
                }
              } catch (InvalidDataException) { gap = true; }
              // On a gap or invalid delta any partial copy is thrown away and a full background
              // request is started; StartRequest resets the delta baseline.
              if (gap) {
                if (cloned) next.Dispose();
                // Do not advance the snapshot baseline past a discontinuity; request a complete snapshot instead.
                AppLog.WriteRateLimited("layer-delta-gap", "Layer delta sequence gap; requesting one full snapshot", TimeSpan.FromSeconds(30));
                Request(true);
                return;
              }
              // The fully patched copy replaces the cached raster as a whole, and the canvas and
              // browser get it under a new revision.
              if (cloned) {
                next.Colorize(_blind, GetFilterState(next.Definition).Enabled);
                _cache[selected] = next; _canvas.ActiveLayer = next;
                if (selected == "VANILLA_GROWTH") _hoverGrowthAcceptedUtc = DateTime.UtcNow;
                if (cachedLayer != next) cachedLayer.Dispose();
                _canvas.Invalidate();
                _status.Text = UiText.Format("layerCurrent", DateTime.Now.ToString("HH:mm:ss"));
                MarkBrowserLayerChanged(next); EmitBrowserLayer(next);
              }
            }
            // With no raster outstanding, the next queued browser layer may start.
            if (!_awaitingRaster) TryStartNextBrowserRequest();
          }
        }));
      });
    }
    /// <summary>
    /// After a browser fetch, the next queued one runs if there is any. Otherwise the selected
    /// layer is fetched again in the background, except in feature-only mode or when it was the
    /// layer just fetched.
    /// </summary>
    private void ContinueAfterBrowserRequest(string completedLayer) {
      TryStartNextBrowserRequest();
      if (_awaitingRaster || _requestPending) return;
      // Dedi-Fremdlayer endet hier: keine inaktiven oder Hintergrunddatenanfragen.
      if (_featureOnly) return;
      if (_selected != completedLayer) StartRequest(_selected, true, false);
    }
    /// <summary>
    /// The timer is stopped and the generation bumped before the cached rasters are disposed. A
    /// continuation arriving later sees IsDisposed and only disposes its own raster.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { _timer.Stop(); _timer.Dispose(); _generation++; _canvas.ActiveLayer = null; foreach (var layer in _cache.Values) layer.Dispose(); _cache.Clear(); ClearLegendPanels(); } base.Dispose(disposing); }

    /// <summary>
    /// Carries everything one poll read back to the UI thread. Stamps start as the old values, and
    /// any member left null or empty means nothing new was read.
    /// </summary>
    private sealed class PollResult {
      public LayerCatalog Catalog;
      public FieldSnapshot Fields;
      public PoiSnapshot Pois;
      public BaleSnapshot Bales;
      public RasterLayer Raster;
      public long RasterReadMilliseconds;
      public DateTime CatalogStamp, FieldsStamp, PoisStamp, BalesStamp, AStamp, BStamp, NativeAStamp, NativeBStamp, DeltaAStamp, DeltaBStamp;
      public readonly List<LayerDelta> Deltas = new List<LayerDelta>();
    }
    /// <summary>
    /// World X/Z only, which is all the movement check needs.
    /// </summary>
    private struct MarkerPosition {
      public readonly double X;
      public readonly double Z;
      public MarkerPosition(double x, double z) { X = x; Z = z; }
    }
    /// <summary>
    /// Pairs a stored setting key with display text. ToString passes the text and the language
    /// active at construction to UiText.Translate, so the combo shows whatever that returns when it
    /// asks for display text.
    /// </summary>
    private sealed class SettingChoice {
      public readonly string Key;
      private readonly string _text;
      private readonly string _language = UiText.Language;
      public SettingChoice(string key, string text) { Key = key; _text = text; }
      public override string ToString() { return UiText.Translate(_text, _language); }
    }
  }
}
