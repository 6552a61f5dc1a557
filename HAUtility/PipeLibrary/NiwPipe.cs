/*
 * Moves byte messages between local processes over named pipes, each called after its PIPE_NAME.
 * Send connects as a write-only client, writes the whole message and closes. A server's background
 * thread, started by the constructor, accepts one connection at a time, reads until the sender
 * closes, and passes the bytes to OnReceive.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using log4net;

namespace PipeLibrary
{
    public enum PIPE_NAME
    {
        HA_SERVICE_PIPE,
        HA_UI_PIPE,
    }

    public enum PipeErrCode
    {
        SUCCESS = 0,
        CONNECT_TIMEOUT,
        WRITE_FAILED,
    }

    /// <summary>
    /// A named pipe, named after its PIPE_NAME, that carries one message a connection.
    /// </summary>
    public class NiwPipe
    {
        /// <summary>
        /// Milliseconds that Send waits for a server instance to accept it before giving up.
        /// </summary>
        private const int CONNECT_TIMEOUT = 20;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly PIPE_NAME pipeName;
        private readonly int maxInstances;

        public delegate void ByteHandler(byte[] message);

        public event ByteHandler OnReceive;

        /// <summary>
        /// A server serves the pipe until the process ends and raises OnReceive once for each message.
        /// </summary>
        public NiwPipe(PIPE_NAME pipeName, bool isServer, int maxInstances)
        {
            this.pipeName = pipeName;
            this.maxInstances = maxInstances;
            if (isServer)
            {
                Thread serverThread = new Thread(Serve);
                serverThread.IsBackground = true;
                serverThread.Start();
            }
        }

        public static PipeErrCode Send(PIPE_NAME pipeName, byte[] message)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName.ToString(), PipeDirection.Out))
            {
                try
                {
                    // Every exception from Connect, whatever its cause, is returned as
                    // CONNECT_TIMEOUT.
                    client.Connect(CONNECT_TIMEOUT);
                }
                catch (Exception)
                {
                    return PipeErrCode.CONNECT_TIMEOUT;
                }
                try
                {
                    // Only IOException maps to WRITE_FAILED; other exceptions, such as one from a
                    // null message, reach the caller. Leaving the using block closes the pipe, and
                    // that is what ends the server's read.
                    client.Write(message, 0, message.Length);
                    client.Flush();
                }
                catch (IOException)
                {
                    return PipeErrCode.WRITE_FAILED;
                }
            }
            return PipeErrCode.SUCCESS;
        }

        private void Serve()
        {
            while (true)
            {
                try
                {
                    using (NamedPipeServerStream server = new NamedPipeServerStream(pipeName.ToString(), PipeDirection.In, maxInstances))
                    {
                        server.WaitForConnection();
                        MemoryStream message = new MemoryStream();
                        // CopyTo returns only when the sender closes its end, so one connection is
                        // one message. A connection that wrote nothing is dropped by the length
                        // check below.
                        server.CopyTo(message);
                        if (OnReceive != null && message.Length > 0)
                        {
                            // OnReceive runs on this thread, and no instance of this server waits
                            // while it runs. So a Send made during a slow handler can fail after
                            // 20 ms.
                            OnReceive(message.ToArray());
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures are logged and retried after 100 ms, so the thread never ends. An
                    // error that persists is logged about ten times a second.
                    log.Error(string.Format("[NiwPipe] Serve : {0} Exception - {1}", pipeName, e.Message));
                    Thread.Sleep(100);
                }
            }
        }
    }
}
