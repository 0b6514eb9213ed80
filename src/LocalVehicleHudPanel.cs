/*
 * Draws a movable vehicle heads-up display as a borderless WinForms panel, along with a static
 * self-test that checks how local vehicle telemetry is parsed, rendered and kept out of shared
 * output. The panel draws in a fixed 325-unit-wide design space, scaled to its real size, and
 * stacks fill-level rows, a round gauge instrument with side bars, and a schema strip. UpdateData
 * sets the design height from the sections present, and LayoutInViewport turns the configured
 * scale and fractional position into Size and Location. BeginDrag, DragTo and EndDrag move the
 * panel, store its position back as fractions, and hold incoming data until the drag ends. The
 * panel can paint itself or be painted into a host MapCanvas through PaintInMap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;

namespace BelreTo {
    internal sealed class LocalVehicleHudPanel : Panel {
        /// <summary>
        /// Every drawing coordinate in OnPaint uses this width; the horizontal scale is Width /
        /// DesignWidth.
        /// </summary>
        private const int DesignWidth = 325;
        internal MapCanvas CanvasOwner;
        private LocalVehicleHudData _data;
        private List<LocalFill> _fills = new List<LocalFill>();
        private string _unit = "L";
        /// <summary>
        /// The default equals one instrument section; UpdateData recomputes it, and only
        /// LayoutInViewport applies it to Size.
        /// </summary>
        private int _designHeight = 232;
        /// <summary>
        /// Holds the latest data that arrived during a drag; only the most recent one is kept and
        /// applied in EndDrag.
        /// </summary>
        private LocalVehicleHudData _pending;
        private string _pendingUnit;
        private AppConfig _config;
        /// <summary>
        /// Both points are in parent coordinates, so the panel moving under the pointer does not
        /// shift the reference.
        /// </summary>
        private Point _dragStart;
        private Point _startPosition;
        private bool _moving;

        public LocalVehicleHudPanel() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; AutoScroll = false; BorderStyle = BorderStyle.None; Visible = false; Width = DesignWidth;
            Cursor = Cursors.SizeAll; AccessibleName = UiText.Get("vehicleHud");
        }
        /// <summary>
        /// Non-null data is buffered while dragging so the height cannot change under the pointer;
        /// null still hides the panel at once.
        /// </summary>
        public void UpdateData(LocalVehicleHudData data, string unit) {
            if (_moving && data != null) { _pending = data; _pendingUnit = unit; return; }
            if (data == null) { _data = null; Visible = false; RefreshMap(); return; }
            _data = data; _unit = unit; _fills = LocalVehicleHud.DisplayFills(data);
            // Each fill row is 24 high plus a 2 gap, and OnPaint stacks sections in this same
            // order. For example, 2 fills with speed and a schema give 2*26 + 232 + 32 = 336.
            _designHeight = _fills.Count * 26 + (data.values.ContainsKey("speed") ? 232 : 24) + (data.schema.Count > 0 ? 32 : 0);
            Visible = true; RefreshMap();
        }
        /// <summary>
        /// The factor is capped at 1, so the result never grows past design size. Available 200x400
        /// with height 336 gives min(0.615, 1.19), roughly 200x206.
        /// </summary>
        internal Size FitSize(int availableWidth, int availableHeight) {
            double factor = Math.Min(1, Math.Min(Math.Max(1, availableWidth) / (double)DesignWidth, Math.Max(1, availableHeight) / (double)_designHeight));
            return new Size((int)(DesignWidth * factor), (int)(_designHeight * factor));
        }
        /// <summary>
        /// Prefers the host canvas, then the parent, and otherwise falls back to 800x600.
        /// </summary>
        private Size Viewport { get { return CanvasOwner == null ? (Parent == null ? new Size(800, 600) : Parent.ClientSize) : CanvasOwner.ClientSize; } }
        /// <summary>
        /// When hosted, the canvas repaint is what reaches PaintInMap, so invalidating only this
        /// control would not be enough.
        /// </summary>
        private void RefreshMap() { if (CanvasOwner != null) CanvasOwner.Invalidate(); else Invalidate(); }
        /// <summary>
        /// The point must be in the parent's coordinates because Bounds is expressed in them.
        /// </summary>
        internal bool Hit(Point point) { return Visible && _data != null && Bounds.Contains(point); }
        internal void PaintInMap(Graphics graphics) {
            if (!Visible || _data == null) return;
            GraphicsState state = graphics.Save();
            // The translation places OnPaint's origin at the panel's location on the canvas
            // graphics, and the restore in finally leaves the canvas transform as it was.
            try { graphics.TranslateTransform(Left, Top); OnPaint(new PaintEventArgs(graphics, ClientRectangle)); }
            finally { graphics.Restore(state); }
        }
        internal bool Moving { get { return _moving; } }
        /// <summary>
        /// V and N both require _data to be non-null; N passes 0 as the fallback number.
        /// </summary>
        private string V(string key) { return LocalVehicleHud.Value(_data.values, key); }
        private double N(string key) { return LocalVehicleHud.Number(V(key), 0); }
        private static float Clamp(double value) { return (float)Math.Max(0, Math.Min(1, value)); }
        protected override void OnPaint(PaintEventArgs e) {
            if (_data == null) return;
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            GraphicsState restore = g.Save();
            try {
                g.ScaleTransform(Width / (float)DesignWidth, Height / (float)_designHeight);
                // Alpha is 255 times the clamped opacity; the default 0.65 gives 165.
                Color bg = Color.FromArgb((int)(255 * (_config == null ? 0.65 : Math.Max(0, Math.Min(1, _config.VehicleHudOpacity)))), Color.Black);
                int y = 0;
                // A capacity of 0 draws an empty bar instead of dividing. For example, level 1500
                // of 3000 fills half of the 309-wide bar.
                foreach (LocalFill f in _fills) { using (SolidBrush bgBrush = new SolidBrush(bg)) FillRounded(g, bgBrush, new RectangleF(0, y, DesignWidth, 24), 8); DrawText(g, LocalVehicleHud.FillName(f), 8, y + 1, 112, 18, 11, Color.White, true); DrawText(g, LocalVehicleHud.FillAmount(f, _unit), 123, y + 1, 194, 18, 11, Color.White, false); Bar(g, 8, y + 20, 309, 3, f.capacity > 0 ? Clamp(f.level / f.capacity) : 0, AppTheme.Accent); y += 26; }
                // The instrument section exists only when a speed value is present, matching the
                // height formula.
                if (_data.values.ContainsKey("speed")) { DrawInstrument(g, y, bg); y += 232; }
                if (_data.schema.Count > 0) { using (SolidBrush schemaBrush = new SolidBrush(bg)) FillRounded(g, schemaBrush, new RectangleF(0, y, DesignWidth, 32), 10); VehicleSchemaIcons.Draw(g, _data.schema, y); }
            } finally { g.Restore(restore); }
        }
        private void DrawInstrument(Graphics g, int y, Color bg) {
            // A 232-wide dial on the left, plus a rounded side panel from x 228 that holds the
            // vertical bars.
            using (SolidBrush panel = new SolidBrush(bg)) { g.FillEllipse(panel, 0, y, 232, 232); FillRounded(g, panel, new RectangleF(228, y + 12, 97, 220), 14); }
            float cx = 117, cy = y + 116;
            // GDI+ measures angles clockwise from the x-axis, so the ring starts at 155° and
            // sweeps 230°.
            using (Pen ring = new Pen(AppTheme.Accent, 1.5f)) g.DrawArc(ring, cx - 96, cy - 96, 192, 192, 155, 230);
            double minimum = N("gaugeMinimum"), maximum = N("gaugeMaximum"), value = N("gaugeValue");
            // There are 24 segments, one every 10° from 155°, each ±4° wide between radii 68 and
            // 91. Segment i lights when value > 0.5 and its threshold min + (max-min)*i/24 is
            // below value. With range 0..2400 and value 1000, segments 0 to 9 light up, and
            // segment 10 does not, because 1000 is not below 1000.
            for (int i=0;i<24;i++) { double angle = (155 + i * 10) * Math.PI / 180, sweep = 4 * Math.PI / 180; PointF[] points = { Radial(cx, cy, 68, angle - sweep), Radial(cx, cy, 91, angle - sweep), Radial(cx, cy, 91, angle + sweep), Radial(cx, cy, 68, angle + sweep) }; Color color = value > .5 && minimum + (maximum - minimum) * i / 24 < value ? AppTheme.Accent : Color.FromArgb(180, 183, 181); using (SolidBrush seg = new SolidBrush(color)) g.FillPolygon(seg, points); }
            // Ten labels split the range in ninths; RPM mode shows hundreds, so a maximum of 2400
            // is labelled 24.
            double[] angles = { 150, 175, 200, 225, 250, 290, 315, 340, 365, 390 }; for (int i=0;i<10;i++) { PointF p = Radial(cx, cy, 58, angles[i] * Math.PI / 180); double scaled = minimum + (maximum-minimum) * i / 9.0, shown = V("gaugeMode") == "RPM" ? scaled / 100 : scaled; DrawText(g, shown.ToString("0"), p.X - 13, p.Y - 6, 26, 12, 9, Color.White, true, true); }
            DrawText(g, Math.Max(0, N("speed")).ToString("0"), 67, y + 82, 100, 58, 52, Color.White, true, true);
            DrawText(g, V("speedUnit").ToUpperInvariant(), 74, y + 137, 86, 19, 15, AppTheme.Accent, true, true); DrawText(g, V("gaugeMode"), 31, y + 170, 50, 12, 9, AppTheme.Accent, true); if (V("gaugeMode") == "RPM") DrawText(g, "×100", 158, y + 170, 40, 12, 9, Color.White, true, true);
            using (Pen line = new Pen(AppTheme.Accent, 1)) { g.DrawLine(line, 79, y + 175, 157, y + 175); g.DrawLine(line, 79, y + 204, 157, y + 204); }
            // The value is floored to one decimal place. For example, 7,200,000 gives floor(20)/10
            // and is shown as "002.0h".
            Icon(g, "clock", 79, y + 188, AppTheme.Accent); DrawText(g, (Math.Floor(N("operatingTime") / 360000.0) / 10).ToString("000.0") + "h", 91, y + 179, 94, 21, 17, Color.White, true);
            Icon(g, "cruise", 87, y + 218, AppTheme.Accent); DrawText(g, N("cruise").ToString("0"), 103, y + 206, 75, 21, 17, V("cruiseActive") == "true" ? AppTheme.Accent : Color.White, true);
            // The extra blue bar appears only when its key exists, its capacity is positive and
            // its level is non-negative; it pushes the gear and repair columns left.
            bool adBlue = _data.values.ContainsKey("adBlue") && N("adBlueCapacity") > 0 && N("adBlue") >= 0;
            int repairX = adBlue ? 266 : 281;
            Icon(g, "gear", adBlue ? 243 : 250, y + 28, Color.White); Icon(g, "repair", repairX, y + 28, Color.White); Icon(g, "fuel", 311, y + 28, Color.White);
            // The save and restore limit the 7-unit shift to the gear column.
            GraphicsState shift = g.Save(); if (adBlue) g.TranslateTransform(-7, 0); DrawGears(g, y); g.Restore(shift);
            // The bar switches to the warning colour at 10% or less of capacity.
            if (adBlue) { Icon(g, "fuel", 289, y + 28, Color.FromArgb(73,77,255)); DrawVertical(g, 289, y + 55, Clamp(N("adBlue") / N("adBlueCapacity")), Color.FromArgb(73,77,255), N("adBlue") / N("adBlueCapacity") <= .1); }
            // The repair value is used directly as a ratio, clamped to 0..1.
            if (_data.values.ContainsKey("repair")) DrawVertical(g, repairX, y + 55, Clamp(N("repair")), Color.FromArgb(42,174,191), V("repairLow") == "true");
            // Skipping a non-positive capacity avoids dividing by zero.
            if (N("fuelCapacity") > 0) DrawVertical(g, 311, y + 55, Clamp(N("fuel") / N("fuelCapacity")), Color.FromArgb(255,177,0), V("fuelLow") == "true");
            using (Pen line = new Pen(AppTheme.Accent, 1)) g.DrawLine(line, 230, y + 203, 321, y + 203); Icon(g, "steering", 245, y + 219, Color.White); DrawText(g, LocalVehicleHud.AiStatus(_data), 257, y + 207, 66, 22, 14, Color.White, true);
        }
        private void DrawGears(Graphics g, int y) {
            // Draws nothing without a current gear; the group label appears only when not
            // automatic.
            string current = V("gear"); if (current == "") return; string[] rows = LocalVehicleHud.GearRows(_data); if (V("automatic") != "true") DrawText(g, V("gearGroup"), 235, y + 56, 30, 18, 11, Color.White, true, true);
            // Reads three entries from GearRows. The row equal to the current gear gets a filled
            // circle (orange-red on a neutral warning) with black text.
            for (int i=0;i<3;i++) { int yy = y + 91 + i * 28; bool active = rows[i] == current; if (active) using (SolidBrush circle = new SolidBrush(V("neutralWarning") == "true" ? Color.OrangeRed : AppTheme.Accent)) g.FillEllipse(circle, 237, yy - 13, 26, 26); DrawText(g, rows[i], 233, yy - 10, 34, 20, 12, active ? Color.Black : Color.White, true, true); }
        }
        /// <summary>
        /// The box is rounded to whole pixels before the path is built.
        /// </summary>
        private static void FillRounded(Graphics g, Brush brush, RectangleF box, int radius) { using (GraphicsPath path = RoundedGeometry.Path(Rectangle.Round(box), radius)) g.FillPath(brush, path); }
        /// <summary>
        /// The angle is in radians; because screen y grows downward, larger angles turn clockwise.
        /// </summary>
        private static PointF Radial(float x, float y, float radius, double angle) { return new PointF(x + (float)Math.Cos(angle) * radius, y + (float)Math.Sin(angle) * radius); }
        /// <summary>
        /// The 130-high track is centred on x and fills from the bottom. For example, a ratio of
        /// 0.25 starts at y+97.5 with height 32.5. A warning replaces the colour.
        /// </summary>
        private static void DrawVertical(Graphics g, int x, int y, float ratio, Color color, bool warning) { using (SolidBrush track = new SolidBrush(Color.FromArgb(24,26,25))) g.FillRectangle(track, x-3, y, 6, 130); using (SolidBrush fill = new SolidBrush(warning ? Color.OrangeRed : color)) g.FillRectangle(fill, x-3, y + 130 * (1 - ratio), 6, 130 * ratio); }
        /// <summary>
        /// Icons are centred on x,y; any unlisted kind, such as "cruise", gets the circle with a
        /// needle and base line.
        /// </summary>
        private static void Icon(Graphics g, string kind, float x, float y, Color color) {
            using (Pen pen = new Pen(color, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                if (kind == "repair") { g.DrawLine(pen,x-5,y+7,x+5,y-6); g.DrawArc(pen,x+1,y-10,9,9,15,270); g.DrawEllipse(pen,x-7,y+4,4,4); }
                else if (kind == "fuel") { g.DrawRectangle(pen,x-5,y-7,8,14); g.DrawRectangle(pen,x-3,y-5,4,4); g.DrawLines(pen,new PointF[]{new PointF(x+4,y-6),new PointF(x+8,y-2),new PointF(x+8,y+5),new PointF(x+4,y+5)}); }
                else { g.DrawEllipse(pen,x-7,y-7,14,14); if(kind=="gear"){g.DrawLine(pen,x-3,y-4,x-3,y+4);g.DrawLine(pen,x+3,y-4,x+3,y+4);g.DrawLine(pen,x-3,y,x+3,y);} else if(kind=="clock"){g.DrawLine(pen,x,y,x,y-4);g.DrawLine(pen,x,y,x+3,y+2);} else if(kind=="steering"){g.DrawLine(pen,x,y,x,y+6);g.DrawLine(pen,x,y,x-6,y-3);g.DrawLine(pen,x,y,x+6,y-3);} else {g.DrawLine(pen,x,y,x+3,y-4);g.DrawLine(pen,x-7,y+4,x+7,y+4);} }
            }
        }
        /// <summary>
        /// With a ratio of 0 or less, only the background is drawn.
        /// </summary>
        private static void Bar(Graphics g, float x, float y, float width, float height, float ratio, Color color) { using (Brush back=new SolidBrush(AppTheme.Input)) g.FillRectangle(back,x,y,width,height); if(ratio>0) using(Brush fill=new SolidBrush(color)) g.FillRectangle(fill,x,y,width*ratio,height); }
        private static void Card(Graphics g, Rectangle box, Color fill, Color border, int radius) { using (GraphicsPath path = RoundedGeometry.Path(box, radius)) { using (Brush brush = new SolidBrush(fill)) using (Pen pen = new Pen(border, 1)) { g.FillPath(brush, path); g.DrawPath(pen, path); } } }
        private static void DrawText(Graphics g, string text, float x, float y, float width, float height, float size, Color color, bool bold, bool center=false) {
            // The size is in pixels, so text scales with the transform. Text stays on one line, is
            // trimmed with an ellipsis and is vertically centred; null is drawn as empty.
            using (Font font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel)) using (Brush brush = new SolidBrush(color)) using (StringFormat format = new StringFormat { Alignment = center ? StringAlignment.Center : StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap }) g.DrawString(text ?? "", font, brush, new RectangleF(x, y, width, height), format);
        }
        /// <summary>
        /// Rebuilds the menu on each call and disposes the old one; Reset calls this again so the
        /// sliders show the reset values.
        /// </summary>
        internal void Configure(AppConfig config) {
            _config = config;
            if (ContextMenuStrip != null) ContextMenuStrip.Dispose();
            ContextMenuStrip menu = new ContextMenuStrip();
            AddSetting(menu, UiText.Language == "en" ? "Size" : "Größe", 40, 150, (int)(config.VehicleHudScale * 100), delegate(int v) { config.VehicleHudScale = v / 100.0; });
            AddSetting(menu, UiText.Language == "en" ? "Background" : "Hintergrund", 0, 100, (int)(config.VehicleHudOpacity * 100), delegate(int v) { config.VehicleHudOpacity = v / 100.0; });
            menu.Items.Add(UiText.Language == "en" ? "Reset" : "Standardwerte", null, delegate { ResetLayout(); Configure(config); });
            AppTheme.Apply(menu);
            ContextMenuStrip = menu;
        }
        /// <summary>
        /// The initial value is clamped to the slider range. Each change writes config through the
        /// delegate, relabels, saves, and re-lays out at once; it relies on Configure having set
        /// _config.
        /// </summary>
        private void AddSetting(ContextMenuStrip menu, string title, int min, int max, int value, Action<int> change) {
            ToolStripLabel label = new ToolStripLabel(title + "  " + value + " %"); menu.Items.Add(label);
            WfTrackBar slider = new WfTrackBar { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), Width = 180, BackColor = AppTheme.Panel };
            slider.ValueChanged += delegate { change(slider.Value); label.Text = title + "  " + slider.Value + " %"; _config.Save(); LayoutInViewport(Viewport); RefreshMap(); };
            menu.Items.Add(new ToolStripControlHost(slider));
        }
        /// <summary>
        /// Repaints through the canvas, because the panel is drawn there.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); RefreshMap(); }
        /// <summary>
        /// A position of -1 means the default corner; _config must be set before calling this.
        /// </summary>
        internal void ResetLayout() { _config.VehicleHudScale = 1; _config.VehicleHudOpacity = .65; _config.VehicleHudX = _config.VehicleHudY = -1; _config.Save(); LayoutInViewport(Viewport); RefreshMap(); }
        internal void LayoutInViewport(Size viewport) {
            // Layout is skipped while dragging so the drag keeps control of position and size.
            if (_moving) return;
            double factor = _config == null ? 1 : Math.Max(.4, Math.Min(1.5, _config.VehicleHudScale));
            // Scale is clamped to 0.4..1.5, then shrunk to fit the viewport minus a 16 margin. A
            // 400x300 viewport with height 336 gives min(1, 1.18, 0.845), about 274x284.
            factor = Math.Min(factor, Math.Min(Math.Max(1, viewport.Width - 16) / (double)DesignWidth, Math.Max(1, viewport.Height - 16) / (double)_designHeight));
            Size = new Size(Math.Max(1, (int)(DesignWidth * factor)), Math.Max(1, (int)(_designHeight * factor)));
            int maxX = Math.Max(0, viewport.Width - Width), maxY = Math.Max(0, viewport.Height - Height);
            // A negative stored position puts the panel 12 from the right or bottom edge;
            // otherwise it is a fraction of the free room.
            Location = new Point(_config == null || _config.VehicleHudX < 0 ? Math.Max(0, maxX - 12) : (int)(maxX * Math.Max(0, Math.Min(1, _config.VehicleHudX))),
                _config == null || _config.VehicleHudY < 0 ? Math.Max(0, maxY - 12) : (int)(maxY * Math.Max(0, Math.Min(1, _config.VehicleHudY))));
        }
        internal void BeginDrag(Point point) { _moving = true; _dragStart = point; _startPosition = Location; }
        /// <summary>
        /// Does nothing unless a drag is active and config exists. The position is clamped to the
        /// viewport and stored as a fraction of the free room so it survives resizing; maxX 300
        /// with x 150 stores 0.5.
        /// </summary>
        internal void DragTo(Point point) {
            if (!_moving || _config == null) return;
            int maxX = Math.Max(0, Viewport.Width - Width), maxY = Math.Max(0, Viewport.Height - Height);
            int x = Math.Max(0, Math.Min(maxX, _startPosition.X + point.X - _dragStart.X)), y = Math.Max(0, Math.Min(maxY, _startPosition.Y + point.Y - _dragStart.Y));
            // A free room of 0 stores 0 to avoid dividing by zero; saving is left to EndDrag.
            _config.VehicleHudX = maxX == 0 ? 0 : (double)x / maxX; _config.VehicleHudY = maxY == 0 ? 0 : (double)y / maxY;
            Location = new Point(x, y); RefreshMap();
        }
        internal void EndDrag() {
            // _moving is cleared first so UpdateData and LayoutInViewport no longer return early.
            if (!_moving) return; _moving = false;
            if (_pending != null) { LocalVehicleHudData data = _pending; _pending = null; UpdateData(data, _pendingUnit); }
            if (_config != null) _config.Save(); LayoutInViewport(Viewport); RefreshMap();
        }
        /// <summary>
        /// Local mouse coordinates are converted to parent coordinates by adding the panel's
        /// offset.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) BeginDrag(new Point(Left + e.X, Top + e.Y)); }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); DragTo(new Point(Left + e.X, Top + e.Y)); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (e.Button == MouseButtons.Left) EndDrag(); }
    }

    internal static class LocalVehicleHudSelfTests {
        /// <summary>
        /// Throws on the first failing check, carrying its message.
        /// </summary>
        private static void Assert(bool value, string message) { if (!value) throw new InvalidOperationException(message); }

        public static void Run() {
            // The sample has one fill with a density, one selected fill without one, one schema
            // entry, one text entry and one GPS line with two points.
            XElement local = XElement.Parse("<telemetry><localVehicleHud vehicleId='v1' name='Fendt' selectedName='Sämaschine'><fills><fill name='Weizen' level='1500' capacity='3000' tonnesPerLiter='0.0008'/></fills><selectedFills><fill name='Saatgut' level='100' capacity='500'/></selectedFills><schema kind='TRACTOR' x='0.125' y='-0.025' width='0.08' height='0.05' rotation='0.4' selected='true'/><vanillaText group='information' text='Arbeitsbreite 6 m'/></localVehicleHud><localGps><line role='selected' c1='0' c2='1' c3='0'><point u='0.1' v='0.2'/><point u='0.3' v='0.4'/></line></localGps></telemetry>");
            TelemetrySnapshot snapshot = new TelemetrySnapshot { SourceMode="desktop", SessionId="test", Map=new MapData { Id="test", Name="Test" }, LocalPlayer=new MarkerData { Id="p1", SourceType="localPlayerVehicle", CurrentVehicleId="v1" } };
            LocalVehicleHud.Parse(snapshot, local);
            Assert(snapshot.LocalVehicleHud != null && snapshot.LocalGps.Count == 1, "Local HUD/GPS missing");
            // Schema attributes must stay as the given strings, not be recomputed.
            Assert(snapshot.LocalVehicleHud.schema.Count == 1 && snapshot.LocalVehicleHud.schema[0]["x"] == "0.125", "Native schema lost or layout recomputed");
            using (LocalVehicleSchema schema = new LocalVehicleSchema { Size = new Size(320, 80) })
            using (Bitmap bitmap = new Bitmap(320, 80)) {
                schema.SetData(snapshot.LocalVehicleHud.schema);
                schema.DrawToBitmap(bitmap, new Rectangle(0, 0, 320, 80));
                bool foundBorder = false;
                // Any pure white pixel counts as the border; the scan stops at the first one.
                for (int yy = 0; yy < bitmap.Height && !foundBorder; yy++) for (int xx = 0; xx < bitmap.Width; xx++) if (bitmap.GetPixel(xx, yy).ToArgb() == Color.White.ToArgb()) { foundBorder = true; break; }
                Assert(foundBorder, "Selected native schema has no visible border");
                // The path is relative to the current working directory.
                bitmap.Save(Path.Combine("work", "tests", "local-schema-preview.png"));
            }
            LocalFill fill = snapshot.LocalVehicleHud.fills[0];
            // 1500 × 0.0008 × 1000 = 1200 kg, and 1.2 t as N2, both formatted in the current
            // culture.
            Assert(LocalVehicleHud.FillText(fill, "kg").Contains((1500*0.0008*1000).ToString("N0")), "Runtime kg conversion wrong");
            Assert(LocalVehicleHud.FillText(fill, "t").Contains((1500*0.0008).ToString("N2")), "Runtime t conversion wrong");
            // 1500 litres is 1.5 m³.
            Assert(LocalVehicleHud.FillText(fill, "m³").Contains(1.5.ToString("N2")), "m³ conversion wrong");
            // A fill without a density must show the missing-mass text rather than a guessed
            // weight.
            Assert(LocalVehicleHud.FillText(snapshot.LocalVehicleHud.selectedFills[0], "kg").Contains("Massedaten fehlen"), "Invented density fallback");
            // The last flag selects complete output; external output must exclude every local
            // field.
            string external = BrowserProtocol.Serialize(snapshot, 1, 1, null, false), complete = BrowserProtocol.Serialize(snapshot, 1, 1, null, true);
            Assert(!external.Contains("localVehicleHud") && !external.Contains("localGps") && !external.Contains("Sämaschine") && !external.Contains("TRACTOR"), "Local data in external protocol");
            Assert(complete.Contains("localVehicleHud") && complete.Contains("localGps") && complete.Contains("Arbeitsbreite 6 m") && complete.Contains("TRACTOR"), "Local protocol loses actual HUD information");
            using (HubSourceClient hub = new HubSourceClient(new AppConfig())) {
                hub.Publish(snapshot, null, null, null);
                // After Publish, reads the private _stateJson field by reflection to see what
                // would be uploaded.
                string upload = (string)typeof(HubSourceClient).GetField("_stateJson", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hub);
                Assert(!upload.Contains("localVehicleHud") && !upload.Contains("localGps"), "Hub upload contains local data");
            }
            // On foot, the HUD must be left out even from complete output.
            snapshot.LocalPlayer.SourceType = "localPlayer";
            Assert(!BrowserProtocol.Serialize(snapshot, 1, 1, null, true).Contains("localVehicleHud"), "HUD visible on foot");
            // Dedicated mode with a vehicle must still produce no local GPS.
            snapshot.SourceMode = "dedicated"; snapshot.LocalPlayer.SourceType = "localPlayerVehicle";
            Assert(!BrowserProtocol.Serialize(snapshot, 1, 1, null, true).Contains("localGps"), "Dedicated local GPS invented");
        }
    }
}
