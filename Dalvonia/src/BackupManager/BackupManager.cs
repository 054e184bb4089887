/*
 * Coordinates a backup run. The constructor wires a background worker and a file populator to the
 * shared backup list, creates one search directory per included path, loads settings, and opens
 * the policy rules handler and the VSS snapshot manager. When the populator reports that scanning
 * has finished, the manager raises its scan-complete event, finds renamed and deleted items
 * through the versioning manager, and starts the purge and rename threads. A status timer handler
 * turns the pending and backed-up counts and overall progress into a protection level, rolls the
 * next scheduled run forward, and sends a status snapshot to the UI. Cache cleanup removes cached
 * payload files that no stub file in any cache folder still references.
 */
#undef DEBUG
#undef Visual_Tracing

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Dalvonia.DataXMlHandler;
using LanreNor;
using System.Timers;
using Dalvonia.CommonTypes;
using static Dalvonia.Scanner;
using System.IO;
using DalvoniaWatcher;
using VSSManager;
using Dalvonia.Versioning;
using System.Diagnostics;
using Dalvonia.xDeltaManager;
using Ionic.Zip;
using Ionic.Zlib;

using Dalvonia.HybridBackup;


namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        #region ::DELEGATES::
        /// <summary>
        /// Handler shape for the CheckCache event: no arguments and no result.
        /// </summary>
        public delegate void CheckCacheDelegate();
        #endregion

        #region ::STATICS::
        /// <summary>
        /// Lower size limit in bytes: 5 × 1024 × 1024 = 5242880.
        /// </summary>
        private const long MinBlSize = 5242880; // 5MB
        /// <summary>
        /// Buffer size for copies: 1024 × 1024 bytes.
        /// </summary>
        private const int CopyBufferSize = (1024 * 1024); // 1 mb
        #endregion 

        #region ::MEMBERS::
        /// <summary>
        /// These flags are volatile because they are read and written by more than one thread. Each
        /// one marks whether its online manager thread (upload, dedup check, purge, rename) may
        /// still be started.
        /// </summary>
        private volatile bool bShouldStartOMForUpload = true;
        private volatile bool bShouldStartOMForCheckDeDup = true;
        private volatile bool bShouldStartOMForPurge = true;
        private volatile bool bShouldStartOMForRename = true;
        private bool bPluginEventsWired;

        // Populator members
        public volatile bool bScanningStarted = true;
        // End of Populator Members

        private BackupList m_backupList;
        private System.ComponentModel.BackgroundWorker BackgroundBackup;
        /// <summary>
        /// Keyed by include path. The constructor fills it with one SearchDir per entry of the
        /// include handler's path list, so a repeated path keeps only the last SearchDir built for
        /// it.
        /// </summary>
        public Dictionary<string, SearchDir> m_searchDirectories = new Dictionary<string, SearchDir>();
        private object VssInstanceLock = new object();
        
        private int nConsumedFilesCount = 0;
        private double dCurrentSpeed = 0;

        private IBackupPlugin _ICompressorBackupPlugin = null;
        private IBackupPlugin _IHashGeneratorPlugin = null;

        /// <summary>
        /// Created signalled, so waiters on it pass through until something resets it.
        /// </summary>
        public ManualResetEvent mrePauseEvent = new ManualResetEvent(true);
        public bool bBackupManagerCompleted = false;
        
        private volatile bool bDedupQueCompleteRecieved = false;
        
        private xdeltaManager _BlManager = new xdeltaManager();

        private Dalvonia.DeltaManagers.RSyncManager _rsManager = new Dalvonia.DeltaManagers.RSyncManager();

        Settings oSettings = Settings.GetInstance();
        public List<GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<GlobalRuleObj>();

        List<DeletedFile> lstWatcherDeletedFiles = new List<DeletedFile>();
        List<RenamedPath> lstWatcherRenamedFiles = new List<RenamedPath>();

        private long lNextLoopFileSize = 0;

        private PreviousJobRecovery oRecoveryObject = null;
        private VSSManager.VSSSnapshotManager _VSSManager = null;

        /// <summary>
        /// Auto-reset event: each Set lets exactly one waiter through and then the event closes
        /// again.
        /// </summary>
        public readonly AutoResetEvent eventRunBackupNow = new AutoResetEvent(false);
        /// <summary>
        /// Starts with a count of zero, so a WaitOne on it blocks until some code calls Release.
        /// </summary>
        private Semaphore oDeDupTempLimitSemaphore = new Semaphore(0, nMaxEntriesSize);
        /// <summary>
        /// Fallback cap for the cache entry count, used when no valid configured value is
        /// available.
        /// </summary>
        private long MaximumAllowedCacheCount = 10000;

        public bool bBackupManagerWaiting = true;

        public DateTime LastHandledIntervalTime = DateTime.MinValue;
        public object NextRunSync = new object();
        public bool IsFirstSchedule = true;

        private int nUploadedCountPerBackupRun;
        private System.Timers.Timer oGlobalDeDupTimer;
        private System.Timers.Timer oOnlineDeleteTimer;
        private System.Timers.Timer oOnlineRenameTimer;
        private System.Timers.Timer oSendUIStatus;
        private System.Timers.Timer CheckUploadArchiveTimer;
        private ManualResetEvent eventCahcelimitReached;
        private int nFirstTime;
        private bool bRunCheckDeDupNow;
        private double dTotalProgress;

        private OnlineHandlerBase oUploadOnlineHandler;
        private OnlineHandlerBase oCheckDeDupOnlineHandler;
        private OnlineHandlerBase oPurgeOnlineHandler;
        private OnlineHandlerBase oRemoveOnlineHandler;
        private OnlineHandlerBase oThumbsUploadOnlineHandler;
        private OnlineHandlerBase oRenameOnlineHandler;

        private XmlDocument xdoc_HashGeneratorPluginSettings;
        private XmlDocument xdoc_CompressorPluginSettings;
        private DataXMLHandler oCurrentIncludeHandler;
        private DalvoniaWatcher.DalvoniaWatcher oWatcher;
        private double dCalculatedUploadSpeed;

        public volatile bool bPopulationFinished;
        public volatile bool bBackupManagerFinished;
        public volatile bool bBackupManagerPaused;
        public volatile bool bBackupManagerResumed;
        public volatile bool bBackupManagerAborted;
        public volatile bool bBackupManagerAbortedStatus;
        public volatile bool bBackupManagerSoftAbortedStatus;
        public bool bRunBackupNow;
        public FilesPopulator oFilesPopulator;
        public DateTime dtiBackupStartTime;
        public DateTime dtiBackupFinishTime;
        public DateTime dtiNextBackupTime;
        public double dSettingsInterval;

        private bool bPopulatorEventSet;
        private long lBackupCacheSize;
        private int nBackupCacheFilesCount;
        private DataXMLHandler rulesHandler;
        public volatile bool bProcessingStarted;
        private ColdStorageValidator _ColdStorageVal;
        private Thread oUploadThread;
        private Thread _uploadArchiveThread;
        private Dalvonia.ContinueBackupManager.BackupDataArchiveManager _backupArchiveManager;
        public ManualResetEvent AbortHybridReIndexEvent;
        private bool _bHybridReIndexStarted;
        private long _totalReIndexCount;
        private long _totalReindexSize;
        private long _totalReindexSizeProcessed;
        private long _totalReindexCountProcessed;

        /// <summary>
        /// new DateTime(0) is the smallest DateTime, so any real time compares later than it.
        /// </summary>
        private DateTime nLastCheckTime = new DateTime(0);
        private readonly HybridFiltersManager _hybridFiltersManager = new HybridFiltersManager();
        private object extensionsLock = new object();
        private List<string> aForcedVSSExtensions = new List<string>();
        private List<string> aBLExtensions = new List<string>();
        private object timerLockObject = new object();
        private object _coldStorageLock = new object();
        private object ODeDupLockObject = new object();
        /// <summary>
        /// Keyed by string, holding the BackupItem for each file that was skipped.
        /// </summary>
        private Dictionary<string, BackupItem> DicSkippedFiles = new Dictionary<string, BackupItem>();
        private object DBLock = new object();
        private DateTime lastCheckTime = DateTime.MinValue;
        private bool bLastCheckResult = true;
        private object PurgeLock = new object();
        #endregion ::MEMBERS::

        #region ::EVENTS::

        /// <summary>
        /// Raised with no arguments, for listeners that want to re-check the cache.
        /// </summary>
        public event CheckCacheDelegate CheckCache;

        #endregion ::EVENTS::

        #region ::PROPERTIES::

        public XmlDocument HashGeneratorPluginSettings
        {
            get { return xdoc_HashGeneratorPluginSettings; }
            set { xdoc_HashGeneratorPluginSettings = value; }
        }
        public XmlDocument CompressorPluginSettings
        {
            get { return xdoc_CompressorPluginSettings; }
            set { xdoc_CompressorPluginSettings = value; }
        }

        public IBackupPlugin CompressorBackupPlugin
        {
            get { return _ICompressorBackupPlugin; }
            set { _ICompressorBackupPlugin = value; }
        }

        public IBackupPlugin HashGeneratorBackupPlugin
        {
            get { return _IHashGeneratorPlugin; }
            set { _IHashGeneratorPlugin = value; }
        }
        #endregion ::PROPERTIES::

        #region :: Delegates and Events ::

        public virtual event BackupManagerProgress BackupManagerProgressEvent;

        public virtual event BackupManagerComplete BackupManagerCompleteEvent;

        public virtual event BackupManagerErrorOcurred BackupManagerErrorOcurredEvent;

        public virtual event BackupManagerSendUIStatus BackupManagerSendUIStatusEvent;

        public virtual event BackupManagerUserFlagsUpdated BackupManagerUserFlagsUpdatedEvent;

        public virtual event DeletedFilesFromWebRecieved WebDeletedfilesRecievedEvent;

        public event ScannerCompleted MainScannerCompletedEvent;
        public event HybridReindexProgressDelegate HybridReindexProgressEvent;

        #endregion :: Delegates and Events ::

        /// <summary>
        /// Order matters: the worker's DoWork and Completed handlers are attached before anything
        /// can start it, and the populator completion handler is attached before the populator
        /// runs. The backup list given here is shared by the populator, every SearchDir and the
        /// rules handler.
        /// </summary>
        public BackupManager(DataXMLHandler currentIncludeHandler, BackupList BackupList)
        {
            if (BackgroundBackup != null)
            {
                try { BackgroundBackup.CancelAsync(); }
                catch (Exception) { }

                try { BackgroundBackup.Dispose(); }
                catch (Exception) { }
                try { BackgroundBackup = null; }
                catch (Exception) { }

                try{
                    MaximumAllowedCacheCount = long.Parse(Settings.GetInstance().GetValue("AppConfig:MaxCacheCount", Settings.SettingsType.SETTINGS_TYPE_CHILD));
                    if (MaximumAllowedCacheCount <= 0)
                        MaximumAllowedCacheCount = 10000;
                } catch(Exception){ MaximumAllowedCacheCount = 10000; }
                if (Settings.GetInstance()._OnlineSettings.EncryptionPassword != null)
                    MaximumAllowedCacheCount = 2000;
            }
            
            BackgroundBackup = new System.ComponentModel.BackgroundWorker();

            BackgroundBackup.DoWork += new System.ComponentModel.DoWorkEventHandler(OnBackupManager_DoWork);
            BackgroundBackup.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(OnBackupManager_Completed);
            oCurrentIncludeHandler = currentIncludeHandler;
            oFilesPopulator = new FilesPopulator(currentIncludeHandler, BackupList);
            oFilesPopulator.PopulatorCompletedEvent += new FilesPopulator.PopulatorCompleted(oFilesPopulator_PopulatorCompletedEvent);
            m_backupList = BackupList;
            // One SearchDir per include path, each built over the same backup list.
            foreach (string sPath in currentIncludeHandler.lstIncludedPaths)
                m_searchDirectories[sPath] = new SearchDir(sPath, BackupList);
            oRecoveryObject = new PreviousJobRecovery();


            #region :-[Backup Manager Settings]-
            // Settings are loaded here, before the policy rules handler below is built.
            vLoadBackupSettings();
            #endregion :-[End Backup Manager Settings]-

            #region -[Load Policy XmlHandler]-
            // Get target policy
            rulesHandler = new DataXMLHandler(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.PolicyXMLFilePath, m_backupList);
            #endregion -[Load Policy XmlHandler]-

            // VSSSnapshotManager is used through GetInstance, and its logger is set to the core
            // logger.
            _VSSManager = VSSSnapshotManager.GetInstance();
            _VSSManager.SetLog(Dalvonia.CommonTypes.CoreStaticMembers.ologger);
        }

        /// <summary>
        /// The worker counts as running only if it exists and its IsBusy flag is set.
        /// </summary>
        public bool IsBackupThreadRunning()
        {
            return BackgroundBackup != null && BackgroundBackup.IsBusy;
        }

        /// <summary>
        /// The finalizer stops the UI status timer, then writes the backup list to disk through
        /// DumpToDisk and releases it, then disconnects the hybrid database if one is open.
        /// </summary>
        ~BackupManager()
        {
            if (oSendUIStatus != null)
            {
                oSendUIStatus.Stop();
                oSendUIStatus = null;
            }

            if (m_backupList != null )
            {
                m_backupList.DumpToDisk();
                m_backupList = null;
            }

            if (_hybridDB != null)
            {
                _hybridDB.DisconnectDB();
            }

        }

        /// <summary>
        /// Timer handler that builds a BackupStatus and sends it to the UI. The pending count comes
        /// from the backup list. The backed-up count is the size of the versioning manager's cached
        /// DB record dictionary, read while holding a lock on that dictionary.
        /// </summary>
        private void oSendUIStatus_Elapsed(object sender, ElapsedEventArgs e)
        {
            int nCount = m_backupList.GetCount();
            int nBackupedCount=0;

            lock (Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
            {
                nBackupedCount = Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Count;
            }

            // The level starts at NotProtected, so any case below that sets nothing leaves the run
            // unprotected.
            ProtectionLevel enumCurrentPLevel = ProtectionLevel.NotProtected;

            // This branch covers an idle or finished run. An empty pending list means everything
            // known is protected, so the level is Protected.
            if ((dTotalProgress == 0 && nUploadedCountPerBackupRun == 0) || bBackupManagerFinished) // No work
            {
                if (nCount != 0)
                {
                    int nKnownCount = nBackupedCount + nCount;
                    // This is the share of known files still pending. For example, 950 backed up
                    // and 50 pending gives 50 / 1000 * 100 = 5, which is Protected. 100 pending of 1000
                    // gives 10, which is SemiProtected. Anything above 50 is NotProtected.
                    double progressPercent = (double)nCount / (double)nKnownCount * 100;

                    if (progressPercent <= 5)
                        enumCurrentPLevel = ProtectionLevel.Protected;
                    else if (progressPercent >= 5 && progressPercent <= 50)
                        enumCurrentPLevel = ProtectionLevel.SemiProtected;
                    else
                        enumCurrentPLevel = ProtectionLevel.NotProtected; //recent backup list is left with items during dedup and upload phase, this doesn't mean that the backup is completed
                }
                else
                {
                    enumCurrentPLevel = ProtectionLevel.Protected;
                }
            }
            else if (dTotalProgress >= 95 && dTotalProgress <= 100)
            {
                if (nCount == 0)
                    enumCurrentPLevel = ProtectionLevel.Protected;
            }
            else if (dTotalProgress >= 50 && dTotalProgress < 95)
            {
                enumCurrentPLevel = ProtectionLevel.SemiProtected;
            }

            // The next run time is only recalculated once it has already passed.
            if (dtiNextBackupTime < DateTime.Now)
            {
                // In interval mode the new time is the last finish time plus the configured
                // interval in milliseconds. Without interval mode the time is taken from the
                // Windows task scheduler's next run.
                if (oSettings._Configurations.EnableBackupInterval)
                {
                    lock (NextRunSync)
                    {
                        bool updateInterval = true;
                        // After a finished run, before the first schedule, or after a soft abort,
                        // a past next-run time that is not yet recorded in LastHandledIntervalTime
                        // is left as it is. Otherwise the due run would be moved forward before
                        // anything has handled it.
                        if (bBackupManagerFinished || IsFirstSchedule || bBackupManagerSoftAbortedStatus)
                        {
                            if (LastHandledIntervalTime != dtiNextBackupTime)
                                updateInterval = false;
                        }

                        if (updateInterval)
                        {
                            dtiNextBackupTime = dtiBackupFinishTime.AddMilliseconds(dSettingsInterval);

                            // If the finish-based time has also passed, count from now instead.
                            // For example, a finish at 10:00 with an interval of 3600000 ms gives
                            // 11:00; if the time is already 11:30, the result is 12:30.
                            if (DateTime.Now > dtiNextBackupTime)
                            {
                                dtiNextBackupTime = DateTime.Now.AddMilliseconds(dSettingsInterval);
                            }
                        }
                    }
                }
                else
                {
                    dtiNextBackupTime = Scheduler.WindowsTaskScheduler.StartBackupInstance.dtiGetWindowsSchedulerNextRun();
                }
            }

            BackupStatus status = new BackupStatus();
            status.bPendingCountLimitReached = m_backupList.bBackupListLimitReached;
            // When the backup list has hit its entry limit, the reported pending count is that
            // limit instead of the actual count.
            status.nPendingFilesCount = m_backupList.bBackupListLimitReached ? m_backupList.nMaxEntriesSize : nCount;
            status.enumCurrentPLevel = enumCurrentPLevel;
            status.dtiNextBackupRun = dtiNextBackupTime;
            status.dtiLastBackupRun = dtiBackupFinishTime;
            status.nTotalFileBackedUp = nBackupedCount;
            status.dSpeedinBytes = dCalculatedUploadSpeed;

            BackupManagerSendUIStatusEvent(status);
            
         }

        /// <summary>
        /// Runs when the populator reports completion with the number of items it found. It clears
        /// the scanning flag, marks population finished and raises the scanner-completed event
        /// before anything else. An aborted run stops here.
        /// </summary>
        public void oFilesPopulator_PopulatorCompletedEvent(int nPopulationCount)
        {
            bScanningStarted = false;
            bPopulationFinished = true;
            MainScannerCompletedEvent();

            if (bBackupManagerAborted)
            {
                return;
            }

            // With nothing populated, the completion event fires and the finished flag is set. The
            // handler does not return, so the rename and delete handling below still runs.
            if (nPopulationCount == 0) // there is nothing to backup , shortcut flow
            {
                BackupManagerCompleteEvent();
                bBackupManagerFinished = true;
            }

            #region -=PURGE CHECKING=-

            // Without a versioning manager there are no deleted or renamed items to check, so the
            // handler stops.
            if (Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager == null) return;

            List<DeletedFile> lstDeletedItems = Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.GetDeletedItems();

            RenamedFilesDetector vRenamedFileDetector = new RenamedFilesDetector();
            List<RenamedPath> lstCandidateRenamedPathList = null;
            List<RenamedPath> lstRefinedRenamedPathList = null;
            try
            {
                // Rename candidates are found by matching the versioning manager's deleted items
                // against the current backup list. If the detector throws, the error is logged and
                // no rename handling follows.
                lstCandidateRenamedPathList = vRenamedFileDetector.lstGetRenamedFilesList(lstDeletedItems, m_backupList);
            }
            catch (Exception ex)
            {
                #region -Exception Log-
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("**************** Renamed Files Exception ( lstGetRenamedFilesList)   **************** ::: " + ex.Message, GenieLog.LogActionStatus.Start, GenieLog.LogActionType.Trace);
                #endregion -Exception Log-

                lstCandidateRenamedPathList = null;
            }
            finally
            {
                // The deleted-items list is cleared whether detection succeeded or not. It is only
                // needed as input to the detector.
                lstDeletedItems.Clear();
                lstDeletedItems = null;
            }

            if (lstCandidateRenamedPathList != null)
            {
                // The versioning manager gets the raw candidates first. The candidates are then
                // refined into folder-level renames, and only the refined list goes to the online
                // rename thread.
                Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.HandleRenamedItems(lstCandidateRenamedPathList);
                lstRefinedRenamedPathList = vRenamedFileDetector.vDetectRenamedFolder(lstCandidateRenamedPathList);
                
                if (lstRefinedRenamedPathList != null)
                {
                    #region Log lstrefinedRenamed

                    foreach (RenamedPath itempath in lstRefinedRenamedPathList)
                    {
                        #region -Log-
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(@" -----------------------   REFINED RENAMED LIST WHILE SCANNING -------------------------------------------", GenieLog.LogActionStatus.Start, GenieLog.LogActionType.Trace);
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(itempath.sNewFilePath + " ---> " + itempath.sOldFilePath, GenieLog.LogActionStatus.Start, GenieLog.LogActionType.Trace);
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(@" -----------------------   REFINED RENAMED LIST WHILE SCANNING -------------------------------------------", GenieLog.LogActionStatus.Start, GenieLog.LogActionType.Trace);
                        #endregion -Log-
                    }
                    #endregion Log

                    #region -Log-
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("**************** Renamed Files   **************** ::: " + lstRefinedRenamedPathList.Count, GenieLog.LogActionStatus.Start, GenieLog.LogActionType.Trace);
                    #endregion -Log-                    
                }
            }
            #endregion -=PURGE CHECKING=-

            {
                // The versioning manager returns the deleted items it handled. The purge thread is
                // started with this list even when it is null, while the rename thread starts only
                // when a refined rename list exists.
                List<DeletedFile> lstDeletedFiles = Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.HandleDeletedItems();

                if (lstDeletedFiles != null)
                {
                    #region -Log-
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("**************** Deleted Files   **************** ::: " + lstDeletedFiles.Count, GenieLog.LogActionStatus.Start, GenieLog.LogActionType.Trace);
                    #endregion -Log-
                }
                vStartOnlineManagerPurgeThread(lstDeletedFiles);

                if(lstRefinedRenamedPathList != null)
                    vStartOnlineManagerRenameThread(lstRefinedRenamedPathList);

            }

        }

        #region :-[Cache Implementation]-
        /// <summary>
        /// Deletes cached payload files from the backup cache, dedup temp and thumbs cache folders.
        /// Stub files (.gsxml and ._gsxml) are never collected. A missing folder is skipped.
        /// </summary>
        public void CleanCacheFolders()
        {
            DirectoryInfo cacheDirInfo = new DirectoryInfo(oSettings._DalvoniaPaths.BackupCacheDirectory);
            DirectoryInfo dedupDirInfo = new DirectoryInfo(oSettings._DalvoniaPaths.DeDupTempFolderPath);
            DirectoryInfo thumbsDirInfo = new DirectoryInfo(oSettings._DalvoniaPaths.ThumbsCacheFolderPath);
            List<string> itemsToBeDeleted = new List<string>();
            // All candidates are collected first, and the stub check comes later. That way a
            // payload in one folder is kept when its stub is in a different folder.
            if (cacheDirInfo.Exists)
            {
                foreach (FileInfo f in cacheDirInfo.GetFiles("*.*"))
                {
                    if (string.Compare(f.Extension, ".gsxml", true) != 0 &&
                        string.Compare(f.Extension, "._gsxml", true) != 0)
                    itemsToBeDeleted.Add(f.FullName);
                }
            }

            if (dedupDirInfo.Exists)
            {
                foreach (FileInfo f in dedupDirInfo.GetFiles("*.*"))
                {
                    if (string.Compare(f.Extension, ".gsxml", true) != 0 &&
                        string.Compare(f.Extension, "._gsxml", true) != 0)
                    itemsToBeDeleted.Add(f.FullName);
                }
            }

            if (thumbsDirInfo.Exists)
            {
                foreach (FileInfo f in thumbsDirInfo.GetFiles("*.*"))
                {
                    if (string.Compare(f.Extension, ".gsxml", true) != 0 &&
                        string.Compare(f.Extension, "._gsxml", true) != 0)
                    itemsToBeDeleted.Add(f.FullName);
                }
            }

            // A payload is kept if a stub named after it exists in any of the three folders. For
            // example, cache\a.bin survives when dedup\a.bin.gsxml or thumbs\a.bin._gsxml exists.
            foreach (string item in itemsToBeDeleted)
            {
                // Each file has its own try block, so a delete that fails is logged and the
                // remaining files are still processed.
                try
                {
                    string fileName = Path.GetFileName(item);
                    if (fileName == null)
                        continue;

                    string cacheStubFilePath = Path.Combine(cacheDirInfo.FullName, fileName) + ".gsxml";
                    string cacheStubFilePath2 = Path.Combine(cacheDirInfo.FullName, fileName) + "._gsxml";
                    string deDupStubFilePath = Path.Combine(dedupDirInfo.FullName, fileName) + ".gsxml";
                    string deDupStubFilePath2 = Path.Combine(dedupDirInfo.FullName, fileName) + "._gsxml";
                    string thumbStubFilePath = Path.Combine(thumbsDirInfo.FullName, fileName) + ".gsxml";
                    string thumbStubFilePath2 = Path.Combine(thumbsDirInfo.FullName, fileName) + "._gsxml";

                    if (File.Exists(cacheStubFilePath) || File.Exists(cacheStubFilePath2) ||
                        File.Exists(deDupStubFilePath) || File.Exists(deDupStubFilePath2) ||
                        File.Exists(thumbStubFilePath) || File.Exists(thumbStubFilePath2))
                        continue;

                    File.Delete(item);
                }
                catch (Exception e)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(e.Message);
                }
            }
        }
        #endregion :-[Cache Implementation]-


    }
}
