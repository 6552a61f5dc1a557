/*
 * Exercises the network helpers against the real host. NetworkConfigurator adds and removes
 * loopback addresses and reports NIC status, and a failing command maps to NETSH_FAILED.
 * NetworkStatusMonitor watches a veth pair that the ip command creates for the test. The finally
 * blocks remove whatever was added, so that later tests find the interfaces as they were before.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using HAUtility.Network;
using Xunit;

namespace HAClientService.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void TargetAddressesAreAddedAndRemovedOnceAndAFailedNetshIsAnError()
        {
            try
            {
                // Addresses and masks are comma-separated lists that are paired by position.
                Assert.Equal(NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR, NetworkConfigurator.AddIP("lo", "127.0.30.1,127.0.30.2", "255.255.255.255,255.255.255.255", false));
                // Adding an address that is already present still reports NO_ERROR, and so does
                // removing it twice below.
                Assert.Equal(NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR, NetworkConfigurator.AddIP("lo", "127.0.30.1", "255.255.255.255", false));
                Assert.Equal(NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR, NetworkConfigurator.RemoveIP("lo", "127.0.30.1,127.0.30.2"));
                Assert.Equal(NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR, NetworkConfigurator.RemoveIP("lo", "127.0.30.1"));
                // An interface name that does not exist makes the underlying command fail, which
                // is reported as NETSH_FAILED.
                Assert.Equal(NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NETSH_FAILED, NetworkConfigurator.AddIP("nosuchnic", "127.0.30.3", "255.255.255.255", false));

                Dictionary<string, NetworkConfigurator.NIC_STATUS> status;
                // The status dictionary gets one key for each name in the comma-separated list; an
                // unknown NIC is reported as INVALID rather than left out.
                NetworkConfigurator.GetNICStatus("lo,nosuchnic", out status);
                Assert.Equal(NetworkConfigurator.NIC_STATUS.UP, status["lo"]);
                Assert.Equal(NetworkConfigurator.NIC_STATUS.INVALID, status["nosuchnic"]);
            }
            finally
            {
                // Removal is repeated in finally so that an assert failing midway does not leave
                // the addresses on lo.
                NetworkConfigurator.RemoveIP("lo", "127.0.30.1,127.0.30.2");
            }
        }

        [Fact]
        public void MonitorStartedFromManyThreadsAtOnceReportsAChangeOnce()
        {
            // A veth pair links two ends, so taking hatest1 down changes what hatest0 reports,
            // which is the change the monitor should see.
            UiTests.Run("ip", "link add hatest0 type veth peer name hatest1");
            NetworkStatusMonitor monitor = new NetworkStatusMonitor();
            try
            {
                UiTests.Run("ip", "link set hatest0 up");
                UiTests.Run("ip", "link set hatest1 up");
                int changes = 0;
                monitor.OnNICStatusChange += status => Interlocked.Increment(ref changes);

                // Eight threads each start the monitor 20 times for the same NIC, which makes 160
                // concurrent starts.
                Thread[] starters = Enumerable.Range(0, 8).Select(i => new Thread(() =>
                {
                    for (int start = 0; start < 20; start++)
                    {
                        monitor.StartNICMonitorThread("hatest0");
                    }
                })).ToArray();
                foreach (Thread starter in starters) starter.Start();
                foreach (Thread starter in starters) starter.Join();

                UiTests.Run("ip", "link set hatest1 down");
                Assert.True(TestHome.WaitFor(() => changes > 0));
                // After the first report the test waits another 3 s, so that any duplicate report
                // from a second monitor thread would still be counted; exactly one report is
                // expected.
                Thread.Sleep(3000);
                Assert.Equal(1, changes);
            }
            finally
            {
                monitor.StopNICMonitorThread();
                // Deleting one end of a veth pair deletes its peer too, so hatest1 goes away with
                // hatest0.
                Process.Start("ip", "link del hatest0").WaitForExit();
            }
        }
    }
}
