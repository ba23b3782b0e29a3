/*
 * The hidden root form. The constructor records the UI thread id and creates a window handle, so
 * other threads can BeginInvoke onto it. It then sets up the tray icon, creates the ValmezaAPI,
 * loads the accounts and starts each account's connection check on the thread pool. setTrayMenu
 * rebuilds the tray from a snapshot of the accounts whenever the API raises a status change.
 * Methods that may be called from other threads re-queue themselves on the UI thread with
 * BeginInvoke. CloseApplication is the single exit path, used by the menu, the updater and the
 * single-instance callback.
 */
using SimpleInstance;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Valmeza
{
    /// <summary>
    /// The hidden main form: owns the tray icon and the UI thread every other part invokes on.
    /// </summary>
    public class MainForm : Form, ISingleInstanceHandler
    {
        /// <summary>
        /// Set by the constructor. ValmezaAPI and DownloadFile use it to reach the UI thread.
        /// </summary>
        public static MainForm Instance = null;

        private NotifyIcon trayIcon = null;
        private ContextMenu trayMenu = null;
        /// <summary>
        /// Lets only one update download run at a time; a failed download resets it so a later call
        /// can retry.
        /// </summary>
        private bool updateStarted = false;

        public MainForm()
        {
            Instance = this;
            ValmezaAPI.mainThreadId = Thread.CurrentThread.ManagedThreadId;
            Text = "Valmeza";
            ShowInTaskbar = false;
            // BeginInvoke needs a handle while the form stays hidden.
            CreateHandle();

            trayMenu = new ContextMenu();
            trayIcon = new NotifyIcon();
            // A placeholder until setTrayMenu picks the icon from the accounts' state.
            trayIcon.Icon = Properties.Resources.empty_16;
            trayIcon.Text = "Valmeza";
            trayIcon.ContextMenu = trayMenu;
            trayIcon.DoubleClick += (s, e) => showActiveAccount();
            trayIcon.Visible = true;

            // The ValmezaAPI constructor stores itself in ValmezaAPI.instance, which setTrayMenu
            // reads. So this must come before the first setTrayMenu.
            ValmezaAPI api = new ValmezaAPI();
            ValmezaAPI.log("Valmeza " + ValmezaAPI.VERSION + " started, " + ValmezaAPI.BASEURI);
            api.OnAPIStatusChange += (s, e) => setTrayMenu();
            List<ValmezaAccount> list = api.loadAccounts();
            // The list is never empty, so at least one connection check always starts.
            if (list.Count == 0)
                list.Add(new ValmezaAccount(api, "new-guid"));
            setTrayMenu();
            foreach (ValmezaAccount a in list)
                startCheck(a);
        }

        /// <summary>
        /// checkConnection runs on the thread pool, so network waits never block the UI thread.
        /// </summary>
        private static void startCheck(ValmezaAccount a)
        {
            ThreadPool.QueueUserWorkItem(o => a.checkConnection(false, true));
        }

        /// <summary>
        /// Does nothing when there is no active account and no accounts at all.
        /// </summary>
        private void showActiveAccount()
        {
            ValmezaAccount a = ValmezaAPI.instance.getActiveAccount();
            if (a != null)
                a.Show(true);
        }

        /// <summary>
        /// Rebuilds the tray menu and icon from the accounts; safe from any thread.
        /// </summary>
        public void setTrayMenu()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(setTrayMenu));
                return;
            }
            ValmezaAPI api = ValmezaAPI.instance;
            List<ValmezaAccount> accounts;
            // The menu is built from a copy taken under the lock, so the lock is not held while
            // menu items are created.
            lock (api.accounts)
                accounts = api.accounts.ToList();

            trayMenu.MenuItems.Clear();
            int unread = 0;
            bool offline = false;
            foreach (ValmezaAccount a in accounts)
            {
                unread += a.unread_convs;
                // A single disconnected account is enough to show the offline icon.
                offline |= !a.connected;
                string text = a.getFullname();
                if (string.IsNullOrWhiteSpace(text))
                    text = a.Guid;
                // A label might read "Ann Lee (3) - offline", or the Guid when the full name is
                // blank.
                if (a.unread_convs > 0)
                    text += " (" + a.unread_convs + ")";
                if (a.appStatus == ValmezaAccount.AppStatus.CONNECTION_FAILED)
                    text += " - offline";
                else if (a.appStatus == ValmezaAccount.AppStatus.LOGIN_NEEDED)
                    text += " - signed out";
                // Each loop iteration has its own a, so every item's handler opens the account it
                // was created for.
                trayMenu.MenuItems.Add(new MenuItem(text, (s, e) => a.Show(true)));

                if (a.appStatus == ValmezaAccount.AppStatus.CONNECTION_FAILED)
                    trayMenu.MenuItems.Add(new MenuItem("Reconnect", (s, e) => ThreadPool.QueueUserWorkItem(o => a.reconnect())));
                else if (a.appStatus == ValmezaAccount.AppStatus.LOGIN_NEEDED)
                    trayMenu.MenuItems.Add(new MenuItem("Sign in", (s, e) => a.reconnect()));
            }
            if (accounts.Count > 0)
                trayMenu.MenuItems.Add("-");
            trayMenu.MenuItems.Add(new MenuItem("Add account", (s, e) => startCheck(new ValmezaAccount(api, "new-guid"))));
            trayMenu.MenuItems.Add(new MenuItem("Exit", (s, e) => CloseApplication("tray menu exit")));

            // Offline takes priority over unread counts. Unread counts are capped at 9, so 14
            // unread picks "_9_16". Resources are looked up by name.
            string icon = "empty_16";
            if (offline)
                icon = "offline_16";
            else if (unread > 0)
                icon = "_" + Math.Min(unread, 9) + "_16";
            trayIcon.Icon = (Icon)Properties.Resources.ResourceManager.GetObject(icon);
            // The tooltip shows the uncapped total, for example "Valmeza (14)".
            trayIcon.Text = unread > 0 ? "Valmeza (" + unread + ")" : "Valmeza";
        }

        /// <summary>
        /// Polling stops first, then toasts close and the tray icon is hidden so no stale icon is
        /// left behind. CEF is shut down before the message loop ends.
        /// </summary>
        public void CloseApplication(string reason)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => CloseApplication(reason)));
                return;
            }
            ValmezaAPI.log("CloseApplication: " + reason);
            lock (ValmezaAPI.instance.accounts)
                ValmezaAPI.instance.accounts.ForEach(a => a.cancelPoll());
            TrayNotifier.CloseAll();
            trayIcon.Visible = false;
            BrowserFrame.ShutdownCEF();
            Application.Exit();
        }

        /// <summary>
        /// Downloads the installer once, starts it and closes the application.
        /// </summary>
        public void StartUpdate(string url)
        {
            // Does nothing while an update is already running, or when a machine policy disables
            // upgrades.
            if (updateStarted || ValmezaAPI.instance.UpgradeDisabled)
                return;
            updateStarted = true;
            string dir = Path.Combine(Path.GetTempPath(), "Valmeza");
            Directory.CreateDirectory(dir);
            // The name comes from the URL path without its query, so ".../setup.exe?x=1" is saved
            // as "setup.exe" in the Valmeza folder under the temp path.
            string file = Path.Combine(dir, Path.GetFileName(new Uri(url).LocalPath));
            ValmezaAPI.log("StartUpdate: downloading " + url + " to " + file);
            WebClientEx client = new WebClientEx();
            client.Headers.Add("User-Agent", ValmezaAPI.USER_AGENT);
            // On a download error only the flag is reset. After a successful download the
            // application closes even if starting the installer threw.
            client.DownloadFileCompleted += (s, e) =>
            {
                if (e.Error != null)
                {
                    ValmezaAPI.log("StartUpdate failed: " + e.Error.Message);
                    updateStarted = false;
                    return;
                }
                ValmezaAPI.log("StartUpdate: starting " + file);
                try
                {
                    Process.Start(file);
                }
                catch (Exception ex)
                {
                    ValmezaAPI.log("StartUpdate: " + ex.Message);
                }
                CloseApplication("update");
            };
            client.DownloadFileAsync(new Uri(url), file);
        }

        /// <summary>
        /// Called on SingleInstance's listener thread when a second launch hands over its
        /// arguments. "/shutdown" or "shutdown", in any case, closes the application; anything else
        /// shows the active account on the UI thread.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            ValmezaAPI.log("SignalExternalCommandLineArgs: " + string.Join(" ", args));
            if (args.Any(a => string.Equals(a, "/shutdown", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "shutdown", StringComparison.OrdinalIgnoreCase)))
                CloseApplication("shutdown argument");
            else
                BeginInvoke(new Action(showActiveAccount));
            return true;
        }
    }
}
