/*
 * Starts a backup run and reacts to file-system watcher events for the backup manager. Start loads
 * cache limits, picks how the backup list is filled (load from disk, reset, or skip the scan),
 * starts the background worker and then sets up the watcher, timers and the dedup semaphore in
 * that order. The watcher handlers keep the shared m_backupList, the versioning manager and the
 * icon overlay states in step with renames, deletions, new drives and changed files. They also
 * queue renames and deletions in lists for later handling. Helper methods decide when the local
 * cache is full and whether a file needs a VSS snapshot, and reload extension and cold-storage
 * rules under their locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

using Dalvonia.Versioning;
using Dalvonia.xDeltaManager;
using Dalvonia.DataXMlHandler;
using static Dalvonia.Scanner;
using Dalvonia.CommonTypes;
using LanreNor;
namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {


        /// <summary>
        /// Public method start, it populates global variable first, then it populates backup  list (load from disk)
        /// Starts file populaor based on scan options
        /// Starts lokkig for files to copy
        /// Starts Background Backup
        /// Starts Watcher
        /// </summary>
        public void Start(ScanType scanType)
        {
            // Each Start replaces the shared static shell-notify handler in CoreStaticMembers with
            // a new one, sets its interval to 20000 and starts it.
            Dalvonia.CommonTypes.CoreStaticMembers.oShellNotifyHandler = new DalvoniaMetadataHandler.ShellNotifyHandler();
            Dalvonia.CommonTypes.CoreStaticMembers.oShellNotifyHandler.ShellNotifyTimeInterval = 20000;
            Dalvonia.CommonTypes.CoreStaticMembers.oShellNotifyHandler.vStartShellNotifyHandler();
            // Closes the populator's start gate. In this code it is opened again in only two
            // places: the no-scan branch of the switch below, and the first created or modified
            // file reported to oWatcher_eventFileChanged.
            oFilesPopulator.MrePopulaterStart.Reset();
            // The plugins' events are wired on the first Start only; a later Start (after a hard
            // Stop) would otherwise handle each plugin event twice.
            if (!bPluginEventsWired)
            {
            _ICompressorBackupPlugin.BakupPluginErrorOcurredEvent += new BakupPluginErrorOcurred(_ICompressorBackupPlugin_BakupPluginErrorOcurredEvent);
            _ICompressorBackupPlugin.FileProcessingCompletedEvent += new FileProcessingCompleted(_ICompressorBackupPlugin_FileProcessingCompletedEvent);
            _ICompressorBackupPlugin.ReportedProgressEvent += new ReportProgress(_ICompressorBackupPlugin_ReportedProgressEvent);
            _ICompressorBackupPlugin.ReportedSpeedEvent += new ReportSpeed(_ICompressorBackupPlugin_ReportedSpeedEvent);
            //Hash Interface events handling
            _IHashGeneratorPlugin.BakupPluginErrorOcurredEvent += new BakupPluginErrorOcurred(_ICompressorBackupPlugin_BakupPluginErrorOcurredEvent);
            _IHashGeneratorPlugin.FileProcessingCompletedEvent += new FileProcessingCompleted(_IHashGeneratorPlugin_FileProcessingCompletedEvent);
            _IHashGeneratorPlugin.ReportedProgressEvent += new ReportProgress(_IHashGeneratorPlugin_ReportedProgressEvent);
            _IHashGeneratorPlugin.ReportedSpeedEvent += new ReportSpeed(_IHashGeneratorPlugin_ReportedSpeedEvent);
            bPluginEventsWired = true;
            }
            // A hard Stop pauses the plugins.
            _ICompressorBackupPlugin.vResume();
            _IHashGeneratorPlugin.vResume();
            // Plugin settings and the streaming-rule extension map are pushed on every Start,
            // after the resume, so settings changed between runs reach the plugins. Both plugins
            // get the same map from oCurrentIncludeHandler.
            _ICompressorBackupPlugin.bSetSettings(this.xdoc_CompressorPluginSettings);
            _ICompressorBackupPlugin.DicStreamingRulesExtensionsTypes = oCurrentIncludeHandler.DicStreamRulesExtensions;
            _IHashGeneratorPlugin.bSetSettings(this.xdoc_HashGeneratorPluginSettings);
            _IHashGeneratorPlugin.DicStreamingRulesExtensionsTypes = oCurrentIncludeHandler.DicStreamRulesExtensions;


            // Cleared for the new run. Within this code only the no-scan branch below sets it back
            // to true.
            bPopulationFinished = false;

            //Loading Cache Count and size
            try
            {
                // A configured value of 5000 is kept. A value of 0 or -3 is replaced by 10000, and
                // so is a value that fails to parse, because long.Parse throws and the catch falls
                // back to 10000.
                MaximumAllowedCacheCount = long.Parse(Settings.GetInstance().GetValue("AppConfig:MaxCacheCount", Settings.SettingsType.Dalvonia_GUI));
                if (MaximumAllowedCacheCount <= 0)
                {
                    MaximumAllowedCacheCount = 10000;
                }
            }
            catch (Exception)
            {
                MaximumAllowedCacheCount = 10000;
            }

            //if the encryption password is not null , then the file count allowed will be 2000 only instead of 10000;
            if (Settings.GetInstance()._OnlineSettings.EncryptionPassword != null) //encryption option is enabled
            {
                // Applied after the configured value, so any non-null password, even an empty
                // string, caps the count at 2000 whatever MaxCacheCount says.
                MaximumAllowedCacheCount = 2000;
            }
            //end load cache conrfigurations

            //add load DIC
            if (this.m_backupList == null)
            {
                // The populator is rebuilt only together with a new list. Otherwise the existing
                // populator and its completed-event subscription are reused, so the handler is
                // attached once per populator instance.
                this.m_backupList = new BackupList();
                // A hard Stop dropped the list; the populator fills the new one.
                oFilesPopulator = new FilesPopulator(oCurrentIncludeHandler, m_backupList);
                oFilesPopulator.PopulatorCompletedEvent += new FilesPopulator.PopulatorCompleted(oFilesPopulator_PopulatorCompletedEvent);
            }

            try
            {
                // A failure here is only logged, and Start goes on with whatever the cache folders
                // still hold.
                CleanCacheFolders();
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed cleaning cache folders", ex);
            }

            // Let's check if we need to load backup list or not
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Checking scan options: " + scanType.ToString());

            // Continue and Reset always rescan. None rescans only on a first run or an expired
            // interval, and otherwise reports the scan as finished at once.
            switch (scanType)
            {
                case ScanType.Continue:
                    {
                        //Load data xml file into a dic.
                        if (!m_backupList.LoadFromDisk())
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Failed loading backup list from disk");
                        }
                        // Continue keeps the list saved on disk and scans on top of it. A failed
                        // load is logged, and the scan still runs.
                        oFilesPopulator.Start(true);
                        bScanningStarted = true;
                        vSendGenericUIProgress(LanreNor.BackupProgressState.Preparing);
                        break;
                    }
                case ScanType.Reset:
                    {
                        // Reset drops the saved dump first, so the scan fills an empty list.
                        m_backupList.DeleteDumpData();
                        oFilesPopulator.Start(true);
                        bScanningStarted = true;
                        vSendGenericUIProgress(LanreNor.BackupProgressState.Preparing);
                        break;
                    }
                case ScanType.None:
                    {
                        // Load data xml file into a dic.
                        if (!m_backupList.LoadFromDisk())
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Failed loading backup list from disk");
                        }

                        // Check that program is not running for the first time
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Last success scan: " + Settings.GetInstance()._Configurations.LastSuccessScan.ToLongDateString());
                        // A LastSuccessScan of DateTime.MinValue means no successful scan was ever
                        // recorded, so a first run always scans.
                        if (Settings.GetInstance()._Configurations.LastSuccessScan == DateTime.MinValue)
                        {
                            oFilesPopulator.Start(true);
                            bScanningStarted = true;
                            vSendGenericUIProgress(LanreNor.BackupProgressState.Preparing);
                        }
                        else
                        {
                            bool bForce = false;

                            if (Settings.GetInstance()._Configurations.EnableBackupInterval)
                            {
                                // Check Backup Interval
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Checking scan interval");
                                double dLastScanDifference = (DateTime.UtcNow - oSettings._Configurations.LastSuccessScan).TotalMilliseconds;

                                // FullScanInterval is in minutes. For example, 1440 minutes gives
                                // 1440 * 60 * 1000 = 86,400,000 ms.
                                double dScanInterval = oSettings._Configurations.FullScanInterval * 60 * 1000;
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Milliseconds since last scan: " + dLastScanDifference);
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Scan Interval in milliseconds: " + dScanInterval);

                                // A scan is forced when the interval has passed, and also when the
                                // difference is zero or negative, meaning the stored last-scan
                                // time is now or in the future. Example: a scan 25 hours ago gives
                                // 90,000,000 ms, which is more than 86,400,000, so a scan runs.
                                if (dLastScanDifference > dScanInterval || dLastScanDifference <= 0)
                                {
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Forcing scanner");
                                    // Interval is greater than last scan
                                    oFilesPopulator.Start(true);
                                    bScanningStarted = true;
                                    vSendGenericUIProgress(LanreNor.BackupProgressState.Preparing);
                                    bForce = true;
                                }
                            }

                            if (!bForce)
                            {
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("No scan will occur");
                                // No scan: the gate is opened and completion is raised directly,
                                // so code waiting on either goes on using the list loaded from
                                // disk.
                                oFilesPopulator.MrePopulaterStart.Set();
                                bScanningStarted = false;
                                bPopulationFinished = true;
                                MainScannerCompletedEvent();
                            }
                        }
                        break;
                    }
            }

            // A run that a hard Stop aborted ends soon (Stop wakes it); it is let end first, so
            // that the worker is free to start again.
            while (bBackupManagerAborted && BackgroundBackup.IsBusy)
            {
                Thread.Sleep(100);
            }
            // Cleared before the worker starts, which returns at once while a hard Stop's abort
            // stands; the first file then starts the dedup check (and its timer) again.
            bBackupManagerAbortedStatus = false;
            bBackupManagerSoftAbortedStatus = false;
            bBackupManagerAborted = false;
            bShouldStartOMForUpload = bShouldStartOMForCheckDeDup = true;
            nFirstTime = 0;
            try
            {
                // If the background worker cannot start (a run that was not stopped still goes on),
                // the caller is told and the method returns before the watcher and timers are set up.
                BackgroundBackup.RunWorkerAsync();
            }
            catch (Exception e)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Backup worker did not start", e);
                BackupManagerErrorOcurredEvent(LanreNor.DalvoniaErrorCodes.BACKUP_MANAGER_ERROR, e.Message);
                return;
            }

            // A new watcher is made on every Start. The handlers are attached only when the
            // watcher is enabled in settings, but vStartWatcher is called either way. Without the
            // handlers, its events reach no code here.
            oWatcher = new DalvoniaWatcher.DalvoniaWatcher();

            if (Settings.GetInstance().EnableWatcher())
            {
                oWatcher.eventFileChanged += new DalvoniaWatcher.DalvoniaWatcherEvents.FileChangeEventDelegate(oWatcher_eventFileChanged);
                oWatcher.eventFolderChanged += new DalvoniaWatcher.DalvoniaWatcherEvents.FolderChangeEventDelegate(oWatcher_eventFolderChanged);
                oWatcher.eventFileDeleted += new DalvoniaWatcher.DalvoniaWatcherEvents.FileDeletedEventDelegate(oWatcher_eventFileDeleted);
                oWatcher.eventDriveConected += new DalvoniaWatcher.DalvoniaWatcherEvents.DriveConnectedEventDelegate(oWatcher_eventDriveConected);
            }
            oWatcher.vStartWatcher(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.DataXMLFilePath, Dalvonia.CommonTypes.CoreStaticMembers.oSettings.AutoExcludeXMLFilePath, false);

            // Populate UI
            if (oSendUIStatus != null)
            {
                // The previous status timer is stopped before it is replaced, so only one timer
                // raises oSendUIStatus_Elapsed each second.
                oSendUIStatus.Stop();
                oSendUIStatus = null;
            }
            oSendUIStatus = new System.Timers.Timer();
            oSendUIStatus.Interval = 1000;
            oSendUIStatus.Elapsed += new System.Timers.ElapsedEventHandler(oSendUIStatus_Elapsed);
            oSendUIStatus.Enabled = true;

            // Created unsignaled for every run. bBackupCachelimitReached resets it whenever a
            // cache limit is hit.
            eventCahcelimitReached = new ManualResetEvent(false);
           
            //start the timer check for renamed files
            oOnlineRenameTimer = new System.Timers.Timer();
            // The watcher handlers below add renames and deletions to lstWatcherRenamedFiles and
            // lstWatcherDeletedFiles. These two timers run their handlers every 5000 ms.
            oOnlineRenameTimer.Interval = 5000;
            oOnlineRenameTimer.Elapsed += new System.Timers.ElapsedEventHandler(oRenameTimer_Elapsed);
            oOnlineRenameTimer.Enabled = true;

            //start the timer check for deleted files
            oOnlineDeleteTimer = new System.Timers.Timer();
            oOnlineDeleteTimer.Interval = 5000;
            oOnlineDeleteTimer.Elapsed += new System.Timers.ElapsedEventHandler(oDeleteTimer_Elapsed);
            oOnlineDeleteTimer.Enabled = true;

            int nIntervalInMins = 60;
            try
            {
                nIntervalInMins = Convert.ToInt32(Settings.GetInstance().GetValue("AppConfig:ArchiveUploadCheckMins", Settings.SettingsType.Dalvonia_GUI));
            }
            catch (System.Exception)
            {
                nIntervalInMins = 60;
            }
            CheckUploadArchiveTimer = new System.Timers.Timer();
            // Minutes become milliseconds. The default of 60 gives 3,600,000 ms. A value that
            // makes Convert.ToInt32 throw falls back to 60.
            CheckUploadArchiveTimer.Interval = nIntervalInMins * 60 * 1000;
            CheckUploadArchiveTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnCheckUploadArchive);
            CheckUploadArchiveTimer.Enabled = true;
            nConsumedFilesCount = 0;
            nUploadedCountPerBackupRun = 0;
            // A new oDeDupTempLimitSemaphore (a hard Stop closes it) with a count of nMaxEntriesSize - 1.
            oDeDupTempLimitSemaphore = new Semaphore(0, nMaxEntriesSize);
            // With nMaxEntriesSize of 10, for example, the semaphore is created empty and then
            // released 9 times. Nine waits then pass before a release is needed, and the count can
            // never go above 10.
            oDeDupTempLimitSemaphore.Release(nMaxEntriesSize - 1);

            //Next Backup Interval
            if (oSettings._Configurations.EnableBackupInterval)
            {
                // Example: a run finished at 10:00 with a one-hour interval gives 11:00. If Start
                // runs at 12:30, that time has passed, so the next backup becomes 13:30.
                dtiNextBackupTime = this.dtiBackupFinishTime.AddMilliseconds(dSettingsInterval);

                if (DateTime.Now > dtiNextBackupTime)
                {
                    dtiNextBackupTime = DateTime.Now.AddMilliseconds(dSettingsInterval);
                }
            }
            // The cache totals are zeroed before the recount, because vGetChachCountAndSize adds
            // onto the current values. Without this, files from the previous run would be counted
            // twice.
            DicSkippedFiles.Clear();
            nLastCheckTime = DateTime.Now;
            lBackupCacheSize = 0;
            nBackupCacheFilesCount = 0;
            vGetChachCountAndSize();

            try
            {
                // A failure to subscribe is only logged, and Start finishes without network-change
                // notifications.
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkAvailabilityChanged;
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed registering for network change events");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception message: ", ex);
            }
        }

        #region Watcher Delegates

        /// <summary>
        /// Forwards the window message to the watcher. Before the first Start, oWatcher is null and
        /// the message is ignored.
        /// </summary>
        public void vHandleDeviceChange(ref System.Windows.Forms.Message m)
        {
            if (oWatcher != null)
            {
                oWatcher.vHandleDriveChange(ref m);
            }
        }

        public void vChangeBackupCacheDestination()
        {
            try
            {
                // If the node is missing, SelectSingleNode returns null and .InnerText throws. The
                // empty catch then swallows it, so neither the plugin nor the global settings are
                // updated.
                xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText = oSettings._DalvoniaPaths.BackupCacheDirectory;
                _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
                Dalvonia.CommonTypes.CoreStaticMembers.oSettings.nLoadGlobalSettings("MainLog.txt");
            }
            catch (Exception)
            {
            }
        }

        public void vResetCompressorBackupDestination(bool bIsCESDestination)
        {
            // Writes the destination folder, the encryption flag and the password into the
            // compressor plugin's settings XML, then hands them to the plugin and to oCSHandler.
            string sBackupCachePath = string.Empty;

            if (bIsCESDestination)
            {
                Settings oSettings = Settings.GetInstance();
                string strProductName = oSettings._brandingVars.IsBranded ? oSettings._brandingVars.ProductName : "Dalvonia";
                // Example: CESDrive "E:", product name "Dalvonia" and HDGUID "abc" give
                // "E:\Dalvonia\abc". A branded install uses its own product name instead.
                sBackupCachePath = Path.Combine(this.oSettings._DalvoniaCESConfig.CESDrive + "\\" + strProductName, Dalvonia.CommonTypes.CoreStaticMembers.oCSHandler.HDGUID);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("BackupManager... vResetCompressorBackupDestination ... CESDrive : " + this.oSettings._DalvoniaCESConfig.CESDrive, GenieLog.LogActionStatus.Success, GenieLog.LogActionType.Process);
                try
                {
                    // A failure to create the folder is ignored. The plugin is still given this
                    // path.
                    System.IO.Directory.CreateDirectory(sBackupCachePath);
                }
                catch (Exception)
                {
                }

            }

            string sCESPassword = this.oSettings._DalvoniaCESConfig.CESPass;
            string sActEncPassword = string.Empty;

            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText = bIsCESDestination ? sBackupCachePath : oSettings._DalvoniaPaths.BackupCacheDirectory;
            // IsEncrypted follows only whether the online password is null, for both destinations.
            // For a CES destination, the password written below is the CES one.
            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText = oSettings._OnlineSettings.EncryptionPassword == null ? "False" : "True";

            if (bIsCESDestination)
            {
                sActEncPassword = sCESPassword;
            }

            else
            {
                if (oSettings._OnlineSettings.EncryptionPassword == null)
                    sActEncPassword = string.Empty;
                else
                    sActEncPassword = oSettings._OnlineSettings.EncryptionPassword;
            }

            // The same chosen password goes to the plugin settings and to
            // oCSHandler.FilesEncryptionPWD, so both hold one value.
            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText = sActEncPassword;
            _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
            Dalvonia.CommonTypes.CoreStaticMembers.oCSHandler.FilesEncryptionPWD = sActEncPassword;
        }
        #endregion Watcher Delegates

        bool bCheckForAbortStatus()
        {
            // Only the hard-abort flag is read here. The soft-abort flag cleared in Start is not
            // consulted.
            if (bBackupManagerAborted)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("BackupScheduler... bCheckForAbortStatus ...  Backup is Aborted", GenieLog.LogActionStatus.Success, GenieLog.LogActionType.Process);
                return true;
            }
            return false;
        }

        bool bBackupCachelimitReached(bool bWaitforMinute)
        {
            try
            {
                // With CES enabled, the cache limit is never reported as reached.
                if (oSettings._DalvoniaCESConfig.CESEnabled)
                    return false;

                // With the throttle on, a check within 30 seconds of the last one returns false
                // without touching the disk. For example, a check 12 s later is skipped; one 31 s
                // later runs and moves nLastCheckTime forward.
                if (bWaitforMinute == true)
                {
                    TimeSpan tmpTimeSpan = DateTime.Now - nLastCheckTime;
                    TimeSpan tmpTimeSpanLimit = new TimeSpan(0, 0, 30);
                    if (tmpTimeSpan <= tmpTimeSpanLimit)
                    {
                        return false;
                    }
                }
                nLastCheckTime = DateTime.Now;
                long lCacheLimit = 0;
                DriveInfo driveInfo = new DriveInfo(Path.GetPathRoot(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath));
                long lFreeSpace = driveInfo.AvailableFreeSpace;  // returns the free space that is available to current user: to support quotas in future
                // The limit is the smaller of the fixed cap and half the free space. With
                // 20,000,000,000 bytes free, the limit is 10,000,000,000. Any free space above
                // twice the cap leaves the cap in force.
                if (lFreeSpace > 46170898432L)
                {
                    lCacheLimit = 46170898432L;
                }
                else
                {
                    lCacheLimit = lFreeSpace / 2;
                }
                // Either limit alone is enough. The file count is compared with the
                // MaximumAllowedCacheCount set in Start.
                if ((lBackupCacheSize >= lCacheLimit) || (nBackupCacheFilesCount >= MaximumAllowedCacheCount))
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("bBackupCachelimitReached ..... FilesCount " + nBackupCacheFilesCount, GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Process);
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("bBackupCachelimitReached ..... lBackupCacheSize " + lBackupCacheSize, GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Process);
                    // Unsignals the event, so anything waiting on eventCahcelimitReached blocks
                    // until other code sets it.
                    eventCahcelimitReached.Reset();
                    return true;
                }
                return false;
            }
            catch
            {
                // Any exception, such as a bad cache path for DriveInfo, is read as "limit not
                // reached".
                return false;
            }
        }

        void vGetChachCountAndSize()
        {
            try
            {
                // GetFiles lists only the top level of the cache folder, not subfolders. Every
                // file except ".gsxml" adds one to the count. Sizes are summed only when an
                // encryption password is set. An exception part-way keeps the totals gathered so
                // far.
                DirectoryInfo oDI = new DirectoryInfo(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath);
                FileInfo[] fileInfos = oDI.GetFiles();
                foreach (FileInfo fi in fileInfos)
                {
                    //this is to avoid retrieving the size of ".gsxml" file
                    if (fi.Extension != ".gsxml")
                    {
                        if (!string.IsNullOrEmpty(Settings.GetInstance()._OnlineSettings.EncryptionPassword))
                            Interlocked.Add(ref lBackupCacheSize, fi.Length);
                        Interlocked.Increment(ref nBackupCacheFilesCount);
                    }
                }
            }
            catch
            {
            }
        }

        // EventHandlers
        // file deleted
        void oWatcher_eventFileDeleted(LanreNor.DeleteChangeEvent oFileDeleteEventParam)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Deleted File Event From Watcher : " + oFileDeleteEventParam.Path, GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Process);

            // Let's check if the file is child of any searchDirectories ... then skip it because it will be handled by table processing 
            bool idRootFile = false;
            try
            {
                // DirectoryInfo.Parent is null only for a root such as "C:\", so only a deleted
                // root path is skipped. Any other path goes on to the removal below.
                DirectoryInfo fi = new DirectoryInfo(oFileDeleteEventParam.Path.FullName);
                if (fi.Parent == null)
                {
                    idRootFile = true;
                }
            }
            catch (Exception ex)
            {
            }

            if (idRootFile)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileDeleted ..... skipping  Deleted event  ....  file Path  ::: " + oFileDeleteEventParam.Path.FullName, GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Process);
                return; // skip it because it's child of the search directory ==> will be handled by the table processing and avoid errors on fullentry path resolution
            }
            try
            {
                // only one thread will be running this function
                /// use the waitone property for providing the lower priority for this part over the threads which are running the table population method of the backupList
                this.m_backupList.eventWaitForBulkProcessing.WaitOne();
                this.m_backupList.RemoveEntry(oFileDeleteEventParam.Path);
                // A non-null result means the versioning manager knew the path as an item, and it
                // is queued as a single deleted file.
                DeletedFile oDelFile = Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.HandleDeletedItems(oFileDeleteEventParam.Path.FullName, false);
                if (oDelFile != null)
                {
                    lstWatcherDeletedFiles.Add(oDelFile);
                }
                else
                {
                    // Search all the opened File 
                    List<string> lstOpenedFilePaths = new List<string>();
                    if (Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager != null)
                    {
                        foreach (KeyValuePair<UInt64, VersioningInfo> kp in Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
                        {
                            // Case-insensitive prefix match. Every cached record whose full path
                            // starts with the deleted path followed by a separator is collected as a child of it.
                            if (string.Compare((oFileDeleteEventParam.Path.FullName + Path.DirectorySeparatorChar).ToLower(), 0, kp.Value.m_sItemFullPath.ToLower(), 0, oFileDeleteEventParam.Path.FullName.Length + 1, true) == 0)
                            {
                                // First chars are equal ... Let's add this openedFile
                                lstOpenedFilePaths.Add(kp.Value.m_sItemFullPath);
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Add file to Deleted items  : " + kp.Value.m_sItemFullPath + "  because it child of the watcher folder Path :::  " + oFileDeleteEventParam.Path.FullName, GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Process);
                            }
                        }
                    }

                    if (lstOpenedFilePaths.Count > 0)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.RemoveMultiItems(lstOpenedFilePaths);
                        // One DeletedFile stands for the whole folder. Both of its ids are the
                        // hash of the normalized folder path, and the rest of its fields are zero
                        // or empty.
                        string sMonitoredFolderHash = HashGenerator.sComputeHashForString(FixNetworkPathPath(oFileDeleteEventParam.Path.FullName)).ToString();
                        lstWatcherDeletedFiles.Add(new DeletedFile(sMonitoredFolderHash, sMonitoredFolderHash, 0, 0, "", 0, 0, 0));
                    }
                }
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("BackupManager ... oWatcher_eventFileDeleted ..... Exception  " + ex.Message, GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Exception);
            }
        }

        // DriveConnected
        void oWatcher_eventDriveConected(LanreNor.FolderChangeEvent oChangeEventParam)
        {
            try
            {
                // Get the directories belonging to that connected drive and add it as entries and directories:
                List<string> aSearchDirDir = new List<string>();
                // OldPath carries the connected drive root. Example: a connected "E:\" matches the
                // search directory "E:\Photos", because GetDirectoryRoot gives "E:\". The
                // comparison ignores case.
                foreach (string sSearchDir in m_searchDirectories.Keys)
                {
                    if (Directory.GetDirectoryRoot(sSearchDir).ToLower() == oChangeEventParam.OldPath.ToString().ToLower())
                    {
                        aSearchDirDir.Add(sSearchDir);
                    }
                }

                // One ScanOptions, with exclusions and global rules, is shared by all the search
                // directories found on that drive.
                ScanOptions oScanOption = new ScanOptions();
                oScanOption.CreateExcludedPathsList();
                oScanOption.AddGlobalRules(this._autoExcludeAndFiltersPaths);
                oScanOption.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;

                foreach (string sDir in aSearchDirDir)
                {
                    SearchDir oSearchDir = new SearchDir(sDir, this.m_backupList);
                    oSearchDir.oScanOption = oScanOption;
                    oSearchDir.StartSearching(false);
                }
            }

            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("BackupManager ... oWatcher_eventDriveConected ..... Exception  " + ex.Message, GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Exception);
            }
        }

        // FolderChanged (Renamed)
        void oWatcher_eventFolderChanged(LanreNor.FolderChangeEvent oChangeEventParam)
        {
            // Folder rename: queued for the rename timer, applied to versioning, then the overlay
            // states are copied from the old child paths to the new ones.
            if (oChangeEventParam.Event == EventChangeType.RENAMED) // Folder Renamed
            {
                RenamedPath objOldNewNames = new RenamedPath();
                objOldNewNames.sNewFilePath = oChangeEventParam.NewPath.FullName;
                objOldNewNames.sOldFilePath = oChangeEventParam.OldPath.FullName;
                lstWatcherRenamedFiles.Add(objOldNewNames);
                // Handling the moved items in the versioning
                Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.HandleRenamedItems(oChangeEventParam.OldPath.FullName, oChangeEventParam.NewPath.FullName, true);

                // update Icon Overlay status of folder in the Registry
                try
                {

                    //-------------------------------- update status of renamed folder
                    if (Dalvonia.CommonTypes.CoreStaticMembers.oIconOverlayhandler != null)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oChangeEventParam.NewPath.FullName, IconOverLyStatus.OLS_FOLDER_INCLOUD);
                    }

                    string sChildPath = "";
                    //--------------------------------- update renamed sub-folders
                    List<string> listChildRemovedDirectories = new List<string>();
                    // Fills listChildRemovedDirectories with child paths under the new folder.
                    // Each of them is mapped back to its old path below.
                    Dalvonia.CommonTypes.CoreStaticMembers.oIconOverlayhandler.UpdateRemovedDirectoriesOverlay(oChangeEventParam.NewPath.FullName, ref listChildRemovedDirectories);

                    //-------------------------------- update status of renamed files (overlay folders + files)
                    foreach (string file in listChildRemovedDirectories)
                    {
                        // Removes the new folder prefix plus one separator, then joins the rest
                        // onto the old folder. Example: new "C:\B", old "C:\A", child "C:\B\x.txt"
                        // gives "x.txt" and then "C:\A\x.txt".
                        sChildPath = Path.Combine(oChangeEventParam.OldPath.FullName, file.Remove(file.IndexOf(oChangeEventParam.NewPath.FullName), oChangeEventParam.NewPath.FullName.Length + 1)); // + 1 to eliminet the path seperator

                        // The arguments go new path first, old path second, the same order as the
                        // file-rename call in oWatcher_eventFileChanged.
                        this.m_backupList.UpateEntryPath(file, sChildPath);
                        IconOverLyStatus iosState = Dalvonia.CommonTypes.CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(sChildPath);                           
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... Renamed file .... Old file Path State ::: " + iosState.ToString(), GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Process);
                        Dalvonia.CommonTypes.CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(file, iosState);

                    }
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("oWatcher_eventDriveConected .....  Exception ::: " + ex.Message, GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Process);
                }


            }
            else if (oChangeEventParam.Event == EventChangeType.CREATED) // File Created
            {
                // For a created folder, OldPath carries the new folder's path. The folder is
                // searched and its files are added to m_backupList.
                SearchDir oSearchDir = new SearchDir(oChangeEventParam.OldPath.ToString(), this.m_backupList);
                oSearchDir.StartSearching(true);
            }
        }

        // FileChanged (Modified, Created)
        void oWatcher_eventFileChanged(LanreNor.FileChangeEvent oChangeEventParam)
        {
            // Files go into the list only when the versioning manager says a backup is needed.
            if (oChangeEventParam.Event == EventChangeType.CREATED || oChangeEventParam.Event == EventChangeType.MODIFIED) // File Created + File Modified
            {
                if (Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.IsBackupNeeded(oChangeEventParam.OldPath.FullName))
                {
                    // The populated count rises only when AddEntry reports that the list changed,
                    // so a file already listed is not counted again.
                    bool changed = m_backupList.AddEntry(oChangeEventParam.OldPath, false);
                    if (changed == true)
                    {
                        oFilesPopulator.nPopulatedCount++;
                        //Populate UI
                    }

                    // The populator gate is opened only on the first such event.
                    // bPopulatorEventSet is not cleared in Start.
                    if (!bPopulatorEventSet)
                    {
                        if (oFilesPopulator != null)
                        {
                            oFilesPopulator.MrePopulaterStart.Set();
                        }
                        bPopulatorEventSet = true;
                    }
                }
            }
            else if (oChangeEventParam.Event == EventChangeType.RENAMED)
            {
                bool bOldRootFlag = false, bNewRootFlag = false;

                // Let's check if one of the 2 files is child of any searchDirectories ... then skip it because it will be handled by table processing 
                try
                {
                    // The same root-path test as for deletions: the rename is skipped only if
                    // either path has no parent.
                    DirectoryInfo fiOld = new DirectoryInfo(oChangeEventParam.OldPath.FullName);
                    DirectoryInfo fiNew = new DirectoryInfo(oChangeEventParam.NewPath.FullName);
                    if (fiOld.Parent == null)
                    {
                        bOldRootFlag = true;
                    }
                    if (fiNew.Parent == null)
                    {
                        bNewRootFlag = true;
                    }
                }
                catch (Exception ex)
                {
                }

                if (bOldRootFlag || bNewRootFlag)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... skipping  Renamed event  .... Old file Path  ::: " + oChangeEventParam.OldPath.FullName + " New File Path : " + oChangeEventParam.NewPath.FullName, GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Process);
                    return; // skip it because it's child of the search directory ==> will be handled by the table processing and avoid errors on fullentry path resolution
                }

                // UpdateEntry
                m_backupList.UpateEntryPath(oChangeEventParam.NewPath.FullName, oChangeEventParam.OldPath.FullName);
                RenamedPath objOldNewNames = new RenamedPath();
                objOldNewNames.sNewFilePath = oChangeEventParam.NewPath.FullName;
                objOldNewNames.sOldFilePath = oChangeEventParam.OldPath.FullName;
                lstWatcherRenamedFiles.Add(objOldNewNames);
                Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.HandleRenamedItems(oChangeEventParam.OldPath.FullName, oChangeEventParam.NewPath.FullName, false);
                // update Icon Overlay status of file in the Registry
                IconOverLyStatus iosState = Dalvonia.CommonTypes.CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(oChangeEventParam.OldPath.FullName);


                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... Renamed file .... Old file Path State ::: " + iosState.ToString(), GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Process);

                Dalvonia.CommonTypes.CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oChangeEventParam.NewPath.FullName, iosState);

                // For extensions in the forced block-level list, the delta base file is moved to
                // match the new name. The list is read from settings on each rename, not from the
                // aBLExtensions cache. Files with no extension skip this step.
                string fileExt = Path.GetExtension(objOldNewNames.sOldFilePath);
                if (!string.IsNullOrEmpty(fileExt))
                {
                    List<string> vBLExtensions = oSettings.GetForcedBlockLevelExts();
                    if (vBLExtensions.Contains<string>(fileExt))
                    {
                        string oldBasePath = xdeltaManager.GetBaseFilePath(objOldNewNames.sOldFilePath);
                        if(System.IO.File.Exists(oldBasePath))
                        {
                            string sNewBasePath = xdeltaManager.GetBaseFilePath(objOldNewNames.sNewFilePath);
                            try
                            {
                                // File.Move throws if the target exists or the source has gone.
                                // This is logged, and the rename is already recorded by then.
                                File.Move(oldBasePath, sNewBasePath);
                            }
                            catch (Exception ex)
                            {
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to rename base file in temp", GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Exception);
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(string.Format("Failed to rename file from {0} to {1}", oldBasePath, sNewBasePath), GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Exception);
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Rename Exception: " + ex.Message, GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Exception);
                            }
                        }
                    }
                }
            }
        }

        #region utility functions
        /// <summary>
        /// Example: "\\server\share\x" becomes "NETWORK/server/share/x", and "C:\Docs" becomes
        /// "C/Docs". The order matters: double backslashes are replaced before single backslashes
        /// become slashes.
        /// </summary>
        private string FixNetworkPathPath(string path)
        {

            return (path.Replace("\\\\", "NETWORK/").Replace("//", "NETWORK/").Replace("\\", "/").Replace(":", ""));
        }
        #endregion

        //HybridFiltersManager: for smart inclusion
        
        public void InitializeHybridFiltersManager()
        {
            _hybridFiltersManager.Init();            
        }

        #region < < Inclusion&Exclusion >>
        /// <summary>
        /// Checks are made in order, and the first match wins: a non-local drive means no VSS; a
        /// forced extension means VSS; a successful read-write open means no VSS. A recently
        /// modified file matching a sharing rule that cannot be opened for writing is skipped.
        /// Otherwise a read probe decides between no VSS and forced VSS.
        /// </summary>
        public VSSError EnableVSSForFile(string path)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Check Enable VSS");
            if(!LocalDrivesEnumHandler.IsDriveLocal(path))
            {
                return VSSError.DoNotUseVSS;
            }

            FileInfo oFileInfoObj = new FileInfo(path);
            string strExtension = oFileInfoObj.Extension.ToLower();

            if (!string.IsNullOrEmpty(strExtension) && aForcedVSSExtensions.Contains(strExtension))
            {
                return VSSError.ForceVSS;
            }

            // Try to Open the file for write operations

            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Check File accessibility");
            if(this.IsFileAccessible(path, AccessMode.ReadWrite))
            {
                return VSSError.DoNotUseVSS;
            }

            bool SharingViolation = true;

            FileInfo fileInfo = new FileInfo(path);

            // A read-only file would always fail the write probe, so it is not treated as a
            // sharing violation.
            if ((fileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                SharingViolation = false;
            }
            else
            {
                SharingViolation = !IsFileAccessible(path, AccessMode.Write);
            }

            if (SharingViolation)
            {
                bool Block = this.IsFileSharingViolation(path);
                // Both must hold. Example: a locked file matching a sharing rule, last written 10
                // minutes ago (600 s ≤ 3600 s), is skipped. If it was written two hours ago, it
                // falls through to the read probe.
                bool Modified = this.IsFileModifiedWithin(path, 3600);
                bool ModifiedViolation = Block && Modified;
                if (ModifiedViolation)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Silently (temporarily) inaccessible skipping file: " + path);
                    return VSSError.SkipFile;
                }
            }
            if (this.IsFileAccessible(path, AccessMode.Read))
            {
                return VSSError.DoNotUseVSS;
            }
            else
            {
                return VSSError.ForceVSS;
            }
        }

        public bool IsFileModifiedWithin(string path, uint seconds)
        {
            FileInfo fileInfo = new FileInfo(path);
            // Uses local time for both values. A write time in the future gives a negative
            // difference, which counts as recent.
            return (DateTime.Now - fileInfo.LastWriteTime).TotalSeconds <= seconds;
        }

        public bool IsFileSharingViolation(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            // A match by lowercased extension, or by a path prefix, counts as a violation.
            if(this.rulesHandler.DicSharingViolationExtensions.Contains(fileInfo.Extension.ToLower()))
            {
                return true;
            }

            foreach (string sharingViolationPath in this.rulesHandler.SharingViolationPaths)
            {
                // A plain case-insensitive prefix: the rule "C:\Data" matches "c:\data\f.db" and
                // also "C:\DataOld\f.db".
                if (string.Compare(sharingViolationPath, 0, path, 0, sharingViolationPath.Length, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsFileAccessible(string path, AccessMode mode)
        {
            try
            {
                // An unexpected mode value keeps FileAccess.Read.
                System.IO.FileAccess oAccessMode = FileAccess.Read;
                switch (mode)
                {
                    case AccessMode.Read:
                        oAccessMode = FileAccess.Read;
                        break;
                    case AccessMode.Write:
                        oAccessMode = FileAccess.Write;
                        break;
                    case AccessMode.ReadWrite:
                        oAccessMode = FileAccess.ReadWrite;
                        break;
                }

                try
                {
                    // File.Open with only a mode and an access uses FileShare.None, so the probe
                    // fails while any other handle is open. The stream is closed at once. A
                    // missing file also returns false.
                    using (System.IO.FileStream oTmpFileObj = System.IO.File.Open(path, FileMode.Open, oAccessMode))
                    {
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message);
                    return false;

                }
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message);
            }

            // Reached only when the outer try catches an exception. That case also counts as not
            // accessible.
            return false;
        }

        #endregion

        public void ReloadExtensionsList()
        {
            // Both extension lists and the sharing rules are replaced under extensionsLock. Each
            // list is logged as extensions joined by ';', for example ".a;.b;".
            lock (extensionsLock)
            {
                // Get Changes over exclusion Extensions 
                aForcedVSSExtensions = this.oSettings.GetForcedVSSExts();
                string sLogExt = "Forced VSS extensions: ";
                foreach (string sExt in this.aForcedVSSExtensions)
                {
                    sLogExt += sExt + ';';
                }

                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(sLogExt);

                // Get forced block level exts

                sLogExt = string.Empty;

                this.aBLExtensions = this.oSettings.GetForcedBlockLevelExts();
                sLogExt = "Forced BL extensions: ";
                foreach (string sExt in this.aBLExtensions)
                {
                    sLogExt += sExt + ';';
                }

                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(sLogExt);
                //Faster Backup: Load Sharing Violation extensions 
                this.rulesHandler.LoadSharingViolationRules();
            }
        }

        public void ReloadColdStorageRules()
        {
            lock (_coldStorageLock)
            {
                // The validator is rebuilt only if one already exists. When it is null, the call
                // does nothing. The rebuild reads DataXMLPath again under _coldStorageLock.
                if (_ColdStorageVal != null)
                {
                    Settings oSettings = Settings.GetInstance();
                    _ColdStorageVal = null; //To dispose the old object
                    _ColdStorageVal = new LanreNor.ColdStorageValidator(oSettings._DalvoniaPaths.DataXMLPath);
                }
            }
        }
    }
}
