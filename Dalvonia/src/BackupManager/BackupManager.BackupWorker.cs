/*
 * Runs the backup worker loop. It waits for a run-now signal, then prepares shared state: the
 * local drive list, either an upload thread or an emptied cache folder, a cold-storage validator
 * and a shadow-copy manager. It then takes items one at a time from m_backupList, and each file
 * goes down one path: an rsync delta or signature, an xdelta delta or base copy, or a plain hash
 * run, read through a snapshot path or the live file. Handled items are marked Processed and
 * failures move to DicSkippedFiles. When no queued .gsxml work remains and population is done, it
 * records run times, resets the snapshot and waits for the next run-now signal.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.DeltaManagers;
using Dalvonia.xDeltaManager;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// The main class that does all the hard work of handling the backup. Normally, backup operation is read 
    /// bullets form the backup list and then pass them to the compression plugin and compress the file, then uploads
    /// the compressed files to desired cloud service. Then repeat that operation in a loop until the backup list is empty and the 
    /// backup opereation ends.
    /// </summary>
    internal partial class BackupManager
    {

        #region Backup worker funcions

        /// <summary>
        /// Does the backup operation...
        /// </summary>
        private void DoBackup()
        {
            // Checked before anything is set up, so if bBackupManagerAborted is already true the
            // scheduler event is never signaled and the run-now wait is never entered.
            if (bBackupManagerAborted)
            {
                return;
            }
            vSendGenericUIProgress(BackupProgressState.Scanning);
            // Finished is set true while the worker idles before its first run and is cleared as
            // soon as eventRunBackupNow fires; it is set before eventBackupInitilaized is
            // signaled, so the flag already holds when that event is raised.
            this.bBackupManagerFinished = true;
            Scheduler.BackupScheduler.eventBackupInitilaized.Set();
            eventRunBackupNow.WaitOne(); //wait here until run backup now event is set. Event will be set if user hits the backup button.
            bBackupManagerFinished = false;
            bBackupManagerWaiting = false;
            // Checked again after the wait, so if bBackupManagerAborted became true while the
            // worker was blocked, it returns before any setup or cache work is done.
            if (bBackupManagerAborted)
            {
                return;
            }

            // The loop polls every 200 ms and stops as soon as the list is loaded or enumeration
            // is no longer running, so a failed enumeration does not hold the worker here; in that
            // case the worker goes on with the list still not loaded.
            if (!CommonTypes.LocalDrivesEnumHandler.IsListLoaded)
            {
                CommonTypes.LocalDrivesEnumHandler.LoadLocalDrivesList();
                while (!CommonTypes.LocalDrivesEnumHandler.IsListLoaded && CommonTypes.LocalDrivesEnumHandler.IsEnumerating)
                    Thread.Sleep(200);
            }
            //Verify previous GSXML
            string[] arrfileFSXml;
            DalvoniaErrorCodes[] arrenumerrors;
            // Both out arrays are filled by the recovery object before any file of this run is
            // processed.
            oRecoveryObject.sArrCheckForPendingCheckDeDupGSXML(out arrfileFSXml, out arrenumerrors);

            // The two checks on EncryptionPassword are exclusive: with a password set, the upload
            // thread starts now and the cache folder is left as it is; with none set, every file
            // in the cache folder is deleted instead.
            if (oSettings._OnlineSettings.EncryptionPassword != null)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE ...... Do Backup", GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_UPLOADING);
                vStartOnlineManagerUploadThread();
            }
            CommonTypes.CoreStaticMembers.ologger.LogToFile("BEGIN DELETING ALL FILES FROM BACKUP CACHE");
            if (oSettings._OnlineSettings.EncryptionPassword == null)
            {
                #region Delete all files from cache folder
                string[] CachedFiles = System.IO.Directory.GetFiles(oSettings._DalvoniaPaths.BackupCacheDirectory);
                foreach (string CachedFile in CachedFiles)
                {
                    // Each delete is tried on its own; a locked or missing file is logged with the
                    // exception message and the loop moves on, so one failure does not stop the
                    // rest of the cache from being cleared.
                    try
                    {
                        System.IO.File.Delete(CachedFile);
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("DoBackup ... Unable to Delete the file : " + CachedFile + " ... Ex.Message ::: " + ex.Message);
                    }
                }
                #endregion
            }
            CommonTypes.CoreStaticMembers.ologger.LogToFile("END DELETING ALL FILES FROM BACKUP CACHE");
            vSendGenericUIProgress(BackupProgressState.Preparing);
            // Blocks until oFilesPopulator's MrePopulaterStart is signaled, so no item is read
            // from the backup list before that point.
            oFilesPopulator.MrePopulaterStart.WaitOne();

            lock (_coldStorageLock)
            {
                // The validator is rebuilt on every run from the current settings: it is reset to
                // null first, then created only when cold storage is enabled or StorageType is
                // above 1. A run with neither leaves it null, and the per-file cold-storage check
                // below is skipped. The same lock guards the per-file reads.
                _ColdStorageVal = null;
                Settings oCurrentSettings = Settings.GetInstance();
                if (oCurrentSettings._Configurations.EnableColdStorage || oCurrentSettings._Configurations.StorageType > 1)
                {
                    _ColdStorageVal = new ColdStorageValidator(oCurrentSettings._DalvoniaPaths.DataXMLPath);
                }
            }
            // Both reloads run once per DoBackup call, after the cold-storage setup and before any
            // item is fetched.
            ReloadExtensionsList();
            InitializeHybridFiltersManager();
            lock (VssInstanceLock)
            {
                // The manager is fetched once and kept across runs; SetLog is applied only when a
                // new instance is taken here or at the end of a run.
                if (_VSSManager == null)
                {
                    _VSSManager = VSSManager.VSSSnapshotManager.GetInstance();
                    _VSSManager.SetLog(CommonTypes.CoreStaticMembers.ologger);
                }
                // The shared snapshot manager is kept across calls, so the handler is removed
                // before it is attached and holds it once; it is removed again on exit.
                _VSSManager.CreatingVssSnapshtEvent -= new VSSManager.VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
                _VSSManager.CreatingVssSnapshtEvent += new VSSManager.VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
            }
            bHandleNetworkConnection(false);

            try
            {
                // start the backup
                BackupItem bqiFetchedItem = m_backupList.FetchFirst();
                // FetchFirst is called once before the loops; the inner loop reassigns both
                // variables at the top of every pass before they are read.
                FileSystemInfo fsiFile = (bqiFetchedItem == null ? null : bqiFetchedItem.fsiFile);
                bool bIsFileSkipped = false;
                bool bIsItemSkipped = false;
                // The outer loop runs until abort. Each pass lets the inner loop handle at most
                // one item, then either goes straight on (an item was fetched) or commits hybrid
                // transactions and sleeps one second (the fetch gave nothing).
                while (!bBackupManagerAborted)
                {
                    // The inner loop acts as a single-pass block: every path ends in break, and
                    // continue is used only to fetch again without leaving it. That happens for a
                    // processed item, an unwatched file, a VSS skip, or a skip while paused.
                    // Because continue re-tests the loop condition, an abort is still seen between
                    // fetches.
                    while (!bBackupManagerAborted)
                    {
                        // Reset on every pass so a skip from the previous item does not carry into
                        // the paused-skip check at the end of this pass.
                        bIsFileSkipped = false;
                        try
                        {
                            // While paused, the list position does not move: the item at the
                            // list's cursor is re-read instead of advancing with FetchNext.
                            if (!bBackupManagerPaused)
                            {
                                bqiFetchedItem = m_backupList.FetchNext();
                                fsiFile = (bqiFetchedItem == null ? null : bqiFetchedItem.fsiFile);
                            }
                            else
                            {
                                bqiFetchedItem = m_backupList.GetAt(m_backupList.nCurrentIndex);
                                fsiFile = (bqiFetchedItem == null ? null : bqiFetchedItem.fsiFile);
                            }
                            // An item already marked Processed is passed over and the next one
                            // fetched. bIsItemSkipped is cleared only when an item was fetched, so
                            // after an empty fetch it still holds the last item's state for the
                            // finish test below.
                            if (bqiFetchedItem != null)
                            {
                                bIsItemSkipped = false;
                                if (bqiFetchedItem.enumFileStatus == BackupItemStatus.Processed)
                                { continue; }

                            }

                            // Blocks until mrePauseEvent is signaled; while it is not, the worker
                            // holds here with the item already fetched.
                            mrePauseEvent.WaitOne();
                            // A null fsiFile means the fetch produced no item, which leads to the
                            // end-of-run check in the else branch below.
                            if (fsiFile != null)
                            {
                                FileAttributes fa = fsiFile.Attributes;
                                // Directories are removed from the list and not backed up; the
                                // pass then ends with bIsFileSkipped false, and the outer loop
                                // goes on to the next item.
                                if ((fa & FileAttributes.Directory) > 0)
                                {

                                    m_backupList.RemoveEntry(fsiFile);
                                }
                                else
                                {
                                    // Files the versioning manager rejects are skipped:
                                    // bIsItemSkipped is set for the finish test, and continue
                                    // fetches the next item without marking this one.
                                    if (!CommonTypes.CoreStaticMembers.oVersioningManager.bBackupManuallyWatchedFile((FileInfo)fsiFile))
                                    {
                                        bIsItemSkipped = true;
                                        continue;

                                    }

                                    // Set before any work on the file, so bProcessingStarted and
                                    // bBackupManagerCompleted already show processing under way
                                    // even if the file fails below.
                                    bProcessingStarted = true;
                                    bBackupManagerCompleted = false;
                                    #region Generating Thumbnail
                                    //****************************Generating Thumbs*************************************
                                    DataXMlHandler.FilesExtensions fsIncludeHandler = Dalvonia.DataXMlHandler.FilesExtensions.oSearchForExtensionOnFilesLists(fsiFile.Extension.ToLower(), oCurrentIncludeHandler.DicStreamRulesExtensions);
                                    // A thumbnail is made only when the extension has a stream
                                    // rule with thumbnails on, the file size passes
                                    // Settings.NeedGenerateThumb, and streaming is enabled in the
                                    // configuration. An extension with no rule leaves
                                    // bGenerateThumb false.
                                    bool bGenerateThumb = false;
                                    if (fsIncludeHandler != null)
                                    {
                                        //--------------
                                        bGenerateThumb = fsIncludeHandler.bGenerateThumbnail &&
                                                            Settings.NeedGenerateThumb(((FileInfo)fsiFile).Length);
                                    }
                                    if (bGenerateThumb && oSettings._Configurations.EnableStream && Settings.NeedGenerateThumb(((FileInfo)fsiFile).Length))
                                    {
                                        // Thumbnails are generated and uploaded first, then their
                                        // hashes are stored on the hash plugin, before the file
                                        // itself goes through any of the backup paths below.
                                        ThumbnailsManager.ThumbnailsManager thumbManager = new ThumbnailsManager.ThumbnailsManager(fsiFile.FullName);
                                        thumbManager.vGenerateThumbs();
                                        vUploadThumbs();
                                        _IHashGeneratorPlugin.SmallThumbnailHash = thumbManager.sSmallThumbHash;
                                        _IHashGeneratorPlugin.LargeThumbnailHash = thumbManager.sLargeThumbHash;
                                    }
                                    #endregion
                                    bool bForceVSS = false;
                                    bool bForcexDelta = false;
                                    string ext = fsiFile.Extension.ToLower();
                                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Checking VSS and BL rules for extension: " + (ext != null ? ext : string.Empty));

                                    // The validator's raw answer is passed through
                                    // Settings.ValidateColdStorageitem, which gives the value that
                                    // is logged; with no validator the value stays false.
                                    bool bIsColdStorageFile = false;
                                    lock (_coldStorageLock)
                                    {
                                        if (_ColdStorageVal != null)
                                        {
                                            bIsColdStorageFile = _ColdStorageVal.IsColdStorageFile(fsiFile.FullName);
                                            bIsColdStorageFile = Settings.ValidateColdStorageitem(bIsColdStorageFile);
                                        }
                                    }
                                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Is Cold Storage file: " + bIsColdStorageFile);

                                    // The VSS decision and the block-level choice are made
                                    // together inside extensionsLock. The continue below leaves
                                    // the lock block, and a lock statement releases its monitor on
                                    // any exit, so a skip here does not leave extensionsLock held.
                                    lock (extensionsLock)
                                    {
                                        BackupManager.VSSError vssError = EnableVSSForFile(fsiFile.FullName);
                                        // SkipFile drops the file for this pass without marking
                                        // it. ForceVSS turns on the shadow-copy path, and any
                                        // other value keeps the live path.
                                        if (vssError == VSSError.SkipFile)
                                        {
                                            CommonTypes.CoreStaticMembers.ologger.LogToFile("File is being modified, skip");
                                            bIsItemSkipped = true;
                                            continue;
                                        }
                                        bForceVSS = (vssError == VSSError.ForceVSS);
                                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Force VSS on file: " + bForceVSS);
                                        // Block-level backup is chosen only for an extension
                                        // listed in aBLExtensions whose file length is strictly
                                        // greater than MinBlSize; a file whose length equals
                                        // MinBlSize takes the normal path. An empty extension
                                        // never matches.
                                        if (!string.IsNullOrEmpty(ext) && aBLExtensions.Contains(ext))
                                        {
                                            FileInfo fInfo = (FileInfo)fsiFile;
                                            if (fInfo == null || fInfo.Length > MinBlSize)
                                            {
                                                bForcexDelta = true;
                                            }
                                            else
                                            {
                                                CommonTypes.CoreStaticMembers.ologger.LogToFile("File size is less than 5 MB, will not be taken as block level");
                                                bForcexDelta = false;
                                            }
                                        }
                                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Force xDelta on file: " + bForcexDelta);
                                    }

                                    // Shadow copies are made only for drives that
                                    // LocalDrivesEnumHandler reports as local, so a forced VSS on
                                    // any other path falls back to reading the live file.
                                    if (bForceVSS && !CommonTypes.LocalDrivesEnumHandler.IsDriveLocal(fsiFile.FullName))
                                    {
                                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Drive is not VSS supported, no VSS snapshot will be generated: " + fsiFile.FullName);
                                        bForceVSS = false;
                                    }

                                    if (bForceVSS)
                                    {
                                        try
                                        {
                                            // A failure to get the snapshot path is logged and not
                                            // rethrown. sVssPath then stays null, and the empty
                                            // check below falls back to the live path, so the file
                                            // is still read, just without a snapshot.
                                            string sVssPath = null;
                                            try
                                            {
                                                lock (VssInstanceLock)
                                                {
                                                    if (_VSSManager != null)
                                                        _VSSManager.GetVssVolumePath(fsiFile.FullName, out sVssPath);
                                                }
                                            }
                                            catch (Exception eVssEx)
                                            {
                                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to generate vss path, will try with normal path", GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_UPLOADING);
                                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception message: " + eVssEx.Message, GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_UPLOADING);
                                            }

                                            if (String.IsNullOrEmpty(sVssPath))
                                            {
                                                sVssPath = fsiFile.FullName;
                                            }

                                            // Block-level files go through rsync or xdelta
                                            // according to BlockLevelManager.GetBlockLevelType;
                                            // all other files take the plain hash run at the end
                                            // of this branch.
                                            if (bForcexDelta)
                                            {
                                                BlockLevelManager.BlockLevelType enumBlockType = BlockLevelManager.GetBlockLevelType(fsiFile.FullName);
                                                if (enumBlockType == BlockLevelManager.BlockLevelType.Rsync)
                                                {
                                                    vSendXDeltaOPorogress(fsiFile.FullName);
                                                    // bIsPresent decides whether a delta against an
                                                    // earlier upload is made. A cached DB record for the
                                                    // path hash must exist, and a record without the
                                                    // RSyncDelta flag is treated as absent when a
                                                    // signature file is already on disk. Example: flags
                                                    // with the RSyncDelta bit set keep bIsPresent true;
                                                    // flags of 0 with a signature on disk turn it false.
                                                    ulong hash = HashGenerator.sComputeHashForString(fsiFile.FullName);
                                                    bool bIsPresent = false;
                                                    if (CommonTypes.CoreStaticMembers.oVersioningManager != null)
                                                    {
                                                        bIsPresent = CommonTypes.CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(hash);
                                                        if (bIsPresent)
                                                        {
                                                            var item = CommonTypes.CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[hash];
                                                            //if not orignal upload then no need to refetch signature
                                                            if ((item.m_flags & (int)FileFlags.FlagsNumbers.RSyncDelta) != (int)FileFlags.FlagsNumbers.RSyncDelta &&
                                                                    File.Exists(RSyncManager.GetSignatureFilePath(fsiFile.FullName))
                                                               )
                                                            {
                                                                bIsPresent = false;
                                                            }
                                                        }
                                                    }
                                                    // A delta is made only when a signature file exists
                                                    // and bIsPresent holds; otherwise the whole file is
                                                    // sent and a new signature is made.
                                                    if (File.Exists(RSyncManager.GetSignatureFilePath(fsiFile.FullName)) &&
                                                        bIsPresent)
                                                    {
                                                        // The delta output name is the cache folder plus the
                                                        // decimal hash of the source path plus .zxd, so a
                                                        // given source path always maps to the same cache
                                                        // name.
                                                        String sDeltafilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(fsiFile.FullName).ToString());
                                                        sDeltafilePath += ".zxd";
                                                        //delete remaining delta residues, because of previous interruptions
                                                        _rsManager.RemoveDeltaResidues(fsiFile.FullName, true);
                                                        String sDeltaFilePath = string.Empty;
                                                        //create a normal delta file
                                                        RSyncManager.ErrorCodes result = _rsManager.DoRsync(fsiFile.FullName, out sDeltaFilePath, sVssPath);

                                                        // DoRsync must report SuccessDeltaCreated and leave
                                                        // an existing file at sDeltaFilePath. Any other
                                                        // outcome clears residues and throws, and the catch
                                                        // below reports the file as a hash failure.
                                                        unsafe
                                                        {
                                                            if (result != RSyncManager.ErrorCodes.SuccessDeltaCreated
                                                                || string.IsNullOrEmpty(sDeltaFilePath)
                                                                || !File.Exists(sDeltaFilePath)
                                                                )
                                                            {
                                                                //delete remaining delta residues, because of interruptions
                                                                _rsManager.RemoveDeltaResidues(fsiFile.FullName, true);
                                                                throw new Exception(string.Format("creating delta for file: \"{0}\" failed with error: {1}", fsiFile.FullName, result.ToString()));
                                                            }
                                                        }
                                                        //file containing delta
                                                        FileSystemInfo fileSystemInfo = new FileInfo(sDeltaFilePath);
                                                        // The delta file, not the source, becomes the
                                                        // compressor's source here. Its length is used as
                                                        // the file cost, and bIsBlockSource false marks it
                                                        // as a delta rather than a base.
                                                        CompressorFileInfo fInfo = new CompressorFileInfo()
                                                        {
                                                            SourceFileInfo = fileSystemInfo,
                                                            sOriginalFilePath = fsiFile.FullName,
                                                            bIsBlockLevel = true,
                                                            bIsBlockLevelRSync = true,
                                                            bIsBlockSource = false,
                                                            bUseThisFileCost = true,
                                                            nFileCost = ((FileInfo)fileSystemInfo).Length
                                                        };
                                                        _ICompressorBackupPlugin.vProcessFile(fInfo, sDeltafilePath, true,
                                                                                        out bIsFileSkipped, _ColdStorageVal, false);

                                                        // When the compressor reports a skip, residues are
                                                        // cleared and the cache output deleted, so no
                                                        // partial output for this file stays in the cache.
                                                        if (bIsFileSkipped)
                                                        {
                                                            //delete remaining delta residues, because of interruptions
                                                            _rsManager.RemoveDeltaResidues(fsiFile.FullName, false);
                                                            System.IO.File.Delete(sDeltafilePath);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Full-upload side of rsync: the output name is the
                                                        // path hash with no extension. The same DoRsync call
                                                        // can report either outcome, and this branch accepts
                                                        // only SuccessSignatureCreated.
                                                        String sOutputFilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(fsiFile.FullName).ToString());
                                                        //delete remaining delta residues, because of previous interruptions
                                                        _rsManager.RemoveDeltaResidues(fsiFile.FullName, false);
                                                        String sDeltaFilePath = string.Empty;
                                                        RSyncManager.ErrorCodes result = _rsManager.DoRsync(fsiFile.FullName, out sDeltaFilePath, sVssPath);

                                                        unsafe
                                                        {
                                                            if (result != RSyncManager.ErrorCodes.SuccessSignatureCreated
                                                                || string.IsNullOrEmpty(sDeltaFilePath)
                                                                || !File.Exists(sDeltaFilePath)
                                                                )
                                                            {
                                                                //delete remaining delta residues, because of interruptions
                                                                _rsManager.RemoveDeltaResidues(fsiFile.FullName, false);
                                                                throw new Exception(string.Format("creating signature for file: \"{0}\" failed with error: {1}", fsiFile.FullName, result.ToString()));
                                                            }
                                                        }

                                                        // Here the whole source file is the entry, read
                                                        // through sVolumeSource (the snapshot or live path)
                                                        // and marked as the block source; its cost is not
                                                        // taken from this entry.
                                                        FileSystemInfo fileSystemInfo = new FileInfo(fsiFile.FullName);
                                                        CompressorFileInfo fInfo = new CompressorFileInfo()
                                                        {
                                                            SourceFileInfo = fileSystemInfo,
                                                            sVolumeSource = sVssPath,
                                                            sOriginalFilePath = fsiFile.FullName,
                                                            bIsBlockLevel = true,
                                                            bIsBlockLevelRSync = true,
                                                            bIsBlockSource = true,
                                                            bUseThisFileCost = false
                                                        };
                                                        _ICompressorBackupPlugin.vProcessFile(fInfo, sOutputFilePath, true,
                                                                                        out bIsFileSkipped, _ColdStorageVal, false);

                                                        if (bIsFileSkipped)
                                                        {
                                                            //delete remaining delta residues, because of interruptions
                                                            _rsManager.RemoveDeltaResidues(fsiFile.FullName, false);
                                                            System.IO.File.Delete(sOutputFilePath);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    string sxDeltafilePath = string.Empty;
                                                    xdeltaManager.ErrorCodes result = xdeltaManager.ErrorCodes.ErrFailedxDelta;
                                                    // xdelta runs only when the manager allows it for
                                                    // this file; otherwise the result is set to
                                                    // ErrStartNewVersion, so the file is sent as a new
                                                    // base below.
                                                    if (_BlManager.IsUseXdeltaOnFile(fsiFile.FullName) == BlockLevelManager.BlockLevelError.Success)
                                                    {
                                                        vSendXDeltaOPorogress(fsiFile.FullName);
                                                        result = _BlManager.DoxDelta(fsiFile.FullName, out sxDeltafilePath, sVssPath);
                                                    }
                                                    else
                                                    {
                                                        result = xdeltaManager.ErrorCodes.ErrStartNewVersion;
                                                    }
                                                    if (result == xdeltaManager.ErrorCodes.SuccessDeltaCreated)
                                                    {
                                                        //we need to nclude base file hash and .zxd extension with the name since base is present in zxd file
                                                        string sDestinationDeltaFilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(sxDeltafilePath) + Path.GetExtension(fsiFile.FullName));
                                                        FileSystemInfo fileSystemInfo = new FileInfo(sxDeltafilePath);
                                                        CompressorFileInfo fInfo = new CompressorFileInfo();
                                                        fInfo.SourceFileInfo = fileSystemInfo;
                                                        fInfo.sOriginalFilePath = fsiFile.FullName;
                                                        fInfo.bIsBlockLevel = true;
                                                        fInfo.bIsBlockSource = false;
                                                        fInfo.sCustomExtension = ".zxd";
                                                        fInfo.bUseThisFileCost = true;
                                                        fInfo.nFileCost = ((FileInfo)fileSystemInfo).Length;
                                                        _ICompressorBackupPlugin.vProcessFile(fInfo, sDestinationDeltaFilePath, true,
                                                                                        out bIsFileSkipped, _ColdStorageVal, false);
                                                        if (bIsFileSkipped)
                                                        {
                                                            File.Delete(sDestinationDeltaFilePath);
                                                        }

                                                    }
                                                    else if (result == xdeltaManager.ErrorCodes.ErrFailFindBase || result == xdeltaManager.ErrorCodes.ErrStartNewVersion)
                                                    {
                                                        string sCompressedFilePath = string.Empty;
                                                        string sOutputFilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(fsiFile.FullName).ToString());
                                                        string sOutputTempFilePath = String.Empty;
                                                        // The temporary target is the base-file path from
                                                        // xdeltaManager with its extension removed. The
                                                        // compressed base is written there first and then
                                                        // processed again into the cache.
                                                        sOutputTempFilePath = xdeltaManager.GetBaseFilePath(fsiFile.FullName);
                                                        sOutputTempFilePath = Path.Combine(Directory.GetParent(sOutputTempFilePath).FullName, Path.GetFileNameWithoutExtension(sOutputTempFilePath));

                                                        _BlManager.RemoveDeltaResidues(fsiFile.FullName, false);
                                                        #region Checking Free space on disk
                                                        // The cache drive needs room for the whole source
                                                        // file. With 1000 bytes free and a 1000-byte file
                                                        // the check fails and an exception is thrown. If
                                                        // free space cannot be read, the flag stays true and
                                                        // compression goes on; the out parameter of the next
                                                        // call then sets bIsFileSkipped.
                                                        bool bHasFreeSpace = true;
                                                        try
                                                        {
                                                            string cacheDrive = System.IO.Path.GetPathRoot(oSettings._DalvoniaPaths.BackupCacheDirectory);
                                                            DriveInfo driveInfo = new DriveInfo(cacheDrive);
                                                            long lFileSize = ((FileInfo)fsiFile).Length;
                                                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Root Directory: " + cacheDrive);
                                                            CommonTypes.CoreStaticMembers.ologger.LogToFile("File Size: " + lFileSize);
                                                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Free Space on Disk: " + driveInfo.AvailableFreeSpace);

                                                            if (driveInfo.AvailableFreeSpace <= lFileSize)
                                                            {
                                                                bHasFreeSpace = false;
                                                            }
                                                        }
                                                        catch (Exception)
                                                        {
                                                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to get free space for backup cache drive", GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_UPLOADING);
                                                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Current cache folder: " + oSettings._DalvoniaPaths.BackupCacheDirectory, GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_UPLOADING);
                                                            bIsFileSkipped = true;
                                                        }
                                                        #endregion
                                                        if (bHasFreeSpace == false)
                                                        {
                                                            throw new Exception("Not enough free space available in cache drive to store base file");
                                                        }

                                                        // Two steps. The first call compresses the source,
                                                        // read from sVssPath, to the temporary base path and
                                                        // returns that file's path. Only when it is not
                                                        // skipped and returns a path does the second call
                                                        // turn it into the cache entry with metadata, so
                                                        // bIsFileSkipped reflects the last call made.
                                                        sCompressedFilePath = _ICompressorBackupPlugin.vProcessFile(fsiFile.FullName, sVssPath, sOutputTempFilePath
                                                                                                                                                , false, out bIsFileSkipped, _ColdStorageVal, true);
                                                        if (!bIsFileSkipped && !string.IsNullOrEmpty(sCompressedFilePath))
                                                        {
                                                            FileSystemInfo fileSystemInfo = new FileInfo(sCompressedFilePath);
                                                            CompressorFileInfo fInfo = new CompressorFileInfo();
                                                            fInfo.SourceFileInfo = fileSystemInfo;
                                                            fInfo.sOriginalFilePath = fsiFile.FullName;
                                                            fInfo.bIsBlockLevel = true;
                                                            fInfo.bIsBlockSource = true;
                                                            _ICompressorBackupPlugin.vProcessFile(fInfo,
                                                                                                sDestinationPath: sOutputFilePath,
                                                                                               bGenerateMetaData: true,
                                                                                               bAborted: out bIsFileSkipped,
                                                                                               CSVal: _ColdStorageVal
                                                                                               ,
                                                                                               bCopyOnly: false);
                                                        }
                                                        if (bIsFileSkipped)
                                                        {
                                                            //delete remaining delta residues, because of interruptions
                                                            _BlManager.RemoveDeltaResidues(fsiFile.FullName, false);
                                                            System.IO.File.Delete(sOutputFilePath);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        throw new Exception("Differential backup failed for file: " + fsiFile.FullName);
                                                    }

                                                }

                                                // Marked Processed only when no step reported a
                                                // skip; a skipped block-level file keeps its status.
                                                if (!bIsFileSkipped)
                                                {
                                                    bqiFetchedItem.enumFileStatus = BackupItemStatus.Processed;
                                                }
                                            }
                                            else
                                            {
                                                // Files with no block-level rule are hashed straight
                                                // from sVssPath, with an empty destination and the
                                                // cold-storage validator passed along.
                                                _IHashGeneratorPlugin.vProcessFile(fsiFile.FullName, sVssPath, string.Empty, false, out bIsFileSkipped, _ColdStorageVal);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any failure in the snapshot branch ends here,
                                            // including the delta, signature and free-space
                                            // exceptions thrown above. It is logged and reported
                                            // through the completion handler with
                                            // SERVERERROR_HASHCALCFAILED, and the pass then goes
                                            // on to the counting step below.
                                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to calculate File hash from VSS path", GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_UPLOADING);
                                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_UPLOADING);
                                            _IHashGeneratorPlugin_FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.SERVERERROR_HASHCALCFAILED, true);
                                        }
                                    }
                                    else
                                    {
                                        // Live-file branch: the same paths as above, but no
                                        // snapshot path is passed (null to DoRsync and DoxDelta),
                                        // and xdelta runs without the IsUseXdeltaOnFile check.
                                        try
                                        {
                                            if (bForcexDelta)
                                            {
                                                BlockLevelManager.BlockLevelType enumBlockType = BlockLevelManager.GetBlockLevelType(fsiFile.FullName);
                                                if (enumBlockType == BlockLevelManager.BlockLevelType.Rsync)
                                                {
                                                    vSendXDeltaOPorogress(fsiFile.FullName);
                                                    ulong hash = HashGenerator.sComputeHashForString(fsiFile.FullName);
                                                    bool bIsPresent = false;
                                                    if (CommonTypes.CoreStaticMembers.oVersioningManager != null)
                                                    {
                                                        bIsPresent = CommonTypes.CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(hash);
                                                        if (bIsPresent)
                                                        {
                                                            var item = CommonTypes.CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[hash];
                                                            //if not orignal upload then no need to refetch signature
                                                            if ((item.m_flags & (int)FileFlags.FlagsNumbers.RSyncDelta) != (int)FileFlags.FlagsNumbers.RSyncDelta &&
                                                                    File.Exists(RSyncManager.GetSignatureFilePath(fsiFile.FullName))
                                                               )
                                                            {
                                                                bIsPresent = false;
                                                            }
                                                        }
                                                    }
                                                    if (File.Exists(RSyncManager.GetSignatureFilePath(fsiFile.FullName)) &&
                                                        bIsPresent)
                                                    {
                                                        String sDeltafilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(fsiFile.FullName).ToString());
                                                        sDeltafilePath += ".zxd";
                                                        //delete remaining delta residues, because of previous interruptions
                                                        _rsManager.RemoveDeltaResidues(fsiFile.FullName, true);
                                                        String sDeltaFilePath = string.Empty;
                                                        //create a normal delta file
                                                        RSyncManager.ErrorCodes result = _rsManager.DoRsync(fsiFile.FullName, out sDeltaFilePath, null);

                                                        unsafe
                                                        {
                                                            if (result != RSyncManager.ErrorCodes.SuccessDeltaCreated
                                                                || string.IsNullOrEmpty(sDeltaFilePath)
                                                                || !File.Exists(sDeltaFilePath)
                                                                )
                                                            {
                                                                //delete remaining delta residues, because of interruptions
                                                                _rsManager.RemoveDeltaResidues(fsiFile.FullName, true);
                                                                throw new Exception(string.Format("creating delta for file: \"{0}\" failed with error: {1}", fsiFile.FullName, result.ToString()));
                                                            }
                                                        }
                                                        //file containing delta
                                                        FileSystemInfo fileSystemInfo = new FileInfo(sDeltaFilePath);
                                                        CompressorFileInfo fInfo = new CompressorFileInfo()
                                                        {
                                                            SourceFileInfo = fileSystemInfo,
                                                            sOriginalFilePath = fsiFile.FullName,
                                                            bIsBlockLevel = true,
                                                            bIsBlockLevelRSync = true,
                                                            bIsBlockSource = false,
                                                            bUseThisFileCost = true,
                                                            nFileCost = ((FileInfo)fileSystemInfo).Length
                                                        };
                                                        _ICompressorBackupPlugin.vProcessFile(fInfo, sDeltafilePath, true,
                                                                                        out bIsFileSkipped, _ColdStorageVal, false);
                                                        if (bIsFileSkipped)
                                                        {
                                                            //delete remaining delta residues, because of interruptions
                                                            _rsManager.RemoveDeltaResidues(fsiFile.FullName, false);
                                                            System.IO.File.Delete(sDeltafilePath);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        String sOutputFilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(fsiFile.FullName).ToString());
                                                        //delete remaining delta residues, because of previous interruptions
                                                        _rsManager.RemoveDeltaResidues(fsiFile.FullName, false);
                                                        String sDeltaFilePath = string.Empty;
                                                        RSyncManager.ErrorCodes result = _rsManager.DoRsync(fsiFile.FullName, out sDeltaFilePath, null);

                                                        unsafe
                                                        {
                                                            if (result != RSyncManager.ErrorCodes.SuccessSignatureCreated
                                                                || string.IsNullOrEmpty(sDeltaFilePath)
                                                                || !File.Exists(sDeltaFilePath)
                                                                )
                                                            {
                                                                //delete remaining delta residues, because of interruptions
                                                                _rsManager.RemoveDeltaResidues(fsiFile.FullName, false);
                                                                throw new Exception(string.Format("creating signature for file: \"{0}\" failed with error: {1}", fsiFile.FullName, result.ToString()));
                                                            }
                                                        }

                                                        FileSystemInfo fileSystemInfo = new FileInfo(fsiFile.FullName);
                                                        CompressorFileInfo fInfo = new CompressorFileInfo()
                                                        {
                                                            SourceFileInfo = fileSystemInfo,
                                                            sOriginalFilePath = fsiFile.FullName,
                                                            bIsBlockLevel = true,
                                                            bIsBlockLevelRSync = true,
                                                            bIsBlockSource = true,
                                                            bUseThisFileCost = false
                                                        };
                                                        _ICompressorBackupPlugin.vProcessFile(fInfo, sOutputFilePath, true,
                                                                                        out bIsFileSkipped, _ColdStorageVal, false);
                                                        if (bIsFileSkipped)
                                                        {
                                                            //delete remaining delta residues, because of interruptions
                                                            _rsManager.RemoveDeltaResidues(fsiFile.FullName, false);
                                                            System.IO.File.Delete(sOutputFilePath);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    string sxDeltafilePath = string.Empty;
                                                    vSendXDeltaOPorogress(fsiFile.FullName);
                                                    xdeltaManager.ErrorCodes result = _BlManager.DoxDelta(fsiFile.FullName, out sxDeltafilePath, null);
                                                    if (result == xdeltaManager.ErrorCodes.SuccessDeltaCreated)
                                                    {
                                                        //we need to nclude base file hash and .zxd extension with the name since base is present in zxd file
                                                        string sDestinationDeltaFilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(sxDeltafilePath) + Path.GetExtension(fsiFile.FullName));

                                                        FileSystemInfo fileSystemInfo = new FileInfo(sxDeltafilePath);
                                                        CompressorFileInfo fInfo = new CompressorFileInfo();
                                                        fInfo.SourceFileInfo = fileSystemInfo;
                                                        fInfo.sOriginalFilePath = fsiFile.FullName;
                                                        fInfo.bIsBlockLevel = true;
                                                        fInfo.bIsBlockSource = false;
                                                        fInfo.sCustomExtension = ".zxd";
                                                        fInfo.bUseThisFileCost = true;
                                                        fInfo.nFileCost = ((FileInfo)fileSystemInfo).Length;
                                                        _ICompressorBackupPlugin.vProcessFile(fInfo, sDestinationDeltaFilePath, true,
                                                                                        out bIsFileSkipped, _ColdStorageVal, false);
                                                        if (bIsFileSkipped)
                                                        {
                                                            //delete remaining delta residues, because of interruptions
                                                            _BlManager.RemoveDeltaResidues(fsiFile.FullName, true);
                                                            File.Delete(sDestinationDeltaFilePath);
                                                        }

                                                    }
                                                    else if (result == xdeltaManager.ErrorCodes.ErrFailFindBase || result == xdeltaManager.ErrorCodes.ErrStartNewVersion)
                                                    {
                                                        // Unlike the snapshot branch, the base's cache name
                                                        // here keeps the source's extension after the path
                                                        // hash.
                                                        String sOutputFilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory,
                                                            HashGenerator.sComputeHashForString(fsiFile.FullName) + Path.GetExtension(fsiFile.FullName));

                                                        String sOutputTempFilePath = xdeltaManager.GetBaseFilePath(fsiFile.FullName);
                                                        sOutputTempFilePath = Path.Combine(Directory.GetParent(sOutputTempFilePath).FullName, Path.GetFileNameWithoutExtension(sOutputTempFilePath));

                                                        _BlManager.RemoveDeltaResidues(fsiFile.FullName, false);

                                                        String sCompressedFilePath = string.Empty;
                                                        // With CES off, the compressor gets the
                                                        // FileSystemInfo itself; with it on, the path
                                                        // overload is used, with the live path given as both
                                                        // source and volume path.
                                                        bool bCes = Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
                                                        if (!bCes)
                                                        {
                                                            sCompressedFilePath = _ICompressorBackupPlugin.vProcessFile(fsiFile, sOutputTempFilePath
                                                                                  , false, out bIsFileSkipped, _ColdStorageVal, true);
                                                        }
                                                        else
                                                        {
                                                            sCompressedFilePath = _ICompressorBackupPlugin.vProcessFile(fsiFile.FullName
                                                                                                                              , fsiFile.FullName, sOutputTempFilePath
                                                                                                                              , false, out bIsFileSkipped, _ColdStorageVal, true);
                                                        }

                                                        if (!bIsFileSkipped && !string.IsNullOrEmpty(sCompressedFilePath))
                                                        {
                                                            FileSystemInfo fileSystemInfo = new FileInfo(sCompressedFilePath);
                                                            CompressorFileInfo fInfo = new CompressorFileInfo();
                                                            fInfo.SourceFileInfo = fileSystemInfo;
                                                            fInfo.sOriginalFilePath = fsiFile.FullName;
                                                            fInfo.bIsBlockLevel = true;
                                                            fInfo.bIsBlockSource = true;
                                                            _ICompressorBackupPlugin.vProcessFile(fInfo,
                                                                                                sDestinationPath: sOutputFilePath,
                                                                                               bGenerateMetaData: true,
                                                                                               bAborted: out bIsFileSkipped,
                                                                                               CSVal: _ColdStorageVal,
                                                                                               bCopyOnly: false);
                                                        }
                                                        if (bIsFileSkipped)
                                                        {
                                                            //delete remaining delta residues, because of interruptions
                                                            _BlManager.RemoveDeltaResidues(fsiFile.FullName, false);
                                                            System.IO.File.Delete(sOutputFilePath);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        throw new Exception("Differential backup failed for file: " + fsiFile.FullName);
                                                    }

                                                }

                                                if (!bIsFileSkipped)
                                                {
                                                    bqiFetchedItem.enumFileStatus = BackupItemStatus.Processed;
                                                }
                                            }
                                            else
                                            {
                                                // Non-block-level live files are hashed from the
                                                // FileSystemInfo itself, with an empty destination.
                                                _IHashGeneratorPlugin.vProcessFile(fsiFile, string.Empty, false, out bIsFileSkipped, _ColdStorageVal);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Failures in the live branch are handled the same way
                                            // as in the snapshot branch: logged and reported with
                                            // SERVERERROR_HASHCALCFAILED.
                                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to calculate File hash", GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_UPLOADING);
                                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_UPLOADING);
                                            _IHashGeneratorPlugin_FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.SERVERERROR_HASHCALCFAILED, true);
                                        }
                                    }

                                    // Only files not skipped are counted and throttled. The
                                    // semaphore wait blocks while no slot is free. If
                                    // bBackupCachelimitReached(true) reports the limit, the worker
                                    // also waits on eventCahcelimitReached before marking the item
                                    // Processed.
                                    if (!bIsFileSkipped)
                                    {
                                        this.nConsumedFilesCount++;
                                        oDeDupTempLimitSemaphore.WaitOne();
                                        if (bBackupCachelimitReached(true))
                                        {
                                            CommonTypes.CoreStaticMembers.ologger.LogToFile(@"Backup Cache limit Reached ... waiting for empty the cache by Uploader ", GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_MISC);
                                            eventCahcelimitReached.WaitOne();
                                            CommonTypes.CoreStaticMembers.ologger.LogToFile(@"Backup Cache limit Reached ... continue Backup", GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_MISC);
                                        }

                                        bqiFetchedItem.enumFileStatus = BackupItemStatus.Processed;
                                    }
                                }
                            }
                            else
                            {
                                // Reached when the fetch gave no file. Pending .gsxml files in the
                                // cache folder, and .gsxml or ._gsxml files in the DeDup temp
                                // folder, mean work is still queued, so the run cannot finish
                                // while any of these counts is above zero.
                                int nCachCount = new DirectoryInfo(CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath).GetFiles("*.gsxml").Length;
                                int nDeDupCount = new DirectoryInfo(CommonTypes.CoreStaticMembers.oSettings.DeDupTempFolderPath).GetFiles("*.gsxml").Length;
                                int nDeDupCount_gsml = new DirectoryInfo(CommonTypes.CoreStaticMembers.oSettings.DeDupTempFolderPath).GetFiles("*._gsxml").Length;
                                int nCountFile = new DirectoryInfo(CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath).GetFiles("*.*").Length;

                                bool bPendingResidues = false;
                                // Finished only if none of those files remain, the list limit is
                                // not reached, and one of these holds: the list is empty, files
                                // wait in DicSkippedFiles, or the last item was skipped. Example:
                                // counts 0, 0, 0, list count 0 and limit false give true. One
                                // .gsxml in the cache gives false, and the outer loop sleeps one
                                // second and retries.
                                if (nCachCount == 0 && nDeDupCount == 0 && nDeDupCount_gsml == 0
                                               && ((m_backupList.GetCount() == 0
                                                  || DicSkippedFiles.Count > 0
                                                  || (bIsItemSkipped && m_backupList.GetCount() != 0))
                                                  && !m_backupList.bBackupListLimitReached)
                                    || bPendingResidues
                                    )
                                {
                                    // If population is still running, the worker reports
                                    // Scanning_After_Backup and sleeps one second instead of
                                    // ending the run; the break below then returns control to the
                                    // outer loop.
                                    if (!this.bPopulationFinished)
                                    {
                                        CommonTypes.CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes but still scanninng  ... bPopulationFinished  :" + bPopulationFinished, GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_MISC);
                                        bProcessingStarted = false;
                                        vSendGenericUIProgress(BackupProgressState.Scanning_After_Backup);
                                        System.Threading.Thread.Sleep(1000);
                                    }
                                    else
                                    {
                                        // Run complete: the flags show the worker as idle, pending
                                        // hybrid transactions are committed and the finish time is
                                        // taken.
                                        bBackupManagerFinished = true;
                                        bProcessingStarted = false;
                                        bRunBackupNow = false;

                                        CommonTypes.CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run ", GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_MISC);
                                        CommonTypes.CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nCachCount  :" + nCachCount, GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_MISC);
                                        CommonTypes.CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nDeDupCount :" + nDeDupCount, GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_MISC);
                                        CommonTypes.CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nDeDupCount_gsml :" + nDeDupCount_gsml, GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_MISC);
                                        CommonTypes.CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , BackupListCount  :" + m_backupList.GetCount(), GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_MISC);
                                        CommonTypes.CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , DicSkippedFiles.Count " + DicSkippedFiles.Count, GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_MISC);
                                        CommonTypes.CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , bPopulationFinished " + bPopulationFinished, GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_MISC);
                                        CommonTypes.CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , m_backupList.bBackupListLimitReached " + m_backupList.bBackupListLimitReached, GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_MISC);
                                        CheckCommitHybridTransactions();
                                        this.dtiBackupFinishTime = DateTime.Now;
                                        // With an interval set, the next run is the finish time
                                        // plus dSettingsInterval milliseconds; if that time has
                                        // already passed, it becomes now plus the interval.
                                        // Example: finish at 10:00 with a 60-minute interval gives
                                        // 11:00. Without an interval, the Windows task scheduler's
                                        // next run time is used.
                                        if (oSettings._Configurations.EnableBackupInterval)
                                        {
                                            this.dtiNextBackupTime = this.dtiBackupFinishTime.AddMilliseconds(this.dSettingsInterval);
                                            if (DateTime.Now > dtiNextBackupTime)
                                            {
                                                this.dtiNextBackupTime = DateTime.Now.AddMilliseconds(this.dSettingsInterval);
                                            }
                                        }
                                        else
                                        {
                                            this.dtiNextBackupTime = Scheduler.WindowsTaskScheduler.StartBackupInstance.dtiGetWindowsSchedulerNextRun();
                                        }
                                        AbortVSS();
                                        // The snapshot is disposed and the handler detached, then
                                        // a fresh instance is fetched and the handler attached
                                        // again, so the next run starts with a new snapshot and
                                        // exactly one attached handler.
                                        lock (VssInstanceLock)
                                        {
                                            //Setup new vss.. solves the memory issue but may cause concerns about vss timeout
                                            //Release Generated Vss snapshot, as there is no other file pending
                                            if (_VSSManager != null)
                                            {
                                                _VSSManager.DisposeSnapshot();
                                                _VSSManager.CreatingVssSnapshtEvent -= new VSSManager.VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
                                                _VSSManager = null;
                                                _VSSManager = VSSManager.VSSSnapshotManager.GetInstance();
                                                _VSSManager.SetLog(CommonTypes.CoreStaticMembers.ologger);
                                                _VSSManager.CreatingVssSnapshtEvent += new VSSManager.VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
                                            }
                                        }
                                        vSaveLastBackupDate();
                                        bScanningStarted = false;
                                        this.bBackupManagerWaiting = true;
                                        CommonTypes.CoreStaticMembers.oIconOverlayhandler.vSaveOverLayStateToDisk();
                                        vSendGenericUIProgress(BackupProgressState.Scanning);
                                        // Waits in one-second slices so AbortSpeedCalculation runs
                                        // on each timeout while idle; the loop ends only when
                                        // eventRunBackupNow is signaled.
                                        while (!eventRunBackupNow.WaitOne(1000))
                                        {
                                            AbortSpeedCalculation();
                                        } //wait here until run backup now event is set. Event will be set if user hits the backup button.
                                        vSendGenericUIProgress(BackupProgressState.Preparing);
                                        bBackupManagerWaiting = false;
                                        // Files set aside in DicSkippedFiles during the run are
                                        // put back on the main list before the next run's fetches.
                                        vAddSkippedFilesToMainBackupList();
                                    }
                                }
                                // An empty fetch always ends the inner loop here. Since fsiFile is
                                // null, the outer loop commits hybrid transactions, sleeps one
                                // second and fetches again.
                                break;
                            }

                            if (bBackupManagerPaused)
                            {
                                // A file skipped while paused goes round the inner loop again,
                                // which re-reads the item at the list's cursor.
                                if (bIsFileSkipped)
                                {
                                    continue;
                                }
                            }
                            // Normal end of a file pass; with a non-null fsiFile, the outer loop
                            // goes straight on to the next fetch.
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Exceptions outside the per-file catches, for example from thumbnail
                            // generation or the VSS decision, land here. The file is removed from
                            // the list and stored in DicSkippedFiles under its lower-cased path
                            // with NotProcessed, replacing any earlier entry for that path.
                            CommonTypes.CoreStaticMembers.ologger.LogException("BackpManager --- DoBackup Exception :: ", ex);
                            if (fsiFile != null && m_backupList != null)
                            {
                                m_backupList.RemoveEntry(fsiFile);
                                DicSkippedFiles[fsiFile.FullName.ToLower()] = new BackupItem(new FileInfo(fsiFile.FullName), BackupItemStatus.NotProcessed);
                            }
                            break;
                        }
                    }

                    // A non-null fsiFile means an item was handled, so the next fetch follows at
                    // once; only an empty fetch leads to the commit and the one-second sleep.
                    if (fsiFile != null && !bBackupManagerAborted)
                    {
                        continue;
                    }
                    CheckCommitHybridTransactions();
                    System.Threading.Thread.Sleep(1000);
                }
                // Reached only after an abort ends the outer loop; pending hybrid transactions are
                // committed one last time.
                CheckCommitHybridTransactions();
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("BackpManager --- DoBackup Exception :: " + ex.Message, GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_UPLOADING);
                // Errors that escape the loops stop the worker and raise
                // BackupManagerErrorOcurredEvent with CLIENTERROR_BACKUPFAILED; the cleanup below
                // still runs after it.
                BackupManagerErrorOcurredEvent(DalvoniaErrorCodes.CLIENTERROR_BACKUPFAILED, ex.Message);
            }
            CommonTypes.CoreStaticMembers.ologger.LogToFile("BackpManager --- DoBackup END :: ", GenieLog.LogActionStatus.Successful, GenieLog.LogActionType.ACTIONTYPE_MISC);
            AbortSpeedCalculation();
            // On exit the snapshot is released and the handler removed; the manager object is
            // kept for the next call, which attaches the handler again.
            AbortVSS();
            lock (VssInstanceLock)
            {
                if (_VSSManager != null)
                {
                    _VSSManager.DisposeSnapshot();
                    _VSSManager.CreatingVssSnapshtEvent -= new VSSManager.VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
                }
            }
        }//end of DoBackup()

        #endregion
    }

}
