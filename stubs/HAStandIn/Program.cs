// Stand-ins for the programs around the HA Client Service on this machine, one mode each:
//   server [ADDRESS [PORT]]        stands in for the HA server: answers registrations on its Redis, prints what clients send,
//                                  and takes typed lines "fakeactive CLIENT TARGET SUBNET" and "fakestandby CLIENT"
//   ui REQUEST [SECONDS]           stands in for the HA client UI: REQUEST is status, register, unregister or disable
//   request VERB [SETTINGS FILE]   stands in for the manager that sends file requests (ENABLE, DISABLE, SAVE, ...)
//   ssm [PORT]                     stands in for the SSM server's web service on 127.0.0.1 (port 9999)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using HAUtility;
using HAUtility.Configuration;
using HAUtility.DataDefinition;
using HAUtility.HAFileInterface;
using HAUtility.Redis;
using PipeLibrary;

namespace HAStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : string.Empty;
            if (mode == "server")
                return Server(args.Length > 1 ? args[1] : "127.0.0.1", args.Length > 2 ? int.Parse(args[2]) : 6379);
            if (mode == "ui" && args.Length > 1)
                return Ui(args[1], args.Length > 2 ? int.Parse(args[2]) : 10);
            if (mode == "request" && args.Length > 1)
                return Request(args[1], args.Length > 2 ? args[2] : HAEnvironment.CLIENT_CONFIG_PATH);
            if (mode == "ssm")
                return Ssm(args.Length > 1 ? int.Parse(args[1]) : 9999);
            Console.Error.WriteLine("usage: HAStandIn server [ADDRESS [PORT]] | ui status|register|unregister|disable [SECONDS] | request VERB [SETTINGS FILE] | ssm [PORT]");
            return 2;
        }

        static int Server(string address, int port)
        {
            RedisPublishManager publisher = new RedisPublishManager(address, REDIS_CHANNEL.SERVER_TO_CLIENT, PrintError);
            publisher.Start(address, port);
            Dictionary<REDIS_MESSAGE_TYPE, REDIS_MESSAGE_TYPE> answers = new Dictionary<REDIS_MESSAGE_TYPE, REDIS_MESSAGE_TYPE>
            {
                { REDIS_MESSAGE_TYPE.REGISTER_ACTIVE, REDIS_MESSAGE_TYPE.ENABLE },
                { REDIS_MESSAGE_TYPE.REGISTER_PASSIVE, REDIS_MESSAGE_TYPE.STANDBY },
                { REDIS_MESSAGE_TYPE.UNREGISTER, REDIS_MESSAGE_TYPE.UNREGISTERED },
            };

            RedisConsumer consumer = new RedisConsumer(address, port, PrintError);
            consumer.AddSubscription<REDIS_MESSAGE>(REDIS_CHANNEL.CLIENT_TO_SERVER, message =>
            {
                Console.WriteLine("{0:HH:mm:ss} {1} client={2} target={3} guid={4}", DateTime.Now, message.MessageType,
                                  message.ClientAddress, message.ServiceAddress, message.SSMGuid);
                REDIS_MESSAGE_TYPE answer;
                if (answers.TryGetValue(message.MessageType, out answer))
                {
                    Command(publisher, answer, message.ClientAddress, message.ServiceAddress, message.ServiceSubnet, message.SSMGuid);
                }
            });
            consumer.Start();
            Console.WriteLine("HA server stand-in on {0}:{1}", address, port);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 4 && words[0] == "fakeactive")
                    Command(publisher, REDIS_MESSAGE_TYPE.FAKE_ACTIVE, words[1], words[2], words[3], null);
                else if (words.Length == 2 && words[0] == "fakestandby")
                    Command(publisher, REDIS_MESSAGE_TYPE.FAKE_STANBY, words[1], null, null, null);
                else if (words.Length > 0)
                    Console.WriteLine("commands: fakeactive CLIENT TARGET SUBNET | fakestandby CLIENT");
            }
            // without standard input the stand-in serves until it is killed
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static void Command(RedisPublishManager publisher, REDIS_MESSAGE_TYPE type, string client, string target, string subnet, string guid)
        {
            REDIS_MESSAGE message = new REDIS_MESSAGE(client, target, subnet, type, client, null, null, guid);
            publisher.Respond(message, new MESSAGE_RESPONSE(RESPONSE_TYPE.SERVER_APPROVAL, null));
            Console.WriteLine("{0:HH:mm:ss} sent {1} to {2}", DateTime.Now, type, client);
        }

        static void PrintError(ErrorInfo errorInfo)
        {
            Console.WriteLine("error: {0}", errorInfo.GetErrorMessage());
        }

        static int Ui(string request, int seconds)
        {
            Dictionary<string, PIPE_CLIENT_MESSAGE_TYPE> requests = new Dictionary<string, PIPE_CLIENT_MESSAGE_TYPE>
            {
                { "status", PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_HA_STATUS },
                { "register", PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_REGISTRATION },
                { "unregister", PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_UNREGISTRATION },
                { "disable", PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_HA_DISABLE },
            };
            if (requests.ContainsKey(request) == false)
            {
                Console.Error.WriteLine("REQUEST: status, register, unregister or disable");
                return 2;
            }

            NiwPipe uiPipe = new NiwPipe(PIPE_NAME.HA_UI_PIPE, true, 10);
            uiPipe.OnReceive += bytes =>
            {
                PIPE_CLIENT_MESSAGE message = (PIPE_CLIENT_MESSAGE)new BinaryFormatter().Deserialize(new MemoryStream(bytes));
                HAClientStatus status = message.Data as HAClientStatus;
                if (status != null)
                    Console.WriteLine("{0} State={1} WaitingState={2} ErrInfo={3}", message.Type, status.State, status.WaitingState,
                                      status.ErrInfo == null ? "none" : status.ErrInfo.errorType.ToString());
                else
                    Console.WriteLine("{0} {1}", message.Type, message.Data);
            };

            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, new PIPE_CLIENT_MESSAGE(requests[request]));
            PipeErrCode code = NiwPipe.Send(PIPE_NAME.HA_SERVICE_PIPE, stream.ToArray());
            if (code != PipeErrCode.SUCCESS)
            {
                Console.Error.WriteLine("the service's pipe did not answer: {0}", code);
                return 1;
            }
            Thread.Sleep(seconds * 1000);
            return 0;
        }

        static int Request(string verb, string settingsFile)
        {
            ClientConfigurations config = new ClientConfigurations(settingsFile);
            ERROR_CODE loaded = config.LoadConfiguration(false);
            if (loaded != ERROR_CODE.SUCCESS)
            {
                Console.Error.WriteLine("{0}: {1}", settingsFile, loaded);
                return 1;
            }

            string folder = Path.Combine(HAEnvironment.CLIENT_REQUEST_PATH, HA_SERVICE_TYPE.CLIENT.ToString());
            string name = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            using (FileStream stream = File.Create(name + ".tmp"))
            {
                new BinaryFormatter().Serialize(stream, new FileMessage.RequestToClient { ProcessRequest = verb, ClientConfig = config });
            }
            File.Move(name + ".tmp", name + ".req");

            string response = name + FileInterface.RESPONSE_EXTENSION;
            for (int waited = 0; File.Exists(response) == false; waited += 100)
            {
                if (waited > 120 * 1000)
                {
                    Console.Error.WriteLine("no response");
                    return 1;
                }
                Thread.Sleep(100);
            }
            Thread.Sleep(100);
            Console.WriteLine(File.ReadAllText(response));
            File.Delete(response);
            return 0;
        }

        static int Ssm(int port)
        {
            string serverGuid = Guid.NewGuid().ToString();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("SSM stand-in on 127.0.0.1:{0}, guid {1}", port, serverGuid);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                string method = context.Request.HttpMethod;
                string body = string.Empty;
                if (method == "GET" && path == "/ServerGuid")
                    body = serverGuid;
                else if (method == "POST" && path == "/ServerGuid" && string.IsNullOrEmpty(context.Request.QueryString["guid"]) == false)
                    serverGuid = context.Request.QueryString["guid"];
                else if (!(method == "POST" && path == "/ServerRestart"))
                    context.Response.StatusCode = 404;
                Console.WriteLine("{0:HH:mm:ss} {1} {2} -> {3} {4}", DateTime.Now, method, context.Request.Url.PathAndQuery, context.Response.StatusCode, body);
                using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
                {
                    writer.Write(body);
                }
            }
        }
    }
}
