/*
 * Drives the account window's BrowserFrame by calling its CefSharp handler interfaces directly:
 * OnBeforeBrowse, OnBeforePopup, OnPreKeyEvent, OnBeforeContextMenu and OnRenderProcessTerminated,
 * fed with the stub request, window and menu types. Each test checks the outcome through the
 * shared App fixture F: the program log, the stub servers' request logs, the registry, the
 * clipboard and the open forms. Frames come from F.NewFrame or F.SignIn. Work on WinForms controls
 * goes through F.Ui on the UI thread, and loads, reloads and downloads finish asynchronously, so
 * results are awaited with App.WaitFor polling.
 */
using CefSharp;
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Valmeza.Tests
{
    // The account window's frame: page, navigation rules, popups, zoom and context menu.
    public partial class Suite
    {
        [Fact]
        public void AccountWindowShowsThePageAndHidesTheAnimationWhenItHasLoaded()
        {
            // SignIn has already waited for the page to load, so here both the browser and its
            // window must be visible and the log must hold the account's tab-separated returnCheck
            // line with b=True.
            ValmezaAccount a = F.SignIn(App.Alice);
            Assert.True(F.Ui(() => a.Frame.Browser.Visible && a.Frame.FindForm().Visible));
            Assert.True(App.WaitFor(() => F.Log().Contains(App.Alice + "\treturnCheck, b=True")));
        }

        [Fact]
        public void ServerErrorPageIsReloadedAfterASecond()
        {
            ValmezaAccount a;
            // The frame loads the fail server's root page; that server's stdout lines land in
            // FailLog, which writer and readers touch only under lock(FailLog).
            F.NewFrame(out a, "http://127.0.0.1:" + F.FailPort + "/");
            Func<string[]> gets = () => { lock (F.FailLog) return F.FailLog.Where(l => l.Contains(" GET / ")).ToArray(); };
            // Two GETs of / are expected: the first answered 503, the second, issued by the
            // frame's own reload, answered 302.
            Assert.True(App.WaitFor(() => gets().Length == 2));
            Assert.EndsWith("-> 503", gets()[0]);
            Assert.EndsWith("-> 302", gets()[1]);
        }

        [Fact]
        public void LoadErrorReloadsAfterFiveMinutesAndAGoneRendererReloadsAtOnce()
        {
            ValmezaAccount a;
            // Port 1 on loopback is expected to refuse the connection, so the load fails and the
            // frame's private reloadTimer, read by reflection, must become enabled with 5 * 60 *
            // 1000 = 300000 ms.
            BrowserFrame f = F.NewFrame(out a, "http://127.0.0.1:1/");
            var timer = App.Get<Timer>(f, "reloadTimer");
            Assert.True(App.WaitFor(() => timer.Enabled));
            Assert.Equal(5 * 60 * 1000, timer.Interval);

            f = F.NewFrame(out a, "http://127.0.0.1:" + F.FailPort + "/gone");
            Func<int> gets = () => { lock (F.FailLog) return F.FailLog.Count(l => l.Contains(" GET /gone ")); };
            // Once the first GET of /gone is logged, a renderer crash is simulated; a second GET
            // within WaitFor's 20 seconds shows the reload did not wait for the five-minute timer.
            Assert.True(App.WaitFor(() => gets() == 1));
            ((IRequestHandler)f).OnRenderProcessTerminated(f.Browser, f.Browser, CefTerminationStatus.ProcessCrashed);
            Assert.True(App.WaitFor(() => gets() == 2));
        }

        /// <summary>
        /// CefSharp's OnBeforeBrowse returns true to cancel a navigation, so true here means the
        /// frame took over the link itself instead of letting the page load.
        /// </summary>
        bool browse(BrowserFrame f, string url)
        {
            return ((IRequestHandler)f).OnBeforeBrowse(f.Browser, f.Browser, f.Browser, new Req(url), false);
        }

        /// <summary>
        /// Returns whether action logged a fresh account out; first a plain login URL must be
        /// allowed through without calling logout, so a true result can only come from action.
        /// </summary>
        bool loggedOutBy(Action<BrowserFrame> action)
        {
            ValmezaAccount a;
            BrowserFrame f = F.NewFrame(out a);
            Assert.False(browse(f, F.BaseUri + "login"));
            Assert.False(a.logoutCalled);
            action(f);
            return a.logoutCalled;
        }

        [Fact]
        public void LoginAndLogoutLinksOrOnLogoutLogTheAccountOutAndFileLinksDownload()
        {
            // A login URL with a query, a logout URL and the page's onLogout call through uijs
            // must each log the account out, and both URLs must be cancelled.
            Assert.True(loggedOutBy(f => Assert.True(browse(f, F.BaseUri + "login?next=%2F"))));
            Assert.True(loggedOutBy(f => Assert.True(browse(f, F.BaseUri + "logout?now"))));
            Assert.True(loggedOutBy(f => f.uijs.onLogout()));

            ValmezaAccount b;
            BrowserFrame g = F.NewFrame(out b);
            // A valmeza-file link is cancelled as navigation and must instead add exactly one
            // DownloadFile entry to the frame's download bar.
            Assert.True(browse(g, "valmeza-file://file/none.txt"));
            Assert.True(App.WaitFor(() => F.Ui(() => g.downloadBar.Controls.OfType<DownloadFile>().Count()) == 1));
        }

        [Fact]
        public void PopupsGetTheirOwnSizedWindowAndOtherNewWindowsGoToTheSystemBrowser()
        {
            BrowserFrame f = F.SignIn(App.Alice).Frame;
            var before = F.Forms();
            // The popup asks for 900 by 100; the new window is found as the visible BrowserWindow
            // that was not open before.
            f.uijs.openPopup(F.BaseUri + "none", 900, 100);
            Form popup = null;
            Assert.True(App.WaitFor(() => (popup = F.Forms().Except(before).OfType<BrowserWindow>().FirstOrDefault()) != null));
            // chrome is what the account's window adds around its browser, so the popup must be
            // 900 plus that width wide, while its height is expected to be 600 whatever height was
            // asked for.
            Size chrome = F.Ui(() => f.FindForm().Size - f.Browser.Size);
            Assert.Equal(new Size(900 + chrome.Width, 600), F.Ui(() => popup.Size));
            F.Ui(popup.Close);

            ILifeSpanHandler h = f;
            bool noJs = false;
            IWebBrowser created;
            // Mark records the log's current length, so Log(mark) below returns only what these
            // popup calls write.
            long mark = F.Mark();
            // OnBeforePopup returning true cancels the popup: the mailto and https links must be
            // handed to SystemExecute, and the ftp link refused with a log line naming its scheme.
            foreach (string url in new[] { "mailto:x@example.com", "https://example.com/", "ftp://example.com/f" })
                Assert.True(h.OnBeforePopup(f.Browser, f.Browser, f.Browser, url, "", WindowOpenDisposition.NewForegroundTab, true, null, new WinInfo(), null, ref noJs, out created));
            // A URL under the service's own base address returns false, letting CEF create the
            // popup window.
            Assert.False(h.OnBeforePopup(f.Browser, f.Browser, f.Browser, F.BaseUri + "oauth", "", WindowOpenDisposition.NewForegroundTab, true, null, new WinInfo(), null, ref noJs, out created));
            string log = F.Log(mark);
            Assert.Contains("SystemExecute(mailto:x@example.com)", log);
            Assert.Contains("SystemExecute(https://example.com/)", log);
            Assert.DoesNotContain("SystemExecute(ftp:", log);
            Assert.Contains("not opening url with scheme 'ftp'", log);
        }

        [Fact]
        public void CtrlPlusMinusAndZeroZoomWithinBoundsAndStoreTheLevel()
        {
            ValmezaAccount a;
            BrowserFrame f = F.NewFrame(out a);
            IKeyboardHandler k = f;
            // press sends one raw key-down with the given modifiers straight to the keyboard
            // handler and returns the API's zoom level after it.
            Func<int, CefEventFlags, double> press = (key, modifiers) =>
            {
                bool shortcut = false;
                k.OnPreKeyEvent(f.Browser, f.Browser, KeyType.RawKeyDown, key, 0, modifiers, false, ref shortcut);
                return F.Api.browser_ZoomLevel;
            };
            CefEventFlags ctrl = CefEventFlags.ControlDown, pad = CefEventFlags.ControlDown | CefEventFlags.IsKeyPad;
            // This first press resets the zoom to 0, so the checks below start from a known level.
            press(0x30, ctrl);
            Assert.True(press(0xBB, ctrl) > 0);
            // The level is stored as ZoomLevel in HKCU Software\Valmeza\Config, formatted with the
            // invariant culture so the decimal point does not depend on the locale.
            Assert.Equal(F.Api.browser_ZoomLevel.ToString(CultureInfo.InvariantCulture), Registry.CurrentUser.OpenSubKey(@"Software\Valmeza\Config").GetValue("ZoomLevel"));
            // Thirty further presses must stop at an upper bound between 2.1 and 2.3.
            for (int i = 0; i < 30; i++)
                press(0xBB, ctrl);
            Assert.InRange(F.Api.browser_ZoomLevel, 2.1, 2.3);
            // The keypad variant must reset the zoom to 0 as well, and thirty keypad presses must
            // then stop at a lower bound between -1.5 and -1.2.
            Assert.Equal(0, press(0x60, pad));
            for (int i = 0; i < 30; i++)
                press(0x6D, pad);
            Assert.InRange(F.Api.browser_ZoomLevel, -1.5, -1.2);
            Assert.Equal(0, press(0x30, ctrl));

            bool sc = false;
            // A key pressed with no modifiers must be reported as handled and must open a window
            // titled "Developer tools…", which is closed again so later tests see no extra form.
            Assert.True(k.OnPreKeyEvent(f.Browser, f.Browser, KeyType.RawKeyDown, 0x7B, 0, CefEventFlags.None, false, ref sc));
            Form tools = null;
            Assert.True(App.WaitFor(() => (tools = F.Forms().FirstOrDefault(x => x.Text.StartsWith("Developer tools"))) != null));
            F.Ui(tools.Close);
        }

        /// <summary>
        /// Runs OnBeforeContextMenu through F.Ui, on the thread that owns the frame's controls.
        /// </summary>
        void contextMenu(BrowserFrame f, IContextMenuParams p, IMenuModel m)
        {
            F.Ui(() => ((IContextMenuHandler)f).OnBeforeContextMenu(f.Browser, f.Browser, f.Browser, p, m));
        }

        [Fact]
        public void ContextMenuOnALinkOnlyCopiesTheLinkAddress()
        {
            ValmezaAccount a;
            BrowserFrame f = F.NewFrame(out a);
            // The model starts with Back and Copy labelled by their enum names; on a link only one
            // visible item may remain, relabelled "Copy link address".
            var model = new Model(CefMenuCommand.Back, CefMenuCommand.Copy);
            var link = new MenuParams { LinkUrl = "https://example.com/a" };
            contextMenu(f, link, model);
            Assert.Equal(new[] { "Copy link address" }, model.Shown);
            // Running the first command must put the link URL on the clipboard, which is read
            // through F.Ui because Clipboard needs an STA thread.
            F.Ui(() => ((IContextMenuHandler)f).OnContextMenuCommand(f.Browser, f.Browser, f.Browser, link, model.GetCommandIdAt(0), CefEventFlags.None));
            Assert.Equal("https://example.com/a", F.Ui(() => Clipboard.GetText()));
        }

        [Fact]
        public void ContextMenuIsEmptyOnPlainTextAndKeepsOnlyRelabelledEditCommands()
        {
            ValmezaAccount a;
            BrowserFrame f = F.NewFrame(out a);
            var plain = new Model(CefMenuCommand.Back, CefMenuCommand.Copy);
            contextMenu(f, new MenuParams(), plain);
            Assert.Empty(plain.Items);

            // With a selection, Undo, Copy and SelectAll must stay visible, SelectAll relabelled
            // from its enum name to "Select all". The command id 999 lies outside the enum.
            var selected = new Model(CefMenuCommand.Undo, CefMenuCommand.Copy, CefMenuCommand.SelectAll, CefMenuCommand.Find, CefMenuCommand.Print, CefMenuCommand.ViewSource, (CefMenuCommand)999);
            contextMenu(f, new MenuParams { SelectionText = "text" }, selected);
            Assert.Equal(new[] { "Undo", "Copy", "Select all" }, selected.Shown);
            // A count of 4 against three shown labels means one more item is kept in the model but
            // hidden rather than removed.
            Assert.Equal(4, selected.Count);

            var editable = new Model(CefMenuCommand.Paste, CefMenuCommand.AddToDictionary);
            contextMenu(f, new MenuParams { IsEditable = true }, editable);
            Assert.Equal(new[] { "Paste", "Add to dictionary" }, editable.Shown);
        }

        [Fact]
        public void PostFrameSendsItsBodyAsJson()
        {
            // A fresh Guid makes the text unique, so the listen poll cannot match a message from
            // another run.
            string text = "posted " + Guid.NewGuid();
            // The body carries a ticket for bob obtained outside the program; only the frame's
            // POST of this body can deliver the text to alice.
            string body = "{\"ticket\":\"" + F.Ticket("bob") + "\",\"to\":\"alice@example.com\",\"text\":\"" + text + "\"}";
            var a = new ValmezaAccount(F.Api, "new-guid");
            F.Ui(() =>
            {
                var w = new BrowserWindow("post", false, new Rectangle(40, 40, 500, 400));
                w.Controls.Add(new BrowserFrame(a, w, BrowserFrame.PopupType.None, "post", F.BaseUri + "api/message/send", body));
            });
            string listen = "{\"ticket\":\"" + F.Ticket("alice") + "\",\"wait\":false}";
            // Alice's listen call with wait false returns at once, and WaitFor repeats it until
            // the posted text appears.
            Assert.True(App.WaitFor(() => F.Post("api/account/listen", listen).Contains(text)));
        }
    }
}
