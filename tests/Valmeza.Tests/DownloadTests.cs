/*
 * Checks the download path end to end. File links and downloadFiles requests must land in the
 * user's Downloads folder, and a SHA-256 mismatch must leave no file. The DownloadBar must keep
 * and lay out a fixed number of entries, the Spinner must derive its frame count from its image
 * strip and animate on the UI thread, and ShellInfo.canOpen must refuse programs and scripts. New
 * files are found by diffing the folder listing before and after; private state is read through
 * App.Get.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Valmeza.Tests
{
    // Downloads, the download bar and the small controls.
    public partial class Suite
    {
        static readonly string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        /// <summary>
        /// Returns an empty list when the folder does not exist yet, so the first download into a
        /// fresh profile still diffs cleanly.
        /// </summary>
        static string[] inDownloads()
        {
            return Directory.Exists(downloads) ? Directory.GetFiles(downloads) : new string[0];
        }

        [Fact]
        public void FileLinkDownloadsIntoTheDownloadsFolderAndShowsInTheBar()
        {
            ValmezaAccount a = F.SignIn(App.Alice);
            string[] before = inDownloads();
            a.Frame.Browser.Load("valmeza-file://file/welcome.txt");
            string got = null;
            // The new .txt file is found by diffing the listing; only its name prefix is checked,
            // so a suffix added to the name does not fail the test.
            Assert.True(App.WaitFor(() => (got = inDownloads().Except(before).FirstOrDefault(n => n.EndsWith(".txt"))) != null));
            Assert.StartsWith("welcome", Path.GetFileName(got));
            // The content must equal the served copy in the files folder next to the test
            // assembly.
            Assert.Equal(File.ReadAllText(Path.Combine(App.Dir, "files", "welcome.txt")), File.ReadAllText(got));
            Assert.True(F.Ui(() => a.Frame.downloadBar.Visible && a.Frame.downloadBar.Controls.OfType<DownloadFile>().First().Done));
        }

        [Fact]
        public void DownloadWithAWrongSha256LeavesNoFile()
        {
            ValmezaAccount a = F.SignIn(App.Alice);
            string sha;
            // The expected hash is lowercase hex: 32 hash bytes give 64 characters once
            // BitConverter's dashes are removed.
            using (var s = SHA256.Create())
                sha = BitConverter.ToString(s.ComputeHash(File.ReadAllBytes(Path.Combine(App.Dir, "files", "notes.txt")))).Replace("-", "").ToLowerInvariant();
            string[] before = inDownloads();
            // Two entries fetch the same file, one with the correct hash saved as good.txt and one
            // with a different hash saved as bad.txt.
            a.Frame.uijs.downloadFiles("[{\"file_url\":\"valmeza-file://file/notes.txt\",\"file_sha256\":\"" + sha + "\",\"file_name\":\"good.txt\"},"
                + "{\"file_url\":\"valmeza-file://file/notes.txt\",\"file_sha256\":\"" + new string('0', 64) + "\",\"file_name\":\"bad.txt\"}]");
            // "good.txt" and "bad.txt" both end with "d.txt", so this waits until both entries are
            // done, whichever way each ended.
            Assert.True(App.WaitFor(() => F.Ui(() => a.Frame.downloadBar.Controls.OfType<DownloadFile>()
                .Count(d => d.Done && App.Get<string>(d, "name").EndsWith("d.txt"))) == 2));
            Assert.Equal(new[] { "good.txt" }, inDownloads().Except(before).Select(Path.GetFileName));
        }

        [Fact]
        public void DownloadBarKeepsTheSixNewestAndShowsThoseThatFitBeforeItsCloseButton()
        {
            var a = new ValmezaAccount(F.Api, "new-guid");
            // A unique temp folder keeps these downloads out of Downloads and apart from other
            // runs.
            string folder = Path.Combine(Path.GetTempPath(), "valmeza-tests-" + Guid.NewGuid());
            // Width 702 fixes how many entries fit before the close button.
            DownloadBar bar = F.Ui(() => new DownloadBar(a) { Width = 702 });
            Func<string[]> shown = () => F.Ui(() => bar.Controls.OfType<DownloadFile>().Where(d => d.Visible).OrderBy(d => d.Left)
                .Select(d => App.Get<string>(d, "name") + "@" + d.Left).ToArray());
            // Seven downloads of a file URL that does not exist, named f0 to f6 and started in
            // that order, so f6 is the newest.
            for (int i = 0; i < 7; i++)
                DownloadFile.StartDownload(a, bar, "file:///nonexistent/f", null, "f" + i, false, folder);
            // Six entries must remain done, with f0 dropped, and they are laid out newest first
            // starting at x = 7.
            Assert.True(App.WaitFor(() => F.Ui(() => bar.Controls.OfType<DownloadFile>().Count(d => d.Done)) == 6 && shown().Contains("f6@7")));
            Assert.Equal(new[] { "f1", "f2", "f3", "f4", "f5", "f6" }, F.Ui(() => bar.Controls.OfType<DownloadFile>().Select(d => App.Get<string>(d, "name")).OrderBy(n => n).ToArray()));
            // Positions step by 167: f6 at 7, f5 at 174, f4 at 341. No fourth entry fits before
            // the close button, so only three are visible.
            Assert.Equal(new[] { "f6@7", "f5@174", "f4@341" }, shown());

            // OnClick raises Click without mouse input; the bar must hide.
            F.Ui(() => App.Click(App.Get<SmallButton>(bar, "closeButton")));
            Assert.False(F.Ui(() => bar.Visible));
            // A new download must show the bar again with only g visible, in the first slot.
            DownloadFile.StartDownload(a, bar, "file:///nonexistent/f", null, "g", false, folder);
            Assert.True(App.WaitFor(() => F.Ui(() => bar.Visible) && shown().SequenceEqual(new[] { "g@7" })));
        }

        [Fact]
        public void SpinnerShowsOneSquareFrameOfItsStrip()
        {
            // A 320 by 32 strip gives square frames as wide as the strip is high, 320 / 32 = 10,
            // and the control sizes itself to one frame; a 48 by 48 image is a single frame.
            using (var s = new Spinner { Image = new Bitmap(320, 32) })
            {
                Assert.Equal(new Size(32, 32), s.Size);
                Assert.Equal(10, App.Get<int>(s, "numFrames"));
                s.Image = new Bitmap(48, 48);
                Assert.Equal(new Size(48, 48), s.Size);
                Assert.Equal(1, App.Get<int>(s, "numFrames"));
            }

            // it animates on the UI thread and its timer stops when it is disposed
            var threads = new List<int>();
            // Built and shown on the UI thread; Invalidated records the managed thread id of every
            // repaint request, under lock because the test thread reads the same list.
            Spinner shown = F.Ui(() =>
            {
                var form = new Form();
                var s = new Spinner { Image = new Bitmap(320, 32), Interval = 20 };
                form.Controls.Add(s);
                form.Show();
                s.Invalidated += (o, e) => { lock (threads) threads.Add(Thread.CurrentThread.ManagedThreadId); };
                return s;
            });
            // At 20 ms per frame, three repaints arrive quickly, and each must come from the UI
            // thread even though the private Timer is a System.Timers.Timer.
            Assert.True(App.WaitFor(() => { lock (threads) return threads.Count >= 3; }));
            int ui = F.Ui(() => Thread.CurrentThread.ManagedThreadId);
            lock (threads) Assert.All(threads, t => Assert.Equal(ui, t));
            F.Ui(() => shown.FindForm().Close());
            // Closing the form disposes the spinner, after which its Timer must be stopped.
            Assert.False(App.Get<System.Timers.Timer>(shown, "Timer").Enabled);
        }

        [Fact]
        public void OnlyFilesThatAreNotProgramsOrScriptsCanBeOpened()
        {
            // Documents, even a name with no extension and no MIME type, can be opened. An EXE
            // name in any letter case, a program MIME type on a .txt name and a script type given
            // as the second argument are all refused.
            Assert.True(ShellInfo.canOpen("report.pdf", "application/pdf"));
            Assert.True(ShellInfo.canOpen("README", null));
            Assert.False(ShellInfo.canOpen("setup.EXE", ""));
            Assert.False(ShellInfo.canOpen("notes.txt", "application/x-msdownload"));
            Assert.False(ShellInfo.canOpen("run", ".ps1"));
        }
    }
}
