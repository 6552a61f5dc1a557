/*
 * Holds the client's settings in memory and keeps them in step with one "Name=Value" text file.
 * LoadConfiguration parses the file into a fresh instance, validates that copy when asked, and
 * only then copies it over the held settings; UpdateConfiguration writes the held settings back.
 * Both go through reflection over every public property, so a property added to the class is read,
 * written and copied with no further code. lastText holds the text last read or written, and the
 * watcher that GetInstance starts compares against it so that the class's own writes do not raise
 * OnFileChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using HAUtility.DataDefinition;
using log4net;

namespace HAUtility.Configuration
{
    /// <summary>
    /// The client's settings: one file of "Name=Value" lines in HA home. A change of the file from outside raises OnFileChanged.
    /// </summary>
    [Serializable]
    public class ClientConfigurations
    {
        /// <summary>
        /// Used only by GetInstance; an instance built through the public constructor is separate
        /// and is not watched.
        /// </summary>
        private static ClientConfigurations instance;
        private static readonly object lockInstance = new object();

        [NonSerialized]
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        [NonSerialized]
        private FileSystemWatcher watcher;
        /// <summary>
        /// Text of the last successful load or of the last write; OnWatcherEvent raises nothing
        /// while the file's content equals it.
        /// </summary>
        [NonSerialized]
        private string lastText;
        private readonly string filePath;

        [field: NonSerialized]
        public event Action<WatcherChangeTypes> OnFileChanged;

        public string ClientAddress { get; set; }
        public string ClientNetworkCard { get; set; }
        public string ClientNetworkCardMAC { get; set; }
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public string TargetNetworkCard1 { get; set; }
        public string TargetAddress { get; set; }
        public string TargetSubnet { get; set; }
        public string SSMGuid { get; set; }
        public string FakeActiveSSMGuid { get; set; }
        public bool IsActive { get; set; }
        public bool IsHAEnable { get; set; }
        public bool IsFakeActive { get; set; }
        public int HAStartTimeout { get; set; }

        public ClientConfigurations(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// Creates the instance on the first call but does not load it, so LoadConfiguration must
        /// still be called. Each call also makes sure the watcher runs, so a call after Dispose
        /// starts watching again.
        /// </summary>
        public static ClientConfigurations GetInstance()
        {
            lock (lockInstance)
            {
                if (instance == null)
                {
                    instance = new ClientConfigurations(HAEnvironment.CLIENT_CONFIG_PATH);
                }
                instance.WatchFile();
                return instance;
            }
        }

        /// <summary>
        /// The target values are whole lists joined by HAEnvironment.DELIMITER, as Validate splits
        /// them; these methods pass them through unchanged.
        /// </summary>
        public string GetAllTargetNetworCard() { return TargetNetworkCard1; }
        public string GetAllTargetAddress() { return TargetAddress; }
        public string GetAllTargetSubnet() { return TargetSubnet; }
        public void SetAllTargetAddress(string targetAddress) { TargetAddress = targetAddress; }
        public void SetAllTargetSubnet(string targetSubnet) { TargetSubnet = targetSubnet; }

        /// <summary>
        /// Reads the file. With validation, settings that fail it are refused and the ones held stay.
        /// </summary>
        public ERROR_CODE LoadConfiguration(bool validation)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            string text;
            try
            {
                text = File.ReadAllText(filePath);
            }
            catch (Exception e)
            {
                log.Error(string.Format("[ClientConfigurations] LoadConfiguration : Exception - {0}", e.Message));
                return ERROR_CODE.CONFIG_FILE_NOT_FOUND;
            }

            // Blank lines are dropped, a line without '=' or starting with it is ignored, and a
            // repeated name keeps its last value; for "ServerPort = 6379 " the key is "ServerPort"
            // and the value is "6379".
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int index = line.IndexOf('=');
                if (index > 0)
                {
                    values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }

            // A separate instance, so that a failed validation leaves the held settings untouched.
            // A property with no line in the file keeps its default here (null, 0 or false), and
            // SetConfigData later copies that default over the held value.
            ClientConfigurations loaded = new ClientConfigurations(filePath);
            foreach (PropertyInfo property in typeof(ClientConfigurations).GetProperties())
            {
                string value;
                if (values.TryGetValue(property.Name, out value) == false)
                {
                    continue;
                }
                try
                {
                    // Strings are taken as written, so "Name=" gives an empty string rather than
                    // null; int and bool go through Convert.ChangeType, which accepts "True" or
                    // "false" for a bool.
                    property.SetValue(loaded, property.PropertyType == typeof(string) ? value : Convert.ChangeType(value, property.PropertyType));
                }
                catch (FormatException)
                {
                    log.Error(string.Format("[ClientConfigurations] LoadConfiguration : {0} has an invalid value({1})", property.Name, value));
                    if (validation)
                    {
                        // Without validation the bad value is only logged and the property keeps
                        // its default; with validation an int property such as ServerPort reports
                        // CONFIG_INVALID_PORT, and any other type, a bool for example, reports
                        // CONFIG_INVALID_ADDRESS.
                        return property.PropertyType == typeof(int) ? ERROR_CODE.CONFIG_INVALID_PORT : ERROR_CODE.CONFIG_INVALID_ADDRESS;
                    }
                }
            }

            if (validation)
            {
                ERROR_CODE result = loaded.Validate();
                if (result != ERROR_CODE.SUCCESS)
                {
                    return result;
                }
            }

            SetConfigData(loaded);
            // Remembered so that a later watcher event on unchanged content raises nothing.
            lastText = text;
            return ERROR_CODE.SUCCESS;
        }

        /// <summary>
        /// Writes the settings held to the file, after validating them when asked.
        /// </summary>
        public ERROR_CODE UpdateConfiguration(bool validation)
        {
            if (validation)
            {
                ERROR_CODE result = Validate();
                if (result != ERROR_CODE.SUCCESS)
                {
                    log.Error(string.Format("[ClientConfigurations] UpdateConfiguration : validation failed - {0}", result));
                    return result;
                }
            }

            StringBuilder text = new StringBuilder();
            foreach (PropertyInfo property in typeof(ClientConfigurations).GetProperties())
            {
                // One line per public property in reflection order; a null string is written as
                // "Name=" and reads back as an empty string, and a bool is written as "True" or
                // "False".
                text.AppendLine(property.Name + "=" + property.GetValue(this));
            }

            try
            {
                // written whole under another name first, so that the file is never seen half written
                lastText = text.ToString();
                File.WriteAllText(filePath + ".new", lastText);
                // File.Replace swaps the finished file into place; an exception from either step
                // is logged and returned as CONFIG_FILE_WRITE_FAILED.
                File.Replace(filePath + ".new", filePath, null);
            }
            catch (Exception e)
            {
                log.Error(string.Format("[ClientConfigurations] UpdateConfiguration : Exception - {0}", e.Message));
                return ERROR_CODE.CONFIG_FILE_WRITE_FAILED;
            }
            return ERROR_CODE.SUCCESS;
        }

        public void SetConfigData(ClientConfigurations config)
        {
            foreach (PropertyInfo property in typeof(ClientConfigurations).GetProperties())
            {
                // Copies every public property, targets and flags included; config must not be
                // null.
                property.SetValue(this, property.GetValue(config));
            }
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

        private ERROR_CODE Validate()
        {
            // Only ClientAddress and ServerAddress are required, and both must be dotted IPv4;
            // TargetNetworkCard1 and the GUID fields are not checked.
            if (IsAddress(ClientAddress) == false || IsAddress(ServerAddress) == false)
            {
                return ERROR_CODE.CONFIG_INVALID_ADDRESS;
            }
            if (ServerPort <= 0 || ServerPort > 65535)
            {
                return ERROR_CODE.CONFIG_INVALID_PORT;
            }
            if ((string.IsNullOrEmpty(TargetAddress) == false && TargetAddress.Split(HAEnvironment.DELIMITER[0]).All(IsAddress) == false)
                || (string.IsNullOrEmpty(TargetSubnet) == false && TargetSubnet.Split(HAEnvironment.DELIMITER[0]).All(IsAddress) == false))
            {
                return ERROR_CODE.CONFIG_INVALID_TARGET;
            }
            return ERROR_CODE.SUCCESS;
        }

        private static bool IsAddress(string address)
        {
            IPAddress parsed;
            // The four-part check rejects forms that IPAddress.TryParse accepts, such as "10.1" or
            // "::1".
            return address != null && address.Split('.').Length == 4 && IPAddress.TryParse(address, out parsed);
        }

        private void WatchFile()
        {
            if (watcher != null)
            {
                return;
            }
            // The watcher is on the folder, filtered to the file's name, so only events on this
            // one file arrive.
            watcher = new FileSystemWatcher(Path.GetDirectoryName(filePath), Path.GetFileName(filePath));
            watcher.Changed += OnWatcherEvent;
            watcher.Created += OnWatcherEvent;
            watcher.Deleted += OnWatcherEvent;
            watcher.Renamed += OnWatcherEvent;
            watcher.EnableRaisingEvents = true;
        }

        private void OnWatcherEvent(object sender, FileSystemEventArgs e)
        {
            // a write of this class, seen again, is no change
            if (e.ChangeType != WatcherChangeTypes.Deleted)
            {
                try
                {
                    // Runs on a watcher thread. A file still locked by its writer throws
                    // IOException, which is swallowed so that the event is raised anyway; a
                    // deletion is always raised.
                    if (File.ReadAllText(filePath) == lastText)
                    {
                        return;
                    }
                }
                catch (IOException)
                {
                }
            }

            if (OnFileChanged != null)
            {
                OnFileChanged(e.ChangeType);
            }
        }
    }
}
