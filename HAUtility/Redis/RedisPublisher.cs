using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using HAUtility.DataDefinition;

namespace HAUtility.Redis
{
    /// <summary>
    /// Publishes BinaryFormatter messages on a channel of the Redis at address:port.
    /// </summary>
    public class RedisPublisher : RedisModule
    {
        public RedisPublisher(string redisAddress, int redisPort)
            : base(redisAddress, redisPort)
        {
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
