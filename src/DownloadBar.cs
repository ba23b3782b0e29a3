/*
 * Shows up to six download entries in a row inside a bar with a close button on the right. New
 * entries go in front, and when the bar is full the oldest is dropped. Add, Remove, resizing and
 * closing all finish with Arrange, which reads the shared files list and the Hidden flag. Arrange
 * places entries from left to right and hides the whole bar when it is empty or the user has
 * closed it. The constructor scales the height and background image by the DPI factor and records
 * itself as the static instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Valmeza
{
    public class DownloadBar : UserControl
    {
        /// <summary>
        /// Holds the unscaled 50 until the constructor replaces it with the DPI-scaled height.
        /// </summary>
        private int FULLHEIGHT_scaled = FULLHEIGHT;

        protected override void OnMouseDown(MouseEventArgs e)
        {
        }

        /// <summary>
        /// Returns a new bitmap whose sides are multiplied by factor and rounded. A 702x50 image at
        /// factor 1.5 becomes 1053x75.
        /// </summary>
        public Bitmap resizeImage(Image image, float factor)
        {
            var s = image.Size;
            var w = (int)Math.Round(s.Width * factor);
            var h = (int)Math.Round(s.Height * factor);

            var scaledImage = new Bitmap(w, h);
            using (Graphics graphic = Graphics.FromImage(scaledImage))
                graphic.DrawImage(image, 0, 0, w, h);

            return scaledImage;
        }

        private const int FULLHEIGHT = 50;
        private const int MAXFILES = 6;
        private bool Hidden = false;
        List<DownloadFile> files;
        private ValmezaAccount account;
        private SmallButton closeButton;
        /// <summary>
        /// Set by each constructor call, so it refers to the most recently created bar.
        /// </summary>
        public static DownloadBar instance
        { get { return _instance; } }
        private static DownloadBar _instance = null;
        private System.ComponentModel.IContainer components = null;

        public DownloadBar(ValmezaAccount account)
        {
            this.account = account;
            files = new List<DownloadFile>();
            InitializeComponent();

            this.TabStop = false;
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            // Nothing has been scaled yet and files is empty, so with a nonzero width this call
            // only hides the bar. It stays hidden until the first Add.
            Arrange();

            _instance = this;

            // Math.Round rounds halves to even, so a factor of 1.25 gives 62.5, which becomes 62.
            FULLHEIGHT_scaled = (int)Math.Round(FULLHEIGHT * Win32.getDpiScalingFactor());
            Height = FULLHEIGHT_scaled;

            BackgroundImage = resizeImage(BackgroundImage, Win32.getDpiScalingFactor());


            closeButton.DefaultImage = null;
            closeButton.DefaultImage = Valmeza.Properties.Resources.close;
            closeButton.MouseoverImage = Valmeza.Properties.Resources.close2;

            updateCloseButton();
        }

        private void updateCloseButton()
        {
            // Centres the button vertically. The right margin uses the same gap, so with a height
            // of 50 and a 12-pixel button both gaps are 19.
            closeButton.Top = ClientRectangle.Height / 2 - closeButton.Height / 2;
            closeButton.Left = ClientRectangle.Width - closeButton.Width - (Height / 2 - closeButton.Height / 2);
            closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        }

        public void Add(DownloadFile f)
        {
            // New entries are inserted at index 0, so the last element is the oldest and is
            // evicted first.
            if (files.Count >= MAXFILES)
            {
                DownloadFile ff = files.ElementAt(files.Count - 1);
                files.Remove(ff);
                Controls.Remove(ff);
            }
            files.Insert(0, f);
            Controls.Add(f);
            // Clears the flag set by ClearAndClose so that a bar the user closed reappears for the
            // new download.
            Hidden = false;
            Arrange();
        }
        public void Remove(DownloadFile f)
        {
            files.Remove(f);
            Controls.Remove(f);
            Arrange();
        }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                return cp;
            }
        }

        public bool hasPendingFiles()
        {
            return pendingFilesCount() > 0;
        }
        /// <summary>
        /// Counts the entries whose Done flag is still false.
        /// </summary>
        public int pendingFilesCount()
        {
            int count = 0;
            for (int i = 0; i < files.Count; i++)
            {
                DownloadFile f = files[i];
                if (!f.Done)
                    count += 1;
            }
            return count;
        }

        /// <summary>
        /// Either way, the list is emptied afterwards. With forced set, each cancelled entry is
        /// also marked Done.
        /// </summary>
        public void CancelAll(bool forced = false)
        {
            ValmezaAPI.log(String.Format("DownloadManager:: CancelAll ({0}/{1})", pendingFilesCount(), files.Count()));
            for (int i = 0; i < files.Count; i++)
            {
                DownloadFile f = files[i];
                if (!f.Done)
                {
                    if (forced)
                    {
                        f.Cancel();
                        f.Done = true;
                    }
                    else
                    {
                        f.Cancel();
                    }
                }
            }
            files.Clear();

        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            updateCloseButton();
            Arrange();
        }

        private void Arrange()
        {
            // With zero width the close button position is meaningless, so layout waits for a
            // later resize.
            if (ClientRectangle.Width == 0) return;
            if (files.Count == 0 || Hidden)
            {
                Visible = false;
            }
            else
            {
                Height = FULLHEIGHT_scaled;
                Visible = true;
                int left = 0;
                for (int i = 0; i < files.Count; i++)
                {
                    DownloadFile f = files[i];
                    // Hides any entry whose slot would come within 5 pixels of the close button.
                    // For example, with the button at 671 and a 100-pixel entry, it shows only
                    // while left is at most 552. A hidden entry does not advance left, so a
                    // narrower entry after it may still fit.
                    if (left > closeButton.Left - (f.Width + 14) - 5)
                    {
                        f.Visible = false;
                    }
                    else
                    {
                        f.Visible = true;
                        // Each visible entry takes a 7-pixel gap and then its own width.
                        left += 7;
                        f.Left = left;
                        left += f.Width;
                        f.Top = (Height - f.Height) / 2;
                    }
                }
            }
            Invalidate();
        }

        private void ClearAndClose()
        {
            // Setting Hidden first makes the Arrange call below keep the bar invisible even though
            // files is emptied.
            Hidden = true;
            Visible = false;
            foreach (DownloadFile f in files)
            {
                Controls.Remove(f);
            }
            files.Clear();
            Arrange();
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            ClearAndClose();
        }




        /// <summary>
        /// Disposes the designer container before the base control releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadBar));
            this.closeButton = new SmallButton();
            this.SuspendLayout();
            // 
            // closeButton
            // 
            this.closeButton.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.closeButton.BackColor = System.Drawing.Color.Transparent;
            this.closeButton.DefaultImage = null;
            this.closeButton.DisplayFocusCues = false;
            this.closeButton.FlatAppearance.BorderSize = 0;
            this.closeButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.closeButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.closeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.closeButton.ForeColor = System.Drawing.Color.Transparent;
            this.closeButton.Location = new System.Drawing.Point(674, 19);
            this.closeButton.MouseoverImage = null;
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(12, 12);
            this.closeButton.TabIndex = 0;
            this.closeButton.UseVisualStyleBackColor = false;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // DownloadBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.Controls.Add(this.closeButton);
            this.Name = "DownloadBar";
            this.Size = new System.Drawing.Size(702, FULLHEIGHT);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
