// Stands in for the browser engine (CefSharp), for running the program under Mono:
// start-up, settings, request contexts and their cookie stores, and the older scheme/download API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CefSharp
{
    public enum LogSeverity { Default, Verbose, Info, Warning, Error, Disable }

    public class CefSettings
    {
        public string BrowserSubprocessPath { get; set; }
        public string LogFile { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public string Locale { get; set; }
        public bool IgnoreCertificateErrors { get; set; }
        public bool PackLoadingDisabled { get; set; }
        public string UserAgent { get; set; }
        public bool WindowlessRenderingEnabled { get; set; }
        public bool MultiThreadedMessageLoop { get; set; } = true;
        public bool ExternalMessagePump { get; set; }
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }
        public static TimeSpan WcfTimeout { get; set; }
    }

    public interface IBrowserProcessHandler : IDisposable
    {
        void OnContextInitialized();
        void OnScheduleMessagePumpWork(long delay);
    }

    public class BrowserProcessHandler : IBrowserProcessHandler
    {
        void IBrowserProcessHandler.OnContextInitialized() { OnContextInitialized(); }
        void IBrowserProcessHandler.OnScheduleMessagePumpWork(long delay) { OnScheduleMessagePumpWork((int)delay); }
        protected virtual void OnContextInitialized() { }
        protected virtual void OnScheduleMessagePumpWork(int delay) { }
        public virtual void Dispose() { }
    }

    public static class Cef
    {
        internal static CefSettings Settings = new CefSettings();
        static IBrowserProcessHandler handler;
        internal static readonly RequestContext Global = new RequestContext(new RequestContextSettings());

        public static bool IsInitialized { get; private set; }
        /// <summary>
        /// This is fixed text here, whereas CefSharp reports the versions of the engine it loaded.
        /// </summary>
        public static string ChromiumVersion { get { return "0 (stand-in)"; } }
        public static string CefVersion { get { return "0 (stand-in)"; } }
        public static string CefSharpVersion { get { return "0 (stand-in)"; } }

        public static bool Initialize(CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            // Of these settings, only UserAgent and the proxy-server and no-proxy-server entries
            // are ever read, by the browser's fetch. The rest, such as IgnoreCertificateErrors or
            // Locale, has no effect here, unlike in CefSharp.
            Settings = settings;
            handler = browserProcessHandler;
            IsInitialized = true;
            // OnContextInitialized runs at once on the calling thread, before Initialize returns;
            // CefSharp calls it later on the engine's UI thread.
            if (handler != null)
                handler.OnContextInitialized();
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
            if (handler != null)
                handler.Dispose();
        }

        /// <summary>
        /// This does nothing here; in CefSharp it runs one pass of the engine's message loop.
        /// </summary>
        public static void DoMessageLoopWork() { }
        public static void EnableHighDPISupport() { }
        public static ICookieManager GetGlobalCookieManager() { return Global.GetDefaultCookieManager(null); }
    }

    public interface ICompletionCallback { }

    public class RequestContextSettings
    {
        public string CachePath { get; set; }
    }

    public interface IRequestContext
    {
        ICookieManager GetDefaultCookieManager(ICompletionCallback callback);
    }

    public class RequestContext : IRequestContext
    {
        static readonly Dictionary<string, CookieManager> stores = new Dictionary<string, CookieManager>();
        internal readonly CookieManager Cookies;

        public RequestContext(RequestContextSettings settings)
        {
            string path = settings.CachePath ?? "";
            lock (stores)
            {
                if (path == "" || !stores.TryGetValue(path, out Cookies) || Cookies.file == null)
                {
                    Cookies = new CookieManager();
                    Cookies.SetStoragePath(path, true, null);
                    if (path != "")
                        stores[path] = Cookies;
                }
            }
        }

        public ICookieManager GetDefaultCookieManager(ICompletionCallback callback) { return Cookies; }
    }

    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public DateTime? Expires { get; set; }
    }

    public interface ICookieVisitor
    {
        bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie);
    }

    public interface ICookieManager
    {
        bool SetCookie(string url, Cookie cookie);
        bool VisitUrlCookies(string url, bool includeHttpOnly, ICookieVisitor visitor);
        bool VisitAllCookies(ICookieVisitor visitor);
        bool SetStoragePath(string path, bool persistSessionCookies, ICompletionCallback callback);
    }

    public static class AsyncExtensions
    {
        public static Task<bool> SetCookieAsync(this ICookieManager cookieManager, string url, Cookie cookie)
        {
            return Task.FromResult(cookieManager.SetCookie(url, cookie));
        }
    }

    // A context's cookies; with a storage path they are kept in the file "Cookies" in that folder.
    internal class CookieManager : ICookieManager
    {
        List<Cookie> cookies = new List<Cookie>();
        internal string file;

        public bool SetStoragePath(string path, bool persistSessionCookies, ICompletionCallback callback)
        {
            lock (this)
            {
                // persistSessionCookies and callback are ignored: cookies with no expiry go into
                // the file anyway and no callback is made. CEF keeps session cookies only when
                // that flag is true.
                file = null;
                if (string.IsNullOrEmpty(path))
                    return true;
                Directory.CreateDirectory(path);
                file = path + @"\Cookies";
                if (File.Exists(file))
                    foreach (string line in File.ReadAllLines(file))
                    {
                        string[] f = line.Split('\t');
                        store(new Cookie { Name = f[0], Value = f[1], Domain = f[2], Path = f[3], Expires = f[4] == "" ? (DateTime?)null : new DateTime(long.Parse(f[4])) });
                    }
                return true;
            }
        }

        internal void store(Cookie c)
        {
            lock (this)
            {
                cookies.RemoveAll(o => o.Name == c.Name && o.Domain == c.Domain && o.Path == c.Path);
                if (c.Expires == null || c.Expires > DateTime.Now)
                    cookies.Add(c);
                save();
            }
        }

        void save()
        {
            if (file != null)
                File.WriteAllLines(file, cookies.Select(c => string.Join("\t", c.Name, c.Value, c.Domain, c.Path, c.Expires == null ? "" : c.Expires.Value.Ticks.ToString())));
        }

        public bool SetCookie(string url, Cookie cookie)
        {
            // A malformed url throws here, whereas CEF returns false.
            Uri uri = new Uri(url);
            store(new Cookie { Name = cookie.Name, Value = cookie.Value, Domain = string.IsNullOrEmpty(cookie.Domain) ? uri.Host : cookie.Domain,
                Path = string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path, Expires = cookie.Expires == DateTime.MinValue ? null : cookie.Expires });
            return true;
        }

        internal List<Cookie> forUrl(string url)
        {
            Uri uri = new Uri(url);
            lock (this)
                return cookies.Where(c => (c.Expires == null || c.Expires > DateTime.Now) && uri.AbsolutePath.StartsWith(c.Path)
                    && (uri.Host == c.Domain.TrimStart('.') || uri.Host.EndsWith("." + c.Domain.TrimStart('.')))).ToList();
        }

        bool visit(List<Cookie> list, ICookieVisitor visitor)
        {
            for (int i = 0; i < list.Count; i++)
            {
                bool delete = false;
                bool more = visitor.Visit(list[i], i, list.Count, ref delete);
                if (delete)
                    lock (this)
                    {
                        cookies.Remove(list[i]);
                        save();
                    }
                if (!more)
                    break;
            }
            return true;
        }

        /// <summary>
        /// includeHttpOnly is ignored, as this stub keeps no HttpOnly flag; CEF leaves such cookies
        /// out when the flag is false.
        /// </summary>
        public bool VisitUrlCookies(string url, bool includeHttpOnly, ICookieVisitor visitor) { return visit(forUrl(url), visitor); }

        /// <summary>
        /// Cookies come in the order they were stored, not sorted by longest path and then earliest
        /// creation as in CEF.
        /// </summary>
        public bool VisitAllCookies(ICookieVisitor visitor)
        {
            lock (this)
                return visit(cookies.ToList(), visitor);
        }
    }

    // Older scheme and download API (declared for the program's ValmezaFileScheme and DownloadHandler; nothing registers them).
    public delegate void OnRequestCompletedHandler();

    public interface ISchemeHandlerResponse
    {
        string RedirectUrl { get; set; }
        string MimeType { get; set; }
        bool CloseStream { get; set; }
    }

    public interface ISchemeHandler
    {
        bool ProcessRequestAsync(IRequest request, ISchemeHandlerResponse response, OnRequestCompletedHandler requestCompletedCallback);
    }

    public interface ISchemeHandlerFactory
    {
        ISchemeHandler Create();
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public string DomainName { get; set; }
        public bool IsStandard { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }

    public class DownloadItem { }

    public interface IDownloadHandler
    {
        bool OnBeforeDownload(DownloadItem downloadItem, out string downloadPath, out bool showDialog);
        bool OnDownloadUpdated(DownloadItem downloadItem);
    }
}
