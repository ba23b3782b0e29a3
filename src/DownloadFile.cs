/*
 * Downloads one file as a tile on a DownloadBar. StartDownload cleans up the URL and file name,
 * builds the control, then adds it to the bar and starts it on the UI thread. start reserves a
 * free name and streams into a part file, sending the account's cookies with the request.
 * completed checks the optional SHA-256, moves the part file to its final path and may open it.
 * Progress and completion callbacks are sent to the UI thread through ui, so percent, state and
 * path are updated there. Once state leaves Running it never returns to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using Valmeza.Controls;

namespace Valmeza
{
    /// <summary>
    /// One file in the DownloadBar: downloads to a ".part" file, checks the sha256 and moves it into place.
    /// </summary>
    public class DownloadFile : UserControl
    {
        /// <summary>
        /// Running is the only live state. setState moves to one of the three end states, and
        /// OnPaint picks the bar colour and the label from the state.
        /// </summary>
        private enum State { Running, Finished, Failed, Cancelled }

        private static readonly Image bgImage = Properties.Resources.download_file_bg;
        private static readonly Image progressImage = Properties.Resources.download_file_progress;

        /// <summary>
        /// Set to true by setState for every end state (Finished, Failed, Cancelled) and never set
        /// back here.
        /// </summary>
        public bool Done { get; set; }
        private State state = State.Running;
        /// <summary>
        /// The last reported progress, 0 to 100. It is drawn only while Running; every end state
        /// draws a full bar.
        /// </summary>
        private int percent;
        private ValmezaAccount account;
        private WebClientEx client;
        /// <summary>
        /// path is the final target and partPath is path + ".part". Both stay null until start
        /// runs.
        /// </summary>
        private string url, sha256, name, folder, path, partPath;
        private bool open;

        /// <summary>
        /// Only stores the arguments and fixes a 160x36 look. No file or network work happens until
        /// start.
        /// </summary>
        private DownloadFile(ValmezaAccount account, string url, string sha256, string name, string folder, bool open)
        {
            this.account = account;
            this.url = url;
            this.sha256 = sha256;
            this.name = name;
            this.folder = folder;
            this.open = open;
            Size = new Size(160, 36);
            BackColor = Color.White;
            Cursor = Cursors.Hand;
            TabStop = false;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        }

        public static void StartDownload(ValmezaAccount account, DownloadBar bar, string url, string sha256, string fileName, bool open, string folder = null)
        {
            if (url.StartsWith("valmeza-file://"))
                url = url.Replace("valmeza-file://", ValmezaAPI.BASEURI);
            if (String.IsNullOrEmpty(fileName))
                fileName = Uri.UnescapeDataString(new Uri(url).Segments.Last());
            // Only a plain name is kept; characters the file system refuses become '_'.
            fileName = Path.GetFileName(fileName.Replace('\\', '/').Split('/').Last());
            foreach (char c in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(c, '_');
            if (fileName == "")
                fileName = "download";
            if (folder == null)
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

            // The control is built on the caller's thread, but it is added to the bar and started
            // only on the UI thread.
            var f = new DownloadFile(account, url, sha256, fileName, folder, open);
            ui(() =>
            {
                bar.Add(f);
                f.start();
            });
        }

        /// <summary>
        /// Each element must be a string-to-object dictionary. Missing keys arrive as null, so an
        /// entry without a file_name falls back to the URL's last segment.
        /// </summary>
        public static void DownloadFiles(ValmezaAccount account, IEnumerable<object> files, DownloadBar bar)
        {
            foreach (IDictionary<string, object> f in files)
                StartDownload(account, bar, value(f, "file_url"), value(f, "file_sha256"), value(f, "file_name"), false);
        }

        /// <summary>
        /// Returns null both for a missing key and for a null value; otherwise returns the value's
        /// ToString().
        /// </summary>
        private static string value(IDictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? v.ToString() : null;
        }

        /// <summary>
        /// Depends on MainForm.Instance having been set by the MainForm constructor.
        /// </summary>
        private static void ui(Action a)
        {
            MainForm.Instance.InvokeOnUiThreadIfRequired(a);
        }

        /// <summary>
        /// With "a.txt" already present, this tries "a (1).txt", then "a (2).txt", and so on. A
        /// name whose only trace is a ".part" file also counts as taken, so two running downloads
        /// never share a part file.
        /// </summary>
        private static string freeName(string folder, string name)
        {
            string b = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
            string p = Path.Combine(folder, name);
            for (int i = 1; File.Exists(p) || File.Exists(p + ".part"); i++)
                p = Path.Combine(folder, String.Format("{0} ({1}){2}", b, i, ext));
            return p;
        }

        /// <summary>
        /// Runs on the UI thread. The empty part file is created before the transfer starts, so a
        /// second download that calls freeName meanwhile skips this name. Any exception here, even
        /// from the folder or file calls, ends in fail.
        /// </summary>
        private void start()
        {
            try
            {
                Directory.CreateDirectory(folder);
                path = freeName(folder, name);
                partPath = path + ".part";
                File.Create(partPath).Dispose(); // reserves the name
                account.log("Download " + url + " -> " + path);

                client = new WebClientEx();
                // WebClient keeps no cookies: the session goes in a header.
                client.Headers[HttpRequestHeader.Cookie] = String.Join("; ", account.getCookiesFor(url).Select(c => c.Name + "=" + c.Value));
                // Progress arrives on a WebClient thread, so it is sent to the UI thread before
                // percent changes and the tile repaints.
                client.DownloadProgressChanged += (s, e) => ui(() => { percent = e.ProgressPercentage; Invalidate(); });
                // Completion is also sent to the UI thread, so completed never runs at the same
                // time as Cancel's state change on that thread.
                client.DownloadFileCompleted += (s, e) => ui(() => completed(e));
                client.DownloadFileAsync(new Uri(url), partPath);
            }
            catch (Exception e)
            {
                fail(e.Message);
            }
        }

        /// <summary>
        /// If Cancel already moved the state away from Running, this only removes the leftover part
        /// file. Otherwise an error or cancellation becomes a failure, the hash is checked if one
        /// was given, and the part file is renamed to path.
        /// </summary>
        private void completed(AsyncCompletedEventArgs e)
        {
            client.Dispose();
            if (state != State.Running)
            {
                deletePart();
                return;
            }
            try
            {
                if (e.Cancelled || e.Error != null)
                    throw e.Error ?? new Exception("cancelled");
                if (!String.IsNullOrEmpty(sha256))
                {
                    string hash;
                    using (var sha = SHA256.Create())
                    using (var s = File.OpenRead(partPath))
                        hash = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
                    if (!hash.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new Exception("sha256 mismatch: " + hash);
                }
                // Something may have created the final name since start. freeName then picks the
                // next numbered name, because the current one exists.
                if (File.Exists(path))
                    path = freeName(folder, name);
                File.Move(partPath, path);
                setState(State.Finished);
                account.log("Download done: " + path);
                if (open)
                    ValmezaAPI.SystemExecute(path);
            }
            catch (Exception ex)
            {
                fail(ex.Message);
            }
        }

        /// <summary>
        /// The order is log, then remove the partial file, then show Failed.
        /// </summary>
        private void fail(string msg)
        {
            account.log("Download failed: " + url + ": " + msg);
            deletePart();
            setState(State.Failed);
        }

        /// <summary>
        /// Errors while deleting are swallowed, because this also runs as cleanup after other
        /// failures.
        /// </summary>
        private void deletePart()
        {
            try
            {
                if (partPath != null)
                    File.Delete(partPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every end state passes through here, so Done always turns true together with it.
        /// </summary>
        private void setState(State s)
        {
            state = s;
            Done = true;
            Invalidate();
        }

        /// <summary>
        /// Does nothing once the download has ended. The state changes before CancelAsync, so the
        /// completion that follows takes the early return in completed.
        /// </summary>
        public void Cancel()
        {
            if (state != State.Running)
                return;
            account.log("Download cancelled: " + url);
            setState(State.Cancelled);
            if (client != null)
                client.CancelAsync();
            deletePart(); // deleted again on completion if still open
        }

        /// <summary>
        /// Only a finished download opens on click; clicks during other states are ignored.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (state == State.Finished)
                ValmezaAPI.SystemExecute(path);
        }

        /// <summary>
        /// The file name is drawn in the top strip. At the default width of 160, the bar is 84 px
        /// wide, so 50% fills 42 px. The right label shows "50%", "Done", "Failed" or "Cancelled".
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.DrawImage(bgImage, ClientRectangle);
            g.DrawRectangle(Pens.Silver, 0, 0, Width - 1, Height - 1);
            TextRenderer.DrawText(g, name, Font, new Rectangle(4, 3, Width - 8, 15), Color.Black, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            var bar = new Rectangle(4, 22, Width - 76, 9);
            int p = state == State.Running ? percent : 100;
            var fill = new Rectangle(bar.X, bar.Y, bar.Width * p / 100, bar.Height);
            g.FillRectangle(Brushes.Gainsboro, bar);
            g.FillRectangle(state == State.Failed ? Brushes.IndianRed : state == State.Cancelled ? Brushes.DarkGray : Brushes.SteelBlue, fill);
            if (fill.Width > 0)
                g.DrawImage(progressImage, fill);
            g.DrawRectangle(Pens.Gray, bar);

            string text = state == State.Running ? percent + "%" : state == State.Finished ? "Done" : state.ToString();
            TextRenderer.DrawText(g, text, Font, new Rectangle(Width - 72, 19, 70, 15), Color.DimGray, TextFormatFlags.Right);
        }
    }
}
