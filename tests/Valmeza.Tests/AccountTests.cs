using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static Valmeza.ValmezaAccount;

namespace Valmeza.Tests
{
    // Sign in, log out, several accounts and the account's own rules.
    public partial class Suite
    {
        static RegistryKey accountKey(string guid)
        {
            return Registry.CurrentUser.OpenSubKey(@"Software\Valmeza\Config\accounts\" + guid);
        }

        [Fact]
        public void SignInWithAWrongPasswordKeepsTheFormAndTheRightOneOpensTheWindow()
        {
            F.SignOut(App.Bob);
            LoginForm form = F.Login();
            F.Submit(form, "bob@example.com", "wrong");
            Assert.True(App.WaitFor(() => F.Ui(() => form.Controls.OfType<Label>().Any(l => l.Text == "Wrong email or password."))));
            Assert.True(F.Ui(() => form.Visible));

            F.Submit(form, "bob@example.com", "bob-pass");
            ValmezaAccount bob = null;
            Assert.True(App.WaitFor(() => (bob = F.Find(App.Bob)) != null && F.Loaded(bob)));
            Assert.True(F.Ui(() => form.IsDisposed));
            Assert.Equal(bob.Ticket, accountKey(App.Bob).GetValue("Ticket"));
        }

        [Fact]
        public void LogOutFromTheAccountMenuEndsTheSessionAndRemovesTheAccount()
        {
            ValmezaAccount bob = F.SignIn(App.Bob);
            string ticket = bob.Ticket;
            bob.Show(true);
            Assert.True(App.WaitFor(() => F.Ui(() => bob.Frame.Parent.Controls.GetChildIndex(bob.Frame) == 0)));
            var window = F.Ui(() => (BrowserWindow)bob.Frame.FindForm());
            long mark = F.Mark();
            F.Ui(() => window.getAccountMenu().MenuItems[0].PerformClick());

            Assert.Null(F.Find(App.Bob));
            Assert.Null(accountKey(App.Bob));
            Assert.Contains("\"is_logged_in\":false", F.Post("api/client/check", "{\"ticket\":\"" + ticket + "\"}"));
            Assert.True(App.WaitFor(() => F.Log(mark).Contains(App.Bob + "\tpoll loop ended")));
        }

        [Fact]
        public void AddAccountFromTheTraySignsInASecondAccountAndTheSelectorSwitches()
        {
            ValmezaAccount alice = F.SignIn(App.Alice);
            F.SignOut(App.Bob);
            F.TrayClick("Add account");
            Assert.True(App.WaitFor(() => LoginForm.Instance != null));
            F.Submit(F.Login(), "bob@example.com", "bob-pass");
            ValmezaAccount bob = null;
            Assert.True(App.WaitFor(() => (bob = F.Find(App.Bob)) != null && F.Loaded(bob)));

            Form window = F.Ui(() => alice.Frame.FindForm());
            Func<string, Button> button = initials => F.Ui(() =>
                window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().FirstOrDefault(b => b.Text.StartsWith(initials)));
            foreach (var a in new[] { bob, alice, bob })
            {
                Button b = null;
                Assert.True(App.WaitFor(() => (b = button(a.Initials)) != null));
                F.Ui(() => App.Click(b));
                Assert.True(App.WaitFor(() => F.Api.getActiveAccount() == a && F.Ui(() => a.Frame.Parent.Controls.GetChildIndex(a.Frame) == 0)));
            }
        }

        [Fact]
        public void SecondSignInToTheSameAccountThroughThePageMakesNoDuplicate()
        {
            F.SignIn(App.Alice);
            ValmezaAccount other;
            BrowserFrame frame = F.NewFrame(out other);
            Form window = F.Ui(() => frame.FindForm());
            Assert.True(frame.uijs.accountLoggedIn(F.Ticket("alice"), "alice@example.com", App.Alice));
            Assert.Single(F.Api.accounts, a => a.Guid == App.Alice);
            Assert.True(F.Ui(() => window.IsDisposed) && window.DialogResult == DialogResult.OK);

            frame = F.NewFrame(out other);
            window = F.Ui(() => frame.FindForm());
            frame.uijs.loginFailed("bad_password");
            Assert.True(F.Ui(() => window.IsDisposed) && window.DialogResult == DialogResult.Cancel);
        }

        [Fact]
        public void ApiCallsAnswerWhileTwoAccountsPoll()
        {
            F.SignIn(App.Alice);
            F.SignIn(App.Bob);
            System.Threading.Thread.Sleep(1000);
            HttpWebRequest wr;
            Stopwatch watch = Stopwatch.StartNew();
            new ValmezaAccount(F.Api, "new-guid").CallJson<ValmezaCheckResponse>("api/client/check", false, out wr, null, null);
            Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
        }

        [Fact]
        public void CallJsonReportsFailuresAndLoginMapsThemToAStatus()
        {
            var a = new ValmezaAccount(F.Api, "new-guid");
            var codes = new List<int>();
            HttpWebRequest wr;
            a.CallJson<object>("http://127.0.0.1:1/api/x", false, out wr, null, (code, e) => codes.Add(code));
            Assert.NotNull(a.CallJson<ValmezaCheckResponse>("api/client/check", false, out wr, null, (code, e) => codes.Add(code)));
            var wrong = new SimpleJson.JsonObject { { "email", "alice@example.com" }, { "password", "x" } };
            Assert.Null(a.CallJson<ValmezaLoginResponse>("api/account/login", false, out wr, wrong, (code, e) => codes.Add(code)));
            Assert.Equal(new[] { 1, 200, 401 }, codes);

            Assert.Equal("", a.doLogin("alice@example.com", "x"));
            Assert.Equal(LoginStatus.FailedLogin, a.loginStatus);
            Assert.False(a.connected);
        }

        [Fact]
        public void InitialsKeepTwoTextElementsAndTheFullnameJoinsNameAndEmail()
        {
            var a = new ValmezaAccount(F.Api, "initials-guid") { Initials = "XY" };
            F.Api.removeAccount(a);
            Assert.Equal("XY", a.getInitials());
            a.setInitials("A\u0301BC");
            Assert.Equal("A\u0301B", a.getInitials());
            a.setInitials("Z");
            Assert.Equal("Z", a.getInitials());

            a.Email = "ann@example.com";
            Assert.Equal("ann@example.com", a.getFullname());
            a.DisplayName = "Ann";
            Assert.Equal("Ann (ann@example.com)", a.getFullname());
            a.Email = "";
            Assert.Equal("Ann", a.getFullname());
        }

        [Fact]
        public void OAuthCodeExchangeSignsTheAccountIn()
        {
            F.SignOut(App.Bob);
            string verifier = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"), redirect = "http://127.0.0.1/done";
            string challenge = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var authorize = (HttpWebRequest)WebRequest.Create(F.BaseUri + "oauth/authorize?login_hint=bob%40example.com&code_challenge=" + challenge + "&redirect_uri=" + Uri.EscapeDataString(redirect));
            authorize.AllowAutoRedirect = false;
            string code;
            using (WebResponse r = authorize.GetResponse())
                code = r.Headers["Location"].Split(new[] { "code=" }, StringSplitOptions.None)[1];

            ValmezaAccount a;
            BrowserFrame frame = F.NewFrame(out a);
            a.Frame = frame;
            Assert.False(a.doAuth("valmeza", "unknown-code", verifier, redirect));
            Assert.True(a.doAuth("valmeza", code, verifier, redirect));
            Assert.Equal(App.Bob, a.Guid);
            Assert.Same(a, F.Find(App.Bob));
            Assert.Equal(a.Ticket, accountKey(App.Bob).GetValue("Ticket"));
        }
    }
}
