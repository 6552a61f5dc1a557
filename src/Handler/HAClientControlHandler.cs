/*
 * Keeps one client connection through the HASockClient base, tracks its lifecycle in a
 * ModuleStatus, and sends registration, unregistration and heartbeat requests as
 * BinaryFormatter-serialized REDIS_MESSAGE objects. SetRedisAddress or Start with arguments stores
 * the endpoint and identity fields. Start connects through base.Connect and sets Status to Started
 * or Error. The Request methods try to reconnect when not started, while the heartbeat methods
 * only report an error, and Stop disconnects and resets the probe flag. Status and the
 * server-alive flag each sit behind their own lock, and lockServerStatus lets only one
 * IsServerAlive probe run at a time.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

using HAUtility;
using HAUtility.DataDefinition;
using HAUtility.Network;
using DataDefinition = HAUtility.DataDefinition;


using log4net;

namespace HAClientService.Handler
{
    class HAClientControlHandler : HASockClient
    {
        /// <summary>
        /// One logger per declaring type, found by reflection so the line can be copied into other
        /// classes unchanged.
        /// </summary>
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The address, port and card MAC fields, with SSMGuid, are copied into every outgoing
        /// REDIS_MESSAGE, so they must be set by SetRedisAddress or Start before any request is
        /// sent.
        /// </summary>
        private string redisAddress;
        private int redisPort;
        private string clientAddress;
        private string clientNetworkCardMAC;
        /// <summary>
        /// SetRedisAddress keeps the earlier value when given null or empty, but Start with
        /// arguments overwrites it unconditionally, even with null.
        /// </summary>
        public string SSMGuid;
        private Timer CheckModulesStatusTimer;

        /// <summary>
        /// lockStatus guards _status only; lockServerStatus makes concurrent IsServerAlive callers
        /// wait, so only one connect probe runs at a time.
        /// </summary>
        private object lockStatus = new object();
        private object lockServerStatus = new object();

        private ModuleStatus _status { get; set; }
        public ModuleStatus Status
        {
            get { lock (lockStatus) { return _status; } }
            set { lock (lockStatus) { _status = value; } }
        }
        /// <summary>
        /// Read-only twin of Status under the same lock; the timer callback reads it.
        /// </summary>
        public ModuleStatus GetStatus
        {
            get { lock (lockStatus) {  return _status; } }
        }

        int timeoutCount = 0;

        /// <summary>
        /// Cached probe result: once true, IsServerAlive stops connecting and returns true until
        /// Stop sets it back to false.
        /// </summary>
        bool isServerAlive = false;
        private object isServerAliveLocker = new object();
        private bool IsServerAliveStatus
        {
            get
            {
                lock (isServerAliveLocker)
                {
                    return isServerAlive; 
                }          
            }
            set
            {
                lock (isServerAliveLocker)
                {
                    isServerAlive = value; 
                }
            }
        }
        private Timer CheckServerTimer;

        /// <summary>
        /// Record the parameters of the last probe that reached the connect step; testTimeout
        /// starts at HAEnvironment.HA_START_TIMEOUT until a probe overwrites it.
        /// </summary>
        string testClientAddress = "";
        string testRedisAddress = "";
        string testClientNetworkCardMAC = "";
        long testTimeout = HAEnvironment.HA_START_TIMEOUT;
        int testRedisPort;
        

        public HAClientControlHandler(
              DataDefinition.deleOnReceived onReceiveMessage
            , DataDefinition.ErrorCallback onErrorStatus
        )
            : base("0.0.0.0", 0, onReceiveMessage, onErrorStatus)
        {
            // Starting in Stopped makes an early Stop a logged no-op and lets the timer callback
            // call Start.
            this.Status = ModuleStatus.Stopped;
            IsServerAliveStatus = false;
        }
        #region HAClientService's Methods

        /// <summary>
        /// Reports only the base socket state, not Status, so it can be true while Status says
        /// Error.
        /// </summary>
        public bool IsRedisModulesStarted()
        {
            return IsConnected();
        }

        /// <summary>
        /// Connects only while the cached flag is false. For example, a first call that connects
        /// returns true, and a second call returns the cached true without touching the network.
        /// timeout is stored but not passed to Connect. If Connect throws, the exception is logged
        /// and the flag stays false.
        /// </summary>
        public bool IsServerAlive(string clientAddress, string redisAddress, int redisPort, string clientNetworkCardMAC, long timeout)
        {
            lock (lockServerStatus)
            {
                try
                {
                    if (!IsServerAliveStatus)
                    {
                        this.testClientAddress = clientAddress;
                        this.testRedisAddress = redisAddress;
                        this.testRedisPort = redisPort;
                        this.testClientNetworkCardMAC = clientNetworkCardMAC;
                        this.testTimeout = timeout;

                        try
                        {
                            IsServerAliveStatus = base.Connect(redisAddress, redisPort);
                        }
                        catch (Exception ex)
                        {
                            log.Error(String.Format("[m_HACtrlHanlder] CanStart : Exception - {0} \n {1}", ex.Message, ex.StackTrace));
                        }

                    }
                }
                catch (Exception)
                {
                    log.Debug(String.Format("[m_HACtrlHanlder] Server Connection Check Timer Start Error!!!!"));
                }

                // Logged on every call, including cache hits, so the log shows each probe's final
                // answer.
                log.Debug(String.Format("[m_HACtrlHanlder] CanStart : Check Server Connection...{0}", IsServerAliveStatus.ToString()));

                return IsServerAliveStatus;
            }
        }

        /// <summary>
        /// Timer callback: any state other than Started or Starting, such as Error or Stopped,
        /// triggers the parameterless Start with the stored endpoint.
        /// </summary>
        void OnCheckServerAliveTimer(object obj)
        {
            if(GetStatus != ModuleStatus.Started && GetStatus != ModuleStatus.Starting)
            {
                Start();
            }     
        }

        /// <summary>
        /// Same result as IsServerAlive, including its cache.
        /// </summary>
        public bool CheckServerConnection(string clientAddress, string redisAddress, int redisPort, string clientNetworkCardMAC, long timeout)
        {
            return IsServerAlive(clientAddress, redisAddress, redisPort, clientNetworkCardMAC, timeout);
        }

        /// <summary>
        /// Uses the stored fields, so SetRedisAddress or an earlier Start with arguments must run
        /// first; otherwise the address is null and the port 0.
        /// </summary>
        public bool Start()
        {
            return Start(clientAddress, redisAddress, redisPort, clientNetworkCardMAC, SSMGuid);
        }

        /// <summary>
        /// Stores the endpoint without connecting; the next parameterless Start or request uses it.
        /// </summary>
        public void SetRedisAddress(string clientAddress, string redisAddress, int redisPort, string clientNetworkCardMAC, string ssmGuid)
        {
            this.clientAddress = clientAddress;
            this.redisAddress = redisAddress;
            this.redisPort = redisPort;
            this.clientNetworkCardMAC = clientNetworkCardMAC;

            if(!string.IsNullOrEmpty(ssmGuid))
                SSMGuid = ssmGuid;
        }

        /// <summary>
        /// When already connected, the status is set to Started and false is returned, so false
        /// alone does not mean the connect failed.
        /// </summary>
        public bool Start(string clientAddress, string redisAddress, int redisPort, string clientNetworkCardMAC, string ssmGuid)
        {
            bool result = false;
            try
            {
                if (IsRedisModulesStarted())
                {
                    this.log.Debug(String.Format("[m_HACtrlHanlder] Start : Already Started"));
                    this.UpdateFinalStatus(ModuleStatus.Started);

                    return result;
                }

                // Set before connecting so the timer callback, which skips Starting, does not
                // start a second attempt meanwhile.
                this.Status = ModuleStatus.Starting;

                // Fields are overwritten before Connect, so a failed attempt still leaves the new
                // endpoint for later retries.
                this.clientAddress = clientAddress;
                this.redisAddress = redisAddress;
                this.redisPort = redisPort;
                this.clientNetworkCardMAC = clientNetworkCardMAC;
                this.SSMGuid = ssmGuid;

                this.log.Debug(String.Format("[m_HACtrlHanlder] Start : Create Object RedisPublisher - {0}, redisPort - {1}", redisAddress, redisPort));
                if (base.Connect(redisAddress, redisPort))
                {
                    this.UpdateFinalStatus(ModuleStatus.Started);

                    result = true;
                }
                else
                {
                    this.UpdateFinalStatus(ModuleStatus.Error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from Connect or logging land here and leave the module in Error,
                // which the timer callback treats as a cue to restart.
                this.Status = ModuleStatus.Error;
                this.log.Error(String.Format("[m_HACtrlHanlder] Start : Occur Exception {0}", ex.Message));
            }
            return result;
        }

        /// <summary>
        /// Stopping is set before Disconnect, so a second Stop during shutdown returns at the first
        /// check.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (this.Status == ModuleStatus.Stopping || this.Status == ModuleStatus.Stopped)
                {
                    this.log.Debug(String.Format("[m_HACtrlHanlder] Stop : m_HACtrlHanlder is already on Stop"));
                    return;
                }
                this.Status = ModuleStatus.Stopping;

                base.Disconnect();
                this.UpdateFinalStatus(ModuleStatus.Stopped);

                // Clearing the flag makes the next IsServerAlive call probe the server again
                // instead of returning the cached true.
                IsServerAliveStatus = false;
                if (CheckServerTimer != null)
                {
                    CheckServerTimer.Dispose();
                    CheckServerTimer = null;
                }
            }
            catch (Exception ex)
            {
                this.Status = ModuleStatus.Error;
                this.log.Error(String.Format("[m_HACtrlHanlder] Stop : Exception - {0}", ex.Message));
            }
        }

        /// <summary>
        /// Writes messageResponse into the caller's message object before serializing, so the
        /// caller sees the change after the call. A null message returns false without sending;
        /// otherwise base.Send's result is returned.
        /// </summary>
        public bool Respond(REDIS_MESSAGE received_redis_message, MESSAGE_RESPONSE messageResponse)
        {
            if (received_redis_message == null)
            {
                return false;
            }

            received_redis_message.MessageResponse = messageResponse;

            BinaryFormatter outbinaryFormatter = new BinaryFormatter();
            MemoryStream outMemoryStream = new MemoryStream();
            outbinaryFormatter.Serialize(outMemoryStream, received_redis_message);

            outMemoryStream.Position = 0;

            return base.Send(outMemoryStream.ToArray());
        }

        /// <summary>
        /// Sends the received message back as is, with whatever MessageResponse it already holds.
        /// </summary>
        public bool Respond(REDIS_MESSAGE received_redis_message)
        {
            if (received_redis_message == null)
            {
                return false;
            }

            BinaryFormatter outbinaryFormatter = new BinaryFormatter();
            MemoryStream outMemoryStream = new MemoryStream();
            outbinaryFormatter.Serialize(outMemoryStream, received_redis_message);

            outMemoryStream.Position = 0;

            return base.Send(outMemoryStream.ToArray());
        }

        /// <summary>
        /// Every final status change in this class goes through this one setter.
        /// </summary>
        public void UpdateFinalStatus(ModuleStatus status)
        {
            this.Status = status;
        }

        void CheckModulesStatus(object status)
        {
        }
        #endregion

 

        /// <summary>
        /// When not started or not connected, it retries with Connect(null, 0) rather than the
        /// stored endpoint. On failure it sets Error, logs, reports FAILURE_OF_SEND_DATA through
        /// OnErrorStatus and sends nothing.
        /// </summary>
        public void RequestRegisterActive(string targetAddress, string targetSubnet)
        {
            if (Status != ModuleStatus.Started || !IsConnected())
            {
                if (Connect(null, 0))
                {
                    UpdateFinalStatus(ModuleStatus.Started);
                }
                else
                {
                    UpdateFinalStatus(ModuleStatus.Error);
                    log.Error(String.Format("[m_HACtrlHanlder] RequestRegisterActive : m_HACtrlHanlder is Not Started, RequestRegisterActive Failed"));
                    OnErrorStatus.Invoke(new ErrorInfo(ERROR_CODE.FAILURE_OF_SEND_DATA));
                    return;
                }
            }

            // The log text names a publisher, but the request goes out through base.Send below.
            log.Debug(String.Format("[m_HACtrlHanlder] RequestRegisterActive : redisPublisher.Publish - CLIENT_TO_SERVER / {0} / {1} / REGISTER_ACTIVE", clientAddress, targetAddress));
            // clientAddress is passed both as the first argument and again among the identity
            // fields, followed by redisAddress, the card MAC and SSMGuid, in the constructor's
            // parameter order.
            REDIS_MESSAGE message = new REDIS_MESSAGE(clientAddress, targetAddress, targetSubnet, REDIS_MESSAGE_TYPE.REGISTER_ACTIVE, 
                                    clientAddress, redisAddress, clientNetworkCardMAC, SSMGuid);

                                    BinaryFormatter binaryFormatter = new BinaryFormatter();
            MemoryStream memoryStream = new MemoryStream();
            binaryFormatter.Serialize(memoryStream, message);
            memoryStream.Position = 0;

            // base.Send's result is dropped, so a failed send here raises no error callback.
            base.Send(memoryStream.ToArray());
        }

        /// <summary>
        /// Same reconnect rule as RequestRegisterActive; the message carries null target address
        /// and subnet with type REGISTER_PASSIVE.
        /// </summary>
        public void RequestRegisterStandby()
        {
            if (Status != ModuleStatus.Started || !IsConnected())
            {
                if (Connect(null, 0))
                {
                    UpdateFinalStatus(ModuleStatus.Started);
                }
                else
                {
                    UpdateFinalStatus(ModuleStatus.Error);
                    // The log text is copied from RequestRegisterActive, so the log alone does not
                    // show which request failed.
                    log.Error(String.Format("[m_HACtrlHanlder] RequestRegisterActive : m_HACtrlHanlder is Not Started, RequestRegisterActive Failed"));
                    OnErrorStatus.Invoke(new ErrorInfo(ERROR_CODE.FAILURE_OF_SEND_DATA));
                    return;
                }
            }

            log.Debug(String.Format("[m_HACtrlHanlder] RequestRegisterStandby : redisPublisher.Publish(CLIENT_TO_SERVER, ({0}, null, REGISTER_PASSIVE)", clientAddress));
            REDIS_MESSAGE message = new REDIS_MESSAGE(clientAddress, null, null, REDIS_MESSAGE_TYPE.REGISTER_PASSIVE, 
                                    clientAddress, redisAddress, clientNetworkCardMAC, SSMGuid);
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            MemoryStream memoryStream = new MemoryStream();
            binaryFormatter.Serialize(memoryStream, message);
            memoryStream.Position = 0;

            base.Send(memoryStream.ToArray());
        }

        /// <summary>
        /// Same reconnect and send path, with null targets and type UNREGISTER.
        /// </summary>
        public void RequestUnregistration()
        {
            if (Status != ModuleStatus.Started || !IsConnected())
            {
                if (Connect(null, 0))
                {
                    UpdateFinalStatus(ModuleStatus.Started);
                }
                else
                {
                    UpdateFinalStatus(ModuleStatus.Error);
                    log.Error(String.Format("[m_HACtrlHanlder] RequestRegisterActive : m_HACtrlHanlder is Not Started, RequestRegisterActive Failed"));
                    OnErrorStatus.Invoke(new ErrorInfo(ERROR_CODE.FAILURE_OF_SEND_DATA));
                    return;
                }                  
            }

            log.Debug(String.Format("[m_HACtrlHanlder] RequestUnregistration : redisPublisher.Publish( REDIS_CHANNEL.CLIENT_TO_SERVER, new REDIS_MESSAGE ({0}, null, REDIS_MESSAGE_TYPE.UNREGISTER))", clientAddress));
            REDIS_MESSAGE message = new REDIS_MESSAGE(clientAddress, null, null, REDIS_MESSAGE_TYPE.UNREGISTER, 
                                        clientAddress, redisAddress, clientNetworkCardMAC, SSMGuid);

            BinaryFormatter binaryFormatter = new BinaryFormatter();
            MemoryStream memoryStream = new MemoryStream();
            binaryFormatter.Serialize(memoryStream, message);
            memoryStream.Position = 0;

            base.Send(memoryStream.ToArray());
        }

        /// <summary>
        /// Unlike the Request methods, no reconnect is tried: any unstarted or disconnected state
        /// sets Error and reports FAILURE_OF_SEND_DATA. Recovery is left to the timer callback or a
        /// later Request call.
        /// </summary>
        public void ActiveHeartBeat(string targetAddress, string targetSubnet)
        {
            if (Status != ModuleStatus.Started || !IsConnected())
            {
                UpdateFinalStatus(ModuleStatus.Error);
                log.Error(String.Format("[m_HACtrlHanlder] RequestRegisterActive : m_HACtrlHanlder is Not Started, RequestRegisterActive Failed"));
                OnErrorStatus.Invoke(new ErrorInfo(ERROR_CODE.FAILURE_OF_SEND_DATA));
                return;
            }

            REDIS_MESSAGE message = new REDIS_MESSAGE(clientAddress, targetAddress, targetSubnet, REDIS_MESSAGE_TYPE.ACTIVE_HEARTBEAT, 
                                    clientAddress, redisAddress, clientNetworkCardMAC, SSMGuid);
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            MemoryStream memoryStream = new MemoryStream();
            binaryFormatter.Serialize(memoryStream, message);
            memoryStream.Position = 0;

            base.Send(memoryStream.ToArray());
        }

        /// <summary>
        /// Same guard as ActiveHeartBeat; the message has null targets and type STANDBY_HEARTBEAT.
        /// </summary>
        public void StandbyHeartBeat()
        {
            if (Status != ModuleStatus.Started || !IsConnected())
            {
                UpdateFinalStatus(ModuleStatus.Error);
                log.Error(String.Format("[m_HACtrlHanlder] RequestRegisterActive : m_HACtrlHanlder is Not Started, RequestRegisterActive Failed"));
                OnErrorStatus.Invoke(new ErrorInfo(ERROR_CODE.FAILURE_OF_SEND_DATA));
                return;
            }

             REDIS_MESSAGE message = new REDIS_MESSAGE(clientAddress, null, null, REDIS_MESSAGE_TYPE.STANDBY_HEARTBEAT, 
                                     clientAddress, redisAddress, clientNetworkCardMAC, SSMGuid);
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            MemoryStream memoryStream = new MemoryStream();
            binaryFormatter.Serialize(memoryStream, message);
            memoryStream.Position = 0;

            base.Send(memoryStream.ToArray());
        }

        /// <summary>
        /// Same guard and send path as ActiveHeartBeat, with type FAKE_ACTIVE_HEARTBEAT.
        /// </summary>
        public void FakeActiveHeartBeat(string targetAddress, string targetSubnet)
        {
            if (Status != ModuleStatus.Started || !IsConnected())
            {
                UpdateFinalStatus(ModuleStatus.Error);
                log.Error(String.Format("[m_HACtrlHanlder] RequestRegisterActive : m_HACtrlHanlder is Not Started, RequestRegisterActive Failed"));
                OnErrorStatus.Invoke(new ErrorInfo(ERROR_CODE.FAILURE_OF_SEND_DATA));
                return;
            }

            REDIS_MESSAGE message = new REDIS_MESSAGE(clientAddress, targetAddress, targetSubnet, REDIS_MESSAGE_TYPE.FAKE_ACTIVE_HEARTBEAT, 
                                    clientAddress, redisAddress, clientNetworkCardMAC, SSMGuid);
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            MemoryStream memoryStream = new MemoryStream();
            binaryFormatter.Serialize(memoryStream, message);
            memoryStream.Position = 0;

            base.Send(memoryStream.ToArray());
        }

        /// <summary>
        /// Deserializes with MessageBinder as the type binder and drops messages whose Id is not
        /// clientAddress. A payload that is not a REDIS_MESSAGE makes the as cast yield null, and
        /// the exception from reading Id is swallowed by the empty catch, like any deserialization
        /// error.
        /// </summary>
        private void OnMessage(byte[] Buffer)
        {
            if (Buffer == null) return;

            try
            {
                BinaryFormatter binaryFormatter = new BinaryFormatter();
                binaryFormatter.Binder = new MessageBinder();
                MemoryStream memoryStream = new MemoryStream(Buffer);
                REDIS_MESSAGE value = binaryFormatter.Deserialize(memoryStream) as REDIS_MESSAGE;
                if (!value.Id.Equals(clientAddress))
                {
                    return;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
