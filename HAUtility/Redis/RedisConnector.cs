/*
 * Opens StackExchange.Redis connections with the settings the Redis classes share, and names
 * channels so they match literally, not as patterns.
 */
using StackExchange.Redis;

namespace HAUtility.Redis
{
    internal static class RedisConnector
    {
        /// <summary>
        /// Opens a connection to the Redis at address:port; throws when it can't.
        /// </summary>
        public static ConnectionMultiplexer Connect(string address, int port)
        {
            ConfigurationOptions options = new ConfigurationOptions();
            options.EndPoints.Add(address, port);
            // With AbortOnConnectFail, Connect throws when no connection is made within the 1000
            // ms limit, instead of returning a multiplexer that keeps trying in the background.
            options.AbortOnConnectFail = true;
            options.ConnectRetry = 1;
            options.ConnectTimeout = 1000;
            options.SyncTimeout = 5000;
            return ConnectionMultiplexer.Connect(options);
        }

        public static RedisChannel Channel(string name)
        {
            return new RedisChannel(name, RedisChannel.PatternMode.Literal);
        }
    }
}
