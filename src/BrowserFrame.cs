using CefSharp;
using CefSharp.WinForms;
using Valmeza.Controls;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Valmeza
{
    public class BrowserFrame : Control, IRequestHandler, ILifeSpanHandler, IKeyboardHandler, IDialogHandler, IContextMenuHandler, ILoadHandler, IFocusHandler
    {
        #region IFocusHandler
        void IFocusHandler.OnGotFocus()
        {
        }

        bool IFocusHandler.OnSetFocus(CefFocusSource source)
        {
            return false;
        }

        void IFocusHandler.OnTakeFocus(bool next)
        {
        }

        private const int RELOAD_500_DELAY = 1000;

        private const int RELOAD_CEFERROR_DELAY = 5 * 60 * 1000;

        private int browser_WndProcCallback(IntPtr hwnd, uint msg, uint wParam, int lParam, ref bool handled)
        {
            ValmezaAPI.log(string.Format("WM_KILLFOCUS callback for hwnd={0}", hwnd), 0, false);
            handled = ignoreKillFocus;
            return 1;
        }
        #endregion

        public void log(string s)
        {
            if (account != null)
                account.log(s);
        }

        private Dictionary<int, PopupAsChildHelper> popupasChildHelpers = new Dictionary<int, PopupAsChildHelper>();
        private const int CopyUrl = 0x6785;
        public enum PopupType
        {
            None     = 0,
            Cef      = 1,
            Custom   = 2
        }
        public bool ignoreKillFocus = false;
        private BrowserWindow window = null;
        public ICookieManager cookieManager = null;
        ValmezaAccount account = null;
        public enum LoadingAnimationType
        {
            None    = 0,
            Spinner = 1,
            Black   = 2,
            Faces   = 3
        }
        LoadingAnimationType loadingAnimation = LoadingAnimationType.None;
        PictureBox faces = null;
        PictureBox rosetta = null;
        string frameName = "";
        ChromiumWebBrowser browser = null;
        public DownloadBar downloadBar = null;
        string browserUrl = "";
        bool loadingError = false;
        string loadingErrorText = "";
        System.Windows.Forms.Timer reloadTimer = null;
        public UIJs uijs = null;
        bool initialLoading = true;
        List<FrameMenuItem> menuItems = null;
        class FrameMenuItem {
            public string id;
            public string title;

            public FrameMenuItem(string id, string title) {
                this.id = id;
                this.title = title;
            }
        }
        PopupType popupType = PopupType.None;
        Spinner spinner = null;
        Label loadingLabel = null;
        public BrowserFrame(ValmezaAccount account, BrowserWindow window, PopupType popupType, string frameName, string browserUrl, LoadingAnimationType loadingAnimation = LoadingAnimationType.None)
        {            
            if (loadingAnimation == LoadingAnimationType.Faces)
            {
                this.BackColor = System.Drawing.Color.White;
            }
            this.window = window;
            initSpinner();
            startAnimation(loadingAnimation);
            this.popupType = popupType;
            this.account = account;
            this.frameName = frameName;
            this.browserUrl = browserUrl;
            this.loadingError = false;
            this.menuItems = new List<FrameMenuItem>();
            downloadBar = new DownloadBar(account);
            downloadBar.Dock = DockStyle.Bottom;
            downloadBar.Height = 50;
            downloadBar.LostFocus += downloadBar_LostFocus;
            reloadTimer = new System.Windows.Forms.Timer();
            reloadTimer.Enabled = false;
            reloadTimer.Tick += reloadTimer_Tick;
            if (popupType == PopupType.None)
            {
                IRequestContext context = createRequestContext(this.account.Guid);
                browser = new ChromiumWebBrowser(browserUrl, context);
                this.account.cookieManager = cookieManager = browser.RequestContext.GetDefaultCookieManager(null);
                setBrowserCookies(cookieManager, () => { });
                this.account.oldGuid = "";
                browser.Name = "browser";
                browser.RequestHandler = this;
                browser.LifeSpanHandler = this;
                browser.KeyboardHandler = this;
                browser.MenuHandler = this;
                browser.DialogHandler = this;
                browser.LoadHandler = this;
                browser.FocusHandler = this;
                browser.LostFocus += browser_LostFocus;
                browser.GotFocus += browser_GotFocus;
                browser.ConsoleMessage += browser_ConsoleMessage;
                browser.HandleCreated += browser_HandleCreated;
                browser.HandleDestroyed += browser_HandleDestroyed;
                browser.IsBrowserInitializedChanged += browser_IsBrowserInitializedChanged;
                this.HandleDestroyed += BrowserFrame_HandleDestroyed;
                browser.VisibleChanged += browser_VisibleChanged;
                browser.Dock = DockStyle.Fill;
                browser.CreateControl();
                this.Controls.Add(browser);
                browser.Visible = false;
                this.Controls.Add(downloadBar);
                createUIJS();                
            }
        }
        public BrowserFrame(ValmezaAccount account, BrowserWindow window, PopupType popupType, string frameName, string browserUrl, string postData, LoadingAnimationType loadingAnimation = LoadingAnimationType.None)
        {            
            if (loadingAnimation == LoadingAnimationType.Faces)
            {
                this.BackColor = System.Drawing.Color.White;
            }
            this.window = window;
            initSpinner();
            startAnimation(loadingAnimation);
            this.popupType = popupType;
            this.account = account;
            this.frameName = frameName;
            this.browserUrl = browserUrl;
            this.loadingError = false;
            this.menuItems = new List<FrameMenuItem>();
            downloadBar = new DownloadBar(account);
            downloadBar.Dock = DockStyle.Bottom;
            downloadBar.Height = 50;
            downloadBar.LostFocus += downloadBar_LostFocus;
            reloadTimer = new System.Windows.Forms.Timer();
            reloadTimer.Enabled = false;
            reloadTimer.Tick += reloadTimer_Tick;
            if (popupType == PopupType.None)
            {
                IRequestContext context = createRequestContext(this.account.Guid);
                browser = new ChromiumWebBrowser("", context);
                // the browser is made after the control's handle, so the POST is loaded once it is initialized
                browser.IsBrowserInitializedChanged += (sender, e) =>
                {
                    IFrame mainFrame = browser.GetMainFrame();
                    IRequest req = mainFrame.CreateRequest(true);
                    req.Url = browserUrl;
                    req.Method = "POST";
                    req.InitializePostData();
                    var contents = req.PostData.CreatePostDataElement();
                    contents.Bytes = System.Text.Encoding.UTF8.GetBytes(postData);
                    req.PostData.AddElement(contents);
                    NameValueCollection headers = new NameValueCollection();
                    headers.Add("Content-Type", "application/json");
                    req.Headers = headers;
                    mainFrame.LoadRequest(req);
                };
                this.account.cookieManager = cookieManager = browser.RequestContext.GetDefaultCookieManager(null);
                setBrowserCookies(cookieManager, () => { });
                this.account.oldGuid = "";
                browser.Name = "browser";
                browser.RequestHandler = this;
                browser.LifeSpanHandler = this;
                browser.KeyboardHandler = this;
                browser.MenuHandler = this;
                browser.DialogHandler = this;
                browser.LoadHandler = this;
                browser.FocusHandler = this;
                browser.LostFocus += browser_LostFocus;
                browser.GotFocus += browser_GotFocus;
                browser.ConsoleMessage += browser_ConsoleMessage;
                browser.HandleCreated += browser_HandleCreated;
                browser.HandleDestroyed += browser_HandleDestroyed;
                browser.IsBrowserInitializedChanged += browser_IsBrowserInitializedChanged;
                this.HandleDestroyed += BrowserFrame_HandleDestroyed;
                browser.VisibleChanged += browser_VisibleChanged;
                browser.Dock = DockStyle.Fill;
                browser.CreateControl();
                this.Controls.Add(browser);
                browser.Visible = false;
                this.Controls.Add(downloadBar);
                createUIJS();
            }
        }
        private IRequestContext createRequestContext(string guid)
        {
            RequestContextSettings settings = new RequestContextSettings();
            settings.CachePath = "";
            if (guid != "new-guid") {
                settings.CachePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Valmeza\Cache\cache_" + guid;
            }
            RequestContext context = new RequestContext(settings);

            return context;
        }
        private void browser_VisibleChanged(object sender, EventArgs e)
        {
            try
            {
                MainForm.Instance.BeginInvoke(new System.Action(() =>
                {
                    try
                    {
                        if (browser.Visible) 
                            browser.SetZoomLevel(ValmezaAPI.instance.browser_ZoomLevel);
                    }
                    catch (Exception)
                    {
                        
                    }
                }));
            }
            catch (Exception)
            {
            }
        }
        public void setBrowserCachePath(ValmezaAccount account)
        {
            bool cacheOnDisk = true;
            RequestContextSettings settings = new RequestContextSettings();
            if (cacheOnDisk && account.Guid != "new-guid")
            {
                settings.CachePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Valmeza\Cache\cache_" + account.Guid;

                RequestContext context = new RequestContext(settings);
                browser.RequestContext = context;
            }
        }
        private void BrowserFrame_HandleDestroyed(object sender, EventArgs e)
        {
        }
        private void browser_HandleDestroyed(object sender, EventArgs e)
        {
            if (cookieManager != null)
                cookieManager.SetStoragePath("", false, null);
        }
        public bool hasFocus()
        {
            return window.hasFocus();
        }

        private void scheduleReload(int delay)
        {
            if (delay == 0)
            {
                if (reloadTimer.Enabled)
                    reloadTimer_Tick(null, new EventArgs());
                return;
            }

            if (reloadTimer.Enabled)
                return;
            reloadTimer.Interval = delay;
            reloadTimer.Enabled = true;
            reloadTimer.Start();
        }
        void reloadTimer_Tick(object sender, System.EventArgs e)
        {
            reloadTimer.Stop();
            MainForm.Instance.Invoke(new System.Action(() =>
            {
                if (browser != null)
                    browser.Reload();
            }));
        }
        void browser_GotFocus(object sender, System.EventArgs e)
        {
        }
        void browser_LostFocus(object sender, System.EventArgs e)
        {
        }
        public bool hasAccount(ValmezaAccount a)
        {
            return account == a;
        }
        public void SafeCloseWindow(DialogResult dr)
        {
            this.Invoke(new System.Action(() =>
            {
                browser = null;
                window.DialogResult = dr;
                window.Close();
            }));
        }
        private void initSpinner()
        {
            // 
            // spinner
            //
            spinner = new Spinner();
            spinner.BackColor = System.Drawing.Color.Transparent;
            spinner.Image = global::Valmeza.Properties.Resources.spinner_large_all;
            spinner.Interval = 100;
            spinner.Location = new System.Drawing.Point(12, 12);
            spinner.Name = "spinner";
            spinner.Size = new System.Drawing.Size(58, 58);
            spinner.Visible = false;
            Controls.Add(spinner);
            //
            // loadingLabel
            //
            loadingLabel = new Label();
            loadingLabel.BackColor = System.Drawing.Color.Transparent;
            loadingLabel.ForeColor = System.Drawing.Color.White;
            loadingLabel.Location = new System.Drawing.Point(12, 72);
            loadingLabel.AutoSize = true;
            loadingLabel.Text = "";
            loadingLabel.Visible = false;
            Controls.Add(loadingLabel);
        }
        private void setLoadingDebug(string s)
        {
            window.InvokeOnUiThreadIfRequired(() =>
            {
                if (spinner.Visible == false || String.IsNullOrWhiteSpace(s))
                {
                    loadingLabel.Text = "";
                    loadingLabel.Visible = false;
                }
                else
                {
                    loadingLabel.Text = DateTime.Now.ToString("hh:mm:ss") + ": " + s;
                    loadingLabel.Visible = true;
                }
            });
        }
        public void showSpinner(bool visible)
        {
            if (spinner == null)
                return;
            spinner.Visible = visible;

            if (this.IsHandleCreated && visible == false)
                setLoadingDebug(null);
            if (visible)
                spinner.BringToFront();
        }
        public void startAnimation(LoadingAnimationType loadingAnimation)
        {
            this.loadingAnimation = loadingAnimation;
            ChromiumWebBrowser br = browser;
            switch (loadingAnimation)
            {
                case LoadingAnimationType.None:
                    if (br != null)
                        br.Visible = true;
                    break;
                case LoadingAnimationType.Spinner:
                    showSpinner(true);
                    if (br != null)
                        br.Visible = false;
                    break;
                case LoadingAnimationType.Black:
                    BackColor = Color.Black;
                    showSpinner(false);
                    if (br != null)
                        br.Visible = false;
                    break;
                case LoadingAnimationType.Faces:
                    BackColor = Color.White;
                    PictureBox facesPictureBox = new PictureBox();
                    facesPictureBox.Image = global::Valmeza.Properties.Resources.faces;
                    facesPictureBox.Width = facesPictureBox.Image.Width;
                    facesPictureBox.Height = facesPictureBox.Image.Height;
                    facesPictureBox.Anchor = AnchorStyles.None;
                    facesPictureBox.Left = ClientRectangle.Width / 2 - facesPictureBox.Width / 2;
                    facesPictureBox.Top = ClientRectangle.Height / 2 - facesPictureBox.Height / 2;
                    Controls.Add(facesPictureBox);
                    facesPictureBox.Visible = true;

                    PictureBox rosettaPictureBox = new PictureBox();
                    rosettaPictureBox.Image = global::Valmeza.Properties.Resources.rosetta;
                    rosettaPictureBox.Width = rosettaPictureBox.Image.Width;
                    rosettaPictureBox.Height = rosettaPictureBox.Image.Height;
                    rosettaPictureBox.Anchor = AnchorStyles.Top;
                    rosettaPictureBox.Left = ClientRectangle.Width / 2 - rosettaPictureBox.Width / 2;
                    rosettaPictureBox.Top = facesPictureBox.Height + facesPictureBox.Top + 50;
                    Controls.Add(rosettaPictureBox);
                    rosettaPictureBox.Visible = true;
                    rosetta = rosettaPictureBox;
                    faces = facesPictureBox;
                    showSpinner(false);
                    if (br != null)
                        br.Visible = false;
                    break;
            }
        }
        public void stopAnimation()
        {
            showSpinner(false);
            if (faces != null)
            {
                Controls.Remove(faces);
                faces.Dispose();
                faces = null;
            }
            if (rosetta != null)
            {
                Controls.Remove(rosetta);
                rosetta.Dispose();
                rosetta = null;
            }
            ChromiumWebBrowser br = browser;
            if (br != null)
                br.Visible = true;
        }
        public void reloadBrowser()
        {
            initialLoading = true;
            browser.Reload(true);
            log("reloadBrowser done");
        }
        public void hideBrowser()
        {
            browser.Hide();
        }
        private void createUIJS()
        {
            uijs = new UIJs(this, account);
            BindingOptions options = new CefSharp.BindingOptions();
            browser.RegisterAsyncJsObject("FL_UI_Async", uijs, options);
        }
        public ChromiumWebBrowser Browser
        {
            get
            {
                return browser;
            }
        }
        public void addMenuItem(string id, string title) {
            menuItems.Add(new FrameMenuItem(id, title));
        }
        public void clearMenu(bool update = true) {
            menuItems.Clear();
            window.InvokeOnUiThreadIfRequired(() => { if (update) updateMenu(); });
        }
        private void updateMenuInternal()
        {
            window.InvokeOnUiThreadIfRequired(() =>
            {
                window.lockMenu();
                try
                {
                    Menu accountMenu = window.getAccountMenu();
                    if (accountMenu == null)
                        return;
                    // remove all scripted items
                    for (int i = 0; i < accountMenu.MenuItems.Count;)
                    {
                        if (accountMenu.MenuItems[i].Tag is string)
                            accountMenu.MenuItems.RemoveAt(i);
                        else
                            i++;
                    }
                    foreach (FrameMenuItem fmi in menuItems)
                    {
                        MenuItem menuItem = new MenuItem(fmi.title);
                        menuItem.Click += onMenuItemClick;
                        menuItem.Tag = fmi.id;
                        accountMenu.MenuItems.Add(menuItem);
                    }
                }
                finally
                {
                    window.unlockMenu();
                }
            });
        }
        public void updateMenu() {
            int attempts = 0;
            while (true)
            {
                try
                {
                    updateMenuInternal();
                }
                catch (Exception e)
                {
                    log("updateMenu exception: " + e.Message);
                    if (++attempts < 3)
                        continue;
                }
                break;
            }
        }
        void onMenuItemClick(object sender, EventArgs e) {
            executeMenuItem(((sender as MenuItem).Tag as string));
        }
        public void executeMenuItem(string itemid) {
            browser.ExecuteScriptAsync("FL_GLOBALS.menuAction('" + itemid + "');");
        }
        public int zoomLevel()
        {
            return Convert.ToInt32(Math.Round(100 * Math.Pow(1.2, ValmezaAPI.instance.browser_ZoomLevel)));
        }
        public bool canZoomLarger()
        {
            return ValmezaAPI.instance.browser_ZoomLevel < 2.1;
        }
        public bool canZoomSmaller()
        {
            return ValmezaAPI.instance.browser_ZoomLevel > -1.2;
        }
        public void zoomSmaller()
        {
            if (canZoomSmaller())
            {
                double cur = Math.Pow(1.2, ValmezaAPI.instance.browser_ZoomLevel) - 0.05;
                ValmezaAPI.instance.browser_ZoomLevel = Math.Log(cur, 1.2);
                browser.SetZoomLevel(ValmezaAPI.instance.browser_ZoomLevel);
                ValmezaAPI.instance.storeZoomLevel();
            }
        }
        public void zoomLarger()
        {
            if (canZoomLarger())
            {
                double cur = Math.Pow(1.2, ValmezaAPI.instance.browser_ZoomLevel) + 0.05;
                ValmezaAPI.instance.browser_ZoomLevel = Math.Log(cur, 1.2);
                browser.SetZoomLevel(ValmezaAPI.instance.browser_ZoomLevel);
                ValmezaAPI.instance.storeZoomLevel();
            }
        }
        public void zoomNormal()
        {
            browser.SetZoomLevel(0.0);
            ValmezaAPI.instance.browser_ZoomLevel = 0.0;
            ValmezaAPI.instance.storeZoomLevel();
        }
        private void browser_IsBrowserInitializedChanged(object sender, IsBrowserInitializedChangedEventArgs e)
        {
            if (e.IsBrowserInitialized)
            {
                setDefaultZoomLevel();
            }
        }
        private void setDefaultZoomLevel()
        {
            MainForm.Instance.BeginInvoke(new System.Action(() =>
            {
                if (browser == null)
                    return;
                browser.SetZoomLevel(ValmezaAPI.instance.browser_ZoomLevel);
            }
                ));
        }
        
        void browser_HandleCreated(object sender, System.EventArgs e)
        {
            log("browser_HandleCreated");
        }
        void browser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            if (e != null)
                log(string.Format("console: '{0}' in {1} at line {2}", e.Message, e.Source, e.Line));
            else
                log("console: unknown/invalid message");
        }
        void downloadBar_LostFocus(object sender, System.EventArgs e)
        {
            if (browser == null)
                return;
            browser.BringToFront();
        }
        void setBrowserCookies(ICookieManager cm, Action callback) {
            if (cm == null) {
                log("setBrowserCookies(): using default/global cookie manager");
                cm = CefSharp.Cef.GetGlobalCookieManager();
            }

            List<System.Net.Cookie> listCookies = account.getCookiesFor(ValmezaAPI.BASEURI);
            if (listCookies.Count == 0) {
                log("Warning: no cookies in API container!");
            }
            foreach (System.Net.Cookie c in listCookies) {
                CefSharp.Cookie cc = new CefSharp.Cookie();
                cc.Name = c.Name;
                cc.Path = c.Path;
                cc.Value = c.Value;
                cc.Expires = c.Expires;
                Task<bool> t = cm.SetCookieAsync(ValmezaAPI.BASEURI, cc);
                t.ContinueWith(x =>
                {
                    log(String.Format("setBrowserCookies(): cookie {1}/{2} set, result: {0}", x.Result, cc.Name, cc.Path));
                    callback();
                });
                log(string.Format("setBrowserCookies(): setting cookie: {0}", c.Name ));
            }
        }

        static BrowserFrame() {
            InitializeCEF();
        }

        void IRequestHandler.OnPluginCrashed(IWebBrowser browser, IBrowser b, string pluginPath)
        {
        }

        bool IRequestHandler.OnQuotaRequest(IWebBrowser browser, IBrowser b, string originUrl, long newSize, IRequestCallback callback)
        {
            callback.Continue(true);
            return true;
        }

        bool IRequestHandler.OnOpenUrlFromTab(
            IWebBrowser browser,
            IBrowser b,
            IFrame frame,
            string targetUrl,
            WindowOpenDisposition targetDisposition,
            bool userGesture)
        {
            return true;
        }

        void IRequestHandler.OnRenderViewReady(IWebBrowser browser, IBrowser b)
        {
        }

        bool IRequestHandler.OnProtocolExecution(IWebBrowser browser, IBrowser b, string url)
        {
            return false;
        }

        bool IRequestHandler.OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool p1, string p2, int p3, X509Certificate2Collection cert, ISelectClientCertificateCallback cb)
        {
            return false;
        }
        bool IRequestHandler.OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode,
            string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            log(string.Format("OnCertificateError {0} {1}", requestUrl, errorCode));
            return false;
        }

        private void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IRequest request, ref string newUrl)
        {
        }

        bool IRequestHandler.OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IRequest request, IResponse response)
        {
            return false;
        }

        private Dictionary<ulong, MemoryStreamResponseFilter> responseDictionary = new Dictionary<ulong, MemoryStreamResponseFilter>();

        void IRequestHandler.OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
            MemoryStreamResponseFilter stream;
            if (responseDictionary.TryGetValue(request.Identifier, out stream))
            {
                byte[] data = stream.Data;

                string str = System.Text.Encoding.UTF8.GetString(data);
            }
        }

        public IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return null;
        }

        ManualResetEvent waiter = new ManualResetEvent(false);

        void ILifeSpanHandler.OnAfterCreated(CefSharp.IWebBrowser browser, CefSharp.IBrowser b)
        {
            if (b.IsPopup)
            {
                IntPtr handle = b.GetHost().GetWindowHandle();
                Control ctrl = Control.FromChildHandle(handle);
                if (ctrl != null)
                {
                    PopupAsChildHelper helper = new PopupAsChildHelper(b);
                    popupasChildHelpers.Add(b.Identifier, helper);
                }
            }
        }

        bool ILifeSpanHandler.DoClose(CefSharp.IWebBrowser browser, CefSharp.IBrowser b)
        {
            return false;
        }

        void ILifeSpanHandler.OnBeforeClose(CefSharp.IWebBrowser browser, CefSharp.IBrowser b)
        {
            if (!b.IsDisposed && b.IsPopup)
            {
                if (popupasChildHelpers.ContainsKey(b.Identifier))
                {
                    PopupAsChildHelper helper = popupasChildHelpers[b.Identifier];
                    if (helper != null)
                    {
                        popupasChildHelpers[b.Identifier] = null;
                        helper.Dispose();
                    }
                }
            }
        }
        #region IKeyboardHandler
        bool IKeyboardHandler.OnKeyEvent(CefSharp.IWebBrowser browser, CefSharp.IBrowser b, CefSharp.KeyType type, int windowsKeyCode, int nativeKeyCode, CefSharp.CefEventFlags modifiers, bool isSystemKey)
        {
            return false;
        }

        public bool OnPreKeyEvent(
            IWebBrowser browser,
            IBrowser b,
            KeyType type,
            int windowsKeyCode,
            int nativeKeyCode,
            CefEventFlags modifiers,
            bool isSystemKey,
            ref bool isKeyboardShortcut)
        {
            if (type == KeyType.RawKeyDown &&
                windowsKeyCode == 0x7B /* VK_F12 */ &&
                modifiers == CefEventFlags.None)
            {
                if (browser != null)
                {
                    BeginInvoke(new Action(() => browser.ShowDevTools()));
                }

                return true;
            }

            if (type == KeyType.RawKeyDown && modifiers == CefEventFlags.ControlDown)
            {
                switch (windowsKeyCode)
                {
                    case 0xBB: // VK_OEM PLUS;
                        zoomLarger();
                        break;
                    case 0xBD: // VK_OEM MINUS;
                        zoomSmaller();
                        break;
                    case 0x30: // VK_0
                        zoomNormal();
                        break;
                }
             }
            if (type == KeyType.RawKeyDown && 
                (modifiers & CefEventFlags.ControlDown) != 0 &&
                (modifiers & CefEventFlags.IsKeyPad) != 0
                )
            {
                switch (windowsKeyCode)
                {
                    case 0x6B: // VK_ADD
                        zoomLarger();
                        break;
                    case 0x6D: // VK_SUBTRACT
                        zoomSmaller();
                        break;
                    case 0x60: // VK_NUMPAD0
                        zoomNormal();
                        break;
                }
             }           
            return false;
        }
        #endregion

        #region IContextMenuHandler
        bool IContextMenuHandler.RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return false;
        }

        void IContextMenuHandler.OnBeforeContextMenu(IWebBrowser browser, IBrowser b, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            if (!string.IsNullOrWhiteSpace(parameters.LinkUrl))
            {
                model.Clear();
                model.AddItem(((CefMenuCommand)CopyUrl), "Copy link address");
                return;
            }

            if (!parameters.IsEditable && string.IsNullOrEmpty(parameters.SelectionText))
            {
                model.Clear();
                return;
            }
            
            // remove unwanted items
            model.Remove(CefMenuCommand.Find);
            model.Remove(CefMenuCommand.Print);
            model.Remove(CefMenuCommand.ViewSource);

            for (int i = 0; i < model.Count; i++)
            {
                var commandId = model.GetCommandIdAt(i);
                switch (commandId)
                {
                    case CefMenuCommand.Undo:
                        model.SetLabel(commandId, "Undo");
                        break;
                    case CefMenuCommand.Redo:
                        model.SetLabel(commandId, "Redo");
                        break;
                    case CefMenuCommand.Cut:
                        model.SetLabel(commandId, "Cut");
                        break;
                    case CefMenuCommand.Copy:
                        model.SetLabel(commandId, "Copy");
                        break;
                    case CefMenuCommand.Paste:
                        model.SetLabel(commandId, "Paste");
                        break;
                    case CefMenuCommand.Delete:
                        model.SetLabel(commandId, "Delete");
                        break;
                    case CefMenuCommand.SelectAll:
                        model.SetLabel(commandId, "Select all");
                        break;
                    case CefMenuCommand.AddToDictionary:
                        model.SetLabel(commandId, "Add to dictionary");
                        break;
                    case CefMenuCommand.Back:
                        model.SetLabel(commandId, "Back");
                        break;
                    case CefMenuCommand.Forward:
                        model.SetLabel(commandId, "Forward");
                        break;
                    default:
                        model.SetVisible(commandId, false);
                        break;
                }
            }

            Cursor.Current = Cursors.Arrow;
        }

        bool IContextMenuHandler.OnContextMenuCommand(IWebBrowser browser, IBrowser b, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            if ((int)commandId == CopyUrl)
            {
                Clipboard.SetText(parameters.UnfilteredLinkUrl);
            }

            return false;
        }

        void IContextMenuHandler.OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }
        #endregion
        #region ILoadHandler
        void ILoadHandler.OnLoadingStateChange(IWebBrowser browserControl, LoadingStateChangedEventArgs loadingStateChangedArgs)
        {
            log("OnLoadingStateChange (" + frameName + ")");

            if (loadingStateChangedArgs.IsLoading)
            {
                loadingError = false;
                loadingErrorText = "";
            }
            else if (loadingError)
            {
                string s = "clientside/network";
                if (!string.IsNullOrWhiteSpace(loadingErrorText))
                    s = loadingErrorText;

                if (loadingErrorText != "Aborted")
                {
                    string msg = "Loading failed (" + s + "), rescheduling after " + RELOAD_CEFERROR_DELAY + " ms";
                    setLoadingDebug(msg);
                    log(msg);
                    scheduleReload(RELOAD_CEFERROR_DELAY);
                }
                else
                {
                    string msg = "Loading failed (" + s + "), NTO rescheduling after ";
                }

                return;
            }
            else if (!loadingStateChangedArgs.IsLoading)
            {
                if (initialLoading)
                {
                    initialLoading = false;
                    this.InvokeOnUiThreadIfRequired(() => loadingCompleted());
                }
            }
        }
        void ILoadHandler.OnFrameLoadStart(IWebBrowser browserControl, FrameLoadStartEventArgs frameLoadStartArgs)
        {
            log("OnFrameLoadStart (" + frameName + ")");
        }

        void ILoadHandler.OnFrameLoadEnd(IWebBrowser browserControl, FrameLoadEndEventArgs frameLoadEndArgs)
        {
            log("OnFrameLoadEnd (" + frameName + ")");

            if (frameLoadEndArgs.HttpStatusCode >= 500 && frameLoadEndArgs.HttpStatusCode < 600)
            {
                string msg = string.Format("Got {0}, reloading {1} in {2} ms", frameLoadEndArgs.HttpStatusCode,
                    frameLoadEndArgs.Url, RELOAD_500_DELAY);
                setLoadingDebug(msg);
                log(msg);
                scheduleReload(RELOAD_500_DELAY);
            }
        }

        void ILoadHandler.OnLoadError(IWebBrowser browserControl, LoadErrorEventArgs loadErrorArgs)
        {
            string debugInfo = "OnLoadError (" + frameName + "): e=" + loadErrorArgs.ErrorText + " - " + 
                loadErrorArgs.ErrorCode + " for " + loadErrorArgs.FailedUrl;
            log(debugInfo);
            if (initialLoading)
            {
                loadingErrorText = "";
                if (!string.IsNullOrWhiteSpace(loadErrorArgs.ErrorText))
                    loadingErrorText += loadErrorArgs.ErrorText + " - ";
                loadingErrorText += loadErrorArgs.ErrorCode;
                loadingError = true;
            }
        }
