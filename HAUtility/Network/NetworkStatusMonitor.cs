/*
 * Runs at most one background polling thread, which asks NetworkConfigurator.GetNICStatus for the
 * statuses of the NICs named in nicNames and remembers each NIC's last status so it can see
 * changes. Start and Stop share monitorLock and the stopMonitor event. Start first stops and joins
 * any earlier thread, then clears the event. Setting the event is what ends the polling loop.
 */
using System.Collections.Generic;
using System.Threading;

namespace HAUtility.Network
{
    /// <summary>
    /// Polls the status of the watched NICs every second and raises OnNICStatusChange when a NIC's status changes.
    /// </summary>
    public class NetworkStatusMonitor
    {
        private const int POLL_PERIOD = 1000;

        private Thread monitorThread;
        private readonly ManualResetEvent stopMonitor = new ManualResetEvent(false);
        private readonly object monitorLock = new object();

        public event OnNICStatusChangeEventHandler OnNICStatusChange;

        public void StartNICMonitorThread(string nicNames)
        {
            lock (monitorLock)
            {
                StopNICMonitorThread();
                // The stop just left the event set. Without this reset, the new thread's first
                // WaitOne would return true and the thread would quit after one poll.
                stopMonitor.Reset();
                monitorThread = new Thread(() => Monitor(nicNames));
                monitorThread.IsBackground = true;
                monitorThread.Start();
            }
        }

        public void StopNICMonitorThread()
        {
            lock (monitorLock)
            {
                stopMonitor.Set();
                if (monitorThread != null && monitorThread != Thread.CurrentThread)
                {
                    monitorThread.Join();
                }
                monitorThread = null;
            }
        }

        private void Monitor(string nicNames)
        {
            Dictionary<string, NetworkConfigurator.NIC_STATUS> lastStatus = new Dictionary<string, NetworkConfigurator.NIC_STATUS>();
            do
            {
                Dictionary<string, NetworkConfigurator.NIC_STATUS> nicStatus;
                NetworkConfigurator.GetNICStatus(nicNames, out nicStatus);
                foreach (KeyValuePair<string, NetworkConfigurator.NIC_STATUS> nic in nicStatus)
                {
                    NetworkConfigurator.NIC_STATUS last;
                    if (lastStatus.TryGetValue(nic.Key, out last) == false)
                    {
                        // A NIC not seen before counts as UP. So a NIC found UP on the first poll
                        // raises nothing, while one found in any other status raises the event at
                        // once.
                        last = NetworkConfigurator.NIC_STATUS.UP;
                    }
                    lastStatus[nic.Key] = nic.Value;
                    if (last != nic.Value && OnNICStatusChange != null)
                    {
                        OnNICStatusChange(nic.Value);
                    }
                }
            }
            while (stopMonitor.WaitOne(POLL_PERIOD) == false);
        }
    }
}
