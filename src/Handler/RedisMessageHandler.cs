/*
 * Connects this client service to a Redis server. It probes whether the server answers, then
 * starts a publish manager on the client-to-server channel and a consumer subscribed to the
 * server-to-client channel. It publishes registration, unregistration and heartbeat messages, and
 * each one carries the client address, Redis address, network card MAC and SSMGuid. Start, Stop
 * and every publish method run under lockObj, so they never overlap, and each publish method sends
 * only while Status is RUNNING. Replies arrive through OnMessage, which keeps only those whose Id
 * matches the client address, clears one pending entry in the publish manager, and hands the
 * message to the callback given to the constructor. Connection settings come either from
 * SetRedisAddress, which the parameterless Start uses, or from the arguments of the full Start.
 */
using System;
using log4net;
using System.Threading;
using System.Reflection;
using HAUtility;
using HAUtility.Redis;
using RedisPublisher = HAUtility.Redis.RedisPublisher;
using RedisConsumer = HAUtility.Redis.RedisConsumer;
using ErrorInfo = HAUtility.DataDefinition.ErrorInfo;
using ModuleStatus = HAUtility.DataDefinition.ModuleStatus;
using REDIS_CHANNEL = HAUtility.DataDefinition.REDIS_CHANNEL;
using REDIS_MESSAGE = HAUtility.DataDefinition.REDIS_MESSAGE;
using REDIS_MESSAGE_TYPE = HAUtility.DataDefinition.REDIS_MESSAGE_TYPE;
using MESSAGE_RESPONSE = HAUtility.DataDefinition.MESSAGE_RESPONSE;
using ERROR_CODE = HAUtility.DataDefinition.ERROR_CODE;
using DataDefinition = HAUtility.DataDefinition;

namespace HAClientService.Handler
{
    class RedisMessageHandler
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string redisAddress;
        private int redisPort;
        private string clientAddress;
        private string clientNetworkCardMAC;
        private string SSMGuid;

        private RedisConsumer redisConsumer;
        private RedisPublishManager redisPublishManager;

        /// <summary>
        /// Error callback that both Redis modules receive and that this class calls with E1004,
        /// E1005 or E1006. It is called without a null check, so it must be supplied.
        /// </summary>
        private DataDefinition.ErrorCallback OnErrorStatus;
        /// <summary>
        /// Invoked from OnMessage only when it is not null.
        /// </summary>
        private DataDefinition.OnReceiveMessage OnReceiveMessage;
        /// <summary>
        /// Guards only the reads and writes of _status made through Status and GetStatus.
        /// </summary>
        private object lockStatus = new object();

        /// <summary>
        /// Serializes Start, Stop, UpdateFinalStatus, CheckModulesStatus and every publish method.
        /// Monitor locks are reentrant, so Start can call UpdateFinalStatus while it already holds
        /// this lock.
        /// </summary>
        private object lockObj;
        /// <summary>
        /// Serializes IsServerAlive calls, so two probes never replace publisherForTesting at the
        /// same time.
        /// </summary>
        private object lockServerStatus = new object();

        /// <summary>
        /// Checked and stopped by CheckModulesStatus. It is paused when the wait times out and
        /// disposed once the target status is reached.
        /// </summary>
        private System.Threading.Timer CheckModulesStatusTimer = null;
        /// <summary>
        /// Counts the CheckModulesStatus calls that found the modules not yet in the target status.
        /// </summary>
        private int timeoutCount = 0;
        // Distinguish Server Connection state
        private DataDefinition.ModuleStatus _status
        {
            get;
            set;
        }

        /// <summary>
        /// Reads and writes _status under lockStatus. GetStatus below returns the same value
        /// read-only.
        /// </summary>
        public DataDefinition.ModuleStatus Status
        {
            get
            {
                lock (lockStatus)
                {
                    return _status;
                }
            }
            set
            {
                lock (lockStatus)
                {
                    _status = value;
                }
            }
        }

