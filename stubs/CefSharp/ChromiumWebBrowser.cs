// Stands in for the browser engine (CefSharp), for running the program under Mono: the browser control.
// It loads pages over HTTP with its context's cookies, shows their text and links, runs their inline
// scripts with Jint on its own script thread and calls the program's handlers as the engine does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Jint.Native;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace CefSharp
{
    public static class WebBrowserExtensions
    {
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script) { ((WinForms.ChromiumWebBrowser)browser).run(script, null); }
        public static void ShowDevTools(this IWebBrowser browser) { ((WinForms.ChromiumWebBrowser)browser).showDevTools(); }
        public static void SetZoomLevel(this IWebBrowser browser, double zoomLevel) { ((WinForms.ChromiumWebBrowser)browser).setZoom(zoomLevel); }
        public static IFrame GetMainFrame(this IWebBrowser browser)
        {
            // As in the engine, the frame is there only once the browser is made (IsBrowserInitializedChanged).
            var b = (WinForms.ChromiumWebBrowser)browser;
            if (!b.IsBrowserInitialized)
                throw new InvalidOperationException("The browser is not yet initialized.");
            return b;
        }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser, IBrowser, IBrowserHost, IFrame
    {
        class Line { public string Text, Href, Target; public RectangleF Rect; }

        public IRequestHandler RequestHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public ILoadHandler LoadHandler { get; set; }
        public IFocusHandler FocusHandler { get; set; }
        public IDialogHandler DialogHandler { get; set; }
        public IRequestContext RequestContext { get; set; }
        public bool IsBrowserInitialized { get; private set; }
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler<IsBrowserInitializedChangedEventArgs> IsBrowserInitializedChanged;

        static int ids;
        readonly int id = Interlocked.Increment(ref ids);
        ChromiumWebBrowser owner;   // whose handlers and objects serve this browser: itself, or a popup's opener
        bool popup, closed, orphan;
        IntPtr handle;
        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        readonly Dictionary<string, object> objects = new Dictionary<string, object>();
        Request pending, last;
        HttpWebRequest current;
        Engine engine;
        string pageUrl = "";
        int page;
        List<Line> lines = new List<Line>();
        int selFrom = -1, selTo = -1, anchor = -1;
        Point down;
        float scroll, contentHeight;
        double zoom;
        readonly List<string> messages = new List<string>();
        Form devTools;
        ListBox devLog;

        public ChromiumWebBrowser(string address = null, IRequestContext requestContext = null)
        {
            owner = this;
            RequestContext = requestContext ?? Cef.Global;
            if (!string.IsNullOrEmpty(address))
                pending = new Request { Url = address };
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            BackColor = Color.White;
            Font = new Font(FontFamily.GenericSansSerif, 10f);
            new Thread(() =>
            {
                // Like the engine's own UI thread, this thread pumps messages, so timers that
                // handlers start here tick; the first pump gives the thread its message queue.
                Action a;
                Application.DoEvents();
                while (!closed && !work.IsCompleted)
                {
                    if (work.TryTake(out a, 20))
                    {
                        try { a(); }
                        catch (Exception e) { console("Error: " + e.Message, pageUrl, 0); }
                    }
                    Application.DoEvents();
                }
            }) { IsBackground = true, Name = "browser script thread" }.Start();
        }

        public void RegisterAsyncJsObject(string name, object objectToBind, BindingOptions options = null)
        {
            // options is ignored. The object is put as it is into each new page's Jint engine, so
            // script calls its methods synchronously and gets plain values, whereas CefSharp's
            // async binding returns promises. An object registered after a page has loaded is seen
            // only from the next page on.
            objects[name] = objectToBind;
        }

        public void Load(string url) { navigate(new Request { Url = url }); }
        /// <summary>
        /// ignoreCache has no meaning here, since nothing is cached; the last request, POST body
        /// included, is sent again.
        /// </summary>
        public void Reload(bool ignoreCache = false) { if (last != null) navigate(last); }
        public void Stop() { current?.Abort(); }

        int IBrowser.Identifier { get { return id; } }
        bool IBrowser.IsPopup { get { return popup; } }
        bool IBrowser.IsDisposed { get { return IsDisposed; } }
        IBrowserHost IBrowser.GetHost() { return this; }
        IntPtr IBrowserHost.GetWindowHandle() { return handle; }

        IRequest IFrame.CreateRequest(bool initializePostData)
        {
            Request r = new Request();
            if (initializePostData)
                r.InitializePostData();
            return r;
        }

        void IFrame.LoadRequest(IRequest request) { navigate((Request)request); }

        void post(Action a)
        {
            try { work.Add(a); }
            catch (InvalidOperationException) { }
        }

        void ui(Action a)
        {
            try
            {
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(a);
            }
            catch (Exception) { }
        }

        void navigate(Request r)
        {
            if (!IsBrowserInitialized)
            {
                pending = r;
                return;
            }
            Stop();
            post(() => load(r));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            handle = Handle;
            if (IsBrowserInitialized)
                return;
            IsBrowserInitialized = true;
            post(() =>
            {
                IsBrowserInitializedChanged?.Invoke(this, new IsBrowserInitializedChangedEventArgs { IsBrowserInitialized = true });
                owner.LifeSpanHandler?.OnAfterCreated(owner, this);
                if (pending != null)
                    load(pending);
            });
        }

        // Under Mono a control whose handle was made before its parent had one, and which was hidden
        // meanwhile, stays outside the parent's window: add it to its parent again when it is shown.
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            orphan = IsHandleCreated && Parent != null && !Parent.IsHandleCreated;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && orphan && Parent.IsHandleCreated)
            {
                orphan = false;
                Control p = Parent;
                int i = p.Controls.GetChildIndex(this);
                p.Controls.Remove(this);
                p.Controls.Add(this);
                p.Controls.SetChildIndex(this, i);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !closed)
            {
                ILifeSpanHandler h = owner.LifeSpanHandler;
                // Only popups get DoClose and OnBeforeClose here, and DoClose's result is ignored.
                // CefSharp calls OnBeforeClose for every browser and honours a true result from
                // DoClose.
                if (popup && h != null)
                {
                    h.DoClose(owner, this);
                    h.OnBeforeClose(owner, this);
                }
                closed = true;
                Stop();
                work.CompleteAdding();
                devTools?.Close();
            }
            base.Dispose(disposing);
        }

        // One navigation, on the script thread: handlers, HTTP with the context's cookies, redirects, page, scripts.
        void load(Request r)
        {
            IRequestHandler rh = owner.RequestHandler;
            ILoadHandler lh = owner.LoadHandler;
            if (rh != null && rh.OnBeforeBrowse(owner, this, this, r, false))
                return;
            // Any URL not starting with http is dropped here without a single load event, whereas
            // CefSharp also loads about:, file: and data: URLs.
            if (!r.Url.StartsWith("http"))
                return;
            last = r;
            lh?.OnLoadingStateChange(owner, new LoadingStateChangedEventArgs { IsLoading = true });
            lh?.OnFrameLoadStart(owner, new FrameLoadStartEventArgs { Url = r.Url });
            try
            {
                for (int hop = 0; ; hop++)
                {
                    // This is called only for the page itself, not for its resources. Any result
                    // but Cancel goes on at once and the callback is ignored, so ContinueAsync
                    // does not wait as it does in CefSharp.
                    if (rh != null && rh.OnBeforeResourceLoad(owner, this, this, r, new RequestCallback()) == CefReturnValue.Cancel)
                        throw new WebException("", WebExceptionStatus.RequestCanceled);
                    HttpWebResponse response = fetch(r);
                    int status = (int)response.StatusCode;
                    string location = response.Headers["Location"];
                    // Hops 0 to 19 are followed. At hop 20 the 3xx response is shown as the page,
                    // whereas Chromium fails the load with a too-many-redirects error.
                    if (status >= 300 && status < 400 && location != null && hop < 20)
                    {
                        response.Close();
                        string newUrl = new Uri(new Uri(r.Url), location).AbsoluteUri;
                        rh?.OnResourceRedirect(owner, this, this, r, new Response { StatusCode = status }, ref newUrl);
                        r = new Request { Url = newUrl };
                        if (rh != null && rh.OnBeforeBrowse(owner, this, this, r, true))
                            throw new WebException("", WebExceptionStatus.RequestCanceled);
                        continue;
                    }
                    string html;
                    Encoding enc = string.IsNullOrEmpty(response.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(response.CharacterSet);
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), enc))
                        html = reader.ReadToEnd();
                    List<string> scripts = new List<string>();
                    List<Line> shown = parse(html, r.Url, scripts);
                    newPage(r.Url);
                    ui(() => show(shown));
                    foreach (string script in scripts)
                        exec(script, r.Url);
                    lh?.OnFrameLoadEnd(owner, new FrameLoadEndEventArgs { Url = r.Url, HttpStatusCode = status });
                    break;
                }
            }
            catch (Exception e)
            {
                WebExceptionStatus s = e is WebException ? ((WebException)e).Status : WebExceptionStatus.UnknownError;
                CefErrorCode code = s == WebExceptionStatus.RequestCanceled ? CefErrorCode.Aborted : s == WebExceptionStatus.ConnectFailure ? CefErrorCode.ConnectionRefused
                    : s == WebExceptionStatus.NameResolutionFailure ? CefErrorCode.NameNotResolved : s == WebExceptionStatus.Timeout ? CefErrorCode.TimedOut : CefErrorCode.Failed;
                string text = code == CefErrorCode.Aborted ? "" : e.Message;
                lh?.OnLoadError(owner, new LoadErrorEventArgs { FailedUrl = r.Url, ErrorCode = code, ErrorText = text });
                if (code != CefErrorCode.Aborted)
                    ui(() => show(new List<Line> { new Line { Text = "This page could not be loaded: " + r.Url }, new Line { Text = text + " (" + code + ")" } }));
            }
            lh?.OnLoadingStateChange(owner, new LoadingStateChangedEventArgs { IsLoading = false });
        }

        HttpWebResponse fetch(Request r)
        {
            Uri uri = new Uri(r.Url);
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(uri);
            q.AllowAutoRedirect = false;
            q.Method = r.Method;
            q.UserAgent = Cef.Settings.UserAgent;
            string proxy;
            if (Cef.Settings.CefCommandLineArgs.TryGetValue("proxy-server", out proxy))
                q.Proxy = new WebProxy(proxy);
            else if (Cef.Settings.CefCommandLineArgs.ContainsKey("no-proxy-server"))
                q.Proxy = null;
            CookieManager jar = ((RequestContext)RequestContext).Cookies;
            q.CookieContainer = new CookieContainer();
            // Secure and HttpOnly flags are not kept, so every matching cookie is sent, even over
            // plain http, unlike in Chromium.
            foreach (Cookie c in jar.forUrl(r.Url))
                q.CookieContainer.Add(uri, new System.Net.Cookie(c.Name, c.Value, c.Path));
            foreach (string k in r.Headers.AllKeys)
                if (k.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    q.ContentType = r.Headers[k];
                else
                    q.Headers[k] = r.Headers[k];
            current = q;
            HttpWebResponse response;
            try
            {
                if (r.PostData != null)
                {
                    byte[] body = ((PostData)r.PostData).Elements.SelectMany(e => e.Bytes).ToArray();
                    using (Stream s = q.GetRequestStream())
                        s.Write(body, 0, body.Length);
                }
                response = (HttpWebResponse)q.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            finally
            {
                current = null;
            }
            foreach (System.Net.Cookie c in response.Cookies)
                jar.store(new Cookie { Name = c.Name, Value = c.Value, Domain = string.IsNullOrEmpty(c.Domain) ? uri.Host : c.Domain, Path = string.IsNullOrEmpty(c.Path) ? "/" : c.Path,
                    Expires = c.Expired ? DateTime.Now.AddDays(-1) : c.Expires == DateTime.MinValue ? (DateTime?)null : c.Expires });
            return response;
        }

        static string resolve(string baseUrl, string url)
        {
            return Regex.IsMatch(url, @"^[a-zA-Z][\w+.-]*:") ? url : new Uri(new Uri(baseUrl), url).AbsoluteUri;
        }

        static string attr(string attrs, string name)
        {
            Match m = Regex.Match(attrs, @"\b" + name + @"\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[2].Value + m.Groups[3].Value + m.Groups[4].Value) : null;
        }

        static string text(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")).Trim();
        }

        // The page's text lines and links; its inline scripts go to scripts.
        static List<Line> parse(string html, string baseUrl, List<string> scripts)
        {
            html = Regex.Replace(html, @"<script\b([^>]*)>([\s\S]*?)</script\s*>", m =>
            {
                // Scripts with a src are dropped, not fetched, so only inline scripts ever run.
                if (attr(m.Groups[1].Value, "src") == null)
                    scripts.Add(m.Groups[2].Value);
                return "";
            }, RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<(style|head|title)\b[\s\S]*?</\1\s*>|<!--[\s\S]*?-->", "", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"\s+", " ");
            html = Regex.Replace(html, @"</?(br|p|div|h\d|li|tr|hr|ul|ol|table|form)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            List<Line> list = new List<Line>();
            int pos = 0;
            Action<string> add = s => list.AddRange(s.Split('\n').Select(text).Where(t => t != "").Select(t => new Line { Text = t }));
            foreach (Match m in Regex.Matches(html, @"<a\b([^>]*)>([\s\S]*?)</a\s*>", RegexOptions.IgnoreCase))
            {
                add(html.Substring(pos, m.Index - pos));
                pos = m.Index + m.Length;
                string href = attr(m.Groups[1].Value, "href");
                string label = text(m.Groups[2].Value);
                if (href != null)
                    list.Add(new Line { Text = label == "" ? href : label, Href = resolve(baseUrl, href), Target = attr(m.Groups[1].Value, "target") });
                else
                    add(label);
            }
            add(html.Substring(pos));
            return list;
        }

        void show(List<Line> shown)
        {
            lines = shown;
            selFrom = selTo = anchor = -1;
            scroll = 0;
            Invalidate();
        }

        // Script: a Jint engine per page, on the script thread, with the registered objects bound by name.
        void newPage(string url)
        {
            page++;
            pageUrl = url;
            int p = page;
            engine = new Engine();
            // The page gets no DOM: besides the bound objects, script sees only window, console,
            // open, close and setTimeout.
            engine.Execute("var window = this, console = {};");
            Func<Func<JsValue, JsValue[], JsValue>, ClrFunctionInstance> fn = f => new ClrFunctionInstance(engine, f);
            ClrFunctionInstance log = fn((t, a) =>
            {
                console(string.Join(" ", a.Select(str)), url, engine.GetLastSyntaxNode()?.Location?.Start.Line ?? 0);
                return JsValue.Undefined;
            });
            foreach (string n in new[] { "log", "info", "warn", "error", "debug" })
                engine.GetValue("console").AsObject().Put(n, log, false);
            engine.SetValue("open", fn((t, a) =>
            {
                string features = a.Length > 2 ? str(a[2]) : "";
                Func<string, int> num = k => { Match m = Regex.Match(features, k + @"\s*=\s*(\d+)"); return m.Success ? int.Parse(m.Groups[1].Value) : 0; };
                int w = num("width"), h = num("height");
                openPopup(resolve(url, a.Length > 0 ? str(a[0]) : "about:blank"), a.Length > 1 ? str(a[1]) : "",
                    w > 0 && h > 0 ? WindowOpenDisposition.NewPopup : WindowOpenDisposition.NewForegroundTab, w, h, false);
                // open always returns null here, whereas a browser returns a handle to the new
                // window.
                return JsValue.Null;
            }));
            engine.SetValue("close", fn((t, a) =>
            {
                // This closes the whole form holding this control, even for a page no script
                // opened; Chromium ignores window.close in such a window.
                ui(() => FindForm()?.Close());
                return JsValue.Undefined;
            }));
            engine.SetValue("setTimeout", fn((t, a) =>
            {
                JsValue f = a[0];
                Task.Delay(a.Length > 1 ? (int)TypeConverter.ToNumber(a[1]) : 0).ContinueWith(x => post(() =>
                {
                    if (p == page)
                        guard(() => f.IsString() ? engine.Execute(f.AsString()).GetCompletionValue() : f.Invoke(), url);
                }));
                // Every timer gets 0 and there is no clearTimeout, whereas browsers return a
                // positive id that clearTimeout can cancel.
                return 0;
            }));
            foreach (KeyValuePair<string, object> o in owner.objects)
                engine.SetValue(o.Key, o.Value);
        }

        static string str(JsValue v)
        {
            try { return TypeConverter.ToString(v); }
            catch (Exception) { return v.ToString(); }
        }

        JsValue guard(Func<JsValue> f, string source)
        {
            try { return f(); }
            catch (JavaScriptException e) { console("Uncaught " + e.Message, source, e.LineNumber); }
            catch (Exception e) { console("Uncaught " + e.Message, source, 0); }
            return null;
        }

        string exec(string code, string source)
        {
            if (engine == null)
                newPage(pageUrl);
            JsValue v = guard(() => engine.Execute(code).GetCompletionValue(), source);
            return v == null ? null : str(v);
        }

        internal void run(string code, Action<string> result)
        {
            post(() =>
            {
                string r = exec(code, pageUrl);
                result?.Invoke(r);
            });
        }

        void console(string message, string source, int line)
        {
            owner.ConsoleMessage?.Invoke(owner, new ConsoleMessageEventArgs { Message = message, Source = source, Line = line });
            lock (messages)
                messages.Add(message);
            ui(() => devLog?.Items.Add(message));
        }

        // Popups: asked of the life span handler; opened in the control given to SetAsChild, else in a window of their own.
        void openPopup(string url, string name, WindowOpenDisposition disposition, int width, int height, bool userGesture)
        {
            WindowInfo info = new WindowInfo { Width = width, Height = height };
            bool noJavascriptAccess = false;
            IWebBrowser newBrowser;
            ILifeSpanHandler h = owner.LifeSpanHandler;
            // newBrowser and noJavascriptAccess are ignored, so the popup always gets a new
            // control here. CefSharp instead hosts the popup in a browser given through
            // newBrowser.
            if (h != null && h.OnBeforePopup(owner, this, this, url, name, disposition, userGesture, null, info, null, ref noJavascriptAccess, out newBrowser))
                return;
            ui(() =>
            {
                ChromiumWebBrowser b = new ChromiumWebBrowser(url, RequestContext) { owner = owner, popup = true };
                Control host = Control.FromHandle(info.Parent);
                if (host == null)
                {
                    host = new Form { Text = url, ClientSize = new Size(width > 0 && width < 5000 ? width : 800, height > 0 && height < 5000 ? height : 600) };
                    b.Dock = DockStyle.Fill;
                    host.Show();
                }
                b.Bounds = host.ClientRectangle;
                host.Controls.Add(b);
            });
        }

        // The page as shown: text lines and links, zoomed by 1.2^level, with a selection of whole lines.
        internal void setZoom(double level)
        {
            zoom = level;
            ui(Invalidate);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Font f = new Font(Font.FontFamily, (float)(Font.Size * Math.Pow(1.2, zoom))))
            using (Font u = new Font(f, FontStyle.Underline))
            {
                float y = 6 - scroll;
                for (int i = 0; i < lines.Count; i++)
                {
                    Line l = lines[i];
                    Font lf = l.Href != null ? u : f;
                    SizeF s = e.Graphics.MeasureString(l.Text, lf, Width - 12);
                    l.Rect = new RectangleF(6, y, s.Width + 1, s.Height);
                    bool sel = i >= selFrom && i <= selTo;
                    if (sel)
                        e.Graphics.FillRectangle(SystemBrushes.Highlight, l.Rect);
                    e.Graphics.DrawString(l.Text, lf, sel ? SystemBrushes.HighlightText : l.Href != null ? Brushes.Blue : Brushes.Black, new RectangleF(6, y, Width - 12, s.Height + 1));
                    y += s.Height + 4;
                }
                contentHeight = y + scroll;
            }
        }

        int at(Point p)
        {
            return lines.FindIndex(l => l.Rect.Contains(p));
        }

        string selection()
        {
            return selFrom < 0 ? "" : string.Join("\n", lines.Skip(selFrom).Take(selTo - selFrom + 1).Select(l => l.Text));
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            owner.FocusHandler?.OnGotFocus();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            scroll = Math.Max(0, Math.Min(scroll - e.Delta / 2, contentHeight - Height));
            Invalidate();
            base.OnMouseWheel(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            int i = at(e.Location);
            if (e.Button == MouseButtons.Right)
                contextMenu(e.Location, i);
            else if (e.Button == MouseButtons.Left)
            {
                anchor = i;
                down = e.Location;
                selFrom = selTo = -1;
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = at(e.Location);
            Cursor = i >= 0 && lines[i].Href != null ? Cursors.Hand : Cursors.Default;
            if (e.Button == MouseButtons.Left && anchor >= 0 && i >= 0 && (selFrom >= 0 || Math.Abs(e.X - down.X) + Math.Abs(e.Y - down.Y) > 4))
            {
                selFrom = Math.Min(anchor, i);
                selTo = Math.Max(anchor, i);
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            int i = at(e.Location);
            if (e.Button == MouseButtons.Left && selFrom < 0 && i >= 0 && i == anchor && lines[i].Href != null)
            {
                Line l = lines[i];
                // Only _blank opens a popup; any other target, named windows included, loads in
                // this browser, unlike in Chromium.
                if (l.Target == "_blank")
                    post(() => openPopup(l.Href, "", WindowOpenDisposition.NewForegroundTab, 0, 0, true));
                else
                    Load(l.Href);
            }
            base.OnMouseUp(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            IKeyboardHandler h = owner.KeyboardHandler;
            CefEventFlags flags = (e.Control ? CefEventFlags.ControlDown : 0) | (e.Shift ? CefEventFlags.ShiftDown : 0) | (e.Alt ? CefEventFlags.AltDown : 0)
                | (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.Divide ? CefEventFlags.IsKeyPad : 0);
            bool isKeyboardShortcut = false;
            // Only key-down reaches the handler, as RawKeyDown with the WinForms key code and 0 as
            // the native code; unlike CefSharp, no Char or KeyUp events are sent.
            if (h != null && (h.OnPreKeyEvent(owner, this, KeyType.RawKeyDown, (int)e.KeyCode, 0, flags, e.Alt, ref isKeyboardShortcut)
                || h.OnKeyEvent(owner, this, KeyType.RawKeyDown, (int)e.KeyCode, 0, flags, e.Alt)))
                e.Handled = true;
            base.OnKeyDown(e);
        }

        void contextMenu(Point p, int i)
        {
            IContextMenuHandler h = owner.MenuHandler;
            string sel = selection();
            string link = i >= 0 ? lines[i].Href : null;
            ContextMenuParams prm = new ContextMenuParams { LinkUrl = link, UnfilteredLinkUrl = link, SelectionText = sel };
            MenuModel model = new MenuModel();
            CefMenuCommand[] commands = sel != "" ? new[] { CefMenuCommand.Copy, CefMenuCommand.SelectAll, CefMenuCommand.Find, CefMenuCommand.Print, CefMenuCommand.ViewSource }
                : new[] { CefMenuCommand.Back, CefMenuCommand.Forward, CefMenuCommand.SelectAll, CefMenuCommand.Print, CefMenuCommand.ViewSource };
            foreach (CefMenuCommand c in commands)
                model.AddItem(c, c.ToString());
            h?.OnBeforeContextMenu(owner, this, this, prm, model);
            // The handler gets null as its callback, so one that returns true must show and run a
            // menu itself; CefSharp passes a callback it has to complete.
            if (h != null && h.RunContextMenu(owner, this, this, prm, model, null))
                return;
            ContextMenu menu = new ContextMenu();
            foreach (MenuModel.Item item in model.Items.Where(x => x.Visible))
                menu.MenuItems.Add(item.Label, (s, a) =>
                {
                    if (h != null && h.OnContextMenuCommand(owner, this, this, prm, item.Id, CefEventFlags.None))
                        return;
                    // Only Copy and SelectAll do anything here; Back, Forward, Find, Print and
                    // ViewSource do nothing, unlike in Chromium.
                    if (item.Id == CefMenuCommand.Copy && sel != "")
                        Clipboard.SetText(sel);
                    else if (item.Id == CefMenuCommand.SelectAll)
                    {
                        selFrom = 0;
                        selTo = lines.Count - 1;
                        Invalidate();
                    }
                });
            menu.Collapse += (s, a) => h?.OnContextMenuDismissed(owner, this, this);
            if (menu.MenuItems.Count > 0)
                menu.Show(this, p);
        }

        // Developer tools: the page's console messages, and an input line that runs script in the page.
        internal void showDevTools()
        {
            ui(() =>
            {
                if (devTools != null)
                {
                    devTools.Activate();
                    return;
                }
                devTools = new Form { Text = "Developer tools - " + pageUrl, Size = new Size(640, 400) };
                devLog = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
                TextBox input = new TextBox { Dock = DockStyle.Bottom };
                lock (messages)
                    devLog.Items.AddRange(messages.ToArray());
                input.KeyDown += (s, e) =>
                {
                    if (e.KeyCode != Keys.Enter)
                        return;
                    e.SuppressKeyPress = true;
                    devLog.Items.Add("> " + input.Text);
                    run(input.Text, r => ui(() => { if (r != null) devLog?.Items.Add("< " + r); }));
                    input.Text = "";
                };
                devTools.Controls.Add(devLog);
                devTools.Controls.Add(input);
                devTools.FormClosed += (s, e) =>
                {
                    devTools = null;
                    devLog = null;
                };
                devTools.Show();
                input.Focus();
            });
        }
    }
}
