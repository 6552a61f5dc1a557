/*
 * Receives typed messages over Redis pub/sub. Callers register a handler for each channel before
 * Start. Once RedisModule.Start has connected, OnConnected subscribes every registered channel and
 * hooks connection failures to the error callback. Each payload is deserialized by a
 * BinaryFormatter that uses MessageBinder as its binder, then passed to its handler; a failure in
 * either step is logged and reported as REDIS_RECEPTION_FAILED.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using HAUtility.DataDefinition;
using log4net;

namespace HAUtility.Redis
{
    /// <summary>
    /// Subscribes to channels of the Redis at address:port and hands each BinaryFormatter message to its handler, in order.
    /// </summary>
    public class RedisConsumer : RedisModule
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ErrorCallback onErrorStatus;
        private readonly Dictionary<REDIS_CHANNEL, Action<object>> subscriptions = new Dictionary<REDIS_CHANNEL, Action<object>>();

        public RedisConsumer(string redisAddress, int redisPort, ErrorCallback onErrorStatus)
            : base(redisAddress, redisPort)
        {
            this.onErrorStatus = onErrorStatus;
        }

        public void AddSubscription<T>(REDIS_CHANNEL channel, Action<T> handler)
        {
            // A second call for the same channel replaces its handler. The cast to T runs inside
            // OnMessage's try, so a message of another type is reported like a deserialization
            // failure. Handlers added after Start take effect only from the next Start.
            subscriptions[channel] = message => handler((T)message);
        }

        protected override void OnConnected()
        {
            redis.ConnectionFailed += (sender, e) => onErrorStatus(new ErrorInfo(ERROR_CODE.REDIS_CONNECTION_FAILED));
            foreach (KeyValuePair<REDIS_CHANNEL, Action<object>> subscription in subscriptions)
            {
                Action<object> handler = subscription.Value;
                redis.GetSubscriber().Subscribe(RedisConnector.Channel(subscription.Key.ToString())).OnMessage(message =>
                {
                    try
                    {
                        handler(new BinaryFormatter { Binder = new MessageBinder() }.Deserialize(new MemoryStream((byte[])message.Message)));
                    }
                    catch (Exception e)
                    {
                        log.Error(string.Format("[RedisConsumer] OnMessage : Exception - {0}", e.Message));
                        onErrorStatus(new ErrorInfo(ERROR_CODE.REDIS_RECEPTION_FAILED));
                    }
                });
            }
        }
    }
}
