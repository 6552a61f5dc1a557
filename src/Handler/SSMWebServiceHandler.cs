/*
 * Wraps a WebServiceClientRequest built from the HA and SSM addresses and ports given to the
 * constructor, forwarding get-GUID, set-GUID and restart requests and returning their success
 * flags. Only setting the GUID adds a check of its own.
 */
using log4net;
using System.Reflection;
using HAUtility.DataDefinition;
using HAUtility.WebServiceClient;
using HAUtility.Configuration;

namespace HAClientService.Handler
{
    /// <summary>
    /// ssm web service handler
    /// </summary>
    public class SSMWebServiceHandler
    {
        #region ##### Member Variables #####

        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string HA_IP = string.Empty;

        private string SSM_IP = string.Empty;

        /// <summary>
        /// The constructor also stores the error callback and fetches the
        /// ServerConfigurationHandler instance; the request methods use only this client.
        /// </summary>
        private WebServiceClientRequest webService;

        private ErrorCallback OnErrorStatus;

        private int HA_Port;
        private int SSM_Port;

        private bool Disposed;

        private ServerConfigurationHandler config;

        #endregion

        public SSMWebServiceHandler(string HAIP, int HAPort ,string SSMIP, int SSMPort, ErrorCallback errorCallback)
        {
            HA_IP = HAIP;
            HA_Port = HAPort;

            SSM_IP = SSMIP;
            SSM_Port = SSMPort;
            OnErrorStatus = errorCallback;
            Disposed = false;
            config = ServerConfigurationHandler.GetInstance();
            webService = new WebServiceClientRequest(HAIP, HAPort,SSMIP, SSMPort);
        }

        /// <summary>
        /// serverGuid is passed by ref to ReqSSMGetServerGuid, which may overwrite it; the result
        /// is that call's bool.
        /// </summary>
        public bool WebServiceGetServerGuid(ref string serverGuid)
        {
            return webService.ReqSSMGetServerGuid(ref serverGuid);
        }

        /// <summary>
        /// ssm 서버 guid 설정
        /// </summary>
        /// <param name="serverGuid"></param>
        /// <returns></returns>
        public bool WebServiceSetServerGuid(string serverGuid)
        {

            // A null or empty GUID is refused locally with a log entry and false, without
            // contacting the service.
            if (string.IsNullOrEmpty(serverGuid))
            {
                log.Error(string.Format("[ClientServiceController] WebServiceSetServerGuid is failed. serverGuid is null"));
                return false;
            }

            return webService.ReqSSMSetServerGuid(serverGuid);
        }

        /// <summary>
        /// ssm server restart requst
        /// </summary>
        public bool WebServiceSSMServerRestart()
        {
            return webService.ReqSSMServerRestart();
        }
    }
}
