/*
 * Stacks a tool strip above a wrapping map toolbar inside a top-docked panel and sizes the panel
 * to their combined height. Size, layout, visibility and text changes on the children call
 * PerformLayout. OnLayout then gives hosted controls and buttons the strip's font and one shared
 * row height before placing the strip at the top and the map toolbar beneath it. The file also
 * declares enums for marker kinds and hub pairing failure kinds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelreTo
{
    internal enum MarkerKind
    {
        LocalPlayer,
        OtherPlayer,
        Vehicle
    }

    internal sealed class ToolbarHeader : Panel
    {
        private readonly ToolStrip _top;
        private readonly WrappingMapToolbar _map;
        /// <summary>
        /// Re-entry guard: setting child bounds and this panel's Height raise layout again, and
        /// those nested calls return at once while this is true.
        /// </summary>
        private bool _arranging;
        /// <summary>
        /// When true the strip gets zero height and the map toolbar moves to the top; setting it
        /// does not itself request a layout.
        /// </summary>
        internal bool TopHidden;

        public ToolbarHeader(ToolStrip top, WrappingMapToolbar map)
        {
            _top = top;
            _map = map;
            // The layout style is saved before Dock is cleared and written back afterwards, so it
            // stays as the caller set it.
            ToolStripLayoutStyle layoutStyle = _top.LayoutStyle;
            _top.SuspendLayout();
            _top.Dock = DockStyle.None;
            _top.LayoutStyle = layoutStyle;
            _top.ResumeLayout();
            _map.Dock = DockStyle.None;
            Controls.Add(_top);
            Controls.Add(_map);
            Dock = DockStyle.Top;
            BackColor = AppTheme.Panel;
            _top.SizeChanged += delegate { PerformLayout(); };
            _top.Layout += delegate { PerformLayout(); };
            _map.SizeChanged += delegate { PerformLayout(); };
            _top.VisibleChanged += delegate { PerformLayout(); };
            // Only items and child controls present now get these handlers; ones added later do
            // not trigger a relayout.
            foreach (ToolStripItem item in _top.Items) item.TextChanged += delegate { PerformLayout(); };
            foreach (Control child in _map.Controls) child.TextChanged += delegate { PerformLayout(); };
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            if (_arranging) return;
            _arranging = true;
            try
            {
                // Baseline row height, e.g. "Mg" measuring 15 px gives 25, then raised to the
                // tallest hosted control.
                int compactHeight = TextRenderer.MeasureText("Mg", _top.Font).Height + 10;
                foreach (ToolStripItem item in _top.Items)
                {
                    ToolStripControlHost host = item as ToolStripControlHost;
                    if (host == null) continue;
                    if (!host.Control.Font.Equals(_top.Font)) host.Control.Font = _top.Font;
                    ComboBox combo = host.Control as ComboBox;
                    if (combo != null)
                    {
                        // For example, 15 + 4 gives 19, and the floor is 18.
                        int itemHeight = Math.Max(18, TextRenderer.MeasureText("Mg", _top.Font).Height + 4);
                        if (combo.ItemHeight != itemHeight) combo.ItemHeight = itemHeight;
                        compactHeight = Math.Max(compactHeight, combo.Height);
                    }
                    else compactHeight = Math.Max(compactHeight, host.Control.Height);
                }
                foreach (ToolStripItem item in _top.Items)
                {
                    ToolStripControlHost host = item as ToolStripControlHost;
                    if (host != null)
                    {
                        host.AutoSize = false;
                        host.Padding = Padding.Empty;
                        // Combo boxes are not given a height here; other hosted controls are
                        // stretched to the shared row height, and each host is 3 px taller.
                        if (!(host.Control is ComboBox) && host.Control.Height != compactHeight) host.Control.Height = compactHeight;
                        Size controlSize = new Size(host.Control.Width, compactHeight + 3);
                        if (host.Size != controlSize) host.Size = controlSize;
                    }
                    else if (item is ToolStripButton)
                    {
                        item.AutoSize = false;
                        // Width is the text width plus 12, but at least 28 px.
                        item.Size = new Size(Math.Max(28, TextRenderer.MeasureText(item.Text, _top.Font).Width + 12), compactHeight + 3);
                    }
                }
                _top.Width = ClientSize.Width;
                // Preferred height is measured at the current width, so wrapped rows count, but
                // never below MinimumSize.
                int topHeight = TopHidden ? 0 : Math.Max(_top.MinimumSize.Height, _top.GetPreferredSize(new Size(ClientSize.Width, 0)).Height);
                _top.Bounds = new Rectangle(0, 0, ClientSize.Width, topHeight);
                _top.PerformLayout();
                _map.Location = new Point(0, topHeight);
                _map.Width = ClientSize.Width;
                _map.PerformLayout();
                // Changing Height re-enters OnLayout, which the guard turns away.
                int height = topHeight + _map.Height;
                if (Height != height) Height = height;
            }
            finally { _arranging = false; }
            base.OnLayout(e);
        }
    }

    internal enum HubPairFailureKind
    {
        Network,
        Rejected,
        Server,
        InvalidResponse
    }
}
