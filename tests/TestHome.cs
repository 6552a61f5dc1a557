/*
 * Shared fixtures for the service tests. TestHome rebuilds a scratch HA home in the temp folder
 * from the sample-home directory found above the test binaries, points HA_HOME_PATH at it, and
 * resets the service's static state by reflection. Ui and ServerPlayer stand in for the UI on the
 * named pipes and for the HA server on Redis. RedisServer runs a private redis-server, and
 * ForeignType counts its own deserializations. Parallel runs are switched off for the assembly
 * because every test shares one home folder, the current directory, the singletons and the pipe
 * names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using HAClientService.Controller;
using HAClientService.Handler;
using HAUtility.Configuration;
using HAUtility.DataDefinition;
using HAUtility.Redis;
using PipeLibrary;
using StackExchange.Redis;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HAClientService.Tests
{
    /// <summary>
    /// A copy of the sample HA home for the tests, made anew for each test; the service's singletons are set back with it.
    /// </summary>
    internal static class TestHome
    {
        public static readonly string HomePath = Path.Combine(Path.GetTempPath(), "ha-test-home");
        /// <summary>
        /// The Redis port comes from HA_TEST_REDIS_PORT and falls back to 6379, the usual Redis
        /// port.
        /// </summary>
        public static readonly int RedisPort = int.Parse(Environment.GetEnvironmentVariable("HA_TEST_REDIS_PORT") ?? "6379");

        /// <summary>
        /// The static constructor runs before any member of TestHome is used, so HA_HOME_PATH is
        /// set before a test builds a controller.
        /// </summary>
        static TestHome()
        {
            Environment.SetEnvironmentVariable("HA_HOME_PATH", HomePath);
        }

        public static string ConfigPath { get { return Path.Combine(HomePath, "ClientConfig.ini"); } }
        public static string TargetFolder { get { return Path.Combine(HomePath, "TargetServices", "Sample"); } }

        /// <summary>
        /// Lays the home anew with the settings given as "Name=Value" on top of the sample's.
        /// </summary>
        public static void Reset(params string[] settings)
        {
            // The singleton lives in the private static field instance; it is disposed and its
            // OnFileChanged handlers are cleared, so that handlers from earlier tests are dropped.
            ClientConfigurations configuration = (ClientConfigurations)typeof(ClientConfigurations).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            if (configuration != null)
            {
                configuration.Dispose();
                typeof(ClientConfigurations).GetField("OnFileChanged", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(configuration, null);
            }

            // The current directory is moved out of the home before the home is deleted, because
            // the previous Reset made the home current.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            if (Directory.Exists(HomePath))
            {
                Directory.Delete(HomePath, true);
            }
            string sample = AppDomain.CurrentDomain.BaseDirectory;
            // The search walks up from the test binaries until a folder contains sample-home;
            // TrimEnd('/') is needed because GetDirectoryName of a path ending in '/' returns that
            // same folder.
            while (Directory.Exists(Path.Combine(sample, "sample-home")) == false)
            {
                sample = Path.GetDirectoryName(sample.TrimEnd('/'));
            }
            // cp -a copies the whole tree, keeping its modes and times.
            Process.Start("cp", "-a " + Path.Combine(sample, "sample-home") + " " + HomePath).WaitForExit();
            Directory.SetCurrentDirectory(HomePath);
            // ServerPort comes first, so a caller's own ServerPort replaces it; for example,
            // Reset("ServerPort=6391") first writes ServerPort=6379 and then swaps it for
            // ServerPort=6391.
            SetSettings(new[] { "ServerPort=" + RedisPort }.Concat(settings).ToArray());

            HAClientStatus status = HAClientStatus.GetInstance();
            status.State = HAClientState.DISABLE;
            status.State = HAClientState.DISABLE;
            status.ErrInfo = null;

            // the pipe handler's queues are static and its Stop leaves them null
            typeof(PipeHandler).GetField("messageQueueFromClientUi", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new Queue<byte[]>());
            typeof(PipeHandler).GetField("messageQueueToClientUi", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new Queue<byte[]>());
            // Messages kept from an earlier test would satisfy this test's waits, so the Ui log is
            // emptied as well.
            Ui.Clear();
        }

        /// <summary>
        /// Each setting replaces the lines that start with its name up to and including '=', and is
        /// appended at the end. A setting without '=' gives an empty prefix, which every line
        /// starts with, so it replaces the whole file.
        /// </summary>
        public static void SetSettings(params string[] settings)
        {
            List<string> lines = File.ReadAllLines(ConfigPath).ToList();
            foreach (string setting in settings)
            {
                string name = setting.Substring(0, setting.IndexOf('=') + 1);
                lines.RemoveAll(line => line.StartsWith(name));
                lines.Add(setting);
            }
            File.WriteAllLines(ConfigPath, lines);
        }

        /// <summary>
        /// The method is found by name and argument count; Single throws when none, or more than
        /// one, matches.
        /// </summary>
        public static object InvokePrivate(ClientServiceController controller, string method, params object[] args)
        {
            return typeof(ClientServiceController).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(controller, args);
        }

        /// <summary>
        /// How often the test Redis has run the command, e.g. "set".
        /// </summary>
        public static int RedisCalls(string command)
        {
            using (ConnectionMultiplexer redis = ConnectionMultiplexer.Connect("127.0.0.1:" + RedisPort + ",allowAdmin=true"))
            {
                string stats = redis.GetServer("127.0.0.1", RedisPort).Info("commandstats").SelectMany(group => group)
                    .Where(pair => pair.Key == "cmdstat_" + command).Select(pair => pair.Value).FirstOrDefault();
                // A commandstats value starts with "calls=N," so the count is the first
                // comma-separated part without its prefix; for example, "calls=5,usec=40" gives 5.
                // A command that has never run has no entry and gives 0.
                return stats == null ? 0 : int.Parse(stats.Split(',')[0].Substring("calls=".Length));
            }
        }

        /// <summary>
        /// The condition is polled every 100 ms, up to seconds × 10 times, and checked once more at
        /// the end; with seconds set to 0, it is checked only once.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            for (int waited = 0; waited < seconds * 1000; waited += 100)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return condition();
        }
    }

    /// <summary>
    /// Plays the UI: keeps what the service sends on HA_UI_PIPE and sends its requests to HA_SERVICE_PIPE.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Messages are kept in arrival order; the list is locked because the pipe delivers them on
        /// another thread.
        /// </summary>
        private static readonly List<PIPE_CLIENT_MESSAGE> received = new List<PIPE_CLIENT_MESSAGE>();
        /// <summary>
        /// The pipe is static, so it keeps listening for the whole run, and Reset only clears what
        /// it has collected.
        /// </summary>
        private static readonly NiwPipe uiPipe = new NiwPipe(PIPE_NAME.HA_UI_PIPE, true, 10);

        static Ui()
        {
            uiPipe.OnReceive += bytes =>
            {
                lock (received)
                {
                    // Each payload is a PIPE_CLIENT_MESSAGE serialized with BinaryFormatter.
                    received.Add((PIPE_CLIENT_MESSAGE)new BinaryFormatter().Deserialize(new MemoryStream(bytes)));
                }
            };
        }

        public static void Clear()
        {
            lock (received)
            {
                received.Clear();
            }
        }

        public static List<PIPE_CLIENT_MESSAGE> Received
        {
            // A copy is returned under the lock, so callers can enumerate it while more messages
            // arrive.
            get { lock (received) { return received.ToList(); } }
        }

        public static List<HAClientStatus> Statuses
        {
            // Only status-update messages are kept, in the order they arrived, with Data cast to
            // HAClientStatus.
            get { return Received.Where(m => m.Type == PIPE_CLIENT_MESSAGE_TYPE.SERVICE_NOTIFY_STATUS_UPDATED).Select(m => (HAClientStatus)m.Data).ToList(); }
        }

        public static bool HasProgress(string text)
        {
            return Received.Any(m => m.Data as string == text);
        }

        public static void Request(PIPE_CLIENT_MESSAGE_TYPE type, object data = null)
        {
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, new PIPE_CLIENT_MESSAGE(type, data));
            // The assert fails the test at the request itself if the service pipe does not accept
            // the message.
            Assert.Equal(PipeErrCode.SUCCESS, NiwPipe.Send(PIPE_NAME.HA_SERVICE_PIPE, stream.ToArray()));
        }
    }

    /// <summary>
    /// Plays the HA server on its Redis: keeps what clients send and approves their registrations.
    /// </summary>
    internal sealed class ServerPlayer : IDisposable
    {
        private readonly List<REDIS_MESSAGE> received = new List<REDIS_MESSAGE>();
        /// <summary>
        /// Errors from the publisher and the consumer are dropped.
        /// </summary>
        private readonly RedisPublishManager publisher = new RedisPublishManager("127.0.0.1", REDIS_CHANNEL.SERVER_TO_CLIENT, e => { });
        private readonly RedisConsumer consumer;

        public ServerPlayer(int port)
        {
            publisher.Start("127.0.0.1", port);
            consumer = new RedisConsumer("127.0.0.1", port, e => { });
            // Every message from the clients is recorded. The register and unregister messages are
            // answered like an approving server would answer them: REGISTER_ACTIVE gets ENABLE
            // with the same addresses, REGISTER_PASSIVE gets STANDBY, and UNREGISTER gets
            // UNREGISTERED. Heartbeats are only recorded.
            consumer.AddSubscription<REDIS_MESSAGE>(REDIS_CHANNEL.CLIENT_TO_SERVER, message =>
            {
                lock (received)
                {
                    received.Add(message);
                }
                if (message.MessageType == REDIS_MESSAGE_TYPE.REGISTER_ACTIVE)
                    Send(REDIS_MESSAGE_TYPE.ENABLE, message.ClientAddress, message.ServiceAddress, message.ServiceSubnet);
                else if (message.MessageType == REDIS_MESSAGE_TYPE.REGISTER_PASSIVE)
                    Send(REDIS_MESSAGE_TYPE.STANDBY, message.ClientAddress, null, null);
                else if (message.MessageType == REDIS_MESSAGE_TYPE.UNREGISTER)
                    Send(REDIS_MESSAGE_TYPE.UNREGISTERED, message.ClientAddress, null, null);
            });
            consumer.Start();
        }

        /// <summary>
        /// The client address fills both the first and the fifth argument of the message; without a
        /// given response, the message goes out as SERVER_APPROVAL with no payload.
        /// </summary>
        public void Send(REDIS_MESSAGE_TYPE type, string client, string target, string subnet, MESSAGE_RESPONSE response = null)
        {
            publisher.Respond(new REDIS_MESSAGE(client, target, subnet, type, client, null, null, null),
                              response ?? new MESSAGE_RESPONSE(RESPONSE_TYPE.SERVER_APPROVAL, null));
        }

        public List<REDIS_MESSAGE> Received(REDIS_MESSAGE_TYPE type)
        {
            lock (received)
            {
                return received.Where(m => m.MessageType == type).ToList();
            }
        }

        public void Dispose()
        {
            consumer.Stop();
            publisher.Stop();
        }
    }

    /// <summary>
    /// A redis-server of a test's own, on a loopback port.
    /// </summary>
    internal sealed class RedisServer : IDisposable
    {
        private readonly Process process;

        public RedisServer(int port)
        {
            // --save "" and --appendonly no keep nothing on disk, so every RedisServer starts
            // empty; it listens on loopback only.
            process = Process.Start(new ProcessStartInfo("redis-server", string.Format("--port {0} --bind 127.0.0.1 --save \"\" --appendonly no", port))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The server counts as ready once a TCP connection succeeds; the test polls for up to
            // 5 s.
            Assert.True(TestHome.WaitFor(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 5));
        }

        public void Dispose()
        {
            // The process is killed and then waited for, so its port is free again before another
            // server is started on it.
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// A serializable type that no message is made of: counts the ones that a formatter built.
    /// </summary>
    [Serializable]
    internal class ForeignType : IDeserializationCallback
    {
        public static int Built;

        /// <summary>
        /// BinaryFormatter calls this after it finishes a graph that holds the object, so Built
        /// counts every instance built by deserialization.
        /// </summary>
        public void OnDeserialization(object sender)
        {
            Built++;
        }
    }
}
