/*
 * Shared codes and shapes of the HA messages: error codes, module and client states, Redis
 * channels and message kinds, pipe message kinds, and the callback delegates that carry them.
 */
namespace HAUtility.DataDefinition
{
    public enum ERROR_CODE
    {
        /// <summary>
        /// Values from SUCCESS on are numbered in order; LangManager turns a code into text by its
        /// name, so renaming a member changes the message shown.
        /// </summary>
        SUCCESS = 0,
        START_NIC_MONITOR_THREAD_EXCEPTION,
        SERVER_DISCONNECT_CLIENT_NETWORKCARD_DOWN,
        SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID,
        SERVER_DISCONNECT_SERVER_DOWN,
        SERVER_DISCONNECT_SERVER_RESPONSE_TIMEOUT,
        START_REDIS_MESSAGE_HANDLER_FAILED,
        REDIS_CONNECTION_FAILED,
        REDIS_RECEPTION_FAILED,
        REDIS_SERVER_NO_RESPONSE,
        TARGET_IP_ADD_FAILED,
        TARGET_IP_REMOVED_FAILED,
        TARGET_SERVICE_DOWN,
        CLIENT_ENABLE_FAILED_UNCONDITIONAL,
        CLIENT_INVALID_REQUEST_ERROR,
        FAILURE_OF_SEND_DATA,
        CONFIG_FILE_NOT_FOUND,
        CONFIG_FILE_WRITE_FAILED,
        CONFIG_INVALID_ADDRESS,
        CONFIG_INVALID_PORT,
        CONFIG_INVALID_TARGET,
        /// <summary>
        /// These three carry explicit numbers, apart from the run above.
        /// </summary>
        E1004 = 1004,
        E1005 = 1005,
        E1006 = 1006,
    }

    public enum ErrorMessageType
    {
        WARNING,
        ERROR,
    }

    /// <summary>
    /// One status for both handler generations: each name of HAClientControlHandler equals the matching name of RedisMessageHandler.
    /// </summary>
    public enum ModuleStatus
    {
        STOP_JOB_COMPLETED,
        PENDING_START,
        RUNNING,
        PENDING_STOP,
        ERROR,
        RESTART,

        /// <summary>
        /// Each alias shares the value of the name it equals, so the two names compare equal and
        /// ToString may print either of them.
        /// </summary>
        Stopped = STOP_JOB_COMPLETED,
        Starting = PENDING_START,
        Started = RUNNING,
        Stopping = PENDING_STOP,
        Error = ERROR,
    }

    public enum REDIS_CHANNEL
    {
        /// <summary>
        /// HASockClient passes the member's name to RedisConnector.Channel, so renaming a member
        /// changes the name it is given.
        /// </summary>
        CLIENT_TO_SERVER,
        SERVER_TO_CLIENT,
    }

    public enum REDIS_MESSAGE_TYPE
    {
        REGISTER_ACTIVE,
        REGISTER_PASSIVE,
        UNREGISTER,
        STATUS_CHANGED,
        ACTIVE_HEARTBEAT,
        STANDBY_HEARTBEAT,
        FAKE_ACTIVE_HEARTBEAT,
        ENABLE,
        STANDBY,
        UNREGISTERED,
        FAKE_ACTIVE,
        FAKE_STANBY,

        /// <summary>
        /// An alias with the same value as FAKE_ACTIVE_HEARTBEAT, not a separate message kind.
        /// </summary>
        ACTIVE_FAKE_HEARTBEAT = FAKE_ACTIVE_HEARTBEAT,
    }

    public enum RESPONSE_TYPE
    {
        NORMAL,
        WAITING,
        SERVER_APPROVAL,
        SERVER_ERROR,
    }

    public enum PIPE_CLIENT_MESSAGE_TYPE
    {
        SERVICE_TARGET_SERVICE_FILELIST_CHANGED,
        SERVICE_PROGRESS_UPDATE,
        SERVICE_NOTIFY_CONFIGURATION_UPDATED,
        SERVICE_NOTIFY_STATUS_UPDATED,
        UI_REQUEST_REGISTRATION,
        UI_REQUEST_UNREGISTRATION,
        UI_REQUEST_HA_STATUS,
        UI_REQUEST_HA_DEVICE_LIST,
        UI_REQUEST_HA_DISABLE,
    }

    public enum HAClientState
    {
        INIT,
        DISABLE,
        WAITING,
        PENDING_REGISTERED,
        ACTIVE_REGISTERED,
        STANDBY_REGISTERED,
        FAKEACTIVE_REGISTERED,
    }

    public enum HAClientDisableMode
    {
        NOT_DEFINED,
    }

    public enum HA_SERVICE_TYPE
    {
        CLIENT,
    }

    public delegate void ErrorCallback(ErrorInfo errorInfo);

    /// <summary>
    /// HASockClient calls it with the whole message and its full length.
    /// </summary>
    public delegate void deleOnReceived(byte[] message, int length);

    public delegate void OnReceiveMessage(REDIS_MESSAGE message);
}
