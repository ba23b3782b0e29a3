/*
 * Keeps one main browser window for all accounts, with a dark strip of account buttons docked
 * along its top. The window is created on first use and again after it has been closed.
 * ShowValmezaWindow gives an account a frame the first time, brings the window and that frame
 * forward, then rebuilds the strip. The strip changes only when updateSelector is called, so that
 * call is also what refreshes the unread counts on the buttons.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valmeza
{
    /// <summary>
    /// The one main window: a frame per account and a strip of account selector buttons.
    /// </summary>
    public static class ValmezaWindow
    {
        /// <summary>
        /// Replaced in ShowValmezaWindow when null or disposed; selector and toolTip are made new
        /// at the same time, so all three always belong to the same window.
        /// </summary>
        private static BrowserWindow window = null;
        private static FlowLayoutPanel selector = null;
        private static ToolTip toolTip = null;

        public static void ShowValmezaWindow(ValmezaAccount account)
        {
            if (window == null || window.IsDisposed)
            {
                float f = Win32.getDpiScalingFactor();
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // 1024 by 720 logical pixels, scaled by DPI and capped to the work area, then
                // centred; at 150 % on a 1366 by 728 work area, 1536 becomes 1366 and 1080 becomes
                // 728.
                int w = Math.Min((int)(1024 * f), wa.Width), h = Math.Min((int)(720 * f), wa.Height);
                window = new BrowserWindow("main", true, new Rectangle(wa.Left + (wa.Width - w) / 2, wa.Top + (wa.Height - h) / 2, w, h));
                selector = new FlowLayoutPanel();
                selector.Dock = DockStyle.Top;
                selector.Height = (int)(36 * f);
                selector.Padding = new Padding(2);
                selector.BackColor = Color.FromArgb(45, 45, 48);
                window.Controls.Add(selector);
                toolTip = new ToolTip();
            }
            // Only the first show of an account creates its frame; later calls reuse it.
            if (account.Frame == null)
                account.Frame = window.addFrame(account, ValmezaAPI.BASEURI, BrowserFrame.PopupType.None, BrowserFrame.LoadingAnimationType.Faces);
            window.Show();
            // Show by itself leaves a minimized window minimized.
            if (window.WindowState == FormWindowState.Minimized)
                window.WindowState = FormWindowState.Normal;
            account.Frame.BringToFront();
            window.Activate();
            account.Frame.updateMenu();
            account.Frame.onActivate();
            updateSelector();
        }

        /// <summary>
        /// Rebuilds the selector buttons from the account list; callable from any thread.
        /// </summary>
        public static void updateSelector()
        {
            // Read once, so the checks and BeginInvoke all act on the same window even if another
            // thread replaces the field.
            BrowserWindow w = window;
            // BeginInvoke needs a window handle, so nothing is rebuilt until the window has one.
            if (w == null || w.IsDisposed || !w.IsHandleCreated)
                return;
            // Posted, so a selector button is never disposed inside its own Click.
            w.BeginInvoke(new Action(() =>
            {
                selector.SuspendLayout();
                foreach (Control c in selector.Controls)
                    toolTip.SetToolTip(c, null);
                // Disposing a control removes it from Controls, so index 0 moves on each time; a
                // foreach here would change the collection it walks.
                while (selector.Controls.Count > 0)
                    selector.Controls[0].Dispose();
                foreach (ValmezaAccount a in ValmezaAPI.instance.accounts.ToArray())
                {
                    Button b = new Button();
                    b.FlatStyle = FlatStyle.Flat;
                    b.AutoSize = true;
                    // Square minimum of the strip height less 6: at 36 * 1.5 = 54, each button is
                    // at least 48 by 48.
                    b.MinimumSize = new Size(selector.Height - 6, selector.Height - 6);
                    b.Margin = new Padding(1);
                    // For example "AB 3" with three unread conversations, and just "AB" with none.
                    b.Text = a.getInitials() + (a.unread_convs > 0 ? " " + a.unread_convs : "");
                    b.ForeColor = a.getFontColor();
                    b.FlatAppearance.BorderColor = a.getFontColor();
                    b.BackColor = a.getColor();
                    // A foreach variable is fresh on each pass, so each button shows its own
                    // account.
                    b.Click += (s, e) => a.Show(true);
                    toolTip.SetToolTip(b, a.getFullname());
                    selector.Controls.Add(b);
                }
                selector.ResumeLayout();
            }));
        }
    }
}
