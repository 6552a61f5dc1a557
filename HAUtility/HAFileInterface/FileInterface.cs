/*
 * Lets another process hand requests to a service through files. Start creates the service's
 * request folder, watches it for new or renamed "*.req" files, and also queues the ones already
 * there. Each file is deserialized on a pool thread, deleted and passed to the callback, and the
 * receiver answers by calling Response with the request's path.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using HAUtility.Configuration;
using HAUtility.DataDefinition;
using log4net;

namespace HAUtility.HAFileInterface
{
    public class FileMessage
    {
        /// <summary>
        /// A request of the manager to the client service.
        /// </summary>
        [Serializable]
        public class RequestToClient
        {
            public string ProcessRequest { get; set; }
            /// <summary>
            /// ClientConfigurations is serializable; its watcher, last text and change event are
            /// left out of the payload, while its file path is kept.
            /// </summary>
            public ClientConfigurations ClientConfig { get; set; }
        }
    }

    public class RequestFileInfo
    {
        /// <summary>
        /// Full path of the request file, the value that Response expects.
        /// </summary>
        public string FileName { get; set; }
        public object Data { get; set; }
    }

    /// <summary>
    /// Takes requests as files: a request is a BinaryFormatter message in a "*.req" file of the service's request folder under HA home;
    /// its response is the ERROR_CODE written to the file of the same name ending in ".res".
    /// </summary>
    public class FileInterface
    {
        public const string REQUEST_FILTER = "*.req";
        public const string RESPONSE_EXTENSION = ".res";

        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly Action<RequestFileInfo> onRequest;
        private readonly object lockRequest = new object();
        private FileSystemWatcher watcher;

        public string RequestFolder { get; private set; }

        public FileInterface(HA_SERVICE_TYPE serviceType, Action<RequestFileInfo> onRequest)
        {
            this.onRequest = onRequest;
            RequestFolder = Path.Combine(HAEnvironment.CLIENT_REQUEST_PATH, serviceType.ToString());
        }

        public void Start()
        {
            Directory.CreateDirectory(RequestFolder);
            watcher = new FileSystemWatcher(RequestFolder, REQUEST_FILTER);
            // The handlers only queue work, so the watcher's thread is not held; Renamed catches a
            // request written under another name and then renamed to .req.
            watcher.Created += (sender, e) => ThreadPool.QueueUserWorkItem(state => Process(e.FullPath));
            watcher.Renamed += (sender, e) => ThreadPool.QueueUserWorkItem(state => Process(e.FullPath));
            watcher.EnableRaisingEvents = true;

            // Requests left from before Start are processed too; a file seen by both the watcher
            // and this scan is handled once, because the second Process finds it gone.
            foreach (string requestFile in Directory.GetFiles(RequestFolder, REQUEST_FILTER))
            {
                string path = requestFile;
                ThreadPool.QueueUserWorkItem(state => Process(path));
            }
        }

        public void Response(string requestFile, ERROR_CODE errorCode)
        {
            // For "...\CLIENT\42.req" the answer goes to "42.res" beside it and holds the code's
            // name, such as "SUCCESS".
            File.WriteAllText(Path.ChangeExtension(requestFile, RESPONSE_EXTENSION), errorCode.ToString());
        }

        public void Dispose()
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                watcher = null;
            }
        }

        private void Process(string requestFile)
        {
            // One request at a time, the callback included.
            lock (lockRequest)
            {
                object data;
                try
                {
                    if (File.Exists(requestFile) == false)
                    {
                        return;
                    }
                    using (FileStream stream = File.OpenRead(requestFile))
                    {
                        data = new BinaryFormatter().Deserialize(stream);
                    }
                    // Deleted once read and before the callback; if reading or deserializing
                    // throws, the error is logged and the file stays where it is.
                    File.Delete(requestFile);
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[FileInterface] Process : {0} Exception - {1}", requestFile, e.Message));
                    return;
                }
                onRequest(new RequestFileInfo { FileName = requestFile, Data = data });
            }
        }
    }
}
