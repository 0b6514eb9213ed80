/*
 * Provides a filter button whose drop-down shows a panel of check boxes, with optional "all" and
 * "own" shortcut buttons, in a rounded popup. FilterDropdown builds the button and the popup body
 * once. Each click measures and sizes the items, splits them into columns when they'd be taller
 * than the screen's working area, sizes the host and popup, and shows the popup below or above the
 * button. RoundedFilterPopup clips itself to a rounded shape and draws its outline, while
 * RoundedPopupRenderer fills the background and draws no border. The owner supplies Summary,
 * SelectAll, SelectOwn and HasOwn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BelreTo
{
    internal sealed class RoundedFilterPopup : ToolStripDropDown
    {
        /// <summary>
        /// On each resize, sets the window region to a rounded rectangle of radius 8 and disposes
        /// the previous region only after the new one is set. Sizes under 16 px keep the old
        /// region.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (Width < 16 || Height < 16) return;
            using (GraphicsPath path = RoundedGeometry.Path(new Rectangle(0, 0, Width, Height), 8))
            {
                Region old = Region, next = new Region(path);
                Region = next;
                if (old != null) old.Dispose();
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The outline is inset by one pixel and drawn within Width-3 by Height-3, so the
            // antialiased pen stays inside the clipped region.
            using (GraphicsPath path = RoundedGeometry.Path(new Rectangle(1, 1, Width - 3, Height - 3), 8))
                using (Pen pen = new Pen(AppTheme.BorderStrong)) e.Graphics.DrawPath(pen, path);
        }
    }

    internal sealed class RoundedPopupRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (SolidBrush brush = new SolidBrush(AppTheme.Panel))
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        /// <summary>
        /// Left empty so no default border is drawn over the popup's rounded outline.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }
    }

    internal sealed class FilterDropdown : UserControl
    {
        internal readonly FlowLayoutPanel Items;
        private readonly Button _button;
        private readonly ToolStripDropDown _popup;
        private readonly ToolStripControlHost _host;
        private readonly Control _body;
        /// <summary>
        /// Summary supplies the button text, and SelectAll and SelectOwn run the shortcut actions.
        /// The own button shows only when HasOwn is true and SelectOwn is set.
        /// </summary>
        internal Func<string> Summary;
        internal Action SelectAll, SelectOwn;
        internal bool HasOwn;
        private readonly Button _own;

        internal FilterDropdown(string title, FlowLayoutPanel items)
        {
            Width = 215; Height = 39; Margin = new Padding(3);
            Controls.Add(new Label { Text = title, AutoSize = false, Size = new Size(75, 34), Location = new Point(0, 3), TextAlign = ContentAlignment.MiddleLeft });
            _button = new WfButton { UseMnemonic = false, Width = 135, Height = 32, Location = new Point(77, 3), TextAlign = ContentAlignment.MiddleLeft };
            // With no title, the label is hidden and the control shrinks to a bare 120 by 28
            // button.
            if (string.IsNullOrEmpty(title))
            {
                Controls[0].Visible = false; _button.Location = Point.Empty; _button.Width = 120; _button.Height = 28; Width = 120; Height = 28;
            }
            Controls.Add(_button);
            Items = items; Items.Padding = new Padding(4); Items.Width = 330; Items.Margin = Padding.Empty;
            Panel body = new Panel { AutoScroll = false, BackColor = AppTheme.Panel, ForeColor = AppTheme.Text };
            FlowLayoutPanel shortcuts = new FlowLayoutPanel { Height = 34, Margin = Padding.Empty, WrapContents = false };
            WfButton all = new WfButton { Text = UiText.Get("filterAll"), Width = 75, Height = 28 };
            _own = new WfButton { Text = UiText.Get("filterOwn"), Width = 142, Height = 28 };
            // After a shortcut runs, the summary is refreshed so the button text follows the new
            // selection.
            all.Click += delegate { if (SelectAll != null) SelectAll(); UpdateSummary(); };
            _own.Click += delegate { if (SelectOwn != null) SelectOwn(); UpdateSummary(); };
            shortcuts.Controls.Add(all); shortcuts.Controls.Add(_own); body.Controls.Add(shortcuts);
            body.Controls.Add(Items);
            // AutoSize is off because the size is set by hand on every open.
            _popup = new RoundedFilterPopup { Renderer = new RoundedPopupRenderer(), Padding = new Padding(6), AutoClose = true, AutoSize = false, BackColor = AppTheme.Panel };
            _body = body;
            _host = new ToolStripControlHost(body) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false };
            _popup.Items.Add(_host);
            // A click on the button while the popup is open would otherwise auto-close it and then
            // reopen it through the button's Click. Cancelling that close lets the Click handler
            // close the popup instead.
            _popup.Closing += (s, e) => { if (e.CloseReason == ToolStripDropDownCloseReason.AppClicked && _button.ClientRectangle.Contains(_button.PointToClient(Cursor.Position))) e.Cancel = true; };
            _button.Click += delegate
            {
                if (_popup.Visible) { _popup.Close(); return; }
                // Shortcut visibility is re-evaluated on every open because the delegates and
                // HasOwn can change after construction.
                _own.Visible = HasOwn && SelectOwn != null; shortcuts.Visible = SelectAll != null;
                body.Font = _button.Font; _popup.Font = _button.Font;
                Rectangle workingArea = Screen.FromControl(_button).WorkingArea;
                // Minimum width reserved for the shortcut row: 230 with both buttons, 85 with only
                // "all", and 0 without shortcuts.
                int fixedWidth = SelectAll == null ? 0 : (HasOwn && SelectOwn != null ? 230 : 85);
                int itemWidth = fixedWidth;
                foreach (Control target in Items.Controls)
                {
                    WfCheckBox check = target as WfCheckBox;
                    int swatchWidth = check != null && check.FarmSwatch != null ? 43 : 27;
                    // Each item needs its single-line text width plus 43 px with a farm swatch or
                    // 27 px without, plus 14.
                    itemWidth = Math.Max(itemWidth, TextRenderer.MeasureText(target.Text, target.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix).Width + swatchWidth + 14);
                }
                // Clamped between 130 and the working-area width minus 24, and never below 130. On
                // a 1920 px wide area the cap is 1896.
                itemWidth = Math.Min(Math.Max(130, itemWidth), Math.Max(130, workingArea.Width - 24));
                int contentHeight = Items.Padding.Vertical, top = SelectAll == null ? 4 : 38;
                Items.SuspendLayout();
                Items.AutoSize = false; Items.WrapContents = false; Items.MaximumSize = Size.Empty; Items.Width = itemWidth;
                foreach (Control target in Items.Controls)
                {
                    WfCheckBox check = target as WfCheckBox; if (check != null) { check.WrapText = true; check.UseMnemonic = false; }
                    target.AutoSize = false; target.MaximumSize = Size.Empty; target.MinimumSize = Size.Empty;
                    int swatchWidth = check != null && check.FarmSwatch != null ? 43 : 27;
                    target.Width = itemWidth - Items.Padding.Horizontal - target.Margin.Horizontal;
                    // Height follows the wrapped text at the item width minus the swatch area,
                    // with a minimum of 22 px.
                    target.Height = Math.Max(22, TextRenderer.MeasureText(target.Text, target.Font, new Size(Math.Max(1, target.Width - swatchWidth), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 4);
                    contentHeight += target.Height + target.Margin.Vertical;
                }
                // Each column must fit in the working-area height below the shortcut row. For
                // contentHeight 2000 and columnHeight 1000, two columns are used and the panel
                // widens to twice itemWidth.
                int columnHeight = Math.Max(80, workingArea.Height - top - 16);
                int columns = Math.Max(1, (int)Math.Ceiling(contentHeight / (double)columnHeight));
                if (columns > 1) { Items.WrapContents = true; Items.Height = columnHeight; Items.Width = itemWidth * columns; }
                else Items.Height = contentHeight;
                Items.Location = new Point(4, top); Items.ResumeLayout(true);
                int contentRight = Items.Padding.Left, contentBottom = Items.Padding.Top;
                // After layout, the actual child bounds set the final panel size, since wrapping
                // may place items differently from the estimate.
                foreach (Control target in Items.Controls)
                {
                    contentRight = Math.Max(contentRight, target.Right + target.Margin.Right);
                    contentBottom = Math.Max(contentBottom, target.Bottom + target.Margin.Bottom);
                }
                Items.Size = new Size(Math.Max(itemWidth, contentRight + Items.Padding.Right), contentBottom + Items.Padding.Bottom);
                shortcuts.SetBounds(4, 2, Items.Width, 34);
                body.Size = new Size(Items.Width + 8, Items.Bottom + 4);
                // The popup is 12 px larger than the body to cover its 6 px padding on each side.
                _host.Size = body.Size; _popup.Size = new Size(body.Width + 12, body.Height + 12);
                Point location = _button.PointToScreen(new Point(0, _button.Height));
                // The popup's left edge is kept inside the working area horizontally.
                int popupLeft = Math.Max(workingArea.Left, Math.Min(location.X, workingArea.Right - _popup.Width));
                int popupTop = location.Y;
                // If the popup would run past the bottom, it opens above the button instead, and
                // is then clamped to the working area.
                if (popupTop + _popup.Height > workingArea.Bottom)
                    popupTop = _button.PointToScreen(Point.Empty).Y - _popup.Height;
                popupTop = Math.Max(workingArea.Top, Math.Min(popupTop, workingArea.Bottom - _popup.Height));
                using (GraphicsPath path = RoundedGeometry.Path(new Rectangle(0, 0, _popup.Width, _popup.Height), 8))
                {
                    Region old = _popup.Region, next = new Region(path);
                    _popup.Region = next;
                    if (old != null) old.Dispose();
                }
                _popup.Show(new Point(popupLeft, popupTop));
                // Layout and repaint are forced right after showing, so the resized content draws
                // at once.
                _popup.PerformLayout(); _popup.Invalidate(true); _popup.Update();
            };
            UpdateSummary();
        }

        /// <summary>
        /// The popup body isn't a child of this control, so it is passed to UiText.Reapply on its
        /// own before the summary is rebuilt.
        /// </summary>
        internal void ReapplyMenu(string previous) { UiText.Reapply(_body, previous); UpdateSummary(); }
        internal void UpdateSummary() { _button.Text = (Summary == null ? UiText.Get("filterAll") : Summary()) + "  ▾"; }
        /// <summary>
        /// Returns the empty text when the panel has no check boxes and the allKey text when every
        /// box is checked. When exactly one box is checked it returns that box's text; otherwise it
        /// returns the count formatted with countKey, including a count of zero.
        /// </summary>
        internal static string CheckedSummary(FlowLayoutPanel panel, string allKey, string countKey)
        {
            CheckBox[] boxes = panel.Controls.OfType<CheckBox>().ToArray();
            int checkedCount = boxes.Count(x => x.Checked);
            if (boxes.Length == 0) return UiText.Get("filterEmpty");
            if (checkedCount == boxes.Length) return UiText.Get(allKey);
            return checkedCount == 1 ? boxes.First(x => x.Checked).Text : UiText.Format(countKey, checkedCount);
        }

        /// <summary>
        /// _popup isn't in this control's Controls collection, so it is disposed here explicitly.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _popup.Dispose();
            base.Dispose(disposing);
        }
    }
}
