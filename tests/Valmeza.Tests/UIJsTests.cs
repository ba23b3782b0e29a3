using CefSharp;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Valmeza.Tests
{
    // FL_UI_Async: the web app's calls into the program.
    public partial class Suite
    {
        [Fact]
        public void PageScriptsCallTheProgramThroughFL_UI_Async()
        {
            ValmezaAccount a = F.SignIn(App.Alice);
            Assert.Equal("alice@example.com", a.Email);
            Assert.Equal("#2a7ae2", a.Color);
            a.Frame.Browser.ExecuteScriptAsync("FL_UI_Async.setUnreadCount(3); FL_UI_Async.setOnline(false);");
            Assert.True(App.WaitFor(() => a.unread_convs == 3 && F.Tray().Any(t => t.StartsWith("Alice Example (alice@example.com) (3)"))));
            Assert.True(App.WaitFor(() => a.appStatus == ValmezaAccount.AppStatus.JS_SET_OFFLINE && !a.connected));
            a.Frame.Browser.ExecuteScriptAsync("FL_UI_Async.setOnline(true)");
            Assert.True(App.WaitFor(() => a.appStatus == ValmezaAccount.AppStatus.ONLINE && a.connected));
        }

        [Fact]
        public void PageMenuFillsTheAccountMenuWithoutItsLogOutAndRunsMenuAction()
        {
            ValmezaAccount a = F.SignIn(App.Alice);
            Menu menu = F.Ui(() => ((BrowserWindow)a.Frame.FindForm()).getAccountMenu());
            a.Frame.uijs.populateAccountMenu("[{\"item_id\":\"account_menu_logout\",\"title\":\"Sign out\"},{\"item_id\":\"m1\",\"title\":\"One\"}]");
            Assert.True(App.WaitFor(() => F.Ui(() => string.Join(",", menu.MenuItems.Cast<MenuItem>().Select(m => m.Text))) == "Log out,One"));
            long mark = F.Mark();
            F.Ui(() => menu.MenuItems[1].PerformClick());
            Assert.True(App.WaitFor(() => F.Log(mark).Contains("console: 'menuAction m1'")));

            // a menu update for a window that is gone gives up instead of retrying forever
            ValmezaAccount other;
            BrowserFrame closed = F.NewFrame(out other);
            F.Ui(() => closed.FindForm().Close());
            Assert.True(Task.Run(() => closed.updateMenu()).Wait(5000));
        }

        [Fact]
        public void ReturnCheckReloadsThreeTimesThenReportsConnectionProblems()
        {
            ValmezaAccount a;
            BrowserFrame f = F.NewFrame(out a);
            F.Ui(() => f.Browser.Visible = true);
            for (int i = 1; i <= 3; i++)
            {
                f.uijs.returnCheck(false);
                Assert.Equal(i, f.uijs.reloadCount);
            }
            Task fourth = Task.Run(() => f.uijs.returnCheck(false));
            Assert.Contains("Connection problems", F.Dialog());
            Assert.True(fourth.Wait(10000));
            Assert.False(F.Ui(() => f.Browser.Visible));
            f.uijs.returnCheck(true);
            Assert.Equal(0, f.uijs.reloadCount);
        }

        [Fact]
        public void OpenInBrowserHandsOnlyWebLinksToTheSystem()
        {
            ValmezaAccount a;
            BrowserFrame f = F.NewFrame(out a);
            long mark = F.Mark();
            f.uijs.openInBrowser("file:///etc/passwd");
            f.uijs.openInBrowser("https://example.com/x");
            string log = F.Log(mark);
            Assert.DoesNotContain("file:///etc/passwd", log);
            Assert.Contains("SystemExecute(https://example.com/x)", log);
        }

        [Fact]
        public void UIJsAnswersVersionFileSafetyAndClipboard()
        {
            ValmezaAccount a;
            UIJs js = F.NewFrame(out a).uijs;
            var version = (IDictionary<string, object>)SimpleJson.SimpleJson.DeserializeObject(js.getVersion());
            Assert.Equal(ValmezaAPI.VERSION, version["version"]);
            Assert.Equal("1", version["api_version"]);

            string pdf = "{\"file_name\":\"a.pdf\",\"file_type\":\"application/pdf\"}";
            Assert.True(js.canOpenFile(pdf));
            Assert.False(js.canOpenFile("{\"file_name\":\"a.exe\",\"file_type\":\"\"}"));
            F.Api.openSafeFiles = false;
            Assert.False(js.canOpenFile(pdf));
            F.Api.openSafeFiles = true;

            js.setClipboard("copied text", null, null);
            Assert.True(App.WaitFor(() => js.getClipboard(null) == "copied text"));
        }

        [Fact]
        public void NotificationShowsAToastWhileTheWindowIsNotFocused()
        {
            F.SignIn(App.Alice);
            ValmezaAccount a;
            BrowserFrame f = F.NewFrame(out a);
            a.Frame = f;
            f.uijs.deliverNotification("Title", "Message body", "n1");
            Assert.True(App.WaitFor(() => F.Forms().OfType<TrayNotifier>().Any(t => F.Ui(() => t.Controls.Cast<Control>().Any(c => c.Text == "Message body")))));
            F.Ui(TrayNotifier.CloseAll);
            Assert.True(App.WaitFor(() => !F.Forms().OfType<TrayNotifier>().Any()));
        }
    }
}
