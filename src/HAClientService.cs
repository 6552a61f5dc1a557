using System.ComponentModel;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using HAUtility;
using HAUtility.DataDefinition;
using log4net;
using HAClientService.Controller;
using HAClientService.Handler;

namespace HAClientService
{
    /// <summary>
    /// ha client service 
    /// </summary>
    public class HAClientService : ServiceBase
    {

        #region ##### Member Variables #####

        private IContainer components = null;
        private ClientServiceController controller = null;
        private Task startTask = null;
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // ERROR_EXCEPTION_IN_SERVICE, reported when the controller could not be started
        private const int EXCEPTION_IN_SERVICE = 1064;

        #endregion

        #region ##### HAClientService #####

        #region # Overrided Methods #

        /// <summary>
        /// 서비스 dispose 시 호출되는 Method
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// windows 서비스를 등록 시 리소스를 초기화하는 초기화를 호출하는 method
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "HA Client Service";
        }


        /// <summary>
        /// haclientservice constructor
        /// </summary>
        public HAClientService()
        {
            //초기화 설정을 호출하여 서비스를 등록시 초기화한다
            InitializeComponent();
        }

        #endregion

        #region # Public Overrided Methods #

        /// <summary>
        /// 서비스 시작시 호출되는 method
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // Construction runs on a pool task so OnStart returns right away instead of holding
            // the service control manager until the controller is up.
            startTask = Task.Factory.StartNew(() =>
            {
                controller = new ClientServiceController();
            });
            // Runs only when construction threw: logs the cause, sets ExitCode to 1064 so the stop
            // is reported as a failure, then stops the service.
            startTask.ContinueWith(task =>
            {
                log.Error(string.Format("[HAClientService] OnStart : Exception - {0}", task.Exception.InnerException));
                ExitCode = EXCEPTION_IN_SERVICE;
                Stop();
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// 서비스 종료시 호출되는 method
        /// </summary>
        protected override void OnStop()
        {
            // a stop during the start waits for the controller
            Task.WaitAny(startTask);
            // Still null when the ClientServiceController constructor threw, because the
            // assignment never ran.
            if (controller != null)
            {
                controller.Stop();
            }
        }

        #endregion

        #endregion

    }
}