        /// <summary>
        /// Read-only view of the same _status, used by the timer callbacks and by other modules'
        /// status checks.
        /// </summary>
        public DataDefinition.ModuleStatus GetStatus
        {
            get
            {
                lock (lockStatus)
                {
                    return _status;
                }
            }
        }

        /// <summary>
        /// Result of the last server probe, shared by IsServerAlive, CheckServerConnection, Stop
        /// and CheckModulesStatus. Stop and a completed stop reset it to false.
        /// </summary>
        private bool isServerAlive = false;
        private object isServerAliveLocker = new object();
        /// <summary>
        /// Every read and write of the flag goes through isServerAliveLocker, because the probes,
        /// Stop and the timer callback can run on different threads.
        /// </summary>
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

        // check timer for Server Connection state
        private Timer CheckServerTimer;
        /// <summary>
        /// Publisher used only by IsServerAlive. A new one is created for each probe, and Stop
        /// stops and releases it.
        /// </summary>
        private RedisPublisher publisherForTesting;

        #region Unit Test
        /// <summary>
        /// Hold the last arguments passed to IsServerAlive. Only the Redis address and port are
        /// used for the probe itself.
        /// </summary>
        private int testRedisPort = 0;
        private string testClientAddress = "";
        private string testRedisAddress = "";
        private string testClientNetworkCardMAC = "";
        private long testTimeout = HAEnvironment.HA_START_TIMEOUT;
        #endregion

        /// <summary>
        /// The handler starts in STOP_JOB_COMPLETED, so a Stop before any Start returns at once and
        /// the first Start goes ahead.
        /// </summary>
        public RedisMessageHandler(DataDefinition.OnReceiveMessage onReceiveMessage, DataDefinition.ErrorCallback onErrorStatus)
        {
            this.OnReceiveMessage = onReceiveMessage;
            this.OnErrorStatus = onErrorStatus;

            // lockObj is created before anything else takes it, because every status-changing
            // method locks on it.
            this.lockObj = new object();

            lock (lockObj)
            {
                this.Status = ModuleStatus.STOP_JOB_COMPLETED;
            }

            this.IsServerAliveStatus = false;
        }

        /// <summary>
        /// Returns true only when the consumer, the publish manager and the manager's inner
        /// publisher all exist and all report RUNNING. Any null yields false rather than an
        /// exception.
        /// </summary>
        public bool IsRedisModulesStarted()
        {
            if (redisConsumer == null)
                return false;
            if (redisConsumer.GetStatus != ModuleStatus.RUNNING)
                return false;

            if (redisPublishManager == null)
                return false;
            if (redisPublishManager.GetStatus != ModuleStatus.RUNNING)
                return false;
            if (redisPublishManager.redisPublisher == null)
                return false;
            if (redisPublishManager.redisPublisher.GetStatus != ModuleStatus.RUNNING)
                return false;

            return true;
        }

        /// <summary>
        /// Once a probe has succeeded, this returns the cached true without probing again. A new
        /// probe runs only while the flag is false, which Stop restores. The probe stops any
        /// previous test publisher, creates one for the given Redis address and port, and asks
        /// IsServerOnline. A failure is logged and leaves the flag false.
        /// </summary>
        public bool IsServerAlive(string clientAddress, string redisAddress, int redisPort, string clientNetworkCardMAC, long timeout)
        {
            lock (lockServerStatus)
            {
                try
                {
                    if (IsServerAliveStatus == false)
                    {
                        this.testClientAddress = clientAddress;
                        this.testRedisAddress = redisAddress;
                        this.testRedisPort = redisPort;
                        this.testClientNetworkCardMAC = clientNetworkCardMAC;
                        this.testTimeout = timeout;

                        try
                        {
                            if (publisherForTesting != null)
                            {
                                publisherForTesting.Stop();
                                publisherForTesting = null;
                            }

                            // The publisher is not started before IsServerOnline is asked.
                            // CheckServerConnection, by contrast, calls Start first.
                            publisherForTesting = new RedisPublisher(this.testRedisAddress, this.testRedisPort);
                            IsServerAliveStatus = publisherForTesting.IsServerOnline();
                        }
                        catch (Exception exception)
                        {
                            log.Error(String.Format("[RedisMessageHandler] CanStart : Exception - {0} \n {1}", exception.Message, exception.StackTrace));
                        }
                    }
                }
                catch (Exception)
                {
                    log.Debug(String.Format("[RedisMessageHandler] Server Connection Check Timer Start Error!!!!"));
                }

                log.Debug(String.Format("[RedisMessageHandler] CanStart : Check Server Connection...{0}", IsServerAliveStatus.ToString()));
                return IsServerAliveStatus;
            }
        }

