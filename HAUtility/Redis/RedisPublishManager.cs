/*
 * Sends a client's REDIS_MESSAGEs through a RedisPublisher that it creates on Start. Publish sends
 * on any channel and can record the message in pendingMessages. PublishMessageClearOne removes the
 * recorded message whose Id matches an answer. Respond sends a received message back on the fixed
 * response channel. Publish reports failures through the error callback and Respond through its
 * return value, and every use of pendingMessages locks the list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HAUtility.DataDefinition;
using log4net;

namespace HAUtility.Redis
{
    /// <summary>
    /// Publishes a client's messages and answers; a message published to be kept stays pending until its answer clears it.
    /// </summary>
    public class RedisPublishManager
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string clientAddress;
        private readonly REDIS_CHANNEL responseChannel;
        private readonly ErrorCallback onErrorStatus;
        private readonly List<REDIS_MESSAGE> pendingMessages = new List<REDIS_MESSAGE>();

        /// <summary>
        /// Null until Start. Publish or Respond called before it throws NullReferenceException
        /// inside its try, which becomes an error report or false.
        /// </summary>
        public RedisPublisher redisPublisher;

        public ModuleStatus GetStatus
        {
            get { return redisPublisher == null ? ModuleStatus.STOP_JOB_COMPLETED : redisPublisher.GetStatus; }
        }

        public RedisPublishManager(string clientAddress, REDIS_CHANNEL responseChannel, ErrorCallback onErrorStatus)
        {
            this.clientAddress = clientAddress;
            this.responseChannel = responseChannel;
            this.onErrorStatus = onErrorStatus;
        }

        public void Start(string redisAddress, int redisPort)
        {
            redisPublisher = new RedisPublisher(redisAddress, redisPort);
            // Throws when the connection fails, and the exception reaches the caller.
            redisPublisher.Start();
        }

        public void Stop()
        {
            if (redisPublisher != null)
            {
                redisPublisher.Stop();
            }
            lock (pendingMessages)
            {
                pendingMessages.Clear();
            }
        }

        public void Publish(REDIS_CHANNEL channel, REDIS_MESSAGE message, bool keepUntilAnswered)
        {
            try
            {
                if (keepUntilAnswered)
                {
                    lock (pendingMessages)
                    {
                        // The message is recorded before the send, so one whose send fails stays
                        // pending, and an answer that comes back quickly already finds it listed.
                        pendingMessages.Add(message);
                    }
                }
                redisPublisher.Publish(channel, message);
            }
            catch (Exception e)
            {
                log.Error(string.Format("[RedisPublishManager] Publish : {0} {1} Exception - {2}", clientAddress, message.MessageType, e.Message));
                onErrorStatus(new ErrorInfo(ERROR_CODE.FAILURE_OF_SEND_DATA));
            }
        }

        /// <summary>
        /// Clears the first pending message with the id of the answer.
        /// </summary>
        public void PublishMessageClearOne(REDIS_MESSAGE message)
        {
            lock (pendingMessages)
            {
                // Matching is by Id alone. With duplicate ids the earliest entry goes, so two
                // pending copies need two answers.
                int index = pendingMessages.FindIndex(pending => pending.Id == message.Id);
                if (index >= 0)
                {
                    pendingMessages.RemoveAt(index);
                }
            }
        }

        public bool Respond(REDIS_MESSAGE received_redis_message, MESSAGE_RESPONSE messageResponse)
        {
            // The received object itself is changed and sent back, so the caller's copy carries
            // the response afterwards.
            received_redis_message.MessageResponse = messageResponse;
            return Respond(received_redis_message);
        }

        public bool Respond(REDIS_MESSAGE received_redis_message)
        {
            try
            {
                // Any publish that does not throw counts as success, even when no subscriber got
                // it.
                redisPublisher.Publish(responseChannel, received_redis_message);
                return true;
            }
            catch (Exception e)
            {
                log.Error(string.Format("[RedisPublishManager] Respond : Exception - {0}", e.Message));
                return false;
            }
        }
    }
}
