/*
 * Shows a fixed-size dark dialog where the user can type a license key and activate it, open the
 * purchase page, or clear the current license, with every licensing decision left to
 * LicenseManager. BuildUI creates all controls once, from the constructor. The three button
 * handlers call LicenseManager and then refresh two labels: lblStatus shows whatever
 * LicenseManager.IsLicensed reports from the saved file, and lblMsg shows the outcome of the last
 * button press. The key box starts filled with the key already saved on disk, so reopening the
 * dialog shows the current license.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FreeAdMarketerApp
{
    public class LicenseDialog : Form
    {
        /// <summary>
        /// Read by the Activate handler and cleared by the Deactivate handler; its text is only
        /// trimmed here, and LicenseManager applies any further normalisation.
        /// </summary>
        private TextBox txtKey;
        private Label lblStatus;
        private Label lblMsg;

        public LicenseDialog()
        {
            this.Text = "Free Ad Marketer Studio PRO — Commercial Licensing";
            this.Size = new Size(580, 430);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5f);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // All controls and fields are created here, so the click handlers and
            // UpdateStatusLabel can rely on the fields being non-null from this point on.
            BuildUI();
        }

        private void BuildUI()
        {
            var pnlTop = new Panel { Dock = DockStyle.Top, Height = 65, Padding = new Padding(20, 12, 20, 8), BackColor = Color.FromArgb(30, 41, 59) };
            var lblTitle = new Label { Text = "🔑 Free Ad Marketer Studio PRO Licensing", Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.White, Dock = DockStyle.Top, AutoSize = true };
            var lblSub = new Label { Text = "Unlock unlimited marketing campaigns, topic email scraping, and multi-channel instant broadcasting.", Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(148, 163, 184), Dock = DockStyle.Bottom, AutoSize = true };
            pnlTop.Controls.Add(lblTitle);
            pnlTop.Controls.Add(lblSub);
            // The header panel is added first and docks to the top; see the BringToFront call at
            // the end for how the fill panel is kept below it.
            this.Controls.Add(pnlTop);

            var pnlMain = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 16) };
            
            lblStatus = new Label { Dock = DockStyle.Top, Height = 36, Font = new Font("Segoe UI", 10f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            // Called right after lblStatus is created, because UpdateStatusLabel writes to that
            // field and would fail on null if it ran earlier.
            UpdateStatusLabel();
            pnlMain.Controls.Add(lblStatus);

            // The remaining controls use absolute positions rather than docking. The main panel's
            // top padding of 16 plus the docked status label's height of 36 gives 52, so y = 60
            // places this label just below the status line.
            var lblKey = new Label { Text = "Enter License Key (Format: SELDAREN-ADS-XXXXXXXX-XXXXXXXX):", Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(203, 213, 225), Location = new Point(24, 60), AutoSize = true };
            pnlMain.Controls.Add(lblKey);

            // GetSavedKey returns an empty string when no readable key is stored, so the box
            // starts blank in that case.
            txtKey = new TextBox { Font = new Font("Consolas", 11f), BackColor = Color.FromArgb(30, 41, 59), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Location = new Point(24, 86), Width = 510, Text = LicenseManager.GetSavedKey() };
            pnlMain.Controls.Add(txtKey);

            lblMsg = new Label { Location = new Point(24, 122), Width = 510, Height = 30, Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(148, 163, 184) };
            pnlMain.Controls.Add(lblMsg);

            var btnActivate = new Button
            {
                Text = "⚡ Activate PRO",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                BackColor = Color.FromArgb(16, 185, 129),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(24, 160),
                Size = new Size(160, 38),
                Cursor = Cursors.Hand
            };
            btnActivate.FlatAppearance.BorderSize = 0;
            btnActivate.Click += (s, e) =>
            {
                // Only trimmed here; VerifyKeyHMAC also uppercases, so a key typed in lower case
                // is still accepted.
                string input = txtKey.Text.Trim();
                string outMsg;
                bool success = LicenseManager.ActivateKey(input, out outMsg);
                if (success)
                {
                    lblMsg.ForeColor = Color.FromArgb(16, 185, 129);
                    lblMsg.Text = "✅ " + outMsg;
                    // Re-reads the license file rather than trusting the success flag, so the
                    // status reflects what was actually written to disk.
                    UpdateStatusLabel();
                    MessageBox.Show("Free Ad Marketer Studio PRO activated successfully!", "PRO Active", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    lblMsg.ForeColor = Color.FromArgb(239, 68, 68);
                    lblMsg.Text = "❌ " + outMsg;
                }
            };
            pnlMain.Controls.Add(btnActivate);

            var btnBuy = new Button
            {
                Text = "💳 Buy PRO License ($29.00 - PayPal)",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                BackColor = Color.FromArgb(2, 132, 199),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(196, 160),
                Size = new Size(245, 38),
                Cursor = Cursors.Hand
            };
            btnBuy.FlatAppearance.BorderSize = 0;
            btnBuy.Click += (s, e) =>
            {
                // Any failure to start the browser is shown in a message box rather than escaping
                // from the click handler.
                try { System.Diagnostics.Process.Start(LicenseManager.BuyUrl); }
                catch (Exception ex) { MessageBox.Show("Could not open browser: " + ex.Message); }
            };
            pnlMain.Controls.Add(btnBuy);

            var btnDeactivate = new Button
            {
                Text = "Deactivate",
                Font = new Font("Segoe UI", 9f),
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.FromArgb(203, 213, 225),
                FlatStyle = FlatStyle.Flat,
                Location = new Point(452, 160),
                Size = new Size(82, 38),
                Cursor = Cursors.Hand
            };
            btnDeactivate.FlatAppearance.BorderSize = 0;
            btnDeactivate.Click += (s, e) =>
            {
                // Deactivate swallows its own errors, so the message below is shown even if a file
                // could not be deleted. The status refresh re-reads disk and shows whether a valid
                // key is still present.
                LicenseManager.Deactivate();
                txtKey.Text = "";
                lblMsg.ForeColor = Color.FromArgb(234, 179, 8);
                lblMsg.Text = "License deactivated. Reverted to trial mode.";
                UpdateStatusLabel();
            };
            pnlMain.Controls.Add(btnDeactivate);

            var lblFeat = new Label
            {
                Text = "⭐ PRO Features Included:\n• Unlimited marketing campaigns across Apps, Films & Music\n• Unlimited discovered email contacts from live web & subreddits\n• Multi-channel 1-click broadcast to 32+ free promotional platforms\n• Direct webhook auto-posting (Discord, Telegram, Mastodon, DEV.to)\n• Commercial distribution rights & priority updates",
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(24, 214),
                Size = new Size(510, 100)
            };
            pnlMain.Controls.Add(lblFeat);

            this.Controls.Add(pnlMain);
            // WinForms docks controls in reverse z-order. Bringing the Fill panel to the front
            // makes it dock after the header, so it takes only the area below the header instead
            // of covering it.
            pnlMain.BringToFront();
        }

        private void UpdateStatusLabel()
        {
            // Reads and verifies the saved file on every call, so the label is correct immediately
            // after Activate or Deactivate.
            bool valid = LicenseManager.IsLicensed();
            if (valid)
            {
                lblStatus.Text = "🌟 PRO Active — Fully Unlocked Commercial License";
                lblStatus.ForeColor = Color.FromArgb(16, 185, 129);
            }
            else
            {
                lblStatus.Text = "⚠\uFE0F Trial Mode — Capped at 1 campaign & 10 contacts";
                lblStatus.ForeColor = Color.FromArgb(234, 179, 8);
            }
        }
    }
}
