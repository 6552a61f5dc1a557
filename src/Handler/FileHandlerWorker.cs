using System;
using System.IO;
using System.Reflection;
using HAUtility.Redis;
using log4net;

namespace HAClientService.Handler
{
    /// <summary>
    /// Uploads one file to the store. One instance is created per watched file.
    /// </summary>
    class FileHandlerWorker
    {
        private readonly RedisFileManager redisFileManager;
        public readonly string filePath;
        /// <summary>
        /// This is the name without its folder, and it forms the store key together with
        /// targetAddress.
        /// </summary>
        public readonly string fileName;

        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // 상호 Lock을 위한 Object
        private object lockObj = new object();

        /// <summary>
        /// 생성자 [파일 갱신 이벤트 핸들러 처리에서 사용된다.]
        /// </summary>
        /// <param name="redisFileManager">Redis File Manager</param>
        /// <param name="fileDir">대상 파일 폴더 경로</param>
        /// <param name="fileName">대상 파일명</param>
        public FileHandlerWorker(RedisFileManager redisFileManager, string fileDir, string fileName)
        {
            this.redisFileManager = redisFileManager;
            this.filePath = fileDir + fileName;
            this.fileName = fileName;
        }

        /// <summary>
        /// Redis Server 파일 변경...
        /// </summary>
        /// <param name="targetAddress">SERX / SERY</param>
        /// <param name="redisAddress">3-2. Redis IP Address</param>
        /// <param name="redisPort">3-2. Redis Port</param>
        /// <returns></returns>
        public bool UpdateFiles(string targetAddress, string redisAddress, int redisPort)
        {
            bool bRet = false;

            // Member 변수(각각 객체 Accessed)
            // lock (this) 하면 전혀 다른 객체까지 Lock을 걸게 되서 Lock을 lockObj로 변경함.
            lock (lockObj)
            {
                log.Debug(string.Format("[FileHandlerWorker] UpdateFiles : Start - Path : {0}, FileName : {1}", filePath, fileName));

                // Redis Server 시작
                log.Debug(string.Format("[FileHandlerWorker] UpdateFiles : redisFileManager.Start({0}, {1})", redisAddress, redisPort));
                try
                {
                    redisFileManager.Start(redisAddress, redisPort);

                    // If the file is gone, nothing is written and the method returns false without
                    // touching the key.
                    if (File.Exists(filePath))
                    {
                        log.Debug(string.Format("[FileHandlerWorker] UpdateFiles : redisFileManager.Store(RedisFileManager.ReadFileFromDisk({0} {1}, {2})", targetAddress, fileName, filePath));
                        RedisFileData redisFileData = RedisFileManager.ReadFileFromDisk(targetAddress + fileName, filePath);
                        if (redisFileData != null)
                        {
                            log.Debug(string.Format("[FileHandlerWorker] UpdateFiles : redisFileManager.Delete({0},{1})", targetAddress, fileName));
                            // The old key is deleted before the new data is stored. If Store then
                            // fails, the key is left absent until the next successful upload.
                            redisFileManager.Delete(targetAddress + fileName);

                            redisFileManager.Store(redisFileData);

                            bRet = true;
                        }
                        else
                        {
                            log.Debug("[FileHandlerWorker] UpdateFiles : RedisFileManager.ReadFileFromDisk() is null return.");
                        }
                    }

                    // This line logs the Stop message, but the actual Stop happens in the finally
                    // block below.
                    log.Debug("[FileHandlerWorker] UpdateFiles : redisFileManager.Stop()");
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("[FileHandlerWorker] UpdateFiles : Exception - {0}", ex.Message));
                }
                finally
                {
                    // Stop runs even when Start threw, which closes the connection that is shared
                    // with FileHandler and the other workers.
                    if (redisFileManager != null)
                        redisFileManager.Stop();
                }

                log.Debug("[FileHandlerWorker] UpdateFiles : End");
            }

            return bRet;
        }
    }
}
