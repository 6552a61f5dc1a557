/*
 * Declares the callbacks for changes to a target service's configuration or file list.
 */
namespace HAClientService.Handler
{
    internal interface IFileListener
    {
        void OnTargetServiceConfigurationChanged(FileHandlerWorker worker);
        void OnTargetServiceFileListChanged(string fileLst);
    }
}
