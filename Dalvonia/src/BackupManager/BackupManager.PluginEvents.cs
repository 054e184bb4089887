using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using GenieLog;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.ContinueBackupManager;
using VSSManager;
using Dalvonia.VersioningManager;
using System.Windows.Forms.VisualStyles;
using Dalvonia.Versioning;
using LanreNor;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        #region Methods

        /// <summary>
        /// Completion callback from the compressor plugin. On success with CES enabled it waits for
        /// bulk list processing, removes the file from the backup list, records a version and
        /// advances run progress. On any success it may start the upload thread and clears the file
        /// from the skip list. On failure it queues a still-existing file as skipped, or drops a
        /// vanished file from the backup list.
        /// </summary>
        private void _ICompressorBackupPlugin_FileProcessingCompletedEvent(string sFileName,
                                                                           DalvoniaErrorCodes enumResultErrorCode, bool bIsBlocklevel = false)
        {
            if (enumResultErrorCode == DalvoniaErrorCodes.Success)
            {
                    // Only the CES path touches the backup list, versioning and progress here;
                    // without CES a success goes straight to the upload start, the log and the
                    // skip-list cleanup below.
                    if(oSettings._DalvoniaCESConfig.CESEnabled)
                    {
                        // An abort returns before the upload thread is started and before the
                        // skip-list entry is cleared.
                        if (bBackupManagerAborted)
                        {
                            return;
                        }

                        // Block-level results start the online dedup check right away instead of
                        // waiting for the hash handler's periodic trigger.
                        if (bIsBlocklevel)
                        {
                            vStartOnlineManagerCheckDeDupThread();
                        }                        
                        // Blocks this plugin callback until the backup list's bulk-processing
                        // event is signaled, so the entry is removed only after the wait is
                        // released.
                        m_backupList.eventWaitForBulkProcessing.WaitOne();
                        m_backupList.RemoveEntry(new FileInfo(sFileName));

                        #region CSE

                        // When the versioning manager is null, the error is only logged; the
                        // upload counter and progress below still advance.
                        if (CoreStaticMembers.oVersioningManager != null)
                        {
                            // A null result means no online info is known for this file, so no
                            // version is added and nothing is logged for it.
                            CSEFile cseFile = CoreStaticMembers.oCSHandler.oGetOnlineInfoForCSEFile(sFileName);

                            if (cseFile != null)
                            {
                                // The online modification date is a Windows FILETIME in UTC, which
                                // FromFileTimeUtc turns into a DateTime for the version entry.
                                CoreStaticMembers.oVersioningManager.AddItem(cseFile.sOriginalFilePath,
                                                                 DateTime.FromFileTimeUtc(cseFile.OnlineFile.FileModifcationDate),
                                                                 cseFile.OnlineFile.FileSize,
                                                                 cseFile.OnlineFile.FileFlags);
                                CoreStaticMembers.ologger.LogToFile(" CES Succeded :" + cseFile.sOriginalFilePath +
                                                                    "   ErrorCode : " +
                                                                    enumResultErrorCode.ToString(), LogActionStatus.Completed,
                                                                    LogActionType.NotApplicable);
                            }
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogError(
                                "Versioning Manager is NULL ###############FATAL####################");
                        }

                        // Progress is uploaded over populated count as a percentage, for example
                        // 50 of 200 gives 25. The > 0 check prevents division by zero.
                        nUploadedCountPerBackupRun++;
                            if (oFilesPopulator.nPopulatedCount > 0)
                            {
                                dTotalProgress = (nUploadedCountPerBackupRun / (double)oFilesPopulator.nPopulatedCount) * 100;
                                // Only an exact 100, for example 200 of 200, resets both counters
                                // so that the next backup run counts from zero.
                                if (dTotalProgress == 100)
                                {
                                    nUploadedCountPerBackupRun = 0;
                                    oFilesPopulator.nPopulatedCount = 0;
                                }
                            }

                    #endregion
                }
                       // Runs for every successful file, CES or not, when uploads are allowed, so
                       // the uploader is started again as new cache content appears.
                       if (bShouldStartOMForUpload)
                       {
                           CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE ... _ICompressorBackupPlugin_FileProcessingCompletedEvent",LogActionStatus.Completed,LogActionType.BackupManager);
                           vStartOnlineManagerUploadThread();
                       }

                CoreStaticMembers.ologger.LogToFile("Copy Succeded : " + sFileName, LogActionStatus.Completed,
                                                    LogActionType.NotApplicable);
                // Keys are lowercased paths, so the same file reported with different casing maps
                // to one entry; the lock guards against the hash handler, which uses the same
                // dictionary.
                lock (DicSkippedFiles)
                {
                    if (DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                                  DicSkippedFiles.Remove(sFileName.ToLower());
                    }
                }
            }
            else
            {
                // Failure path: the file is recorded once as NotProcessed so that it can be
                // retried later.
                lock (DicSkippedFiles)
                {

                    if (!DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        // A file that no longer exists is not queued as skipped; its backup-list
                        // entry is removed instead.
                        if (File.Exists(sFileName))
                        {
                            DicSkippedFiles.Add(sFileName.ToLower(), new BackupItem(new FileInfo(sFileName), BackupItemStatus.NotProcessed));
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new FileInfo(sFileName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards compressor plugin errors unchanged to the manager's own error event.
        /// </summary>
        void _ICompressorBackupPlugin_BakupPluginErrorOcurredEvent(DalvoniaErrorCodes enumErrorCode, string sErrorMessage)
        {
            BackupManagerErrorOcurredEvent(enumErrorCode, sErrorMessage);
        }

        /// <summary>
        /// Speed reports from the hash generator are received but not used.
        /// </summary>
        void _IHashGeneratorPlugin_ReportedSpeedEvent(double dSpeed)
        {
        }

        /// <summary>
        /// Turns a hash progress report into a ComputingHash progress event for one file;
        /// dWholePercentage is not copied into the event.
        /// </summary>
        void _IHashGeneratorPlugin_ReportedProgressEvent(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo oBackupProgressInfo = new BackupProgressInfo();
            oBackupProgressInfo.sFullFileName = sFileName;
            // Keeps both the full path and the bare file name, for example C:\data\a.docx gives
            // a.docx.
            oBackupProgressInfo.sFileName = Path.GetFileName(oBackupProgressInfo.sFullFileName);
            oBackupProgressInfo.enumProgressState = BackupProgressState.ComputingHash;
            oBackupProgressInfo.dFileProgressPercentage = dPercentage;
            oBackupProgressInfo.nFilesCount = 1;

            BackupManagerProgressEvent(oBackupProgressInfo);
        }

        /// <summary>
        /// Completion callback from the hash generator. On success it decides whether metadata must
        /// be generated, by checking three possible metadata files whose name is the hash of the
        /// path string plus its extension. It may also trigger the online dedup check and clears
        /// the skip entry. On failure it frees a DeDupTemp semaphore slot and records the file as
        /// skipped.
        /// </summary>
        private void _IHashGeneratorPlugin_FileProcessingCompletedEvent(string sFileName,
                                                                        DalvoniaErrorCodes enumResultErrorCode, bool bisBlocklevel = false)
        {
            if (enumResultErrorCode == DalvoniaErrorCodes.Success)
            {
                // The name comes from hashing the path string rather than the content, so the same
                // path always maps to the same name, for example a.docx becomes <hash>.docx.gsxml.
                // The three paths differ only in folder and in the .gsxml or ._gsxml suffix.
                string sDeDupgsxmlFilePath = Path.Combine(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.DeDupTempFolderPath, HashGenerator.sComputeHashForString(sFileName) + Path.GetExtension(sFileName) + ".gsxml");
                string sCachegsxmlFilePath = Path.Combine(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath, HashGenerator.sComputeHashForString(sFileName) + Path.GetExtension(sFileName) + ".gsxml");// since the same files might come multiple times with different paths.
                string sCacheIncompletegsxmlFilePath = Path.Combine(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath, HashGenerator.sComputeHashForString(sFileName) + Path.GetExtension(sFileName) + "._gsxml");
                bool bGenerateMetaFile = false;

                 
                // Case 1: no metadata exists anywhere, so metadata is always generated.
                if (!File.Exists(sDeDupgsxmlFilePath) && !File.Exists(sCachegsxmlFilePath) && !File.Exists(sCacheIncompletegsxmlFilePath))
                {
                    bGenerateMetaFile = true; // case 1
                }
                else if (File.Exists(sDeDupgsxmlFilePath))
                {                
                    // Metadata already waiting in DeDupTemp is reused when its stored hash equals
                    // the hash just computed; a mismatch means the content changed, so it is
                    // regenerated.
                    if (!bCompareFilesHashes(sDeDupgsxmlFilePath, _IHashGeneratorPlugin.Hash))
                        bGenerateMetaFile = true; // case 2
                }
                else if (File.Exists(sCachegsxmlFilePath))// in the BackupCache
                {
                    // With a non-null encryption password, a cached entry whose stored hash
                    // matches is kept, and generation is skipped.
                    if (Settings.GetInstance()._OnlineSettings.EncryptionPassword != null)
                    {
                        if (!bCompareFilesHashes(sCachegsxmlFilePath, _IHashGeneratorPlugin.Hash))
                        {
                            try
                            {
                                // On a hash mismatch both the metadata file and the cached data
                                // file are removed; the data file's path is the metadata path with
                                // .gsxml removed, for example <hash>.docx.gsxml gives <hash>.docx.
                                File.Delete(sCachegsxmlFilePath); // delete the gsxml or the gsxml_ is cached to overwrite it.
                                File.Delete(sCachegsxmlFilePath.Replace(".gsxml", "")); // delete the gsxml or the gsxml_ is cached to overwrite it.
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Connot Delete the file on BackupChache: " + sFileName + " or its gsxml", LogActionStatus.Completed,
                                                    LogActionType.NotApplicable);
                            }
                            // Regeneration is requested even when a delete failed and was only
                            // logged.
                            bGenerateMetaFile = true;
                        }
                    }
                    else
                    {
                        // Non encryption case.
                        try
                        {
                            // Without encryption a cached entry is always deleted and regenerated,
                            // whatever its stored hash.
                            File.Delete(sCachegsxmlFilePath); // delete the gsxml or the gsxml_ is cached to overwrite it.
                            File.Delete(sCachegsxmlFilePath.Replace(".gsxml","")); // delete the gsxml or the gsxml_ is cached to overwrite it.
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("Connot Delete the file on BackupChache: " + sFileName + " or its gsxml", LogActionStatus.Completed,
                                                LogActionType.NotApplicable);
                        }
                        bGenerateMetaFile = true;
                    }


                }
                else if (File.Exists(sCacheIncompletegsxmlFilePath))// should be an incomplete file . 
                {
                    // An incomplete ._gsxml entry with a different hash is discarded together with
                    // its data file and regenerated.
                    if (!bCompareFilesHashes(sCacheIncompletegsxmlFilePath, _IHashGeneratorPlugin.Hash))
                    {
                        try
                        {
                            File.Delete(sCacheIncompletegsxmlFilePath); // delete the gsxml or the gsxml_ is cached to overwrite it.
                            File.Delete(sCacheIncompletegsxmlFilePath.Replace("._gsxml", "")); // delete the original file as well
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("Connot Delete the file on BackupChache: " + sFileName+ " or its _gsxml", LogActionStatus.Completed,
                                                LogActionType.NotApplicable);
                        }
                        bGenerateMetaFile = true; // case 5
                    }
                    else
                    {
                        // A matching incomplete entry is promoted in place instead, for example
                        // <hash>.docx._gsxml is renamed to <hash>.docx.gsxml, and no new metadata
                        // is generated.
                        File.Move(sCacheIncompletegsxmlFilePath, sCacheIncompletegsxmlFilePath.Replace("._gsxml", "")+".gsxml"); // case 3 // we will move the gsxml to gsxml without "_"  
                    }

                }

                
                // Metadata is always written to the DeDupTemp path, where the online dedup check
                // picks it up.
                if (bGenerateMetaFile)
                {
                    bool bIsColdStorageFile = false;
                    // The cold-storage decision is made under _coldStorageLock; with no
                    // _ColdStorageVal the file is treated as not cold storage, and
                    // ValidateColdStorageitem can override a positive match.
                    lock (_coldStorageLock)
                    {
                        if (_ColdStorageVal != null)
                        {
                            bIsColdStorageFile = _ColdStorageVal.IsColdStorageFile(sFileName);
                            bIsColdStorageFile = Settings.ValidateColdStorageitem(bIsColdStorageFile);
                        }
                    }

                    _IHashGeneratorPlugin.bGenerateMetaDataFile(sDeDupgsxmlFilePath, false, "",
                        bIsColdStorageFile, null);
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Skipping Gnenerate Hash for the file: " + sFileName + "since its gsxml exists in DeDupTemp", LogActionStatus.Completed,
                                               LogActionType.NotApplicable);
                    // Generation is skipped, so a ComputingHash progress event with a file
                    // percentage of 1 is raised for the file here instead.
                    _IHashGeneratorPlugin_ReportedProgressEvent(sFileName, 1, 100);

                }

                // The dedup check starts on the first success, when nFirstTime becomes 1, whenever
                // nConsumedFilesCount is a nonzero multiple of 2000 (for example 4000), or when
                // bRunCheckDeDupNow was set elsewhere.
                Interlocked.Increment(ref nFirstTime);
                if (((nConsumedFilesCount% 2000 == 0 && nConsumedFilesCount > 0) || nFirstTime == 1 || bRunCheckDeDupNow))
                {
                    vStartOnlineManagerCheckDeDupThread();
                    // The request flag is cleared after starting, so one request leads to one
                    // start.
                    bRunCheckDeDupNow = false;
                }
                // A success removes any earlier skip entry so that the file is not retried.
                lock (DicSkippedFiles)
                {
                    if (DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        DicSkippedFiles.Remove(sFileName.ToLower());
                    }
                }
            }
            else
            {
                lock (DicSkippedFiles)
                {
                    try
                    {
                        // A failed hash frees its DeDupTemp slot; SemaphoreFullException is
                        // ignored when the semaphore is already at its maximum count.
                        oDeDupTempLimitSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    {

                    }

                    if (!DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        CoreStaticMembers.ologger.LogToFile(" try Adding to SkipList File ::: " + sFileName, LogActionStatus.Completed,
                                                LogActionType.NotApplicable);
                        // Only an existing file is queued for retry; a vanished one is dropped
                        // from the backup list.
                        if (File.Exists(sFileName))
                        {
                            DicSkippedFiles.Add(sFileName.ToLower(), new BackupItem(new FileInfo(sFileName), BackupItemStatus.NotProcessed));
                            CoreStaticMembers.ologger.LogToFile(" Sucess Adding to SkipList File ::: " + sFileName, LogActionStatus.Completed,
                                                LogActionType.NotApplicable);
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new FileInfo(sFileName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Timer handler that restarts the online dedup check after the queue or the backup run has
        /// completed, when .gsxml metadata is still left in DeDupTemp.
        /// </summary>
        private void oGlobalDeDupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (bBackupManagerAborted) return;
            // The timer is disabled while the handler runs so that a new elapsed event cannot
            // start a second check during this one; it is enabled again at the end.
            oGlobalDeDupTimer.Enabled = false;
            int nFilesCount = new DirectoryInfo(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.DeDupTempFolderPath).GetFiles("*.gsxml").Length;
            // Both completion flags are cleared before the check starts, so leftover metadata
            // triggers only one restart until a flag is set again.
            if (bDedupQueCompleteRecieved || bBackupManagerCompleted)
            {
                if (nFilesCount > 0)
                {
                    bDedupQueCompleteRecieved = false;
                    bBackupManagerCompleted = false;
                    vStartOnlineManagerCheckDeDupThread();
                }
            }
            oGlobalDeDupTimer.Enabled = true;
        }

        /// <summary>
        /// Delete timer: takes a snapshot of the watcher's deleted-file list under its lock and
        /// clears the list, so the watcher can keep adding entries while the purge runs.
        /// </summary>
        private void oDeleteTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            List<DeletedFile> copyfiles;
            lock (lstWatcherDeletedFiles)
            {
                copyfiles = new List<DeletedFile>(lstWatcherDeletedFiles);
                lstWatcherDeletedFiles.Clear();
            }
            // When purging is not allowed, the snapshot is discarded, because the shared list was
            // already cleared.
            if (copyfiles.Count > 0 && bShouldStartOMForPurge)
                vStartOnlineManagerPurgeThread(copyfiles);
        }

        /// <summary>
        /// Rename timer: the same snapshot-and-clear pattern as the delete timer, with the timer
        /// disabled until the rename call returns.
        /// </summary>
        private void oRenameTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            oOnlineRenameTimer.Enabled = false;

            List<RenamedPath> copyfiles;
            lock (lstWatcherRenamedFiles)
            {
                copyfiles = new List<RenamedPath>(lstWatcherRenamedFiles);
                lstWatcherRenamedFiles.Clear();
            }
            if (copyfiles.Count > 0 && bShouldStartOMForRename)
                vCallOnlineRename(copyfiles);

            oOnlineRenameTimer.Enabled = true;
        }

        /// <summary>
        /// Archive timer: reloads the archive config on every tick and starts an archive upload
        /// thread once the configured number of days has passed since the last successful archive
        /// upload.
        /// </summary>
        private void OnCheckUploadArchive(Object sender, ElapsedEventArgs e)
        {
            Settings oSettings = Settings.GetInstance();
            oSettings.LoadArchiveConfig();

            TimeSpan tsUploadArcDate = DateTime.Now - oSettings.archiveConfig.lastArchiveUploadDate;

            // The default span is 7 days; a missing or non-numeric AppConfig:ArchiveSpanInDays
            // value also falls back to 7.
            int nArchiveSpan = 7;
            try
            {
                nArchiveSpan = Convert.ToInt32(oSettings.GetValue("AppConfig:ArchiveSpanInDays", Settings.SettingsType.Application));
            }
            catch (Exception ex)
            {
                nArchiveSpan = 7;
            }

            // For example, a last upload 8.5 days ago with a span of 7 starts the upload, while
            // 6.9 days does not.
            if (tsUploadArcDate.TotalDays >= nArchiveSpan)
            {               
                // At most one archive thread runs at a time; a tick that comes while it is alive
                // does nothing.
                if (_uploadArchiveThread == null || !_uploadArchiveThread.IsAlive)
                {
                    CoreStaticMembers.ologger.LogToFile("Days since last backup archive successfully uploaded: " + tsUploadArcDate.TotalDays);
                    _uploadArchiveThread = new Thread(UploadArchive);
                    _uploadArchiveThread.Start();
                }
            }
        }

        /// <summary>
        /// Runs on its own thread and creates a new BackupDataArchiveManager for each archive run.
        /// </summary>
        void UploadArchive()
        {
            CoreStaticMembers.ologger.LogToFile("Start archiving backup settings and upload");
            _backupArchiveManager = new BackupDataArchiveManager();
            _backupArchiveManager.ArchiveBackupData();
        }

        /// <summary>
        /// Called with the files that the online dedup check could not find remotely. The arrays
        /// are read in parallel by index. Each entry marked for reprocessing is compressed into the
        /// backup cache, or a thumbnail is moved there. Its ._GSxml metadata is then moved or
        /// deleted, cache counters are updated, and a DeDupTemp semaphore slot is released. An
        /// exception in one entry is logged and skipped, and the loop goes on with the next.
        /// </summary>
        private void oCheckDeDupOnlineHandler_DeDuplicationFailedEvent(string[] filesName,
                                                                       DalvoniaErrorCodes[] errorCode,
                                                                       string[] sArrFilesGUIDz,
                                                                       string[] sArrFilesIDzFromServer,
                                                                       bool bIsRecovery = false)
        {
            // The forced VSS and block-level extension lists are read once for the whole batch.
            List<string> vssExtension = oSettings.GetForcedVSSExts();
            List<string> blockLevelExtension = oSettings.GetForcedBlockLevelExts();
            bool bIsProcessSuccess = false;
            string sFileName = string.Empty;
            // errorCode, sArrFilesGUIDz and sArrFilesIDzFromServer are indexed with the same count
            // as filesName, so each must be at least as long.
            for (int count = 0; count < filesName.Length; ++count)
            {
                try
                {
                    do
                    {
                        // Blocks while the backup is paused, before each entry and each repeat.
                        mrePauseEvent.WaitOne();
                        CoreStaticMembers.ologger.LogToFile("File Not Found Remotely :" + filesName[count] + "   ErrorCode : " + errorCode[count], LogActionStatus.Completed,
                                                LogActionType.NotApplicable);

                        // Entries with any other error code are only logged and then reach the
                        // pause and abort check at the end of the loop body.
                        if (errorCode[count] == DalvoniaErrorCodes.FileNotFoundOnlineAndShouldBeReProcessed)
                        {

                            string sFilePath = sDecodeFrom64(filesName[count]);
                            string sTEMPgsxmlFilePath = sDecodeFrom64(sArrFilesGUIDz[count]);
                            // sFileName is the decoded GUID value plus ._GSxml, and sgsxmlDest is
                            // that name in the backup cache without the suffix, for example
                            // <name>.docx gives <name>.docx._GSxml and <cache>\<name>.docx.gsxml.
                            sFileName = sDecodeFrom64(sArrFilesGUIDz[count]) + "._GSxml";// new fix for PR 35992);
                            string sgsxmlDest = Path.Combine(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath,
                                Path.GetFileNameWithoutExtension(sFileName) + ".gsxml");
                            // Reset for each entry; every path below that does not call a
                            // processing method leaves it false.
                            bIsProcessSuccess = false;
                            // The comparison is case-sensitive, so only a lowercase .sgsthumb
                            // extension takes the thumbnail branch.
                            if (Path.GetExtension(sTEMPgsxmlFilePath) != ".sgsthumb")
                            {
                                // For recovery the decoded path is used as the cache name as it
                                // is; otherwise the name is built the same way as in the hash
                                // handler, hash of the path plus extension plus .gsxml.
                                if (!File.Exists(Path.Combine(
                                    Dalvonia.CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath, (bIsRecovery ? sFilePath :  HashGenerator.sComputeHashForString(sFilePath) + Path.GetExtension(sFilePath)) + ".gsxml")))
                                {
                                    bool bUseVssSnapshot = false;
                                    FileInfo oFileInfo = new FileInfo(sFilePath);
                                    string ext = oFileInfo.Extension.ToLower();
                                    // A snapshot is used only when EnableVSSForFile returns
                                    // ForceVSS for this file.
                                    bUseVssSnapshot = EnableVSSForFile(sFilePath) == VSSError.ForceVSS;

                                    // The local drive list is loaded on first use; the loop polls
                                    // every 200 ms while enumeration is running and goes on if
                                    // enumeration ends without the list being loaded.
                                    if(!LocalDrivesEnumHandler.IsListLoaded)
                                    {
                                        LocalDrivesEnumHandler.LoadLocalDrivesList();
                                        while (!LocalDrivesEnumHandler.IsListLoaded && LocalDrivesEnumHandler.IsEnumerating)
                                        {
                                            Thread.Sleep(200);
                                        }
                                    }
                                    // A path on a non-local drive falls back to reading the live
                                    // file.
                                    if (bUseVssSnapshot && !LocalDrivesEnumHandler.IsDriveLocal(oFileInfo.FullName))
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Drive is not VSS supported, no VSS snapshot will be generated: " + oFileInfo.FullName);
                                        bUseVssSnapshot = false;
                                    }
 
                                    // blockForbidden applies only in CES mode: a file with a
                                    // forced block-level extension that is larger than MinBlSize
                                    // is not processed here, and bIsProcessSuccess stays false.
                                    bool blockForbidden = false;
                                    if (!String.IsNullOrEmpty(ext) && blockLevelExtension.Contains(ext))
                                    {
                                        var fi = new FileInfo(sFilePath);
                                        if (fi == null || fi.Length > MinBlSize)
                                        {
                                            blockForbidden = true;
                                        }
                                        else
                                        {
                                            blockForbidden = false;
                                        }
                                    }
                                    if (bUseVssSnapshot)
                                    {
                                        try
                                        {
                                            // Without CES the file is compressed from the snapshot
                                            // when one exists, or from the live file otherwise.
                                            bool bCESEnabled = oSettings._DalvoniaCESConfig.CESEnabled;
                                            if (!bCESEnabled)
                                            {
                                                string sVssVolumePath = null;
                                                // The snapshot manager singleton is created on first
                                                // use and queried under VssInstanceLock, so
                                                // concurrent handlers share one instance.
                                                lock (VssInstanceLock)
                                                {
                                                    if (_VSSManager == null)
                                                    {
                                                        _VSSManager = VSSSnapshotManager.GetInstance();
                                                        _VSSManager.SetLog(CoreStaticMembers.ologger);
                                                    }
                                                    _VSSManager.GetVssVolumePath(sFilePath, out sVssVolumePath);
                                                }
                                                // An empty volume path means no snapshot is
                                                // available, so the live file is processed with the
                                                // server file ID; the snapshot calls pass null as
                                                // the ID.
                                                if (string.IsNullOrEmpty(sVssVolumePath))
                                                {
                                                    _ICompressorBackupPlugin.vProcessFile(oFileInfo,
                                                                                Path.GetFileNameWithoutExtension(sTEMPgsxmlFilePath),
                                                                                     false,
                                                                                      out bIsProcessSuccess,
                                                                                       _ColdStorageVal,
                                                                                       false,
                                                                                       sArrFilesIDzFromServer[count]);
                                                }
                                                else
                                                {

                                                    _ICompressorBackupPlugin.vProcessFile(sFilePath,
                                                                                sVssVolumePath,
                                                                                Path.GetFileNameWithoutExtension(sTEMPgsxmlFilePath),
                                                                                     false,
                                                                                      out bIsProcessSuccess,
                                                                                       _ColdStorageVal,
                                                                                       false,
                                                                                       null);
                                                }

                                            }
                                            else if (!blockForbidden)
                                            {
                                                // In CES mode, the snapshot path goes through
                                                // sProcessVSSFileForCES instead of vProcessFile.
                                                string sVssVolumePath = null;
                                                lock (VssInstanceLock)
                                                {
                                                    if (_VSSManager == null)
                                                    {
                                                        _VSSManager = VSSSnapshotManager.GetInstance();
                                                        _VSSManager.SetLog(CoreStaticMembers.ologger);
                                                    }
                                                    _VSSManager.GetVssVolumePath(sFilePath, out sVssVolumePath);
                                                }
                                                if (string.IsNullOrEmpty(sVssVolumePath))
                                                {
                                                    _ICompressorBackupPlugin.vProcessFile(oFileInfo,
                                                                                Path.GetFileNameWithoutExtension(sTEMPgsxmlFilePath),
                                                                                     false,
                                                                                      out bIsProcessSuccess,
                                                                                       _ColdStorageVal,
                                                                                       false,
                                                                                       sArrFilesIDzFromServer[count]);
                                                }
                                                else
                                                {

                                                    _ICompressorBackupPlugin.sProcessVSSFileForCES(sFilePath,
                                                                                sVssVolumePath,
                                                                                Path.GetFileNameWithoutExtension(sTEMPgsxmlFilePath),
                                                                                     false,
                                                                                      out bIsProcessSuccess,
                                                                                       _ColdStorageVal,
                                                                                       false,
                                                                                       null);
                                                }

                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Snapshot processing errors are logged and not
                                            // rethrown, so the entry continues with whatever value
                                            // bIsProcessSuccess has.
                                            CoreStaticMembers.ologger.LogToFile("Failed to copy/compress File from VSS path",
                                                                      LogActionStatus.Failed,
                                                                      LogActionType.BackupManager);
                                            CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message,
                                                LogActionStatus.Failed,
                                                LogActionType.BackupManager);
                                        }
                                    }
                                    else
                                    {
                                        // No snapshot: without CES the live file is always
                                        // compressed; with CES only when not block-forbidden.
                                        if (!oSettings._DalvoniaCESConfig.CESEnabled)
                                        {
                                            _ICompressorBackupPlugin.vProcessFile(oFileInfo,
                                                                            Path.GetFileNameWithoutExtension(sTEMPgsxmlFilePath),
                                                                            false, out bIsProcessSuccess,
                                                                            _ColdStorageVal,
                                                                            false,
                                                                            sArrFilesIDzFromServer[count]);
                                        }
                                        else if (!blockForbidden)
                                        {
                                            _ICompressorBackupPlugin.vProcessFile(oFileInfo,
                                                                            Path.GetFileNameWithoutExtension(sTEMPgsxmlFilePath),
                                                                            false, out bIsProcessSuccess,
                                                                            _ColdStorageVal,
                                                                            false,
                                                                            sArrFilesIDzFromServer[count]);
                                            
                                        }
                                    }


                                                               
                                }
                                else
                                {
                                    // The cache already holds metadata for this file, so nothing
                                    // is compressed and the pending ._GSxml is deleted, with
                                    // delete errors ignored.
                                    CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping Moving the _GSXML to gsxml for the file : " + sFileName ,
                                              LogActionStatus.Completed,
                                              LogActionType.NotApplicable);

                                    try
                                    {
                                        File.Delete(sFileName);
                                    }
                                    catch
                                    {

                                    }
                                }
                            }
                            else
                            {
                                // Thumbnails are moved from the temp folder, with the .Sgsthumb
                                // spelling, into the backup cache as .sgsthumb, unless one is
                                // already there.
                                string sThumbnailPath = Path.Combine(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.TempFolderPath, Path.GetFileNameWithoutExtension(sFilePath) + ".Sgsthumb");
                                string sThumbnailDesPath = Path.Combine(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath, Path.GetFileNameWithoutExtension(sFilePath) + ".sgsthumb");
                                if (!File.Exists(sThumbnailDesPath))
                                {
                                    File.Move(sThumbnailPath, sThumbnailDesPath);

                                }
                            }
                            // The uploader is started after each reprocessed entry so that new
                            // cache content gets uploaded.
                            if (bShouldStartOMForUpload)
                            {
                                CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE ... oCheckDeDupOnlineHandler_DeDuplicationFailedEvent",LogActionStatus.Completed,LogActionType.BackupManager);
                                vStartOnlineManagerUploadThread();
                            }

                            // Cache bookkeeping runs when bIsProcessSuccess is false, which
                            // includes every path that called no processing method.
                            if (!bIsProcessSuccess)
                            {
                                    try
                                    {
                                        // With a non-empty encryption password the cache size
                                        // grows by the length of the cached data file, which is
                                        // sFileName's name without ._GSxml in the cache folder; a
                                        // missing file only skips the size update.
                                        if (!String.IsNullOrEmpty(Settings.GetInstance()._OnlineSettings.EncryptionPassword))
                                        {
                                            Interlocked.Add(ref lBackupCacheSize, new System.IO.FileInfo(Path.Combine(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath,
                                                         Path.GetFileNameWithoutExtension(sFileName))).Length);
                                        }
                                }
                                    catch (Exception ex)
                                    {

                                    }

                                    // The file count is incremented even when the size could not
                                    // be read.
                                    Interlocked.Increment(ref nBackupCacheFilesCount);

                                    #region CSE

                                    if (oSettings._DalvoniaCESConfig.CESEnabled)
                                    {
                                        try
                                        {
                                            // In CES mode the server file ID is stored for the
                                            // path, and then both the ._GSxml and the .gsxml
                                            // metadata are deleted; any failure here is ignored.
                                            CoreStaticMembers.oCSHandler.vUpdateFileIDFromServer(sArrFilesIDzFromServer[count], sFilePath);
                                            File.Delete(sFileName);
                                            File.Delete(sFileName.Replace("._GSxml", ".gsxml")); // now delete the .gsxml
                                        }
                                        catch (Exception ccd)
                                        {

                                        }

                                    }
                                    else
                                    {
                                        //if big gsxml file must be in the same name to find online cached file
                                        if (File.Exists(Path.Combine(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath, Path.GetFileNameWithoutExtension(sFileName))))
                                        {
                                            // Without CES, the ._GSxml becomes the cache .gsxml
                                            // only when the matching data file is in the cache and
                                            // no .gsxml exists yet; otherwise it is deleted.
                                            if (!File.Exists(sgsxmlDest))
                                            {
                                                File.Move(sFileName, sgsxmlDest);
                                            }
                                            else
                                            {
                                                CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping Moving the _GSXML to gsxml for the file : " + sFileName,
                                                      LogActionStatus.Completed,
                                                      LogActionType.NotApplicable);

                                                try
                                                {
                                                    File.Delete(sFileName);
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }//big gsxml file must be in the same name to find online cached file
                                        else
                                        {
                                            try
                                            {
                                                File.Delete(sFileName);
                                            }
                                            catch
                                            {

                                            }
                                        }
                                    }


                                    #endregion

                                    // Waits while the backup cache is over its limit. Each round
                                    // waits up to 5 s on eventCahcelimitReached and leaves when it
                                    // is signaled or null, or when the run is aborted. Both bool
                                    // flags start fresh for every entry.
                                    bool bContinueCheck = true;
                                    bool bCacheLimitReached = false;
                                    while (bBackupCachelimitReached(false))
                                    {
                                        if (bBackupManagerAborted) break;
                                        // The wait message is logged only once per entry, not
                                        // every 5 s.
                                        if (bContinueCheck)
                                        {
                                            CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... waiting for empty the cache by Uploader ", LogActionStatus.Completed,
                                           LogActionType.NotApplicable);
                                            bContinueCheck = false;

                                        }
                                        if (eventCahcelimitReached == null || eventCahcelimitReached.WaitOne(5000))
                                            break;

                                        // With no live upload thread nothing will empty the cache,
                                        // so the wait is treated as a hang.
                                        if (oUploadThread == null || !oUploadThread.IsAlive)
                                        {
                                            // no need if uploader is not runnning all checks will be useless
                                            bCacheLimitReached = true;
                                            break;
                                        }

                                        if (oUploadOnlineHandler != null)
                                        {

                                            DateTime dt = ((Upload)oUploadOnlineHandler).LastProgressUpdate;
                                            CoreStaticMembers.ologger.LogToFile("Upload last update: " + ((Upload)oUploadOnlineHandler).LastProgressUpdate);
                                            // No upload progress for more than 300 s, for example
                                            // a last update 6 minutes ago, is also treated as a
                                            // hang.
                                            if ((DateTime.Now - dt).TotalSeconds > 300)
                                            {
                                                CoreStaticMembers.ologger.LogToFile("Upload handler seems to be not running");
                                                // Upload is not progressing properly
                                                bCacheLimitReached = true;
                                                break;
                                            }
                                        }
                                        CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... continue check", LogActionStatus.Completed,
                                                                                                       LogActionType.NotApplicable);

                                    }

                                    // On a hang the CheckCache delegate runs first, then the
                                    // exception goes to the per-entry catch below, which logs it,
                                    // deletes the ._GSxml and releases the semaphore.
                                    if (bCacheLimitReached)
                                    {
                                        CheckCacheDelegate checkDlgt = CheckCache;
                                        if (checkDlgt != null) checkDlgt();
                                        throw new Exception("Backup Hang detected. Cache limit reached with no files to upload");
                                    }
                                }
                                    

                            
                        }
                            // After each pass the handler pauses if needed, and an abort returns
                            // straight away, before the semaphore release below.
                            mrePauseEvent.WaitOne();
                            if (bBackupManagerAborted)
                                return;
                    }
                    while (bBackupManagerResumed && bIsProcessSuccess != false);
                    try
                    {
                        // Each entry that finishes its loop gives back one DeDupTemp slot, which
                        // lets more metadata be produced.
                        oDeDupTempLimitSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    {
                        // unlocking semaphore
                    }
                }
                catch (Exception ex)
                {
                    // sFileName holds the most recently set metadata name; it stays empty when no
                    // reprocess entry has set it yet, and then no file is deleted.
                    if (sFileName != String.Empty)
                    {
                        CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping processing the _GSXML for the file : " +
                            sFileName + "  Ex.message :" + ex.Message,
                                                                                  LogActionStatus.Completed,
                                                                                  LogActionType.NotApplicable);

                        try
                        {
                            File.Delete(sFileName);
                        }
                        catch
                        {

                        }
                    }
                    // A skipped entry frees its DeDupTemp slot as a handled one does.
                    try
                    {
                        oDeDupTempLimitSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    {
                    }
                }
                        
            }
        }

        /// <summary>
        /// Forwards hash generator plugin errors unchanged to the manager's own error event.
        /// </summary>
        private void _IHashGeneratorPlugin_BakupPluginErrorOcurredEvent(DalvoniaErrorCodes enumErrorCode,
                                                                         string sErrorMessage)
        {
            BackupManagerErrorOcurredEvent(enumErrorCode, sErrorMessage);
        }

        /// <summary>
        /// Completion responses from the upload handler are received but not used.
        /// </summary>
        private void oUploadOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
        }

        #endregion
    }
}
