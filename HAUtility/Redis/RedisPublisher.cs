using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using HAUtility.DataDefinition;
using StackExchange.Redis;

namespace HAUtility.Redis
{
    /// <summary>
    /// Publishes BinaryFormatter messages on a channel of the Redis at address:port.
    /// </summary>
    public class RedisPublisher
    {
        private readonly string redisAddress;
        private readonly int redisPort;
        private ConnectionMultiplexer redis;

        public ModuleStatus GetStatus { get; private set; }

        public RedisPublisher(string redisAddress, int redisPort)
        {
            this.redisAddress = redisAddress;
            this.redisPort = redisPort;
            GetStatus = ModuleStatus.STOP_JOB_COMPLETED;
        }

        public void Start()
        {
            GetStatus = ModuleStatus.PENDING_START;
            try
            {
                redis = RedisConnector.Connect(redisAddress, redisPort);
                GetStatus = ModuleStatus.RUNNING;
            }
            catch (Exception)
            {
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

        public bool IsServerOnline()
        {
            try
            {
                if (redis == null)
                {
                    Start();
                }
                return redis.IsConnected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the message reached a subscriber of the channel.
        /// </summary>
        public bool IsServerAlive(REDIS_CHANNEL channel, REDIS_MESSAGE message)
        {
            try
            {
                return Publish(channel, message) > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the number of subscribers that got the message.
        /// </summary>
        public long Publish(REDIS_CHANNEL channel, object message)
        {
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, message);
            return redis.GetSubscriber().Publish(RedisConnector.Channel(channel.ToString()), stream.ToArray());
        }
    }
}