        /// <summary>
        /// Timer callback that restarts the handler with the stored settings whenever it is neither
        /// starting nor running, for example after ERROR or after a completed stop.
        /// </summary>
        private void OnCheckServerAliveTimer(object obj)
        {
            if (GetStatus != ModuleStatus.PENDING_START && GetStatus != ModuleStatus.RUNNING)
                Start();
        }

        /// <summary>
        /// Probes the server by sending a STATUS_CHANGED message for this client on the
        /// client-to-server channel. It stores the outcome in the shared flag and also returns it.
        /// The temporary publisher is stopped in the finally block whatever the outcome.
        /// </summary>
        public bool CheckServerConnection(string clientAddress, string redisAddress, int redisPort, string clientNetworkCardMAC, long timeout)
        {
            // This local publisher hides the field of the same name, so this probe never touches
            // the instance that IsServerAlive uses.
            RedisPublisher publisherForTesting = null;

            // Maximum number of failed probes before giving up, with one second of sleep per
            // failure.
            int testTimeoutOfTimer = HAEnvironment.HA_START_TIMEOUT;
            bool retryCheck = true;
            try
            {
                // With a timeout of 0 or less the connection is checked only once, without retries.
                if (timeout <= 0)
                {
                    retryCheck = false;
                }
                else
                {
                    retryCheck = true;
                    if (timeout > 0)
                    {
                        // Clamps the timeout into int range with HA_START_TIMEOUT as its floor. A
                        // value above int.MaxValue becomes int.MaxValue, one below
                        // HA_START_TIMEOUT is raised to it, and any other value is used as is.
                        if (timeout > int.MaxValue)
                        {
                            testTimeoutOfTimer = int.MaxValue;
                        }
                        else if (timeout < HAEnvironment.HA_START_TIMEOUT)
                        {
                            testTimeoutOfTimer = HAEnvironment.HA_START_TIMEOUT;
                        }
                        else
                        {
                            testTimeoutOfTimer = (int)timeout;
                        }
                    }
                    else
                    {
                        testTimeoutOfTimer = HAEnvironment.HA_START_TIMEOUT;
                    }
                }

                // The probe publisher is started before the first IsServerAlive call, and an
                // exception from either call counts as the server not answering.
                publisherForTesting = new RedisPublisher(redisAddress, redisPort);
                publisherForTesting.Start();

                if (retryCheck)
                {
                    int testTimeoutOfLoop = 0;
                    // Every probe writes its result to the shared flag, then the loop sleeps one
                    // second after each failure. The loop ends on success or once the failure
                    // count exceeds the limit. With a limit of 30, probes 1 to 31 can fail, and
                    // the break after the 31st leaves the flag false after about 31 seconds.
                    while ((IsServerAliveStatus = publisherForTesting.IsServerAlive(REDIS_CHANNEL.CLIENT_TO_SERVER, new REDIS_MESSAGE(clientAddress, null, null, REDIS_MESSAGE_TYPE.STATUS_CHANGED, clientAddress, redisAddress, clientNetworkCardMAC, this.SSMGuid))) == false)
                    {
                        testTimeoutOfLoop++;
                        log.Debug(String.Format("[RedisMessageHandler] CanStart : Check Server Connection...Retry Count({0})", testTimeoutOfLoop));
                        Thread.Sleep(1000);
                        if (testTimeoutOfLoop > testTimeoutOfTimer)
                        {
                            log.Error(String.Format("[RedisMessageHandler] CanStart : Server Connection timeout"));
                            break;
                        }
                    }
                }
                else
                {
                    // Single probe, with no sleep and no retry.
                    IsServerAliveStatus = publisherForTesting.IsServerAlive(REDIS_CHANNEL.CLIENT_TO_SERVER, new REDIS_MESSAGE(clientAddress, null, null, REDIS_MESSAGE_TYPE.STATUS_CHANGED, clientAddress, redisAddress, clientNetworkCardMAC, this.SSMGuid));
                }
            }
            catch (Exception exception)
            {
                // Any exception marks the server as not alive, so the method returns false rather
                // than throwing.
                log.Error(String.Format("[RedisMessageHandler] CanStart : Exception - {0} \n {1}", exception.Message, exception.StackTrace));
                IsServerAliveStatus = false;
            }
            finally
            {
                // Runs on success, on timeout and on exception alike, so no temporary publisher
                // outlives the call.
                if (publisherForTesting != null)
                {
                    publisherForTesting.Stop();
                    publisherForTesting = null;
                }
            }
            return IsServerAliveStatus;
        }

