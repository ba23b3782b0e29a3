/*
 * Holds process-wide state: the base address and version strings, settings read from the registry,
 * the file log, and the account lists. The constructor publishes the object as instance, which
 * MainForm and the other classes read. Accounts live in two lists under one lock on accounts: the
 * added ones and pending ones not yet promoted. loadAccounts fills them from the registry, and
 * addAccount promotes a pending account. After a connected login, startPoll runs one background
 * poll loop per account that keeps connected and the unread count current. updateSelector pushes
 * changes to the tray and the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Win32;

namespace Valmeza
{
    public class ValmezaAPI
    {
        /// <summary>
        /// A path under HKEY_CURRENT_USER.
        /// </summary>
        private const string ConfigKey = "Software\\Valmeza\\Config";

        public static ValmezaAPI instance = null;

        /// <summary>
        /// Static fields initialize in order from top to bottom, so BASEURI is ready before APIURI,
        /// and VERSION is ready before USER_AGENT.
        /// </summary>
        public static readonly string BASEURI = getBaseUri();
        public static readonly string APIURI = BASEURI;
        public static readonly string VERSION = typeof(ValmezaAPI).Assembly.GetName().Version.ToString();
        public static readonly string OSVERSION = Environment.OSVersion.VersionString;
        public static readonly string APIVERSION = "1";
        /// <summary>
        /// The form is "ValmezaWin/&lt;assembly version&gt; (&lt;OS version string&gt;)".
        /// </summary>
        public static readonly string USER_AGENT = "ValmezaWin/" + VERSION + " (" + OSVERSION + ")";
        public static int CEFLogSeverity = 0;
        /// <summary>
        /// Set by the MainForm constructor to the UI thread's id.
        /// </summary>
        public static int mainThreadId = 0;

        private static readonly object logLock = new object();

        public double browser_ZoomLevel = 0.0;
        public bool playSounds = true;
        public bool openSafeFiles = true;
        public bool checkSpelling = true;
        public bool HighDPISupport = false;
        public string networkProxy = "";
        public bool UpgradeDisabled = false;

        /// <summary>
        /// Callers lock on this list before reading it. The same lock also guards pendingAccounts
        /// and, in removeAccount and getActiveAccount, activeAccount.
        /// </summary>
        public List<ValmezaAccount> accounts = new List<ValmezaAccount>();
        private List<ValmezaAccount> pendingAccounts = new List<ValmezaAccount>();
        private ValmezaAccount activeAccount = null;
        /// <summary>
        /// The accounts that have a running poll thread, guarded by their own lock.
        /// </summary>
        private HashSet<ValmezaAccount> polling = new HashSet<ValmezaAccount>();

        public event EventHandler<APIStatusChangeArgs> OnAPIStatusChange;

        public ValmezaAPI()
        {
            instance = this;
            // Each account's poll holds a connection open; the API calls need more than the
            // default two per host.
            ServicePointManager.DefaultConnectionLimit = 50;
            RegistryKey config = Registry.CurrentUser.CreateSubKey(ConfigKey);
            // The value is stored as an invariant-culture string. If parsing fails, TryParse sets
            // browser_ZoomLevel to 0.
            double.TryParse(config.GetValue("ZoomLevel", "0").ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out browser_ZoomLevel);
            playSounds = readFlag(config, "PlaySounds", true);
            openSafeFiles = readFlag(config, "OpenSafeFiles", true);
            checkSpelling = readFlag(config, "CheckSpelling", true);
            HighDPISupport = readFlag(config, "HighDPISupport", false);
            networkProxy = config.GetValue("NetworkProxy", "").ToString();
            try
            {
                // Reads a machine-wide policy from HKEY_LOCAL_MACHINE. A missing key means false,
                // and an error is logged while the value stays false.
                RegistryKey policies = Registry.LocalMachine.OpenSubKey("Software\\Policies\\Valmeza");
                UpgradeDisabled = policies != null && readFlag(policies, "UpgradeDisabled", false);
            }
            catch (Exception ex)
            {
                log("policies: " + ex.Message);
            }
        }

        private static string getBaseUri()
        {
            string uri = Environment.GetEnvironmentVariable("VALMEZA_BASEURI");
            if (string.IsNullOrWhiteSpace(uri))
                uri = "https://app.valmeza.com/";
            return uri.EndsWith("/") ? uri : uri + "/";
        }

        private static bool readFlag(RegistryKey key, string name, bool defaultValue)
        {
            // Any non-zero value means true, and a missing value falls back to the default given
            // as 1 or 0.
            return Convert.ToInt32(key.GetValue(name, defaultValue ? 1 : 0)) != 0;
        }

        /// <summary>
        /// Every line goes to debug output. Unless toFile is false, it is also appended to
        /// valmeza.log in the local application data folder. The lock stops lines from different
        /// threads interleaving, and write errors are ignored.
        /// </summary>
        public static void log(string msg, int level = 0, bool toFile = true)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + msg;
            Debug.WriteLine(line);
            if (!toFile)
                return;
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valmeza");
                lock (logLock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "valmeza.log"), line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Used to open downloaded files and links. A failure is only logged and never reaches the
        /// caller.
        /// </summary>
        public static void SystemExecute(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception ex)
            {
                log("SystemExecute(" + url + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Written with the invariant culture, so the constructor's parse reads it back the same
        /// way.
        /// </summary>
        public void storeZoomLevel()
        {
            Registry.CurrentUser.CreateSubKey(ConfigKey).SetValue("ZoomLevel", browser_ZoomLevel.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Initials are stored per guid in a subkey. A missing subkey or value gives "".
        /// </summary>
        public string getInitials(string guid)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigKey + "\\initials");
            return key == null ? "" : key.GetValue(guid, "").ToString();
        }

        public void addInitials(string guid, string initials)
        {
            Registry.CurrentUser.CreateSubKey(ConfigKey + "\\initials").SetValue(guid, initials);
        }

        #region Accounts

        /// <summary>
        /// Creates the stored accounts, and one from a legacy single-account config, and returns
        /// all of them.
        /// </summary>
        public List<ValmezaAccount> loadAccounts()
        {
            RegistryKey config = Registry.CurrentUser.CreateSubKey(ConfigKey);
            RegistryKey accountsKey = config.CreateSubKey("accounts");
            foreach (string guid in accountsKey.GetSubKeyNames())
                new ValmezaAccount(this, guid);

            object ticket = config.GetValue("Ticket");
            object cookies = config.GetValue("Cookies");
            // The legacy values are deleted after conversion, so the conversion happens only once.
            // Passing false means no error if a value is already gone.
            if (ticket != null && cookies != null)
            {
                log("converting legacy config");
                new ValmezaAccount(this, "legacy-guid", ticket.ToString(), cookies.ToString());
                config.DeleteValue("Ticket", false);
                config.DeleteValue("Cookies", false);
            }
            lock (accounts)
                return accounts.Concat(pendingAccounts).ToList();
        }

        /// <summary>
        /// Moves an account from pending to added, without creating duplicates.
        /// </summary>
        public void addAccount(ValmezaAccount a)
        {
            lock (accounts)
            {
                pendingAccounts.Remove(a);
                if (!accounts.Contains(a))
                    accounts.Add(a);
            }
        }

        public void addPendingAccount(ValmezaAccount a)
        {
            lock (accounts)
            {
                if (!pendingAccounts.Contains(a))
                    pendingAccounts.Add(a);
            }
        }

        public void removeAccount(ValmezaAccount a)
        {
            lock (accounts)
            {
                accounts.Remove(a);
                pendingAccounts.Remove(a);
                // The active account falls back to the first remaining account, or null when none
                // is left.
                if (activeAccount == a)
                    activeAccount = accounts.FirstOrDefault();
            }
            updateUnreadConvs();
        }

        /// <summary>
        /// except lets a caller look for another account that has the same guid as a given one.
        /// </summary>
        public ValmezaAccount findAccountByGuid(string guid, ValmezaAccount except)
        {
            lock (accounts)
                return accounts.FirstOrDefault(a => a != except && a.Guid == guid);
        }

        /// <summary>
        /// Returns null only when nothing is active and there are no accounts.
        /// </summary>
        public ValmezaAccount getActiveAccount()
        {
            lock (accounts)
                return activeAccount ?? accounts.FirstOrDefault();
        }

        public void activateAccount(ValmezaAccount a, bool interactive)
        {
            log(string.Format("activateAccount({0},{1})", a.Guid, interactive));
            activeAccount = a;
            // Only the window work is queued on the UI thread; activeAccount changes right away.
            MainForm.Instance.BeginInvoke(new Action(() => ValmezaWindow.ShowValmezaWindow(a)));
        }

        public void StoreConfig()
        {
            lock (accounts)
                accounts.ForEach(a => a.StoreConfig());
        }

        /// <summary>
        /// A poll starts only for a connected account, but the tray and selector update in every
        /// case.
        /// </summary>
        public void loginSuccessfulNotify(ValmezaAccount a, bool interactive)
        {
            if (a.connected)
            {
                a.appStatus = ValmezaAccount.AppStatus.ONLINE;
                startPoll(a);
            }
            updateUnreadConvs();
        }

        /// <summary>
        /// One poll loop per account, on a background thread, until the account logs out or is
        /// removed.
        /// </summary>
        private void startPoll(ValmezaAccount a)
        {
            lock (polling)
            {
                // HashSet.Add returns false when the account is already polling, so each account
                // has at most one loop.
                if (!polling.Add(a))
                    return;
            }
            Thread t = new Thread(() =>
            {
                int conv_count = 0;
                int statusCode;
                // The loop ends once logout is requested or the account is in neither list.
                while (!a.logoutCalled && (accounts.Contains(a) || pendingAccounts.Contains(a)))
                {
                    // On success the count filled in by doPollInternal becomes the unread total.
                    // On a failure that is not a logout, the account is marked offline and the
                    // next attempt waits 10 seconds.
                    if (a.doPollInternal(ref conv_count, out statusCode))
                    {
                        a.setUnreadConvs(conv_count);
                        a.connected = true;
                    }
                    else if (!a.logoutCalled)
                    {
                        a.connected = false;
                        Thread.Sleep(10000);
                    }
                }
                a.log("poll loop ended");
                // Removing the account from polling lets a later login start a new loop.
                lock (polling)
                    polling.Remove(a);
            });
            t.IsBackground = true;
            t.Start();
        }

        public void updateUnreadConvs()
        {
            updateSelector();
        }

        /// <summary>
        /// Shows the accounts' data and unread counts in the tray and the window's selector.
        /// </summary>
        public void updateSelector()
        {
            // MainForm.Instance is null until the main form exists. setTrayMenu moves itself to
            // the UI thread.
            if (MainForm.Instance != null)
                MainForm.Instance.setTrayMenu();
            ValmezaWindow.updateSelector();
        }

        public void DoAPIStatusChange(APIStatusChangeArgs e)
        {
            // The local copy keeps an unsubscribe between the null check and the call from leaving
            // a null delegate to call.
            EventHandler<APIStatusChangeArgs> handler = OnAPIStatusChange;
            if (handler != null)
                handler(this, e);
        }

        #endregion
    }
}
