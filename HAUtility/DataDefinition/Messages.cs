/*
 * Messages and status objects passed between the HA components, all marked serializable so that
 * BinaryFormatter can write them. ErrorInfo carries an error code with optional text,
 * REDIS_MESSAGE a client request or report together with its response slot, and HAClientStatus the
 * client's one shared state.
 */
using System;
using HAUtility.LangLib;

namespace HAUtility.DataDefinition
{
    [Serializable]
    public class ErrorInfo : ICloneable
    {
        public ERROR_CODE errorType;
        public ErrorMessageType messageType;
        public string message;

        public ErrorInfo(ERROR_CODE errorType, ErrorMessageType messageType = ErrorMessageType.ERROR, string message = null)
        {
            this.errorType = errorType;
            this.messageType = messageType;
            this.message = message;
        }

        public string GetErrorMessage()
        {
            // The text is the code's name from LangManager; REDIS_CONNECTION_FAILED with message
            // "timeout" gives "REDIS_CONNECTION_FAILED - timeout", and with no message just the
            // name.
            string text = LangManager.TransLanguage((int)errorType);
            return string.IsNullOrEmpty(message) ? text : text + " - " + message;
        }

        public object Clone()
        {
            // A shallow copy; every field is an enum or a string, so the copy shares nothing that
            // can change.
            return MemberwiseClone();
        }
    }

    [Serializable]
    public class MESSAGE_RESPONSE
    {
        public RESPONSE_TYPE ResponseType { get; set; }
        public object ResponseMessage { get; set; }

        public MESSAGE_RESPONSE(RESPONSE_TYPE responseType, object responseMessage)
        {
            ResponseType = responseType;
            ResponseMessage = responseMessage;
        }
    }

    /// <summary>
    /// A message between a client and the HA server; ServiceAddress and ServiceSubnet carry the target.
    /// </summary>
    [Serializable]
    public class REDIS_MESSAGE
    {
        /// <summary>
        /// Identity fields are set only through the constructor; MessageResponse alone may be
        /// replaced, and it starts as NORMAL with no payload.
        /// </summary>
        public string Id { get; private set; }
        public string ServiceAddress { get; private set; }
        public string ServiceSubnet { get; private set; }
        public REDIS_MESSAGE_TYPE MessageType { get; private set; }
        public string ClientAddress { get; private set; }
        public string RedisAddress { get; private set; }
        public string ClientNetworkCardMAC { get; private set; }
        public string SSMGuid { get; private set; }
        public MESSAGE_RESPONSE MessageResponse { get; set; }

        public REDIS_MESSAGE(string id, string serviceAddress, string serviceSubnet, REDIS_MESSAGE_TYPE messageType,
                             string clientAddress, string redisAddress, string clientNetworkCardMAC, string ssmGuid)
        {
            Id = id;
            ServiceAddress = serviceAddress;
            ServiceSubnet = serviceSubnet;
            MessageType = messageType;
            ClientAddress = clientAddress;
            RedisAddress = redisAddress;
            ClientNetworkCardMAC = clientNetworkCardMAC;
            SSMGuid = ssmGuid;
            MessageResponse = new MESSAGE_RESPONSE(RESPONSE_TYPE.NORMAL, null);
        }
    }

    [Serializable]
    public class PIPE_CLIENT_MESSAGE
    {
        public PIPE_CLIENT_MESSAGE_TYPE Type { get; private set; }
        public object Data { get; private set; }

        public PIPE_CLIENT_MESSAGE(PIPE_CLIENT_MESSAGE_TYPE type, object data = null)
        {
            Type = type;
            Data = data;
        }
    }

    /// <summary>
    /// The client's state, sent to the UI. A new state keeps the one before it in OldState.
    /// </summary>
    [Serializable]
    public class HAClientStatus
    {
        /// <summary>
        /// One shared instance; the field is static, so it is not part of a serialized copy.
        /// </summary>
        private static readonly HAClientStatus instance = new HAClientStatus();

        /// <summary>
        /// Starts at DISABLE, while OldState starts at the enum's first member, INIT.
        /// </summary>
        private HAClientState state = HAClientState.DISABLE;

        public static HAClientStatus GetInstance()
        {
            return instance;
        }

        public HAClientState State
        {
            get { return state; }
            set
            {
                // Recorded on every set, even when the value does not change, so setting
                // ACTIVE_REGISTERED twice makes OldState ACTIVE_REGISTERED.
                OldState = state;
                state = value;
            }
        }

        public HAClientState OldState { get; private set; }
        public HAClientState WaitingState { get; private set; }
        public ErrorInfo ErrInfo { get; set; }

        public void SetWaitingState(HAClientState waitingState)
        {
            // OldState becomes the state held before the call: from ACTIVE_REGISTERED,
            // SetWaitingState(STANDBY_REGISTERED) leaves State WAITING, OldState ACTIVE_REGISTERED
            // and WaitingState STANDBY_REGISTERED.
            WaitingState = waitingState;
            State = HAClientState.WAITING;
        }
    }
}
