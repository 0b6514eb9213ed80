/*
 * Builds the help and welcome dialogs from localized text blocks. Each form lays itself out in
 * OnLayout, scaling its fixed pixel sizes by HelpWindow.Scale of its font. It fills a
 * HelpScrollPanel through SetBlocks, which turns each HelpBlock into a word-wrapped label on one
 * card. When a form is shown, HelpWindow.Fit shrinks and moves it into the working area of its
 * screen, and PerformLayout then reflows the content. WelcomeForm saves the hide choice to the
 * config before closing and can raise OpenHelpRequested so the caller opens help.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace BelreTo
{
    internal sealed class HelpForm : Form
    {
        /// <summary>
        /// Index into Topics of the topic now shown, always clamped by SelectTopic to 0 through
        /// Topics.Length - 1.
        /// </summary>
        internal int SelectedTopic { get; private set; }
        /// <summary>
        /// Order matters: SelectTopic treats index 0 as getting started and index 5 as about, and
        /// each key also names a button and its label text.
        /// </summary>
        internal static readonly string[] Topics = { "helpGettingStarted", "helpLocal", "helpHub", "helpLiveLink", "helpDedi", "helpAbout" };
        private readonly Panel _navigation;
        private readonly HelpScrollPanel _text;
        private readonly WfButton[] _topics;
        private readonly WfButton _website;
        private readonly Panel _footer;
        private readonly WfButton _close;

        public HelpForm()
        {
            Name = "HelpForm";
            Text = UiText.Get("helpTitle");
            Font = new Font("Segoe UI", 9.5f);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(980, 680);
            MinimumSize = new Size(620, 400);
            ShowInTaskbar = false;
            MinimizeBox = false;
            // Controls are added as text, navigation, footer, so docking handles the footer first
            // across the full bottom, then navigation on the left above it, and the text fills the
            // rest.
            _navigation = new Panel { Name = "HelpNavigation", Dock = DockStyle.Left, Width = 224, AutoScroll = true };
            _text = new HelpScrollPanel { Name = "HelpContent", Dock = DockStyle.Fill };
            _footer = new Panel { Dock = DockStyle.Bottom, Height = 64 };
            _close = new WfButton { Name = "HelpClose", Text = UiText.Get("helpClose"), DialogResult = DialogResult.Cancel };
            _close.Click += delegate { Close(); };
            _website = new WfButton { Name = "HelpWebsite", Text = UiText.Get("helpWebsite"), Visible = false };
            _website.Click += delegate
            {
                try { Process.Start("https://www.mapcompanion.example"); }
                catch (Exception ex) { AppLog.Write("Website konnte nicht geöffnet werden: " + ex.Message); }
            };
            _footer.Controls.Add(_close);
            _footer.Controls.Add(_website);
            CancelButton = _close;
            _topics = new WfButton[Topics.Length];
            for (int i = 0; i < Topics.Length; i++)
            {
                // Copies the loop variable so each click handler keeps its own index.
                int topic = i;
                WfButton button = new WfButton { Name = Topics[i], Text = UiText.Get(Topics[i]), AccessibleName = UiText.Get(Topics[i]) };
                button.Click += delegate { SelectTopic(topic); };
                _topics[i] = button;
                _navigation.Controls.Add(button);
            }
            Controls.Add(_text);
            Controls.Add(_navigation);
            Controls.Add(_footer);
            AppTheme.Apply(this);
            // Fills the content before the form is shown, so it never opens empty.
            SelectTopic(0);
            Shown += delegate { HelpWindow.Fit(this); PerformLayout(); };
        }

        internal void SelectTopic(int index)
        {
            // Out-of-range input is clamped rather than rejected, so 9 shows the about topic (5)
            // and -1 shows getting started (0).
            SelectedTopic = Math.Max(0, Math.Min(Topics.Length - 1, index));
            System.Collections.Generic.List<HelpBlock> blocks = new System.Collections.Generic.List<HelpBlock>
            {
                new HelpBlock(Topics[SelectedTopic], true)
            };
            // Getting started adds sections in pairs: a heading from the key and body text from
            // the key with "Text" appended.
            if (SelectedTopic == 0)
            {
                blocks.Add(new HelpBlock("helpGettingStartedText"));
                blocks.Add(new HelpBlock("helpHud", true));
                blocks.Add(new HelpBlock("helpHudText"));
                blocks.Add(new HelpBlock("helpProperties", true));
                blocks.Add(new HelpBlock("helpPropertiesText"));
                string[] keys = { "helpMarkers", "helpBales", "helpPois", "helpFollow", "helpGps" };
                foreach (string key in keys)
                {
                    blocks.Add(new HelpBlock(key, true));
                    blocks.Add(new HelpBlock(key + "Text"));
                }
            }
            else if (SelectedTopic == 5)
            {
                blocks.Add(new HelpBlock("helpAboutText"));
                // A block with no key and literal text; ToString(3) gives major.minor.build of the
                // running assembly.
                blocks.Add(new HelpBlock(null, false, UiText.Format("helpVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString(3))));
                blocks.Add(new HelpBlock("helpGameCredit"));
            }
            else
            {
                blocks.Add(new HelpBlock(Topics[SelectedTopic] + "Text"));
            }
            _text.SetBlocks(blocks);
            // The extra website button belongs only to the about topic.
            _website.Visible = SelectedTopic == 5;
            for (int i = 0; i < _topics.Length; i++)
            {
                // Only the selected button gets the "primary" tag and all others are cleared;
                // Invalidate makes each button repaint with its new tag.
                _topics[i].Tag = i == SelectedTopic ? "primary" : null;
                _topics[i].Invalidate();
            }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            // Setting Font and ClientSize in the constructor raises layout before the child fields
            // are assigned, so this falls back to the base layout only.
            if (_navigation == null)
            {
                base.OnLayout(e);
                return;
            }
            float scale = HelpWindow.Scale(Font);
            int pad = (int)(12 * scale);
            int height = (int)(44 * scale);
            // Capped at half the client width, so at scale 1 and a 400 px wide client the panel
            // gets 200 px, not 224.
            _navigation.Width = Math.Min(ClientSize.Width / 2, (int)(224 * scale));
            _footer.Height = (int)(64 * scale);
            // Runs after the navigation and footer sizes are set, so docking uses the new sizes.
            base.OnLayout(e);
            // Leaves room for padding and a vertical scroll bar: 224 - 24 - 17 = 183 when the bar
            // is 17 px wide, never less than 80.
            int width = Math.Max(80, _navigation.Width - pad * 2 - SystemInformation.VerticalScrollBarWidth);
            for (int i = 0; i < _topics.Length; i++)
            {
                string label = UiText.Get(Topics[i]);
                Size textSize = TextRenderer.MeasureText(label, Font);
                // A label that is too wide is broken once, at its last space; a label with no
                // space stays on one line.
                if (textSize.Width > width - 12)
                {
                    int split = label.LastIndexOf(' ');
                    if (split > 0)
                    {
                        label = label.Substring(0, split) + "\n" + label.Substring(split + 1);
                    }
                }
                _topics[i].Text = label;
                // Adding AutoScrollPosition.Y, which is negative once scrolled, keeps the buttons
                // at their scrolled place when layout runs again.
                _topics[i].Bounds = new Rectangle(pad, _navigation.AutoScrollPosition.Y + pad + i * (height + 8), width, height);
            }
            // At scale 1 the six rows need 24 + 6 * 52 = 336 px before the panel starts to scroll.
            _navigation.AutoScrollMinSize = new Size(0, pad * 2 + _topics.Length * (height + 8));
            int buttonHeight = (int)(36 * scale);
            int closeWidth = (int)(120 * scale);
            // Close sits at the right of the footer and the website button at the left.
            _close.Bounds = new Rectangle(ClientSize.Width - pad - closeWidth, pad, closeWidth, buttonHeight);
            _website.Bounds = new Rectangle(pad, pad, (int)(185 * scale), buttonHeight);
        }
    }

    internal sealed class WelcomeForm : Form
    {
        private readonly AppConfig _config;
        private readonly HelpScrollPanel _text;
        private readonly Panel _footer;
        private readonly WfCheckBox _hide;
        private readonly WfButton _start;
        private readonly WfButton _help;
        internal event Action OpenHelpRequested;

        public WelcomeForm(AppConfig config)
        {
            _config = config;
            Name = "WelcomeForm";
            Text = UiText.Get("welcomeTitle");
            Font = new Font("Segoe UI", 9.5f);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(720, 500);
            MinimumSize = new Size(480, 350);
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            _text = new HelpScrollPanel { Name = "WelcomeContent", Dock = DockStyle.Fill };
            _footer = new Panel { Dock = DockStyle.Bottom, Height = 100 };
            // Starts checked, so accepting without touching it hides the welcome next time.
            _hide = new WfCheckBox { Name = "WelcomeHide", Text = UiText.Get("welcomeHide"), Checked = true, AutoSize = false };
            _start = new WfButton { Name = "WelcomeStart", Text = UiText.Get("welcomeStart"), Tag = "primary" };
            _help = new WfButton { Name = "WelcomeHelp", Text = UiText.Get("welcomeHelp") };
            _start.Click += delegate { Accept(false); };
            _help.Click += delegate { Accept(true); };
            _footer.Controls.Add(_hide);
            _footer.Controls.Add(_start);
            _footer.Controls.Add(_help);
            Controls.Add(_text);
            Controls.Add(_footer);
            AcceptButton = _start;
            _text.SetBlocks(new[]
            {
                new HelpBlock("welcomeTitle", true),
                new HelpBlock("welcomeInstall", true),
                new HelpBlock("welcomeInstallText"),
                new HelpBlock("welcomeGame", true),
                new HelpBlock("welcomeGameText"),
                new HelpBlock("welcomeApp", true),
                new HelpBlock("welcomeAppText"),
                new HelpBlock("welcomeLocal", true),
                new HelpBlock("welcomeLocalText"),
                new HelpBlock("welcomeHub", true),
                new HelpBlock("welcomeHubText")
            });
            AppTheme.Apply(this);
            Shown += delegate { HelpWindow.Fit(this); PerformLayout(); };
        }

        private void Accept(bool help)
        {
            // The choice is saved before the form closes, on both buttons.
            _config.HideWelcome = _hide.Checked;
            _config.Save();
            Close();
            // Raised only after Close, so the help dialog opens once this form is gone.
            if (help && OpenHelpRequested != null) OpenHelpRequested();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            // Guards the layout raised by constructor property setters before _footer exists.
            if (_footer == null)
            {
                base.OnLayout(e);
                return;
            }
            float scale = HelpWindow.Scale(Font);
            int pad = (int)(16 * scale);
            int height = (int)(36 * scale);
            // Each button takes at most half of the width left after three paddings; at 720 px and
            // scale 1 this is min(140, 336) = 140.
            int buttonWidth = Math.Min((int)(140 * scale), (ClientSize.Width - pad * 3) / 2);
            // Footer holds a checkbox row and a button row with three paddings: 48 + 36 + 25 = 109
            // px at scale 1.
            _footer.Height = pad * 3 + height + (int)(25 * scale);
            base.OnLayout(e);
            _hide.Bounds = new Rectangle(pad, pad, Math.Max(100, ClientSize.Width - pad * 2), (int)(25 * scale));
            // Reads the checkbox height just set, so the buttons sit one padding below it.
            int buttonY = pad * 2 + _hide.Height;
            _start.Bounds = new Rectangle(ClientSize.Width - pad - buttonWidth, buttonY, buttonWidth, height);
            // Help sits left of Start with one padding between them.
            _help.Bounds = new Rectangle(ClientSize.Width - pad * 2 - buttonWidth * 2, buttonY, buttonWidth, height);
        }
    }

    internal static class HelpWindow
    {
        /// <summary>
        /// Ratio of the font's line height to 17 px, never below 1, so a 34 px font doubles every
        /// size and smaller fonts keep the base sizes.
        /// </summary>
        internal static float Scale(Font font) { return Math.Max(1f, font.Height / 17f); }
        internal static void Fit(Form form)
        {
            // Uses the owner's screen when there is one, otherwise the form's own screen.
            Rectangle area = Screen.FromControl(form.Owner ?? form).WorkingArea;
            Size safe = new Size(Math.Max(320, area.Width - 24), Math.Max(240, area.Height - 24));
            // The minimum size is lowered first, otherwise it would block the shrink on the next
            // line.
            form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, safe.Width), Math.Min(form.MinimumSize.Height, safe.Height));
            form.Size = new Size(Math.Min(form.Width, safe.Width), Math.Min(form.Height, safe.Height));
            // Clamps into the area with the left and top edges taking priority, so a form still
            // larger than the area stays anchored at its top-left.
            form.Location = new Point(Math.Max(area.Left, Math.Min(area.Right - form.Width, form.Left)), Math.Max(area.Top, Math.Min(area.Bottom - form.Height, form.Top)));
        }
    }

    internal sealed class HelpScrollPanel : Panel
    {
        internal HelpScrollPanel()
        {
            AutoScroll = true;
            Controls.Add(_card);
        }

        /// <summary>
        /// Blocks re-entry, since setting Bounds and AutoScrollMinSize inside OnLayout raises
        /// layout again.
        /// </summary>
        private bool _arranging;
        private readonly WfCard _card = new WfCard();
        private readonly System.Collections.Generic.List<Label> _labels = new System.Collections.Generic.List<Label>();
        /// <summary>
        /// Parallel to _labels: entry i is the font of label i, created and disposed by this panel.
        /// </summary>
        private readonly System.Collections.Generic.List<Font> _fonts = new System.Collections.Generic.List<Font>();

        internal void SetBlocks(System.Collections.Generic.IEnumerable<HelpBlock> blocks)
        {
            // Disposing a label also takes it off the card, so old blocks do not pile up.
            foreach (Label old in _labels) old.Dispose();
            _labels.Clear();
            foreach (Font old in _fonts) old.Dispose();
            _fonts.Clear();
            int index = 0;
            foreach (HelpBlock block in blocks)
            {
                // The size depends on position, not on being the first heading: a heading at index
                // 0 gets 18 pt, any later one 11 pt, both scaled by Font.Size / 9.5, so 19 pt text
                // gives 36 and 22.
                Font font = block.Heading
                    ? new Font(Font.FontFamily, (index == 0 ? 18f : 11f) * Font.Size / 9.5f, FontStyle.Bold)
                    : new Font(Font.FontFamily, Font.Size, FontStyle.Regular);
                _fonts.Add(font);
                Label label = new Label
                {
                    Name = "HelpBlock" + index,
                    Text = block.Text,
                    AutoSize = false,
                    UseMnemonic = false,
                    Font = font,
                    ForeColor = AppTheme.Text,
                    BackColor = Color.Transparent,
                    Tag = block.Heading
                };
                _labels.Add(label);
                _card.Controls.Add(label);
                index++;
            }
            // Each new set of blocks starts at the top.
            AutoScrollPosition = Point.Empty;
            PerformLayout();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            if (_labels == null)
            {
                return;
            }
            for (int i = 0; i < _labels.Count; i++)
            {
                bool heading = (bool)_labels[i].Tag;
                // Uses the same size rule as SetBlocks; the label gets its new font before the old
                // one is disposed.
                Font font = new Font(Font.FontFamily, heading ? (i == 0 ? 18f : 11f) * Font.Size / 9.5f : Font.Size, heading ? FontStyle.Bold : FontStyle.Regular);
                _labels[i].Font = font;
                _fonts[i].Dispose();
                _fonts[i] = font;
            }
            PerformLayout();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            if (_arranging || _card == null)
                return;
            _arranging = true;
            try
            {
                int pad = (int)(12 * HelpWindow.Scale(Font));
                int cardPad = pad * 2;
                // Leaves space for a scroll bar whether or not one shows, so text width does not
                // change when it appears.
                int width = Math.Max(120, ClientSize.Width - pad * 2 - SystemInformation.VerticalScrollBarWidth);
                int labelW = Math.Max(80, width - cardPad * 2);
                int y = cardPad;
                foreach (Label label in _labels)
                {
                    // Unbounded height with word breaks gives the wrapped height at the fixed
                    // label width.
                    Size size = TextRenderer.MeasureText(label.Text, label.Font, new Size(labelW, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                    label.Bounds = new Rectangle(cardPad, y, labelW, size.Height + 4);
                    y += label.Height + pad;
                }
                // Removes the gap after the last label and adds bottom padding: with labels of 30
                // and 50 px at scale 1, y ends at 128 and the card is 140 px high.
                int cardH = y + cardPad - pad;
                // Offsetting by the scroll position keeps the card in place while scrolled, and
                // its height never drops below 60.
                _card.Bounds = new Rectangle(pad, AutoScrollPosition.Y + pad, width, Math.Max(60, cardH));
                AutoScrollMinSize = new Size(0, _card.Height + pad * 2);
            }
            finally
            {
                _arranging = false;
            }
            base.OnLayout(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Labels are disposed with the card as child controls, but fonts are not owned by
                // any control, so they are released here.
                foreach (Font font in _fonts) font.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    internal sealed class HelpBlock
    {
        internal readonly string Text;
        internal readonly bool Heading;
        internal HelpBlock(string key, bool heading = false, string text = null)
        {
            // Explicit text wins over the key lookup, which lets a block show formatted text with
            // a null key.
            Text = text ?? UiText.Get(key);
            Heading = heading;
        }
    }
}
