/*
 * Hands one HAClientService instance to ServiceBase.Run, which blocks while the service control
 * manager drives its start and stop.
 */
using System.ServiceProcess;

using HAUtility;

namespace HAClientService
{
    static class Program
    {
        /// <summary>
        /// 해당 응용 프로그램의 주 진입점입니다.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new HAClientService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
