/*
 * Runs a callback on the thread that owns a control or synchronizing object, and marshals the call
 * only when it comes from another thread.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Valmeza.Controls
{
    public static class ControlExtensions
    {
        public delegate void InvokeIfRequiredDelegate<T>(T obj) where T : ISynchronizeInvoke;

        public static void InvokeOnUiThreadIfRequired(this Control control, Action action)
        {
            if (control.InvokeRequired)
            {
                // Asynchronous: returns without waiting for the action to run.
                control.BeginInvoke(action);
            }
            else
            {
                action.Invoke();
            }
        }

        public static void InvokeIfRequired<T>(this T obj, InvokeIfRequiredDelegate<T> action) where T : ISynchronizeInvoke
        {
            if (obj.InvokeRequired)
            {
                // Synchronous: blocks until the action has run with obj as its argument.
                obj.Invoke(action, new object[] {obj});
            }
            else
            {
                action(obj);
            }
        }
    }
}
