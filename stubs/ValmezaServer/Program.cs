// Stand-in for the Valmeza web service: the JSON API the program calls, the web app page,
// files and a plain sign-in provider, on 127.0.0.1 with state kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValmezaServer
{
    class User
    {
        public string email, password, account_id, display_name, initial, color;
        public List<JObject> messages = new List<JObject>();
    }

    class Program
    {
        static readonly object L = new object();
        static List<User> users;
        static string filesDir, forceUpgrade = "", downloadUrl = "";
        static int failPage, lastEvent;
        static Dictionary<string, User> tickets = new Dictionary<string, User>();
        static Dictionary<string, string[]> codes = new Dictionary<string, string[]>(); // code -> email, challenge, redirect_uri

        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: ValmezaServer.exe <port> <users.json> <filesdir> [--force-upgrade URL] [--download-url URL] [--fail-page N]");
                return;
            }
            users = JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(args[1]));
            filesDir = args[2];
            for (int i = 3; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--force-upgrade") forceUpgrade = args[i + 1];
                else if (args[i] == "--download-url") downloadUrl = args[i + 1];
                else if (args[i] == "--fail-page") failPage = int.Parse(args[i + 1]);
            }
            var prefix = "http://127.0.0.1:" + args[0] + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("ValmezaServer listening on " + prefix);
            while (true)
            {
                var ctx = listener.GetContext();
                new Thread(() => handle(ctx)).Start();
            }
        }

        static void handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                string path = Uri.UnescapeDataString(req.RawUrl.Split('?')[0].TrimStart('/'));
                JObject body = new JObject();
                if (req.HttpMethod == "POST")
                {
                    string s = new StreamReader(req.InputStream).ReadToEnd();
                    if (s.Trim() != "") body = JObject.Parse(s);
                }
                var cookie = req.Cookies["vsid"];
                string ticket = (string)body["ticket"] ?? (cookie != null ? cookie.Value : null);
                User user;
                lock (L) user = ticket != null && tickets.ContainsKey(ticket) ? tickets[ticket] : null;
                string key = req.HttpMethod + " " + path;

                if (key == "POST api/account/login")
                {
                    user = users.FirstOrDefault(u => u.email == (string)body["email"] && u.password == (string)body["password"]);
                    if (user == null)
                        json(res, 401, new { error = "wrong email or password" });
                    else
                        json(res, 200, new { ticket = newTicket(res, user), user.account_id, user.display_name });
                }
                else if (key == "POST api/client/check")
                    json(res, 200, new { is_logged_in = user != null, force_upgrade_url = forceUpgrade });
                else if (key == "POST api/account/logout")
                {
                    lock (L) if (ticket != null) tickets.Remove(ticket);
                    res.Headers.Add("Set-Cookie", "vsid=; Path=/; Expires=Thu, 01 Jan 1970 00:00:00 GMT");
                    json(res, 200, new { });
                }
                else if (key == "POST api/account/listen")
                {
                    if (user == null)
                    {
                        json(res, 401, new { error = "unknown ticket" });
                        return;
                    }
                    int horizon = (int?)body["event_horizon"] ?? 0;
                    bool wait = (bool?)body["wait"] ?? true;
                    DateTime end = DateTime.Now.AddSeconds(20);
                    List<JObject> news;
                    int convs;
                    lock (L)
                    {
                        while (true)
                        {
                            news = user.messages.Where(m => (int)m["id"] > horizon).ToList();
                            TimeSpan left = end - DateTime.Now;
                            if (news.Count > 0 || !wait || left <= TimeSpan.Zero || !tickets.ContainsKey(ticket))
                                break;
                            Monitor.Wait(L, left);
                        }
                        convs = user.messages.Select(m => (string)m["from"]).Distinct().Count();
                    }
                    if (news.Count > 0) horizon = (int)news.Last()["id"];
                    json(res, 200, new { event_horizon = horizon, conv_count = convs, messages = news, download_url = downloadUrl });
                }
                else if (key == "POST api/message/send")
                {
                    var to = users.FirstOrDefault(u => u.email == (string)body["to"]);
                    if (user == null || to == null)
                    {
                        json(res, user == null ? 401 : 400, new { error = "unknown ticket or recipient" });
                        return;
                    }
                    lock (L)
                    {
                        to.messages.Add(new JObject { ["id"] = ++lastEvent, ["from"] = user.email, ["from_name"] = user.display_name, ["text"] = (string)body["text"] });
                        Monitor.PulseAll(L);
                    }
                    json(res, 200, new { id = lastEvent });
                }
                else if (key == "POST api/authenticate")
                {
                    string[] c = null;
                    lock (L)
                    {
                        string code = (string)body["code"] ?? "";
                        if (codes.TryGetValue(code, out c)) codes.Remove(code);
                    }
                    user = c == null ? null : users.FirstOrDefault(u => u.email == c[0]);
                    if (user == null || c[1] != challenge((string)body["code_verifier"] ?? "") || c[2] != (string)body["redirect_uri"])
                        json(res, 400, new { error = "invalid code" });
                    else
                        json(res, 200, new { ticket = newTicket(res, user), user.account_id });
                }
                else if (key == "GET oauth/authorize")
                {
                    var q = req.QueryString;
                    if (!users.Any(u => u.email == q["login_hint"]) || string.IsNullOrEmpty(q["code_challenge"]) || string.IsNullOrEmpty(q["redirect_uri"]))
                    {
                        json(res, 400, new { error = "invalid request" });
                        return;
                    }
                    string code = Guid.NewGuid().ToString("N");
                    lock (L) codes[code] = new[] { q["login_hint"], q["code_challenge"], q["redirect_uri"] };
                    res.StatusCode = 302;
                    res.RedirectLocation = q["redirect_uri"] + (q["redirect_uri"].Contains("?") ? "&" : "?") + "code=" + code;
                }
                else if (key == "GET ")
                {
                    bool fail;
                    lock (L) fail = failPage-- > 0;
                    if (fail)
                        send(res, 503, "text/plain", Encoding.UTF8.GetBytes("Service unavailable"));
                    else if (user == null)
                    {
                        res.StatusCode = 302;
                        res.RedirectLocation = "login?next=%2F";
                    }
                    else
                        send(res, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(page(user)));
                }
                else if (req.HttpMethod == "GET" && path.StartsWith("file/") && user != null
                    && Path.GetFileName(path.Substring(5)) == path.Substring(5) && File.Exists(Path.Combine(filesDir, path.Substring(5))))
                    send(res, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(filesDir, path.Substring(5))));
                else
                    send(res, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                res.StatusCode = 500;
            }
            finally
            {
                Console.WriteLine("{0:HH:mm:ss} {1} {2} -> {3}", DateTime.Now, req.HttpMethod, req.RawUrl, res.StatusCode);
                res.Close();
            }
        }

        static string newTicket(HttpListenerResponse res, User user)
        {
            string t = Guid.NewGuid().ToString("N");
            lock (L) tickets[t] = user;
            res.Headers.Add("Set-Cookie", "vsid=" + t + "; Path=/; Expires=" + DateTime.UtcNow.AddDays(30).ToString("r"));
            return t;
        }

        static string challenge(string verifier)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static void json(HttpListenerResponse res, int status, object o)
        {
            send(res, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o)));
        }

        static void send(HttpListenerResponse res, int status, string type, byte[] data)
        {
            res.StatusCode = status;
            res.ContentType = type;
            res.ContentLength64 = data.Length;
            res.OutputStream.Write(data, 0, data.Length);
        }

        static string js(object o)
        {
            return "JSON.stringify(" + JsonConvert.SerializeObject(o, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }) + ")";
        }

        // The web app page: account data, messages, files and the calls into the program.
        static string page(User u)
        {
            List<JObject> msgs;
            int convs;
            lock (L)
            {
                msgs = u.messages.ToList();
                convs = msgs.Select(m => (string)m["from"]).Distinct().Count();
            }
            var h = new StringBuilder();
            h.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Valmeza</title></head><body>\n");
            h.AppendFormat("<h1>{0}</h1>\n<h2>Messages</h2>\n<ul>\n", WebUtility.HtmlEncode(u.display_name));
            foreach (var m in msgs)
                h.AppendFormat("<li>{0}: {1}</li>\n", WebUtility.HtmlEncode((string)m["from_name"]), WebUtility.HtmlEncode((string)m["text"]));
            h.Append("</ul>\n<h2>Files</h2>\n<ul>\n");
            foreach (var f in Directory.GetFiles(filesDir).Select(Path.GetFileName).OrderBy(n => n))
                h.AppendFormat("<li><a href=\"valmeza-file://file/{0}\">{1}</a></li>\n", Uri.EscapeDataString(f), WebUtility.HtmlEncode(f));
            h.Append("</ul>\n<p><a href=\"https://example.com/\" target=\"_blank\">Example (external)</a></p>\n<script>\n");
            h.Append("var FL_GLOBALS = {\n");
            h.Append("  menuAction: function (id) { console.log('menuAction ' + id); },\n");
            h.Append("  notifyActivation: function () { console.log('notifyActivation'); }\n};\n");
            h.AppendFormat("FL_UI_Async.updateAccountData({0});\n", js(new { u.account_id, u.display_name, display_address = u.email, u.initial, u.color }));
            h.AppendFormat("FL_UI_Async.populateAccountMenu({0});\n", js(new[] {
                new { item_id = "account_menu_settings", title = "Settings" },
                new { item_id = "account_menu_help", title = "Help" },
                new { item_id = "account_menu_logout", title = "Log out" } }));
            h.AppendFormat("FL_UI_Async.setUnreadCount({0});\nFL_UI_Async.onLoadCompleted();\n</script>\n</body></html>\n", convs);
            return h.ToString();
        }
    }
}
