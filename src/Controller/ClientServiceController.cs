/*
 * Runs the client side of a high-availability pair. It registers with a server as active or
 * standby, keeps a heartbeat going, and adds or removes a target IP on the target network card. It
 * also starts or stops the target services that go with each role. Requests come from three
 * places: a file interface (ENABLE, DISABLE, SAVE), the pipe handler, and messages received by the
 * HA control handler. Each state change goes through ChangeState, which stores it in the shared
 * clientStatus and pushes it to the UI over the pipe. Errors from any source enter a de-duplicated
 * queue that a one-second timer drains; some error codes arm a five-second repair timer that
 * retries registration, while a one-second multimedia timer sends heartbeats and marker files
 * record completed registration and fake-active mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Collections.Concurrent;
using log4net;
using System.Reflection;
using HAClientService.Handler;
using HAUtility.Configuration;
using HAUtility.HAFileInterface;
using HAUtility.DataDefinition;
using HAUtility.Network;
using HAUtility.LangLib;
using HAUtility;

namespace HAClientService.Controller
{
    /// <summary>
    /// Passes itself to PipeHandler, FileHandler and TargetServiceHandler, which call back through
    /// the two listener interfaces; the methods in the IFileListener region are the file-side
    /// callbacks.
    /// </summary>
    internal class ClientServiceController :IPipeListener, IFileListener
    {
        /// <summary>
        /// Win32 private-profile functions, used here only to write and read the MGNIC1 key of the
        /// MEDIAGATEWAY section in the INI file at MEDIAGATE_CONFIG_INI.
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Multimedia timer API. timeSetEvent returns a nonzero id that heartbeatTimer_ID keeps,
        /// and timeKillEvent cancels that id; callbacks arrive on a thread owned by the timer
        /// service.
        /// </summary>
        [DllImport("Winmm.dll", CharSet = CharSet.Auto)]
        private static extern uint timeSetEvent(int uDelay, int uResolution, TimeProc lpTimeProc, int dwUser, int fuEvent);

        [DllImport("Winmm.dll", CharSet = CharSet.Auto)]
        private static extern uint timeKillEvent(uint uTimerID);

        private delegate void TimeProc(int id, int msg, int user, int param1, int param2);

        /// <summary>
        /// TIME_ONESHOT and TIME_CALLBACK_FUNCTION are both 0, so only TIME_PERIODIC (1) changes
        /// anything; the heartbeat passes it so the callback repeats every 1000 ms until killed.
        /// </summary>
        public enum fuEvent : uint
        {
            TIME_ONESHOT = 0x0000,
            TIME_PERIODIC = 0x0001,
            TIME_CALLBACK_FUNCTION = 0x0000,
        }

        private HAClientControlHandler m_HACtrlHandler = null;
        private SSMWebServiceHandler ssmWebServiceHandler = null;
        private FileHandler fileHandler = null;
        private PipeHandler pipeHandler = null;
        private TargetServiceHandler serviceHandler = null;

        /// <summary>
        /// Process-wide status object read and written by every thread here (timers, message
        /// callbacks, file requests); State, OldState, WaitingState and ErrInfo on it drive all the
        /// branching below.
        /// </summary>
        private HAClientStatus clientStatus = HAClientStatus.GetInstance();
        private ClientConfigurations configuration = null;
        /// <summary>
        /// Pending errors. OnErrorStatus adds to it and ErrorHandler removes one per tick, both
        /// under lockErrorQueue; an error code already queued is not added again.
        /// </summary>
        private Queue<ErrorInfo> errorQueue = null;
        private FileInterface fileInterface = null;
        /// <summary>
        /// Due time and period of the failure-repair timer, in milliseconds: first run 5 s after
        /// arming, then every 5 s.
        /// </summary>
        private readonly long CLIENT_TIMER_PERIOD = 5 * 1000;
        private Timer ErrorHandleTimer = null;
        private Timer FailureRepairTimer = null;
        /// <summary>
        /// Set by OnReceiveRedisMessage when an ENABLE, STANDBY or UNREGISTERED reply is handled,
        /// and waited on for up to 5 s by the registration and unregistration requests.
        /// </summary>
        private EventWaitHandle waitRedisStatusEvent;
        /// <summary>
        /// Keeps the target IP present on the active client; StartActiveClient and the heartbeat
        /// arm it, and it disarms itself while each run works.
        /// </summary>
        private Timer AddVirtualIPTimer = null;
        private Thread threadRedisAlive = null;
        private bool bStopRedisAliveThread = false;
        
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private NetworkStatusMonitor networkStatusMonitor = null;
        /// <summary>
        /// Id of the running multimedia heartbeat timer; 0 means none was ever started, and the
        /// stop paths call timeKillEvent only when it is nonzero.
        /// </summary>
        public uint heartbeatTimer_ID = 0;
        /// <summary>
        /// Holds the callback delegate passed to timeSetEvent. Keeping it in a field keeps it
        /// reachable while native code holds a pointer to it; a delegate passed only inline could
        /// be collected while the timer still fires.
        /// </summary>
        private TimeProc lpWakeupTimer = null;
        /// <summary>
        /// DateTime ticks of the last heartbeat pass; WakeUpTimerFunc logs the gap to the current
        /// pass.
        /// </summary>
        public long timeSendHB = 0;

        /// <summary>
        /// Static, so one lock covers every instance; OnReceiveRedisMessage holds it for the whole
        /// state transition so two server messages can't change the client state at once.
        /// </summary>
        public static object lockHAClientsStatus = new object();
        private object lockErrorQueue = new object();
        /// <summary>
        /// Serialises the state transitions (ActiveState, StandbyState, FakeActiveState),
        /// SetVirtualTargetIP and Stop. The virtual-IP timer thread therefore waits while a
        /// transition runs. Monitor locks are reentrant, so nested calls on the same thread don't
        /// block.
        /// </summary>
        private object lockObj = new object();
        private object lockRegisteredFileAccess = new object();
        private object RequestRegistrationStatusLocker = new object();
        private object repairTimerStatusLocker = new object();
        private object fakeactiveStateFileLocker = new object();
        private object rsClientInfoLocker = new object();
        /// <summary>
        /// Guards creating, starting and stopping m_HACtrlHandler in StartRedisMessageHandler and
        /// StopRedisMessageHander.
        /// </summary>
        private object objRedisHandler = new object();

        public ClientServiceController()
        {
            log.Info("[ClientServiceController] -------------------------------------------------------------------------------------------------");
            log.Info("[ClientServiceController] ClientServiceController : HA Client Start");
            log.Info("[ClientServiceController] -------------------------------------------------------------------------------------------------");
            
            try
            {
                // setting configration
                configuration = ClientConfigurations.GetInstance();
                // Loads without validation (false), so a service with an incomplete configuration
                // still starts; the validated load happens in OnConfigFileChanged.
                configuration.LoadConfiguration(false);
                configuration.OnFileChanged += OnConfigFileChanged;

                // AutoReset: one Set releases one waiter and clears itself. A Set with nobody
                // waiting stays signalled, so the next WaitOne returns at once.
                waitRedisStatusEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

                // setting error handing
                errorQueue = new Queue<ErrorInfo>();
                ErrorHandleTimer = new Timer(new TimerCallback(ErrorHandler));
                // Starts the error-queue pump immediately and runs it every 1000 ms, so three
                // queued errors take about 3 s to be handled.
                ErrorHandleTimer.Change(0, 1 * 1000);
                
                // Created with no due time, so it stays idle until a Change call arms it.
                AddVirtualIPTimer = new Timer(AddVirtualIPTimerHandler);

                // FileInterface service start
                fileInterface = new FileInterface(HA_SERVICE_TYPE.CLIENT, OnReceiveFileRequest);

                // pipehandler
                pipeHandler = new PipeHandler(this);

                // multimedia timer 
                lpWakeupTimer = WakeUp_MultimediaTimerFunc;

                // monitoring management
                fileHandler = new FileHandler(this);

                networkStatusMonitor = new NetworkStatusMonitor();

                // for Failure Repair Timer
                InitFailureRepairTimer();

                fileInterface.Start();

                // The first test is covered by the second, so any value below 20 is replaced. With
                // HAStartTimeout 15, HA_START_TIMEOUT is stored and saved without validation, and
                // no handler is built here; with 20 or more the handler is created and given the
                // server address.
                if (configuration.HAStartTimeout <= 0 || configuration.HAStartTimeout < 20)
                {
                    configuration.HAStartTimeout = HAEnvironment.HA_START_TIMEOUT;
                    UpdateConfigFile(false);
                }
                else
                {
                    if (m_HACtrlHandler == null)
                    {
                        m_HACtrlHandler = new HAClientControlHandler(OnReceiveRedisMessage, OnErrorStatus);
                    }
                    m_HACtrlHandler.SetRedisAddress(configuration.ClientAddress,
                                                    configuration.ServerAddress,
                                                    configuration.ServerPort,
                                                    configuration.ClientNetworkCardMAC,
                                                    configuration.SSMGuid);
                }

                // Builds the web-service handler on loopback port 9999; UpdateSSMGuidConfiguration
                // uses it to fetch the server GUID.
                InitSSMWebServiceHandler();

                // The handler is still null here when the timeout branch replaced the value, so
                // the GUID is pushed only when it exists.
                if (m_HACtrlHandler != null)
                {
                    m_HACtrlHandler.SSMGuid = configuration.SSMGuid;
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("[ClientServiceController] ClientServiceController : Exception - {0}\n{1}", e.Message, e.StackTrace));
                // the pipe handler's threads would keep the process up with nothing to stop them
                if (pipeHandler != null)
                {
                    pipeHandler.Stop();
                }
                throw;
            }
            // nic monitoring thread start
            if (string.IsNullOrEmpty(configuration.GetAllTargetNetworCard()) == false && string.IsNullOrEmpty(configuration.ClientNetworkCard) == false)
            {
                try
                {
                    networkStatusMonitor.StartNICMonitorThread(configuration.GetAllTargetNetworCard() + HAEnvironment.DELIMITER + configuration.ClientNetworkCard);
                    networkStatusMonitor.OnNICStatusChange += new OnNICStatusChangeEventHandler(OnNICStatusChange);
                    log.Debug(string.Format("[ClientServiceController] ClientServiceController : Start NICMonitorThread"));
                }
                catch (Exception ne)
                {
                    log.Error(string.Format("[ClientServiceController] ClientServiceController : StartNICMonitorThread Failed, Exception Message - {0}",
                                                ne.Message));
                    OnErrorStatus(new ErrorInfo(ERROR_CODE.START_NIC_MONITOR_THREAD_EXCEPTION, ErrorMessageType.WARNING, ne.Message));
                }
            }
            
            // Initial of Target Services
            serviceHandler = new TargetServiceHandler(this);
        }

        /// <summary>
        /// Kills at most one process: the break leaves the loop after the first match returned by
        /// GetProcessesByName.
        /// </summary>
        public void SSM_ServerKill()
        {
            Process[] procs = Process.GetProcessesByName("systemanager");
            if (procs.Length > 0)
            {
                foreach (Process p in procs)
                {
                    p.Kill();
                    p.Close();
                    p.Dispose();
                    log.Debug("[SSM_ServerKill] ---------Kill systemanager.exe --------");
                    break;
                }
            }

        }
        /// <summary>
        /// Runs every 1000 ms on the multimedia timer thread once StartActiveClient or
        /// StartStandbyClient arms it. It fills in a missing GUID, reconnects the message handler,
        /// re-sends registration while pending, and then sends the heartbeat that matches the role
        /// and state.
        /// </summary>
        public void WakeUp_MultimediaTimerFunc(int id, int msg, int user, int param1, int param2)
        {
            // An empty GUID is fetched on each tick until the web service returns one; it is then
            // copied into the handler.
            if (string.IsNullOrEmpty(configuration.SSMGuid))
            {
                UpdateSSMGuidConfiguration();

                m_HACtrlHandler.SSMGuid = configuration.SSMGuid;
            }

            if (clientStatus == null) return;
            HAClientState curClientState = clientStatus.State;

            // Nothing is sent while HA is disabled, even though the timer may still be running.
            if (HAClientState.DISABLE == curClientState) return;     

            // Redis connectivity check.
            if (m_HACtrlHandler.IsConnected() == false)
            {
                // One reconnect attempt per tick. If the handler is still not connected, the
                // client drops to PENDING_REGISTERED and this tick ends.
                this.StartRedisMessageHandler();
                if (m_HACtrlHandler.IsConnected() == false)
                {
                    ChangeState(HAClientState.PENDING_REGISTERED);
                    if (configuration.IsActive)
                    {
                        // The active client stops re-adding the target IP while disconnected. If
                        // the server doesn't answer a 1 s ping, the IP is removed;
                        // SetVirtualTargetIP allows removal because the state is now
                        // PENDING_REGISTERED.
                        AddVirtualIPTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        if (PingTest(configuration.ServerAddress, 1000) == false)
                        {
                            SetVirtualTargetIP(false);
                        }
                    }
                    return;
                }

            }

            // Registration is re-sent on each tick while pending; an active client also re-arms
            // the virtual-IP timer at once. The state read at the top is still PENDING, so no
            // heartbeat goes out on this tick.
            if (curClientState == HAClientState.PENDING_REGISTERED)
            {
                if (configuration.IsActive)
                {
                    m_HACtrlHandler.RequestRegisterActive(configuration.GetAllTargetAddress(), configuration.GetAllTargetSubnet());
                    AddVirtualIPTimer.Change(0, 5 * 1000);
                }
                else
                {
                    m_HACtrlHandler.RequestRegisterStandby();
                }
            }
            // Ticks are 100 ns units, so 10,000,000 ticks is one second.
            long curTimestamp = System.DateTime.Now.Ticks;
            // for Heart beat & Failure repair rutine..
            if (configuration.IsActive)
            {
                if (curClientState == HAClientState.ACTIVE_REGISTERED)
                {
                    m_HACtrlHandler.ActiveHeartBeat(configuration.GetAllTargetAddress(), configuration.GetAllTargetSubnet());
                }
            }
            else
            {
                if (curClientState == HAClientState.STANDBY_REGISTERED)
                {
                    m_HACtrlHandler.StandbyHeartBeat();
                }
                if (curClientState == HAClientState.FAKEACTIVE_REGISTERED)
                {
                    m_HACtrlHandler.FakeActiveHeartBeat(configuration.GetAllTargetAddress(), configuration.GetAllTargetSubnet());
                }
            }

            timeSendHB = curTimestamp;
        }

        /// <summary>
        /// Only the file's existence counts as logged on; its contents are not read.
        /// </summary>
        public bool CheckLogon()
        {
            if (File.Exists(HAEnvironment.LOGIN_STATUS_FILE_PATH) == true)
                return true;

            return false;
        }

        /// <summary>
        /// Creates the handler on first use, refreshes its addresses and GUID on every call, and
        /// returns what Start reports. Callers such as the heartbeat and the alive thread rely on
        /// it to rebuild a handler that StopRedisMessageHander set to null.
        /// </summary>
        public bool StartRedisMessageHandler()
        {
            bool bSucceeded = false;
            try
            {
                Monitor.Enter(objRedisHandler);
                if (m_HACtrlHandler == null)
                {
                    m_HACtrlHandler = new HAClientControlHandler(OnReceiveRedisMessage, OnErrorStatus);
                }
                m_HACtrlHandler.SetRedisAddress(configuration.ClientAddress,
                                                configuration.ServerAddress,
                                                configuration.ServerPort,
                                                configuration.ClientNetworkCardMAC,
                                                configuration.SSMGuid);
                bSucceeded = m_HACtrlHandler.Start();
            }
            finally
            {
                Monitor.Exit(objRedisHandler);
            }
            return bSucceeded;
        }
        
        /// <summary>
        /// Stops the handler and drops it, so the next StartRedisMessageHandler builds a fresh one.
        /// </summary>
        public void StopRedisMessageHander()
        {   
            try
            {
                Monitor.Enter(objRedisHandler);
                if (m_HACtrlHandler != null)
                {
                    m_HACtrlHandler.Stop();
                    m_HACtrlHandler = null;
                }
            }
            finally
            {
                Monitor.Exit(objRedisHandler);
            }
        }

        /// <summary>
        /// Stores and saves the GUID only when the web-service call succeeds and returns a
        /// non-empty value; otherwise the configuration is left unchanged.
        /// </summary>
        private void UpdateSSMGuidConfiguration()
        {
            string serverGuid = string.Empty;
            if (ssmWebServiceHandler != null && ssmWebServiceHandler.WebServiceGetServerGuid(ref serverGuid) && string.IsNullOrEmpty(serverGuid) == false)
            {
                configuration.SSMGuid = serverGuid;
                UpdateConfigFile(false);
                log.Debug(string.Format("[ClientServiceController] UpdateSSMGuidConfiguration : SSMGuid - {0}", serverGuid));
            }
        }

        /// <summary>
        /// Replaces the handler on every call, so each registration attempt uses a newly built one.
        /// </summary>
        public void InitSSMWebServiceHandler()
        {
            if (ssmWebServiceHandler != null)
                ssmWebServiceHandler = null;

            ssmWebServiceHandler = new SSMWebServiceHandler(null, 0, "127.0.0.1", 9999, OnErrorStatus);
        }

        /// <summary>
        /// The timer is created unarmed; FailureRepairTimerStart arms it.
        /// </summary>
        public void InitFailureRepairTimer()
        {
            FailureRepairTimer = new Timer(new TimerCallback(FailureRepair));
            IsRepairModeRunning = false;
        }
        /// <summary>
        /// Arms the timer only when it is not running, so repeated errors don't keep pushing the
        /// first repair run further out.
        /// </summary>
        private void FailureRepairTimerStart()
        {
            if (IsRepairModeRunning == false)
            {
                IsRepairModeRunning = true;
                FailureRepairTimer.Change(CLIENT_TIMER_PERIOD, CLIENT_TIMER_PERIOD);
            }
        }
        private void FailureRepairTimerStop()
        {
            FailureRepairTimer.Change(Timeout.Infinite, Timeout.Infinite);
            IsRepairModeRunning = false;
        }

        #region GUI Event Handle Function
        /// <summary>
        /// Handler for changes to the configuration file. A deleted or renamed file, or a file that
        /// fails validated loading, is only logged. A valid file restarts NIC monitoring with the
        /// new card names. In every case the handler's addresses are refreshed from whatever the
        /// configuration now holds.
        /// </summary>
        private void OnConfigFileChanged(WatcherChangeTypes chageType)
        {
            log.Debug(string.Format("[ClientServiceController] OnConfigFileChanged : ConfigFile Changed State[{0}] ChangeType[{1}]",
                                        clientStatus.State, chageType));

            // While INIT or DISABLE, a load without validation runs first, so partial values are
            // picked up even if the validated load below fails.
            if (clientStatus.State == HAClientState.INIT || clientStatus.State == HAClientState.DISABLE)
            {
                configuration.LoadConfiguration(false);
            }

            if (chageType == WatcherChangeTypes.Deleted || chageType == WatcherChangeTypes.Renamed)
            {
                log.Error(string.Format("[ClientServiceController] OnConfigFileChanged : Config File Invalied, Change State - {0} -> Disable",
                                           clientStatus.State));
            }
            else if (configuration.LoadConfiguration(true) != ERROR_CODE.SUCCESS)
            {
                log.Error(string.Format("[ClientServiceController] OnConfigFileChanged : Config File Invalied, Change State - {0} -> Disable",
                                           clientStatus.State));
            }
            else
            {
                try
                {
                    string iPSVRNICName = configuration.GetAllTargetNetworCard() + HAEnvironment.DELIMITER + configuration.ClientNetworkCard;

                    networkStatusMonitor.StopNICMonitorThread();
                    networkStatusMonitor.StartNICMonitorThread(iPSVRNICName);
                    // Removing a handler that isn't subscribed does nothing, so unsubscribing
                    // before subscribing keeps exactly one OnNICStatusChange subscription however
                    // often the file changes.
                    networkStatusMonitor.OnNICStatusChange -= OnNICStatusChange;
                    networkStatusMonitor.OnNICStatusChange += new OnNICStatusChangeEventHandler(OnNICStatusChange);
                    log.Debug(string.Format("[ClientServiceController] ConfigFileMonitor : Restart NICMonitorThread"));
                }
                catch (Exception ne)
                {
                    log.Error(string.Format("[ClientServiceController] OnConfigFileChanged : RestartNICMonitorThread Failed, Exception Message - {0}",
                                                         ne.Message));
                }
            }

            if (m_HACtrlHandler != null)
            {
                m_HACtrlHandler.SetRedisAddress(configuration.ClientAddress,
                                                configuration.ServerAddress,
                                                configuration.ServerPort,
                                                configuration.ClientNetworkCardMAC,
                                                configuration.SSMGuid);
            }
        }

        /// <summary>
        /// Copies the given settings into the shared configuration, then saves through the overload
        /// below.
        /// </summary>
        private ERROR_CODE UpdateConfigFile(bool validation, ClientConfigurations config)
        {
            configuration.SetConfigData(config);
            return UpdateConfigFile(validation);
        }

        /// <summary>
        /// Saves the configuration and returns the save result. It notifies the UI and refreshes
        /// the handler addresses even when the save fails.
        /// </summary>
        private ERROR_CODE UpdateConfigFile(bool validation = true)
        {
            ERROR_CODE result = configuration.UpdateConfiguration(validation);

            pipeHandler.SendToUi(PIPE_CLIENT_MESSAGE_TYPE.SERVICE_NOTIFY_CONFIGURATION_UPDATED);

            if (m_HACtrlHandler != null)
            {
                m_HACtrlHandler.SetRedisAddress(configuration.ClientAddress,
                                                configuration.ServerAddress,
                                                configuration.ServerPort,
                                                configuration.ClientNetworkCardMAC,
                                                configuration.SSMGuid);
            }
            return result;
        }

        /// <summary>
        /// Heartbeat pass limited to the three registered states. It logs the gap since the last
        /// pass: 10,000,000 ticks means 1 s.
        /// </summary>
        private void WakeUpTimerFunc(Object obj)
        {
            if (string.IsNullOrEmpty(configuration.SSMGuid))
            {
                UpdateSSMGuidConfiguration();
            }


            HAClientState curClientState = clientStatus.State;

            if (curClientState != HAClientState.FAKEACTIVE_REGISTERED && curClientState != HAClientState.ACTIVE_REGISTERED && curClientState != HAClientState.STANDBY_REGISTERED) 
                return;

            long curTimestamp = System.DateTime.Now.Ticks;
            // for Heart beat & Failure repair rutine..
            if (configuration.IsActive)
            {
                if (curClientState == HAClientState.ACTIVE_REGISTERED)
                {
                    m_HACtrlHandler.ActiveHeartBeat(configuration.GetAllTargetAddress(), configuration.GetAllTargetSubnet());
                    log.Debug(string.Format("[ClientServiceController] WakeUp : HeartBeat [ACTIVE] - {0} {1}", curTimestamp - timeSendHB, curClientState));
                }
            }
            else
            {
                if (curClientState == HAClientState.STANDBY_REGISTERED)
                {
                    m_HACtrlHandler.StandbyHeartBeat();
                }
                if (curClientState == HAClientState.FAKEACTIVE_REGISTERED)
                {
                    m_HACtrlHandler.FakeActiveHeartBeat(configuration.GetAllTargetAddress(), configuration.GetAllTargetSubnet());
                }
                log.Debug(string.Format("[ClientServiceController] WakeUp : HeartBeat [STANDBY] - {0} {1}", curTimestamp - timeSendHB, curClientState));
            }

            timeSendHB = curTimestamp;
        }

        /// <summary>
        /// Creates the empty registration marker file, but only in ACTIVE_REGISTERED or
        /// STANDBY_REGISTERED. In any other state, FAKEACTIVE_REGISTERED included, it writes
        /// nothing and returns false.
        /// </summary>
        private bool CompleteLogin()
        {
            lock (lockRegisteredFileAccess)
            {
                if (clientStatus.State == HAClientState.ACTIVE_REGISTERED || clientStatus.State == HAClientState.STANDBY_REGISTERED)
                {
                    string filePath = HAEnvironment.HA_HOME_PATH;
                    string fileName = HAEnvironment.CLIENT_COMPLETE_REGISTRATION_FILENAME;

                    string pathFileName = Path.Combine(filePath, fileName);
                    if (File.Exists(pathFileName) == false)
                    {
                        using (FileStream fs = File.Create(pathFileName))
                        { }
                        log.Debug(string.Format("[ClientServiceController] CompleteLogin : Complete Making file[{0}]", pathFileName));
                    }
                    else
                    {
                        log.Debug(string.Format("[ClientServiceController] CompleteLogin : already exist file[{0}]", pathFileName));
                    }

                    return true;
                }
                else
                {
                    log.Debug(string.Format("[ClientServiceController] CompleteLogin : Incorrect Augument - {0}", clientStatus.State));
                    return false;
                }
            }
        }

        /// <summary>
        /// Chooses a start-up state from the marker file and configuration. With the file present
        /// and HA enabled, the result follows IsActive (active or standby registered); every other
        /// combination gives DISABLE.
        /// </summary>
        private HAClientState GetInitialClientState()
        {
            lock (lockRegisteredFileAccess)
            {
                string filePath = HAEnvironment.HA_HOME_PATH;
                string fileName = HAEnvironment.CLIENT_COMPLETE_REGISTRATION_FILENAME;
                string pathFileName = Path.Combine(filePath, fileName);

                if (File.Exists(pathFileName))
                {
                    if (configuration.IsHAEnable)
                    {
                        if (configuration.IsActive)
                        {
                            log.Debug(string.Format("[ClientServiceController] GetInitialClientState : decided initial State - ACTIVE_REGISTERED"));
                            return HAClientState.ACTIVE_REGISTERED;
                        }
                        else
                        {
                            log.Debug(string.Format("[ClientServiceController] GetInitialClientState : decided initial State - STANDBY_REGISTERED"));
                            return HAClientState.STANDBY_REGISTERED;
                        }
                    }
                    else
                    {
                        log.Debug(string.Format("[ClientServiceController] GetInitialClientState : decided initial State - DISABLE"));
                        return HAClientState.DISABLE;
                    }
                }

                log.Debug(string.Format("[ClientServiceController] GetInitialClientState : decided initial State - DISABLE"));
                return HAClientState.DISABLE;
            }
        }
        
        /// <summary>
        /// Removes the marker file, but only once the state is DISABLE. A missing file still counts
        /// as success. An IOException from the delete is logged; other exceptions from File.Delete
        /// go to the caller.
        /// </summary>
        private bool CompleteLogout()
        {
            lock (lockRegisteredFileAccess)
            {
                if (clientStatus.State == HAClientState.DISABLE)
                {
                    string filePath = HAEnvironment.HA_HOME_PATH;
                    string fileName = HAEnvironment.CLIENT_COMPLETE_REGISTRATION_FILENAME;

                    string pathFileName = Path.Combine(filePath, fileName);
                    if (File.Exists(pathFileName))
                    {
                        try
                        {
                            File.Delete(pathFileName);
                            log.Debug(string.Format("[ClientServiceController] CompleteLogout : Complete Deleting file[{0}]", pathFileName));
                        }
                        catch (System.IO.IOException e)
                        {
                            log.Error(string.Format("[ClientServiceController] CompleteLogout : Filed Deleting.. Occur Execption - {0}", e.Message));
                        }
                    }
                    else
                    {
                        log.Debug(string.Format("[ClientServiceController] CompleteLogout : already not exist file[{0}]", pathFileName));
                    }
                    return true;
                }
                else
                {
                    log.Debug(string.Format("[ClientServiceController] CompleteLogout : incorrect arguments - {0}", clientStatus.State));
                    return false;
                }
            }
        }
        
        /// <summary>
        /// NIC monitor callback. Each status goes to the UI as a progress string; DOWN and INVALID
        /// are also queued as errors. UP only logs and does not clear an earlier error.
        /// </summary>
        private void OnNICStatusChange(NetworkConfigurator.NIC_STATUS nicStatus)
        {
            try
            {
                // Progress messages are pipe-separated fields, here "NIC|Status:|<status>|".
                OnServiceProgressChanged("NIC|Status:|" + nicStatus.ToString() + "|");

                if (nicStatus == NetworkConfigurator.NIC_STATUS.DOWN)
                {
                    #region NIC Status Down
                    
                    log.Debug("[ClientSerivceController] OnNICStatusChange : NIC Status - Down");
                    log.Debug("[ClientSerivceController] OnNICStatusChange : NotifyServiceStatus to UI - Network Error");
                    OnErrorStatus(new ErrorInfo(ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_DOWN));

                    #endregion
                }
                else if (nicStatus == NetworkConfigurator.NIC_STATUS.INVALID)
                {
                    #region NIC Status INVALID

                    log.Debug("[ClientSerivceController] OnNICStatusChange : NIC Status - Invalid");
                    log.Debug("[ClientSerivceController] OnNICStatusChange : NotifyServiceStatus to UI - Network Error");
                    OnErrorStatus(new ErrorInfo(ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID));

                    #endregion
                }
                else if (nicStatus == NetworkConfigurator.NIC_STATUS.UP)
                {
                    #region NIC Status UP

                    log.Debug("[ClientSerivceController] OnNICStatusChange : NIC Status - Up");
                    #endregion
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("[ClientSerivceController] OnNICStatusChange : Exception - {0}", e.Message));
                OnErrorStatus(new ErrorInfo(ERROR_CODE.START_NIC_MONITOR_THREAD_EXCEPTION, ErrorMessageType.WARNING, e.Message));
            }
        }

        /// <summary>
        /// Adds or removes the target IP on the target card under lockObj. An empty target address,
        /// or a state outside the allowed ones, returns false without touching the card. An AddIP
        /// or RemoveIP error is reported only through a progress message and the log, and the
        /// method still returns true.
        /// </summary>
        public bool SetVirtualTargetIP(bool bAddIPAddress)
        {
            lock (lockObj)
            {
                if (string.IsNullOrEmpty(configuration.GetAllTargetAddress()))
                {
                    Console.WriteLine("[ClientServiceController] SetVirtualTargetIP : configuration's TargetAddress is null");
                    log.Debug(string.Format("[ClientServiceController] SetVirtualTargetIP : configuration's TargetAddress is null"));
                    return false;
                }
                HAClientState curState = clientStatus.State;
                if (bAddIPAddress)
                {
                    // Adding is allowed in WAITING and ACTIVE_REGISTERED only.
                    if (curState == HAClientState.WAITING || curState == HAClientState.ACTIVE_REGISTERED)
                    {
                        NetworkConfigurator.NETWORKCONFIGURATOR_ERROR ipConfigErr = NetworkConfigurator.AddIP(configuration.GetAllTargetNetworCard(),
                                                                                      configuration.GetAllTargetAddress(),
                                                                                      configuration.GetAllTargetSubnet(),
                                                                                      false);
                        if (ipConfigErr == NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR)
                        {
                            OnServiceProgressChanged("TARGET_IP|Added||");
                            log.Debug(string.Format("[ClientSerivceController] ClientServiceController : Target IP({0}) Add Success",
                                                        configuration.GetAllTargetAddress()));
                        }
                        else
                        {
                            OnServiceProgressChanged("TARGET_IP|Add|failed|" + ipConfigErr.ToString());
                            log.Error(string.Format("[ClientSerivceController] ClientServiceController : Error AddIP - {0}", ipConfigErr));
                        }
                    }
                    else
                    {
                        Console.WriteLine("[ClientServiceController] SetVirtualTargetIP : current State is {0}", clientStatus.State.ToString());
                        return false;
                    }
                }
                else
                {
                    // Removing is allowed in ACTIVE_REGISTERED and PENDING_REGISTERED only, which
                    // lets the disconnected heartbeat path remove the IP after it switches to
                    // pending.
                    if (curState == HAClientState.ACTIVE_REGISTERED || curState == HAClientState.PENDING_REGISTERED)
                    {
                        NetworkConfigurator.NETWORKCONFIGURATOR_ERROR ipConfigErr = NetworkConfigurator.RemoveIP(configuration.GetAllTargetNetworCard(),
                                                                                      configuration.GetAllTargetAddress());// IP Remove
                        if (ipConfigErr == NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR)
                        {
                            OnServiceProgressChanged("TARGET_IP|Removed||");
                            log.Debug(string.Format("[ClientSerivceController] ClientServiceController : Target IP({0}) Remove Success",
                                                        configuration.GetAllTargetAddress()));
                        }
                        else
                        {
                            OnServiceProgressChanged("TARGET_IP|Remove|failed|" + ipConfigErr.ToString());
                            log.Error(string.Format("[ClientSerivceController] ClientServiceController : Error RemoveIP - {0}", ipConfigErr));
                        }
                    }
                    else
                    {
                        Console.WriteLine("[ClientServiceController] SetVirtualTargetIP : current State is {0}", clientStatus.State.ToString());
                        return false;
                    }
                }
            }
            return true;
        }
        #endregion

        #region HAClientStatusManagement
        public void OnRegistrationRequest()
        {
            log.Debug(" OnRegistrationRequest Start ");
            RequestRegistration(true, true, false);
            log.Debug(" OnRegistrationRequest End ");
        }

        public void OnUnregistrationRequest()
        {
            log.Debug(" OnUnregistrationRequest Start ");
            RequestUnregisteration();
            log.Debug(" OnUnregistrationRequest End ");
        }

        public void OnStatusReportRequest()
        {
            log.Debug(" OnStatusReportRequest Start ");
            pipeHandler.SendToUi(PIPE_CLIENT_MESSAGE_TYPE.SERVICE_NOTIFY_STATUS_UPDATED, clientStatus);
            log.Debug(" OnStatusReportRequest End ");
        }

        public void OnHADisableRequest()
        {
            log.Debug(" OnHADisableRequest Start ");
            // Disabling from the pipe skips the server round trip that RequestUnregisteration
            // makes.
            DisableState(HAClientDisableMode.NOT_DEFINED, true);
            log.Debug(" OnDisableStateRequest End ");
        }
        #endregion

        #region State Control
        /// <summary>
        /// Entry for registration with checks. It rejects a down or invalid NIC, makes sure a
        /// handler exists, and rebuilds the web-service handler. When asked, it checks that the
        /// server is reachable first; useTimeout waits up to HAStartTimeout, otherwise -1 is
        /// passed. A failed server check queues SERVER_DISCONNECT_SERVER_DOWN and returns it.
        /// </summary>
        private ERROR_CODE RequestRegistration(bool doInitializationAction, bool checkServerConnection, bool useTimeout)
        {
            ERROR_CODE netErr = AllNetworkAvailable();
            if (netErr != ERROR_CODE.SUCCESS)
            {
                log.Error("[ClientServiceController] RequestRegistration : m_HACtrlHanlder Start Timeout - NIC Status Down or Invalid");
                OnErrorStatus(new ErrorInfo(netErr));
                return netErr;
            }

            // Only a missing handler is started here; a handler that exists but isn't running is
            // started by the overload below.
            if (m_HACtrlHandler == null)
            {
                StartRedisMessageHandler();
            }

            InitSSMWebServiceHandler();

            if (m_HACtrlHandler != null)
            {
                m_HACtrlHandler.SSMGuid = configuration.SSMGuid;
            }

            bool isServerAlive = false;
            if (checkServerConnection)
            {
                if (useTimeout)
                {
                    isServerAlive = m_HACtrlHandler.IsServerAlive(configuration.ClientAddress, configuration.ServerAddress, configuration.ServerPort,
                                                                  configuration.ClientNetworkCardMAC, configuration.HAStartTimeout);
                }
                else
                {
                    isServerAlive = m_HACtrlHandler.IsServerAlive(configuration.ClientAddress, configuration.ServerAddress, configuration.ServerPort,
                                                                  configuration.ClientNetworkCardMAC, -1);
                }

                if (isServerAlive)
                {
                    return RequestRegistration(doInitializationAction);
                }

                log.Error("[ClientServiceController] RequestRegistration : Server Connection Failed(Timeout)");
                OnErrorStatus(new ErrorInfo(ERROR_CODE.SERVER_DISCONNECT_SERVER_DOWN));
                return ERROR_CODE.SERVER_DISCONNECT_SERVER_DOWN;
            }

            return RequestRegistration(doInitializationAction);
        }

        /// <summary>
        /// Sends the registration request for the configured role and waits up to 5 s for the reply
        /// to be handled. It acts only from DISABLE; any other state returns SUCCESS without
        /// sending anything. A timed-out wait still returns SUCCESS, so callers such as
        /// OnReceiveFileRequest poll clientStatus for the outcome.
        /// </summary>
        private ERROR_CODE RequestRegistration(bool doInitializationAction)
        {
            if (clientStatus.State != HAClientState.DISABLE)
            {
                return ERROR_CODE.SUCCESS;
            }

            // One start attempt; if the handler still doesn't report RUNNING, the failure is
            // queued and returned.
            if (m_HACtrlHandler.GetStatus != ModuleStatus.RUNNING)
            {
                m_HACtrlHandler.Start();
                if (m_HACtrlHandler.GetStatus != ModuleStatus.RUNNING)
                {
                    log.Debug("[ClientSerivceController] RequestRegistration : messageHandler can't start.");
                    OnErrorStatus(new ErrorInfo(ERROR_CODE.START_REDIS_MESSAGE_HANDLER_FAILED));
                    return ERROR_CODE.START_REDIS_MESSAGE_HANDLER_FAILED;
                }
            }

            ERROR_CODE netErr = AllNetworkAvailable();
            if (netErr != ERROR_CODE.SUCCESS)
            {
                log.Error(string.Format("[ClientServiceController] RequestRegistration : NIC Status is not UP[{0}]", netErr));
                OnErrorStatus(new ErrorInfo(netErr));
                return netErr;
            }

            OnServiceProgressChanged("Try to|register||");

            if (configuration.IsActive)
            {
                log.Debug("RequestRegistration : registeration request to Active state");
                // The target state is recorded before the request is sent, so the reply handlers
                // (ActiveState and StandbyState) accept a WAITING state aimed at their role.
                ChangeState(HAClientState.WAITING, HAClientState.ACTIVE_REGISTERED);
                m_HACtrlHandler.RequestRegisterActive(configuration.GetAllTargetAddress(), configuration.GetAllTargetSubnet());
                waitRedisStatusEvent.WaitOne(5 * 1000);
            }
            else
            {
                ChangeState(HAClientState.WAITING, HAClientState.STANDBY_REGISTERED);
                log.Debug("RequestRegistration : registeration request to Standby state");
                m_HACtrlHandler.RequestRegisterStandby();
                waitRedisStatusEvent.WaitOne(5 * 1000);
            }

            log.Debug(" RequestRegistration end ");
            return ERROR_CODE.SUCCESS;
        }

        /// <summary>
        /// Asks the server to unregister and then disables locally whatever the reply. It returns
        /// true when already disabled or when the reply event arrives within 5 s. When a
        /// registration from DISABLE is still in flight, no request is sent and the result is
        /// false, but DisableState still runs.
        /// </summary>
        private bool RequestUnregisteration()
        {
            bool isUnregistered = false;

            if (clientStatus.State == HAClientState.DISABLE)
            {
                return true;
            }

            log.Debug("[ClientServiceController] RequestUnregisteration : RequestUnregisteration Start ");

            if (clientStatus.State == HAClientState.WAITING && clientStatus.OldState == HAClientState.DISABLE)
            {
                isUnregistered = false;
            }
            else
            {
                ChangeState(HAClientState.WAITING, HAClientState.DISABLE);
                m_HACtrlHandler.RequestUnregistration();
                if (waitRedisStatusEvent.WaitOne(5 * 1000))
                {
                    isUnregistered = true;
                }
            }

            DisableState(HAClientDisableMode.NOT_DEFINED, true);
            log.Debug("[ClientServiceController] RequestUnregisteration : RequestUnregisteration End ");
            return isUnregistered;
        }

        /// <summary>
        /// Marker file whose presence records fake-active mode; errors are logged and swallowed.
        /// </summary>
        private void CreateFakeActiveStateFile()
        {
            lock (fakeactiveStateFileLocker)
            {
                try
                {
                    if (File.Exists(HAEnvironment.CLIENT_FAKEACTIVE_STATE_FILEPATH) == false)
                    {
                        using (FileStream fs = File.Create(HAEnvironment.CLIENT_FAKEACTIVE_STATE_FILEPATH))
                        { }
                    }
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ClientServiceController] CreateFakeActiveStateFile : Exception - {0} \n {1}", e.Message, e.StackTrace));
                }
            }
        }

        /// <summary>
        /// Removes the fake-active marker if present; errors are logged and swallowed.
        /// </summary>
        private void DeleteFakeActiveStateFile()
        {
            lock (fakeactiveStateFileLocker)
            {
                try
                {
                    if (File.Exists(HAEnvironment.CLIENT_FAKEACTIVE_STATE_FILEPATH))
                    {
                        log.Error(string.Format("[ClientServiceController] DeleteFakeActiveStateFile : File Exist"));
                        File.Delete(HAEnvironment.CLIENT_FAKEACTIVE_STATE_FILEPATH);
                        log.Error(string.Format("[ClientServiceController] DeleteFakeActiveStateFile : File Deleted"));
                    }
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ClientServiceController] DeleteFakeActiveStateFile : Exception - {0} \n {1}", e.Message, e.StackTrace));
                }
            }
        }

        public void SetMediaGateConfigIni(string ssmIPAddr)
        {
            WritePrivateProfileString("MEDIAGATEWAY", "MGNIC1", ssmIPAddr, HAEnvironment.MEDIAGATE_CONFIG_INI);
        }

        public string GetMediaGateConfigIni()
        {
            StringBuilder value = new StringBuilder(512);
            GetPrivateProfileString("MEDIAGATEWAY", "MGNIC1", "127.0.0.1", value, 512, HAEnvironment.MEDIAGATE_CONFIG_INI);
            return value.ToString();
        }

        /// <summary>
        /// Tears the client down to DISABLE. It stops monitoring, the heartbeat and the handler,
        /// drops the fake-active marker and repair timer, and may remove the target IP. It ends by
        /// deleting the registration marker; CompleteLogout succeeds because the state is already
        /// DISABLE.
        /// </summary>
        private void DisableState(HAClientDisableMode disableMode, bool isApproval)
        {
            StopHAClient();
            ChangeState(HAClientState.DISABLE);
            DeleteFakeActiveStateFile();

            log.Debug("[ClientServiceController] DisableState : FailureRepairTimer Stop");
            FailureRepairTimerStop();

            // The IP is removed only when the login file exists and a target address is set.
            // Services are reinitialised only when the previous state was standby or fake-active.
            if (IsTargetIPRemoveCondition())
            {
                if (CheckLogon() && string.IsNullOrEmpty(configuration.GetAllTargetAddress()) == false)
                {
                    NetworkConfigurator.NETWORKCONFIGURATOR_ERROR ipConfigErr = NetworkConfigurator.RemoveIP(configuration.GetAllTargetNetworCard(),
                                                                                  configuration.GetAllTargetAddress());
                    if (ipConfigErr == NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR)
                    {
                        log.Debug(string.Format("[ClientSerivceController] ClientServiceController : Target IP({0}) Remove Success",
                                                    configuration.GetAllTargetAddress()));
                    }
                }

                if (clientStatus.OldState == HAClientState.FAKEACTIVE_REGISTERED || clientStatus.OldState == HAClientState.STANDBY_REGISTERED)
                {
                    serviceHandler.InitializationCommandLine();
                }
            }

            log.Debug("[ClientServiceController] DisableState : end ");
            CompleteLogout();
        }

        /// <summary>
        /// Server reply to an active registration. Unapproved replies return true with no action,
        /// so an ENABLE handled only as a NORMAL acknowledgement changes nothing here. Approved
        /// replies stop the repair timer, check the NICs and start the active client.
        /// </summary>
        private bool ActiveState(string targetAddress, string targetSubnet, bool isApproval)
        {
            if (isApproval == false)
            {
                return true;
            }

            lock (lockObj)
            {
                try
                {
                    DeleteFakeActiveStateFile();
                    log.Debug("[ClientServiceController] ActiveState : FailureRepairTimer Stop");
                    FailureRepairTimerStop();

                    ERROR_CODE netErr = AllNetworkAvailable();
                    if (netErr != ERROR_CODE.SUCCESS)
                    {
                        log.Error(string.Format("[ClientServiceController] ActiveState : Network is not Available[{0}]", netErr));
                        OnErrorStatus(new ErrorInfo(netErr));
                        return false;
                    }

                    log.Debug("[ClientServiceController] ActiveState : Target IP - " + targetAddress);

                    // Accepted from ACTIVE_REGISTERED, from WAITING aimed at ACTIVE_REGISTERED,
                    // and from PENDING_REGISTERED. A failed StartActiveClient leaves the state
                    // unchanged and returns false.
                    if (clientStatus.State == HAClientState.ACTIVE_REGISTERED
                        || (clientStatus.State == HAClientState.WAITING && clientStatus.WaitingState == HAClientState.ACTIVE_REGISTERED)
                        || clientStatus.State == HAClientState.PENDING_REGISTERED)
                    {
                        if (StartActiveClient(targetAddress, targetSubnet, false))
                        {
                            ChangeState(HAClientState.ACTIVE_REGISTERED);
                            CompleteLogin();
                            return true;
                        }

                        log.Debug("[ClientServiceController] StartActiveClient is failed targetAddress:" + targetAddress);
                        return false;
                    }

                    log.Error(string.Format("[ClientServiceController] ActiveState : Failed - Client State is Not READY or PENDING_ACTIVE_REGISTERED! [STATE = {0}]",
                                                clientStatus.State));
                    return false;
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ClientServiceController] ClientServiceController : Exception - {0}\n{1}", e.Message, e.StackTrace));
                    return false;
                }
            }
        }

        /// <summary>
        /// Moves the client to standby. Its clean-up runs whatever the approval: the client-info
        /// INI and fake-active marker are deleted and the repair timer is stopped. Only approved
        /// calls change state.
        /// </summary>
        private bool StandbyState(bool isApproval)
        {
            lock (lockObj)
            {
                try
                {
                    DeleteRecordingServerClientInfoFile();
                    DeleteFakeActiveStateFile();
                    Console.WriteLine("[ClientServiceController] StandbyState : FailureRepairTimer Stop");
                    log.Debug("[ClientServiceController] StandbyState : FailureRepairTimer Stop");
                    FailureRepairTimerStop();

                    if (isApproval)
                    {
                        HAClientState curState = clientStatus.State;
                        Console.WriteLine("[ClientServiceController] StandbyState : Start ");
                        log.Debug("[ClientServiceController] StandbyState : Start ");

                        // Registered, waiting-for-standby and pending states go straight to
                        // STANDBY_REGISTERED before the standby client starts. The heartbeat it
                        // arms then sees the new state on its first tick.
                        if (curState == HAClientState.STANDBY_REGISTERED
                            || (clientStatus.State == HAClientState.WAITING && clientStatus.WaitingState == HAClientState.STANDBY_REGISTERED)
                            || clientStatus.State == HAClientState.PENDING_REGISTERED)
                        {
                            Console.WriteLine("ActiveState : Already Standby Client Registered [STATE = {0}]", curState);
                            log.Debug(string.Format("ActiveState : Already Standby Client Registered [STATE = {0}]", curState));
                            ChangeState(HAClientState.STANDBY_REGISTERED);
                            StartStandbyClient();
                            log.Debug("[ClientServiceController] StandbyState : End ");
                            Console.WriteLine("[ClientServiceController] StandbyState : End");
                            CompleteLogin();
                            return true;
                        }

                        // Leaving fake-active stops the active side (IP, monitoring, services)
                        // before starting standby, then clears IsFakeActive and saves with
                        // validation.
                        if (clientStatus.State == HAClientState.FAKEACTIVE_REGISTERED)
                        {
                            Console.WriteLine("[ClientServiceController] StandbyState : Previouse State is FAKEACTIVE");
                            ChangeState(HAClientState.WAITING, HAClientState.STANDBY_REGISTERED);
                            StopFakeActiveClient();
                            StartStandbyClient();
                            ChangeState(HAClientState.STANDBY_REGISTERED);
                            CompleteLogin();
                            configuration.IsFakeActive = false;
                            UpdateConfigFile(true);
                            return true;
                        }

                        Console.WriteLine("[ClientServiceController] StandbyState : State[{0}] WaitingState[{1}]", clientStatus.State, clientStatus.WaitingState);
                        log.Debug(string.Format("[ClientServiceController] StandbyState : State[{0}] WaitingState[{1}]", clientStatus.State, clientStatus.WaitingState));
                        return false;
                    }

                    Console.WriteLine("[ClientServiceController] StandbyState : Failed, Approval({0})", isApproval);
                    log.Debug(string.Format("[ClientServiceController] StandbyState : Failed, Approval({0})", isApproval));
                    return false;
                }
                catch (Exception e)
                {
                    Console.WriteLine("[ClientServiceController] ClientServiceController : Exception - {0}\n{1}", e.Message, e.StackTrace);
                    log.Error(string.Format("[ClientServiceController] ClientServiceController : Exception - {0}\n{1}", e.Message, e.StackTrace));
                    return false;
                }
            }
        }

        /// <summary>
        /// Switches a registered standby into fake-active. It stores the received target addresses
        /// and subnet in the configuration, stops the standby heartbeat, and starts the active
        /// client with the IP added locally. targetGuid is only printed.
        /// </summary>
        private void FakeActiveState(string targetAddresses, string targetSubnet, string targetGuid)
        {
            Console.WriteLine("[ClientServiceController] Start FakeActiveState: targetAddress{0}, targetAddress{1}, targetAddress{2}",
                                targetAddresses, targetSubnet, targetGuid);
            lock (lockObj)
            {
                try
                {
                    // Any other state only calls CompleteLogin, which writes the marker just for
                    // active or standby registered states, and returns.
                    if (clientStatus.State != HAClientState.STANDBY_REGISTERED)
                    {
                        Console.WriteLine("[ClientServiceController] FakeActiveState : incorrect call, now client [state ={0}]", clientStatus.State);
                        log.Debug(string.Format("[ClientServiceController] FakeActiveState : incorrect call, now client [state ={0}]", clientStatus.State));
                        CompleteLogin();
                        return;
                    }

                    CreateFakeActiveStateFile();
                    log.Debug(string.Format("[ClientServiceController] FakeActiveState : FakeActiveState targetAddress: {0}", targetAddresses));
                    log.Debug("[ClientServiceController] FakeActiveState : FailureRepairTimer Stop");
                    FailureRepairTimerStop();

                    // Records FAKEACTIVE_REGISTERED as the awaited state before the standby
                    // heartbeat is killed and the active side starts.
                    ChangeState(HAClientState.WAITING, HAClientState.FAKEACTIVE_REGISTERED);
                    StopStandbyClient();

                    configuration.SetAllTargetAddress(targetAddresses);
                    configuration.SetAllTargetSubnet(targetSubnet);
                    configuration.IsFakeActive = true;

                    if (StartActiveClient(targetAddresses, targetSubnet, true))
                    {
                        log.Debug("[ClientServiceController] FakeActiveState : targetAddresses add SUCCESS 111");
                        ChangeState(HAClientState.FAKEACTIVE_REGISTERED);
                        CompleteLogin();
                        Console.WriteLine("[ClientServiceController] FakeActiveState : targetAddresses add SUCCESS 111");
                    }
                    else
                    {
                        Console.WriteLine("[ClientServiceController] FakeActiveState : targetAddresses add FAIL DISABLE START");
                        log.Debug("[ClientServiceController] FakeActiveState : targetAddresses add FAIL DISABLE START");
                        // On failure the fake-active flags are cleared and saved. The marker file
                        // created above and the waiting state are left as they are.
                        configuration.FakeActiveSSMGuid = null;
                        configuration.IsFakeActive = false;
                        UpdateConfigFile(true);
                        return;
                    }

                    UpdateConfigFile(true);
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ClientServiceController] ClientServiceController : Exception - {0}\n{1}", e.Message, e.StackTrace));
                }
            }
        }

        private bool IsValidIP(string ip)
        {
            string[] octets = ip.Split('.');
            if (octets.Length != 4)
            {
                return false;
            }

            foreach (string octet in octets)
            {
                int value;
                if (int.TryParse(octet, out value) == false)
                {
                    return false;
                }
                if (value < 0 || value > 255)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Repair-timer callback, every 5 s while armed. An active client acts only with the login
        /// file present and all NICs up. It may remove the target IP and stop the services, then
        /// retries registration with the timeout. A standby client retries registration unless it
        /// is fake-active, in which case the timer stops.
        /// </summary>
        private void FailureRepair(object obj)
        {
            ERROR_CODE errorType = clientStatus.ErrInfo.errorType;
            log.Debug(string.Format("[ClientSerivceController] FailureRepair : Received ERROR_CODE =====================>{0}", errorType));

            if (configuration.IsActive)
            {
                OnServiceProgressChanged("Repair Timer|Working..||");
                if (CheckLogon() && AllNetworkAvailable() == ERROR_CODE.SUCCESS)
                {
                    // IsTargetIPRemoveCondition returns false for an active client with no
                    // recorded error or with a server/handler error, so the IP stays while the
                    // server is unreachable.
                    if (IsTargetIPRemoveCondition() && string.IsNullOrEmpty(configuration.GetAllTargetAddress()) == false)
                    {
                        NetworkConfigurator.NETWORKCONFIGURATOR_ERROR ipConfigErr = NetworkConfigurator.RemoveIP(configuration.GetAllTargetNetworCard(),
                                                                                      configuration.GetAllTargetAddress());
                        if (ipConfigErr == NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR)
                        {
                            log.Debug(string.Format("[ClientSerivceController] FailureRepair : Target IP({0}) Remove Success", configuration.GetAllTargetAddress()));
                            OnServiceProgressChanged("TARGET_IP|Removed||");
                        }
                        else
                        {
                            OnErrorStatus(new ErrorInfo(ERROR_CODE.TARGET_IP_REMOVED_FAILED));
                            OnServiceProgressChanged("TARGET_IP|Remove|failed|");
                        }
                    }

                    // These two codes leave the command line and target services running; every
                    // other error stops them before failback.
                    if (errorType == ERROR_CODE.SERVER_DISCONNECT_SERVER_DOWN || errorType == ERROR_CODE.START_REDIS_MESSAGE_HANDLER_FAILED)
                    {
                        log.Debug("[ClientServiceConrtoller] StateControl :: server is down, don't start serviceHandler.StopCommandLine###########");
                    }
                    else
                    {
                        log.Debug("[ClientServiceConrtoller] StateControl :: serviceHandler.StopCommandLine start###########");
                        serviceHandler.StopCommandLine();
                        serviceHandler.StopTargetServices();
                        log.Debug("[ClientServiceConrtoller] StateControl :: serviceHandler.StopCommandLine end############");
                    }

                    OnServiceProgressChanged("Try to|Auto Failback..||");
                    // Registration only sends when the state is DISABLE, so a client still in
                    // another state makes this call return SUCCESS without contacting the server.
                    RequestRegistration(false, true, true);
                }
            }
            else
            {
                if (clientStatus.State != HAClientState.FAKEACTIVE_REGISTERED)
                {
                    RequestRegistration(false, true, true);
                    return;
                }
                FailureRepairTimerStop();
            }
        }

        /// <summary>
        /// Stops file monitoring without the flag StopFakeActiveClient passes for active clients,
        /// kills the heartbeat if one was started, and stops the handler without discarding it.
        /// </summary>
        private void StopHAClient()
        {
            fileHandler.StopMonitoring(configuration.GetAllTargetAddress(), configuration.ServerAddress, configuration.ServerPort, false);
            log.Debug("[ClientSerivceController] StopHAClient : Stop Monitoring Configuration File");

            if (heartbeatTimer_ID != 0)
            {
                timeKillEvent(heartbeatTimer_ID);
            }
            OnServiceProgressChanged("HeartBeat|Stopped||");
            log.Debug("[ClientSerivceController] StopHAClient : Stop Heartbeat");

            if (m_HACtrlHandler != null)
            {
                m_HACtrlHandler.Stop();
            }
            log.Debug("[ClientSerivceController] StopHAClient : messageHandler Wait Stopped..");
            log.Debug("[ClientSerivceController] StopHAClient : messageHandler Stopped");
        }

        /// <summary>
        /// Starts the active role: restarts the 1 s heartbeat, sets up the target IP, syncs
        /// configuration files and starts the services. The heartbeat is already running even when
        /// this returns false.
        /// </summary>
        private bool StartActiveClient(string targetAddress, string targetSubnet, bool bFakeActive = false)
        {
            if (heartbeatTimer_ID != 0)
            {
                timeKillEvent(heartbeatTimer_ID);
            }
            heartbeatTimer_ID = timeSetEvent(1000, 0, lpWakeupTimer, 0, (int)fuEvent.TIME_PERIODIC);
            log.Debug("StartActiveClient : Start Heartbeat");
            OnServiceProgressChanged("HeartBeat|Started||");

            // Fake-active adds the IP here, saves the address with validation, and waits 5 s
            // before pulling the configuration from the server side. The normal active path pushes
            // its configuration instead and leaves IP handling to the virtual-IP timer, armed at
            // once and then every 5 s.
            if (bFakeActive)
            {
                NetworkConfigurator.NETWORKCONFIGURATOR_ERROR ipConfigErr = NetworkConfigurator.AddIP(configuration.GetAllTargetNetworCard(),
                                                                              targetAddress,
                                                                              targetSubnet,
                                                                              false);
                if (ipConfigErr == NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR)
                {
                    configuration.SetAllTargetAddress(targetAddress);
                    ERROR_CODE updateErr = UpdateConfigFile(true);
                    if (updateErr != ERROR_CODE.SUCCESS)
                    {
                        OnErrorStatus(new ErrorInfo(updateErr));
                        log.Error("[ClientSerivceController] StartActiveClient : configuration UpdateConfiguration Error..");
                        OnServiceProgressChanged("TARGET_IP|Add|failed|" + updateErr.ToString());
                        Console.WriteLine("[ClientSerivceController] StartActiveClient : configuration UpdateConfiguration Error..");
                        return false;
                    }
                    Thread.Sleep(5 * 1000);
                }
                else
                {
                    OnErrorStatus(new ErrorInfo(ERROR_CODE.TARGET_IP_ADD_FAILED));
                    log.Error(string.Format("[ClientSerivceController] StartActiveClient : Error AddIP - {0}", ipConfigErr));
                    OnServiceProgressChanged("TARGET_IP|Add|failed|" + ipConfigErr.ToString());
                    Console.WriteLine("[ClientSerivceController] StartActiveClient : Error AddIP - {0}", ipConfigErr);
                    return false;
                }

                OnServiceProgressChanged("TARGET_IP|Added||");
                fileHandler.GetRSConfigFromRedis(targetAddress, configuration.ServerAddress, configuration.ServerPort);
                log.Debug("StartActiveClient : Update Configuration File");
            }
            else
            {
                fileHandler.SetRSConfigToRedis(targetAddress, configuration.ServerAddress, configuration.ServerPort);
                AddVirtualIPTimer.Change(0, 5 * 1000);
                log.Debug("StartActiveClient : Update Configuration File");
            }

            fileHandler.StartMonitoring();
            log.Debug("StartActiveClient : Start Configuration File Monitoring");

            // Command-line initialisation runs only for the normal active role; StartCommandLine
            // runs only for fake-active; target services start in both cases.
            if (clientStatus.State == HAClientState.ACTIVE_REGISTERED
                || (clientStatus.State == HAClientState.WAITING && clientStatus.WaitingState == HAClientState.ACTIVE_REGISTERED))
            {
                serviceHandler.InitializationCommandLine();
            }

            if (bFakeActive)
            {
                serviceHandler.StartCommandLine();
            }

            serviceHandler.StartTargetServices();
            log.Debug("StartActiveClient : Media Server Start");
            return true;
        }

        /// <summary>
        /// Undoes the active side: the IP (when removal is allowed), file monitoring, the
        /// heartbeat, and the command line and target services, ending with TerminationCommandLine.
        /// </summary>
        private void StopFakeActiveClient()
        {
            log.Debug("StopActiveClient : Stop Active Client");

            if (IsTargetIPRemoveCondition() && string.IsNullOrEmpty(configuration.GetAllTargetAddress()) == false)
            {
                NetworkConfigurator.NETWORKCONFIGURATOR_ERROR ipConfigErr = NetworkConfigurator.RemoveIP(configuration.GetAllTargetNetworCard(),
                                                                              configuration.GetAllTargetAddress());
                if (ipConfigErr == NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR)
                {
                    log.Debug("[ClientSerivceController] StopActiveClient : Remove Target IP - Success");
                }
                else
                {
                    OnErrorStatus(new ErrorInfo(ERROR_CODE.TARGET_IP_REMOVED_FAILED));
                    log.Error(string.Format("[ClientSerivceController] StopActiveClient : Error RemoveIP - {0}", ipConfigErr));
                }
            }

            // StopMonitoring gets true only when the configuration is active, which differs from
            // the false passed by StopHAClient.
            if (configuration.IsActive)
            {
                fileHandler.StopMonitoring(configuration.GetAllTargetAddress(), configuration.ServerAddress, configuration.ServerPort, true);
            }
            else
            {
                fileHandler.StopMonitoring(configuration.GetAllTargetAddress(), configuration.ServerAddress, configuration.ServerPort, false);
            }
            log.Debug("[ClientSerivceController] StopActiveClient : Stop Monitoring Configuration File");

            if (heartbeatTimer_ID != 0)
            {
                timeKillEvent(heartbeatTimer_ID);
            }
            log.Debug("[ClientSerivceController] StopActiveClient : Stop Heartbeat");

            serviceHandler.StopCommandLine();
            serviceHandler.StopTargetServices();
            serviceHandler.TerminationCommandLine();
        }

        /// <summary>
        /// Starts the standby role. It needs a running handler, sends one standby heartbeat at
        /// once, and restarts the 1 s timer for the rest. It then stops the local services and
        /// removes any configured target IP. A removal that succeeds clears the target address and
        /// subnet and saves without validation; a failure queues TARGET_IP_REMOVED_FAILED and keeps
        /// them.
        /// </summary>
        private void StartStandbyClient()
        {
            Console.WriteLine("StartStandbyClient : Standby Client Start");
            log.Debug("StartStandbyClient : Standby Client Start");

            if (m_HACtrlHandler.GetStatus != ModuleStatus.RUNNING)
            {
                log.Debug("[ClientSerivceController] StartStandbyClient : messageHandler can't start.");
                Console.WriteLine("[ClientSerivceController] StartStandbyClient : messageHandler can't start.");
                OnErrorStatus(new ErrorInfo(ERROR_CODE.START_REDIS_MESSAGE_HANDLER_FAILED));
                return;
            }

            m_HACtrlHandler.StandbyHeartBeat();

            if (heartbeatTimer_ID != 0)
            {
                timeKillEvent(heartbeatTimer_ID);
            }
            heartbeatTimer_ID = timeSetEvent(1000, 0, lpWakeupTimer, 0, (int)fuEvent.TIME_PERIODIC);
            log.Debug("StartStandbyClient : Start Heartbeat");

            serviceHandler.StopCommandLine();
            serviceHandler.StopTargetServices();
            serviceHandler.TerminationCommandLine();

            if (string.IsNullOrEmpty(configuration.GetAllTargetAddress()) == false)
            {
                NetworkConfigurator.NETWORKCONFIGURATOR_ERROR ipConfigErr = NetworkConfigurator.RemoveIP(configuration.GetAllTargetNetworCard(),
                                                                              configuration.GetAllTargetAddress());
                if (ipConfigErr == NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR)
                {
                    configuration.SetAllTargetAddress(null);
                    configuration.SetAllTargetSubnet(null);
                    UpdateConfigFile(false);
                    log.Debug("[ClientSerivceController] StartStandbyClient : Remove Target IP - Success");
                    return;
                }

                OnErrorStatus(new ErrorInfo(ERROR_CODE.TARGET_IP_REMOVED_FAILED));
                log.Error(string.Format("[ClientSerivceController] StartStandbyClient : Error RemoveIP - {0}", ipConfigErr));
            }
        }

        /// <summary>
        /// Stops only the heartbeat timer; services and IP are handled by the caller's next step.
        /// </summary>
        private void StopStandbyClient()
        {
            log.Debug("[ClientSerivceController] StopStandbyClient : Standby Client Stop");
            if (heartbeatTimer_ID != 0)
            {
                timeKillEvent(heartbeatTimer_ID);
            }
            log.Debug("StopStandbyClient : Stop Heartbeat");
        }

        /// <summary>
        /// For WAITING, records the awaited state through SetWaitingState and notifies the UI only
        /// when no error is recorded, so a shown error isn't replaced by the waiting notice. Any
        /// other state goes to the single-argument overload.
        /// </summary>
        private void ChangeState(HAClientState newState, HAClientState waitingState)
        {
            if (newState == HAClientState.WAITING)
            {
                clientStatus.SetWaitingState(waitingState);
                if (clientStatus.ErrInfo == null || clientStatus.ErrInfo.errorType == ERROR_CODE.SUCCESS)
                {
                    pipeHandler.SendToUi(PIPE_CLIENT_MESSAGE_TYPE.SERVICE_NOTIFY_STATUS_UPDATED, clientStatus);
                }
            }
            else
            {
                ChangeState(newState);
            }
        }

        /// <summary>
        /// Sets the state and pushes clientStatus to the UI; an exception from either is logged and
        /// not passed on, so callers carry on with their transition.
        /// </summary>
        private void ChangeState(HAClientState newState)
        {
            log.Debug(string.Format(" ChangeState Start newState : {0}", newState));
            try
            {
                clientStatus.State = newState;
                pipeHandler.SendToUi(PIPE_CLIENT_MESSAGE_TYPE.SERVICE_NOTIFY_STATUS_UPDATED, clientStatus);
            }
            catch (Exception e)
            {
                log.Error(string.Format("ChangeState Error : {0}", e));
            }
            log.Debug(string.Format(" ChangeState End newState : {0}", newState));
        }

        /// <summary>
        /// Decides whether the target IP should come off. Server-side failures keep it (false) and
        /// local network or reception failures remove it (true). With no error or another code the
        /// role decides: active keeps it and standby removes it. Example: active with
        /// REDIS_CONNECTION_FAILED gives false; active with a NIC DOWN gives true.
        /// </summary>
        private bool IsTargetIPRemoveCondition()
        {
            if (clientStatus.ErrInfo != null && clientStatus.ErrInfo.errorType != ERROR_CODE.SUCCESS)
            {
                switch (clientStatus.ErrInfo.errorType)
                {
                    case ERROR_CODE.START_REDIS_MESSAGE_HANDLER_FAILED:
                    case ERROR_CODE.REDIS_CONNECTION_FAILED:
                    case ERROR_CODE.SERVER_DISCONNECT_SERVER_DOWN:
                        return false;

                    case ERROR_CODE.TARGET_IP_REMOVED_FAILED:
                    case ERROR_CODE.REDIS_RECEPTION_FAILED:
                    case ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_DOWN:
                    case ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID:
                    case ERROR_CODE.SERVER_DISCONNECT_SERVER_RESPONSE_TIMEOUT:
                        return true;
                }
            }

            if (configuration.IsActive)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same code list as the overload below, applied to the recorded ErrInfo; a null or SUCCESS
        /// error gives false.
        /// </summary>
        private bool IsAutoRepaireCondition()
        {
            if (clientStatus.ErrInfo != null && clientStatus.ErrInfo.errorType != ERROR_CODE.SUCCESS)
            {
                switch (clientStatus.ErrInfo.errorType)
                {
                    case ERROR_CODE.TARGET_SERVICE_DOWN:
                    case ERROR_CODE.START_REDIS_MESSAGE_HANDLER_FAILED:
                    case ERROR_CODE.REDIS_CONNECTION_FAILED:
                    case ERROR_CODE.REDIS_RECEPTION_FAILED:
                    case ERROR_CODE.REDIS_SERVER_NO_RESPONSE:
                    case ERROR_CODE.SERVER_DISCONNECT_SERVER_DOWN:
                    case ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_DOWN:
                    case ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID:
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Error codes that arm the repair timer in ErrorHandler and, while it runs, are dropped as
        /// already being repaired.
        /// </summary>
        private bool IsAutoRepaireCondition(ERROR_CODE errorType)
        {
            switch (errorType)
            {
                case ERROR_CODE.TARGET_SERVICE_DOWN:
                case ERROR_CODE.START_REDIS_MESSAGE_HANDLER_FAILED:
                case ERROR_CODE.REDIS_CONNECTION_FAILED:
                case ERROR_CODE.REDIS_RECEPTION_FAILED:
                case ERROR_CODE.REDIS_SERVER_NO_RESPONSE:
                case ERROR_CODE.SERVER_DISCONNECT_SERVER_DOWN:
                case ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_DOWN:
                case ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Deletes the client-info INI file under its own lock; a failure is logged and swallowed.
        /// </summary>
        private void DeleteRecordingServerClientInfoFile()
        {
            lock (rsClientInfoLocker)
            {
                try
                {
                    if (File.Exists(HAEnvironment.RECORDINGSERVER_CLIENTINFO_INI))
                    {
                        File.Delete(HAEnvironment.RECORDINGSERVER_CLIENTINFO_INI);
                    }
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ClientServiceController] DeleteRecordingServerClientInfoFile : Exception - {0}\n {1}", e.Message, e.StackTrace));
                }
            }
        }

        private bool isRepairMode { get; set; }

        /// <summary>
        /// Lock-guarded access to the repair flag, set by the repair timer start and stop methods
        /// and read by ErrorHandler from another thread.
        /// </summary>
        public bool IsRepairModeRunning
        {
            get
            {
                lock (repairTimerStatusLocker)
                {
                    return isRepairMode;
                }
            }
            set
            {
                lock (repairTimerStatusLocker)
                {
                    isRepairMode = value;
                }
            }
        }

        private bool isNowRegistering { get; set; }

        /// <summary>
        /// Same lock-guarded pattern for a registration-in-progress flag.
        /// </summary>
        public bool IsNowRequestRegistration
        {
            get
            {
                lock (RequestRegistrationStatusLocker)
                {
                    return isNowRegistering;
                }
            }
            set
            {
                lock (RequestRegistrationStatusLocker)
                {
                    isNowRegistering = value;
                }
            }
        }
        #endregion

        #region MessageHandler callback Function

        /// <summary>
        /// Handles a request read through the file interface and writes a response with the result
        /// code for that file. An exception anywhere is logged, and no response is written for that
        /// request.
        /// </summary>
        private void OnReceiveFileRequest(RequestFileInfo requestFileInfo)
        {
            FileMessage.RequestToClient request = (FileMessage.RequestToClient)requestFileInfo.Data;

            // Matching ignores case: "enable", "Enable" and "ENABLE" all take the ENABLE branch.
            string message = request.ProcessRequest.ToUpper();
            string requestFile = requestFileInfo.FileName;
            ERROR_CODE resultErrCode = ERROR_CODE.SUCCESS;

            try
            {
                if (message == "ENABLE")
                {
                    // An already registered client only re-saves its current configuration without
                    // validation; the incoming settings are not applied.
                    if (clientStatus.State == HAClientState.ACTIVE_REGISTERED
                        || clientStatus.State == HAClientState.STANDBY_REGISTERED)
                    {
                        log.Debug("[ClientServiceController] OnReceiveFileRequest : Already Enabled");
                        resultErrCode = ERROR_CODE.SUCCESS;

                        UpdateConfigFile(false);
                    }
                    else
                    {
                        // The incoming settings are applied and saved with validation before
                        // registering; the save result does not stop the registration attempt.
                        configuration.SetConfigData(request.ClientConfig);
                        this.UpdateConfigFile(true);

                        log.Debug("[ClientServiceController] OnReceiveFileRequest : Request Registeration..");
                        resultErrCode = RequestRegistration(true, true, false);

                        if (resultErrCode == ERROR_CODE.SUCCESS)
                        {
                            log.Debug("[ClientServiceController] OnReceiveFileRequest : Request Registeration - Wait Response ");

                            int waitingTimeout = 0;
                            // The wait is never shorter than HA_START_TIMEOUT: a smaller
                            // configured value is raised to it, and a larger one is kept.
                            if (configuration.HAStartTimeout < HAEnvironment.HA_START_TIMEOUT)
                            {
                                waitingTimeout = HAEnvironment.HA_START_TIMEOUT;
                            }
                            else
                            {
                                waitingTimeout = configuration.HAStartTimeout;
                            }

                            int waitingTime = 0;
                            // The loop ends only through the two breaks inside: a recorded error
                            // or registered state, or waitingTime passing waitingTimeout. With a
                            // timeout of 30, the 31st one-second sleep makes waitingTime 31 and
                            // ends the wait after about 31 s. An error already in ErrInfo when the
                            // wait begins ends it before any sleep.
                            while (clientStatus.ErrInfo == null 
                                || clientStatus.ErrInfo.errorType == ERROR_CODE.SUCCESS 
                                || (clientStatus.State != HAClientState.ACTIVE_REGISTERED || clientStatus.State != HAClientState.STANDBY_REGISTERED))
                            {
                                if ((clientStatus.ErrInfo != null && clientStatus.ErrInfo.errorType != ERROR_CODE.SUCCESS)
                                    || clientStatus.State == HAClientState.ACTIVE_REGISTERED || clientStatus.State == HAClientState.STANDBY_REGISTERED)
                                {
                                    break;
                                }

                                waitingTime += 1;
                                log.Debug(string.Format("[ClientServiceController] OnReceiveFileRequest : Wait Active or Standby State({0})", waitingTime));
                                Thread.Sleep(1000);

                                if (waitingTime > waitingTimeout)
                                {
                                    log.Error("[RedisMessageHandler] OnReceiveFileRequest :  timeout Active or Standby State");
                                    break;
                                }
                            }

                            // A registered state gives SUCCESS; otherwise the recorded error code
                            // is returned, or CLIENT_ENABLE_FAILED_UNCONDITIONAL when none is
                            // recorded.
                            if ((clientStatus.State == HAClientState.ACTIVE_REGISTERED || clientStatus.State == HAClientState.STANDBY_REGISTERED))
                            {
                                log.Debug("[ClientServiceController] OnReceiveFileRequest : Request Registeration - Success ");
                                resultErrCode = ERROR_CODE.SUCCESS;
                            }
                            else
                            {
                                if (clientStatus.ErrInfo != null && clientStatus.ErrInfo.errorType != ERROR_CODE.SUCCESS)
                                {
                                    resultErrCode = clientStatus.ErrInfo.errorType;
                                }
                                else
                                {
                                    resultErrCode = ERROR_CODE.CLIENT_ENABLE_FAILED_UNCONDITIONAL;
                                }

                                log.Debug(string.Format("[ClientServiceController] OnReceiveFileRequest : Request Registeration - Failed({0}) ",
                                                                LangManager.TransLanguage((int)resultErrCode)));
                            }
                        }
                    }           
                }
                else if (message == "DISABLE")
                {
                    // Already disabled: only IsHAEnable is cleared and saved. Otherwise the
                    // request's settings are saved with HA off and the client unregisters. Both
                    // report SUCCESS whatever RequestUnregisteration returns.
                    if (clientStatus.State == HAClientState.DISABLE)
                    {
                        log.Debug("[ClientServiceController] OnReceiveFileRequest : Already Disabled");
                        resultErrCode = ERROR_CODE.SUCCESS;

                        configuration.IsHAEnable = false;
                        UpdateConfigFile(false);
                    }
                    else
                    {
                        request.ClientConfig.IsHAEnable = false;

                        configuration.SetConfigData(request.ClientConfig);
                        this.UpdateConfigFile(false);

                        this.RequestUnregisteration();
                        log.Debug("[ClientServiceController] OnReceiveFileRequest : Disabled");
                        resultErrCode = ERROR_CODE.SUCCESS;
                    }        
                }
                else if (message == "SAVE")
                {
                    // The overload called next copies the same settings again before saving
                    // without validation; its save result becomes the response.
                    configuration.SetConfigData(request.ClientConfig);
                    resultErrCode = UpdateConfigFile(false, request.ClientConfig);

                    log.Debug(string.Format("[ClientServiceController] OnReceiveFileRequest : Config Update Result - {0}", LangManager.TransLanguage((int)resultErrCode)));
                }
                else
                {
                    log.Debug(string.Format("[ClientServiceController] OnReceiveFileRequest : Invalid Request[{0}] - {1}",
                                                message, LangManager.TransLanguage((int)ERROR_CODE.CLIENT_INVALID_REQUEST_ERROR)));
                    resultErrCode = ERROR_CODE.CLIENT_INVALID_REQUEST_ERROR;
                }

                fileInterface.Response(requestFile, resultErrCode);
            }
            catch (Exception e)
            {
                log.Error(string.Format("[ClientServiceController] OnReceiveFileRequest : exception - e{0}\n{1}", e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Message handler callback. It deserialises the payload with a custom binder and sorts it
        /// by response type. Server errors go to the error queue. Other messages may be
        /// acknowledged, then drive a state change under lockHAClientsStatus. A message that fails
        /// to deserialise or handle is only logged.
        /// </summary>
        private void OnReceiveRedisMessage(byte[] recvMessage, int nReceivedLen)
        {
            if (recvMessage == null) return;
            
            try
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Binder = new MessageBinder();
                MemoryStream stream = new MemoryStream(recvMessage);

                REDIS_MESSAGE message = formatter.Deserialize(stream) as REDIS_MESSAGE;
                MESSAGE_RESPONSE messageRespond = message.MessageResponse;
                RESPONSE_TYPE respondType = messageRespond.ResponseType;

                bool isApproval = false;

                if (messageRespond.ResponseType == RESPONSE_TYPE.SERVER_ERROR)
                {
                    OnErrorStatus((ErrorInfo)messageRespond.ResponseMessage);
                }
                else
                {
                    // WAITING replies are only logged; they still fall through to the state switch
                    // below with isApproval false.
                    if (respondType == RESPONSE_TYPE.WAITING)
                    {
                        log.Debug(string.Format("[m_HACtrlHanlder] OnReceiveRedisMessage : Server Command Wait.. -> {0}",
                                                    message.MessageType));
                    }
                    else if (respondType == RESPONSE_TYPE.SERVER_APPROVAL)
                    {
                        //  Server에서 수행을 허가한 메시지는 server에서 이미 ACK를 보낸 상태이기 때문에
                        //  메로바 전달하여 ACK를 보내지 않는다. 
                        isApproval = true;
                        log.Debug(string.Format("[m_HACtrlHanlder] OnReceiveRedisMessage : Server Approval -> {0}({1})",
                                                    message.MessageType, isApproval));
                    }
                    else if (respondType == RESPONSE_TYPE.NORMAL)
                    {
                        // NORMAL messages are acknowledged first and then handled unapproved, so
                        // ENABLE changes nothing in ActiveState but still signals the waiter.
                        m_HACtrlHandler.Respond(message);
                    }

                    //redis message handling 시 client state 변경 충돌 방지.

                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(lockHAClientsStatus, ref lockTaken);
                        // A disabled client ignores every message type, so none of the waiters is
                        // signalled; the finally block still releases the lock after this return.
                        if (clientStatus.State == HAClientState.DISABLE) return;

                        log.Debug(string.Format("[m_HACtrlHanlder] OnReceiveRedisMessage : Server Approval -> {0}({1})",
                                                  message.ServiceAddress, message.MessageType));

                        switch (message.MessageType)
                        {
                            case REDIS_MESSAGE_TYPE.ENABLE:
                                // The event is set after the transition, so a registration waiter
                                // resumes only once ActiveState or StandbyState has finished.
                                ActiveState(message.ServiceAddress, message.ServiceSubnet, isApproval);
                                waitRedisStatusEvent.Set();
                                break;

                            case REDIS_MESSAGE_TYPE.STANDBY:
                                StandbyState(isApproval);
                                waitRedisStatusEvent.Set();
                                break;

                            case REDIS_MESSAGE_TYPE.UNREGISTERED:
                                waitRedisStatusEvent.Set();
                                break;
                            case REDIS_MESSAGE_TYPE.FAKE_ACTIVE:
                                // Fake-active transitions ignore the approval flag and don't
                                // signal waitRedisStatusEvent; FAKE_STANBY always runs
                                // StandbyState as approved.
                                FakeActiveState(message.ServiceAddress, message.ServiceSubnet, message.SSMGuid);
                                break;
                            case REDIS_MESSAGE_TYPE.FAKE_STANBY:
                                StandbyState(true);
                                break;
                        }
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(lockHAClientsStatus);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("[ClientServiceController] OnReceiveRedisMessage : exception - e{0}\n{1}", e.Message, e.StackTrace));

            }
        }

        #endregion

        #region ErrorHandler
        private void ClearErrorQueue()
        {
            lock (lockErrorQueue)
            {
                try
                {
                    if (errorQueue != null) errorQueue.Clear();
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ClientServiceController] ClearErrorQueue : errorQueue.Clear Exception - {0}", e.Message));
                }
            }
        }
        /// <summary>
        /// Queues an error unless one with the same code is already waiting, so a flood of
        /// identical errors is handled once per drain. The copy taken with ToArray is only for the
        /// scan.
        /// </summary>
        private void OnErrorStatus(ErrorInfo errorInfo)
        {
            ErrorInfo[] queueArray;
            lock (lockErrorQueue)
            {
                queueArray = errorQueue.ToArray();
                foreach (ErrorInfo item in queueArray)
                {
                    if (item.errorType.Equals(errorInfo.errorType))
                    {
                        log.Debug(string.Format("[ClientSerivceController] OnErrorStatus : Same Error is Exist in Queue / Discard Err[{0}]", errorInfo.errorType));
                        return;
                    }
                }
                errorQueue.Enqueue(errorInfo);
            }
        }
        /// <summary>
        /// Timer callback that handles one queued error per second. It may first convert the code
        /// after checking the NICs. It then either drops the error because a repair is under way,
        /// or records a copy in clientStatus, notifies the UI and may arm the repair timer.
        /// </summary>
        private void ErrorHandler(Object obj)
        {
            ErrorInfo errorInfo = null;
            ERROR_CODE netCheck;
            String message;
            lock (lockErrorQueue)
            {
                try
                {
                    if (errorQueue != null && errorQueue.Count > 0)
                        errorInfo = errorQueue.Dequeue();
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ClientServiceController] ErrorHandler : errorQueue.Dequeue Exception - {0}", e.Message));
                    return;
                }
            }
            if (errorInfo != null)
            {
                #region Network Error Handling

                log.Debug(string.Format("[ClientSerivceController] OnErrorStatus : ErrorType before convert. {0}", errorInfo.errorType));

                // A lost message stream with every NIC up is blamed on the server and becomes
                // SERVER_DISCONNECT_SERVER_DOWN. With a NIC down the original code is kept.
                if (errorInfo.errorType == ERROR_CODE.REDIS_RECEPTION_FAILED || errorInfo.errorType == ERROR_CODE.REDIS_SERVER_NO_RESPONSE)
                {

                    if (AllNetworkAvailable() == ERROR_CODE.SUCCESS) // all NIC is OK
                    {
                        errorInfo.errorType = ERROR_CODE.SERVER_DISCONNECT_SERVER_DOWN;
                    }

                }
                else if (errorInfo.errorType == ERROR_CODE.TARGET_IP_ADD_FAILED || errorInfo.errorType == ERROR_CODE.TARGET_IP_REMOVED_FAILED)
                {
                    // An IP add or remove failure is replaced by the NIC error when a card is
                    // down, so the UI shows the cause rather than the symptom.
                    netCheck = AllNetworkAvailable();
                    if (netCheck != ERROR_CODE.SUCCESS)
                    {
                        errorInfo.errorType = netCheck;
                    }
                }

                #endregion

                try
                {
                    // While the repair timer runs, any auto-repair error is dropped before it
                    // reaches clientStatus, so the recorded error stays the one that started the
                    // repair.
                    if (IsRepairModeRunning == true && IsAutoRepaireCondition(errorInfo.errorType))
                    {
                        log.Debug(string.Format("[ClientSerivceController] OnErrorStatus : Now, Auto repair is running. So, ignore the error(e:{0})",
                                                    errorInfo.errorType));
                        return;
                    }
                    message = errorInfo.GetErrorMessage();
                    // A clone is stored because the dequeued object was changed in place above and
                    // may be shared with its producer.
                    clientStatus.ErrInfo = (ErrorInfo)errorInfo.Clone();

                    pipeHandler.SendToUi(PIPE_CLIENT_MESSAGE_TYPE.SERVICE_NOTIFY_STATUS_UPDATED, clientStatus);
                    log.Debug(string.Format("[ClientSerivceController] OnErrorStatus : SendToUi[SERVICE_NOTIFY_STATUS_UPDATED, {0}]",
                                                clientStatus.ErrInfo.errorType));

                    if (IsAutoRepaireCondition())
                    {
                        log.Debug("[ClientSerivceController] OnErrorStatus : FailureRepairTimer Start");
                        FailureRepairTimerStart();
                    }

                    log.Error(string.Format("[ClientSerivceController] OnErrorStatus :{0}", message));
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ClientServiceController] ErrorHandler : error handling Exception - {0}", e.Message));
                }
            }
        }
        #endregion

        #region NetworkStatusChecker
        /// <summary>
        /// Checks each card that GetNICStatus reports for the client card name; the first one not
        /// UP decides the result. DOWN maps to the DOWN code, and INVALID or any other status to
        /// the INVALID code. An empty card name gives SUCCESS.
        /// </summary>
        private ERROR_CODE HANetworkAvailable()
        {
            ERROR_CODE netErrCode = ERROR_CODE.SUCCESS;

            if (string.IsNullOrEmpty(configuration.ClientNetworkCard) == false)
            {
                Dictionary<string, NetworkConfigurator.NIC_STATUS> nicStatus;
                NetworkConfigurator.GetNICStatus(configuration.ClientNetworkCard, out nicStatus);
                foreach (KeyValuePair<string, NetworkConfigurator.NIC_STATUS> nic in nicStatus)
                {
                    if (nic.Value != NetworkConfigurator.NIC_STATUS.UP)
                    {
                        if (nic.Value == NetworkConfigurator.NIC_STATUS.DOWN)
                        {
                            netErrCode = ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_DOWN;
                        }
                        else if (nic.Value == NetworkConfigurator.NIC_STATUS.INVALID)
                        {
                            netErrCode = ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID;
                        }
                        else
                        {
                            netErrCode = ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID;
                        }

                        log.Error(string.Format("[ClientServiceController] HANetworkAvailable : Client NIC Status - {0} / {1}", nic.Key, nic.Value));
                        return netErrCode;
                    }
                }
            }

            return netErrCode;
        }

        /// <summary>
        /// Same check for TargetNetworkCard1 only, reported with the same client network-card
        /// codes.
        /// </summary>
        private ERROR_CODE TargetNetworkAvailable()
        {
            ERROR_CODE targetNetErr = ERROR_CODE.SUCCESS;

            if (string.IsNullOrEmpty(configuration.TargetNetworkCard1) == false)
            {
                Dictionary<string, NetworkConfigurator.NIC_STATUS> nicStatus;
                NetworkConfigurator.GetNICStatus(configuration.TargetNetworkCard1 , out nicStatus);
                foreach (KeyValuePair<string, NetworkConfigurator.NIC_STATUS> nic in nicStatus)
                {
                    if (nic.Value != NetworkConfigurator.NIC_STATUS.UP)
                    {
                        if (nic.Value == NetworkConfigurator.NIC_STATUS.DOWN)
                        {
                            targetNetErr = ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_DOWN;
                        }
                        else if (nic.Value == NetworkConfigurator.NIC_STATUS.INVALID)
                        {
                            targetNetErr = ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID;
                        }
                        else
                        {
                            targetNetErr = ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID;
                        }

                        log.Error(string.Format("[ClientServiceController] TargetNetworkAvailable : Client NIC Status - {0} / {1}", nic.Key, nic.Value));
                        return targetNetErr;
                    }
                }
            }

            return targetNetErr;
        }
        /// <summary>
        /// Checks the client card and then TargetNetworkCard1 and returns the first failure.
        /// Example: client UP and target DOWN gives SERVER_DISCONNECT_CLIENT_NETWORKCARD_DOWN, the
        /// same code a client-card failure would give. An exception during either check is returned
        /// as the INVALID code.
        /// </summary>
        private ERROR_CODE AllNetworkAvailable()
        {
            ERROR_CODE allNetErr = ERROR_CODE.SUCCESS;
            try
            {
                if (string.IsNullOrEmpty(configuration.ClientNetworkCard) == false)
                {
                    Dictionary<string, NetworkConfigurator.NIC_STATUS> nicStatus;
                    NetworkConfigurator.GetNICStatus(configuration.ClientNetworkCard, out nicStatus);
                    foreach (KeyValuePair<string, NetworkConfigurator.NIC_STATUS> nic in nicStatus)
                    {
                        if (nic.Value != NetworkConfigurator.NIC_STATUS.UP)
                        {
                            if (nic.Value == NetworkConfigurator.NIC_STATUS.DOWN)
                            {
                                allNetErr = ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_DOWN;
                            }
                            else if (nic.Value == NetworkConfigurator.NIC_STATUS.INVALID)
                            {
                                allNetErr = ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID;
                            }
                            else
                            {
                                allNetErr = ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID;
                            }

                            log.Error(string.Format("[ClientServiceController] AllNetworkAvailable : Client NIC Status - {0} / {1}", nic.Key, nic.Value));
                            return allNetErr;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("[ClientServiceController] AllNetworkAvailable : Client NIC Status Check Exception - {0}", e.Message));
                return ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID;
            }

            try
            {
                if (string.IsNullOrEmpty(configuration.TargetNetworkCard1) == false)
                {
                    Dictionary<string, NetworkConfigurator.NIC_STATUS> nicStatus;
                    NetworkConfigurator.GetNICStatus(configuration.TargetNetworkCard1, out nicStatus);
                    foreach (KeyValuePair<string, NetworkConfigurator.NIC_STATUS> nic in nicStatus)
                    {
                        if (nic.Value != NetworkConfigurator.NIC_STATUS.UP)
                        {
                            if (nic.Value == NetworkConfigurator.NIC_STATUS.DOWN)
                            {
                                allNetErr = ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_DOWN;
                            }
                            else if (nic.Value == NetworkConfigurator.NIC_STATUS.INVALID)
                            {
                                allNetErr = ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID;
                            }
                            else
                            {
                                allNetErr = ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID;
                            }

                            log.Error(string.Format("[ClientServiceController] AllNetworkAvailable : Target NIC Status - {0} / {1}", nic.Key, nic.Value));
                            return allNetErr;
                        }
                    }
                }
                return allNetErr;
            }
            catch (Exception e)
            {
                log.Error(string.Format("[ClientServiceController] AllNetworkAvailable : Target NIC Status Check Exception - {0}", e.Message));
                return ERROR_CODE.SERVER_DISCONNECT_CLIENT_NETWORKCARD_INVALID;
            }
        }
        #endregion

        #region IFileListener 멤버
        /// <summary>
        /// FileHandler callback for a changed target-service configuration file. Files are
        /// rewritten with the current target and server address only in active or fake-active
        /// states. The result goes to the UI as "&lt;filePath&gt;|CONFIG_FILE|Synced" or
        /// "|SyncFailed".
        /// </summary>
        public void OnTargetServiceConfigurationChanged(FileHandlerWorker worker)
        {
            HAClientState curClientState = clientStatus.State;
            log.Debug(string.Format("[ClientServiceController] OnTargetServiceConfigurationChanged : Start / [STATE = {0}]", curClientState));

            if(worker == null)
            {
                log.Error(string.Format("[ClientServiceController] OnTargetServiceConfigurationChanged : worker handle is null"));
                return;
            }

            if(curClientState == HAClientState.ACTIVE_REGISTERED || curClientState == HAClientState.FAKEACTIVE_REGISTERED)
            {
                try
                {
                    log.Debug(string.Format("[ClientServiceController] OnTargetServiceConfigurationChanged : worker.UpdateFiles( {0}, {1}, {2} )",
                                                configuration.GetAllTargetAddress(), configuration.ServerAddress, configuration.ServerPort));
                    bool result = worker.UpdateFiles(configuration.GetAllTargetAddress(), configuration.ServerAddress, configuration.ServerPort);

                    if(result)
                    {
                        OnTargetServiceFileListChanged(worker.filePath + "|CONFIG_FILE|Synced");
                    }
                    else
                    {
                        OnTargetServiceFileListChanged(worker.filePath + "|CONFIG_FILE|SyncFailed");
                    }
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ClientServiceController] OnTargetServiceConfigurationChanged : Exception - {0}", e.Message));
                }
            }
            log.Debug("[ClientServiceController] OnTargetServiceConfigurationChanged : End ");
        }

        public void OnTargetServiceFileListChanged(string fileLst)
        {
            pipeHandler.SendToUi(PIPE_CLIENT_MESSAGE_TYPE.SERVICE_TARGET_SERVICE_FILELIST_CHANGED, fileLst);
        }

        /// <summary>
        /// Pipe failures are logged here, not thrown, so progress reporting inside a state
        /// transition cannot abort that transition.
        /// </summary>
        public void OnServiceProgressChanged(string srvProgress)
        {
            try
            {
                pipeHandler.SendToUi(PIPE_CLIENT_MESSAGE_TYPE.SERVICE_PROGRESS_UPDATE, srvProgress);
            }
            catch (Exception e)
            {
                log.Error(string.Format("[ClientServiceController] OnServiceProgressChanged : exception - e : {0}\n{1}", e.Message, e.StackTrace));
            }
        }

        #endregion

        #region Service Control
        /// <summary>
        /// Shuts the controller down under lockObj, so it waits for any running state transition.
        /// The NIC event is unsubscribed first so no callback arrives mid-teardown; after that come
        /// the handler, pipe and NIC thread, the timers, the error queue, the file interface and
        /// configuration, and last the alive thread.
        /// </summary>
        public void Stop()
        {
            lock (lockObj)
            {
                networkStatusMonitor.OnNICStatusChange -= OnNICStatusChange;
                StopRedisMessageHander();

                pipeHandler.Stop();
                networkStatusMonitor.StopNICMonitorThread();
                if (heartbeatTimer_ID != 0)
                {
                    timeKillEvent(heartbeatTimer_ID);
                }
                FailureRepairTimerStop();

                if (ErrorHandleTimer != null)
                {
                    ErrorHandleTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    ErrorHandleTimer.Dispose();
                }

                if (AddVirtualIPTimer != null)
                {
                    AddVirtualIPTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    AddVirtualIPTimer.Dispose();
                }

                ClearErrorQueue();
                fileInterface.Dispose();
                configuration.Dispose();

                ssmWebServiceHandler = null;
                waitRedisStatusEvent = null;

                StopRedisAliveHandler();
            }
        }
        
        /// <summary>
        /// Virtual-IP timer callback. It disarms the timer while working because timer callbacks
        /// can otherwise overlap. If the target address answers a 1 s ping, it only re-arms for 5
        /// s. Otherwise it adds the IP, and if the address still doesn't answer it removes and
        /// re-adds it once before re-arming.
        /// </summary>
        private void AddVirtualIPTimerHandler(object obj)
        {
            AddVirtualIPTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (PingTest(configuration.GetAllTargetAddress(), 1000))
            {
                AddVirtualIPTimer.Change(5 * 1000, 5 * 1000);
                return;
            }

            SetVirtualTargetIP(true);
            if (PingTest(configuration.GetAllTargetAddress(), 1000) == false)
            {
                SetVirtualTargetIP(false);
                SetVirtualTargetIP(true);
            }
            AddVirtualIPTimer.Change(5 * 1000, 5 * 1000);
        }

        /// <summary>
        /// Sends one ICMP echo with the given timeout in milliseconds. Any exception, such as from
        /// a null or badly formed address, gives false.
        /// </summary>
        private bool PingTest(string address, int timeout)
        {
            bool bRet = false;

            System.Net.NetworkInformation.Ping pingSender = null;
            try
            {
                pingSender = new System.Net.NetworkInformation.Ping();
                System.Net.NetworkInformation.PingReply reply = pingSender.Send(address, timeout);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    bRet = true;
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("[RedisPublish] PingTest : exception e - {0}", e.Message));
            }
            finally
            {
                if (pingSender != null)
                {
                    pingSender.Dispose();
                }
            }
            return bRet;
        }
        /// <summary>
        /// Starts the alive thread only when none is stored, so repeated calls don't start a second
        /// one.
        /// </summary>
        private bool StartRedisAliveHandler()
        {
            if (threadRedisAlive == null)
            {
                bStopRedisAliveThread = false;
                threadRedisAlive = new Thread(new ThreadStart(RedisAliveThreadProc));
                threadRedisAlive.Start();
            }
            return true;
        }
        /// <summary>
        /// The loop reads the flag only after each 1 s sleep, so the 1 s Join may time out; the
        /// thread is then aborted and the field cleared.
        /// </summary>
        private void StopRedisAliveHandler()
        {
            bStopRedisAliveThread = true;
            if (threadRedisAlive != null)
            {
                if (!threadRedisAlive.Join(1000))
                {
                    threadRedisAlive.Abort();
                    threadRedisAlive = null;
                }
            }
        }
        /// <summary>
        /// Every second, rebuilds the handler when it is missing, not RUNNING or missing its
        /// modules, and re-sends registration for the configured role. The handler is marked
        /// RESTART first so its status shows the rebuild.
        /// </summary>
        private void RedisAliveThreadProc()
        {
            while (!bStopRedisAliveThread)
            {
                Thread.Sleep(1000);
                if (configuration != null && clientStatus != null)
                {
                    if (m_HACtrlHandler == null || m_HACtrlHandler.GetStatus != ModuleStatus.RUNNING || m_HACtrlHandler.IsRedisModulesStarted() == false)
                    {
                        if (m_HACtrlHandler != null)
                        {
                            m_HACtrlHandler.Status = ModuleStatus.RESTART;
                        }
                        this.StartRedisMessageHandler();
                        if (configuration.IsActive)
                        {
                            m_HACtrlHandler.RequestRegisterActive(configuration.GetAllTargetAddress(), configuration.GetAllTargetSubnet());
                        }
                        else
                        {
                            m_HACtrlHandler.RequestRegisterStandby();
                        }
                    }
                }
            }
        }
        #endregion
    }
}
