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
        /// This is the name without its folder; the store key is targetAddress + filePath.
        /// </summary>
        public readonly string fileName;

        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // 상호 Lock을 위한 Object: every worker shares the one redisFileManager, so all workers take this lock
        private static object lockObj = new object();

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
        /// <param name="redisAddress">Redis IP Address</param>
        /// <param name="redisPort">Redis Port</param>
        /// <returns></returns>
        public bool UpdateFiles(string targetAddress, string redisAddress, int redisPort)
        {
            bool bRet = false;

            // Start/Stop of the shared redisFileManager: one worker at a time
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
                        RedisFileData redisFileData = RedisFileManager.ReadFileFromDisk(targetAddress + filePath, filePath);
                        if (redisFileData != null)
                        {
                            log.Debug(string.Format("[FileHandlerWorker] UpdateFiles : redisFileManager.Delete({0},{1})", targetAddress, fileName));
                            // The old key is deleted before the new data is stored. If Store then
                            // fails, the key is left absent until the next successful upload.
                            redisFileManager.Delete(targetAddress + filePath);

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
                    // Stop runs even when Start threw; the lock keeps the other workers off the shared connection meanwhile.
                    if (redisFileManager != null)
                        redisFileManager.Stop();
                }

                log.Debug("[FileHandlerWorker] UpdateFiles : End");
            }

            return bRet;
        }
    }
}
