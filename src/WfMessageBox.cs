using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelreTo
{
    /// <summary>
    /// Themed replacement for MessageBox.Show with the same arguments. Only YesNo gives two
    /// buttons; every other MessageBoxButtons value gives a single OK.
    /// </summary>
    internal static class WfMessageBox
    {
        internal static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Form owner = Form.ActiveForm;
            // A disposed or hidden active form is not used as owner. Without an owner the dialog
            // centres on the screen and shows in the taskbar, so it can still be found.
            if (owner != null && (owner.IsDisposed || !owner.Visible)) owner = null;
            // ShowDialog only hides the form when it closes, so the using block is what releases
            // it.
            using (Form form = Create(text, caption, buttons, icon))
            {
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.ShowInTaskbar = owner == null;
                return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// The caller owns the returned form and must dispose it.
        /// </summary>
        internal static Form Create(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return new MessageForm(text, caption, buttons, icon);
        }

        private sealed class MessageForm : Form
        {
            private readonly WfCard _card;
            private readonly Label _message;
            private readonly WfButton[] _buttons;
            private readonly MessageBoxIcon _icon;
            private readonly Font _font;
            private bool _arranging;

            internal MessageForm(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
            {
                _icon = icon;
                Text = caption;
                // Kept in _font so that Dispose can release the font this form created.
                Font = _font = new Font("Segoe UI", 9.5F);
                AutoScaleMode = AutoScaleMode.Dpi;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                _card = new WfCard();
                _card.Paint += PaintIcon;
                // UseMnemonic false shows an & in the message as written. It matches NoPrefix in
                // the measuring in OnLayout.
                _message = new Label { Name = "MessageText", Text = text, AutoSize = false, UseMnemonic = false };
                _card.Controls.Add(_message);
                Controls.Add(_card);
                // Any language other than exactly "en" gets German captions.
                bool english = UiText.Language == "en";
                DialogResult[] results;
                switch (buttons)
                {
                    case MessageBoxButtons.YesNo: results = new[] { DialogResult.Yes, DialogResult.No }; break;
                    default: results = new[] { DialogResult.OK }; break;
                }
                WfButton[] created = new WfButton[results.Length];
                for (int i = 0; i < results.Length; i++)
                {
                    DialogResult result = results[i];
                    WfButton button = new WfButton { DialogResult = result, Text = Caption(result, english) };
                    if (result == DialogResult.Yes) button.Tag = "danger";
                    else if (result == DialogResult.OK) button.Tag = "primary";
                    if (result == DialogResult.OK) AcceptButton = button;
                    created[i] = button;
                    Controls.Add(button);
                }
                _buttons = created;
                // Escape answers No, or OK when there is no No button. A YesNo box therefore never
                // returns Yes from Escape.
                CancelButton = Find(DialogResult.No) ?? Find(DialogResult.OK);
                // Focus starts on No, and YesNo sets no AcceptButton, so a stray Enter does not
                // confirm the danger action.
                if (Find(DialogResult.No) != null) ActiveControl = Find(DialogResult.No);
                AppTheme.Apply(this);
                PerformLayout();
            }

            private static string Caption(DialogResult result, bool english)
            {
                switch (result)
                {
                    case DialogResult.Yes: return english ? "Yes" : "Ja";
                    case DialogResult.No: return english ? "No" : "Nein";
                    default: return "OK";
                }
            }

            private WfButton Find(DialogResult result)
            {
                return Array.Find(_buttons, button => button.DialogResult == result);
            }

            /// <summary>
            /// Design sizes assume a font height of 17. For example, with height 20, Scaled(16) =
            /// round(320 / 17f) = 19.
            /// </summary>
            private int Scaled(int value) { return (int)Math.Round(value * Font.Height / 17f); }

            /// <summary>
            /// With no icon, the icon column takes no width at all.
            /// </summary>
            private int IconSize { get { return _icon == MessageBoxIcon.None ? 0 : Scaled(32); } }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                // Runs after base.Dispose, so the child controls that inherit this font are
                // disposed first.
                if (disposing) _font.Dispose();
            }

            protected override void OnFontChanged(EventArgs e)
            {
                base.OnFontChanged(e);
                // Every Scaled size depends on Font.Height, so a font change needs a new layout.
                PerformLayout();
            }

            protected override void OnLayout(LayoutEventArgs levent)
            {
                base.OnLayout(levent);
                // Setting sizes below raises OnLayout again, and _arranging stops that recursion.
                // _buttons is still null during the layouts that Controls.Add triggers in the
                // constructor.
                if (_arranging || _buttons == null) return;
                _arranging = true;
                try
                {
                    int pad = Scaled(16), inner = Scaled(20), gap = Scaled(8);
                    int iconSpace = IconSize == 0 ? 0 : IconSize + Scaled(14);
                    TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix;
                    int labelWidth = Scaled(420);
                    Size text = TextRenderer.MeasureText(_message.Text, _message.Font, new Size(labelWidth, 0), flags);
                    // Text taller than 300 design pixels is measured once more at 720 wide. It is
                    // not widened further, so it can still be taller.
                    if (text.Height > Scaled(300))
                    {
                        labelWidth = Scaled(720);
                        text = TextRenderer.MeasureText(_message.Text, _message.Font, new Size(labelWidth, 0), flags);
                    }
                    _message.Width = labelWidth;
                    _message.Height = Math.Max(text.Height + 4, _message.PreferredHeight);
                    _message.Location = new Point(inner + iconSpace, inner);
                    _card.Bounds = new Rectangle(pad, pad, inner * 2 + iconSpace + labelWidth, inner * 2 + Math.Max(IconSize, _message.Height));
                    // Starting at -gap gives the widths plus one gap fewer than buttons. For
                    // example, two 96-wide buttons with gap 8 give -8 + 104 + 104 = 200.
                    int buttonHeight = Scaled(36), buttonsWidth = -gap;
                    foreach (WfButton button in _buttons)
                    {
                        button.Size = new Size(Math.Max(Scaled(96), TextRenderer.MeasureText(button.Text, Font).Width + Scaled(32)), buttonHeight);
                        buttonsWidth += button.Width + gap;
                    }
                    int width = Math.Max(_card.Width, buttonsWidth) + pad * 2;
                    int top = _card.Bottom + pad;
                    // Buttons are right-aligned, one pad in from the right edge.
                    int x = width - pad - buttonsWidth;
                    foreach (WfButton button in _buttons)
                    {
                        button.Location = new Point(x, top);
                        x += button.Width + gap;
                    }
                    Size client = new Size(width, top + buttonHeight + pad);
                    if (ClientSize != client) ClientSize = client;
                    Rectangle area = Screen.FromControl(this).WorkingArea;
                    // The window is only shrunk to the working area; it is not moved.
                    if (Width > area.Width || Height > area.Height) Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
                }
                finally { _arranging = false; }
            }

            private void PaintIcon(object sender, PaintEventArgs e)
            {
                int size = IconSize;
                if (size == 0) return;
                Color fill = AppTheme.Accent, mark = AppTheme.Background;
                string symbol = _icon == MessageBoxIcon.Question ? "?" : "i";
                if (_icon == MessageBoxIcon.Warning) { fill = Color.FromArgb(255, 177, 0); symbol = "!"; }
                else if (_icon == MessageBoxIcon.Error) { fill = Color.FromArgb(139, 70, 75); mark = Color.FromArgb(255, 205, 208); symbol = "×"; }
                // Same offset as the label's inner margin, so the icon lines up with the text's
                // top. Hand and Stop share Error's value and get the × mark. Asterisk and
                // Information get "i".
                Rectangle circle = new Rectangle(Scaled(20), Scaled(20), size, size);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (Brush brush = new SolidBrush(fill)) e.Graphics.FillEllipse(brush, circle);
                using (Font font = new Font(Font.FontFamily, Font.Size * 1.5f, FontStyle.Bold))
                    TextRenderer.DrawText(e.Graphics, symbol, font, circle, mark, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
