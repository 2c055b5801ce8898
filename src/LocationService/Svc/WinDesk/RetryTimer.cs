using System.Threading;

namespace Brimeto.LocationService.Svc.WinDesk
{
    /// <summary>
    /// One-shot timer: when the delay passes without Stop, it calls release and then expired,
    /// once each. The callbacks run outside the lock, so they may call Stop on this timer.
    /// </summary>
    public class RetryTimer
    {
        public delegate void TimerCallback();

        private readonly object sync = new object();
        private readonly TimerCallback release;
        private readonly TimerCallback expired;
        private Timer timer;
        private bool done;

        private RetryTimer(TimerCallback release, TimerCallback expired)
        {
            this.release = release;
            this.expired = expired;
        }

        public static RetryTimer Create(int delayMs, TimerCallback release, TimerCallback expired)
        {
            RetryTimer retryTimer = new RetryTimer(release, expired);
            lock (retryTimer.sync)
            {
                retryTimer.timer = new Timer(retryTimer.OnElapsed, null, delayMs, Timeout.Infinite);
            }
            return retryTimer;
        }

        public void Stop()
        {
            lock (sync)
            {
                done = true;
                timer.Dispose();
            }
        }

        private void OnElapsed(object state)
        {
            lock (sync)
            {
                if (done)
                    return;
                done = true;
                timer.Dispose();
            }
            release();
            expired();
        }
    }
}
