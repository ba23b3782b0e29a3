/*
 * Finds the WinForms control behind a CEF browser's window handle and keeps its bounds equal to
 * its parent's client area. It sizes the control once through a queued BeginInvoke, then again on
 * every parent Resize until it is disposed. If the handle maps to no control, or the control has
 * no parent, it does nothing.
 */
using CefSharp;
using System;
using System.Windows.Forms;

namespace Valmeza
{
    /// <summary>
    /// Keeps a popup browser (the control behind its window handle) sized to the control hosting it.
    /// </summary>
    public class PopupAsChildHelper : IDisposable
    {
        Control browser;
        Control host;

        public PopupAsChildHelper(IBrowser b)
        {
            browser = Control.FromHandle(b.GetHost().GetWindowHandle());
            host = browser == null ? null : browser.Parent;
            if (host == null)
                return;
            host.Resize += host_Resize;
            host.BeginInvoke(new Action(() => host_Resize(null, EventArgs.Empty)));
        }

        void host_Resize(object sender, EventArgs e)
        {
            // After Dispose, host is null, so a resize that was already queued changes nothing.
            if (host != null && !browser.IsDisposed)
                browser.Bounds = host.ClientRectangle;
        }

        public void Dispose()
        {
            if (host != null)
                host.Resize -= host_Resize;
            host = null;
        }
    }
}
