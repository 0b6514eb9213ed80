/*
 * Shows a map bitmap that can be zoomed and panned, with game data drawn over it, and hosts three
 * movable HUD panels that get mouse input before the map does. Map positions are normalized u,v
 * values in 0..1, mapped to pixels through GetImageRectangle: a rectangle that fits the image to
 * the client area, is scaled by the zoom and is then shifted by the pan. Painting uses two cached
 * client-sized bitmaps. The base frame holds only the scaled map and is rebuilt when the view
 * changes. The static frame is the base frame plus field fills, the raster layer, POIs and bales,
 * and is rebuilt when those inputs or the farm identity change. GPS lines, markers, HUD panels and
 * the stale banner are drawn fresh on every paint. Each setter or input handler sets
 * _baseFrameDirty and/or _staticFrameDirty and then invalidates, and OnPaint rebuilds only what is
 * marked dirty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelreTo
{
    internal sealed class MapCanvas : Control
    {
        /// <summary>
        /// Owned by this control: SetMapImage disposes the previous bitmap when it is replaced, and
        /// Dispose releases the current one.
        /// </summary>
        private Bitmap _mapImage;
        /// <summary>
        /// Client-sized bitmap holding just the background colour and the scaled map image;
        /// EnsureBaseFrame rebuilds it only when it is dirty or its size no longer matches the
        /// client.
        /// </summary>
        private Bitmap _baseFrame;
        // Geländeanalysen seltener neu aufbauen als den laufenden Kartenblick.
        private Bitmap _staticFrame;
        /// <summary>
        /// Incremented once per rebuild; nothing in this class reads them, so they only count how
        /// often each cache was rebuilt.
        /// </summary>
        internal int BaseFrameBuildCount;
        internal int StaticFrameBuildCount;
        /// <summary>
        /// Both flags start true so that the first paint with an image builds both caches.
        /// </summary>
        private bool _baseFrameDirty = true;
        private bool _staticFrameDirty = true;
        private RenderState _state;
        /// <summary>
        /// The snapshot object whose farm appearance signature was last computed; SetRenderState
        /// compares references so the signature is recomputed only when a new snapshot object
        /// arrives.
        /// </summary>
        private TelemetrySnapshot _farmAppearanceSnapshot;
        private string _farmAppearanceSignature = "";
        /// <summary>
        /// Kept between 1 and 16 by SetView and ChangeZoom; at 1 the whole map fits the client
        /// area.
        /// </summary>
        private double _zoom = 1.0;
        /// <summary>
        /// Offset in client pixels added to the centered image rectangle; ClampPan bounds it and
        /// resets it to zero at zoom 1.
        /// </summary>
        private double _panX;
        private double _panY;
        /// <summary>
        /// True while a left-button map drag is in progress; it also suppresses hover cards and
        /// sets the hand cursor.
        /// </summary>
        private bool _dragging;
        private Point _lastMouse;
        public bool ShowLocalPlayer = true;
        public bool ShowOtherPlayers = true;
        public bool ShowVehicles = true;
        public bool ShowEnterableVehicles = true;
        public bool ShowNonEnterableVehicles;
        public bool ShowFieldBorders;
        public bool ShowFieldNumbers;
        public bool ShowFieldColors;
        public bool ShowGpsLines;
        private bool _showVehicleHud;
        // Abweichendes Anzeigesystem nur für den lokal eigenen Fahrzeug-HUD.
        private string _vehicleHudUnit = "L";
        /// <summary>
        /// Both monitor panels are painted over the map and take mouse input before it; hit tests
        /// check _contracts before _helpers.
        /// </summary>
        private readonly HelperMonitorPanel _helpers = new HelperMonitorPanel(false);
        private readonly HelperMonitorPanel _contracts = new HelperMonitorPanel(true);
        private readonly LocalVehicleHudPanel _localHud = new LocalVehicleHudPanel();
        /// <summary>
        /// Used as the alpha factor (Matrix33) of the colour matrix for the raster layer, so 0.6
        /// draws it at 60 % of its own alpha.
        /// </summary>
        public float LayerOpacity = 0.6f;
        private RasterLayer _activeLayer;
        private FieldSnapshot _fields;
        public bool ShowPois = true;
        /// <summary>
        /// "ALL" shows POIs of every farm; "OWN_RELEVANT" also admits unowned selling, production
        /// and purchase points; any other value admits only the local farm's POIs in multiplayer.
        /// </summary>
        public string PoiOwnershipMode = "OWN_RELEVANT";
        public bool ShowFarmlandNumbers;
        public bool OnlyOwnNumbers;
        /// <summary>
        /// A POI whose category is not FARMLAND is drawn only if its category is in this set, so an
        /// empty set hides all of them.
        /// </summary>
        public readonly HashSet<string> PoiCategories = new HashSet<string>();
        /// <summary>
        /// Each of these farm id sets hides one kind of item per owner farm: vehicles, bales,
        /// field/farmland numbers, POIs and other players.
        /// </summary>
        public readonly HashSet<int> HiddenVehicleFarmIds = new HashSet<int>();
        public readonly HashSet<int> HiddenBaleFarmIds = new HashSet<int>();
        public readonly HashSet<int> HiddenPropertyFarmIds = new HashSet<int>();
        public readonly HashSet<int> HiddenPoiFarmIds = new HashSet<int>();
        public readonly HashSet<int> HiddenPlayerFarmIds = new HashSet<int>();
        private PoiSnapshot _pois;
        private BaleSnapshot _bales;
        public bool ShowBales;
        public bool BalesOwnFarmOnly;
        /// <summary>
        /// Given normalized u,v, returns a growth-state text for the field hover; when set it takes
        /// precedence over reading the VANILLA_GROWTH raster layer.
        /// </summary>
        public Func<double, double, string> LocalGrowthState;
        private readonly WfHoverCard _hoverTip = new WfHoverCard();

        /// <summary>
        /// Raised by ResetView, CenterOn, ChangeZoom and map dragging; SetView and
        /// SetPresentationView change the view without raising it.
        /// </summary>
        public event EventHandler ViewChanged;

        public MapCanvas()
        {
            // Double-buffered custom painting, with a full repaint after each resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(18, 22, 25);
            // Allows the control to take focus, which OnMouseDown requests so that mouse wheel
            // messages reach it.
            TabStop = true;
            _localHud.CanvasOwner = this;
            _helpers.CanvasOwner = this;
            _contracts.CanvasOwner = this;
            Controls.Add(_hoverTip);
            // If the icon atlas fails to load, the error is logged and _atlas stays null; every
            // icon drawing path checks for null and skips icons, while labels and lines are still
            // drawn.
            try { _atlas = HotspotAtlas.Load(AppDomain.CurrentDomain.BaseDirectory); }
            catch (Exception exc) { AppLog.Write("mapHotspots-Atlas konnte nicht geladen werden: " + exc.Message); }
        }

        /// <summary>
        /// A vehicle is hidden when vehicles are off or its farm is hidden; otherwise the enterable
        /// and non-enterable switches decide.
        /// </summary>
        internal bool VehicleVisible(MarkerData marker)
        {
            if (!ShowVehicles || HiddenVehicleFarmIds.Contains(marker.FarmId)) return false;
            return marker.IsEnterable ? ShowEnterableVehicles : ShowNonEnterableVehicles;
        }

        /// <summary>
        /// Returns the normalized map point under the client center, clamped to 0..1. Example:
        /// client width 800 and image rect X = -400, width 1600 give (400 + 400) / 1600 = 0.5.
        /// Without an image, or with a zero-size rectangle, it returns the map middle.
        /// </summary>
        internal PointF PresentationCenter()
        {
            RectangleF imageRect = GetImageRectangle();
            if (imageRect.Width <= 0f || imageRect.Height <= 0f) return new PointF(0.5f, 0.5f);
            return new PointF(
                (float)Math.Max(0.0, Math.Min(1.0, (ClientSize.Width / 2.0 - imageRect.X) / imageRect.Width)),
                (float)Math.Max(0.0, Math.Min(1.0, (ClientSize.Height / 2.0 - imageRect.Y) / imageRect.Height)));
        }

        /// <summary>
        /// The inverse of PresentationCenter. The first SetView stores the clamped zoom, which the
        /// centered rectangle depends on. The pan is then chosen so that u,v lands at the client
        /// center: u = 0.25 with a centered width of 1600 gives panX = 400, which moves the map
        /// right. ClampPan may limit this, and at zoom 1 it forces the pan back to zero.
        /// </summary>
        internal void SetPresentationView(double zoom, double u, double v)
        {
            SetView(zoom, 0.0, 0.0);
            RectangleF centered = GetCenteredImageRectangle();
            SetView(zoom, (0.5 - u) * centered.Width, (0.5 - v) * centered.Height);
        }

        public double Zoom { get { return _zoom; } }
        public bool ShowVehicleHud
        {
            get { return _showVehicleHud; }
            // Changing the switch re-evaluates at once whether the local HUD gets vehicle data.
            set { _showVehicleHud = value; RefreshLocalHud(); }
        }
        public string VehicleHudUnit
        {
            get { return _vehicleHudUnit; }
            set { _vehicleHudUnit = value; RefreshLocalHud(); }
        }
        public RasterLayer ActiveLayer
        {
            get { return _activeLayer; }
            // These data setters only mark the static frame dirty, because the base frame holds
            // nothing but the map image.
            set { _activeLayer = value; InvalidateStatic(); }
        }
        public FieldSnapshot Fields
        {
            get { return _fields; }
            set { _fields = value; InvalidateStatic(); }
        }
        public PoiSnapshot Pois
        {
            get { return _pois; }
            set { _pois = value; InvalidateStatic(); }
        }
        public BaleSnapshot Bales
        {
            get { return _bales; }
            set { _bales = value; InvalidateStatic(); }
        }
        /// <summary>
        /// Monitor data is forwarded straight to the panel; repainting is left to the panel or to
        /// the next paint of the canvas.
        /// </summary>
        internal void UpdateHelpers(TelemetrySnapshot s, bool enabled, bool stale)
        {
            _helpers.UpdateData(s, enabled, stale);
        }
        internal void UpdateContracts(TelemetrySnapshot s, bool enabled, bool stale)
        {
            _contracts.UpdateData(s, enabled, stale);
        }
        /// <summary>
        /// All three panels take their settings from the same config before the local HUD is
        /// refreshed with its current data.
        /// </summary>
        internal void ConfigureHud(AppConfig config)
        {
            _contracts.Configure(config);
            _helpers.Configure(config);
            _localHud.Configure(config);
            RefreshLocalHud();
        }
        private void RefreshLocalHud()
        {
            // Also called from property setters, so the null check guards against a call made
            // before the readonly panel field is assigned.
            if (_localHud == null) return;
            // The HUD gets vehicle data only when it is enabled, a map is loaded and a fresh
            // snapshot exists; otherwise null is passed, which clears it.
            bool eligible = ShowVehicleHud && _mapImage != null && _state != null &&
                !_state.IsStale && _state.Snapshot != null;
            _localHud.UpdateData(eligible ? _state.Snapshot.LocalVehicleHud : null, VehicleHudUnit);
            _localHud.LayoutInViewport(ClientSize);
            // The cursor can only be adjusted once a window handle exists; failures to reach the
            // user32 WindowFromPoint import are ignored, so the HUD update still takes place.
            if (IsHandleCreated)
                try { RefreshHudCursor(WindowFromPoint(Cursor.Position), PointToClient(Cursor.Position)); }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
        }
        /// <summary>
        /// Leaves the cursor alone while the HUD is being moved or while another window, such as
        /// the child hover card, is under the pointer. Otherwise it shows the hand cursor during a
        /// map drag, the move cursor over the HUD, and the default cursor elsewhere.
        /// </summary>
        internal void RefreshHudCursor(IntPtr windowUnderPointer, Point point)
        {
            if (_localHud.Moving || windowUnderPointer != Handle) return;
            Cursor = _dragging ? Cursors.Hand
                : _localHud.Hit(point) ? Cursors.SizeAll
                : Cursors.Default;
        }
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(Point point);

        public double PanX { get { return _panX; } }
        public double PanY { get { return _panY; } }

        /// <summary>
        /// Applies a view from outside: zoom is clamped to 1..16, the pan is clamped against the
        /// new zoom, and both caches are rebuilt on the next paint.
        /// </summary>
        public void SetView(double zoom, double panX, double panY)
        {
            _zoom = Math.Max(1.0, Math.Min(16.0, zoom));
            _panX = panX;
            _panY = panY;
            ClampPan();
            _baseFrameDirty = true;
            _staticFrameDirty = true;
            Invalidate();
        }

        /// <summary>
        /// Takes ownership of the bitmap. The new image is stored before RefreshLocalHud so the HUD
        /// eligibility check sees it. The old bitmap is disposed only after the swap, and not if
        /// the same instance is passed again. The pan is re-clamped because the fitted rectangle
        /// depends on the image size.
        /// </summary>
        public void SetMapImage(Bitmap bitmap)
        {
            Bitmap oldBitmap = _mapImage;
            _mapImage = bitmap;
            RefreshLocalHud();
            if (oldBitmap != null && !object.ReferenceEquals(oldBitmap, bitmap))
            {
                oldBitmap.Dispose();
            }
            ClampPan();
            _baseFrameDirty = true;
            _staticFrameDirty = true;
            Invalidate();
        }

        /// <summary>
        /// Returns an independent copy that the caller must dispose, or null when no map is loaded.
        /// </summary>
        internal Bitmap CloneMapImage() { return _mapImage == null ? null : (Bitmap)_mapImage.Clone(); }

        /// <summary>
        /// Any null on either side, a different session, a change of multiplayer mode or a
        /// different local farm id counts as an identity change. These inputs affect what the
        /// static overlays filter and how they are coloured. Markers are redrawn on every paint
        /// anyway, so a plain data update only invalidates.
        /// </summary>
        public void SetRenderState(RenderState state)
        {
            bool identityChanged = _state == null || _state.Snapshot == null || state == null ||
                state.Snapshot == null ||
                _state.Snapshot.SessionId != state.Snapshot.SessionId ||
                _state.Snapshot.IsMultiplayer != state.Snapshot.IsMultiplayer ||
                ((_state.LocalPlayer == null ? 0 : _state.LocalPlayer.FarmId) !=
                 (state.LocalPlayer == null ? 0 : state.LocalPlayer.FarmId));
            var snapshot = state == null ? null : state.Snapshot;
            // The signature is computed once per snapshot object; a changed signature, for example
            // new farm colours, also forces a static rebuild.
            if (!ReferenceEquals(snapshot, _farmAppearanceSnapshot))
            {
                var signature = BrowserProtocol.FarmAppearanceSignature(snapshot);
                identityChanged |= signature != _farmAppearanceSignature;
                _farmAppearanceSignature = signature;
                _farmAppearanceSnapshot = snapshot;
            }
            _state = state;
            RefreshLocalHud();
            if (identityChanged) _staticFrameDirty = true;
            Invalidate();
        }

        /// <summary>
        /// For callers that changed overlay switches or sets directly; the cached map image stays
        /// valid.
        /// </summary>
        public void InvalidateStatic()
        {
            _staticFrameDirty = true;
            Invalidate();
        }

        /// <summary>
        /// Zero pan at zoom 1 is already the state ClampPan would produce, so no clamping is needed
        /// here.
        /// </summary>
        public void ResetView()
        {
            _zoom = 1.0;
            _panX = 0.0;
            _panY = 0.0;
            _baseFrameDirty = true;
            _staticFrameDirty = true;
            OnViewChanged();
            Invalidate();
        }

        /// <summary>
        /// Eine bereits gerenderte Zielposition wird gezoomt und an die Kartenmitte gerückt,
        /// ohne dafür einen weiteren Snapshot abzuwarten.
        /// </summary>
        public void CenterOn(double mapU, double mapV)
        {
            // Without a map there is nothing to center on.
            if (_mapImage == null) return;
            // At zoom 1 ClampPan would reset any pan to zero, so the view first zooms to 2 to make
            // centering possible.
            bool zoomed = _zoom <= 1.0001;
            if (zoomed) _zoom = 2.0;
            RectangleF imageRect = GetCenteredImageRectangle();
            // Example: client 800 wide, centered rect left -400 and width 1600, u = 0.75 puts the
            // point at x = 800, so the pan becomes 400 - 800 = -400.
            double nextX = ClientSize.Width / 2.0 - (imageRect.Left + mapU * imageRect.Width);
            double nextY = ClientSize.Height / 2.0 - (imageRect.Top + mapV * imageRect.Height);
            // If the point is already centered within 0.05 px and no zoom change took place, the
            // caches are not rebuilt and no event is raised.
            if (!zoomed && Math.Abs(nextX - _panX) < 0.05 && Math.Abs(nextY - _panY) < 0.05) return;
            _panX = nextX;
            _panY = nextY;
            ClampPan();
            _baseFrameDirty = true;
            _staticFrameDirty = true;
            OnViewChanged();
            Invalidate();
        }

        public void ChangeZoom(double factor, Point? anchor = null)
        {
            if (_mapImage == null) return;

            // Without an anchor, the zoom keeps the client center fixed.
            Point anchorPoint = anchor ?? new Point(ClientSize.Width / 2, ClientSize.Height / 2);
            RectangleF imageRect = GetImageRectangle();
            // Relative position of the anchor within the currently displayed, panned map; it can
            // lie outside 0..1 when the anchor is off the map.
            double relativeX = imageRect.Width <= 0f
                ? 0.5
                : (anchorPoint.X - imageRect.Left) / imageRect.Width;
            double relativeY = imageRect.Height <= 0f
                ? 0.5
                : (anchorPoint.Y - imageRect.Top) / imageRect.Height;

            double oldZoom = _zoom;
            double newZoom = Math.Max(1.0, Math.Min(16.0, _zoom * factor));
            // At a limit, for example zooming in at 16, the clamped zoom does not change and the
            // call ends without an event.
            if (Math.Abs(newZoom - oldZoom) < 0.0001) return;

            _zoom = newZoom;
            RectangleF centered = GetCenteredImageRectangle();
            // Chooses the pan so that the same relative map point stays under the anchor. Example:
            // rel 0.5, new centered rect left -200 and width 1200, anchor 300 gives pan = 300 -
            // 600 + 200 = -100.
            _panX = anchorPoint.X - (relativeX * centered.Width) - centered.Left;
            _panY = anchorPoint.Y - (relativeY * centered.Height) - centered.Top;
            ClampPan();
            _baseFrameDirty = true;
            _staticFrameDirty = true;
            OnViewChanged();
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // The monitor panels scroll their content and the local HUD swallows the wheel; only
            // outside all of them does the wheel zoom the map.
            if (_contracts.Hit(e.Location)) { _contracts.ScrollContent(e.Delta); return; }
            if (_helpers.Hit(e.Location)) { _helpers.ScrollContent(e.Delta); return; }
            if (_localHud.Hit(e.Location)) return;
            // Each wheel message changes zoom by a fixed 1.18 whatever its delta, so three steps
            // up from 1 give about 1.643.
            double factor = e.Delta > 0 ? 1.18 : 1.0 / 1.18;
            ChangeZoom(factor, e.Location);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is taken so that later wheel messages arrive at this control.
            Focus();
            // Hit tests run in the reverse of paint order (contracts painted last, so tested
            // first), so the topmost panel gets the click. Capturing the mouse keeps the drag
            // going when the pointer leaves the control.
            if (_contracts.Hit(e.Location))
            {
                _hoverTip.Visible = false;
                if (e.Button == MouseButtons.Left) { _contracts.BeginDrag(e.Location); Capture = true; }
                return;
            }
            if (_helpers.Hit(e.Location))
            {
                _hoverTip.Visible = false;
                if (e.Button == MouseButtons.Left) { _helpers.BeginDrag(e.Location); Capture = true; }
                return;
            }
            if (_localHud.Hit(e.Location))
            {
                _hoverTip.Visible = false;
                Cursor = Cursors.SizeAll;
                if (e.Button == MouseButtons.Left) { _localHud.BeginDrag(e.Location); Capture = true; }
                return;
            }
            // Only a left press on bare map starts panning; other buttons there do nothing.
            if (e.Button == MouseButtons.Left)
            {
                _dragging = true;
                _lastMouse = e.Location;
                Cursor = Cursors.Hand;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // A panel being moved takes all moves, even when the pointer is outside it.
            if (_contracts.Moving)
            {
                _contracts.DragTo(e.Location);
                Cursor = Cursors.SizeAll;
                return;
            }
            if (_helpers.Moving)
            {
                _helpers.DragTo(e.Location);
                Cursor = Cursors.SizeAll;
                return;
            }
            if (_contracts.Hit(e.Location))
            {
                Cursor = Cursors.SizeAll;
                _hoverTip.Visible = false;
                return;
            }
            if (_helpers.Hit(e.Location))
            {
                Cursor = Cursors.SizeAll;
                _hoverTip.Visible = false;
                return;
            }
            // The local HUD drag is checked only after the two monitor panels, so when it overlaps
            // them, hovering those panels ends handling before its drag is updated.
            if (_localHud.Moving)
            {
                _localHud.DragTo(e.Location);
                Cursor = Cursors.SizeAll;
                return;
            }
            if (_localHud.Hit(e.Location))
            {
                Cursor = Cursors.SizeAll;
                _hoverTip.Visible = false;
                return;
            }
            Cursor = _dragging ? Cursors.Hand : Cursors.Default;
            // The hover card is updated on each move and stores its point and text, so OnPaint can
            // refresh the text when the data under a still pointer changes.
            if (!_dragging && _mapImage != null)
            {
                string hovered = GetHoverText(e.Location);
                _hoverPoint = e.Location;
                _hoverTipText = hovered;
                _hoverTip.ShowAt(hovered, e.Location, ClientRectangle);
            }
            if (!_dragging) return;
            _hoverTip.Visible = false;

            // Pans by the pixel delta since the last event; both caches have to be rebuilt because
            // the map moved.
            _panX += e.X - _lastMouse.X;
            _panY += e.Y - _lastMouse.Y;
            _lastMouse = e.Location;
            ClampPan();
            _baseFrameDirty = true;
            _staticFrameDirty = true;
            OnViewChanged();
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            Cursor = _localHud.Hit(PointToClient(Cursor.Position)) ? Cursors.SizeAll : Cursors.Default;
        }

        /// <summary>
        /// When capture is lost without a button release, for example because focus moved away, any
        /// panel drag is ended so it does not get stuck.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            if (!Capture && _contracts.Moving) _contracts.EndDrag();
            if (!Capture && _helpers.Moving) _helpers.EndDrag();
            if (!Capture && _localHud != null && _localHud.Moving) { _localHud.EndDrag(); Cursor = Cursors.Default; }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Right-click on a monitor panel opens its settings and on the local HUD its context
            // menu; left release ends whichever drag is active.
            if (e.Button == MouseButtons.Right && _contracts.Hit(e.Location)) { _contracts.ShowSettings(e.Location); return; }
            if (e.Button == MouseButtons.Right && _helpers.Hit(e.Location)) { _helpers.ShowSettings(e.Location); return; }
            if (e.Button == MouseButtons.Left && _contracts.Moving) { _contracts.EndDrag(); Capture = false; return; }
            if (e.Button == MouseButtons.Left && _helpers.Moving) { _helpers.EndDrag(); Capture = false; return; }
            if (e.Button == MouseButtons.Right && _localHud.Hit(e.Location))
            {
                _localHud.ContextMenuStrip.Show(this, e.Location);
                return;
            }
            if (e.Button == MouseButtons.Left && _localHud.Moving)
            {
                _localHud.EndDrag();
                Capture = false;
                Cursor = _localHud.Hit(e.Location) ? Cursors.SizeAll : Cursors.Default;
                return;
            }
            // Ending a map drag only clears the flag; the pan was already applied during the
            // moves.
            if (e.Button == MouseButtons.Left)
            {
                _dragging = false;
                Cursor = Cursors.Default;
            }
        }


        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Panels are laid out again for the new size; the null checks cover a resize that
            // arrives before these fields are assigned.
            if (_localHud != null) _localHud.LayoutInViewport(ClientSize);
            if (_contracts != null) _contracts.LayoutInViewport(ClientSize);
            if (_helpers != null) _helpers.LayoutInViewport(ClientSize);
            // A new size changes the fitted rectangle, so the pan limits and both caches are out
            // of date; ResizeRedraw triggers the repaint.
            ClampPan();
            _baseFrameDirty = true;
            _staticFrameDirty = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Refreshes the visible hover card when new data changes the text at the last hover
            // point, without waiting for a mouse move.
            if (_hoverTip.Visible && !_dragging)
            {
                string next = GetHoverText(_hoverPoint);
                if (next != _hoverTipText) { _hoverTipText = next; _hoverTip.ShowAt(next, _hoverPoint, ClientRectangle); }
            }

            if (_mapImage == null)
            {
                DrawEmptyState(g);
                return;
            }

            // The rectangle is computed once per paint and passed to both builders; the base frame
            // must come first because the static frame copies it.
            RectangleF imageRect = GetImageRectangle();
            EnsureBaseFrame(imageRect);
            EnsureStaticFrame(imageRect);
            g.DrawImageUnscaled(_staticFrame, 0, 0);

            // Nur volatile Marker werden pro Frame gezeichnet; Overlays werden aus dem statischen Frame kopiert.
            GraphicsState overlayState = g.Save();
            // The clip keeps GPS lines and markers inside the displayed map.
            g.SetClip(imageRect);
            if (ShowGpsLines && _state != null && _state.Snapshot != null)
                foreach (LocalGpsLine line in _state.Snapshot.LocalGps)
                using (Pen linePen = new Pen(ColorTranslator.FromHtml(line.color), line.role == "selected" ? 3f : 2f))
                {
                    // Each point is a normalized u,v pair scaled into the current map rectangle.
                    PointF[] converted = line.points.ConvertAll(delegate(double[] p) {
                        return new PointF(imageRect.X + (float)p[0] * imageRect.Width,
                            imageRect.Y + (float)p[1] * imageRect.Height);
                    }).ToArray();
                    // DrawLines needs at least two points, so shorter lines are skipped.
                    if (converted.Length > 1) g.DrawLines(linePen, converted);
                }

            // Drawing order puts vehicles at the bottom, then other players, with the local player
            // on top.
            if (_state != null && _state.Snapshot != null)
            {
                if (ShowVehicles)
                {
                foreach (MarkerData marker in _state.Vehicles)
                {
                    if (!VehicleVisible(marker)) continue;
                    DrawMarkerIcon(g, ToScreen(marker, imageRect), marker, 24f);
                }
                }

                if (ShowOtherPlayers)
                {
                foreach (MarkerData marker in _state.OtherPlayers)
                {
                    if (HiddenPlayerFarmIds.Contains(marker.FarmId)) continue;
                    DrawMarkerIcon(g, ToScreen(marker, imageRect), marker, 22f);
                }
                }

                if (ShowLocalPlayer && _state.LocalPlayer != null)
                {
                    DrawMarkerIcon(g, ToScreen(_state.LocalPlayer, imageRect), _state.LocalPlayer, 22f);
                }
            }

            // Restoring the state removes the clip, so the HUD elements can draw over the whole
            // client area.
            g.Restore(overlayState);
            DrawHud(g);
            _localHud.PaintInMap(g);
            _helpers.PaintInMap(g);
            _contracts.PaintInMap(g);

            // The stale frame and banner are drawn last so they cover everything else.
            if (_state != null && _state.IsStale)
            {
                DrawStaleState(g);
            }
        }

        private void EnsureBaseFrame(RectangleF imageRect)
        {
            // The bitmap follows the client size; Math.Max(1, ...) avoids a zero-size bitmap, for
            // example when the control is minimized, and a new bitmap is always redrawn.
            if (_baseFrame == null || _baseFrame.Width != ClientSize.Width || _baseFrame.Height != ClientSize.Height)
            {
                if (_baseFrame != null) _baseFrame.Dispose();
                _baseFrame = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                _baseFrameDirty = true;
            }
            if (!_baseFrameDirty) return;

            using (Graphics baseGraphics = Graphics.FromImage(_baseFrame))
            {
                baseGraphics.Clear(BackColor);
                baseGraphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                baseGraphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                baseGraphics.DrawImage(_mapImage, imageRect);
            }
            _baseFrameDirty = false;
            // The static frame copies this bitmap, so rebuilding the base also makes the static
            // frame dirty.
            _staticFrameDirty = true;
            BaseFrameBuildCount++;
        }

        private void EnsureStaticFrame(RectangleF imageRect)
        {
            if (_staticFrame == null ||
                _staticFrame.Width != ClientSize.Width ||
                _staticFrame.Height != ClientSize.Height)
            {
                if (_staticFrame != null) _staticFrame.Dispose();
                _staticFrame = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height),
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                _staticFrameDirty = true;
            }
            // A clean static frame is reused even when markers changed, since markers are drawn
            // per paint.
            if (!_staticFrameDirty) return;

            using (Graphics overlayGraphics = Graphics.FromImage(_staticFrame))
            {
                overlayGraphics.DrawImageUnscaled(_baseFrame, 0, 0);
                overlayGraphics.SmoothingMode = SmoothingMode.AntiAlias;
                GraphicsState state = overlayGraphics.Save();
                overlayGraphics.SetClip(imageRect);
                // Overlays are drawn in this order, clipped to the map: field fills and raster
                // layer, field borders and numbers, then POIs, then bales.
                DrawLayers(overlayGraphics, imageRect);
                DrawPois(overlayGraphics, imageRect);
                DrawBales(overlayGraphics, imageRect);
                overlayGraphics.Restore(state);
            }
            _staticFrameDirty = false;
            StaticFrameBuildCount++;
        }

        private void DrawLayers(Graphics g, RectangleF imageRect)
        {
            // Fields with fewer than three points cannot form a polygon and get no fill; the fill
            // is drawn whenever Fields is set.
            if (Fields != null)
            {
                using (Brush fill = new SolidBrush(Color.FromArgb(148, 0x74, 0x53, 0x34)))
                {
                    foreach (FieldShape field in Fields.Fields)
                    {
                        if (field.Points == null || field.Points.Length < 3) continue;
                        PointF[] points = new PointF[field.Points.Length];
                        for (int i = 0; i < points.Length; i++)
                            points[i] = MapToPixel(field.Points[i].X, field.Points[i].Y, imageRect);
                        g.FillPolygon(fill, points);
                    }
                }
            }

            if (ActiveLayer != null && ActiveLayer.Bitmap != null)
            {
                // The layer bounds are in normalized map coordinates and are turned into pixels
                // through the current map rectangle.
                RectangleF r = ActiveLayer.Bounds;
                PointF p0 = MapToPixel(r.Left, r.Top, imageRect);
                PointF p1 = MapToPixel(r.Right, r.Bottom, imageRect);
                using (ImageAttributes attributes = new ImageAttributes())
                {
                    ColorMatrix matrix = new ColorMatrix();
                    // Matrix33 scales the alpha channel, so the whole layer is drawn at
                    // LayerOpacity.
                    matrix.Matrix33 = LayerOpacity;
                    attributes.SetColorMatrix(matrix);
                    // Modder-Layer sind auf das Kartenrechteck begrenzt.
                    attributes.SetWrapMode(WrapMode.TileFlipXY);
                    GraphicsState state = g.Save();
                    // Nearest-neighbour sampling keeps each raster cell a hard-edged block; the
                    // half pixel offset lines the cells up with the destination pixels.
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    // The three destination points are upper-left, upper-right and lower-left,
                    // which define an axis-aligned rectangle between p0 and p1.
                    g.DrawImage(ActiveLayer.Bitmap, new[] { p0, new PointF(p1.X, p0.Y), new PointF(p0.X, p1.Y) },
                        new RectangleF(0, 0, ActiveLayer.Width, ActiveLayer.Height), GraphicsUnit.Pixel, attributes);
                    g.Restore(state);
                }
            }

            // Borders and numbers are a second pass so they lie above the raster layer.
            if (Fields == null || (!ShowFieldBorders && !ShowFieldNumbers)) return;
            foreach (FieldShape field in Fields.Fields)
            {
                if (field.Points == null) continue;
                PointF[] points = new PointF[field.Points.Length];
                for (int i = 0; i < points.Length; i++)
                    points[i] = MapToPixel(field.Points[i].X, field.Points[i].Y, imageRect);
                if (ShowFieldBorders)
                {
                    using (Pen pen = new Pen(Color.White, 1.5f)) g.DrawPolygon(pen, points);
                }
                // A field number is coloured by its owner farm, and white when the field has no
                // owner.
                if (ShowFieldNumbers && IsRelevantNumber(field.OwnerFarmId, field.MissionFarmId))
                {
                    PointF center = MapToPixel(field.Label.X, field.Label.Y, imageRect);
                    DrawLabel(g, PureNumber(field.Number, field.Id), center.X, center.Y,
                        field.OwnerFarmId > 0 ? FarmColor(field.OwnerFarmId) : Color.White);
                }
            }
        }

        /// <summary>
        /// POI visibility rules shared by drawing and hover. FARMLAND POIs follow their own switch
        /// and are shown only when no field shape carries the same farmland id, so a field's own
        /// number takes over. The category and farm filters are not applied to them.
        /// </summary>
        internal bool IsPoiVisible(PoiData p)
        {
            if (p.Category == "FARMLAND")
            {
                return ShowFarmlandNumbers && p.FarmlandId > 0 &&
                    (Fields == null || !Fields.Fields.Exists(delegate(FieldShape f) { return f.FarmlandId == p.FarmlandId; }));
            }
            if (HiddenPoiFarmIds.Contains(p.OwnerFarmId) || !PoiCategories.Contains(p.Category)) return false;
            // In singleplayer, with a dedicated source or in ALL mode, every POI that passes the
            // filters above is visible. Otherwise a POI shows if the local farm owns it, or if it
            // is unowned and of a public category in OWN_RELEVANT mode.
            if (!IsMultiplayer || (_state != null && _state.Snapshot.SourceMode == "dedicated") || PoiOwnershipMode == "ALL") return true;
            if (p.OwnerFarmId > 0 && p.OwnerFarmId == LocalFarmId) return true;
            return PoiOwnershipMode == "OWN_RELEVANT" && p.OwnerFarmId <= 0 &&
                (p.Category == "SELLING" || p.Category == "PRODUCTION" || p.Category == "PURCHASE");
        }

        /// <summary>
        /// Returns the text of the nearest item within a pick radius, or the first field polygon
        /// under the pointer when no item is near, or an empty string.
        /// </summary>
        internal string GetHoverText(Point location)
        {
            if (_mapImage == null) return "";
            RectangleF rect = GetImageRectangle();
            string best = "";
            // The radius follows the zoomed icon size: zoom 1 gives 24 / 2 + 4 = 16 px, zoom 16
            // gives 38 / 2 + 4 = 23 px, and it is never below 12 px.
            double cap = Math.Max(12, (ZoomIconSize(24f) / 2.0 + 4));
            double bestDistance = cap * cap;
            Action<double, double, string> consider = delegate(double u, double v, string text) {
                PointF p = MapToPixel(u, v, rect);
                double dx = p.X - location.X, dy = p.Y - location.Y;
                double d = dx * dx + dy * dy;
                // Because of <=, an equally distant later candidate wins, so the local player,
                // tested last, wins ties.
                if (d <= bestDistance) { bestDistance = d; best = text; }
            };
            // Farmland numbers can be picked even with POIs switched off, matching DrawPois, which
            // draws them without checking ShowPois.
            if (Pois != null) foreach (PoiData p in Pois.Points)
                if ((ShowPois || p.Category == "FARMLAND") && IsPoiVisible(p) && (p.Category != "FARMLAND" || IsRelevantNumber(p.OwnerFarmId, MissionFarmForFarmland(p.Id)))) consider.Invoke(p.Position.X, p.Position.Y, p.Name + PoiFarmText(p.OwnerFarmId));
            if (ShowBales && Bales != null) foreach (BaleData b in Bales.Bales)
                if (IsBaleVisible(b)) consider.Invoke(b.Position.X, b.Position.Y, BaleHover(b));
            if (_state != null)
            {
                if (ShowVehicles && _state.Vehicles != null) foreach (MarkerData m in _state.Vehicles)
                    if (VehicleVisible(m)) consider.Invoke(m.MapU, m.MapV, (string.IsNullOrWhiteSpace(m.Name) ? UiText.Get("vehicle") : m.Name) + MarkerFarmText(m.FarmId));
                if (ShowOtherPlayers && _state.OtherPlayers != null) foreach (MarkerData m in _state.OtherPlayers)
                    if (!HiddenPlayerFarmIds.Contains(m.FarmId)) consider.Invoke(m.MapU, m.MapV, m.Name + MarkerFarmText(m.FarmId));
                if (ShowLocalPlayer && _state.LocalPlayer != null)
                    consider.Invoke(_state.LocalPlayer.MapU, _state.LocalPlayer.MapV, UiText.Get("you") + MarkerFarmText(_state.LocalPlayer.FarmId));
            }
            // Items take priority over fields; fields are tested only when no item is within the
            // radius.
            if (best != "") return best;
            if ((ShowFieldNumbers || ShowFieldBorders || ShowFieldColors) && Fields != null)
                foreach (FieldShape field in Fields.Fields)
                    if (IsRelevantNumber(field.OwnerFarmId, field.MissionFarmId) && Contains(field, location, rect))
                        return FieldHover(field, (location.X - rect.X) / rect.Width, (location.Y - rect.Y) / rect.Height);
            return "";
        }
        /// <summary>
        /// Always returns a " · " suffix: the farm name when the farm is known, otherwise a no-farm
        /// text for ids of 0 or less or a numbered farm text.
        /// </summary>
        private string FarmText(int farmId)
        {
            FarmData farm = _state == null || _state.Snapshot == null ? null : _state.Snapshot.GetFarm(farmId);
            if (farm == null) return farmId <= 0 ? " · " + UiText.Get("farmNone") : " · " + UiText.Format("farmId", farmId);
            return " · " + farm.Name;
        }
        /// <summary>
        /// Unlike FarmText, this gives nothing in singleplayer or for an unknown farm.
        /// </summary>
        private string PoiFarmText(int farmId)
        {
            if (!IsMultiplayer) return "";
            FarmData farm = _state == null || _state.Snapshot == null ? null : _state.Snapshot.GetFarm(farmId);
            return farm != null ? " · " + farm.Name : "";
        }
        internal string MarkerFarmText(int farmId)
        {
            return _state != null && _state.Snapshot != null && _state.Snapshot.IsMultiplayer ? FarmText(farmId) : "";
        }

        /// <summary>
        /// Icons grow by 15 % per doubling of zoom, capped at 160 %: zoom 4 gives 24 × 1.3 = 31.2,
        /// rounded to 31; zoom 16 reaches the cap.
        /// </summary>
        internal int ZoomIconSize(float basis)
        {
            return (int)Math.Round(basis * Math.Min(1.6, 1.0 + 0.15 * Math.Log(Math.Max(1.0, _zoom), 2.0)));
        }
        /// <summary>
        /// Set only in the constructor; stays null when loading failed, and then every icon is
        /// skipped.
        /// </summary>
        private readonly HotspotAtlas _atlas;
        private void DrawPois(Graphics g, RectangleF imageRect)
        {
            if (Pois == null) return;
            using (Font font = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                foreach (PoiData poi in Pois.Points)
                {
                    if (!IsPoiVisible(poi)) continue;
                    PointF center = MapToPixel(poi.Position.X, poi.Position.Y, imageRect);
                    // POIs more than 40 px outside the control are skipped; labels and icons
                    // within that margin are still drawn so they can show at the edges.
                    if (center.X < -40 || center.Y < -40 || center.X > Width + 40 || center.Y > Height + 40) continue;
                    if (poi.Category == "FARMLAND")
                    {
                        // A farmland number also counts as relevant when the local farm has a
                        // mission on a field of that farmland.
                        int mission = MissionFarmForFarmland(poi.Id);
                        if (IsRelevantNumber(poi.OwnerFarmId, mission)) DrawLabel(g, poi.FarmlandId.ToString(), center.X, center.Y,
                            poi.OwnerFarmId > 0 ? FarmColor(poi.OwnerFarmId) : Color.White);
                    }
                    else if (ShowPois && _atlas != null) _atlas.Draw(g, poi.IconSlice, center, ZoomIconSize(24), 0, poi.Color);
                }
            }
        }

        /// <summary>
        /// A bale is hidden when its owner farm is hidden. With the own-farm filter on, only the
        /// local farm's bales pass, unless the source is dedicated, where every bale passes.
        /// </summary>
        internal bool IsBaleVisible(BaleData bale)
        {
            if (HiddenBaleFarmIds.Contains(bale.OwnerFarmId)) return false;
            return !BalesOwnFarmOnly || (_state != null && _state.Snapshot != null && _state.Snapshot.SourceMode == "dedicated") ||
                (LocalFarmId > 0 && bale.OwnerFarmId == LocalFarmId);
        }
        internal Color BaleColor(int farmId) { return farmId <= 0 ? Color.White : FarmColor(farmId); }
        private void DrawBales(Graphics g, RectangleF imageRect)
        {
            if (!ShowBales || Bales == null || _atlas == null) return;
            foreach (BaleData b in Bales.Bales)
            {
                if (!IsBaleVisible(b)) continue;
                PointF c = MapToPixel(b.Position.X, b.Position.Y, imageRect);
                // Bale icons use a fixed size of 20 px and no rotation, unlike markers, which
                // scale with zoom.
                _atlas.Draw(g, b.IconSlice, c, 20, 0, BaleColor(b.OwnerFarmId));
            }
        }

        /// <summary>
        /// Prefers the numeric suffix of a "farmland:" id, then a numeric primary value, else an
        /// empty string: "farmland:17" gives "17" and primary "05" gives "5".
        /// </summary>
        internal static string PureNumber(string primary, string stableId)
        {
            int id;
            if (stableId != null && stableId.StartsWith("farmland:", StringComparison.Ordinal) &&
                int.TryParse(stableId.Substring("farmland:".Length), out id)) return id.ToString();
            return int.TryParse(primary, out id) ? id.ToString() : "";
        }
        /// <summary>
        /// When the primary value is not numeric, the fallback id is returned as text.
        /// </summary>
        internal static string PureNumber(string primary, int fallbackId)
        {
            int number;
            return int.TryParse(primary, out number) ? number.ToString() : fallbackId.ToString();
        }

        private void DrawEmptyState(Graphics g)
        {
            // Shows the state's status message when there is one, otherwise a waiting text; the
            // detail line is always shown below it.
            string message = _state != null && !string.IsNullOrEmpty(_state.StatusMessage)
                ? _state.StatusMessage
                : UiText.Get("waiting");
            using (Font font = new Font("Segoe UI", 18f, FontStyle.Regular))
            using (Font smallFont = new Font("Segoe UI", 10f, FontStyle.Regular))
            using (Brush textBrush = new SolidBrush(Color.FromArgb(232, 236, 238)))
            using (Brush mutedBrush = new SolidBrush(Color.FromArgb(145, 156, 164)))
            {
                SizeF textSize = g.MeasureString(message, font);
                // The text is centered but kept at least 20 px from the left and 40 px from the
                // top on small controls.
                float x = Math.Max(20, (ClientSize.Width - textSize.Width) / 2f);
                float y = Math.Max(40, (ClientSize.Height - textSize.Height) / 2f - 20f);
                g.DrawString(message, font, textBrush, x, y);
                string detail = UiText.Get("emptyDetail");
                SizeF detailSize = g.MeasureString(detail, smallFont);
                g.DrawString(detail, smallFont, mutedBrush,
                    Math.Max(20, (ClientSize.Width - detailSize.Width) / 2f), y + textSize.Height + 8f);
            }
        }

        private static PointF ToScreen(MarkerData marker, RectangleF imageRect)
        {
            return MapToPixel(marker.MapU, marker.MapV, imageRect);
        }

        /// <summary>
        /// Example: rect left 100, width 600 and u = 0.5 give x = 400; u,v outside 0..1 land
        /// outside the map rectangle.
        /// </summary>
        internal static PointF MapToPixel(double mapU, double mapV, RectangleF displayedMap)
        {
            return new PointF(
                displayedMap.Left + (float)(mapU * displayedMap.Width),
                displayedMap.Top + (float)(mapV * displayedMap.Height));
        }

        /// <summary>
        /// Ermittelt die aktuelle Pixelposition eines Markers, ohne
        /// Datenänderungen oder Ziehbewegungen auszulösen.
        /// </summary>
        internal bool TryGetMarkerPixel(MarkerData marker, out PointF pixel)
        {
            // The rectangle is empty when no image is loaded, so both checks fail together.
            RectangleF imageRect = GetImageRectangle();
            if (_mapImage == null || imageRect.Width <= 0f || imageRect.Height <= 0f)
            {
                pixel = PointF.Empty;
                return false;
            }
            pixel = MapToPixel(marker.MapU, marker.MapV, imageRect);
            return true;
        }

        private void DrawMarkerIcon(Graphics g, PointF center, MarkerData marker, float size)
        {
            if (marker == null || _atlas == null) return;
            // The icon is rotated by the marker's map rotation and coloured by its farm in
            // multiplayer, white otherwise.
            _atlas.Draw(g, marker.IconSlice, center, ZoomIconSize(size), marker.MapRotation, MarkerColor(marker.FarmId));
        }

        /// <summary>
        /// Zeichnet einen Richtungspfeil für Fahrzeuge.
        /// </summary>
        private static void DrawArrow(Graphics g, PointF center, double rotation,
            float size, Color fillColor, Color outlineColor, float outlineWidth, bool reverseBaseDirection)
        {
            // A reversed base direction mirrors the shape along the local y axis so the tip points
            // the other way.
            float directionSign = reverseBaseDirection ? -1f : 1f;
            // The four points are the tip, the right wing, the inner notch and the left wing, each
            // rotated about the center.
            PointF[] points = new PointF[]
            {
                RotatePoint(center, 0, -size * directionSign, rotation),
                RotatePoint(center, size * 0.58f, size * 0.72f * directionSign, rotation),
                RotatePoint(center, 0, size * 0.42f * directionSign, rotation),
                RotatePoint(center, -size * 0.58f, size * 0.72f * directionSign, rotation)
            };
            PaintArrow(g, points, fillColor, outlineColor, outlineWidth);
        }

        private static void PaintArrow(Graphics g, PointF[] points, Color fillColor,
            Color outlineColor, float outlineWidth)
        {

            // The shadow is the same polygon shifted 2 px right and down and is filled first, so
            // it appears underneath.
            PointF[] shadow = new PointF[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                shadow[i] = new PointF(points[i].X + 2f, points[i].Y + 2f);
            }

            using (Brush shadowBrush = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
            using (Brush fillBrush = new SolidBrush(fillColor))
            using (Pen outlinePen = new Pen(outlineColor, outlineWidth))
            {
                // Round joins keep the outline from forming sharp spikes at the narrow tip.
                outlinePen.LineJoin = LineJoin.Round;
                g.FillPolygon(shadowBrush, shadow);
                g.FillPolygon(fillBrush, points);
                g.DrawPolygon(outlinePen, points);
            }
        }
        /// <summary>
        /// Rotates a local offset about center; with screen y pointing down, radians = π/2 turns
        /// the tip offset (0, -s) into (-s, 0), so positive angles turn counter-clockwise on
        /// screen.
        /// </summary>
        internal static PointF RotatePoint(PointF center, float localX, float localY, double radians)
        {
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);

            return new PointF(
                center.X + (float)(localX * cos + localY * sin),
                center.Y + (float)(-localX * sin + localY * cos));
        }

        private static void DrawLabel(Graphics g, string text, float x, float y)
        {
            DrawLabel(g, text, x, y, Color.White);
        }

        /// <summary>
        /// Empty or whitespace text draws nothing. (x, y) is the top-left of the text, not its
        /// center, and the dark backing extends 3 px left and 2 px up from it.
        /// </summary>
        private static void DrawLabel(Graphics g, string text, float x, float y, Color color)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            using (Font font = new Font("Segoe UI", 9f, FontStyle.Bold))
            {
                SizeF size = g.MeasureString(text, font);
                RectangleF background = new RectangleF(x - 3f, y - 2f, size.Width + 6f, size.Height + 4f);
                using (Brush backgroundBrush = new SolidBrush(Color.FromArgb(190, 20, 24, 27)))
                using (Brush textBrush = new SolidBrush(color))
                {
                    g.FillRectangle(backgroundBrush, background);
                    g.DrawString(text, font, textBrush, x, y);
                }
            }
        }

        /// <summary>
        /// Draws an "N" above y = 30 and an upward arrow from y + 4 to y + 28, centered on x.
        /// </summary>
        private void DrawNorthIndicator(Graphics g, float x)
        {
            int y = 30;
            using (Font font = new Font("Segoe UI", 12f, FontStyle.Bold))
            using (Brush brush = new SolidBrush(Color.White))
            using (Pen pen = new Pen(Color.White, 2f))
            {
                StringFormat format = new StringFormat();
                format.Alignment = StringAlignment.Center;
                g.DrawString("N", font, brush, x, y - 18, format);
                g.DrawLine(pen, x, y + 4, x, y + 28);
                g.DrawLine(pen, x, y + 4, x - 5, y + 12);
                g.DrawLine(pen, x, y + 4, x + 5, y + 12);
                format.Dispose();
            }
        }

        /// <summary>
        /// 0 means no known local farm; callers require a value above 0 before comparing owners.
        /// </summary>
        private int LocalFarmId
        {
            get { return _state == null || _state.LocalPlayer == null ? 0 : _state.LocalPlayer.FarmId; }
        }

        private bool IsMultiplayer
        {
            get { return _state != null && _state.Snapshot != null && _state.Snapshot.IsMultiplayer; }
        }

        internal Color MarkerColor(int farmId)
        {
            // Farm colours are used only in multiplayer; in singleplayer every marker is white.
            return IsMultiplayer ? FarmColor(farmId) : Color.White;
        }

        private Color FarmColor(int farmId)
        {
            // Unknown farms and missing snapshots fall back to white.
            FarmData farm = _state == null || _state.Snapshot == null ? null : _state.Snapshot.GetFarm(farmId);
            return farm != null ? farm.Color : Color.White;
        }

        /// <summary>
        /// Maps normalized u,v into the layer grid and returns the title of the class stored there,
        /// or an empty string. Example: bounds X 0.25 and width 0.5 with u = 0.5 give rx = 0.5;
        /// with 200 columns that is column 100.
        /// </summary>
        internal static string RasterState(RasterLayer layer, double u, double v)
        {
            if (layer == null || layer.Definition == null || layer.Values == null ||
                layer.Bounds.Width <= 0f || layer.Bounds.Height <= 0f) return "";
            double rx = (u - layer.Bounds.X) / layer.Bounds.Width;
            double ry = (v - layer.Bounds.Y) / layer.Bounds.Height;
            // Points outside the layer bounds have no value; the upper edge is excluded so the
            // cell index stays below Width and Height.
            if (rx < 0 || ry < 0 || rx >= 1 || ry >= 1) return "";
            int x = (int)(rx * layer.Width), y = (int)(ry * layer.Height);
            int index = y * layer.Width + x;
            LayerClass value;
            // Out-of-range indices and values without a class definition also give an empty
            // string.
            return index < 0 || index >= layer.Values.Length ||
                !layer.Definition.Classes.TryGetValue(layer.Values[index], out value) ? "" : value.Title;
        }

        protected override void OnMouseLeave(EventArgs e) { _hoverTip.Visible = false; base.OnMouseLeave(e); }

        /// <summary>
        /// Field and farmland numbers of hidden owner farms are never relevant. With OnlyOwnNumbers
        /// on, a number passes if the local farm owns it or has its mission, or if the source is
        /// dedicated.
        /// </summary>
        private bool IsRelevantNumber(int ownerFarmId, int missionFarmId)
        {
            if (HiddenPropertyFarmIds.Contains(ownerFarmId)) return false;
            return !OnlyOwnNumbers || (_state != null && _state.Snapshot != null && _state.Snapshot.SourceMode == "dedicated") ||
                (LocalFarmId > 0 && (ownerFarmId == LocalFarmId || missionFarmId == LocalFarmId));
        }

        private int MissionFarmForFarmland(string poiId)
        {
            // Only POI ids of the form "farmland:<n>" map to fields; 9 is the length of that
            // prefix.
            if (Fields == null || poiId == null || !poiId.StartsWith("farmland:", StringComparison.Ordinal)) return 0;
            int id;
            if (!int.TryParse(poiId.Substring(9), out id)) return 0;
            // The first field on that farmland with a mission supplies the mission farm; 0 means
            // none.
            FieldShape field = Fields.Fields.Find(delegate(FieldShape f) { return f.FarmlandId == id && f.HasMission; });
            return field == null ? 0 : field.MissionFarmId;
        }

        /// <summary>
        /// Even-odd ray casting in pixel space: each edge the horizontal ray to the right of the
        /// pointer crosses toggles inside. The crossing test only divides when pi.Y and pj.Y lie on
        /// opposite sides, so they are never equal there.
        /// </summary>
        private static bool Contains(FieldShape field, Point location, RectangleF rect)
        {
            bool inside = false;
            PointF[] points = field.Points;
            if (points == null) return false;
            // j trails i by one vertex, starting at the last point, so the closing edge from the
            // last point to the first is included.
            for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
            {
                PointF pi = MapToPixel(points[i].X, points[i].Y, rect), pj = MapToPixel(points[j].X, points[j].Y, rect);
                if ((pi.Y > location.Y) != (pj.Y > location.Y) &&
                    location.X < (pj.X - pi.X) * (location.Y - pi.Y) / (pj.Y - pi.Y) + pi.X) inside = !inside;
            }
            return inside;
        }
        private string _hoverTipText;
        private Point _hoverPoint;

        private string FieldHover(FieldShape field, double u, double v)
        {
            string text = UiText.Format("field", PureNumber(field.Number, field.Id));
            text += field.OwnerFarmId > 0 ? FarmText(field.OwnerFarmId) : "";
            if (field.AreaHa > 0f) text += "\n" + UiText.Format("area", field.AreaHa.ToString("0.00"));
            if (!string.IsNullOrWhiteSpace(field.FruitType)) text += "\n" + UiText.Format("fruit", field.FruitType);
            // The growth text comes from LocalGrowthState when it is set, otherwise from the
            // active layer if it is the VANILLA_GROWTH layer.
            string ground = LocalGrowthState != null ? LocalGrowthState(u, v) :
                ActiveLayer != null && ActiveLayer.LayerId == "VANILLA_GROWTH" ? RasterState(ActiveLayer, u, v) : "";
            // The ground text is placed into the label format that ContractMonitor.GroundLabel
            // picks for it.
            if (!string.IsNullOrWhiteSpace(ground)) text += "\n" + string.Format(ContractMonitor.GroundLabel(ground), ground);
            // Der aktuell aktive Bodenlayer erscheint auch im Hover.
            if (ActiveLayer != null && ActiveLayer.LayerId != "VANILLA_GROWTH" && ActiveLayer.Definition != null)
            {
                string active = RasterState(ActiveLayer, u, v);
                if (!string.IsNullOrWhiteSpace(active)) text += "\n" + ActiveLayer.Definition.Title + ": " + active;
            }
            if (field.HasMission)
            {
                // Mission details follow after a blank line; progress is a 0..1 fraction shown as
                // a percentage, so 0.425 becomes "42.5".
                text += "\n\n" + UiText.Format("mission", field.MissionType) + FarmText(field.MissionFarmId);
                text += "\n" + UiText.Format("missionStatus", ContractMonitor.Status(field.MissionStatus));
                if (field.HasMissionCompletion) text += "\n" + UiText.Format("progress", (field.MissionCompletion * 100f).ToString("0.0"));
                if (field.HasMissionReward) text += "\n" + UiText.Format("reward", field.MissionReward.ToString("N0"));
            }
            return text;
        }
        private string BaleHover(BaleData bale)
        {
            // Round bales list diameter and width, square bales width, height and length; the
            // owner farm suffix is always appended.
            string text = UiText.Get(bale.IsRound ? "roundBale" : "squareBale");
            text += "\n" + UiText.Format("fillType", bale.FillType);
            text += "\n" + UiText.Format("fillLevel", bale.FillLevel.ToString("N0"), bale.Capacity.ToString("N0"));
            text += bale.IsRound
                ? "\n" + UiText.Format("roundSize", bale.Diameter.ToString("0.00"), bale.Width.ToString("0.00"))
                : "\n" + UiText.Format("squareSize", bale.Width.ToString("0.00"), bale.Height.ToString("0.00"), bale.Length.ToString("0.00"));
            return text + FarmText(bale.OwnerFarmId);
        }

        private void DrawHud(Graphics g)
        {
            EnvironmentData environment = _state == null || _state.Snapshot == null ? null : _state.Snapshot.Environment;
            // Without environment data there is no weather box, so the north indicator moves to
            // the right edge.
            if (environment == null)
            {
                // Ohne Umweltdaten bleibt die eigene Nordanzeige in der rechten oberen Ecke.
                DrawNorthIndicator(g, ClientSize.Width - 34);
                return;
            }

            using (Brush panel = new SolidBrush(Color.FromArgb(210, 18, 22, 25)))
            using (Pen border = new Pen(AppTheme.Border))
            using (Font primary = new Font("Segoe UI", 10f, FontStyle.Bold))
            using (Font secondary = new Font("Segoe UI", 9f, FontStyle.Regular))
            using (Brush text = new SolidBrush(Color.White))
            {
                string[] lines = WeatherLines(environment);
                // The box is measured with the same fonts used to draw it, so the text fits; the
                // north indicator sits 20 px left of it.
                RectangleF box = WeatherBoxBounds(g, ClientSize, environment, primary, secondary);
                DrawNorthIndicator(g, box.Left - 20f);

                using (GraphicsPath boxPath = RoundedGeometry.Path(Rectangle.Round(box), 10))
                {
                    g.FillPath(panel, boxPath);
                    g.DrawPath(border, boxPath);
                }

                using (StringFormat format = new StringFormat { FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter })
                {
                    float y = box.Y + 8f;
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // The second line (date, year and time) uses the smaller regular font; the
                        // other two use the bold one.
                        Font font = i == 1 ? secondary : primary;
                        g.DrawString(lines[i], font, text, new RectangleF(box.X + 10f, y,
                            box.Width - 20f, font.GetHeight(g) + 2f), format);
                        y += font.GetHeight(g) + 8f;
                    }
                }
            }
        }

        /// <summary>
        /// Three lines in fixed order: weather and temperature, date with year and time, and
        /// balance with currency symbol.
        /// </summary>
        internal static string[] WeatherLines(EnvironmentData environment)
        {
            return new[]
            {
                UiText.WeatherName(environment.WeatherType) + "  " +
                    environment.Temperature.ToString("0") + " °C",
                environment.Date + "  ·  " +
                    UiText.Format("year", environment.Year) + "  ·  " + environment.Time,
                environment.Balance.ToString("N0") + " " + environment.CurrencySymbol
            };
        }
        internal static RectangleF WeatherBoxBounds(Graphics g, Size viewport,
            EnvironmentData environment, Font top, Font bottom)
        {
            string[] lines = WeatherLines(environment);
            float textWidth = 0f;
            for (int i = 0; i < lines.Length; i++)
                textWidth = Math.Max(textWidth, g.MeasureString(lines[i], i == 1 ? bottom : top).Width);
            // Width is the widest line plus 20 px padding, but no more than the viewport minus 64
            // px, and that limit is never below 40 px.
            float width = Math.Min((float)Math.Ceiling(textWidth) + 20f, Math.Max(40, viewport.Width - 64));
            // Height covers two bold lines and one regular line, plus 8 px top padding and 8 px
            // after each of the three lines.
            float height = (float)Math.Ceiling(2f * top.GetHeight(g) + bottom.GetHeight(g)) + 32f;
            // The box is right-aligned 14 px from the edge and 12 px from the top, but never
            // starts left of x = 10.
            return new RectangleF(Math.Max(10f, viewport.Width - width - 14f), 12f, width, height);
        }

        private void DrawStaleState(Graphics g)
        {
            // Die Randmarkierung bleibt vollständig aus Subpixeln herausgeschoben.
            using (Pen pen = new Pen(Color.FromArgb(240, 184, 60), 4f))
                g.DrawRectangle(pen, 2, 2, Math.Max(0, ClientSize.Width - 5), Math.Max(0, ClientSize.Height - 5));
            string text = UiText.Get("stale");
            using (Font font = new Font("Segoe UI", 10f, FontStyle.Bold))
            {
                SizeF size = g.MeasureString(text, font);
                // The banner is centered horizontally with 10 px padding, 12 px below the top.
                RectangleF rect = new RectangleF((ClientSize.Width - size.Width) / 2f - 10f, 12f, size.Width + 20f, size.Height + 10f);
                using (Brush background = new SolidBrush(Color.FromArgb(225, 92, 58, 8)))
                using (Brush textBrush = new SolidBrush(Color.FromArgb(255, 220, 135)))
                {
                    g.FillRectangle(background, rect);
                    g.DrawString(text, font, textBrush, rect.Left + 10f, rect.Top + 5f);
                }
            }
        }

        /// <summary>
        /// This is the rectangle where the map is actually shown: the fitted, zoomed rectangle
        /// shifted by the pan.
        /// </summary>
        private RectangleF GetImageRectangle()
        {
            RectangleF rect = GetCenteredImageRectangle();
            rect.X += (float)_panX;
            rect.Y += (float)_panY;
            return rect;
        }

        /// <summary>
        /// Fits the whole image into the client area while keeping its aspect ratio, scales it by
        /// zoom and centers it. Example: an 800x600 client and a 2048x2048 image give a fit of
        /// 600/2048, so 600x600 at X = 100 at zoom 1, and 1200x1200 at X = -200 at zoom 2.
        /// </summary>
        private RectangleF GetCenteredImageRectangle()
        {
            if (_mapImage == null || ClientSize.Width <= 0 || ClientSize.Height <= 0) return RectangleF.Empty;

            double fitScale = Math.Min(
                (double)ClientSize.Width / _mapImage.Width,
                (double)ClientSize.Height / _mapImage.Height);
            float width = (float)(_mapImage.Width * fitScale * _zoom);
            float height = (float)(_mapImage.Height * fitScale * _zoom);
            return new RectangleF(
                (ClientSize.Width - width) / 2f,
                (ClientSize.Height - height) / 2f,
                width,
                height);
        }

        private void ClampPan()
        {
            if (_mapImage == null) return;

            RectangleF rect = GetCenteredImageRectangle();
            // These limits keep at least 60 px of the map inside the client area on each axis,
            // however far it is dragged.
            double minPanX = -rect.Right + 60.0;
            double maxPanX = ClientSize.Width - rect.Left - 60.0;
            double minPanY = -rect.Bottom + 60.0;
            double maxPanY = ClientSize.Height - rect.Top - 60.0;

            _panX = Math.Max(minPanX, Math.Min(maxPanX, _panX));
            _panY = Math.Max(minPanY, Math.Min(maxPanY, _panY));

            // At zoom 1 the fitted map is kept centered, so any pan is discarded.
            if (_zoom <= 1.0001)
            {
                _panX = 0.0;
                _panY = 0.0;
            }
        }

        private void OnViewChanged()
        {
            // The handler is copied first, so the null check and the call see the same value.
            EventHandler handler = ViewChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The owned child panels, the atlas and the cached bitmaps are released only on
                // explicit disposal; fields are set to null so later paint code sees no image.
                _hoverTip.Dispose(); _localHud.Dispose(); _helpers.Dispose(); _contracts.Dispose();
            }
            if (disposing && _atlas != null) _atlas.Dispose();
            if (disposing && _mapImage != null)
            {
                _mapImage.Dispose();
                _mapImage = null;
            }
            if (disposing && _baseFrame != null)
            {
                _baseFrame.Dispose();
                _baseFrame = null;
            }
            if (disposing && _staticFrame != null)
            {
                _staticFrame.Dispose();
                _staticFrame = null;
            }
            base.Dispose(disposing);
        }
    }
}
