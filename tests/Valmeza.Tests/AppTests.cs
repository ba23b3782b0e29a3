using Microsoft.Win32;
using SimpleInstance;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static Valmeza.ValmezaAccount;

namespace Valmeza.Tests
{
    // Start, stored accounts, tray, background poll, update and proxy.
    public partial class Suite
    {
        [Fact]
        public void SecondStartHandsItsCommandLineToTheFirst()
        {
            var first = new Handler();
            string unique = "valmeza-tests-" + Guid.NewGuid();
            Assert.True(SingleInstance.InitializeAsFirstInstance(unique, first));
            Assert.False(SingleInstance.InitializeAsFirstInstance(unique, null));
            Assert.True(App.WaitFor(() => first.Args != null));
            Assert.Equal(Environment.GetCommandLineArgs().Skip(1), first.Args);
        }

        [Fact]
        public void ShutdownGivenToAFirstInstanceEndsItAtOnce()
        {
            MainForm before = MainForm.Instance;
            var main = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "/shutdown" } }));
            main.SetApartmentState(ApartmentState.STA);
            main.IsBackground = true;
            main.Start();
            Assert.True(main.Join(10000));
            Assert.Same(before, MainForm.Instance);
        }

        [Fact, Last]
        public void RunningInstanceShowsTheWindowForArgumentsAndClosesOnShutdown()
        {
            ValmezaAccount a = F.SignIn(App.Alice);
            Form w = F.Ui(() => a.Frame.FindForm());
            F.Ui(w.Hide);
            Assert.True(MainForm.Instance.SignalExternalCommandLineArgs(new[] { "--open" }));
            Assert.True(App.WaitFor(() => F.Ui(() => w.Visible)));
            int exits = F.Exits;
            MainForm.Instance.SignalExternalCommandLineArgs(new[] { "shutdown" });
            Assert.True(App.WaitFor(() => F.Exits > exits));
        }

        [Fact]
        public void LegacyConfigBecomesAnAccountThatComesOnlineWithItsPage()
        {
            string ticket = F.Ticket("bob");
            var uri = new Uri(F.BaseUri);
            var cookies = new MemoryStream();
            SerializeCookies(new CookieCollection { new Cookie("vsid", ticket, "/", uri.Host) }, uri, cookies);
            RegistryKey config = Registry.CurrentUser.CreateSubKey(@"Software\Valmeza\Config");
            config.SetValue("Ticket", ticket);
            config.SetValue("Cookies", Encoding.UTF8.GetString(cookies.ToArray()));

            var running = F.Api.accounts.ToList();
            ValmezaAccount legacy = F.Api.loadAccounts().Single(a => a.Guid == "legacy-guid");
            // loadAccounts also made the stored accounts, which are running already
            F.Api.accounts.Except(running).ToList().ForEach(F.Api.removeAccount);
            Assert.Null(config.GetValue("Ticket"));
            Assert.Null(config.GetValue("Cookies"));

            legacy.checkConnection(false, true);
            Assert.Equal(AppStatus.ONLINE, legacy.appStatus);
            Assert.True(App.WaitFor(() => F.Loaded(legacy) && legacy.Guid == App.Bob));
        }

        [Fact]
        public void CheckConnectionWithoutAValidTicketAsksForSignIn()
        {
            var none = new ValmezaAccount(F.Api, "new-guid");
            none.checkConnection(false, true);
            Assert.Equal(AppStatus.LOGIN_NEEDED, none.appStatus);

            var stale = new ValmezaAccount(F.Api, "stale-guid") { Ticket = "0123456789abcdef" };
            stale.StoreConfig();
            stale.checkConnection(false, true);
            Assert.Equal(AppStatus.LOGIN_NEEDED, stale.appStatus);
            Assert.True(App.WaitFor(() => Registry.CurrentUser.OpenSubKey(@"Software\Valmeza\Config\accounts\stale-guid") == null));
            Assert.True(App.WaitFor(() => string.Join("|", F.Tray()).Contains("stale-guid - signed out|Sign in")));
            Assert.True(App.WaitFor(() => LoginForm.Instance != null));
            F.Api.removeAccount(stale);
        }

        [Fact, Last]
        public void ServerDownMeansConnectionFailedRetriedEvery10sWithReconnectInTheTray()
        {
            var a = new ValmezaAccount(F.Api, "down-guid") { Ticket = "0123456789abcdef" };
            F.StopServer();
            try
            {
                Assert.Equal("", a.doLogin("bob@example.com", "bob-pass"));
                Assert.Equal(LoginStatus.FailedNetwork, a.loginStatus);
                a.checkConnection(false, true);
                Assert.Equal(AppStatus.CONNECTION_FAILED, a.appStatus);
                var retry = App.Get<System.Timers.Timer>(a, "checkTimer");
                Assert.True(retry.Enabled);
                Assert.Equal(10000, retry.Interval);
                Assert.True(App.WaitFor(() => string.Join("|", F.Tray()).Contains("down-guid - offline|Reconnect")));

                // a server that takes the check and drops it without an answer fails the connection too
                var drop = new System.Net.Sockets.TcpListener(IPAddress.Loopback, F.Port);
                drop.Start();
                ThreadPool.QueueUserWorkItem(o => { try { while (true) using (var c = drop.AcceptTcpClient()) c.GetStream().Read(new byte[65536], 0, 65536); } catch (Exception) { } });
                var dropped = new ValmezaAccount(F.Api, "drop-guid") { Ticket = "0123456789abcdef" };
                dropped.checkConnection(false, true);
                drop.Stop();
                App.Get<System.Timers.Timer>(dropped, "checkTimer")?.Stop();
                Assert.Equal(AppStatus.CONNECTION_FAILED, dropped.appStatus);
            }
            finally
            {
                F.Server("");
            }
            F.TrayClick("down-guid", 1);
            Assert.True(App.WaitFor(() => a.appStatus == AppStatus.LOGIN_NEEDED, 5));
            F.Api.removeAccount(a);
        }

        [Fact, Last]
        public void ForcedUpgradeUnderPolicyShowsAMessageAndExitsKeepingTheAccount()
        {
            F.Server("--force-upgrade http://127.0.0.1:1/setup.exe");
            int exits = F.Exits;
            var a = new ValmezaAccount(F.Api, "upgrade-guid") { Ticket = "0123456789abcdef" };
            a.StoreConfig();
            string dialog;
            F.Api.UpgradeDisabled = true;
            try
            {
                Task check = Task.Run(() => a.checkConnection(false, true));
                dialog = F.Dialog();
                Assert.True(check.Wait(10000));
            }
            finally
            {
                F.Api.UpgradeDisabled = false;
            }
            Assert.Contains("outdated and needs to be updated!", dialog);
            Assert.True(App.WaitFor(() => F.Exits > exits));
            Assert.Equal(AppStatus.UPGRADE_NEEDED, a.appStatus);
            Thread.Sleep(500);
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\Valmeza\Config\accounts\upgrade-guid"));
        }

        [Fact]
        public void TrayShowsTheUnreadTotalAndEachAccountWithItsCount()
        {
            ValmezaAccount a = F.SignIn(App.Alice);
            NotifyIcon icon = App.Get<NotifyIcon>(MainForm.Instance, "trayIcon");
            Assert.True(F.Ui(() => icon.Visible && !MainForm.Instance.Visible));
            F.Api.accounts.ToList().ForEach(x => x.setUnreadConvs(0));
            Func<string> tip = () => F.Ui(() => icon.Text);
            a.setUnreadConvs(4);
            Assert.True(App.WaitFor(() => tip() == "Valmeza (4)"));
            string[] tray = F.Tray();
            Assert.Contains(tray, t => t.StartsWith("Alice Example (alice@example.com) (4)"));
            Assert.Equal(new[] { "-", "Add account", "Exit" }, tray.Skip(tray.Length - 3));
            a.setUnreadConvs(0);
            Assert.True(App.WaitFor(() => tip() == "Valmeza"));
        }

        [Fact]
        public void TrayListsAnAccountSignedInThroughTheFormAsSignedIn()
        {
            F.SignOut(App.Bob);
            ValmezaAccount a = F.SignIn(App.Bob);
            Assert.Equal(AppStatus.ONLINE, a.appStatus);
            Assert.True(App.WaitFor(() => F.Tray().Contains(a.getFullname())));
        }

        [Fact]
        public void BackgroundPollSetsTheUnreadCountWhenAMessageArrives()
        {
            ValmezaAccount a = F.SignIn(App.Alice);
            a.setUnreadConvs(0);
            F.Post("api/message/send", "{\"ticket\":\"" + F.Ticket("bob") + "\",\"to\":\"alice@example.com\",\"text\":\"hi\"}");
            Assert.True(App.WaitFor(() => a.unread_convs > 0));
        }

        [Fact, Last]
        public void PollWithADownloadUrlStartsTheUpdateUnlessDisabled()
        {
            string url = F.BaseUri + "file/notes.txt";
            F.Server("--download-url " + url);
            var a = new ValmezaAccount(F.Api, "new-guid") { Ticket = F.Ticket("bob") };
            int convs = 0, status;
            long mark = F.Mark();
            F.Api.UpgradeDisabled = true;
            Assert.True(a.doPollInternal(ref convs, out status, true));
            F.Api.UpgradeDisabled = false;
            Assert.Contains("upgrade disabled by policy", F.Log(mark));
            Assert.DoesNotContain("StartUpdate", F.Log(mark));
            Assert.True(a.doPollInternal(ref convs, out status, true));
            Assert.Contains("StartUpdate: downloading " + url, F.Log(mark));
            // The server serves files to signed-in sessions only, so this download ends in 404.
            Assert.True(App.WaitFor(() => F.Log(mark).Contains("StartUpdate failed")));
        }

        [Fact, Last]
        public void UpdateDownloadsTheInstallerStartsItAndClosesTheApplication()
        {
            string installer = Path.Combine(App.Dir, "files", "notes.txt");
            string target = Path.Combine(Path.GetTempPath(), "Valmeza", "notes.txt");
            if (File.Exists(target))
                File.Delete(target);
            int exits = F.Exits;
            F.Api.UpgradeDisabled = true;
            F.Ui(() => MainForm.Instance.StartUpdate(new Uri(installer).AbsoluteUri));
            F.Api.UpgradeDisabled = false;
            Assert.False(File.Exists(target));

            long mark = F.Mark();
            F.Ui(() => MainForm.Instance.StartUpdate(new Uri(installer).AbsoluteUri));
            Assert.True(App.WaitFor(() => F.Exits > exits));
            Assert.Equal(File.ReadAllText(installer), File.ReadAllText(target));
            Assert.Contains("StartUpdate: starting " + target, F.Log(mark));
        }

        [Fact]
        public void WithoutAProxyTheBrowserEngineConnectsDirectly()
        {
            Assert.Equal(InternetOpenType.Direct, ProxyConfig.GetProxyInformation().AccessType);
            ValmezaAccount a;
            F.NewFrame(out a);
            Assert.Contains("Proxy detected: direct", F.Log());
        }

        [Fact]
        public void StoredCookiesKeepOnlyThoseOfTheServiceHost()
        {
            var uri = new Uri(ValmezaAPI.APIURI);
            var stream = new MemoryStream();
            SerializeCookies(new CookieCollection { new Cookie("a", "1", "/", uri.Host), new Cookie("b", "2", "/", "other.example") }, uri, stream);
            stream.Position = 0;
            Assert.Equal("a=1", DeserializeCookies(stream, uri).GetCookies(uri).Cast<Cookie>().Single().ToString());
            Assert.Equal(0, DeserializeCookies("no cookies".ToStream(), uri).Count);
        }
    }
}
