using System.ComponentModel;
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
            Task.Factory.StartNew(() =>
            {
                controller = new ClientServiceController();
            });
        }

        /// <summary>
        /// 서비스 종료시 호출되는 method
        /// </summary>
        protected override void OnStop()
        {
            controller.Stop();
        }

        #endregion

        #endregion

    }
}
