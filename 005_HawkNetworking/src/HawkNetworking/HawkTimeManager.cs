using System.Diagnostics;

namespace HawkNetworking
{
    /// <summary>
    /// Session clock in milliseconds: a start time plus the time the stopwatch has run since. The
    /// host's clock runs from the manager's creation; a client restarts at 0 on connect and takes
    /// the host's timestep from Timestep messages.
    /// </summary>
    public class HawkTimeManager
    {
        public Stopwatch timer = new Stopwatch();
        private ulong startTime;

        public HawkTimeManager()
        {
            timer.Start();
        }

        /// <summary>
        /// The clock reads startTime now and counts on from there.
        /// </summary>
        public void SetStartTime(ulong startTime)
        {
            this.startTime = startTime;
            timer.Restart();
        }

        public ulong Timestep
        {
            get { return startTime + (ulong)timer.ElapsedMilliseconds; }
        }
    }
}