#endregion
        bool IDialogHandler.OnFileDialog(IWebBrowser browser, IBrowser b, CefFileDialogMode mode, string title, string defaultFileName, List<string> acceptFilters, int selectedAcceptFilter, IFileDialogCallback callback)
        {
            callback.Cancel();
            return false;
        }

        bool ILifeSpanHandler.OnBeforePopup(IWebBrowser browser, IBrowser b, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            newBrowser = null;

            if (targetUrl.StartsWith("chrome-devtools://"))
            {
                return false;
            }

            if (targetDisposition == WindowOpenDisposition.NewPopup)
            {
                int w = 0;
                int h = 0;
                bool open_in_own_window = true;
                bool from_fl_ui = false;
                if (windowInfo.Width >= 1000000 && windowInfo.Height >= 1000000)
                {
                    w = windowInfo.Width - 1000000;
                    h = windowInfo.Height - 1000000;
                    open_in_own_window = true;
                    from_fl_ui = true;
                }
                else
                {
                    w = windowInfo.Width;
                    h = windowInfo.Height;
                }
                ChromiumWebBrowser mainBrowser = (ChromiumWebBrowser)browser;
                mainBrowser.Invoke(new System.Action(() =>
                {
                    Form mainBrowserForm = mainBrowser.FindForm();
                    w = w + (mainBrowserForm.Width - mainBrowser.Width);
                    h = h + (mainBrowserForm.Height - mainBrowser.Height);
                    if (w < 800) 
                        w = 800;
                    if (h < 600)
                        h = 600;
                    Rectangle workingArea = new Rectangle(mainBrowserForm.Left + 30, mainBrowserForm.Top + 30, w, h);
                    BrowserWindow newWindow = new BrowserWindow("popup", false, workingArea);
                    Control ctrl = new Control();
                    ctrl.Dock = DockStyle.Fill;
                    ctrl.CreateControl();
                    ctrl.Dock = DockStyle.Fill;
                    LoadingAnimationType anim = LoadingAnimationType.Black;
                    if (!from_fl_ui)
                        anim = LoadingAnimationType.Spinner;
                    BrowserFrame popupFrame = newWindow.addFrame(account, targetUrl, PopupType.Cef, anim);
                    popupFrame.Controls.Add(ctrl);
                    windowInfo.SetAsChild(ctrl.Handle, workingArea.Left, workingArea.Top, workingArea.Right, workingArea.Bottom);
                    newWindow.Show();
                }));
                if (open_in_own_window)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            Uri navUri = new Uri(targetUrl);
            string filename = Path.GetFileName(navUri.LocalPath);
            string ext      = Path.GetExtension(filename);
            bool downloadFile = (navUri.LocalPath == "/oauth" && String.Compare(navUri.DnsSafeHost, new Uri(ValmezaAPI.BASEURI).DnsSafeHost, true) == 0);
            if (downloadFile)
            {
                return false;
            }

            if (navUri.Scheme == Uri.UriSchemeHttp || navUri.Scheme == Uri.UriSchemeHttps || navUri.Scheme == Uri.UriSchemeMailto)
            {
                ValmezaAPI.SystemExecute(navUri.ToString());
            }
            else
            {
                log(string.Format("OnBeforePopup: not opening url with scheme '{0}'", navUri.Scheme));
            }

            return true;
        }

        bool IRequestHandler.OnBeforeBrowse(IWebBrowser browser, IBrowser b, IFrame frame, IRequest request, bool isRedirect)
        {
            log(string.Format("OnBeforeBrowse browser={0}, request={1}, isRedirect={2}", browser.GetHashCode(), request.Url, isRedirect));
            if (request.Url.StartsWith("chrome-devtools://"))
            {
                return false;
            }

            if (request.Url.StartsWith("valmeza-file:"))
            {
                DownloadFile.StartDownload(account, downloadBar, request.Url, null, null, false, null);
                return true;
            }

            Uri navUri    = new Uri(request.Url);
            if (request.Url.StartsWith(ValmezaAPI.BASEURI + "login?"))
            {
                log("OnBeforeBrowse: login");
                Logout("/login link");
                return true;
            } else if (request.Url.StartsWith(ValmezaAPI.BASEURI + "logout?"))
            {
                log("OnBeforeBrowse: logout");
                Logout("/logout link");
                return true; // navigation done
            }
            return false;
        }

        CefReturnValue IRequestHandler.OnBeforeResourceLoad(IWebBrowser browser, IBrowser b, IFrame frame, IRequest request, IRequestCallback callback)
        {
            if (request.Url.StartsWith("valmeza-file:"))
            {
                DownloadFile.StartDownload(account, downloadBar, request.Url, null, null, false, null);
                return CefReturnValue.Cancel;
            }

            callback.Continue(true);
            return CefReturnValue.Continue;
        }

        void IRequestHandler.OnRenderProcessTerminated(IWebBrowser browser, IBrowser b, CefTerminationStatus status)
        {
            log(string.Format("OnRenderProcessTerminated ({0},{1})", frameName, status));
            browser.Load(browserUrl);
        }

        void IRequestHandler.OnResourceRedirect(IWebBrowser browser, IBrowser b, IFrame frame, IRequest request, IResponse response, ref string newUrl)
        {
        }

        bool IRequestHandler.GetAuthCredentials(IWebBrowser browser, IBrowser b, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            log("GetAuthCredentials");
            return false;
        }

        private static void InitializeCEF()
        {
            CefSharpSettings.LegacyJavascriptBindingEnabled = true;
            CefSharpSettings.WcfTimeout = TimeSpan.Zero;

            if (Cef.IsInitialized)
                return;

            CefSettings settings = new CefSettings();
            
            settings.BrowserSubprocessPath = "Valmeza.BrowserSubprocess.exe";
            settings.LogFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Valmeza\debug.log";
            settings.LogSeverity = (CefSharp.LogSeverity)ValmezaAPI.CEFLogSeverity;
            settings.Locale = getLocaleName();
            settings.IgnoreCertificateErrors = false;
            

            if (!String.IsNullOrWhiteSpace(ValmezaAPI.instance.networkProxy))
            {
                ValmezaAPI.log("Manual proxy override: " + ValmezaAPI.instance.networkProxy);
                settings.CefCommandLineArgs.Add("proxy-server", ValmezaAPI.instance.networkProxy);
            }
            else
            {
				InternetProxyInfo proxyInfo = ProxyConfig.GetProxyInformation();
                switch (proxyInfo.AccessType)
                {
                    case InternetOpenType.Direct:
                        ValmezaAPI.log("Proxy detected: direct");
                        settings.CefCommandLineArgs.Add("no-proxy-server", "1");
                        break;
                    case InternetOpenType.Proxy:
                        ValmezaAPI.log("Proxy detected: " + proxyInfo.ProxyAddress);
                        settings.CefCommandLineArgs.Add("proxy-server", proxyInfo.ProxyAddress);
                        break;
                    case InternetOpenType.PreConfig:
                        ValmezaAPI.log("Proxy detected: PreConfig");
                        settings.CefCommandLineArgs.Add("proxy-auto-detect", "1");
                        break;
                    case InternetOpenType.PreConfigWithNoAutoProxy:
                        ValmezaAPI.log("Proxy detected: PreConfigWithNoAutoProxy");
                        settings.CefCommandLineArgs.Add("proxy-auto-detect", "1");
                        break;
                }
            }
            settings.CefCommandLineArgs.Add("disable-renderer-backgrounding", "1");
            settings.CefCommandLineArgs.Add("disable-background-timer-throttling", "1");

            // flash
            settings.CefCommandLineArgs.Remove("enable-system-flash");
            settings.CefCommandLineArgs.Add("disable-bundled-ppapi-flash", "1");

            // debugging port, in debug builds only
#if DEBUG
            settings.CefCommandLineArgs.Add("remote-debugging-port", "6002");
#endif
            if (ValmezaAPI.instance.checkSpelling == false)
                settings.CefCommandLineArgs.Add("disable-spell-checking", "1");
            settings.CefCommandLineArgs.Add("disable-plugins-discovery", "1");

            settings.CefCommandLineArgs.Add("disable-direct-write", "1");

            settings.PackLoadingDisabled = false;
            settings.UserAgent = ValmezaAPI.USER_AGENT;

            settings.WindowlessRenderingEnabled = false;
            settings.MultiThreadedMessageLoop = true;
            settings.ExternalMessagePump = false;

            bool scheduleLoop = false;

            IBrowserProcessHandler bph;
            if (settings.MultiThreadedMessageLoop)
            {
                bph = new BrowserProcessHandler();
            }
            else
            {
                var taskScheduler = TaskScheduler.Current;
                bph = new WinFormsBrowserProcessHandlerOrg(taskScheduler);
            }

            if (!Cef.Initialize(settings, false, bph))
            {
                throw new Exception("CEF initialization failed");
            }

            if (scheduleLoop || (!settings.ExternalMessagePump && !settings.MultiThreadedMessageLoop))
            {
                Application.Idle += (sx, ex) =>
                {
                    try
                    {
                        Cef.DoMessageLoopWork();
                    }
                    catch (Exception)
                    {
                    }
                };

            }

            if (ValmezaAPI.instance.HighDPISupport)
                Cef.EnableHighDPISupport();

            ValmezaAPI.log(
                "New browser: " + 
                String.Format(
                    "Chromium: {0}, CEF: {1}, CefSharp: {2}, Locale: {3}",
                    Cef.ChromiumVersion,
                    Cef.CefVersion,
                    Cef.CefSharpVersion,
                    settings.Locale
                ));
        }

        public static void ShutdownCEF()
        {
            ValmezaAPI.log("CEF Shutdown initialized");
            if (Cef.IsInitialized)
                Cef.Shutdown();
            ValmezaAPI.log("CEF Shutdown done");
        }

        private static string getLocaleName()
        {
            return CultureInfo.CurrentCulture.Name;
        }


        public void onLoadCompleted()
        {
            log("onLoadCompleted called");

            if (!browser.IsHandleCreated)
                log("no browser handle!");

            log("initializeAfterLoad called, CP2");
            try
            {
                window.InvokeOnUiThreadIfRequired(() =>
                {
                    stopAnimation();
                    browser.Visible = true;
                    browser.Focus();
                    browser.ExecuteScriptAsync(" FL_UI_Async.returnCheck(typeof(FL_GLOBALS) != 'undefined'); ");
                });
            }
            catch (System.Exception e)
            {
                log("initializeAfterLoad, invoke exception: " + e.Message);
            }
            log("initializeAfterLoad called, CP3");
        }

        public virtual void loadingCompleted()
        {
            if (browser == null)
                return;
            log("loadingCompleted");
        }
        public void ShutDown(bool logout)
        {
            if (cookieManager != null)
                cookieManager.SetStoragePath("", false, null);
            account.DeleteCookies();
            if (uijs != null) uijs.checkCookies(true);
            window.InvokeOnUiThreadIfRequired(() =>
            {
                window.removeFrame(this);
                browser.Stop();
                Controls.Remove(browser);
                browser.Dispose();
                browser = null;
                if (logout)
                {
                    try
                    {
                        string deleteCookiesFromFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Valmeza\Cache\cache_" + account.Guid + @"\Cookies";
                        System.IO.File.Delete(deleteCookiesFromFile);
                    }
                    catch (Exception e)
                    {
                        log("DeleteCookies(): " + e.Message);
                    }
                }
            });
        }
        public void Logout(string message = null, bool callServer = false)
        {
            if (!String.IsNullOrEmpty(message))
                log("doLogout: " + message);
            else
                log("doLogout");
            account.Logout(callServer);
        }
        public void doFocusFrame()
        {            
            browser.Focus();
            if (browser.Visible)
                window.ActiveControl = browser;
        }
        public void onActivate()
        {
            if (browser == null)
                return;
            scheduleReload(0);
            browser.Focus();
            window.ActiveControl = browser;
            if (browser.IsBrowserInitialized)
                browser.ExecuteScriptAsync("if (FL_GLOBALS !== undefined) FL_GLOBALS.notifyActivation();");
        }
    }
}
