// Stand-in for Windows.System.Threading.ThreadPoolTimer (Windows only): the handler runs once on
// the thread pool after the delay.
using System;
using System.Threading.Tasks;

namespace Windows.System.Threading
{
    public delegate void TimerElapsedHandler(ThreadPoolTimer timer);

    public sealed class ThreadPoolTimer
    {
        public static ThreadPoolTimer CreateTimer(TimerElapsedHandler handler, TimeSpan delay)
        {
            var timer = new ThreadPoolTimer();
            Task.Delay(delay).ContinueWith(_ => handler(timer), TaskScheduler.Default);
            return timer;
        }
    }
}
