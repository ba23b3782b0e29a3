/*
 * A sign-in dialog for one ValmezaAccount. Its controls are laid out top-down in code, and every
 * size is scaled by the DPI factor. signIn disables the inputs and passes the trimmed email and
 * the raw password to account.startLogin. The done callback reads account.loginStatus: success
 * closes the form with OK, and any other result shows a message and selects the password again.
 * Closing the form any other way cancels the login, and OnFormClosed clears Instance only if it
 * still points at this form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Valmeza.Controls;

namespace Valmeza
{
    /// <summary>
    /// Email and password sign-in for one account; closes with OK once the account is signed in.
    /// </summary>
    public class LoginForm : Form
    {
        /// <summary>
        /// Cleared in OnFormClosed, and only when it still refers to the form being closed.
        /// </summary>
        public static LoginForm Instance = null;

        private ValmezaAccount account;
        private TextBox emailBox, passwordBox;
        private Label messageLabel;
        private Loginbutton loginButton;

        public LoginForm(ValmezaAccount account)
        {
            this.account = account;
            // f scales every pixel value. At 1.5, the margin x is 36, the width w is 420 and the
            // starting y is 30.
            float f = Win32.getDpiScalingFactor();
            int x = (int)(24 * f), w = (int)(280 * f), y = (int)(20 * f);
            Text = "Valmeza - Sign in";
            // If the icon resource fails to load, the default form icon stays.
            try { Icon = Properties.Resources.appicon; } catch (Exception) { }
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;

            emailBox = new TextBox();
            passwordBox = new TextBox();
            passwordBox.UseSystemPasswordChar = true;
            // Enter in the password box signs in. SuppressKeyPress keeps the key from reaching the
            // text box.
            passwordBox.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    signIn();
                }
            };
            emailBox.Text = account.Email;
            // Each pair places a label, moves y down by the label height plus 4*f, places the box,
            // then moves y down by the box height plus 12*f.
            foreach (var p in new[] { Tuple.Create("Email", emailBox), Tuple.Create("Password", passwordBox) })
            {
                Label l = new Label();
                l.Text = p.Item1;
                l.AutoSize = true;
                l.Location = new Point(x, y);
                Controls.Add(l);
                y += l.PreferredHeight + (int)(4 * f);
                p.Item2.SetBounds(x, y, w, 0);
                Controls.Add(p.Item2);
                y += p.Item2.Height + (int)(12 * f);
            }

            messageLabel = new Label();
            messageLabel.ForeColor = Color.Firebrick;
            messageLabel.SetBounds(x, y, w, (int)(36 * f));
            Controls.Add(messageLabel);
            y += messageLabel.Height + (int)(4 * f);

            loginButton = new Loginbutton();
            loginButton.Text = "Sign in";
            loginButton.normalImage = loginButton.hoverImage = loginButton.pressedImage = Properties.Resources.button_sign_in;
            loginButton.Cursor = Cursors.Hand;
            loginButton.SetBounds(x, y, w, (int)(40 * f));
            loginButton.Click += (s, e) => signIn();
            Controls.Add(loginButton);

            // Width is a margin on each side plus w. Height ends one margin below the button.
            ClientSize = new Size(x * 2 + w, y + loginButton.Height + x);
            // When the account already has an email, the cursor starts in the password box.
            ActiveControl = string.IsNullOrEmpty(emailBox.Text) ? emailBox : passwordBox;
        }

        /// <summary>
        /// Setting TopMost and then clearing it pulls the window in front once, without keeping it
        /// above other windows.
        /// </summary>
        public void BringToTop()
        {
            this.InvokeOnUiThreadIfRequired(() =>
            {
                if (WindowState == FormWindowState.Minimized)
                    WindowState = FormWindowState.Normal;
                TopMost = true;
                Activate();
                TopMost = false;
            });
        }

        /// <summary>
        /// The disabled button doubles as a busy flag, so pressing Enter during a running login
        /// does nothing.
        /// </summary>
        private void signIn()
        {
            if (!loginButton.Enabled)
                return;
            setBusy(true);
            messageLabel.Text = "Signing in...";
            account.startLogin(emailBox.Text.Trim(), passwordBox.Text, done);
        }

        private void setBusy(bool busy)
        {
            loginButton.Enabled = emailBox.Enabled = passwordBox.Enabled = !busy;
        }

        /// <summary>
        /// The IsDisposed check matters because the callback can arrive after the form is gone. The
        /// inputs are enabled again whatever the outcome.
        /// </summary>
        private void done(object sender, RunWorkerCompletedEventArgs e)
        {
            if (IsDisposed)
                return;
            setBusy(false);
            switch (account.loginStatus)
            {
                case ValmezaAccount.LoginStatus.Successful:
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                case ValmezaAccount.LoginStatus.FailedLogin:
                    messageLabel.Text = "Wrong email or password.";
                    break;
                case ValmezaAccount.LoginStatus.FailedNetwork:
                    messageLabel.Text = "Cannot connect to the server. Check your connection and try again.";
                    break;
                // Any other status clears the message and leaves the form open.
                default:
                    messageLabel.Text = "";
                    break;
            }
            passwordBox.Focus();
            passwordBox.SelectAll();
        }

        /// <summary>
        /// Any close without OK, such as the title-bar X, cancels the pending login and reports
        /// Cancel to the caller.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult != DialogResult.OK)
            {
                account.cancelLogin();
                DialogResult = DialogResult.Cancel;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (Instance == this)
                Instance = null;
            base.OnFormClosed(e);
        }
    }
}
