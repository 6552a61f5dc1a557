/*
 * Keeps one Redis connection to the HA server and moves raw message bytes over two pub/sub
 * channels. Connect, Disconnect and Close change the connection under one lock, while Send and
 * IsConnected read it without taking that lock. Connection failures reported by the Redis library
 * go to the error callback as REDIS_CONNECTION_FAILED.
 */
using System;
using System.Reflection;
using HAUtility.DataDefinition;
using HAUtility.Redis;
using log4net;
using StackExchange.Redis;

namespace HAUtility.Network
{
    /// <summary>
    /// The client's link to the HA server's Redis: sends on CLIENT_TO_SERVER and hands each message of SERVER_TO_CLIENT to the receiver.
    /// </summary>
    public class HASockClient
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected ErrorCallback OnErrorStatus;
        private readonly deleOnReceived onReceived;
        private readonly object lockRedis = new object();
        private ConnectionMultiplexer redis;
        private string address;
        private int port;

        public HASockClient(string address, int port, deleOnReceived onReceived, ErrorCallback onErrorStatus)
        {
            this.address = address;
            this.port = port;
            this.onReceived = onReceived;
            this.OnErrorStatus = onErrorStatus;
        }

        /// <summary>
        /// Connects to address:port; a null address keeps the last endpoint.
        /// </summary>
        public bool Connect(string address, int port)
        {
            lock (lockRedis)
            {
                // A different endpoint drops the old connection first; Connect(null, 0) retries
                // the endpoint already held.
                if (address != null && (address != this.address || port != this.port))
                {
                    Close();
                    this.address = address;
                    this.port = port;
                }
                // Already connected to the endpoint wanted, so there is nothing to do.
                if (redis != null && redis.IsConnected)
                {
                    return true;
                }
                Close();

                try
                {
                    redis = RedisConnector.Connect(this.address, this.port);
                    redis.ConnectionFailed += OnConnectionFailed;
                    // Each message on SERVER_TO_CLIENT is converted to its bytes and handed on
                    // whole.
                    redis.GetSubscriber().Subscribe(RedisConnector.Channel(REDIS_CHANNEL.SERVER_TO_CLIENT.ToString())).OnMessage(message =>
                    {
                        byte[] bytes = message.Message;
                        onReceived(bytes, bytes.Length);
                    });
                    return true;
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[HASockClient] Connect : {0}:{1} Exception - {2}", this.address, this.port, e.Message));
                    // A connection that failed part way is discarded, so the next Connect starts
                    // over.
                    Close();
                    return false;
                }
            }
        }

        public bool IsConnected()
        {
            // Read once into a local, so a concurrent Close cannot null it between the two checks.
            ConnectionMultiplexer current = redis;
            return current != null && current.IsConnected;
        }

        public void Disconnect()
        {
            lock (lockRedis)
            {
                Close();
            }
        }

        public bool Send(byte[] message)
        {
            try
            {
                // With no connection, redis is null; the exception is caught, logged and reported
                // as false.
                redis.GetSubscriber().Publish(RedisConnector.Channel(REDIS_CHANNEL.CLIENT_TO_SERVER.ToString()), message);
                return true;
            }
            catch (Exception e)
            {
                log.Error(string.Format("[HASockClient] Send : Exception - {0}", e.Message));
                return false;
            }
        }

        private void OnConnectionFailed(object sender, ConnectionFailedEventArgs e)
        {
            log.Error(string.Format("[HASockClient] OnConnectionFailed : {0} {1}", e.ConnectionType, e.FailureType));
            if (OnErrorStatus != null)
            {
                OnErrorStatus(new ErrorInfo(ERROR_CODE.REDIS_CONNECTION_FAILED));
            }
        }

        private void Close()
        {
            if (redis != null)
            {
                // Unhooked before disposal, so a discarded connection no longer reports into this
                // object.
                redis.ConnectionFailed -= OnConnectionFailed;
                redis.Dispose();
                redis = null;
            }
        }
    }
}
