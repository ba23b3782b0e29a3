/*
 * Calls public helpers directly rather than through the program's own flows: JSON parameter
 * literals, WebClientEx's HTTP method, MainForm's two invoke helpers, cookie deletion, and the
 * valmeza-file scheme with the download handler. The shared App supplies only BaseUri and the UI
 * thread.
 */
using CefSharp;
using System.Net;
using System.Threading;
using Valmeza.Controls;
using Xunit;

namespace Valmeza.Tests
{
    // Public calls that nothing in the program calls yet.
    public partial class Suite
    {
        [Fact]
        public void JsonParametersGiveJsonLiterals()
        {
            // Strings are quoted with inner quotes backslash-escaped; booleans are lowercase and
            // ints keep their sign.
            Assert.Equal("\"say \\\"hi\\\"\"", new JsonParameterString("s", "say \"hi\"").getValueString());
            Assert.Equal("true", new JsonParameterBoolean("b", true).getValueString());
            Assert.Equal("false", new JsonParameterBoolean("b", false).getValueString());
            Assert.Equal("-12", new JsonParameterInt("i", -12).getValueString());
        }

        [Fact]
        public void WebClientExUsesTheMethodItIsGiven()
        {
            string check = F.BaseUri + "api/client/check";
            using (var post = new WebClientEx())
                Assert.Contains("is_logged_in", post.UploadString(check, "{}"));
            using (var put = new WebClientEx { Method = "PUT" })
            {
                // With PUT the same endpoint must answer 404, which WebClient raises as a
                // WebException carrying the response.
                var e = Assert.Throws<WebException>(() => put.UploadString(check, "{}"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
            }
        }

        [Fact]
        public void InvokeOnUiThreadIfRequiredPostsWhileInvokeIfRequiredWaits()
        {
            var gate = new ManualResetEvent(false);
            var ran = new ManualResetEvent(false);
            // From the test thread the action is posted, not run inline: gate holds it, so ran
            // must stay unset until gate is released.
            MainForm.Instance.InvokeOnUiThreadIfRequired(() => { gate.WaitOne(5000); ran.Set(); });
            Assert.False(ran.WaitOne(0));
            gate.Set();
            Assert.True(ran.WaitOne(5000));

            bool onUiThread = false;
            // InvokeIfRequired runs the action on the UI thread and waits, so the flag is already
            // set when it returns.
            MainForm.Instance.InvokeIfRequired(m => onUiThread = !m.InvokeRequired);
            Assert.True(onUiThread);
            // Called on the UI thread, the action must run inline before F.Ui returns, or the next
            // assertion would still see true.
            F.Ui(() => MainForm.Instance.InvokeOnUiThreadIfRequired(() => onUiThread = false));
            Assert.False(onUiThread);
        }

        [Fact]
        public void CookieDeleterEmptiesTheGlobalCookieStore()
        {
            ICookieManager store = Cef.GetGlobalCookieManager();
            // One cookie for BaseUri makes the first count non-zero, so a zero after constructing
            // CookieDeleter shows it deleted.
            store.SetCookie(F.BaseUri, new CefSharp.Cookie { Name = "c", Value = "1" });
            var count = new CookieCount();
            store.VisitAllCookies(count);
            Assert.NotEqual(0, count.Count);
            new CookieDeleter();
            count = new CookieCount();
            store.VisitAllCookies(count);
            Assert.Equal(0, count.Count);
        }

        [Fact]
        public void FileSchemeRedirectsToTheServiceAndTheDownloadHandlerDeclines()
        {
            var scheme = new ValmezaFileScheme();
            var response = new SchemeResponse();
            bool completed = false;
            Assert.Equal("valmeza-file", scheme.SchemeName);
            Assert.True(scheme.SchemeHandlerFactory.Create().ProcessRequestAsync(new Req("valmeza-file://file/a.txt"), response, () => completed = true));
            Assert.Equal(ValmezaAPI.BASEURI + "file/a.txt", response.RedirectUrl);
            Assert.True(completed);

            string path;
            bool dialog;
            // Built with null, the handler declines the download, sets no path and asks for no
            // dialog.
            Assert.False(new DownloadHandler(null).OnBeforeDownload(new DownloadItem(), out path, out dialog));
            Assert.Null(path);
            Assert.False(dialog);
        }
    }
}
