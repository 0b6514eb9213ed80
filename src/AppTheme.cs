/*
 * Holds a fixed dark palette and applies it to a WinForms control tree. Apply sets form colors and
 * the icon, hooks a title-bar request to handle creation, then hands the root to ApplyControl.
 * ApplyControl picks colors by control type and recurses through child controls and through
 * controls hosted inside tool strips. Tool strips get a renderer backed by a color table that
 * reads the same static palette. Standard buttons and input boxes get rounded regions that are
 * rebuilt on every resize, and buttons re-apply their palette whenever their enabled state
 * changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelreTo
{
    internal static class AppTheme
    {
        /// <summary>
        /// Shared palette. Color is a struct, so themed controls keep a copy taken when they are
        /// themed, while the renderer and color table read these fields again on each paint.
        /// </summary>
        internal static readonly Color Background = Color.FromArgb(18, 22, 25);
        internal static readonly Color Panel = Color.FromArgb(29, 34, 38);
        internal static readonly Color Surface = Color.FromArgb(35, 43, 48);
        internal static readonly Color Raised = Color.FromArgb(43, 50, 55);
        internal static readonly Color Input = Color.FromArgb(39, 47, 52);
        internal static readonly Color Border = Color.FromArgb(62, 73, 79);
        internal static readonly Color BorderStrong = Color.FromArgb(89, 102, 109);
        internal static readonly Color Text = Color.White;
        internal static readonly Color Muted = Color.FromArgb(190, 200, 205);
        internal static readonly Color Accent = Color.FromArgb(184, 225, 0);
        internal static readonly Color AccentLight = Color.FromArgb(205, 239, 73);
        internal static readonly Color Hover = Color.FromArgb(70, 81, 88);
        internal static readonly Color Pressed = Color.FromArgb(82, 96, 103);
        internal static readonly Color Disabled = Color.FromArgb(31, 38, 42);
        internal static readonly Color DisabledText = Color.FromArgb(122, 134, 140);
        /// <summary>
        /// Filled on the first successful extraction; it stays null if extraction failed, so later
        /// reads try again.
        /// </summary>
        private static Icon _applicationIcon;
        /// <summary>
        /// Used only by ApplyDarkTitleBar, which treats a nonzero return as failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        /// <summary>
        /// Extracts the icon associated with the running executable and caches it. Any exception is
        /// swallowed, and the stock application icon is returned when nothing was obtained; that
        /// fallback is not cached.
        /// </summary>
        internal static Icon ApplicationIcon
        {
            get
            {
                if (_applicationIcon == null)
                {
                    try { _applicationIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                    catch { }
                }
                return _applicationIcon ?? SystemIcons.Application;
            }
        }

        /// <summary>
        /// Themes a form or any control subtree. For a form, the title-bar call is subscribed to
        /// HandleCreated so it runs again if the handle is recreated, and it is also called at once
        /// when a handle already exists, because HandleCreated will not fire for that handle. Each
        /// call to Apply adds its subscriptions again.
        /// </summary>
        internal static void Apply(Control root)
        {
            var form = root as Form;
            if (form != null)
            {
                form.BackColor = Background;
                form.ForeColor = Text;
                form.Icon = ApplicationIcon;
                form.HandleCreated += delegate { ApplyDarkTitleBar(form); };
                if (form.IsHandleCreated) ApplyDarkTitleBar(form);
            }
            ApplyControl(root);
        }

        /// <summary>
        /// Sets attribute 20 to 1, and only if that call returns nonzero retries with attribute 19.
        /// A missing DLL or entry point is caught so theming carries on; other exceptions
        /// propagate.
        /// </summary>
        private static void ApplyDarkTitleBar(Form form)
        {
            try
            {
                int enabled = 1;
                if (DwmSetWindowAttribute(form.Handle, 20, ref enabled, sizeof(int)) != 0)
                    DwmSetWindowAttribute(form.Handle, 19, ref enabled, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// Draws strip borders as a single bottom line and paints ToolStripButton backgrounds as
        /// rounded shapes. All other items fall through to the professional renderer with the dark
        /// color table.
        /// </summary>
        private sealed class DarkToolStripRenderer : ToolStripProfessionalRenderer
        {
            internal DarkToolStripRenderer()
                : base(new DarkColorTable())
            {
                RoundedEdges = false;
            }

            /// <summary>
            /// Replaces the default border with one line on the last pixel row; on a 42-pixel strip
            /// it lands at y = 41.
            /// </summary>
            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
                using (Pen pen = new Pen(Border))
                    e.Graphics.DrawLine(pen, 0, e.ToolStrip.Height - 1, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
            }

            protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
            {
                ToolStripButton button = e.Item as ToolStripButton;
                if (button == null) { base.OnRenderButtonBackground(e); return; }
                // Inset one pixel at the top and two at the bottom and one pixel narrower, so the
                // one-pixel outline stays inside the item. A 40x32 button gives (0, 1, 39, 29).
                Rectangle rect = new Rectangle(0, 1, e.Item.Width - 1, e.Item.Height - 3);
                // Precedence for the fill: disabled over pressed, pressed over checked or hovered,
                // and Raised at rest. The outline tests Checked first, so a checked button keeps
                // the Accent outline even when disabled.
                Color fill = !button.Enabled ? Disabled : button.Pressed ? Pressed : (button.Checked || button.Selected) ? Hover : Raised;
                Color outline = button.Checked ? Accent : (button.Enabled ? BorderStrong : Border);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = RoundedGeometry.Path(rect, 5))
                using (Brush brush = new SolidBrush(fill))
                using (Pen pen = new Pen(outline))
                {
                    e.Graphics.FillPath(brush, path);
                    e.Graphics.DrawPath(pen, path);
                }
            }
        }

        /// <summary>
        /// Every gradient collapses to a flat color by returning the same value for begin, middle
        /// and end. Hover, pressed and checked states map onto the palette's Hover, Pressed and
        /// Accent entries.
        /// </summary>
        private sealed class DarkColorTable : ProfessionalColorTable
        {
            public override Color ToolStripGradientBegin { get { return Panel; } }
            public override Color ToolStripGradientMiddle { get { return Panel; } }
            public override Color ToolStripGradientEnd { get { return Panel; } }
            public override Color MenuStripGradientBegin { get { return Panel; } }
            public override Color MenuStripGradientEnd { get { return Panel; } }
            public override Color StatusStripGradientBegin { get { return Panel; } }
            public override Color StatusStripGradientEnd { get { return Panel; } }
            public override Color ToolStripBorder { get { return Border; } }
            public override Color ToolStripDropDownBackground { get { return Panel; } }
            public override Color ImageMarginGradientBegin { get { return Panel; } }
            public override Color ImageMarginGradientMiddle { get { return Panel; } }
            public override Color ImageMarginGradientEnd { get { return Panel; } }
            public override Color MenuItemSelected { get { return Hover; } }
            public override Color MenuItemBorder { get { return Accent; } }
            public override Color CheckBackground { get { return Accent; } }
            public override Color CheckSelectedBackground { get { return Accent; } }
            public override Color CheckPressedBackground { get { return Accent; } }
            public override Color ButtonSelectedHighlight { get { return Hover; } }
            public override Color ButtonSelectedBorder { get { return Accent; } }
            public override Color ButtonSelectedGradientBegin { get { return Hover; } }
            public override Color ButtonSelectedGradientMiddle { get { return Hover; } }
            public override Color ButtonSelectedGradientEnd { get { return Hover; } }
            public override Color ButtonPressedGradientBegin { get { return Pressed; } }
            public override Color ButtonPressedGradientMiddle { get { return Pressed; } }
            public override Color ButtonPressedGradientEnd { get { return Pressed; } }
            public override Color ButtonCheckedGradientBegin { get { return Pressed; } }
            public override Color ButtonCheckedGradientMiddle { get { return Pressed; } }
            public override Color ButtonCheckedGradientEnd { get { return Pressed; } }
            public override Color SeparatorDark { get { return BorderStrong; } }
            public override Color SeparatorLight { get { return Border; } }
        }

        /// <summary>
        /// Themes one control by type, attaches scroll bar theming, then recurses into its
        /// children. The type tests run in order and the first match wins, so a control matching
        /// several tests gets only the first branch. Reordering the branches changes which colors
        /// such controls get.
        /// </summary>
        private static void ApplyControl(Control control)
        {
            ToolStrip strip = control as ToolStrip;
            if (strip != null)
            {
                strip.BackColor = Panel;
                strip.ForeColor = Text;
                strip.Renderer = new DarkToolStripRenderer();
                // Native item tooltips are switched off and replaced by a WfToolTip driven by
                // MouseMove. This runs only while ShowItemToolTips is still on, so theming a strip
                // a second time does not add another tooltip.
                if (strip.ShowItemToolTips)
                {
                    strip.ShowItemToolTips = false;
                    WfToolTip tip = new WfToolTip();
                    // Captured by the handler so SetToolTip is called only when the text under the
                    // pointer changes. It is empty when no item is under the pointer.
                    string current = "";
                    strip.MouseMove += delegate(object sender, MouseEventArgs e)
                    {
                        ToolStripItem item = strip.GetItemAt(e.Location);
                        string next = item == null ? "" : item.ToolTipText;
                        if (next != current) { current = next; tip.SetToolTip(strip, next); }
                    };
                    strip.Disposed += delegate { tip.Dispose(); };
                }
                // Status strips keep their own padding and height. Other strips get 5 pixels of
                // padding and a height of at least 42 pixels.
                if (!(strip is StatusStrip))
                {
                    strip.Padding = new Padding(5);
                    strip.MinimumSize = new Size(0, 42);
                }
                // Only items present now are themed, and ForeColor reflects Enabled only at this
                // moment. Hosted controls go through the same recursion.
                foreach (ToolStripItem item in strip.Items)
                {
                    item.BackColor = Panel;
                    item.ForeColor = item.Enabled ? Text : DisabledText;
                    if (item is ToolStripButton) item.Margin = new Padding(2, 0, 2, 0);
                    ToolStripControlHost host = item as ToolStripControlHost;
                    if (host != null) ApplyControl(host.Control);
                }
            }
            else if (control is TextBoxBase || control is NumericUpDown)
            {
                control.BackColor = Input;
                control.ForeColor = Text;
                TextBoxBase text = control as TextBoxBase;
                // WfTextBox gets no border and no rounded region. Other text boxes get a
                // single-line border and a 5-pixel rounded region. NumericUpDown is not a
                // TextBoxBase, so it gets colors and rounding only.
                if (text != null) text.BorderStyle = control is WfTextBox ? BorderStyle.None : BorderStyle.FixedSingle;
                if (!(control is WfTextBox)) Round(control, 5);
            }
            else if (control is ComboBox)
            {
                ComboBox combo = (ComboBox)control;
                combo.BackColor = Input;
                combo.ForeColor = Text;
                combo.FlatStyle = FlatStyle.Flat;
                // Only combos still drawn by the system switch to owner drawing. Combos that
                // already draw themselves keep their own handlers, and a combo themed twice does
                // not get DrawComboItem attached a second time.
                if (combo.DrawMode == DrawMode.Normal)
                {
                    combo.DrawMode = DrawMode.OwnerDrawFixed;
                    combo.DrawItem += DrawComboItem;
                }
                if (!(combo is WfComboBox)) Round(control, 5);
            }
            else if (control is WfButton)
            {
                // Recursion themes parents before children, so this reads the parent's
                // already-themed background; with no parent it falls back to Panel.
                control.BackColor = control.Parent == null ? Panel : control.Parent.BackColor;
                control.ForeColor = control.Enabled ? Text : DisabledText;
            }
            else if (control is Button)
            {
                Button button = (Button)control;
                // The Tag string picks the palette, compared case-insensitively: "primary",
                // "danger", or anything else, including null or a non-string Tag, for the default
                // look.
                string role = button.Tag as string;
                button.UseVisualStyleBackColor = false;
                button.FlatStyle = FlatStyle.Flat;
                ApplyButtonPalette(button, role);
                button.FlatAppearance.BorderSize = 1;
                // Keeps the colors in step with later enable or disable changes.
                button.EnabledChanged += ButtonEnabledChanged;
                Round(button, 6);
            }
            else if (control is WfCard)
            {
                control.BackColor = Color.Transparent;
                control.ForeColor = Text;
            }
            else if (control is WfStatusChip)
            {
                control.BackColor = Color.Transparent;
                control.ForeColor = Text;
            }
            else if (control is WfCheckBox || control is WfRadioButton || control is WfTrackBar)
            {
                control.BackColor = control.Parent == null ? Panel : control.Parent.BackColor;
                control.ForeColor = control.Enabled ? Text : DisabledText;
            }
            else if (control is Label || control is LinkLabel)
            {
                control.BackColor = Color.Transparent;
                control.ForeColor = control.Enabled ? Text : DisabledText;
            }
            else if (control is LocalVehicleHudPanel)
            {
                control.BackColor = Color.Transparent;
                control.ForeColor = Text;
            }
            else if (control is Panel || control is GroupBox || control is UserControl)
            {
                // Containers whose Tag is a LayerClass keep their own background; only the
                // foreground is forced.
                if (!(control.Tag is LayerClass)) control.BackColor = Panel;
                control.ForeColor = Text;
            }
            else if (!(control is PictureBox) && !(control is MapCanvas))
            {
                // Catch-all for the remaining types. A root Form passed to Apply reaches this
                // branch and gets Background again.
                control.BackColor = control is Form ? Background : Surface;
                control.ForeColor = Text;
            }
            // Runs for every control regardless of branch, before its children are visited.
            ScrollBarTheme.Attach(control);
            foreach (Control child in control.Controls) ApplyControl(child);
        }

        /// <summary>
        /// Clips the control to a rounded rectangle and rebuilds the clip on every resize; a 100x30
        /// control gets a path spanning (0, 0, 99, 29). Controls smaller than 2x2 keep their
        /// current region. The old Region is disposed only after the new one is assigned.
        /// </summary>
        private static void Round(Control control, int radius) { Action apply = delegate { if (control.Width >= 2 && control.Height >= 2) using (GraphicsPath path = RoundedGeometry.Path(new Rectangle(0, 0, control.Width - 1, control.Height - 1), radius)) { Region previous = control.Region; control.Region = new Region(path); if (previous != null) previous.Dispose(); } }; apply(); control.Resize += delegate { apply(); }; }
        /// <summary>
        /// Re-reads Tag on each change, so a role changed through Tag takes effect at the next
        /// enable or disable.
        /// </summary>
        private static void ButtonEnabledChanged(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            ApplyButtonPalette(button, button.Tag as string);
        }

        /// <summary>
        /// Disabled overrides every role. The hover and press colors go through FlatAppearance,
        /// which takes effect because ApplyControl set FlatStyle.Flat. Only the default role sets
        /// CheckedBackColor.
        /// </summary>
        private static void ApplyButtonPalette(Button button, string role)
        {
            if (!button.Enabled)
            {
                button.BackColor = Disabled;
                button.ForeColor = DisabledText;
                button.FlatAppearance.BorderColor = Border;
                button.FlatAppearance.MouseOverBackColor = Disabled;
                button.FlatAppearance.MouseDownBackColor = Disabled;
                return;
            }
            if (string.Equals(role, "primary", StringComparison.OrdinalIgnoreCase))
            {
                button.BackColor = Accent;
                button.ForeColor = Background;
                button.FlatAppearance.BorderColor = Accent;
                button.FlatAppearance.MouseOverBackColor = AccentLight;
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(155, 196, 0);
            }
            else if (string.Equals(role, "danger", StringComparison.OrdinalIgnoreCase))
            {
                button.BackColor = Color.FromArgb(74, 39, 42);
                button.ForeColor = Color.FromArgb(255, 205, 208);
                button.FlatAppearance.BorderColor = Color.FromArgb(139, 70, 75);
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(96, 47, 51);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(112, 52, 57);
            }
            else
            {
                button.BackColor = Raised;
                button.ForeColor = Text;
                button.FlatAppearance.BorderColor = BorderStrong;
                button.FlatAppearance.MouseOverBackColor = Hover;
                button.FlatAppearance.MouseDownBackColor = Pressed;
                button.FlatAppearance.CheckedBackColor = Pressed;
            }
        }

        /// <summary>
        /// Selected rows are filled with Hover and all other rows with Input. A negative index
        /// draws the combo's Text instead of an item. The text is vertically centered and ends in
        /// an ellipsis when it is too long.
        /// </summary>
        private static void DrawComboItem(object sender, DrawItemEventArgs e)
        {
            ComboBox combo = (ComboBox)sender;
            Color background = (e.State & DrawItemState.Selected) != 0 ? Hover : Input;
            using (Brush brush = new SolidBrush(background)) e.Graphics.FillRectangle(brush, e.Bounds);
            string item = e.Index >= 0 ? combo.GetItemText(combo.Items[e.Index]) : combo.Text;
            TextRenderer.DrawText(e.Graphics, item, combo.Font, e.Bounds, Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
        }
    }
}
