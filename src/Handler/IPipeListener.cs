/*
 * Declares the callbacks for registration, unregistration, status report and HA-disable requests.
 */
namespace HAClientService.Handler
{
    public interface IPipeListener
    {
        void OnRegistrationRequest();
        void OnUnregistrationRequest();
        void OnStatusReportRequest();
        void OnHADisableRequest();
    }
}
