/*
 * Every public call sends one HTTP request through Request, built on the base URL fixed at
 * construction. Request gives up after 2 seconds. Any failure, whether connection, timeout, an
 * error status (which HttpWebRequest throws for) or reading, becomes false with a debug log, so
 * callers learn only whether it worked.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using log4net;

namespace HAUtility.WebServiceClient
{
    /// <summary>
    /// Calls the SSM server's web service over HTTP at ssmIP:ssmPort: GET /ServerGuid, POST /ServerGuid?guid=, POST /ServerRestart.
    /// </summary>
    public class WebServiceClientRequest
    {
        private const int REQUEST_TIMEOUT = 2000;

        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string ssmUrl;

        public WebServiceClientRequest(string haIP, int haPort, string ssmIP, int ssmPort)
        {
            ssmUrl = string.Format("http://{0}:{1}/", ssmIP, ssmPort);
        }

        /// <summary>
        /// serverGuid changes only on success; after a failure it keeps the caller's value.
        /// </summary>
        public bool ReqSSMGetServerGuid(ref string serverGuid)
        {
            string response;
            if (Request("GET", "ServerGuid", out response) == false)
            {
                return false;
            }
            // Trim drops surrounding whitespace, such as a trailing newline, from the body.
            serverGuid = response.Trim();
            return true;
        }

        public bool ReqSSMSetServerGuid(string serverGuid)
        {
            string response;
            // EscapeDataString keeps characters such as & or = in the guid from changing the
            // query. A null guid throws here, outside Request's catch, and the exception reaches
            // the caller.
            return Request("POST", "ServerGuid?guid=" + Uri.EscapeDataString(serverGuid), out response);
        }

        public bool ReqSSMServerRestart()
        {
            string response;
            return Request("POST", "ServerRestart", out response);
        }

        private bool Request(string method, string path, out string response)
        {
            response = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ssmUrl + path);
                request.Method = method;
                request.Timeout = REQUEST_TIMEOUT;
                if (method == "POST")
                {
                    // The POST requests carry no body, so the length is set to zero explicitly.
                    request.ContentLength = 0;
                }
                using (HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                    return true;
                }
            }
            catch (Exception e)
            {
                log.Debug(string.Format("[WebServiceClientRequest] Request : {0} {1} failed - {2}", method, path, e.Message));
                return false;
            }
        }
    }
}
