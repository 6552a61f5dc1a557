using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using HAClientService.Controller;
using HAClientService.Handler;
using HAUtility.Configuration;
using HAUtility.DataDefinition;
using HAUtility.HAFileInterface;
using Xunit;

namespace HAClientService.Tests
{
    public class FileRequestTests
    {
        [Fact]
        public void RequestsAreAnsweredAndAnUnknownOneChangesNothing()
        {
            TestHome.Reset();
            using (ServerPlayer server = new ServerPlayer(TestHome.RedisPort))
            {
                ClientServiceController controller = new ClientServiceController();
                try
                {
                    string saved = File.ReadAllText(TestHome.ConfigPath);
                    // REBOOT is not a verb the service acts on: the answer is
                    // CLIENT_INVALID_REQUEST_ERROR, and the next two asserts show that neither the
                    // file nor the state changed.
                    Assert.Equal("CLIENT_INVALID_REQUEST_ERROR", Request("REBOOT", Settings()));
                    Assert.Equal(saved, File.ReadAllText(TestHome.ConfigPath));
                    Assert.Equal(HAClientState.DISABLE, HAClientStatus.GetInstance().State);

                    // The target is changed only in this in-memory copy, so it reaches the file
                    // only through the SAVE request.
                    ClientConfigurations changed = Settings();
                    changed.SetAllTargetAddress("127.0.20.1");
                    Assert.Equal("SUCCESS", Request("SAVE", changed));
                    Assert.Contains("TargetAddress=127.0.20.1", File.ReadAllLines(TestHome.ConfigPath));

                    // ENABLE is sent with settings read from disk again, so the REGISTER_ACTIVE
                    // checked below carries the target that SAVE stored; the ServerPlayer approves
                    // it with ENABLE, which moves the state to ACTIVE_REGISTERED.
                    Assert.Equal("SUCCESS", Request("ENABLE", Settings()));
                    Assert.Equal(HAClientState.ACTIVE_REGISTERED, HAClientStatus.GetInstance().State);
                    Assert.Equal("127.0.20.1", server.Received(REDIS_MESSAGE_TYPE.REGISTER_ACTIVE).Single().ServiceAddress);

                    // DISABLE sends exactly one UNREGISTER and records IsHAEnable=False in the
                    // saved file.
                    Assert.Equal("SUCCESS", Request("DISABLE", Settings()));
                    Assert.Equal(HAClientState.DISABLE, HAClientStatus.GetInstance().State);
                    Assert.Single(server.Received(REDIS_MESSAGE_TYPE.UNREGISTER));
                    Assert.Contains("IsHAEnable=False", File.ReadAllLines(TestHome.ConfigPath));
                }
                finally
                {
                    controller.Stop();
                }
            }
        }

        [Fact]
        public void TheSsmGuidIsFetchedSavedAndSentAndSetAndRestartReachTheSsm()
        {
            TestHome.Reset();
            List<string> calls = new List<string>();
            HttpListener ssm = new HttpListener();
            ssm.Prefixes.Add("http://127.0.0.1:9999/");
            ssm.Start();
            // The listener loop runs on a pool thread, and GetContext blocks until a request
            // arrives; the saved SSMGuid checked below shows that the service's fetch of the guid
            // lands here.
            Task.Run(() =>
            {
                while (ssm.IsListening)
                {
                    HttpListenerContext context = ssm.GetContext();
                    // The list is locked because the test thread reads it while this loop adds to
                    // it.
                    lock (calls)
                    {
                        calls.Add(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);
                    }
                    // Disposing the writer closes the response stream, which completes the HTTP
                    // response; GET receives the guid and POST receives an empty body.
                    using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
                    {
                        writer.Write(context.Request.HttpMethod == "GET" ? "ssm-guid-1" : "");
                    }
                }
            });

            using (ServerPlayer server = new ServerPlayer(TestHome.RedisPort))
            {
                ClientServiceController controller = new ClientServiceController();
                try
                {
                    // The registration request is what makes the service fetch the guid; the guid
                    // is then expected both in the saved file and in the active heartbeats.
                    Ui.Request(PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_REGISTRATION);
                    Assert.True(TestHome.WaitFor(() => File.ReadAllLines(TestHome.ConfigPath).Contains("SSMGuid=ssm-guid-1")));
                    Assert.True(TestHome.WaitFor(() => server.Received(REDIS_MESSAGE_TYPE.ACTIVE_HEARTBEAT).Any(m => m.SSMGuid == "ssm-guid-1")));

                    // The handler is built directly against the same listener, with an error
                    // callback that drops every error.
                    SSMWebServiceHandler handler = new SSMWebServiceHandler(null, 0, "127.0.0.1", 9999, e => { });
                    Assert.True(handler.WebServiceSetServerGuid("ssm-guid-2"));
                    // An empty guid is refused and returns false.
                    Assert.False(handler.WebServiceSetServerGuid(""));
                    Assert.True(handler.WebServiceSSMServerRestart());
                    lock (calls)
                    {
                        // Only POST calls are compared, so that the service's own GET fetches do
                        // not disturb the order: the guid goes in the query string, and the
                        // restart comes after it.
                        Assert.Equal(new[] { "POST /ServerGuid?guid=ssm-guid-2", "POST /ServerRestart" }, calls.Where(c => c.StartsWith("POST")));
                    }
                    Ui.Request(PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_UNREGISTRATION);
                    Assert.True(TestHome.WaitFor(() => HAClientStatus.GetInstance().State == HAClientState.DISABLE));
                }
                finally
                {
                    controller.Stop();
                    // Closing the listener releases port 9999 and ends the listening loop.
                    ssm.Close();
                }
            }
        }

        /// <summary>
        /// Reads a fresh copy of the settings from disk for each request; the assert makes an
        /// unreadable file fail here instead of inside the service.
        /// </summary>
        private static ClientConfigurations Settings()
        {
            ClientConfigurations settings = new ClientConfigurations(TestHome.ConfigPath);
            Assert.Equal(ERROR_CODE.SUCCESS, settings.LoadConfiguration(false));
            return settings;
        }

        /// <summary>
        /// Writes a request as the manager does and returns the response.
        /// </summary>
        private static string Request(string verb, ClientConfigurations settings)
        {
            // The "N" format gives 32 hex digits without hyphens, so every request gets its own
            // base name under HomePath/Request/CLIENT.
            string name = Path.Combine(TestHome.HomePath, "Request", "CLIENT", Guid.NewGuid().ToString("N"));
            // The request is written under .tmp and only then renamed to .req, so a .req file is
            // complete from the moment it appears.
            using (FileStream stream = File.Create(name + ".tmp"))
            {
                new BinaryFormatter().Serialize(stream, new FileMessage.RequestToClient { ProcessRequest = verb, ClientConfig = settings });
            }
            File.Move(name + ".tmp", name + ".req");
            // The answer can take a while because the request may register with the server, so the
            // test waits up to 60 s for the .res file.
            Assert.True(TestHome.WaitFor(() => File.Exists(name + ".res"), 60));
            // The .res file can exist before the service has finished writing it, so a short pause
            // comes before reading.
            Thread.Sleep(100);
            return File.ReadAllText(name + ".res");
        }
    }
}