        /// <summary>
        /// Starts with the settings stored by SetRedisAddress or by the last full Start. Fields
        /// that were never set stay null or zero.
        /// </summary>
        public void Start()
        {
            this.Start(this.clientAddress, this.redisAddress, this.redisPort, this.clientNetworkCardMAC, this.SSMGuid);
        }

        /// <summary>
        /// Stores the settings for the parameterless Start without starting anything.
        /// </summary>
        public void SetRedisAddress(string clientAddress, string redisAddress, int redisPort, string clientNetworkCardMAC, string ssmGuid)
        {
            this.clientAddress = clientAddress;
            this.redisAddress = redisAddress;
            this.redisPort = redisPort;
            this.clientNetworkCardMAC = clientNetworkCardMAC;
            
            // A null or empty ssmGuid keeps the previous SSMGuid. The full Start, by contrast,
            // overwrites it with whatever it receives.
            if (!String.IsNullOrEmpty(ssmGuid))
            {
                this.SSMGuid = ssmGuid;
            }
        }

        /// <summary>
        /// Builds and starts both Redis modules under lockObj. It returns early only when every
        /// module reports RUNNING and Status is PENDING_START or RUNNING. In every other case,
        /// including after ERROR, it stops and replaces the old modules. Status becomes RUNNING as
        /// soon as both Start calls return, without waiting for the modules' own status.
        /// </summary>
        public void Start(string clientAddress, string redisAddress, int redisPort, string clientNetworkCardMAC, string ssmGuid)
        {
            lock (lockObj)
            {
                try
                {
                    if (IsRedisModulesStarted())
                    {
                        if (Status == ModuleStatus.PENDING_START || Status == ModuleStatus.RUNNING)
                        {
                            log.Debug("[RedisMessageHandler] Start : Already Started");
                            return;
                        }
                    }

                    // The settings are stored before the consumer starts, so OnMessage already
                    // filters on the new client address when the first reply arrives.
                    this.Status = ModuleStatus.PENDING_START;
                    this.clientAddress = clientAddress;
                    this.redisAddress = redisAddress;
                    this.redisPort = redisPort;
                    this.clientNetworkCardMAC = clientNetworkCardMAC;
                    this.SSMGuid = ssmGuid;

                    // modules of an earlier start are stopped before they are replaced
                    if (this.redisConsumer != null)
                    {
                        this.redisConsumer.Stop();
                    }
                    if (this.redisPublishManager != null)
                    {
                        this.redisPublishManager.Stop();
                    }

                    log.Debug(String.Format("[RedisMessageHandler] Start : Create Object RedisPublisher - {0}, redisPort - {1}", redisAddress, redisPort));
                    // The publish manager sends on CLIENT_TO_SERVER under the client address and
                    // reports failures through the same error callback.
                    this.redisPublishManager = new RedisPublishManager(
                        clientAddress,
                        REDIS_CHANNEL.CLIENT_TO_SERVER,
                        OnErrorStatus);

                    log.Debug("[RedisMessageHandler] Start : redisPublishManager Start");
                    this.redisPublishManager.Start(redisAddress, redisPort);

                    this.redisConsumer = new RedisConsumer(redisAddress, redisPort, OnErrorStatus);

                    // The subscription that routes server-to-client messages to OnMessage is
                    // registered before the consumer starts.
                    this.redisConsumer.AddSubscription<REDIS_MESSAGE>(
                        REDIS_CHANNEL.SERVER_TO_CLIENT,
                        OnMessage);
                    log.Debug("[RedisMessageHandler] Start : redisConsumer Start");
                    this.redisConsumer.Start();

                    UpdateFinalStatus(ModuleStatus.RUNNING);
                }
                catch (Exception exception)
                {
                    // A failure part way through leaves any modules already created in place; the
                    // next Start stops them and builds new ones.
                    this.Status = ModuleStatus.ERROR;
                    // The error path only logs the exception message, not its stack trace.
                    log.Error(String.Format("[RedisMessageHandler] Start : Occur Exception {0}", exception.Message));
                }
            }
        }

