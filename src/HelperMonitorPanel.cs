/*
 * Shows, inside a map canvas, a floating list of helper vehicles and their tank levels, or of
 * accepted contracts when built with contracts set to true. UpdateData turns each telemetry
 * snapshot into a signature string and only rebuilds the rows, re-lays out the panel and
 * invalidates CanvasOwner when that signature changes. Size, opacity, position and farm filter
 * live in the shared AppConfig under helper or contract keys, so Configure and CanvasOwner must be
 * set before UpdateData, layout or painting. PaintInMap draws the rows into a supplied Graphics,
 * scaled and clipped to the panel bounds, with a scroll offset and a scrollbar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BelreTo {
internal sealed class HelperMonitorPanel : Panel {
    /// <summary>
    /// Fixed at construction; it picks both the row builder and the config keys used by every
    /// Panel* property.
    /// </summary>
    private readonly bool _contracts;
    /// <summary>
    /// A Fraction of zero or more makes PaintInMap draw the row as a 12-pixel progress bar instead
    /// of text; Height is in unscaled content pixels.
    /// </summary>
    private sealed class Row { internal string Text; internal Color Colour; internal double Fraction = -1; internal int Height = 38; }
    internal MapCanvas CanvasOwner;
    private AppConfig _config;
    private TelemetrySnapshot _snapshot;
    private readonly List<Row> _rows = new List<Row>();
    /// <summary>
    /// Every built signature contains separators, so this empty start value makes the first
    /// UpdateData always rebuild.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// Unscaled content width; contract mode recomputes it from the measured text, helper mode
    /// keeps 360.
    /// </summary>
    private int _contentWidth = 360;
    private bool _stale, _moving;
    /// <summary>
    /// Vertical offset in content pixels, kept between zero and the hidden content height by
    /// ClampScroll.
    /// </summary>
    private int _scroll;
    /// <summary>
    /// Pointer position and panel location at drag start; DragTo moves the panel by the pointer's
    /// offset from _drag.
    /// </summary>
    private Point _drag, _origin;
    internal HelperMonitorPanel(bool contracts = false) { _contracts = contracts; Visible = false; }
    private double PanelScale { get { return _contracts ? _config.ContractScale : _config.HelperScale; } set { if (_contracts) _config.ContractScale = value; else _config.HelperScale = value; } }
    private double PanelOpacity { get { return _contracts ? _config.ContractOpacity : _config.HelperOpacity; } set { if (_contracts) _config.ContractOpacity = value; else _config.HelperOpacity = value; } }
    private double PanelX { get { return _contracts ? _config.ContractX : _config.HelperX; } set { if (_contracts) _config.ContractX = value; else _config.HelperX = value; } }
    private double PanelY { get { return _contracts ? _config.ContractY : _config.HelperY; } set { if (_contracts) _config.ContractY = value; else _config.HelperY = value; } }
    private int PanelFarmId { get { return _contracts ? _config.ContractFarmId : _config.HelperFarmId; } set { if (_contracts) _config.ContractFarmId = value; else _config.HelperFarmId = value; } }
    internal bool Moving { get { return _moving; } }
    /// <summary>
    /// Tests a point in the parent's coordinates, since Bounds is relative to the parent.
    /// </summary>
    internal bool Hit(Point p) { return Visible && Bounds.Contains(p); }
    internal void Configure(AppConfig c) { _config = c; }
    internal void UpdateData(TelemetrySnapshot s, bool enabled, bool stale) {
        _snapshot = s; _stale = stale; Visible = enabled;
        // The helper data age check above 5000 is part of the key, so crossing that threshold
        // alone forces a rebuild; contract mode also adds Sequence, so each new snapshot sequence
        // rebuilds.
        string sig = (s == null ? "none" : s.SessionId + "|" + (s.Helpers == null ? 0 : s.Helpers.timestamp) + "|" + s.HelperMonitorSupported + "|" + s.SourceMode + "|" + (s.LocalPlayer == null ? 0 : s.LocalPlayer.FarmId) + "|" + (s.Helpers != null && Math.Abs(s.Timestamp - s.Helpers.timestamp) > 5000)) + "|" + enabled + "|" + stale + "|" + PanelFarmId + "|" + UiText.Language + "|" + _config.VehicleHudUnit + "|" + (_contracts && s != null ? s.Sequence : 0);
        if (sig == _signature) return;
        _signature = sig; BuildRows(); LayoutInViewport(CanvasOwner.ClientSize); CanvasOwner.Invalidate();
    }
    /// <summary>
    /// Wraps at 340 pixels and adds 8 padding with a floor of 28; a measured height of 45 gives a
    /// row of 53.
    /// </summary>
    private void TextRow(string text, Color color) { using (Font f = new Font("Segoe UI", 9)) _rows.Add(new Row { Text = text, Colour = color, Height = Math.Max(28, TextRenderer.MeasureText(text, f, new Size(340, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 8) }); }
    private void Fill(string name, double? level, double? capacity, string unit, string direction, double? density, bool fixedUnit = false) {
        // A missing level or capacity, or a capacity of zero or less, shows the name with a muted
        // unavailable notice instead of a figure.
        if (!level.HasValue || !capacity.HasValue || capacity <= 0) { TextRow(name + ": " + UiText.Get("helpersUnavailable"), AppTheme.Muted); return; }
        // The ratio is clamped, so 120 of 100 counts as 1 and a negative level as 0.
        double f = Math.Max(0, Math.Min(1, level.Value / capacity.Value));
        // Litre tanks are formatted by LocalVehicleHud in the configured HUD unit unless fixedUnit
        // forces litres; other units read like "450 / 1,000 kg (45 %)", with floored percent and
        // culture-dependent separators.
        string amount = unit == "L" || unit == "l" ? LocalVehicleHud.FillAmount(new LocalFill { name = "Tank", level = level.Value, capacity = capacity.Value, tonnesPerLiter = density }, fixedUnit ? "L" : (_config.VehicleHudUnit ?? "L")) : level.Value.ToString("N0") + " / " + capacity.Value.ToString("N0") + " " + unit + " (" + Math.Floor(f * 100).ToString("0") + " %)";
        // Direction "low" warns at 10 % or less; any other direction warns at 90 % or more.
        TextRow(name + ": " + amount, (direction == "low" ? f <= 0.1 : f >= 0.9) ? Color.FromArgb(255, 180, 60) : AppTheme.Text);
    }
    private void BuildRows() {
        _rows.Clear();
        if (_contracts) {
            BuildContracts();
            // Contract width starts from the title, widens to the widest row, then adds 24 and is
            // clamped to 180–520; a 600-pixel row gives 520.
            using (Font title = new Font("Segoe UI", 11, FontStyle.Bold)) _contentWidth = TextRenderer.MeasureText(UiText.Get("contracts"), title).Width;
            using (Font row = new Font("Segoe UI", 9)) {
                foreach (Row r in _rows) _contentWidth = Math.Max(_contentWidth, TextRenderer.MeasureText(r.Text, row).Width);
                _contentWidth = Math.Max(180, Math.Min(520, _contentWidth + 24));
                // Heights are measured again at the final width minus 20, so long contract text
                // wraps inside the panel instead of at the fixed 340 used by TextRow.
                foreach (Row r in _rows) r.Height = Math.Max(28, TextRenderer.MeasureText(r.Text, row, new Size(_contentWidth - 20, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 8);
            }
            return;
        }
        TelemetrySnapshot s = _snapshot; bool dedi = s != null && s.SourceMode == "dedicated";
        // On dedicated sources, the first row names the filtered farm, or "all farms" when the id
        // matches none, such as -1.
        if (dedi) { FarmData af = s.GetFarm(PanelFarmId); TextRow(af == null ? UiText.Get("filterAllFarms") : af.Name, AppTheme.Accent); }
        // Checks run in order: no snapshot, unsupported mod, stale feed, helper data missing or
        // disabled, then helper data more than 5000 older than the snapshot; the first match is
        // the only row shown.
        string empty = s == null ? UiText.Get("helpersWaiting") : !s.HelperMonitorSupported ? UiText.Get("helpersOldMod") : _stale ? UiText.Get("helpersUnavailable") : (s.Helpers == null || !s.Helpers.enabled) ? UiText.Get("helpersWaiting") : Math.Abs(s.Timestamp - s.Helpers.timestamp) > 5000 ? UiText.Get("helpersUnavailable") : null;
        if (empty != null) { TextRow(empty, AppTheme.Muted); return; }
        // Negative PanelFarmId disables the farm filter; the result is sorted by farm id, then by
        // name.
        HelperVehicle[] owned = s.Helpers.vehicles.Where(h => HelperMonitorData.Own(s, h) && (!dedi || PanelFarmId < 0 || h.farmId == PanelFarmId)).OrderBy(h => h.farmId).ThenBy(h => h.name).ToArray();
        if (owned.Length == 0) TextRow(UiText.Get("helpersNone"), AppTheme.Muted);
        foreach (HelperVehicle h in owned) {
            FarmData fd = s.GetFarm(h.farmId);
            TextRow(h.name + (dedi ? " · " + (fd == null ? h.farmId.ToString() : fd.Name) : ""), fd == null ? AppTheme.Accent : fd.Color);
            if (h.status == "blocked") TextRow(UiText.Language == "en" ? "Helper is blocked" : "Helfer wird blockiert", Color.FromArgb(255, 180, 60));
            if (!string.IsNullOrWhiteSpace(h.message)) TextRow(h.message, Color.FromArgb(255, 180, 60));
            if (!h.active) continue;
            Fill(h.fuelName ?? UiText.Get("hudFuel"), h.fuel, h.fuelCapacity, h.fuelUnit ?? "L", "low", h.fuelTonnesPerLiter, true);
            // A null capacity compares as false, so AdBlue appears only with both a value and a
            // positive capacity.
            if (h.adBlue != null && h.adBlueCapacity > 0) Fill("AdBlue", h.adBlue, h.adBlueCapacity, "L", "low", null, true);
            // The unavailable notice does not stop the loop; any fills reported are still listed
            // below it.
            if (!h.dataAvailable) TextRow(UiText.Get("helpersUnavailable"), AppTheme.Muted); foreach (HelperFill f in h.fills) Fill((string.IsNullOrEmpty(f.name) ? UiText.Get("fillUnitLabel") : f.name) + (string.IsNullOrEmpty(f.objectName) ? "" : " · " + f.objectName), f.level, f.capacity, f.unit, f.direction, f.tonnesPerLiter);
        }
    }
    private void BuildContracts() {
        TelemetrySnapshot s = _snapshot;
        // The checks mirror the helper list: missing or stale data first, then mod support, then
        // availability, each ending the build with one muted row.
        if (s == null || _stale) { TextRow(UiText.Get("helpersUnavailable"), AppTheme.Muted); return; }
        if (!s.ContractMonitorSupported) { TextRow(UiText.Language == "en" ? "Requires telemetry mod 0.9.31" : "Benötigt Telemetrie-Mod 0.9.31", AppTheme.Muted); return; }
        if (!s.ContractMonitorAvailable) { TextRow(UiText.Language == "en" ? "Contract data unavailable" : "Auftragsdaten nicht verfügbar", AppTheme.Muted); return; }
        ContractData[] rows = s.Contracts.Where(c => ContractMonitor.Own(s, c) && (s.SourceMode != "dedicated" || PanelFarmId < 0 || c.farmId == PanelFarmId)).ToArray();
        if (rows.Length == 0) TextRow(UiText.Language == "en" ? "No accepted contracts" : "Keine angenommenen Aufträge", AppTheme.Muted);
        foreach (ContractData item in rows) {
            FarmData f = s.GetFarm(item.farmId);
            TextRow(item.title + (string.IsNullOrWhiteSpace(item.field) ? "" : " · " + UiText.Format("field", item.field)) + (s.SourceMode == "dedicated" && f != null ? " · " + f.Name : ""), AppTheme.Accent);
            // Completion is scaled by 100 with one decimal, so 0.425 reads "42.5 %".
            TextRow(ContractMonitor.Status(item.status) + (item.completion.HasValue ? " · " + (item.completion.Value * 100).ToString("0.0") + " %" : ""), AppTheme.Text);
            if (item.minutesLeft.HasValue) TextRow(ContractMonitor.Time(item.minutesLeft.Value), AppTheme.Text);
            if (item.reward.HasValue) TextRow(UiText.Format("reward", item.reward.Value.ToString("N0")), AppTheme.Text);
            if (!string.IsNullOrWhiteSpace(item.details)) TextRow(item.details, AppTheme.Muted);
        }
    }
    private int ContentWidth { get { return _contentWidth; } }
    /// <summary>
    /// 42 pixels of title area plus each row, with bar rows counting 12.
    /// </summary>
    private int ContentHeight { get { return 42 + _rows.Sum(r => r.Fraction >= 0 ? 12 : r.Height); } }
    internal void LayoutInViewport(Size v) {
        // Skipped during a drag, so the stored fractions don't pull the panel back under the
        // pointer.
        if (_moving || _config == null) return;
        // Configured scale is held to 0.4–1.5, then shrunk to fit the viewport less 16; for
        // 360×400 content in 800×300, min(1, 2.18, 0.71) gives 0.71.
        double s = Math.Max(.4, Math.Min(1.5, PanelScale)); s = Math.Min(s, Math.Min((double)Math.Max(1, v.Width - 16) / ContentWidth, (double)Math.Max(1, v.Height - 16) / ContentHeight));
        // Height follows the width ratio to keep the aspect; the example gives w 255 and h
        // ceil(283.3) = 284.
        int w = Math.Max(1, (int)(ContentWidth * s)), h = Math.Max(1, (int)Math.Ceiling(ContentHeight * (double)w / ContentWidth));
        Size = new Size(w, h);
        int mx = Math.Max(0, v.Width - w), my = Math.Max(0, v.Height - h);
        // A negative stored coordinate means the default place 12 pixels in (helpers at the
        // bottom, contracts at the top); otherwise it is a 0–1 fraction of the free space.
        Location = new Point(PanelX < 0 ? Math.Min(12, mx) : (int)(mx * Math.Max(0, Math.Min(1, PanelX))), PanelY < 0 ? (_contracts ? Math.Min(12, my) : Math.Max(0, my - 12)) : (int)(my * Math.Max(0, Math.Min(1, PanelY))));
        ClampScroll();
    }
    /// <summary>
    /// Maximum scroll is content height minus the visible height converted back to content pixels.
    /// </summary>
    private void ClampScroll() { _scroll = Math.Max(0, Math.Min(_scroll, Math.Max(0, ContentHeight - (int)(Height / ScaleValue)))); }
    /// <summary>
    /// Screen pixels per content pixel, floored at 0.01 so the divisions above never divide by
    /// zero.
    /// </summary>
    private double ScaleValue { get { return Math.Max(.01, (double)Width / ContentWidth); } }
    /// <summary>
    /// Only the sign of the wheel delta counts, moving 50 content pixels per call; a positive delta
    /// scrolls up.
    /// </summary>
    internal void ScrollContent(int delta) { _scroll -= Math.Sign(delta) * 50; ClampScroll(); CanvasOwner.Invalidate(); }
    internal void BeginDrag(Point p) { _moving = true; _drag = p; _origin = Location; }
    internal void DragTo(Point p) {
        if (!_moving) return; Size v = CanvasOwner.ClientSize; int mx = Math.Max(0, v.Width - Width), my = Math.Max(0, v.Height - Height);
        Location = new Point(Math.Max(0, Math.Min(mx, _origin.X + p.X - _drag.X)), Math.Max(0, Math.Min(my, _origin.Y + p.Y - _drag.Y)));
        // Position is stored as a fraction of the free space, so it survives viewport resizes;
        // with no free space it stores 0.
        PanelX = mx == 0 ? 0 : (double)Left / mx; PanelY = my == 0 ? 0 : (double)Top / my; CanvasOwner.Invalidate();
    }
    /// <summary>
    /// Config is saved once at drag end, then layout reapplies the stored fractions.
    /// </summary>
    internal void EndDrag() { if (!_moving) return; _moving = false; _config.Save(); LayoutInViewport(CanvasOwner.ClientSize); }
    internal void ShowSettings(Point p) {
        // Each call replaces the previous menu, disposing it first.
        if (ContextMenuStrip != null) ContextMenuStrip.Dispose();
        ContextMenuStrip menu = new ContextMenuStrip();
        // Slider range 40–150 % matches the clamp applied in LayoutInViewport.
        AddSetting(menu, UiText.Language == "en" ? "Size" : "Größe", 40, 150, (int)(PanelScale * 100), v => PanelScale = v / 100.0);
        AddSetting(menu, UiText.Language == "en" ? "Background" : "Hintergrund", 0, 100, (int)(PanelOpacity * 100), v => PanelOpacity = v / 100.0);
        if (_snapshot != null && _snapshot.SourceMode == "dedicated") {
            ToolStripMenuItem farms = new ToolStripMenuItem(UiText.Language == "en" ? "Farms" : "Höfe");
            // Choosing a farm saves and rebuilds at once; the next UpdateData rebuilds again
            // because PanelFarmId is part of the signature.
            Action<int, string> add = (id, name) => { ToolStripMenuItem it = new ToolStripMenuItem(name) { Checked = PanelFarmId == id }; it.Click += delegate { PanelFarmId = id; _config.Save(); BuildRows(); LayoutInViewport(CanvasOwner.ClientSize); CanvasOwner.Invalidate(); }; farms.DropDownItems.Add(it); };
            add(-1, UiText.Get("filterAllFarms"));
            foreach (FarmData item in _snapshot.Farms) add(item.Id, item.Name);
            menu.Items.Add(farms);
        }
        // Scale 1, opacity 0.65 and position -1, which LayoutInViewport reads as the default
        // corner.
        menu.Items.Add(UiText.Language == "en" ? "Reset" : "Standardwerte", null, delegate { PanelScale = 1.0; PanelOpacity = 0.65; PanelX = PanelY = -1; _config.Save(); LayoutInViewport(CanvasOwner.ClientSize); CanvasOwner.Invalidate(); });
        AppTheme.Apply(menu);
        ContextMenuStrip = menu; menu.Show(CanvasOwner, p);
    }
    private void AddSetting(ContextMenuStrip menu, string title, int min, int max, int value, Action<int> change) {
        ToolStripLabel label = new ToolStripLabel(title + " " + value + " %"); menu.Items.Add(label);
        // A stored value outside the slider range is clamped, so the slider can't throw.
        WfTrackBar track = new WfTrackBar { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), Width = 180, BackColor = AppTheme.Panel };
        // Every slider move writes the config and re-lays out the panel, so scale changes show
        // live.
        track.ValueChanged += delegate { change(track.Value); label.Text = title + " " + track.Value + " %"; _config.Save(); LayoutInViewport(CanvasOwner.ClientSize); CanvasOwner.Invalidate(); };
        menu.Items.Add(new ToolStripControlHost(track));
    }
    internal void PaintInMap(Graphics g) {
        // The state is restored in finally, so clips and transforms never leak to the canvas
        // painting that follows.
        if (!Visible || _config == null) return; GraphicsState state = g.Save();
        try {
            // After this transform, everything below is drawn in unscaled content coordinates
            // starting at 0,0.
            g.SetClip(Bounds); g.TranslateTransform(Left, Top); g.ScaleTransform((float)ScaleValue, (float)ScaleValue);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            double bg = Math.Max(0, Math.Min(1, PanelOpacity));
            // The rounded background covers the visible height in content units, not the full
            // content height.
            using (GraphicsPath p = RoundedGeometry.Path(new Rectangle(0, 0, ContentWidth, (int)Math.Ceiling(Height / ScaleValue)), 10)) {
                g.SetClip(p, CombineMode.Intersect); using (SolidBrush back = new SolidBrush(Color.FromArgb((int)(255 * bg), Color.Black))) g.FillPath(back, p);
            }
            using (Font title = new Font("Segoe UI", 11, FontStyle.Bold)) using (SolidBrush b = new SolidBrush(AppTheme.Text)) g.DrawString(UiText.Get(_contracts ? "contracts" : "helpers"), title, b, 10, 8);
            // Rows are clipped below 38 so scrolled text never covers the title.
            g.SetClip(new RectangleF(0, 38, ContentWidth, (float)(Height / ScaleValue) - 38), CombineMode.Intersect);
            float y = 42 - _scroll;
            foreach (Row r in _rows) {
                int height = r.Fraction >= 0 ? 12 : r.Height;
                // Rows outside the visible band are skipped but still advance y, keeping later
                // rows in place.
                if (y + height < 38 || y > Height / ScaleValue) { y += height; continue; }
                if (r.Fraction >= 0) {
                    using (SolidBrush track = new SolidBrush(AppTheme.Surface)) g.FillRectangle(track, 10, y, 340, 5);
                    using (SolidBrush fill = new SolidBrush(r.Colour)) g.FillRectangle(fill, 10, y, (float)(340 * r.Fraction), 5); y += 12;
                }
                else { using (Font f = new Font("Segoe UI", 9)) using (SolidBrush b = new SolidBrush(r.Colour)) g.DrawString(r.Text, f, b, new RectangleF(10, y, ContentWidth - 20, r.Height - 2)); y += r.Height; }
            }
            float viewport = (float)(Height / ScaleValue);
            if (ContentHeight > viewport) {
                // The thumb length follows the visible share of the rows (minimum 18), and its
                // offset is track minus thumb times _scroll / max; halfway scrolled puts it
                // mid-track.
                float track = Math.Max(1, viewport - 44), thumb = Math.Max(18, track * (viewport - 38) / Math.Max(1, ContentHeight - 38)), max = Math.Max(1, ContentHeight - viewport);
                using (SolidBrush background = new SolidBrush(AppTheme.Surface)) g.FillRectangle(background, ContentWidth - 6, 40, 4, track);
                using (SolidBrush foreground = new SolidBrush(AppTheme.Accent)) g.FillRectangle(foreground, ContentWidth - 6, 40 + (track - thumb) * _scroll / max, 4, thumb);
            }
        } finally { g.Restore(state); }
    }
}
}
