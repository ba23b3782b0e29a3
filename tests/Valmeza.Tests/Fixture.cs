/*
 * Hosts one running copy of the program for every test. App starts the stub servers under mono,
 * clears the program's registry settings, then builds MainForm on its own STA thread together with
 * a hidden guard form and runs the message loop there. Tests reach that thread through Ui, which
 * Invokes on MainForm.Instance. They poll asynchronous results with WaitFor, read private fields
 * with Get and follow the program log with Mark and Log. The assembly attributes run tests one at
 * a time in Orderer's order. The stub classes at the end implement CefSharp interfaces so tests
 * can call the browser handlers directly.
 */
using CefSharp;
using Microsoft.Win32;
using SimpleInstance;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("Valmeza.Tests.Orderer", "Valmeza.Tests")]

namespace Valmeza.Tests
{
    /// <summary>Runs a test after all others: it restarts the server or closes the application.</summary>
    public class LastAttribute : Attribute { }

    /// <summary>
    /// Sorts test cases so those marked [Last] run after all others, since false sorts before true,
    /// and otherwise by method name so the order is the same on every run. The attribute is looked
    /// up by assembly-qualified name through xUnit's own method abstraction.
    /// </summary>
    public class Orderer : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase
        {
            return cases.OrderBy(c => c.TestMethod.Method.GetCustomAttributes(typeof(LastAttribute).AssemblyQualifiedName).Any())
                .ThenBy(c => c.TestMethod.Method.Name);
        }
    }

    /// <summary>
    /// xUnit creates one App for every class in the "app" collection and disposes it after the last
    /// test.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<App> { }

    /// <summary>All tests share one running program (one class in several files).</summary>
    [Collection("app")]
    public partial class Suite
    {
        readonly App F;
        public Suite(App f) { F = f; }
    }

    /// <summary>
    /// The stub servers and the program's UI, started as Program.Main does; a hidden guard form
    /// cancels Application.Exit so CloseApplication is counted instead of ending the UI loop.
    /// </summary>
    public sealed class App : IDisposable
    {
        public const string Alice = "a1f0c2d4-0001-4a6e-9c11-000000000001", Bob = "b2e1d3c5-0002-4b7f-8d22-000000000002";
        /// <summary>
        /// The folder holding the test assembly; it is also the servers' working directory and the
        /// parent of the files folder.
        /// </summary>
        public static readonly string Dir = Path.GetDirectoryName(new Uri(typeof(App).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// FailPort serves the failing pages and Port the main API; each port was free at the
        /// moment it was picked.
        /// </summary>
        public readonly int Port = freePort(), FailPort = freePort();
        public readonly List<string> FailLog = new List<string>();
        public string BaseUri { get { return "http://127.0.0.1:" + Port + "/"; } }
        public ValmezaAPI Api { get { return ValmezaAPI.instance; } }
        /// <summary>
        /// Counts Application.Exit calls that the guard form cancelled.
        /// </summary>
        public int Exits;
        Process server, failServer;
        string serverOptions = "";

        public App()
        {
            // The fail server's output is captured into FailLog, while the main server's output is
            // discarded.
            failServer = start(FailPort, "--fail-page 1", FailLog);
            Server("");
            // Set before the UI thread is started, so it is already in place when MainForm is
            // constructed.
            Environment.SetEnvironmentVariable("VALMEZA_BASEURI", BaseUri);
            // Passing false means no error when the key is absent; each run starts without stored
            // settings such as the zoom level.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valmeza", false);
            var ready = new ManualResetEvent(false);
            var t = new Thread(() =>
            {
                // With a handler attached, WinForms logs UI-thread exceptions through
                // ValmezaAPI.log instead of showing its error dialog.
                Application.ThreadException += (s, e) => ValmezaAPI.log("UI exception: " + e.Exception);
                new MainForm();
                // The guard sits off screen at -50,-50, is 10 by 10, stays out of the taskbar and
                // remains open for the whole run.
                var guard = new Form { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(-50, -50, 10, 10) };
                guard.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.ApplicationExitCall) { Exits++; e.Cancel = true; } };
                guard.Show();
                // Signalled only after MainForm and the guard exist, so the constructor cannot
                // return before Ui has a MainForm.Instance to Invoke on.
                ready.Set();
                // The loop runs without a main form, so closing any one window does not end it.
                Application.Run();
            });
            // WinForms controls and the clipboard need an STA thread; IsBackground lets the test
            // process exit while the loop is still running.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            ready.WaitOne();
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port, which is released again for a server
        /// to take.
        /// </summary>
        static int freePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>
        /// Starts the stub server under mono with the port, users.json, the files folder and the
        /// options. Each stdout line is added to output under its lock when output is given. The
        /// method returns only once a TCP connection to the port succeeds, and fails with "server
        /// start" after WaitFor's 20 seconds.
        /// </summary>
        Process start(int port, string options, List<string> output)
        {
            var p = new Process { StartInfo = new ProcessStartInfo("mono", string.Format("ValmezaServer.exe {0} users.json files {1}", port, options))
                { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true } };
            p.OutputDataReceived += (s, e) => { if (e.Data != null && output != null) lock (output) output.Add(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            Assert.True(WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }), "server start");
            return p;
        }

        /// <summary>(Re)starts the main server with the given options; its sessions are lost.</summary>
        public void Server(string options)
        {
            // Same options and still running: nothing to do, so a test can call Server without
            // losing the sessions.
            if (server != null && !server.HasExited && options == serverOptions)
                return;
            StopServer();
            // The options are recorded here so the next call can compare against them.
            server = start(Port, serverOptions = options, null);
        }

        public void StopServer()
        {
            // Kills a running server; the WaitForExit that follows also covers one that had
            // already ended, so the port is free before a restart binds it.
            if (server != null && !server.HasExited)
                server.Kill();
            server?.WaitForExit();
        }

        public void Dispose()
        {
            StopServer();
            failServer.Kill();
        }

        public static bool WaitFor(Func<bool> ok, int seconds = 20)
        {
            // Polls ok every 50 ms until it returns true or the seconds pass, checking ok before
            // each deadline test; with the default 20 seconds that is about 400 polls before it
            // returns false.
            for (var end = DateTime.Now.AddSeconds(seconds); !ok(); Thread.Sleep(50))
                if (DateTime.Now > end)
                    return false;
            return true;
        }

        /// <summary>
        /// Both run the delegate synchronously on the UI thread through Control.Invoke and block
        /// the caller until it finishes; an exception thrown there is rethrown to the caller.
        /// </summary>
        public T Ui<T>(Func<T> f) { return (T)MainForm.Instance.Invoke(f); }
        public void Ui(Action a) { MainForm.Instance.Invoke(a); }

        public static T Get<T>(object o, string field)
        {
            // Looks the field up on the object's runtime type, so a private field declared in a
            // base class is not found and GetValue is then called on null.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static void Click(Control c)
        {
            // Invoking the protected OnClick raises Click the way a user click would, without a
            // visible control or mouse input.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        public static string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valmeza", "valmeza.log");

        public string Log(long from = 0)
        {
            // FileShare.ReadWrite lets the log be read while the program still holds it open for
            // writing.
            using (var s = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // from is a byte offset taken by Mark; clamping covers a log that shrank: Mark 500
                // on a 300-byte file reads from 300 and yields empty text.
                s.Position = Math.Min(from, s.Length);
                return new StreamReader(s).ReadToEnd();
            }
        }

        public long Mark() { return new FileInfo(LogPath).Length; }

        /// <summary>
        /// POSTs json to a path under BaseUri and returns the response body; a non-success status
        /// throws WebException.
        /// </summary>
        public string Post(string path, string json)
        {
            using (var c = new WebClient())
            {
                c.Headers["Content-Type"] = "application/json";
                return c.UploadString(BaseUri + path, json);
            }
        }

        /// <summary>A fresh session ticket, signed in past the program.</summary>
        public string Ticket(string who)
        {
            string r = Post("api/account/login", "{\"email\":\"" + who + "@example.com\",\"password\":\"" + who + "-pass\"}");
            // The ticket is the run of word characters after "ticket":" in the response.
            return Regex.Match(r, "\"ticket\":\"(\\w+)\"").Groups[1].Value;
        }

        public ValmezaAccount Find(string guid) { return Api.findAccountByGuid(guid, null); }

        /// <summary>True when the account's window shows its page (the loading animation is gone).</summary>
        public bool Loaded(ValmezaAccount a)
        {
            // The loading animation is a PictureBox inside the frame, so when none is left the
            // page is showing.
            return Ui(() => a.Frame != null && !a.Frame.IsDisposed && a.Frame.Browser != null && !a.Frame.Controls.OfType<PictureBox>().Any());
        }

        /// <summary>The open login form, or one for a new account as the tray's "Add account" opens it.</summary>
        public LoginForm Login()
        {
            // checkConnection runs on a pool thread, leaving this thread free to wait for the form
            // to appear.
            if (LoginForm.Instance == null)
                ThreadPool.QueueUserWorkItem(o => new ValmezaAccount(Api, "new-guid").checkConnection(false, true));
            LoginForm f = null;
            Assert.True(WaitFor(() => (f = LoginForm.Instance) != null && Ui(() => f.Visible)), "login form");
            return f;
        }

        public void Submit(LoginForm f, string email, string password)
        {
            Ui(() =>
            {
                // In the form's control order, the first TextBox takes the email and the second
                // the password.
                TextBox[] boxes = f.Controls.OfType<TextBox>().ToArray();
                boxes[0].Text = email;
                boxes[1].Text = password;
                Click(f.Controls.OfType<Loginbutton>().Single());
            });
        }

        /// <summary>The account signed in through the login form, with its page loaded.</summary>
        public ValmezaAccount SignIn(string guid)
        {
            ValmezaAccount a = Find(guid);
            // An account whose window has no account menu is signed out first, so the login form
            // runs again.
            if (a != null && !Ui(() => a.Frame != null && a.Frame.FindForm() is BrowserWindow w && w.getAccountMenu() != null))
                SignOut(guid);
            if (Find(guid) == null)
            {
                // Any GUID other than Alice signs in as bob.
                string who = guid == Alice ? "alice" : "bob";
                Submit(Login(), who + "@example.com", who + "-pass");
            }
            // Waits for the account to exist and its page to load; the failure message names the
            // GUID.
            Assert.True(WaitFor(() => (a = Find(guid)) != null && Loaded(a)), "signed in " + guid);
            return a;
        }

        public void SignOut(string guid)
        {
            ValmezaAccount a = Find(guid);
            if (a != null)
                Ui(() => a.Logout(false));
        }

        public BrowserFrame NewFrame(out ValmezaAccount account, string url = "about:blank")
        {
            // Each frame gets a fresh ValmezaAccount with GUID "new-guid", not one of the
            // signed-in accounts.
            var a = account = new ValmezaAccount(Api, "new-guid");
            return Ui(() =>
            {
                var w = new BrowserWindow("test", false, new Rectangle(20, 20, 800, 600));
                // With no loading animation, the browser is in place at once for direct handler
                // calls.
                BrowserFrame f = w.addFrame(a, url, BrowserFrame.PopupType.None, BrowserFrame.LoadingAnimationType.None);
                w.Show();
                return f;
            });
        }

        List<MenuItem> trayItems() { return Get<ContextMenu>(MainForm.Instance, "trayMenu").MenuItems.Cast<MenuItem>().ToList(); }

        public string[] Tray() { return Ui(() => trayItems().Select(m => m.Text).ToArray()); }

        public void TrayClick(string text, int after = 0)
        {
            // Clicks the item at offset after from the first item whose text starts with text;
            // with no match FindIndex gives -1, so after = 1 would click the first item.
            Ui(() => { var items = trayItems(); items[items.FindIndex(m => m.Text.StartsWith(text)) + after].PerformClick(); });
        }

        public List<Form> Forms() { return Ui(() => Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList()); }

        /// <summary>Closes the message box that shows up and returns its text.</summary>
        public string Dialog()
        {
            Form mb = null;
            // The message box is recognised by its class name, and its text is read from the
            // private msgbox_text field.
            Assert.True(WaitFor(() => (mb = Forms().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null), "message box");
            string text = Get<string>(mb, "msgbox_text");
            // BeginInvoke queues the close without waiting for it to finish.
            mb.BeginInvoke(new Action(mb.Close));
            return text;
        }
    }

    /// <summary>
    /// Records the arguments it is passed and always returns true.
    /// </summary>
    class Handler : ISingleInstanceHandler
    {
        public IList<string> Args;
        public bool SignalExternalCommandLineArgs(IList<string> args) { Args = args; return true; }
    }

    /// <summary>
    /// A minimal request for handler calls: Identifier is always 1 and there is no post data.
    /// </summary>
    class Req : IRequest
    {
        public Req(string url) { Url = url; }
        public string Url { get; set; }
        public string Method { get; set; }
        public ulong Identifier { get { return 1; } }
        public IPostData PostData { get { return null; } }
        public NameValueCollection Headers { get; set; }
        public void InitializePostData() { }
    }

    class WinInfo : IWindowInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public IntPtr Parent;
        /// <summary>
        /// SetAsChild keeps only the parent handle and ignores the bounds.
        /// </summary>
        public void SetAsChild(IntPtr parent, int left, int top, int right, int bottom) { Parent = parent; }
    }

    class MenuParams : IContextMenuParams
    {
        public string LinkUrl { get; set; }
        public string UnfilteredLinkUrl { get { return LinkUrl; } }
        public string SelectionText { get; set; }
        public bool IsEditable { get; set; }
    }

    /// <summary>
    /// An in-memory menu that keeps its items in insertion order. Remove drops every item with the
    /// id, and SetLabel and SetVisible change the first item with the id, throwing when there is
    /// none. Shown lists visible labels in order, while a hidden item still counts in Count.
    /// </summary>
    class Model : IMenuModel
    {
        public class Item { public CefMenuCommand Id; public string Label; public bool Visible = true; }
        public List<Item> Items = new List<Item>();
        public Model(params CefMenuCommand[] ids) { foreach (var id in ids) AddItem(id, id.ToString()); }
        public int Count { get { return Items.Count; } }
        public bool Clear() { Items.Clear(); return true; }
        public bool AddItem(CefMenuCommand id, string label) { Items.Add(new Item { Id = id, Label = label }); return true; }
        public bool Remove(CefMenuCommand id) { return Items.RemoveAll(i => i.Id == id) > 0; }
        public CefMenuCommand GetCommandIdAt(int index) { return Items[index].Id; }
        public bool SetLabel(CefMenuCommand id, string label) { Items.Find(i => i.Id == id).Label = label; return true; }
        public bool SetVisible(CefMenuCommand id, bool visible) { Items.Find(i => i.Id == id).Visible = visible; return true; }
        public string[] Shown { get { return Items.Where(i => i.Visible).Select(i => i.Label).ToArray(); } }
    }

    class SchemeResponse : ISchemeHandlerResponse
    {
        public string RedirectUrl { get; set; }
        public string MimeType { get; set; }
        public bool CloseStream { get; set; }
    }

    class CookieCount : ICookieVisitor
    {
        public int Count;
        /// <summary>
        /// Counts every cookie visited; returning true keeps the visit going.
        /// </summary>
        public bool Visit(CefSharp.Cookie cookie, int count, int total, ref bool deleteCookie) { Count++; return true; }
    }
}