        /// <summary>
        /// Returns at once when the handler is already stopped or stopping. From RUNNING,
        /// PENDING_START or ERROR it stops the consumer and then the publish manager, marks
        /// STOP_JOB_COMPLETED, and releases the modules, the server timer and the test publisher.
        /// An exception sets ERROR, which lets a later Stop try again.
        /// </summary>
        public void Stop()
        {
            lock (lockObj)
            {
                try
                {
                    if (Status == ModuleStatus.STOP_JOB_COMPLETED || Status == ModuleStatus.PENDING_STOP)
                    {
                        log.Debug("[RedisMessageHandler] Stop : RedisMessageHandler is already on Stop");
                        return;
                    }

                    this.Status = ModuleStatus.PENDING_STOP;
                    
                    log.Debug("[RedisMessageHandler] Stop : redisConsumer Stop");
                    if (this.redisConsumer != null)
                    {
                        this.redisConsumer.Stop();
                    }

                    log.Debug("[RedisMessageHandler] Stop : redisPublishManager Stop");
                    if (this.redisPublishManager != null)
                    {
                        this.redisPublishManager.Stop();
                    }

                    // The status is set to completed before the modules are released. Callers that
                    // see STOP_JOB_COMPLETED may still find the old references for a moment, but
                    // only while they hold lockObj do they see a consistent pair.
                    UpdateFinalStatus(ModuleStatus.STOP_JOB_COMPLETED);

                    // Reset the server alive state so that a restart checks the connection again
                    this.IsServerAliveStatus = false;
                    // With the modules released, IsRedisModulesStarted returns false and the next
                    // Start builds new ones.
                    this.redisPublishManager = null;
                    this.redisConsumer = null;

                    if (CheckServerTimer != null)
                    {
                        CheckServerTimer.Dispose();
                        CheckServerTimer = null;
                    }

                    if (publisherForTesting != null)
                    {
                        publisherForTesting.Stop();
                        publisherForTesting = null;
                    }
                }
                catch (Exception exception)
                {
                    Status = ModuleStatus.ERROR;
                    log.Error(String.Format("[RedisMessageHandler] Stop : Exception - {0}", exception.Message));
                }
            }
        }

        /// <summary>
        /// Delegates to the publish manager without a lock or a status check. It therefore needs a
        /// manager that Start created and Stop has not yet released.
        /// </summary>
        public bool Respond(REDIS_MESSAGE received_redis_message, MESSAGE_RESPONSE messageResponse)
        {
            return redisPublishManager.Respond(received_redis_message, messageResponse);
        }

        public bool Respond(REDIS_MESSAGE received_redis_message)
        {
            return redisPublishManager.Respond(received_redis_message);
        }

