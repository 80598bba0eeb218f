using System;
using System.Threading;
using VirtualInfrastructure.Utils;

namespace VpxClient.Login
{
    /// <summary>
    /// Once the client is logged in, polls the thread pool of the client AppDomain's process and
    /// raises the minimum worker count while few workers are left, so that the client's blocking
    /// calls do not starve each other.
    /// </summary>
    class ThreadPoolLimitEnforcer
    {
        private const int POLL_INTERVAL = 5000; // milliseconds

        private Timer _timer;

        public void StartPolling()
        {
            if (_timer == null)
            {
                _timer = new Timer(Poll, null, 0, POLL_INTERVAL);
            }
        }

        private static void Poll(object state)
        {
            int available, availablePorts, min, minPorts, max, maxPorts;
            ThreadPool.GetAvailableThreads(out available, out availablePorts);
            ThreadPool.GetMinThreads(out min, out minPorts);
            ThreadPool.GetMaxThreads(out max, out maxPorts);

            if (available < max / 4 && min < max)
            {
                int newMin = Math.Min(max, min * 2);
                Log.Trace("Raising the minimum thread pool size to " + newMin);
                ThreadPool.SetMinThreads(newMin, minPorts);
            }
        }
    }
}
