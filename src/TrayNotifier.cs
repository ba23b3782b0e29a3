/*
 * Shows a borderless toast for an account without taking focus. It is placed above any toasts
 * still on screen and closes after DISPLAY_TIME unless sticky. All open toasts are kept in a
 * static list: Display adds to it and OnFormClosed removes from it, so both the stacking position
 * and CloseAll see the current set. A click anywhere on the toast closes it and shows the account.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Valmeza
{
    /// <summary>
    /// A small topmost toast at the bottom right of the screen; a click shows the account.
    /// </summary>
    public class TrayNotifier : Form
    {
        public enum NotifierType
        {
            FormattedNotification
        }

        private static List<TrayNotifier> open = new List<TrayNotifier>();
        /// <summary>
        /// In milliseconds, which is the unit of Timer.Interval.
        /// </summary>
        private const int DISPLAY_TIME = 6000;
        private ValmezaAccount account;
        private Timer timer;

        private TrayNotifier(ValmezaAccount account, string title, string subtitle, string message, bool sticky)
        {
            this.account = account;
            float f = Win32.getDpiScalingFactor();
            int pad = (int)(10 * f), w = (int)(300 * f);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Padding = new Padding(pad);

            int y = pad;
            // Top-docked controls stack in reverse order of adding. Adding message, then subtitle,
            // then title therefore shows the title first. Empty parts get no label.
            foreach (string s in new[] { message, subtitle, title })
            {
                if (string.IsNullOrEmpty(s))
                    continue;
                Label l = new Label();
                l.Text = s;
                l.AutoEllipsis = true;
                l.Dock = DockStyle.Top;
                l.Height = (int)((s == message ? 36 : 20) * f);
                if (s == title)
                    l.Font = new Font(Font, FontStyle.Bold);
                l.Click += onClick;
                Controls.Add(l);
                y += l.Height;
            }
            Click += onClick;
            // With f = 1 and all three parts present, the height is 10 + 20 + 20 + 36 + 10 = 96.
            Size = new Size(w, y + pad);

            // Stack above toasts that are still shown.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int bottom = wa.Bottom;
            // The new toast is not yet in open, because Display adds it after construction. It
            // therefore lands above the highest toast already shown, or at the bottom of the work
            // area if none is open.
            foreach (TrayNotifier t in open)
                bottom = Math.Min(bottom, t.Top);
            Location = new Point(wa.Right - Width - pad, bottom - Height - pad);

            if (!sticky)
            {
                timer = new Timer();
                timer.Interval = DISPLAY_TIME;
                // Close leads to OnFormClosed, which disposes this timer and removes the toast
                // from open.
                timer.Tick += (s, e) => Close();
                timer.Start();
            }
        }

        /// <summary>
        /// Keeps the toast from stealing focus from the window the user is typing in.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawRectangle(Pens.Gray, 0, 0, Width - 1, Height - 1);
        }

        private void onClick(object sender, EventArgs e)
        {
            Close();
            account.Show(true);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            open.Remove(this);
            if (timer != null)
                timer.Dispose();
            base.OnFormClosed(e);
        }

        public static void Display(ValmezaAccount account, NotifierType type, string title, string subtitle, string message, string notificationId, bool sticky)
        {
            TrayNotifier t = new TrayNotifier(account, title, subtitle, message, sticky);
            // The toast is added before Show, so a toast created next will stack above this one.
            open.Add(t);
            t.Show();
        }

        public static void CloseAll()
        {
            // Iterates over a copy, because each Close removes its toast from open.
            foreach (TrayNotifier t in open.ToArray())
                t.Close();
        }
    }
}