        /// <summary>
        /// Sets Status under lockObj only when the new value differs from the current one.
        /// </summary>
        public void UpdateFinalStatus(ModuleStatus status)
        {
            lock (lockObj)
            {
                if (Status == status)
                    return;

                this.Status = status;
            }
        }

        /// <summary>
        /// Timer callback whose state is the boxed target ModuleStatus. A stop target with both
        /// modules already released finalizes the stop and resets the server flag. A target that
        /// every existing module already reports is adopted. In both of those cases the timer is
        /// disposed.
        /// </summary>
        private void CheckModulesStatus(object status)
        {
            lock (lockObj)
            {
                try
                {
                    // The cast unboxes the state object, so the timer must be created with a
                    // ModuleStatus value as its state.
                    ModuleStatus updateStatus = (ModuleStatus)status;
                    if (this.Status == updateStatus)
                        return;

                    // A stop counts as complete here only when both modules have been released, as
                    // Stop does. The modules' own status is not consulted in this branch.
                    if (updateStatus == ModuleStatus.STOP_JOB_COMPLETED &&
                        redisConsumer == null &&
                        redisPublishManager == null)
                    {
                        this.Status = ModuleStatus.STOP_JOB_COMPLETED;
                        this.IsServerAliveStatus = false;
                        if (CheckModulesStatusTimer != null)
                        {
                            CheckModulesStatusTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            CheckModulesStatusTimer.Dispose();
                            CheckModulesStatusTimer = null;
                        }
                        return;
                    }

                    // A missing module counts as agreeing. For example, with the consumer null and
                    // the manager reporting RUNNING, a RUNNING target is adopted.
                    if ((redisConsumer == null || updateStatus == redisConsumer.GetStatus) &&
                        (redisPublishManager == null || updateStatus == redisPublishManager.GetStatus))
                    {
                        log.Debug(String.Format("[RedisMessageHandler] CheckModulesStatus : Modules Status Changed - {0} // CONSUMER[{1}] PUBLISH_MANAGER[{2}]", updateStatus,
                                                redisConsumer == null ? "null" : redisConsumer.GetStatus.ToString(), redisPublishManager == null ? "null" : redisPublishManager.GetStatus.ToString()));
                        this.Status = updateStatus;
                        if (CheckModulesStatusTimer != null)
                        {
                            CheckModulesStatusTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            CheckModulesStatusTimer.Dispose();
                            CheckModulesStatusTimer = null;
                        }
                        return;
                    }

                    timeoutCount++;
                    // The test uses equality, so the report fires only on the call whose count
                    // reaches the limit, not on later ones.
                    if (timeoutCount == HAEnvironment.MODULE_CHANGE_STATUS_TIMEOUT_MAX_COUNT)
                    {
                        string modulesStatus = "Modules Status - redisConsumer(" + redisConsumer.GetStatus + ") / redisPublishManager(" + redisPublishManager.GetStatus + ")";
                        log.Debug("[RedisMessageHandler] CheckModulesStatus : Modules Status Changed Timeout");
                        log.Debug(String.Format("[RedisMessageHandler] CheckModulesStatus : {0}", modulesStatus));
                        // A RUNNING target that times out is reported as E1004. Any other target,
                        // such as a stop, is reported as E1005.
                        if (updateStatus == ModuleStatus.RUNNING)
                            OnErrorStatus(new ErrorInfo(ERROR_CODE.E1004, DataDefinition.ErrorMessageType.ERROR, modulesStatus));
                        else
                            OnErrorStatus(new ErrorInfo(ERROR_CODE.E1005, DataDefinition.ErrorMessageType.ERROR, modulesStatus));
                        // The timer is paused rather than disposed, so it stays allocated but
                        // fires no more until it is changed again.
                        CheckModulesStatusTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
                catch (Exception exception)
                {
                    log.Error(String.Format("[RedisPublishManager] CheckModulesStatus : Exception - {0}", exception.Message));
                }
            }
        }

        /// <summary>
        /// Announces this client as active for the given target address and subnet. Like the other
        /// publish methods, it checks RUNNING under lockObj and reports E1006 instead of sending.
        /// The client address fills both the first and the fifth field of the message.
        /// </summary>
        public void RequestRegisterActive(string targetAddress, string targetSubnet)
        {
            lock (lockObj)
            {
                if (Status != ModuleStatus.RUNNING)
                {
                    log.Error(String.Format("[RedisMessageHandler] RequestRegisterActive : RedisMessageHandler is Not Started, RequestRegisterActive Failed"));
                    OnErrorStatus(new ErrorInfo(ERROR_CODE.E1006));
                    return;
                }
                log.Debug(String.Format("[RedisMessageHandler] RequestRegisterActive : redisPublisher.Publish - CLIENT_TO_SERVER / {0} / {1} / REGISTER_ACTIVE",
                                this.clientAddress, targetAddress));
                this.redisPublishManager.Publish(
                    REDIS_CHANNEL.CLIENT_TO_SERVER,
                    new REDIS_MESSAGE(
                        this.clientAddress,
                        targetAddress,
                        targetSubnet,
                        REDIS_MESSAGE_TYPE.REGISTER_ACTIVE,
                        this.clientAddress,
                        this.redisAddress,
                        this.clientNetworkCardMAC,
                        this.SSMGuid),
                    false);
            }
        }

        /// <summary>
        /// Registers this client as standby, with the target address and subnet sent as null.
        /// </summary>
        public void RequestRegisterStandby()
        {
            lock (lockObj)
            {
                if (Status != ModuleStatus.RUNNING)
                {
                    log.Error(String.Format("[RedisMessageHandler] RequestRegisterStandby : RedisMessageHandler is Not Started, RequestRegisterStandby Failed"));
                    OnErrorStatus(new ErrorInfo(ERROR_CODE.E1006));
                    return;
                }
                log.Debug(String.Format("[RedisMessageHandler] RequestRegisterStandby : redisPublisher.Publish(CLIENT_TO_SERVER, ({0}, null, REGISTER_PASSIVE)", this.clientAddress));
                this.redisPublishManager.Publish(
                    REDIS_CHANNEL.CLIENT_TO_SERVER,
                    new REDIS_MESSAGE(
                        this.clientAddress,
                        null,
                        null,
                        REDIS_MESSAGE_TYPE.REGISTER_PASSIVE,
                        this.clientAddress,
                        this.redisAddress,
                        this.clientNetworkCardMAC,
                        this.SSMGuid),
                    false);
            }
        }

        /// <summary>
        /// Asks the server to unregister this client, with null target fields like the standby
        /// registration.
        /// </summary>
        public void RequestUnregistration()
        {
            lock (lockObj)
            {
                if (Status != ModuleStatus.RUNNING)
                {
                    log.Error(String.Format("[RedisMessageHandler] RequestUnregistration : RedisMessageHandler is Not Started, RequestUnregistration Failed"));
                    OnErrorStatus(new ErrorInfo(ERROR_CODE.E1006));
                    return;
                }
                log.Debug(String.Format("[RedisMessageHandler] RequestUnregistration : redisPublisher.Publish( REDIS_CHANNEL.CLIENT_TO_SERVER, new REDIS_MESSAGE ({0}, null, REDIS_MESSAGE_TYPE.UNREGISTER))", this.clientAddress));
                this.redisPublishManager.Publish(
                    REDIS_CHANNEL.CLIENT_TO_SERVER,
                    new REDIS_MESSAGE(
                        this.clientAddress,
                        null,
                        null,
                        REDIS_MESSAGE_TYPE.UNREGISTER,
                        this.clientAddress,
                        this.redisAddress, 
                        this.clientNetworkCardMAC,
                        this.SSMGuid),
                    false);
            }
        }

        /// <summary>
        /// Sends one active heartbeat carrying the target address and subnet. Only the error path
        /// logs; a successful send writes nothing.
        /// </summary>
        public void ActiveHeartBeat(string targetAddress, string targetSubnet)
        {
            lock (lockObj)
            {
                if (Status != ModuleStatus.RUNNING)
                {
                    log.Error(String.Format("[RedisMessageHandler] ActiveHeartBeat : RedisMessageHandler is Not Started, ActiveHeartBeat Failed"));
                    OnErrorStatus(new ErrorInfo(ERROR_CODE.E1006));
                    return;
                }
                this.redisPublishManager.Publish(
                    REDIS_CHANNEL.CLIENT_TO_SERVER,
                    new REDIS_MESSAGE(
                        this.clientAddress,
                        targetAddress,
                        targetSubnet,
                        REDIS_MESSAGE_TYPE.ACTIVE_HEARTBEAT,
                        this.clientAddress,
                        this.redisAddress,
                        this.clientNetworkCardMAC,
                        this.SSMGuid),
                    false);
            }
        }

        /// <summary>
        /// Sends a standby heartbeat with null target fields. A call made while the handler is not
        /// RUNNING reports E1006 each time.
        /// </summary>
        public void StandbyHeartBeat()
        {
            lock (lockObj)
            {
                if (Status != ModuleStatus.RUNNING)
                {
                    log.Error(String.Format("[RedisMessageHandler] StandbyHeartBeat : RedisMessageHandler is Not Started, StandbyHeartBeat Failed"));
                    OnErrorStatus(new ErrorInfo(ERROR_CODE.E1006));
                    return;
                }
                this.redisPublishManager.Publish(
                    REDIS_CHANNEL.CLIENT_TO_SERVER,
                    new REDIS_MESSAGE(
                        this.clientAddress,
                        null,
                        null,
                        REDIS_MESSAGE_TYPE.STANDBY_HEARTBEAT,
                        this.clientAddress,
                        this.redisAddress,
                        this.clientNetworkCardMAC,
                        this.SSMGuid),
                    false);
            }
        }

        /// <summary>
        /// Sends the same message as ActiveHeartBeat, but with the type ACTIVE_FAKE_HEARTBEAT.
        /// </summary>
        public void FakeActiveHeartBeat(string targetAddress, string targetSubnet)
        {
            lock (lockObj)
            {
                if (Status != ModuleStatus.RUNNING)
                {
                    log.Error(String.Format("[RedisMessageHandler] FakeActiveHeartBeat : RedisMessageHandler is Not Started, FakeActiveHeartBeat Failed"));
                    OnErrorStatus(new ErrorInfo(ERROR_CODE.E1006));
                    return;
                }
                this.redisPublishManager.Publish(
                    REDIS_CHANNEL.CLIENT_TO_SERVER,
                    new REDIS_MESSAGE(
                        this.clientAddress,
                        targetAddress,
                        targetSubnet,
                        REDIS_MESSAGE_TYPE.ACTIVE_FAKE_HEARTBEAT,
                        this.clientAddress,
                        this.redisAddress,
                        this.clientNetworkCardMAC,
                        this.SSMGuid),
                    false);
            }
        }

        /// <summary>
        /// Subscription callback for the server-to-client channel, run by the consumer without
        /// taking lockObj. It drops null messages and any message whose Id differs from this
        /// client's address, so messages addressed to other Ids are ignored.
        /// </summary>
        private void OnMessage(REDIS_MESSAGE message)
        {
            if (message == null)
                return;
            if (!message.Id.Equals(this.clientAddress))
                return;

            try
            {
                // Clears one pending published message for this reply before the callback sees it.
                // The step is skipped when Stop has already released the manager.
                if (redisPublishManager != null)
                    redisPublishManager.PublishMessageClearOne(message);

                if (this.OnReceiveMessage != null)
                    this.OnReceiveMessage(message);
            }
            catch (ArgumentException exception)
            {
                // Only ArgumentException is caught and logged with the message type. Any other
                // exception propagates out of this method to the consumer.
                log.Error(String.Format("[RedisMessageHandler] OnMessage : ArgumentException - {0} Message -> {1}", exception.Message, message.MessageType));
            }
        }
    }
}
