/*
 * Exercises the client service controller from the UI side. Each test resets the test
 * configuration through TestHome, builds a ClientServiceController, and drives it through Ui
 * requests, private-method calls or real link changes. It then waits for the status or progress
 * messages sent back. Each test stops the controller in a finally block so a failed assertion
 * doesn't leave it running into the next test.
 */
using System.Diagnostics;
using System.Linq;
using HAClientService.Controller;
using HAUtility.DataDefinition;
using Xunit;

namespace HAClientService.Tests
{
    public class UiTests
    {
        [Fact]
        public void StatusReportAndDisableWhileDisable()
        {
            // with a start timeout under 20 s the service starts without its server handler
            TestHome.Reset("HAStartTimeout=10");
            // Zeroed before the controller starts so the count checked later reflects only this
            // test.
            ForeignType.Built = 0;
            ClientServiceController controller = new ClientServiceController();
            try
            {
                // a request that holds a type no message is made of is refused, unbuilt
                Ui.Request(PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_HA_STATUS, new ForeignType());
                Ui.Request(PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_HA_STATUS);
                Assert.True(TestHome.WaitFor(() => Ui.Statuses.Any()));
                // Single also shows that the refused request produced no status of its own.
                Assert.Equal(HAClientState.DISABLE, Ui.Statuses.Single().State);
                Assert.Equal(0, ForeignType.Built);

                // Disabling while already disabled must still be answered with a status, and the
                // state stays DISABLE.
                Ui.Request(PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_HA_DISABLE);
                Assert.True(TestHome.WaitFor(() => Ui.Statuses.Count == 2));
                Assert.Equal(HAClientState.DISABLE, Ui.Statuses.Last().State);
            }
            finally
            {
                controller.Stop();
            }
        }

        [Fact]
        public void AnErrorReachesTheUiOnce()
        {
            TestHome.Reset();
            ClientServiceController controller = new ClientServiceController();
            try
            {
                TestHome.InvokePrivate(controller, "OnErrorStatus", new ErrorInfo(ERROR_CODE.TARGET_SERVICE_DOWN));
                TestHome.InvokePrivate(controller, "OnErrorStatus", new ErrorInfo(ERROR_CODE.TARGET_SERVICE_DOWN));
                Assert.True(TestHome.WaitFor(() => Ui.Statuses.Any()));
                // The same error was raised twice, and this pause gives any duplicate time to
                // arrive, so Single below fails if one does.
                System.Threading.Thread.Sleep(2500);

                HAClientStatus status = Ui.Statuses.Single();
                Assert.Equal(ERROR_CODE.TARGET_SERVICE_DOWN, status.ErrInfo.errorType);
                Assert.Equal(HAClientState.DISABLE, status.State);
            }
            finally
            {
                controller.Stop();
            }
        }

        [Fact]
        public void AWatchedNicThatGoesDownOrAwayIsReported()
        {
            // Run asserts a zero exit code, so without the rights to create links the test fails
            // here. The veth pair lets the test take the watched card down by downing its peer.
            Run("ip", "link add hatest0 type veth peer name hatest1");
            try
            {
                Run("ip", "link set hatest0 up");
                Run("ip", "link set hatest1 up");
                TestHome.Reset("ClientNetworkCard=hatest0");
                ClientServiceController controller = new ClientServiceController();
                try
                {
                    Run("ip", "link set hatest1 down");
                    Assert.True(TestHome.WaitFor(() => Ui.HasProgress("NIC|Status:|DOWN|")));
                    Assert.True(TestHome.WaitFor(() => Ui.Statuses.Any(s => s.ErrInfo.errorType == ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_DOWN)));

                    // Deleting one end of a veth pair removes both, so the watched card no longer
                    // exists.
                    Run("ip", "link del hatest0");
                    Assert.True(TestHome.WaitFor(() => Ui.HasProgress("NIC|Status:|INVALID|")));
                    Assert.Equal(ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID,
                                 TestHome.InvokePrivate(controller, "RequestRegistration", true, true, false));
                    Assert.Equal(HAClientState.DISABLE, HAClientStatus.GetInstance().State);
                }
                finally
                {
                    controller.Stop();
                }
            }
            finally
            {
                // The exit code is ignored because the link is normally already gone by this
                // point.
                Process.Start("ip", "link del hatest0").WaitForExit();
            }
        }

        /// <summary>
        /// Waits for the command to finish so its link change is in place before the next step
        /// runs.
        /// </summary>
        internal static void Run(string command, string arguments)
        {
            Process process = Process.Start(command, arguments);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }
}
