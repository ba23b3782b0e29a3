/*
 * Drives CefSharp's external message pump. CEF asks for pump work through
 * OnScheduleMessagePumpWork, and every request ends in Cef.DoMessageLoopWork, posted through a
 * TaskFactory bound to the scheduler passed to the constructor. A request with no delay is posted
 * at once. A delayed request re-arms a one-shot timer, and when that timer fires it posts the same
 * work.
 */
using CefSharp;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Valmeza
{
    // http://magpcss.org/ceforum/viewtopic.php?f=6&t=15495&p=38519
    public class WinFormsBrowserProcessHandler : CefSharp.BrowserProcessHandler
    {
        /// <summary>
        /// One-shot timer (AutoReset false): it fires once for each time it is armed.
        /// </summary>
        System.Timers.Timer timer;
        /// <summary>
        /// Bound to the constructor's scheduler, so StartNew runs doWork on that scheduler's thread
        /// instead of the timer's pool thread.
        /// </summary>
        System.Threading.Tasks.TaskFactory factory;

        /// <summary>
        /// Runs on the thread behind the scheduler given to the constructor. The assert checks that
        /// this thread is ValmezaAPI.mainThreadId.
        /// </summary>
        void doWork()
        {
            // this delegate is now exectured on the c++ main thread.
            System.Diagnostics.Debug.Assert(System.Threading.Thread.CurrentThread.ManagedThreadId == ValmezaAPI.mainThreadId);
            
            ValmezaAPI.log("executing ", 0, false);
            Cef.DoMessageLoopWork();
            ValmezaAPI.log("executing **", 0, false);
        }

        int workqueue = 0;
        bool inhere = false;

        public WinFormsBrowserProcessHandler(System.Threading.Tasks.TaskScheduler scheduler)
        {
            factory = new System.Threading.Tasks.TaskFactory(scheduler);
            // 10000 ms is only the first interval; each positive delay passed to
            // OnScheduleMessagePumpWork replaces it.
            timer = new System.Timers.Timer()
            {
                Interval = 10000,
                AutoReset = false
            };
            timer.Start();
            // https://stackoverflow.com/questions/29345575/does-system-timers-timerautoreset-change-the-value-of-true-to-false-when-the-ti
            timer.Elapsed += TimerTick;
        }

        /// <summary>
        /// Raised on a thread-pool thread, so it only posts doWork for the scheduler's thread.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            ValmezaAPI.log("TimerTick", 0, false);
            factory.StartNew(() => doWork());
        }

        protected override void OnScheduleMessagePumpWork(int delay)
        {
            // A zero or negative delay means pump now: the work is posted directly and any pending
            // timer is left running.
            if (delay <= 0)
            {
                ValmezaAPI.log("OnScheduleMessagePumpWork immediate " + workqueue, 0, false);
                factory.StartNew(() => doWork());
                return;
            }

            // Stopping, changing Interval and restarting makes the timer count the new delay from
            // now. For example, a delay of 5 fires about 5 ms later and replaces any earlier,
            // longer wait.
            timer.Stop();
            timer.Interval = delay;

            ValmezaAPI.log("OnScheduleMessagePumpWork " + delay + " " + workqueue, 0, false);
            workqueue = 0;
            timer.Start();
        }

        public override void Dispose()
        {
            // The null check turns a second Dispose call into a no-op.
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
        }
    }
}
