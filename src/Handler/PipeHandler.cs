/*
 * Bridges the service and its UI over named pipes through two static byte-array queues, each
 * guarded by its own lock. Bytes arriving on the service pipe are queued by OnUiMessage, and a
 * worker thread deserializes them and dispatches each request type to the IPipeListener. Replies
 * go the other way: SendToUi serializes a PIPE_CLIENT_MESSAGE into the outgoing queue, and a
 * second worker sends each entry to the UI pipe with retries. Both workers start in the
 * constructor and run until Stop clears and nulls the queues and then aborts them.
 */
using HAUtility.DataDefinition;
using log4net;
using PipeLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace HAClientService.Handler
{
    public class PipeHandler
    {
        #region ##### Class Variables #####

        /// <summary>
        /// Cap for both queues; an enqueue that finds 256 entries clears the queue first, so the
        /// 257th message leaves exactly one entry and the 256 older ones are dropped.
        /// </summary>
        private static readonly int MAX_QUEUE_COUNT = 256;

        /// <summary>
        /// These queues are static, so every PipeHandler instance shares them and their locks;
        /// after Stop they are null until the next enqueue recreates them.
        /// </summary>
        private static Queue<byte[]> messageQueueFromClientUi = new Queue<byte[]>();
        private static Queue<byte[]> messageQueueToClientUi = new Queue<byte[]>();
        private static object lockObj = new object();
        private static object lockMessageQueueFromClientUi = new object();
        private static object lockMessageQueueToClientUi = new object();

        #endregion

        #region ##### Member Variables #####

        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly NiwPipe fromUiPipe;

        /// <summary>
        /// Serializes outgoing messages in SendToUi and is handed to the sender thread as its start
        /// argument; SendToUi uses it only while holding lockMessageQueueToClientUi.
        /// </summary>
        private readonly BinaryFormatter formatter;

        private readonly IPipeListener pipeMessageListener;

        /// <summary>
        /// Each instance creates its two threads here, but their procedures are static and reach
        /// only the static queues and the argument passed to Start; as plain Thread objects they
        /// are foreground threads.
        /// </summary>
        private Thread threadMessageHandler = new Thread(new ParameterizedThreadStart(threadProcMessageHandler));
        private Thread threadSendtoUiHandler = new Thread(new ParameterizedThreadStart(threadProcSendtoUiHandler));


        #endregion

        #region ##### Constructor #####

        public PipeHandler(IPipeListener pipeMessageListener)
        {


            try
            {
                this.pipeMessageListener = pipeMessageListener;
                // The receive callback only pushes bytes into the incoming queue, so deserializing
                // and dispatching happen on the worker thread rather than on the pipe's callback.
                fromUiPipe = new NiwPipe(PIPE_NAME.HA_SERVICE_PIPE, true, 10);
                fromUiPipe.OnReceive += new NiwPipe.ByteHandler(OnUiMessage);
                formatter = new BinaryFormatter();
                
                // Without a listener the dispatch thread never starts, and received messages
                // accumulate up to the queue cap.
                if (pipeMessageListener != null)
                {
                    this.threadMessageHandler.Start(pipeMessageListener);
                }
                
                if(threadSendtoUiHandler != null)
                {
                    this.threadSendtoUiHandler.Start(formatter);
                }
            }
            catch(Exception ex)
            {
                this.log.Error(string.Format("PipeHandler Error:{0}", ex));
                // Rethrown after logging so the caller sees that construction failed.
                throw;
            }


        }

        #endregion

        #region ##### Member Methods #####

        public void Stop()
        {
            log.Debug("[PipeHandler] Stop : queue, Thread stop..");

            try
            {

                // Queues are cleared and nulled under their locks before the threads are aborted;
                // the workers treat a null queue as empty, and a later SendToUi or OnUiMessage
                // creates a fresh queue.
                lock (lockMessageQueueFromClientUi)
                {
                    messageQueueFromClientUi.Clear();
                    messageQueueFromClientUi = null;
                }

                lock (lockMessageQueueToClientUi)
                {
                    messageQueueToClientUi.Clear();
                    messageQueueToClientUi = null;
                }


                // Abort raises ThreadAbortException in the worker, which may be sleeping, retrying
                // a send or inside a listener call at that moment.
                if (this.threadMessageHandler != null)
                {
                    this.threadMessageHandler.Abort();
                    this.threadMessageHandler = null;
                }


                if (this.threadSendtoUiHandler != null)
                {
                    this.threadSendtoUiHandler.Abort();
                    this.threadSendtoUiHandler = null;
                }

                log.Debug("[PipeHandler] Stop : queue, Thread stopped!");
            }
            catch (Exception ex)
            {
                log.Debug(string.Format("[PipeHandler] Stop : Exception - {0}", ex.Message));
            }
        }

        /// <summary>
        /// Ui에게 응답 전달
        /// </summary>
        /// <param name="type"></param>
        public void SendToUi(PIPE_CLIENT_MESSAGE_TYPE type)
        {
            MemoryStream memoryStream;
            // The sender thread holds this same lock for its whole retry loop, so a call here can
            // wait several seconds before its message is queued.
            lock (lockMessageQueueToClientUi)
            {
                try
                {
                    memoryStream = new MemoryStream();
                    // A serialization failure is caught below and logged, and nothing is queued.
                    formatter.Serialize(memoryStream, new PIPE_CLIENT_MESSAGE(type));

                    if (messageQueueToClientUi == null)
                    {
                        messageQueueToClientUi = new Queue<byte[]>();
                    }
                    else if (messageQueueToClientUi.Count >= MAX_QUEUE_COUNT)  // over
                    {
                        log.Debug(string.Format("[PipeHandler] SendToUi : this.messageQueueToClientUi.Clear()"));
                        messageQueueToClientUi.Clear();
                    }

                    messageQueueToClientUi.Enqueue(memoryStream.ToArray());
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("[PipeHandler] SendToUi : exception - e{0}\n{1}", ex.Message, ex.StackTrace));
                }
            }
        }

        /// <summary>
        /// Same as the overload above, except the payload object travels inside the message and
        /// must be serializable by BinaryFormatter.
        /// </summary>
        public void SendToUi(PIPE_CLIENT_MESSAGE_TYPE type, Object data)
        {
             MemoryStream memoryStream;
             
             lock (lockMessageQueueToClientUi)
             {
                 try
                 {                     
                     memoryStream = new MemoryStream();
                     
                     formatter.Serialize(memoryStream, new PIPE_CLIENT_MESSAGE(type, data));

                     if (messageQueueToClientUi == null)
                     {
                         messageQueueToClientUi = new Queue<byte[]>();
                     }
                     else if (messageQueueToClientUi.Count >= MAX_QUEUE_COUNT)  // over
                     {
                         log.Debug(string.Format("[PipeHandler] SendToUi : this.messageQueueToClientUi.Clear()"));
                         messageQueueToClientUi.Clear();
                     }

                     messageQueueToClientUi.Enqueue(memoryStream.ToArray());
                 }
                 catch (Exception ex)
                 {
                     log.Error(string.Format("[PipeHandler] SendToUi : exception - e{0}\n{1}", ex.Message, ex.StackTrace));
                 }
             }
        }


        #region #### sendUi message
        /// <summary>
        /// sendui message handler thread 
        /// </summary>
        /// <param name="obj"></param>
        private static void threadProcSendtoUiHandler(Object obj)
        {
            ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            BinaryFormatter formatter = (BinaryFormatter)obj;
            PipeErrCode code;
            int retryCount;

            while (true)
            {
                //queue가 없으면 500ms sleep
                if (messageQueueToClientUi == null || messageQueueToClientUi.Count <= 0)
                {
                    Thread.Sleep(500);
                    continue;
                }


                lock (lockMessageQueueToClientUi)
                {
                    if (messageQueueToClientUi != null && messageQueueToClientUi.Count > 0)
                    {
                        // The message leaves the queue before any send attempt, so a send that
                        // exhausts its retries drops it.
                        byte[] msg = messageQueueToClientUi.Dequeue();

                        try
                        {
                            code = PipeErrCode.SUCCESS;

                            retryCount = 0;

                            // Each attempt waits 100 ms first, and both exceptions and non-success
                            // codes advance retryCount. With constant failure, attempts at
                            // retryCount 0 through 49 increment it and the attempt at 50 gives up:
                            // 51 attempts, about 5.1 seconds, all while holding the queue lock.
                            while (true)
                            {
                                Thread.Sleep(100);
                                try
                                {
                                    code = NiwPipe.Send(PIPE_NAME.HA_UI_PIPE, msg);
                                }
                                catch (Exception ex)
                                {
                                    log.Error(string.Format("[PipeHandler] SendToUi (*Late Guys) : Exception - {0}", ex.Message));
                                    if (retryCount++ >= 50)
                                    {
                                        break;
                                    }
                                    continue;
                                }

                                if (code == PipeErrCode.SUCCESS || retryCount >= 50)
                                {
                                    if (code == PipeErrCode.SUCCESS)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        
                                        log.Error(string.Format("[PipeHandler] SendToUi (*Late Guys) : Error - {0} (Left:{1})", code.ToString(), messageQueueToClientUi.Count));
                                        break;
                                    }
                                }
                                retryCount++;
                            }
                        }
                        catch (Exception ex)
                        {

                            log.Error(string.Format("[PipeHandler] threadProcMessageHandler : Exception - {0}", ex.Message));
                            log.Error(string.Format("[PipeHandler] threadProcMessageHandler : Exception - {0}", ex.StackTrace));
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// messageHandler thread
        /// </summary>
        /// <param name="obj"></param>
        private static void threadProcMessageHandler(Object obj)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            // MessageBinder becomes the formatter's Binder, which BinaryFormatter consults to
            // resolve the types named in the incoming stream.
            formatter.Binder = new MessageBinder();
            IPipeListener pipeMessageListener = (IPipeListener)obj;
            ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            MemoryStream memoryStream = null;

            while (true)
            {
                if (messageQueueFromClientUi == null || messageQueueFromClientUi.Count <= 0)
                {
                    Thread.Sleep(100);
                    continue;
                }

                // Dispatch runs inside this lock, so OnUiMessage, called from the pipe, blocks
                // until the listener call returns.
                lock (lockMessageQueueFromClientUi)
                {
                    if (messageQueueFromClientUi != null && messageQueueFromClientUi.Count > 0)
                    {
                        byte[] message = messageQueueFromClientUi.Dequeue();

                        try
                        {
                            memoryStream = new MemoryStream(message);
                            // A payload that deserializes to another type throws
                            // InvalidCastException here and is logged and dropped like a
                            // deserialization error.
                            PIPE_CLIENT_MESSAGE pipeClientMessage = (PIPE_CLIENT_MESSAGE)formatter.Deserialize(memoryStream);

                            log.Debug(string.Format("[PipeHandler] threadProcMessageHandler : Message type - {0}", Convert.ToString(pipeClientMessage.Type)));

                            switch (pipeClientMessage.Type)
                            {
                                case PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_REGISTRATION:
                                    {
                                        pipeMessageListener.OnRegistrationRequest();
                                        break;
                                    }
                                case PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_UNREGISTRATION:
                                    {
                                        pipeMessageListener.OnUnregistrationRequest();
                                        break;
                                    }
                                case PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_HA_STATUS:
                                    {
                                        pipeMessageListener.OnStatusReportRequest();
                                        break;
                                    }
                                // Device list requests are only logged; no listener method is
                                // called and no reply is queued.
                                case PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_HA_DEVICE_LIST:
                                    {
                                        log.Debug(string.Format("[PipeHandler] threadProcMessageHandler : Received UI_REQUEST_HA_TARGET_SERVICE_LIST - TODO !!!"));
                                        break;
                                    }
                                case PIPE_CLIENT_MESSAGE_TYPE.UI_REQUEST_HA_DISABLE:
                                    {
                                        pipeMessageListener.OnHADisableRequest();
                                        break;
                                    }
                                default:
                                    {
                                        log.Debug(string.Format("[PipeHandler] threadProcMessageHandler : Received Unknown Message Type"));
                                        break;
                                    }
                            }

                            memoryStream.Dispose();
                            memoryStream = null;
                        }
                        catch (Exception ex)
                        {
                            log.Error(string.Format("[PipeHandler] threadProcMessageHandler : Exception - {0}", ex.Message));
                            // continue still runs the finally block, which disposes the stream.
                            continue;
                        }
                        finally
                        {
                            // On success the stream was already disposed and nulled above, so this
                            // branch runs only when an exception skipped that disposal.
                            if (memoryStream != null)
                            {
                                memoryStream.Dispose();
                                memoryStream = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ui로 부터  message 수신
        /// </summary>
        /// <param name="message"></param>
        private void OnUiMessage(byte[] message)
        {
            lock (lockMessageQueueFromClientUi)
            {
                try
                {
                    // A queue nulled by Stop is recreated here, so messages arriving after Stop
                    // are still queued.
                    if (messageQueueFromClientUi == null)
                    {
                        messageQueueFromClientUi = new Queue<byte[]>();
                    }
                    else if (messageQueueFromClientUi.Count >= MAX_QUEUE_COUNT)  // over
                    {
                        log.Debug(string.Format("[PipeHandler] OnUiMessage : this.messageQueueFromClientUi.Clear()"));
                        messageQueueFromClientUi.Clear();
                    }

                    messageQueueFromClientUi.Enqueue(message);
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("[PipeHandler] SendToUi : exception - e{0}\n{1}", ex.Message, ex.StackTrace));
                }
            }
        }
        #endregion

    }


}
