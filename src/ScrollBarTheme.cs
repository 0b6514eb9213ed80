/*
 * Draws an auto-scrolling control's scroll bars as two OwnedScrollBar controls and a corner panel,
 * placed in the control's parent over the strip where the native bars would sit. Attach makes at
 * most one instance per control, held in a weak table. Events from the owner and its parent, and
 * the messages seen by a NativeWindow hooked to the owner's handle, all lead to Sync. Sync moves
 * the overlays to the owner's current parent, hides the native bars, and copies visibility,
 * bounds, range and position from the owner's scroll properties. QueueSync runs Sync once more
 * after the messages already queued have been handled, and the _syncing and _hiding flags make
 * nested calls return at once.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace BelreTo
{
    internal sealed class ScrollBarTheme
    {
        private readonly ScrollableControl _owner;
        private readonly OwnedScrollBar _vertical;
        private readonly OwnedScrollBar _horizontal;
        /// <summary>
        /// Fills the square where the two bars meet; it is shown only when both bars are visible.
        /// </summary>
        private readonly Panel _corner = new Panel { BackColor = AppTheme.Panel };
        /// <summary>
        /// The parent the overlays are currently added to; Sync compares it with _owner.Parent to
        /// notice when the owner has been moved.
        /// </summary>
        private Control _parent;
        private NativeWindow _window;
        /// <summary>
        /// Set while ShowScrollBar runs, so a WM_NCCALCSIZE that arrives during the call and
        /// reaches HideNative through ScrollWindow returns at once.
        /// </summary>
        private bool _hiding;
        /// <summary>
        /// Sync adds controls and sets bounds, which can raise Layout and SizeChanged, and those
        /// call Sync again; this flag makes the nested calls return.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Set in Disposed; after that, Sync, QueueSync and HideNative do nothing.
        /// </summary>
        private bool _disposing;
        /// <summary>
        /// Keeps at most one BeginInvoke from QueueSync pending at a time.
        /// </summary>
        private bool _queued;
        /// <summary>
        /// Weak keys let the owner be collected together with its theme, and GetValue builds an
        /// entry only when the control has none yet.
        /// </summary>
        private static readonly ConditionalWeakTable<ScrollableControl, ScrollBarTheme> Themes = new ConditionalWeakTable<ScrollableControl, ScrollBarTheme>();

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BarInfo
        {
            public int Size;
            public Rect Rect;
            public int Arrow;
            public int ThumbTop;
            public int ThumbBottom;
            public int Reserved;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public int[] State;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RangeInfo
        {
            public int Size;
            public int Mask;
            public int Minimum;
            public int Maximum;
            public int Page;
            public int Position;
            public int Track;
        }

        [DllImport("user32.dll")]
        private static extern bool GetScrollBarInfo(
            IntPtr window,
            int id,
            ref BarInfo info);

        [DllImport("user32.dll")]
        private static extern bool GetScrollInfo(
            IntPtr window,
            int bar,
            ref RangeInfo info);

        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(
            IntPtr window,
            int bar,
            bool show);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowLong(
            IntPtr window,
            int index);

        internal static void Attach(Control c)
        {
            var scroll = c as ScrollableControl;
            // AutoScroll is checked only here, so a control that turns it on later gets no
            // overlays until Attach is called again; calling Attach again subscribes nothing
            // twice.
            if (scroll == null || !scroll.AutoScroll || scroll is Form) return;
            Themes.GetValue(scroll, x => new ScrollBarTheme(x));
        }

        private ScrollBarTheme(ScrollableControl owner)
        {
            _owner = owner;
            _vertical = new OwnedScrollBar(owner, true);
            _horizontal = new OwnedScrollBar(owner, false);
            // Both bars share one callback: Sync at once, then again after pending messages.
            _vertical.PositionChanged = _horizontal.PositionChanged = () =>
            {
                Sync();
                QueueSync();
            };
            owner.Layout += Layout;
            owner.Scroll += Scrolled;
            owner.MouseWheel += Wheel;
            owner.LocationChanged += Changed;
            owner.SizeChanged += Changed;
            owner.VisibleChanged += Changed;
            owner.HandleCreated += HandleCreated;
            owner.HandleDestroyed += HandleDestroyed;
            owner.ParentChanged += Changed;
            owner.Disposed += Disposed;
            _window = new ScrollWindow(this);
            // If the handle does not exist yet, HandleCreated makes this assignment later.
            if (owner.IsHandleCreated) _window.AssignHandle(owner.Handle);
            Sync();
        }

        private void HandleCreated(object sender, EventArgs e)
        {
            // A recreated handle is a new window, so the hook must be attached to it again.
            if (_window != null) _window.AssignHandle(_owner.Handle);
            Sync();
        }

        private void HandleDestroyed(object sender, EventArgs e)
        {
            // Releases before the handle goes away, so the hook never holds a destroyed window.
            if (_window != null) _window.ReleaseHandle();
        }

        private void HideNative()
        {
            if (_hiding || _disposing || !_owner.IsHandleCreated) return;
            // WS_HSCROLL and WS_VSCROLL.
            const int both = 0x100000 | 0x200000;
            // Reads the style with GWL_STYLE and returns when neither bar style is set, so hiding
            // runs only when needed; a missing user32 entry leaves the native bars as they are.
            try { if ((GetWindowLong(_owner.Handle, -16) & both) == 0) return; }
            catch (DllNotFoundException) { return; }
            catch (EntryPointNotFoundException) { return; }
            _hiding = true;
            // Bar 3 is SB_BOTH, which hides both native bars in one call.
            try { ShowScrollBar(_owner.Handle, 3, false); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            finally { _hiding = false; }
        }

        private void Layout(object sender, LayoutEventArgs e)
        {
            Sync();
        }

        private void Scrolled(object sender, ScrollEventArgs e)
        {
            Sync();
            QueueSync();
        }

        private void Wheel(object sender, MouseEventArgs e)
        {
            QueueSync();
        }

        private void QueueSync()
        {
            if (_queued || _disposing || !_owner.IsHandleCreated) return;
            _queued = true;
            try
            {
                // BeginInvoke throws InvalidOperationException when no handle is available; the
                // flag is then reset so a later call can queue again.
                _owner.BeginInvoke(new Action(() =>
                {
                    // Cleared before Sync so a new request can be queued while or after this one
                    // runs.
                    _queued = false;
                    Sync();
                }));
            }
            catch (InvalidOperationException) { _queued = false; }
        }

        private void Changed(object sender, EventArgs e)
        {
            Sync();
        }

        private void Sync()
        {
            if (_syncing || _disposing || _owner.IsDisposed || !_owner.IsHandleCreated) return;
            _syncing = true;
            try
            {
                // When the owner changes parent, the overlays and the Layout subscription move
                // from the old parent to the new one.
                if (!ReferenceEquals(_parent, _owner.Parent))
                {
                    if (_parent != null)
                    {
                        _parent.Layout -= Layout;
                        _parent.Controls.Remove(_vertical);
                        _parent.Controls.Remove(_horizontal);
                        _parent.Controls.Remove(_corner);
                    }
                    _parent = _owner.Parent;
                    if (_parent != null)
                    {
                        _parent.Controls.Add(_vertical);
                        _parent.Controls.Add(_horizontal);
                        _parent.Controls.Add(_corner);
                        _parent.Layout += Layout;
                    }
                }
                // The overlays need a host; without a parent nothing else is updated.
                if (_parent == null) return;
                HideNative();
                Update(_vertical, -5, 1);
                Update(_horizontal, -6, 0);
                bool both = _vertical.Visible && _horizontal.Visible;
                _corner.Visible = both;
                if (both)
                {
                    // The corner sits at the vertical bar's left edge and the horizontal bar's top
                    // edge, so it is as wide as the vertical bar and as tall as the horizontal
                    // one.
                    _corner.Bounds = new Rectangle(_vertical.Left, _horizontal.Top,
                        _vertical.Width, _horizontal.Height);
                    // Comes after both Update calls, which also bring their bars to the front, so
                    // the corner ends up above them.
                    _corner.BringToFront();
                }
            }
            finally { _syncing = false; }
        }

        /// <summary>
        /// The id argument is not read here.
        /// </summary>
        private void Update(OwnedScrollBar bar, int id, int axis)
        {
            ScrollProperties prop = axis == 1 ? _owner.VerticalScroll : _owner.HorizontalScroll;
            bool show = _owner.Visible && prop.Visible;
            bar.Visible = show;
            if (!show) return;
            // PointToScreen(Point.Empty) is the origin of the owner's client area, and converting
            // it to the parent's client coordinates gives the offset used for the bounds.
            Point screen = _owner.PointToScreen(Point.Empty);
            Point root = _parent.PointToClient(screen);
            int otherW = _owner.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;
            int otherH = _owner.HorizontalScroll.Visible ? SystemInformation.HorizontalScrollBarHeight : 0;
            // Example: owner at (10,20) in its parent, client 200x100, both bars visible and 17
            // pixels thick: vertical (193,20,17,83), horizontal (10,103,183,17); Math.Max keeps
            // each length at least 1.
            bar.Bounds = axis == 1
                ? new Rectangle(root.X + _owner.ClientSize.Width - otherW,
                    root.Y, otherW, Math.Max(1, _owner.ClientSize.Height - otherH))
                : new Rectangle(root.X, root.Y + _owner.ClientSize.Height - otherH,
                    Math.Max(1, _owner.ClientSize.Width - otherW), otherH);
            bar.Minimum = prop.Minimum;
            bar.Maximum = prop.Maximum;
            bar.Page = prop.LargeChange;
            Point pos = _owner.AutoScrollPosition;
            // AutoScrollPosition is zero or negative, so it is negated to get the scrolled
            // distance.
            bar.Position = axis == 1 ? -pos.Y : -pos.X;
            bar.BringToFront();
            bar.Invalidate();
        }

        private void Disposed(object sender, EventArgs e)
        {
            // Set first, so events raised while the bars and panel are disposed do not start a
            // Sync.
            _disposing = true;
            if (_window != null) _window.ReleaseHandle();
            if (_parent != null) _parent.Layout -= Layout;
            _vertical.Dispose();
            _horizontal.Dispose();
            _corner.Dispose();
        }

        /// <summary>
        /// Hooks the owner's window procedure so that size, style, position and scroll messages,
        /// including ones that raise no WinForms event, also reach Sync.
        /// </summary>
        private sealed class ScrollWindow : NativeWindow
        {
            private const int WmSize = 0x0005;
            private const int WmWindowPosChanged = 0x0047;
            private const int WmStyleChanged = 0x007D;
            private const int WmNcCalcSize = 0x0085;
            private const int WmHScroll = 0x0114;
            private const int WmVScroll = 0x0115;
            private const int WmMouseWheel = 0x020A;
            private const int WmMouseHWheel = 0x020E;

            private readonly ScrollBarTheme _theme;

            internal ScrollWindow(ScrollBarTheme theme)
            {
                _theme = theme;
            }

            protected override void WndProc(ref Message m)
            {
                // Runs before the default handler, so the scroll-bar style bits are cleared before
                // the non-client area is sized.
                if (m.Msg == WmNcCalcSize) _theme.HideNative();
                base.WndProc(ref m);
                if (m.Msg == WmMouseWheel || m.Msg == WmMouseHWheel ||
                    m.Msg == WmHScroll || m.Msg == WmVScroll ||
                    m.Msg == WmSize || m.Msg == WmStyleChanged ||
                    m.Msg == WmWindowPosChanged || m.Msg == WmNcCalcSize)
                    _theme.Sync();
            }
        }
    }
}
