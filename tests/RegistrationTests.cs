/*
 * Runs full registration cycles of the client service against Redis. A ServerPlayer approves in
 * place of the HA server, and Ui sends requests over the service pipe and collects status updates.
 * The active test checks that the replication files are stored in Redis under a key made of the
 * target address followed by the file path, that heartbeats flow, and that unregistering stops
 * them. The standby test seeds those keys, then drives a fake failover and a fake switch back. The
 * repair test starts with no Redis on its port and brings one up later. Every test stops the
 * controller and the store in finally.
 */
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using HAClientService.Controller;
using HAUtility.DataDefinition;
using HAUtility.Redis;
using Xunit;

namespace HAClientService.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// Keys are the target address followed directly by the full file path, with no separator
        /// between them.
        /// </summary>
        private static readonly string FileKey = "127.0.10.1" + TestHome.TargetFolder + "/Settings.xml";
        private static readonly string OtherKey = "127.0.10.1" + TestHome.TargetFolder + "/Other.xml";

        [Fact]
        public void ActiveRegistrationUploadsBeatsReplicatesAndUnregisters()
        {
            TestHome.Reset();
            // a listed file that does not exist is skipped
            File.WriteAllText(Path.Combine(TestHome.TargetFolder, "ReplicationFile.ini"), "%HA_HOME_PATH%/TargetServices/Sample/\nMissing.xml\nSettings.xml\nOther.xml\n");
            File.WriteAllText(Path.Combine(TestHome.TargetFolder, "Other.xml"), "<other/>");
            RedisFileManager store = new RedisFileManager();
            store.Start("127.0.0.1", TestHome.RedisPort);
            // Deleting the keys first means that any data read back below was stored during this
            // run.
            store.Delete(FileKey);
            store.Delete(OtherKey);
            // The set count of Redis is taken before registration, so the later check counts only
            // this run's stores: Settings.xml and Other.xml, which makes 2.
            int stores = TestHome.RedisCalls("set");
            ForeignType.Built = 0;
            // This file exists while the client is registered and is removed on unregistration.
            string registrationFile = Path.Combine(TestHome.HomePath, "Registered");

            using (ServerPlayer server = new ServerPlayer(TestHome.RedisPort))
            {
                ClientServiceController controller = new ClientServiceController();
                try
                {
                    Ui.Request(PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_REGISTRATION);
                    Assert.True(TestHome.WaitFor(() => HAClientStatus.GetInstance().State == HAClientState.ACTIVE_REGISTERED));
                    Assert.Equal("127.0.10.1", server.Received(REDIS_MESSAGE_TYPE.REGISTER_ACTIVE).Single().ServiceAddress);
                    Assert.True(TestHome.WaitFor(() => Ui.Statuses.Any(s => s.State == HAClientState.ACTIVE_REGISTERED)));
                    // The first status sent to the UI is WAITING, and its WaitingState names the
                    // state being worked towards.
                    HAClientStatus waiting = Ui.Statuses.First();
                    Assert.Equal(HAClientState.WAITING, waiting.State);
                    Assert.Equal(HAClientState.ACTIVE_REGISTERED, waiting.WaitingState);
                    Assert.True(File.Exists(registrationFile));
                    // Registering as active runs exactly these two steps of the target, in this
                    // order.
                    Assert.Equal(new[] { "Initialization", "StartServices" }, File.ReadAllLines(Path.Combine(TestHome.TargetFolder, "steps.log")));
                    Assert.Equal(File.ReadAllBytes(Path.Combine(TestHome.TargetFolder, "Settings.xml")), store.Read(FileKey).Data);
                    // each listed file is stored once, however many files its folder lists
                    Assert.Equal(stores + 2, TestHome.RedisCalls("set"));

                    // a message of the server that holds a type no message is made of is refused, unbuilt
                    server.Send(REDIS_MESSAGE_TYPE.ENABLE, "127.0.0.1", "127.0.10.1", "255.255.255.255",
                                new MESSAGE_RESPONSE(RESPONSE_TYPE.SERVER_ERROR, new ForeignType()));
                    // Three or more heartbeats within 5 s show that the client kept running after
                    // it got the message; Built staying at 0 shows that the payload was never
                    // deserialized.
                    Assert.True(TestHome.WaitFor(() => server.Received(REDIS_MESSAGE_TYPE.ACTIVE_HEARTBEAT).Count >= 3, 5));
                    Assert.Equal(0, ForeignType.Built);

                    // two files written at once are both uploaded, a large one too
                    string large = "<other>" + new string('o', 1 << 20) + "</other>";
                    File.WriteAllText(Path.Combine(TestHome.TargetFolder, "Other.xml"), large);
                    File.WriteAllText(Path.Combine(TestHome.TargetFolder, "Settings.xml"), "<settings>changed</settings>");
                    // Each file's progress message ends with "name|CONFIG_FILE|Synced", so the
                    // test waits for each of the two files separately.
                    Assert.True(TestHome.WaitFor(() => Ui.Received.Any(m => (m.Data as string ?? "").EndsWith("Settings.xml|CONFIG_FILE|Synced"))));
                    Assert.True(TestHome.WaitFor(() => Ui.Received.Any(m => (m.Data as string ?? "").EndsWith("Other.xml|CONFIG_FILE|Synced"))));
                    // The contents are ASCII, so character counts equal the stored byte counts.
                    Assert.Equal("<settings>changed</settings>".Length, store.Read(FileKey).Data.Length);
                    Assert.Equal(large.Length, store.Read(OtherKey).Data.Length);
                    Assert.Contains(Ui.Received, m => (m.Data as string ?? "").EndsWith("Settings.xml|CONFIG_FILE|RequestUpload"));

                    Ui.Request(PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_UNREGISTRATION);
                    Assert.True(TestHome.WaitFor(() => Ui.Statuses.Last().State == HAClientState.DISABLE));
                    Assert.Single(server.Received(REDIS_MESSAGE_TYPE.UNREGISTER));
                    Assert.False(File.Exists(registrationFile));
                    // The heartbeat count is taken after unregistration; 2.5 s later it has not
                    // grown, which shows that heartbeating stopped.
                    int heartbeats = server.Received(REDIS_MESSAGE_TYPE.ACTIVE_HEARTBEAT).Count;
                    Thread.Sleep(2500);
                    Assert.Equal(heartbeats, server.Received(REDIS_MESSAGE_TYPE.ACTIVE_HEARTBEAT).Count);
                }
                finally
                {
                    controller.Stop();
                    store.Stop();
                }
            }
        }

        [Fact]
        public void StandbyRegistrationFailsOverAndBackAndIsDisabled()
        {
            // IsActive=False makes the client register as passive.
            TestHome.Reset("IsActive=False");
            string settingsFile = Path.Combine(TestHome.TargetFolder, "Settings.xml");
            // a file of the same name in another folder is kept apart
            string otherFolder = Path.Combine(TestHome.HomePath, "TargetServices", "Other");
            Directory.CreateDirectory(otherFolder);
            File.AppendAllText(Path.Combine(TestHome.TargetFolder, "ReplicationFile.ini"), "\n%HA_HOME_PATH%/TargetServices/Other/\nSettings.xml\n");
            RedisFileManager store = new RedisFileManager();
            store.Start("127.0.0.1", TestHome.RedisPort);
            // The sample's Settings.xml is stored in Redis and the other folder's copy is given
            // two bytes; the local file is then deleted, so the failover must restore it from
            // Redis.
            store.Store(new RedisFileData(FileKey, File.ReadAllBytes(settingsFile)));
            store.Store(new RedisFileData("127.0.10.1" + otherFolder + "/Settings.xml", new byte[] { 1, 2 }));
            File.Delete(settingsFile);

            using (ServerPlayer server = new ServerPlayer(TestHome.RedisPort))
            {
                ClientServiceController controller = new ClientServiceController();
                try
                {
                    Ui.Request(PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_REGISTRATION);
                    Assert.True(TestHome.WaitFor(() => HAClientStatus.GetInstance().State == HAClientState.STANDBY_REGISTERED));
                    Assert.Single(server.Received(REDIS_MESSAGE_TYPE.REGISTER_PASSIVE));
                    Assert.True(TestHome.WaitFor(() => server.Received(REDIS_MESSAGE_TYPE.STANDBY_HEARTBEAT).Count >= 2, 5));
                    // The log is removed so that the steps checked after the failover are only
                    // those the failover ran.
                    File.Delete(Path.Combine(TestHome.TargetFolder, "steps.log"));

                    server.Send(REDIS_MESSAGE_TYPE.FAKE_ACTIVE, "127.0.0.1", "127.0.10.1", "255.255.255.255");
                    Assert.True(TestHome.WaitFor(() => HAClientStatus.GetInstance().State == HAClientState.FAKEACTIVE_REGISTERED, 20));
                    Assert.True(HasAddress("127.0.10.1"));
                    Assert.True(File.Exists(settingsFile));
                    Assert.NotEqual(new byte[] { 1, 2 }, File.ReadAllBytes(settingsFile));
                    Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(otherFolder, "Settings.xml")));
                    Assert.Equal(new[] { "Start", "StartServices" }, File.ReadAllLines(Path.Combine(TestHome.TargetFolder, "steps.log")));
                    Assert.True(TestHome.WaitFor(() => server.Received(REDIS_MESSAGE_TYPE.FAKE_ACTIVE_HEARTBEAT).Any(m => m.ServiceAddress == "127.0.10.1"), 5));

                    // The switch back to standby removes the address from lo and runs the
                    // Termination step, and the state returns to STANDBY_REGISTERED.
                    server.Send(REDIS_MESSAGE_TYPE.FAKE_STANBY, "127.0.0.1", null, null);
                    Assert.True(TestHome.WaitFor(() => HAClientStatus.GetInstance().State == HAClientState.STANDBY_REGISTERED
                                                       && HasAddress("127.0.10.1") == false, 20));
                    Assert.Contains("Termination", File.ReadAllLines(Path.Combine(TestHome.TargetFolder, "steps.log")));

                    Ui.Request(PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_HA_DISABLE);
                    Assert.True(TestHome.WaitFor(() => Ui.Statuses.Last().State == HAClientState.DISABLE));
                }
                finally
                {
                    controller.Stop();
                    store.Stop();
                    // The address is removed again in case the test stopped while the client still
                    // held it.
                    HAUtility.Network.NetworkConfigurator.RemoveIP("lo", "127.0.10.1");
                }
            }
        }

        [Fact]
        public void RepairRegistersOnceTheServerIsUpAndRegistersAgainAfterARestart()
        {
            // The test uses its own port so that Redis can be absent at first and then started and
            // killed by this test.
            const int port = 6391;
            TestHome.Reset("ServerPort=" + port);
            File.WriteAllText(Path.Combine(TestHome.HomePath, "LoginStatus"), "");
            ClientServiceController controller = new ClientServiceController();
            try
            {
                Ui.Request(PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_REGISTRATION);
                // With nothing listening on the port, the registration fails with
                // SERVER_DISCONNECT_SERVER_DOWN and the state stays DISABLE.
                Assert.True(TestHome.WaitFor(() => Ui.Statuses.Any(s => s.ErrInfo != null && s.ErrInfo.errorType == ERROR_CODE.SERVER_DISCONNECT_SERVER_DOWN)));
                Assert.Equal(HAClientState.DISABLE, HAClientStatus.GetInstance().State);

                using (new RedisServer(port))
                using (ServerPlayer server = new ServerPlayer(port))
                {
                    // No new request is sent: once Redis is up, the client registers by itself
                    // within 20 s.
                    Assert.True(TestHome.WaitFor(() => HAClientStatus.GetInstance().State == HAClientState.ACTIVE_REGISTERED, 20));
                    Assert.Single(server.Received(REDIS_MESSAGE_TYPE.REGISTER_ACTIVE));
                }

                // Both servers are gone by now; after 3 s a new, empty redis-server comes up, and
                // the client is expected to register and send heartbeats again without being
                // asked.
                Thread.Sleep(3000);
                using (new RedisServer(port))
                using (ServerPlayer server = new ServerPlayer(port))
                {
                    Assert.True(TestHome.WaitFor(() => server.Received(REDIS_MESSAGE_TYPE.REGISTER_ACTIVE).Any(), 15));
                    Assert.True(TestHome.WaitFor(() => server.Received(REDIS_MESSAGE_TYPE.ACTIVE_HEARTBEAT).Any(), 15));

                    Ui.Request(PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_UNREGISTRATION);
                    Assert.True(TestHome.WaitFor(() => HAClientStatus.GetInstance().State == HAClientState.DISABLE));
                }
            }
            finally
            {
                controller.Stop();
            }
        }

        /// <summary>
        /// Looks only at the interface named lo; Single throws if there is no such interface.
        /// </summary>
        private static bool HasAddress(string address)
        {
            return NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Name == "lo")
                .GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == address);
        }
    }
}
