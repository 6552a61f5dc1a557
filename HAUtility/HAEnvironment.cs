/*
 * Fixes the HA home folder and the file, folder and command names that the components use under
 * it. Every path is built once, when the class is first used.
 */
using System;
using System.IO;
using System.Reflection;

namespace HAUtility
{
    /// <summary>
    /// HA home and the files under it. HA home is the environment variable HA_HOME_PATH, else the folder of the exe.
    /// </summary>
    public static class HAEnvironment
    {
        /// <summary>
        /// An unset or empty HA_HOME_PATH falls back to the entry executable's folder, and to this
        /// library's folder when there is no entry assembly. The value is read once, so later
        /// changes to the variable are not seen.
        /// </summary>
        public static readonly string HA_HOME_PATH = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HA_HOME_PATH"))
            ? Path.GetDirectoryName(Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().Location : typeof(HAEnvironment).Assembly.Location)
            : Environment.GetEnvironmentVariable("HA_HOME_PATH");

        // seconds
        public const int HA_START_TIMEOUT = 30;
        public const int MODULE_CHANGE_STATUS_TIMEOUT_MAX_COUNT = 10;
        public const string DELIMITER = ",";

        /// <summary>
        /// The settings file that ClientConfigurations.GetInstance reads and watches.
        /// </summary>
        public static readonly string CLIENT_CONFIG_PATH = Path.Combine(HA_HOME_PATH, "ClientConfig.ini");
        /// <summary>
        /// FileInterface adds the service type as a subfolder, for example Request\CLIENT.
        /// </summary>
        public static readonly string CLIENT_REQUEST_PATH = Path.Combine(HA_HOME_PATH, "Request");
        public static readonly string LOGIN_STATUS_FILE_PATH = Path.Combine(HA_HOME_PATH, "LoginStatus");
        /// <summary>
        /// A bare file name; no folder is joined to it here.
        /// </summary>
        public const string CLIENT_COMPLETE_REGISTRATION_FILENAME = "Registered";
        public static readonly string CLIENT_FAKEACTIVE_STATE_FILEPATH = Path.Combine(HA_HOME_PATH, "FakeActive");
        public static readonly string MEDIAGATE_CONFIG_INI = Path.Combine(HA_HOME_PATH, "MediaGate.ini");
        public static readonly string RECORDINGSERVER_CLIENTINFO_INI = Path.Combine(HA_HOME_PATH, "RecordingServerClientInfo.ini");
        public static readonly string RECORDINGSERVER_FOLDER = Path.Combine(HA_HOME_PATH, "Data", "RecordingServer");
        public static readonly string NETI_WARE_FOLDER = Path.Combine(HA_HOME_PATH, "Data", "NetiWare");
        public static readonly string LOAD_FILE_CONFIGURATION_PATH_X64 = Path.Combine(HA_HOME_PATH, "FileLoadConfiguration.ini");
        public static readonly string LOAD_FILE_CONFIGURATION_PATH_X86 = Path.Combine(HA_HOME_PATH, "FileLoadConfiguration_x86.ini");
        public static readonly string LOAD_FILE_CONFIGURATION_PATH_NIW_X64 = Path.Combine(HA_HOME_PATH, "FileLoadConfigurationNIW.ini");
        public static readonly string LOAD_FILE_CONFIGURATION_PATH_NIW_X86 = Path.Combine(HA_HOME_PATH, "FileLoadConfigurationNIW_x86.ini");
        public static readonly string CLIENT_TARGETSERVICE_PATH = Path.Combine(HA_HOME_PATH, "TargetService.ini");

        // commands of a target service folder, one for each step
        public const string TARGET_INITIALIZATION_COMMAND = "Initialization.cmd";
        public const string TARGET_START_COMMAND = "Start.cmd";
        public const string TARGET_STOP_COMMAND = "Stop.cmd";
        public const string TARGET_TERMINATION_COMMAND = "Termination.cmd";
        public const string TARGET_SERVICES_START_COMMAND = "StartServices.cmd";
        public const string TARGET_SERVICES_STOP_COMMAND = "StopServices.cmd";
    }
}
