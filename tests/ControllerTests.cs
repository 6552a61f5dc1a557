/*
 * Checks that a freshly built ClientServiceController loads the settings of the test home, and
 * that the service entry points start and stop it. Each test calls TestHome.Reset first, because
 * the controller reads the ClientConfigurations and HAClientStatus singletons, which Reset lays
 * out anew from the sample home. The third test edits the shared ClientConfigurations instance,
 * saves it, reads the file back through a second instance and lets the file watcher reload it.
 * Every test ends with Stop so that the next one finds no running controller.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using HAClientService.Controller;
using HAUtility.Configuration;
using HAUtility.DataDefinition;
using Xunit;

namespace HAClientService.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void StartLoadsTheSettingsInDisableAndStopReturns()
        {
            // Reset must come before the controller is built, since building the controller is
            // what loads the settings checked below.
            TestHome.Reset();
            ClientServiceController controller = new ClientServiceController();

            // Both addresses come from the sample's ClientConfig.ini, because Reset overrides only
            // ServerPort.
            Assert.Equal("127.0.0.1", ClientConfigurations.GetInstance().ClientAddress);
            Assert.Equal("127.0.10.1", ClientConfigurations.GetInstance().GetAllTargetAddress());
            // Building the controller does not register anything, so the state stays at the
            // DISABLE that Reset set.
            Assert.Equal(HAClientState.DISABLE, HAClientStatus.GetInstance().State);
            // the lists of watched files are closed once read, so they can be edited
            File.AppendAllText(Path.Combine(TestHome.TargetFolder, "ReplicationFile.ini"), "");
            File.AppendAllText(Path.Combine(TestHome.HomePath, "FileLoadConfiguration.ini"), "");
            // Stop runs on a pool thread and Wait returns false after 10 s, so a Stop that hangs
            // fails the test instead of blocking the run.
            Assert.True(Task.Run(() => controller.Stop()).Wait(10000));
        }

        [Fact]
        public void TheServiceStopsWhileItStartsAndStopsItselfWhenItCannotStart()
        {
            // OnStart and OnStop are non-public instance methods, so they are reached by
            // reflection; global:: is needed because HAClientService names both the namespace and
            // the class.
            MethodInfo onStart = typeof(global::HAClientService.HAClientService).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo onStop = typeof(global::HAClientService.HAClientService).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic);

            TestHome.Reset();
            global::HAClientService.HAClientService service = new global::HAClientService.HAClientService();
            onStart.Invoke(service, new object[] { new string[0] });
            onStop.Invoke(service, null);
            // A start followed by a stop leaves ExitCode at 0.
            Assert.Equal(0, service.ExitCode);

            // without its HA home the controller can't be made
            TestHome.Reset();
            // Reset has just rebuilt the home, so this delete leaves the service with no
            // ClientConfig.ini to read.
            Directory.Delete(TestHome.HomePath, true);
            service = new global::HAClientService.HAClientService();
            onStart.Invoke(service, new object[] { new string[0] });
            // The failed start shows up in ExitCode only after a delay, so the test polls for up
            // to 5 s instead of checking right after OnStart.
            Assert.True(TestHome.WaitFor(() => service.ExitCode == 1064, 5));
        }

        [Fact]
        public void SettingsAreValidatedSavedAndReloadedOnAnEdit()
        {
            TestHome.Reset();
            ClientServiceController controller = new ClientServiceController();
            try
            {
                // This is the same singleton the controller loaded, so the edits below change the
                // settings the service is using.
                ClientConfigurations configuration = ClientConfigurations.GetInstance();
                // The saved text is kept to show that none of the refused updates below writes the
                // file.
                string saved = File.ReadAllText(TestHome.ConfigPath);

                // Each invalid field is put back before the next one is broken, so every refusal
                // is caused by exactly one field and returns that field's own code.
                configuration.ServerPort = 0;
                Assert.Equal(ERROR_CODE.CONFIG_INVALID_PORT, configuration.UpdateConfiguration(true));
                configuration.ServerPort = TestHome.RedisPort;
                configuration.ClientAddress = "client";
                Assert.Equal(ERROR_CODE.CONFIG_INVALID_ADDRESS, configuration.UpdateConfiguration(true));
                configuration.ClientAddress = "127.0.0.1";
                configuration.SetAllTargetSubnet("255.255.0");
                Assert.Equal(ERROR_CODE.CONFIG_INVALID_TARGET, configuration.UpdateConfiguration(true));
                Assert.Equal(saved, File.ReadAllText(TestHome.ConfigPath));

                configuration.SetAllTargetSubnet("255.255.255.0");
                Assert.Equal(ERROR_CODE.SUCCESS, configuration.UpdateConfiguration(true));
                // A second instance reads the file from disk, which shows that the successful
                // update persisted the new subnet.
                ClientConfigurations readBack = new ClientConfigurations(TestHome.ConfigPath);
                Assert.Equal(ERROR_CODE.SUCCESS, readBack.LoadConfiguration(true));
                Assert.Equal("255.255.255.0", readBack.GetAllTargetSubnet());
                // IsActive comes through as true because the sample sets it and this test does not
                // override it.
                Assert.True(readBack.IsActive);

                // an edit while DISABLE is taken; one that fails validation is refused with its code
                TestHome.SetSettings("TargetAddress=127.0.20.1");
                // The singleton is reloaded from the file by a watcher, not by a call, so the test
                // polls until the new target appears.
                Assert.True(TestHome.WaitFor(() => configuration.GetAllTargetAddress() == "127.0.20.1"));
                TestHome.SetSettings("ServerPort=port");
                // "port" does not parse as a number, so the load is refused with
                // CONFIG_INVALID_PORT, and readBack keeps the port it had loaded before.
                Assert.Equal(ERROR_CODE.CONFIG_INVALID_PORT, readBack.LoadConfiguration(true));
                Assert.Equal(TestHome.RedisPort, readBack.ServerPort);
                Assert.Equal(ERROR_CODE.CONFIG_FILE_NOT_FOUND, new ClientConfigurations(TestHome.ConfigPath + ".missing").LoadConfiguration(false));
            }
            finally
            {
                // Stop is in finally so that a failed assert still leaves no controller running.
                controller.Stop();
            }
        }
    }
}
