/*
 * Pumps CEF messages on a fixed beat. A repeating 33 ms timer and each zero-or-negative
 * OnScheduleMessagePumpWork request both post Cef.DoMessageLoopWork through a TaskFactory bound to
 * the constructor's scheduler. Positive delays are ignored, so delayed work waits for the next
 * tick.
 */
using CefSharp;
using System;
using System.Threading.Tasks;
using System.Timers;

namespace Valmeza
{
    public class WinFormsBrowserProcessHandlerOrg : BrowserProcessHandler
    {
        System.Timers.Timer timer;
        System.Threading.Tasks.TaskFactory factory;

        public WinFormsBrowserProcessHandlerOrg(System.Threading.Tasks.TaskScheduler scheduler)
        {
            factory = new System.Threading.Tasks.TaskFactory(scheduler);
            // AutoReset true keeps the timer firing every 33 ms until Dispose, which is about 30
            // pumps per second.
            timer = new System.Timers.Timer()
            {
                Interval = 33,
                AutoReset = true
            };
            timer.Start();

            timer.Elapsed += TimerTick;
        }

        private void TimerTick(object sender, EventArgs e)
        {
            factory.StartNew(() => Cef.DoMessageLoopWork());
        }

        protected override void OnScheduleMessagePumpWork(int delay)
        {
            if (delay <= 0)
            {
                factory.StartNew(() => Cef.DoMessageLoopWork());
            }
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
