namespace HAUtility.Configuration
{
    /// <summary>
    /// The server side's settings; the client takes only the instance.
    /// </summary>
    public class ServerConfigurationHandler
    {
        private static readonly ServerConfigurationHandler instance = new ServerConfigurationHandler();

        public static ServerConfigurationHandler GetInstance()
        {
            return instance;
        }
    }
}
