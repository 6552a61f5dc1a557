/*
 * Holds one multiplexer at a time for a subclass and tracks its life cycle in GetStatus:
 * STOP_JOB_COMPLETED at first and after Stop, PENDING_START while Start connects, then RUNNING or
 * ERROR. Start calls the OnConnected hook right after connecting, and subclasses override it to
 * subscribe or otherwise set up the connection.
 */
using System;
using HAUtility.DataDefinition;
using StackExchange.Redis;

namespace HAUtility.Redis
{
    /// <summary>
    /// A connection to the Redis at address:port with its status, for the publisher and the consumer.
    /// </summary>
    public abstract class RedisModule
    {
        private readonly string redisAddress;
        private readonly int redisPort;
        protected ConnectionMultiplexer redis;

        public ModuleStatus GetStatus { get; private set; }

        protected RedisModule(string redisAddress, int redisPort)
        {
            this.redisAddress = redisAddress;
            this.redisPort = redisPort;
            GetStatus = ModuleStatus.STOP_JOB_COMPLETED;
        }

        /// <summary>
        /// Connects; throws when it can't.
        /// </summary>
        public void Start()
        {
            GetStatus = ModuleStatus.PENDING_START;
            try
            {
                redis = RedisConnector.Connect(redisAddress, redisPort);
                OnConnected();
                GetStatus = ModuleStatus.RUNNING;
            }
            catch (Exception)
            {
                // A failure in OnConnected also lands here. The status is then ERROR while redis
                // still holds the open multiplexer until Stop disposes it.
                GetStatus = ModuleStatus.ERROR;
                throw;
            }
        }

        public void Stop()
        {
            if (redis != null)
            {
                redis.Dispose();
                redis = null;
            }
            GetStatus = ModuleStatus.STOP_JOB_COMPLETED;
        }

        protected virtual void OnConnected()
        {
        }
    }
}
