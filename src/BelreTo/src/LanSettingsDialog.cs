using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelreTo
{
    internal sealed class LanSettingsDialog : Form
    {
        private readonly Func<bool, string> _applyLanEnabled;
        private readonly WfCard _card;
        private readonly TableLayoutPanel _grid;
        private readonly WfCheckBox _lanEnabled;
        private readonly WfStatusChip _lanStatus;
        private readonly TextBox _lanAddress;
        private readonly Button _lanCopy;
        private readonly Button _lanOpen;
        private readonly Button _close;
        private readonly PictureBox _lanQr;
        private Bitmap _qrCode;
        private string _currentLanAddress;
        private bool _updatingLan;

        public LanSettingsDialog(bool lanEnabled, string lanAddresses, Func<bool, string> applyLanEnabled)
        {
            _applyLanEnabled = applyLanEnabled;
            Text = UiText.Get("localNetwork");
            Font = new Font("Segoe UI", 9.5F);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(720, 300);
            Padding = new Padding(18);

            _card = new WfCard { Dock = DockStyle.Top, Padding = new Padding(20) };
            _grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, RowCount = 4, Margin = new Padding(0) };
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
            for (int i = 0; i < 4; i++) _grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label header = HubSettingsDialog.SectionTitle(UiText.Get("localNetwork"));
            _grid.Controls.Add(header, 0, 0);
            _grid.SetColumnSpan(header, 2);
            _lanStatus = new WfStatusChip { Name = "LanStatusChip", Text = UiText.Get("connectionInactive"), Anchor = AnchorStyles.Right };
            _grid.Controls.Add(_lanStatus, 2, 0);
            _lanEnabled = new WfCheckBox { Name = "LanEnabled", Text = UiText.Get("connectionLanEnable"), Checked = lanEnabled, AutoSize = true, Margin = new Padding(0, 10, 0, 9) };
            _grid.Controls.Add(_lanEnabled, 0, 1);
            _grid.SetColumnSpan(_lanEnabled, 2);
            _grid.Controls.Add(HubSettingsDialog.FieldLabel(UiText.Get("localAddress")), 0, 2);
            _lanAddress = HubSettingsDialog.ReadOnlyAddress("LanAddress");
            _grid.Controls.Add(_lanAddress, 1, 2);
            FlowLayoutPanel actions = HubSettingsDialog.Actions();
            _lanCopy = HubSettingsDialog.ActionButton(UiText.Get("copyAddress"));
            _lanOpen = HubSettingsDialog.ActionButton(UiText.Get("openBrowser"));
            actions.Controls.Add(_lanCopy);
            actions.Controls.Add(_lanOpen);
            _grid.Controls.Add(actions, 1, 3);
            _lanQr = new PictureBox { Name = "LanQrCode", Size = new Size(96, 96), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Visible = false, Anchor = AnchorStyles.Top | AnchorStyles.Right, Margin = new Padding(14, 6, 10, 0) };
            _grid.Controls.Add(_lanQr, 2, 1);
            _grid.SetRowSpan(_lanQr, 3);
            _card.Controls.Add(_grid);

            _close = HubSettingsDialog.ActionButton(UiText.Get("connectionClose"));
            _close.DialogResult = DialogResult.OK;
            _close.MinimumSize = new Size(110, 38);
            _close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            CancelButton = _close;
            Controls.Add(_card);
            Controls.Add(_close);

            _lanEnabled.CheckedChanged += LanEnabledChanged;
            _lanCopy.Click += (s, e) => HubSettingsDialog.CopyText(_currentLanAddress, _lanCopy, UiText.Get("addressCopied"));
            _lanOpen.Click += (s, e) => HubSettingsDialog.OpenUrl(_currentLanAddress);
            AppTheme.Apply(this);
            UpdateLanAddress(lanAddresses);
            FitContent();
        }

        private void FitContent()
        {
            int width = ClientSize.Width - Padding.Horizontal - _card.Padding.Horizontal;
            _grid.Width = width;
            _card.Height = _grid.GetPreferredSize(new Size(width, 0)).Height + _card.Padding.Vertical;
            _close.Size = _close.GetPreferredSize(Size.Empty);
            ClientSize = new Size(ClientSize.Width, Padding.Vertical + _card.Height + 14 + _close.Height);
            _close.Location = new Point(ClientSize.Width - Padding.Right - _close.Width, ClientSize.Height - Padding.Bottom - _close.Height);
        }

        private void LanEnabledChanged(object sender, EventArgs e)
        {
            if (_updatingLan) return;
            _updatingLan = true;
            try
            {
                string addresses = _applyLanEnabled == null ? null : _applyLanEnabled(_lanEnabled.Checked);
                UpdateLanAddress(addresses);
                if (_lanEnabled.Checked && _currentLanAddress == null) _lanEnabled.Checked = false;
            }
            finally
            {
                _updatingLan = false;
            }
        }

        private void UpdateLanAddress(string addresses)
        {
            _currentLanAddress = HubSettingsDialog.PreferredLanAddress(addresses);
            bool active = _lanEnabled.Checked && _currentLanAddress != null;
            _lanStatus.Active = active;
            _lanStatus.Text = active ? UiText.Get("connectionActive") : UiText.Get("connectionInactive");
            _lanAddress.Text = _currentLanAddress ?? UiText.Get("lanInactive");
            _lanCopy.Enabled = _lanOpen.Enabled = active;
            ReleaseQrCode();
            _lanQr.Visible = false;
            if (!active) return;
            try
            {
                _qrCode = QrCode.Encode(_currentLanAddress, 4);
                _lanQr.Image = _qrCode;
                _lanQr.Visible = true;
            }
            catch (ArgumentException) { }
        }

        private void ReleaseQrCode()
        {
            if (_qrCode == null) return;
            _lanQr.Image = null;
            _qrCode.Dispose();
            _qrCode = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) ReleaseQrCode();
            base.Dispose(disposing);
        }
    }
}
