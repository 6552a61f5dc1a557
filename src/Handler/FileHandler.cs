/*
 * Keeps a set of configuration files in step between local folders and a Redis-backed store
 * reached through RedisFileManager. The constructor fills fileLists with folders and file names
 * read from the ReplicationFile.ini of each folder in the target-service list and from one
 * load-configuration file. GetRSConfigFromRedis and SetRSConfigToRedis copy every listed file from
 * or to the store. StartMonitoring puts a FileSystemWatcher on each folder and a FileHandlerWorker
 * on each file; a write to a listed file arms a one-shot timer whose callback hands that worker to
 * the listener. StopMonitoring switches the watchers off, drops the workers and timers, and can
 * delete the stored copies. fileLists, dirWatchers, fileWorkers and uploadTimers are reached from
 * the caller's, watcher and timer threads, so changes to them go under dictionaryLock, and each
 * store operation is bracketed by Start and Stop on the one redisFileManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using HAUtility;
using HAUtility.Redis;
using log4net;

namespace HAClientService.Handler
{
    /// <summary>
    /// Has no watchers or timers until StartMonitoring runs, because the constructor only loads the
    /// file list; the two copy methods do not depend on monitoring state.
    /// </summary>
    class FileHandler
    {
        #region attribute

        // Upload Timeout        
        private static readonly int UPLOADTIMEOUT = 3000;

        /// <summary>
        /// One instance serves this class and every FileHandlerWorker built in StartMonitoring, and
        /// each operation brackets its work with Start and Stop on it.
        /// </summary>
        private readonly RedisFileManager redisFileManager;
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Receives text notices shaped as path|CONFIG_FILE|stage (Loaded, StartMonitoring,
        /// RequestUpload) and, when an upload timer fires, the worker for the changed file.
        /// </summary>
        private readonly IFileListener fileMessageListener;

        // Monitoring 대상 파일 등록
        private class FileList
        {
            /// <summary>
            /// Joined to each file name by plain concatenation, so the folder line needs a trailing
            /// separator: C:\Cfg\ plus a.ini gives C:\Cfg\a.ini, the same string a watcher reports
            /// as FullPath, while C:\Cfg would give C:\Cfga.ini and never match a watcher event.
            /// </summary>
            public string fileDir;                              // Monitoring 폴더 경로
            public List<string> fileNames = new List<string>(); // 파일명 목록                 
        }

        // Monitoring 파일 정보
        private List<FileList> fileLists = new List<FileList>();
        // FileSystemWatcher (Monitoring 폴더수 만큼 생성됨)
        private List<FileSystemWatcher> dirWatchers = new List<FileSystemWatcher>();
        // 파일명(Key)에 해당 업로드 Worker(Value)
        private Dictionary<string, FileHandlerWorker> fileWorkers = new Dictionary<string, FileHandlerWorker>();
        // 파일명(Key)에 해당 업로드 Timer (초기등록 후, 파일변경시 Worker 를 구동시키기 위해 사용됨)
        private Dictionary<string, Timer> uploadTimers = new Dictionary<string, Timer>();

        // 리스트 갯수 Change에 Lock이 필요함
        private object dictionaryLock = new object();

        #endregion

        /// <summary>
        /// 생성자, File 핸들러를 정의한다.
        /// </summary>
        /// <param name="fileMessageListener">파일 이벤트 리스너</param>
        public FileHandler(IFileListener fileMessageListener)
        {
            // Set before LoadFileList because loading already sends Loaded notices to the
            // listener; redisFileManager is created afterwards because loading never touches it.
            this.fileMessageListener = fileMessageListener;

            // 1. 관리할 파일목록 로드 (TargetService.ini + FileLoadConfiguration.ini 정보로부터)
            LoadFileList();            

            // 2. RedisFileManager 객체 생성
            redisFileManager = new RedisFileManager();
        }

        /// <summary>
        /// Redis Server 로부터 FileMonitoring 파일을 읽어 디스크에 저장 (RS Config 관련파일)
        /// </summary>
        /// <param name="targetAddress">SERX / SERY</param>
        /// <param name="redisAddress">Redis IP Address</param>
        /// <param name="redisPort">Redis Port</param>
        /// <returns></returns>
        public bool GetRSConfigFromRedis(string targetAddress, string redisAddress, int redisPort)
        {
            // If Start fails, Stop is called and false is returned before any file is read.
            try
            {
                // Pulls each registered file from the store and writes it under its folder. Keys
                // are targetAddress + full path, so the same file name in two folders keeps two
                // keys.
                log.Debug(string.Format("[FileHandler] RetrieveFiles : redisFileManager.Start({0}, {1})", redisAddress, redisPort));
                redisFileManager.Start(redisAddress, redisPort);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("[FileHandler] RetrieveFiles : redisFileManager.Start() Fail.. redisFileManager.Stop() - {0}", ex.Message));

                redisFileManager.Stop();
                return false;
            }

            // Stays true unless an entry is missing or an exception ends the loop; a missing entry
            // does not end it, so the remaining files are still written.
            bool bRet = true;

            RedisFileData redisFileData;
            try
            {
                foreach (FileList fileConfig in fileLists)
                {
                    foreach (string fileName in fileConfig.fileNames)
                    {
                        redisFileData = redisFileManager.Read(targetAddress + fileConfig.fileDir + fileName);
                        // A null result means the store has no entry for this key, and the local
                        // file is not touched.
                        if (redisFileData == null)
                        {
                            log.Debug(string.Format("[FileHandler] SetRSConfigToRedis : redisFileManager.Read({0}) is failed ", fileName));
                            bRet = false;
                        }
                        else
                        {
                            log.Debug(string.Format("[FileHandler] SetRSConfigToRedis : RedisFileManager.WriteFileToDisk({0} , {1} {2})", redisFileData, fileConfig.fileDir, fileName));
                            // Writes to the same full path the key was built from, so the download
                            // lands where SetRSConfigToRedis read it.
                            RedisFileManager.WriteFileToDisk(redisFileData, fileConfig.fileDir + fileName);
                        }
                    }
                }
            }
            catch (SystemException ex)
            {
                // An exception ends the whole loop, so files after the failing one are not fetched
                // in this call.
                log.Error(string.Format("[FileHandler] SetRSConfigToRedis : SystemException - {0}", ex.Message));
                bRet = false;
            }
            catch (Exception ex)
            {
                log.Error(string.Format("[FileHandler] SetRSConfigToRedis : Exception - {0}", ex.Message));
                bRet = false;
            }

            // Both catch blocks swallow the exception, so Stop is reached on every path after a
            // successful Start.
            log.Debug("[FileHandler] SetRSConfigToRedis : redisFileManager.Stop()");
            redisFileManager.Stop();

            return bRet;
        }

        /// <summary>
        /// Redis Server 에 FileMonitoring 파일 등록 (RS Config 관련파일)
        /// </summary>
        /// <param name="targetAddress">SERX / SERY</param>
        /// <param name="redisAddress">Redis IP Address</param>
        /// <param name="redisPort">Redis Port</param>
        /// <returns></returns>
        public bool SetRSConfigToRedis(string targetAddress, string redisAddress, int redisPort)
        {
            try
            {
                log.Debug(string.Format("[FileHandler] SetRSConfigToRedis : redisFileManager.Start({0}, {1})", redisAddress, redisPort));
                // Same Start guard as the download: on failure the store is stopped and nothing is
                // uploaded.
                redisFileManager.Start(redisAddress, redisPort);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("[FileHandler] SetRSConfigToRedis : redisFileManager.Start() Fail.. redisFileManager.Stop() - {0}", ex.Message));          

                redisFileManager.Stop();
                return false;
            }

            // Only an exception makes this false; a file missing on disk or a null read is logged
            // and skipped while the result stays true.
            bool bRet = true;

            string filepath;
            RedisFileData redisFileData;
            try
            {
                foreach (FileList fileConfig in fileLists)
                {
                    foreach (string fileName in fileConfig.fileNames)
                    {
                        filepath = fileConfig.fileDir + fileName;
                        if (File.Exists(filepath))
                        {
                            log.Debug(string.Format("[FileHandler] SetRSConfigToRedis : redisFileManager.Store(RedisFileManager.ReadFileFromDisk({0} {1}, {2})", targetAddress, fileName, filepath));
                            // The key is targetAddress + full path, the same key
                            // GetRSConfigFromRedis reads and StopMonitoring deletes, so the three
                            // methods address one entry per file and per target.
                            redisFileData = RedisFileManager.ReadFileFromDisk(targetAddress + filepath, filepath);
                            if (redisFileData != null)
                            {
                                // Stores without a prior Delete, whereas
                                // FileHandlerWorker.UpdateFiles deletes the key first.
                                redisFileManager.Store(redisFileData);
                            }
                            else
                            {
                                log.Debug(string.Format("[FileHandler] SetRSConfigToRedis : RedisFileManager.ReadFileFromDisk() is null return."));
                            }
                        }
                        else
                        {
                            log.Debug(string.Format("[FileHandler] SetRSConfigToRedis : RedisFileManager file {0} is not existed.", fileName));
                        }
                    }
                }
            }
            catch (SystemException ex)
            {
                // As in the download, an exception here leaves the files after the failing one
                // unsent.
                log.Error(string.Format("[FileHandler] RetrieveFiles : SystemException - {0}", ex.Message));
                bRet = false;
            }
            catch (Exception ex)
            {
                log.Error(string.Format("[FileHandler] RetrieveFiles : Exception - {0}", ex.Message));
                bRet = false;
            }

            log.Debug("[FileHandler] RetrieveFiles : redisFileManager.Stop()");
            redisFileManager.Stop();

            return bRet;
        }

        /// <summary>
        /// File Monitoring 시작
        /// </summary>
        public void StartMonitoring()
        {            
            // An exception, for example a watcher Path naming a folder that no longer exists
            // (FileSystemWatcher rejects a missing directory), is logged and leaves the remaining
            // setup, including the workers, undone.
            try
            {
                log.Debug(string.Format("[FileHandler] StartMonitoring Start"));

                // fileLists : 모니터링 폴더갯수, dirWatchers : 모니터링 폴더갯수 (초기시점에는 dirWatchers갯수가 fileLists 갯수와 동일함)
                lock (dictionaryLock)
                {
                    // Watchers are matched to folders by index, so watcher i follows fileLists[i].
                    // Example: with 2 watchers kept from an earlier start and 3 folders, watchers
                    // 0 and 1 are repointed and one new watcher is created for folder 2.
                    if (dirWatchers.Count < fileLists.Count)
                    {
                        // 대상 dirWatchers Change이벤트 초기화
                        for (int i = 0; i < dirWatchers.Count; i++)
                        {
                            dirWatchers[i].Path = fileLists[i].fileDir;
                            dirWatchers[i].NotifyFilter = NotifyFilters.LastWrite;
                            // Removing before adding leaves one handler on a reused watcher, so a
                            // restart does not deliver each event twice.
                            dirWatchers[i].Changed -= OnFileChanged;
                            dirWatchers[i].Changed += OnFileChanged;
                            dirWatchers[i].EnableRaisingEvents = true;
                        }

                        // 신규 dirWatchers Change 이벤트 정의
                        for (int i = dirWatchers.Count; i < fileLists.Count; i++)
                        {
                            FileSystemWatcher watcher = new FileSystemWatcher();
                            watcher.Path = fileLists[i].fileDir;
                            watcher.NotifyFilter = NotifyFilters.LastWrite;
                            // No Filter is set, so writes to any file in the folder are reported;
                            // OnFileChanged drops paths that have no worker.
                            watcher.Changed += OnFileChanged;
                            watcher.EnableRaisingEvents = true;

                            dirWatchers.Add(watcher);
                        }
                    }
                    else  // dirWatchers.Count >= fileLists.Count, dirWatchers에 여유분도 리셋
                    {
                        // Handlers come off every watcher, including spares beyond
                        // fileLists.Count, which stay detached and keep their previous
                        // EnableRaisingEvents value.
                        for (int i = 0; i < dirWatchers.Count; i++)
                        {
                            dirWatchers[i].Changed -= OnFileChanged;
                        }

                        for (int i = 0; i < fileLists.Count; i++)
                        {
                            dirWatchers[i].Path = fileLists[i].fileDir;
                            dirWatchers[i].NotifyFilter = NotifyFilters.LastWrite;
                            dirWatchers[i].Changed += OnFileChanged;
                            dirWatchers[i].EnableRaisingEvents = true;
                        }
                    }

                    // 모니터링 파일정보 갯수만큼 객체 생성 후, 리스트에 추가
                    // FileHandlerWorker 정보를 초기화해줌. (UpdateFiles 실행요청시 사용됨)
                    for (int i = 0; i < fileLists.Count; i++)
                    {
                        foreach (string fileName in fileLists[i].fileNames)
                        {
                            string filepath = fileLists[i].fileDir + fileName;

                            // A path listed twice gets a single worker and timer slot;
                            // StopMonitoring clears both dictionaries, so the next start rebuilds
                            // them all.
                            if (!fileWorkers.ContainsKey(filepath))
                            {
                                log.Debug(string.Format("[FileHandler] StartMonitoring - File : {0}", filepath));
                                fileWorkers.Add(filepath, new FileHandlerWorker(redisFileManager, fileLists[i].fileDir, fileName));
                                // A null slot marks the file as watched with no timer yet;
                                // OnFileChanged ignores paths that have a worker but no slot.
                                uploadTimers.Add(filepath, null);

                                fileMessageListener.OnTargetServiceFileListChanged(filepath + "|CONFIG_FILE|StartMonitoring");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("[FileHandler] StartMonitoring : Exception - {0}", ex.Message));
            }
        }

        /// <summary>
        /// File Monitoring 종료. 대상 파일의 Timer 제거
        /// </summary>
        /// <param name="isDeleteDB">isDeleteDB = true이면 redis 서버에서 파일 내용을 삭제한다.</param>
        public void StopMonitoring(string targetAddress, string redisAddress, int redisPort, bool isDeleteDB)
        {
            // Deletion runs before the watchers stop, and the Start it makes is matched only by
            // the Stop in the finally block.
            if (isDeleteDB)
            {
                // redis 서버에서 삭제
                try
                {
                    log.Debug(string.Format("[FileHandler] StopMonitoring : redisFileManager.Start({0}, {1})", redisAddress, redisPort));
                    redisFileManager.Start(redisAddress, redisPort);

                    RedisFileData redisFileData;
                    foreach (FileList fileConfig in fileLists)
                    {
                        foreach (string fileName in fileConfig.fileNames)
                        {
                            // 실제 존재여부 체크
                            redisFileData = redisFileManager.Read(targetAddress + fileConfig.fileDir + fileName);
                            // Reading first means only keys present in the store are deleted; a
                            // path with no stored entry is skipped.
                            if (redisFileData != null)
                            {
                                log.Debug(string.Format("[FileHandler] StopMonitoring : redisFileManager.Delete({0} {1})", targetAddress, fileName));
                                redisFileManager.Delete(targetAddress + fileConfig.fileDir + fileName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is logged, and the unwatch steps below still run.
                    log.Error(string.Format("[FileHandler] StopMonitoring : Exception1 - {0}", ex.Message));
                }
            }

            try
            {
                lock (dictionaryLock)
                {
                    // WatcherChangeTypes
                    if (dirWatchers.Count > 0)
                    {
                        for (int i = 0; i < dirWatchers.Count; i++)
                        {
                            dirWatchers[i].NotifyFilter = NotifyFilters.LastWrite;
                            dirWatchers[i].Changed -= OnFileChanged;
                            // Watchers are switched off but kept in dirWatchers, so a later
                            // StartMonitoring repoints and reuses them by index.
                            dirWatchers[i].EnableRaisingEvents = false;
                        }
                    }

                    // 모든데이타 클리어. 정지후 StartMonitoring를 호출한다면 리로드 된다.
                    fileWorkers.Clear();

                    // Disposing each timer cancels its pending upload; a callback already running
                    // finds no worker after the Clear above and passes null to the listener.
                    foreach (KeyValuePair<string, Timer> e in uploadTimers)
                    {
                        if (e.Value != null)
                        {
                            e.Value.Dispose();
                        }
                    }
                    uploadTimers.Clear();
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("[FileHandler] StopMonitoring : Exception2 - {0}", ex.Message));
            }
            finally
            {                
                if (redisFileManager != null)
                {
                    // Runs on every call, whether or not isDeleteDB led this method to call Start.
                    redisFileManager.Stop();
                }
            }
        }

        /// <summary>
        /// 로컬 파일 상태 뷰 업데이트 해준다. 
        /// (ini 파일 구성정보에 담긴 파일 목록에 대하여 Load 한다.)
        /// </summary>
        private void LoadFileList()
        {
            // 설정 파일을 New RS 용, Old RS 용 둘을 체크해서, Data 폴더 Data\RecordingServer 는 Remain Old
            // Data\RecordingServer 가 없으면 New, Old 를 체크해서 파일 존재하지 않은 방향으로 Load
            // fileLists에 대한 lock 불필요, 단발성
            List<StreamReader> fileReaders = new List<StreamReader>();
            // The target-service list is closed in the finally block whether or not the later
            // opens succeed.
            StreamReader targetInfoFile = null;
            String LoadFileName;
            // The load-configuration file is chosen from which folders exist:
            // RECORDINGSERVER_FOLDER present, or NETI_WARE_FOLDER absent, selects the standard
            // pair; only NETI_WARE_FOLDER present without RECORDINGSERVER_FOLDER selects the NIW
            // pair. With both folders missing, the standard pair is used.
            DirectoryInfo dir = new DirectoryInfo(HAEnvironment.RECORDINGSERVER_FOLDER);
            DirectoryInfo dir2 = new DirectoryInfo(HAEnvironment.NETI_WARE_FOLDER);

            // Remain OLD
            if (dir.Exists || !dir2.Exists)
            {
                // The bitness of the operating system, not of the process, picks the X64 or X86
                // path of the chosen pair.
                LoadFileName = Environment.Is64BitOperatingSystem
                     ? HAEnvironment.LOAD_FILE_CONFIGURATION_PATH_X64             // X64 OS
                     : HAEnvironment.LOAD_FILE_CONFIGURATION_PATH_X86;            // X86 OS
            }
            else 
            {
                LoadFileName = Environment.Is64BitOperatingSystem
                        ? HAEnvironment.LOAD_FILE_CONFIGURATION_PATH_NIW_X64      // X64 OS
                        : HAEnvironment.LOAD_FILE_CONFIGURATION_PATH_NIW_X86;     // X86 OS
            }
 
            // TargetService.ini 파일에 기재된 폴더의 ReplicationFile.ini 와 구성 파일로부터 모니터링 대상파일 Load
            try
            {                    
                log.Debug(String.Format("[FileHandler] LoadFileList : Alloc streamReader 1 - {0}, FileMode.Open", HAEnvironment.CLIENT_TARGETSERVICE_PATH));
                // Opened with ReadWrite sharing so the list can be read while another process
                // holds it for writing; each non-empty line names a folder.
                targetInfoFile = new StreamReader(new FileStream(HAEnvironment.CLIENT_TARGETSERVICE_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), System.Text.Encoding.Default);

                String tempFolder;
                while ((tempFolder = targetInfoFile.ReadLine()) != null)
                {
                    if (tempFolder != null && tempFolder.Length > 0)
                    {
                        DirectoryInfo dir_ = new DirectoryInfo(tempFolder);
                        log.Debug(String.Format("[FileHandler] LoadFileList : Alloc streamReader 1 - exist folder {0}///{1}", tempFolder, dir_.Exists));
                        // An existing folder must contain ReplicationFile.ini. If that file is
                        // missing, the open throws, the catch closes every reader opened so far,
                        // and nothing is loaded.
                        if (dir_.Exists)
                        {
                            fileReaders.Add(new StreamReader(new FileStream(tempFolder + "\\ReplicationFile.ini", FileMode.Open, FileAccess.Read, FileShare.Read), System.Text.Encoding.Default));
                        }
                    }
                }

                log.Debug(String.Format("[FileHandler] LoadFileList : Alloc streamReader 2 - {0}, FileMode.Open", LoadFileName));
                // The configuration file is added last, so its blocks follow those from the
                // replication files in fileLists and in watcher order.
                fileReaders.Add(new StreamReader(new FileStream(LoadFileName, FileMode.Open, FileAccess.Read, FileShare.Read), System.Text.Encoding.Default));
            }
            catch (Exception ex)
            {
                // After any open failure fileLists stays empty, so the start and copy methods have
                // no files to work on.
                log.Error(String.Format("[FileHandler] LoadFileList : Exception - {0}", ex.Message));
                fileReaders.ForEach(fileReader => fileReader.Close());
                return;
            }
            finally
            {
                if (targetInfoFile != null)
                {
                    targetInfoFile.Close();
                }
            }
      
            string line;

            // 각각의 파일로부터 대상 파일 정보 읽어들여서 fileLists에 추가
            // File 정보는 경로 밑에 File이 이어져서 있는 형태로 읽어들임.
            foreach (StreamReader fileReader in fileReaders)
            {
                // Each reader holds blocks made of a folder line followed by one file name per
                // line, up to a blank line or the end. Example: the lines C:\Cfg\, a.ini, b.ini
                // and a blank line give one entry with two names.
                while ((line = fileReader.ReadLine()) != null)
                {
                    if (line != null && line.Length > 0)
                    {
                        FileList fileList = new FileList();

                        // Only one placeholder is expanded per line: a line holding %HA_HOME_PATH%
                        // never has %SSM_HOME_PATH% replaced.
                        if (line.Contains("%HA_HOME_PATH%"))
                        {
                            line = line.Replace("%HA_HOME_PATH%", HAEnvironment.HA_HOME_PATH);
                        }
                        else if (line.Contains("%SSM_HOME_PATH%"))
                        {
                            // If SSM_HOME_PATH is unset, GetEnvironmentVariable returns null and
                            // Replace removes the placeholder, leaving the rest of the line as the
                            // folder path.
                            line = line.Replace("%SSM_HOME_PATH%", Environment.GetEnvironmentVariable("SSM_HOME_PATH"));
                        }

                        DirectoryInfo dir_ = new DirectoryInfo(line);
                        log.Debug(String.Format("[FileHandler] LoadFileList : exist folder ###################{0}///{1}", line, dir_.Exists));
                        // When the folder is missing, its file-name lines are not consumed here;
                        // the outer loop reads them as folder lines and skips each one unless it
                        // names an existing folder.
                        if (dir_.Exists)
                        {
                            fileList.fileDir = line;
                            // The condition reads the next line before testing it, so the blank
                            // separator is consumed and the outer loop resumes on the next folder
                            // line. A folder line followed at once by a blank line never enters
                            // fileLists.
                            while ((line = fileReader.ReadLine()) != null && line.Length > 0)
                            {
                                // 모니터링 대상 파일 정보 리스트에 추가                            
                                fileList.fileNames.Add(line);
                                log.Debug(String.Format("[FileHandler] LoadFileList : fileList.fileNames.Add({0})", line));

                                // Contains compares references because FileList does not override
                                // Equals, so a folder named in two blocks yields two entries and
                                // later two watchers on the same folder.
                                lock(dictionaryLock)
                                {
                                    // This runs once per file name; the folder block is added with its first file.
                                    if (fileLists.Contains(fileList) == false)
                                    {
                                        fileLists.Add(fileList);
                                    }
                                }
                                // A notice goes out for each file name with its full path,
                                // including a name repeated under the same folder.
                                fileMessageListener.OnTargetServiceFileListChanged(fileList.fileDir + line + "|CONFIG_FILE|Loaded");

                            }
                        }
                    }
                }
                // Each reader is closed once its lines are consumed.
                fileReader.Close();
            }
        }

        /// <summary>
        /// 지정된 파일에 업데이트가 있을 경우 이벤트 핸들러를 통해 처리
        /// </summary>
        private void OnFileChanged(Object source, FileSystemEventArgs e)
        {
            // Runs on a thread-pool thread raised by a watcher, alongside the caller's threads and
            // the timer callbacks, which is why the dictionaries are read under the lock below.
            if (e.ChangeType != WatcherChangeTypes.Changed)
            {
                log.Debug("[FileHandler] OnFileChanged : End (Ignore)");
                return;
            }

            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                try
                {
                    if (e.FullPath == null)
                    {
                        log.Debug("[FileHandler] OnFileChanged : FullPath is null");
                        return;
                    }

                    Timer uploadTimer;

                    // Timer 생성 또는 리셋 처리 (파일 변경에 갱신해 준다.)
                    lock (dictionaryLock)
                    {
                        // The key must equal fileDir + fileName exactly under the dictionary's
                        // case-sensitive default comparison, so writes to other files in the
                        // folder, or a path with different casing, are ignored.
                        if(fileWorkers.ContainsKey(e.FullPath))
                        {
                            if (uploadTimers.ContainsKey(e.FullPath))
                            {
                                // A null slot means no upload is pending yet, so a one-shot timer
                                // is created (no period). Later events only push the due time
                                // back, so a burst of writes causes one upload 3000 ms after the
                                // last write.
                                if (uploadTimers[e.FullPath] == null)
                                {
                                    uploadTimers.Remove(e.FullPath);

                                    // uploadTimer 이벤트
                                    TimerCallback uploadTimerCallback = delegate(Object obj)
                                    {
                                        // StopMonitoring may have cleared the worker; the listener takes a null worker
                                        FileHandlerWorker worker;
                                        lock (dictionaryLock)
                                        {
                                            fileWorkers.TryGetValue(e.FullPath, out worker);
                                        }
                                        // The listener is called outside the lock on the timer's
                                        // thread-pool thread, so a long upload does not hold up
                                        // file events or StopMonitoring.
                                        fileMessageListener.OnTargetServiceConfigurationChanged(worker);
                                    };

                                    // 해당 파일명 업데이트 요청
                                    // UploadTimeOut 시간 기다린 후 UploadTimer 이벤트가 실행됨
                                    uploadTimer = new Timer(uploadTimerCallback, null, UPLOADTIMEOUT, Timeout.Infinite);
                                    // Keeping the timer in uploadTimers holds a reference, so it
                                    // is not collected before it fires. The slot is never set back
                                    // to null after firing, so later writes take the Change branch
                                    // and re-arm this same timer, and RequestUpload is announced
                                    // once per monitoring session.
                                    uploadTimers.Add(e.FullPath, uploadTimer);

                                    log.Debug(String.Format("[FileHandler] OnFileChanged : Timer Created, key - {0}", e.FullPath));

                                    fileMessageListener.OnTargetServiceFileListChanged(e.FullPath + "|CONFIG_FILE|RequestUpload");
                                }
                                else
                                {
                                    // Change sets the single due time to 3000 ms from now; it
                                    // re-arms a timer that has already fired as well as one still
                                    // pending.
                                    uploadTimers[e.FullPath].Change(UPLOADTIMEOUT, Timeout.Infinite);
                                }
                            }
                            else
                            {
                                // Reached only if a worker exists without a slot; StartMonitoring
                                // adds both together and StopMonitoring clears both together.
                                log.Debug(String.Format("[FileHandler] OnFileChanged : uploadTimers[{0}] is not exist!! ", e.FullPath));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and swallowed, so none escapes onto the watcher's
                    // thread.
                    log.Error(String.Format("[FileHandler] OnFileChanged : fileWorkers Exception - {0}", ex.Message));
                }
            }
        }
    }
}
