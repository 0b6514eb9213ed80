/*
 * A fixed-size dialog that shows a single LanCard with a close button below it. The constructor
 * builds and themes the controls and sets the addresses, then FitContent sets the window height to
 * what the card's grid needs and puts the button at the bottom right. Disposing releases the
 * card's QR code before the form itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelreTo
{
    internal sealed class LanSettingsDialog : Form
    {
        private readonly HubSettingsDialog.LanCard _lan;
        private readonly Button _close;

        public LanSettingsDialog(bool lanEnabled, string lanAddresses, Func<bool, string> applyLanEnabled)
        {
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

            _lan = new HubSettingsDialog.LanCard(lanEnabled, applyLanEnabled);

            _close = HubSettingsDialog.ActionButton(UiText.Get("connectionClose"));
            _close.DialogResult = DialogResult.OK;
            _close.MinimumSize = new Size(110, 38);
            _close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // Escape triggers this button, and its DialogResult closes the dialog with OK.
            CancelButton = _close;
            Controls.Add(_lan.Card);
            Controls.Add(_close);

            AppTheme.Apply(this);
            _lan.UpdateLanAddress(lanAddresses);
            FitContent();
        }

        /// <summary>
        /// Assumes the grid is the card's first child. With the width fixed, the grid's preferred
        /// height sets the card height, and the client height is padding + card + 14 px gap +
        /// button. For example, a 720 px client and 18 px padding leave 684 px minus the card's own
        /// horizontal padding for the grid.
        /// </summary>
        private void FitContent()
        {
            WfCard card = _lan.Card;
            Control grid = card.Controls[0];
            int width = ClientSize.Width - Padding.Horizontal - card.Padding.Horizontal;
            grid.Width = width;
            card.Height = grid.GetPreferredSize(new Size(width, 0)).Height + card.Padding.Vertical;
            _close.Size = _close.GetPreferredSize(Size.Empty);
            ClientSize = new Size(ClientSize.Width, Padding.Vertical + card.Height + 14 + _close.Height);
            _close.Location = new Point(ClientSize.Width - Padding.Right - _close.Width, ClientSize.Height - Padding.Bottom - _close.Height);
        }

        protected override void Dispose(bool disposing)
        {
            // The QR code is released only on explicit disposal, not when called from the
            // finalizer.
            if (disposing) _lan.ReleaseQrCode();
            base.Dispose(disposing);
        }
    }
}
