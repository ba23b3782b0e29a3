using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Valmeza
{
    /// <summary>
    /// A top-level window holding BrowserFrames: the main window (one frame per account, an
    /// Account menu, hidden rather than closed) or a popup window.
    /// </summary>
    public class BrowserWindow : Form
    {
        private string name;
        private bool mainWindow;
        private Panel frames;
        private MenuItem accountMenu = null;
        private object menuLock = new object();

        public BrowserWindow(string name, bool mainWindow, Rectangle bounds)
        {
            this.name = name;
            this.mainWindow = mainWindow;
            Text = "Valmeza";
            try { Icon = Properties.Resources.appicon; } catch (Exception) { }
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            MinimumSize = new Size(400, 300);
            frames = new Panel();
            frames.Dock = DockStyle.Fill;
            Controls.Add(frames);
            if (mainWindow)
            {
                // Scripted items (string Tag) are added after the fixed "Log out" item.
                accountMenu = new MenuItem("Account");
                accountMenu.MenuItems.Add(new MenuItem("Log out", (s, e) =>
                {
                    BrowserFrame f = frontFrame();
                    if (f != null)
                        f.Logout("menu", true);
                }));
                Menu = new MainMenu(new MenuItem[] { accountMenu });
            }
        }

        private BrowserFrame frontFrame()
        {
            return frames.Controls.OfType<BrowserFrame>().FirstOrDefault();
        }

        public BrowserFrame addFrame(ValmezaAccount account, string url, BrowserFrame.PopupType popupType, BrowserFrame.LoadingAnimationType animation)
        {
            BrowserFrame frame = new BrowserFrame(account, this, popupType, name, url, animation);
            frame.Dock = DockStyle.Fill;
            frames.Controls.Add(frame);
            frame.BringToFront();
            if (popupType != BrowserFrame.PopupType.None)
                account.addSecondaryWindow(this);
            return frame;
        }

        public void removeFrame(BrowserFrame frame)
        {
            frames.Controls.Remove(frame);
            // The caller still tears down the frame's browser, so dispose afterwards.
            BeginInvoke(new Action(() => frame.Dispose()));
            BrowserFrame next = frontFrame();
            if (next != null)
            {
                next.updateMenu();
                next.onActivate();
            }
            else if (mainWindow)
                Hide();
        }

        public bool hasFocus()
        {
            return Form.ActiveForm == this;
        }

        public Menu getAccountMenu()
        {
            return accountMenu;
        }

        public void lockMenu()
        {
            Monitor.Enter(menuLock);
        }

        public void unlockMenu()
        {
            Monitor.Exit(menuLock);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The main window only hides when the user closes it; the program stays in the tray.
            if (mainWindow && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
