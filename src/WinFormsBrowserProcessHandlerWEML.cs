/*
 * Implements CefSharp's browser-process handler directly and combines two pump sources, both of
 * which post Cef.DoMessageLoopWork through a TaskFactory bound to the constructor's scheduler.
 * CEF's OnScheduleMessagePumpWork requests go through OnScheduleMessagePumpWorkInternal. That
 * method either runs DoWork at once or arms a one-shot timer capped at 33 ms, whose tick runs
 * DoWork. Separately, a repeating 50 ms timer posts a pump on every tick from construction until
 * Dispose.
 */
using CefSharp;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;

namespace Valmeza
{
    public class WinFormsBrowserProcessHandlerWEML : CefSharp.IBrowserProcessHandler, System.IDisposable
    {
        System.Threading.Tasks.TaskFactory factory;

        #region CefSharp.IBrowserProcessHandler

        void CefSharp.IBrowserProcessHandler.OnContextInitialized()
        {
        }

        /// <summary>
        /// is_active is true only while PerformMessageLoopWork is posting; a call that arrives in
        /// that window sets reentrancy_detected instead of posting again.
        /// </summary>
        private bool is_active = false;
        private bool reentrancy_detected = false;

        /// <summary>
        /// Asks for another immediate pass when PerformMessageLoopWork reports a nested call.
        /// Otherwise, if a timer is still marked pending, the placeholder delay makes
        /// OnScheduleMessagePumpWorkInternal return at its first check and leaves the timer as it
        /// is.
        /// </summary>
        private void DoWork()
        {
            bool more_work_is_plausible = PerformMessageLoopWork();
            if (more_work_is_plausible)
            {
                OnScheduleMessagePumpWorkInternal(0);
            }
            else
            {
                if (isTimerPending)
                {
                    OnScheduleMessagePumpWorkInternal(kTimerDelayPlaceholder);
                }
            }
        }

        int kMaxTimerDelay = 33;
        /// <summary>
        /// Set by SetTimer and cleared only by KillTimer, so it stays true after the one-shot timer
        /// has fired.
        /// </summary>
        bool isTimerPending = false;
        /// <summary>
        /// A marker, not a real wait. If no timer were pending, it would be clamped to
        /// kMaxTimerDelay.
        /// </summary>
        int kTimerDelayPlaceholder = int.MaxValue;

        System.Timers.Timer timer = null;
        System.Timers.Timer extratimer = null;

        /// <summary>
        /// Removing the handler before adding it keeps exactly one OnTimer subscription, however
        /// often the timer is re-armed.
        /// </summary>
        private void SetTimer(int delay)
        {
            isTimerPending = true;
            timer.Elapsed -= this.OnTimer;
            timer.Elapsed += this.OnTimer;
            timer.Interval = delay;
            timer.Start();
        }

        private void KillTimer()
        {
            if (isTimerPending)
            {
                timer.Stop();
                isTimerPending = false;
            }
        }

        /// <summary>
        /// Posts the pump and returns at once, so the result is true only if another call entered
        /// while is_active was set.
        /// </summary>
        private bool PerformMessageLoopWork()
        {
            if (is_active)
            {
                reentrancy_detected = true;
                return false;
            }

            reentrancy_detected = false;
            is_active = true;


            factory.StartNew(() => Cef.DoMessageLoopWork());

            is_active = false;

            return reentrancy_detected;
        }

        private static IntPtr myWndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            return IntPtr.Zero;
        }

        IntPtr HWND_MESSAGE = new IntPtr(-3);

        public WinFormsBrowserProcessHandlerWEML(System.Threading.Tasks.TaskScheduler scheduler)
        {
            factory = new System.Threading.Tasks.TaskFactory(scheduler);
            // One-shot timer; SetTimer attaches its handler and arms it.
            timer = new System.Timers.Timer()
            {
                Interval = kMaxTimerDelay,
                AutoReset = false
            };

            extratimer = new System.Timers.Timer
            {
                Interval = kMaxTimerDelay,
                AutoReset = true
            };
            extratimer.Elapsed += this.OnExtraTimer;
            // Overrides the initializer's 33 ms, so the extra timer ticks every 50 ms.
            extratimer.Interval = 50;
            extratimer.Start();
        }

        private void OnScheduleMessagePumpWorkInternal(long delay)
        {
            if (isTimerPending && delay == kTimerDelayPlaceholder)
                return;

            // Cancelling any pending timer first makes a new request replace the earlier one
            // rather than add to it.
            KillTimer();

            // A zero or negative delay runs DoWork on the calling thread; only the
            // Cef.DoMessageLoopWork it posts moves to the scheduler's thread.
            if (delay <= 0)
            {
                DoWork();
            }
            else
            {
                // Caps the wait at kMaxTimerDelay: a 100 ms request arms a 33 ms timer, while 10
                // ms stays 10. The cap also keeps the int cast in range.
                if (delay > kMaxTimerDelay)
                {
                    delay = kMaxTimerDelay;
                }

                SetTimer((int)delay);
            }
        }


        void IBrowserProcessHandler.OnScheduleMessagePumpWork(long delay)
        {
            OnScheduleMessagePumpWorkInternal(delay);
        }

        /// <summary>
        /// Raised on a pool thread; the post inside DoWork moves the actual pump to the scheduler's
        /// thread.
        /// </summary>
        private void OnTimer(object sender, EventArgs e)
        {
            DoWork();
        }

        void OnExtraTimer(object sender, EventArgs e)
        {
            // Timer events arrive on a pool thread, so the work is posted to the scheduler's thread.
            factory.StartNew(() =>
            {
                System.Diagnostics.Debug.Assert(System.Threading.Thread.CurrentThread.ManagedThreadId == ValmezaAPI.mainThreadId);
                CefSharp.Cef.DoMessageLoopWork();
            });
        }

        #endregion


        #region IDisposable
        /// <summary>
        /// Ends the 50 ms pumping along with the one-shot timer.
        /// </summary>
        public virtual void Dispose()
        {
            timer.Dispose();
            extratimer.Dispose();
        }
        #endregion
    }
}
