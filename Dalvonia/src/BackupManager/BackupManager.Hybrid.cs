/*
 * Handles what happens after files are uploaded and keeps a local "hybrid" copy of backed-up files
 * in a separate folder. When an upload batch finishes, each successful file is removed from the
 * backup list, recorded in the versioning manager, counted against the cache, copied to the hybrid
 * folder through ApplyHybridBackup and cleared of delta leftovers; each failed file is queued for
 * another try. StartHybridReIndex stops the backup and runs ReIndexHybridBackup, which compares
 * versioning records with the hybrid folder and copies what is missing, newest first, reporting
 * throttled progress. The same partial class also passes upload-handler errors and progress on to
 * its own events, saves and loads the last backup time as XML, and reads fields from GSXml sidecar
 * files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Xml;
using System.Diagnostics;
using LanreNor;
using Dalvonia.CommonTypes;
using GenieLog;
using Dalvonia.HybridBackup;
using Dalvonia.DeltaManagers;
using Dalvonia.xDeltaManager;
using System.Net.NetworkInformation;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {

#region Backup Delegates

        /// <summary>
        /// Called with two parallel arrays: filesName[i] is reported with errorCode[i], so
        /// errorCode must be at least as long as filesName. Each success updates the backup list,
        /// versioning, progress and cache counters, then the hybrid copy and delta cleanup. A
        /// failure either resets the entry (HASH_Exists) or puts the file in DicSkippedFiles.
        /// </summary>
        void oUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile(" ENTER oUploadOnlineHandler_UploadFilesCompleteEvent :", LogActionStatus.Debug, LogActionType.FileOnly);
            for (int i = 0; i < filesName.Length; i++)
            {
                // Checked before each file, so an abort during a batch leaves the rest of the
                // batch unprocessed and skips the EXIT log line.
                if (bBackupManagerAborted)
                {
                    return;
                }
                // The upload handler returns names in base64. Every later lookup (backup list,
                // versioning, skip list, delta managers) uses the decoded path.
                String sFileName = sDecodeFrom64(filesName[i].sFileName);
                if (errorCode[i] == DalvoniaErrorCodes.Success)
                {
                    // Blocks until eventWaitForBulkProcessing is signalled, so the entry is not
                    // removed from m_backupList while a bulk operation on the list is running.
                    m_backupList.eventWaitForBulkProcessing.WaitOne();
                    m_backupList.RemoveEntry(new FileInfo(sFileName));

                    #region Add Versioning Support

                    // nFileFlags is a bit set. The three booleans below test single bits, so a
                    // file can be block-level and a block source at the same time.
                    long nFileType = filesName[i].nFileFlags;
                    // The BlockLevel, BlockSource and RSyncDelta flags are read here.
                    // ApplyHybridBackup and ReIndexHybridBackup test the same masks, so
                    // change them together.
                    bool IsBlockLevel = ((nFileType & (int)FileFlags.FlagsNumbers.BlockLevel) ==(int)FileFlags.FlagsNumbers.BlockLevel);
                    bool IsBlockSource = ((nFileType & (int)FileFlags.FlagsNumbers.BlockSource) == (int)FileFlags.FlagsNumbers.BlockSource);
                    bool IsRSyncDelta = ((nFileType & (int)FileFlags.FlagsNumbers.RSyncDelta) == (int)FileFlags.FlagsNumbers.RSyncDelta) ;

                    // The versioning record stores the modification time as UTC (the value is a
                    // FILETIME), along with size and the raw flags. ShouldFileBeReIndexedInHybrid
                    // later compares the file on disk with these stored values.
                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        CoreStaticMembers.oVersioningManager.AddItem(sFileName, DateTime.FromFileTimeUtc(filesName[i].lModificationDate), filesName[i].lFileSize, filesName[i].nFileFlags);
                        CoreStaticMembers.ologger.LogToFile(" Upload Succeded :" + sFileName + "   ErrorCode : " + errorCode[i], LogActionStatus.Debug, LogActionType.FileOnly);
                    }
                    else
                    {
                        // Personally I don't think this error would ever happen, but just in case:
                        CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");

                    }
                    #endregion
                    // Overall progress is files finished this run divided by files found by the
                    // populator. For example, 3 of 4 gives 75. Reaching exactly 100 resets both
                    // counters so the next run starts from zero.
                    nUploadedCountPerBackupRun++;
                    if (oFilesPopulator.nPopulatedCount > 0)
                    {
                        dTotalProgress = ((double)nUploadedCountPerBackupRun / oFilesPopulator.nPopulatedCount) * 100;
                        if (dTotalProgress == 100)
                        {
                            nUploadedCountPerBackupRun = 0;
                            oFilesPopulator.nPopulatedCount = 0;
                        }
                    }
                    try
                    {
                        // The cache byte count goes down only when an encryption password is set;
                        // the file count goes down in every case. Interlocked is used because
                        // these counters are shared with other threads, and any exception here is
                        // swallowed so the file is still processed.
                        if (!String.IsNullOrEmpty(Settings.GetInstance()._OnlineSettings.EncryptionPassword))
                        {
                            Interlocked.Add(ref lBackupCacheSize, -filesName[i].lFileSize);
                        }
                        // The clamp is done after the subtraction, so another thread can briefly
                        // see a negative value before it is reset to 0.
                        if (lBackupCacheSize < 0)
                            Interlocked.Exchange(ref lBackupCacheSize, 0L);
                        Interlocked.Decrement(ref nBackupCacheFilesCount);

                    }
                    catch
                    {
                        ;
                    }
                    // When the cache is back under its limit, eventCahcelimitReached is set so
                    // anything waiting for cache room can continue.
                    if (!bBackupCachelimitReached(false))
                    {
                        eventCahcelimitReached.Set();
                    }

                    // isCached is true here: ApplyHybridBackup runs only if info.sCachePath still
                    // exists, and it deletes the cached file and its ".GSXml" sidecar when it is
                    // done.
                    if (Settings.GetInstance()._Configurations.EnbaleHybridBackup)
                    {
                        ApplyHybridBackup(filesName[i], sFileName, true);
                    }


                    // Delta residues are cleared only for block-level files that are not block
                    // sources. RSync deltas go through RSyncManager and all others through
                    // xdeltaManager.
                    if (IsBlockLevel && !IsBlockSource)
                    {
                        // REMOVE CACHE HABALE BASE DELTA FILE
                        if (IsRSyncDelta)
                        {
                            RSyncManager rsyncMgr =new RSyncManager();
                            rsyncMgr.RemoveDeltaResidues(sFileName, true);
                        }
                        else
                        {
                            xdeltaManager xDeltaMgr = new xdeltaManager();
                            xDeltaMgr.RemoveDeltaResidues(sFileName, true);
                        }
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile(" Upload Failed :" + sFileName + "   ErrorCode : " + errorCode[i], LogActionStatus.Debug, LogActionType.FileOnly);
                    // The cast value is the code the inline comment calls HASH_Exists. For that
                    // code the entry stays in the backup list and is set back to NotProcessed
                    // instead of going to the skip list.
                    if (errorCode[i] == (DalvoniaErrorCodes)4034)//HASH_Exists
                    {
                        m_backupList.GetEntry(sFileName).enumFileStatus = BackupItemStatus.NotProcessed;
                    }
                    else
                        if (!DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                        {
                            CoreStaticMembers.ologger.LogToFile(" try Adding to SkipList File ::: " + sFileName, LogActionStatus.Debug, LogActionType.FileOnly);
                            // Skip-list keys are lower-cased paths, so two paths that differ only
                            // by letter case count as one. A file that is no longer on disk is
                            // dropped from the backup list instead of being queued for another
                            // try.
                            if (File.Exists(sFileName))
                            {
                                DicSkippedFiles.Add(sFileName.ToLower(), new BackupItem(new FileInfo(sFileName), BackupItemStatus.NotProcessed));
                                CoreStaticMembers.ologger.LogToFile(" Sucess Adding to SkipList File ::: " + sFileName, LogActionStatus.Debug, LogActionType.FileOnly);
                            }
                            else
                            {
                                m_backupList.RemoveEntry(new FileInfo(sFileName));
                            }

                        }

                }
            }
            CoreStaticMembers.ologger.LogToFile(" EXIT oUploadOnlineHandler_UploadFilesCompleteEvent : ", LogActionStatus.Debug, LogActionType.FileOnly);
        }

        /// <summary>
        /// this function decide if backup needed
        /// </summary>
        public bool ShouldFileBeReIndexedInHybrid(VersioningInfo backedUpInfo, string originalLocation)
        {
            // Returns true only when the file still on disk is exactly the backed-up version: same
            // UTC last-write time and same length. For example, a record of 1000 bytes against a
            // disk file now 1200 bytes returns false, so re-indexing never copies a newer,
            // unversioned file.
            if (File.Exists(originalLocation))
            {
                System.IO.FileInfo originalFileInfo = new FileInfo(originalLocation);
                if (originalFileInfo.LastWriteTimeUtc == backedUpInfo.m_ModDate &&
                    originalFileInfo.Length == backedUpInfo.m_llSize)
                {
                    return true;
                }
            }
            return false;
        } 
        #endregion

#region Private Instance Methods
        /// <summary>
        /// Progress is weighted 80% by size and 20% by count. Example: half the bytes and a tenth
        /// of the files gives 40 + 2 = 42. The ratios use the _totalReindexSize and
        /// _totalReIndexCount fields; totalFiles and totalSize are only passed on to HybridReindexProgressEvent.
        /// </summary>
        private void ReindexProgress(long CountSoFar, long SizeSoFar,long totalFiles, long totalSize, bool force = false)
        {
            // Nothing is computed when no one subscribes. Either ratio is 0 when its total is
            // still 0, which is the case until ReIndexHybridBackup has finished counting.
            if (HybridReindexProgressEvent != null)
            {

                double percentageSizeRatio = _totalReindexSize > 0 ? (((double)SizeSoFar / _totalReindexSize) * 100.0) : 0;
                double percentageCountRatio = _totalReIndexCount > 0 ? (((double)CountSoFar / _totalReIndexCount) * 100) : 0;
                int percentage = (int)((percentageSizeRatio * 0.8f) + (percentageCountRatio * 0.2f)); //Size 80% ,and Count 20%

                // Any progress at all is shown as at least 1%. Anything above 100 is shown as 99;
                // exactly 100 passes through unchanged.
                if (percentage == 0 && (SizeSoFar > 0 || CountSoFar > 0))
                {
                    percentage = 1;
                }
                if (percentage > 100)
                {
                    percentage = 99;
                }
                //To limit progress sent "SEND IT ONLY EVERY HALF A SECOND" it will anyway copy the rest after
                if(force || lastReIndexProgressSent + new TimeSpan(0,0,0,0,500) < DateTime.Now || lastReIndexProgressSent == DateTime.MinValue)
                {
                    // BeginInvoke raises the event on a thread-pool thread, so the reindex loop
                    // does not wait for the UI. The timestamp is stored only when a report is
                    // actually sent.
                    HybridReindexProgressEvent.BeginInvoke(percentage, totalFiles, totalSize, null, null);
                    lastReIndexProgressSent = DateTime.Now;
                }
            }
        }

        private bool IsHybridReindexingAborted()
        {
            // WaitOne(0) checks the event without blocking. The result is false when no reindex
            // has created the event.
            return AbortHybridReIndexEvent != null ? AbortHybridReIndexEvent.WaitOne(0) : false;
        }

        public void AbortHybridReIndexing()
        {
            // Works only while StartHybridReIndex is running, because the event exists only
            // between its creation and StartHybridReIndex setting it back to null.
            if (AbortHybridReIndexEvent != null)
            {
                AbortHybridReIndexEvent.Set();
            }
        }

        /// <summary>
        /// Runs the reindex on the caller's thread. The abort event and the _bHybridReIndexStarted
        /// flag are set before it starts, so ApplyHybridBackup and AbortHybridReIndexing can tell a
        /// reindex from a normal backup.
        /// </summary>
        public void StartHybridReIndex()
        {
            CoreStaticMembers.ologger.LogToFile("Init Hybrid Re-Index");
            _bHybridReIndexStarted = true;
            // The progress totals and timestamp are reset here, so each reindex run reports from
            // 0%. lastReIndexProgressSent set to MinValue makes the first report go out at once.
            AbortHybridReIndexEvent = new ManualResetEvent(false);
            lastReIndexProgressSent = DateTime.MinValue;
            _totalReIndexCount = 0; //For Progress
            _totalReindexSize = 0; //For Progress
            _totalReindexSizeProcessed = 0; //For Progress
            _totalReindexCountProcessed = 0; //For Progress

            // ReIndexHybridBackup catches its own exceptions, so the cleanup lines after it run
            // even when the reindex fails.
            ReIndexHybridBackup();

            // Setting the event to null makes later calls to AbortHybridReIndexing and
            // IsHybridReindexingAborted do nothing.
            AbortHybridReIndexEvent = null;
            _bHybridReIndexStarted = false;
        }

        /// <summary>
        /// this function copy files from cache location to hybrid location excluding blockLevel files
        /// </summary>
        private void ReIndexHybridBackup()
        {
            try{
                
                CoreStaticMembers.ologger.LogToFile("Begin Hybrid Re-Index");
                // The filter manager must be ready before ApplyHybridBackup, which checks every
                // file against _hybridFiltersManager.
                InitializeHybridFiltersManager();
                // limitSizeinBytes is 0 when no limit is configured. It is compared only inside
                // the LimitHybridBackupSize checks, so 0 does not mean "no space".
                ulong limitSizeinBytes = 0;
                //get limit
                if(Settings.GetInstance()._Configurations.LimitHybridBackupSize)
                  {
                      // Convert the limit size in bytes
                      ulong GB = 1073741824;
                      // The setting is in gigabytes. For example, HybridSizeinGB = 2 gives 2 ×
                      // 1073741824 = 2147483648 bytes.
                      limitSizeinBytes = ((ulong)Settings.GetInstance()._Configurations.HybridSizeinGB * GB);
                  }

                CoreStaticMembers.ologger.LogToFile("Starting Cross-referencing backed up files with hybrid repo");
                //Hybrid will not run while backup is running
                Stop(true, false);
                ReindexProgress(0, 0, 0, 0);

                List<VersioningInfo> filesToReIndex = new List<VersioningInfo>();
                // First pass: decide which versioning records need copying and add their sizes to
                // _totalReindexSize. The second pass does the copying.
                foreach (var dbRecord in CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
                {
                    
                    string originalPath = dbRecord.Value.m_sItemFullPath;
                    int flags = (int)dbRecord.Value.m_flags;
                    bool isBlockLevel = false;
                    // For block-level records the BlockSource bit is added, so GetHybridPath gives
                    // the location of the base file's hybrid copy instead of the delta's.
                    if ((flags & (int)FileFlags.FlagsNumbers.BlockLevel) == (int)FileFlags.FlagsNumbers.BlockLevel)
                    {
                        flags |= (int)FileFlags.FlagsNumbers.BlockSource;
                        isBlockLevel = true;
                    }
                    string hybridPath = GetHybridPath(originalPath, flags);
                    if (File.Exists(hybridPath))
                    {
                        //file exists in hybrid
                        bool skipfile = false;
                        // An existing hybrid copy whose write time is the same as or later than
                        // the backed-up modification time is left alone. For block-level records,
                        // having the base copy in place is enough to skip.
                        if (File.GetLastWriteTimeUtc(hybridPath) >= dbRecord.Value.m_ModDate)
                        {
                            CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" already exists in Hybrid Repository in \"{1}\". And the hybrid version's modification date is either the same or newer than the one backed up... [Skipping File]", dbRecord.Value.m_sItemFullPath, hybridPath));
                            skipfile = true;
                        }

                        //block level should be always skipped
                        if (isBlockLevel)
                        {
                          CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" is a blockLevel file and the base file was found in the Hybrid repo at: \"{1}\"... [Skipping File]", dbRecord.Value.m_sItemFullPath, hybridPath));
                          skipfile = true;  
                        }

                        if (!skipfile)
                        {
                            // A copy with an older hybrid version is re-added only when the disk
                            // file still matches the versioning record, because the copy is read
                            // from disk.
                            if (ShouldFileBeReIndexedInHybrid(dbRecord.Value, originalPath))
                            {
                                filesToReIndex.Add(dbRecord.Value);
                                _totalReindexSize += dbRecord.Value.m_llSize;
                            }
                        }
                    }
                    else
                    {
                        // A block-level record with no hybrid copy is queued only if its base file
                        // is still in the local cache, because that cached base is what gets
                        // copied.
                        if (isBlockLevel)
                        {
                            //check if baseFile Exists on disk
                            string baseFilePath = xdeltaManager.GetBaseFilePath(originalPath);
                            //For block level version manager store the correct physical location of the file

                            if (File.Exists(baseFilePath))
                            {
                                filesToReIndex.Add(dbRecord.Value);
                                _totalReindexSize += dbRecord.Value.m_llSize;
                            }
                        }
                        else if (ShouldFileBeReIndexedInHybrid(dbRecord.Value, originalPath))
                        {
                            filesToReIndex.Add(dbRecord.Value);
                            _totalReindexSize += dbRecord.Value.m_llSize;
                            
                        }
                    }

                }

                // Sorted newest first, so when the size limit or free space runs out, the most
                // recent versions have already been copied.
                filesToReIndex.Sort(new VersioningInfo.CompareFilesByModDateDescending());
                //Now i have all the files needed to move.
                //Get Files on HybridDrive
                ulong hybridFolderSize = GetHybridFolderSize();
                CoreStaticMembers.ologger.LogToFile("Current Hybrid Folder Size: " + hybridFolderSize + " bytes");
                CoreStaticMembers.ologger.LogToFile("Hybrid Limit Size: " + limitSizeinBytes + " bytes");
                _totalReIndexCount = filesToReIndex.Count;
                CoreStaticMembers.ologger.LogToFile("Cross-referencing backed up files with hybrid repo completed");
                CoreStaticMembers.ologger.LogToFile("Begin copying non-referenced files");
                // With nothing to copy, a forced report sends 100% right away (both ratios are 100
                // when the totals are non-zero), and the method returns.
                if (filesToReIndex.Count == 0)
                {
                    CoreStaticMembers.ologger.LogToFile("Hybrid index is up to date, no files to move to repository --- Aborting");
                    ReindexProgress(_totalReIndexCount, _totalReindexSize, _totalReIndexCount, _totalReindexSize, true);
                    return;
                }
                foreach (var item in filesToReIndex)
                {
                    try
                    {
#region Hybrid Size limit check
                        // Free space is checked again before every file. Falling to or below this
                        // threshold stops the whole loop instead of skipping the one file.
                        ulong freeSpace = GetHybridDriveFreeSpace();
                        ulong maxFreeSpaceLimitAfterWhichHybridWillStop = 52428800;
                        if (freeSpace <= maxFreeSpaceLimitAfterWhichHybridWillStop)
                        {
                            CoreStaticMembers.ologger.LogError("Not enough space to re-index hybrid files");
                            break;
                        }
                        if(Settings.GetInstance()._Configurations.LimitHybridBackupSize)
                        {
                           
                            // A file that would reach or pass the limit is skipped, but smaller
                            // files later in the list can still fit. For example, 9.5 GB used + 1
                            // GB file against a 10 GB limit gives 10.5 ≥ 10, so the file is
                            // skipped.
                            ulong sizeAfterCopy = (hybridFolderSize + (ulong)item.m_llSize);
                            if (sizeAfterCopy >= limitSizeinBytes)
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("File Size: " + item.m_llSize));
                                CoreStaticMembers.ologger.LogToFile(string.Format("Current Size: " + hybridFolderSize));
                                CoreStaticMembers.ologger.LogToFile(string.Format("New Size after file copy: " + sizeAfterCopy));
                                CoreStaticMembers.ologger.LogToFile("File too big to move to hybrid: " + item.m_sItemFullPath);
                                continue;
                            }
                        }
#endregion
                        // The flags are worked out again as in the first pass, so the
                        // UploadedFileInfo given to ApplyHybridBackup has BlockSource set and
                        // resolves to the base file's hybrid path.
                        int flags = (int)item.m_flags;
                        bool isBlockLevel = false;
                        if ((flags & (int)FileFlags.FlagsNumbers.BlockLevel) == (int)FileFlags.FlagsNumbers.BlockLevel)
                        {
                            flags |= (int)FileFlags.FlagsNumbers.BlockSource;
                            isBlockLevel = true;
                        }

                        // Builds a record like the uploader's from the versioning data. sCachePath
                        // is empty because the call below passes isCached = false, which makes
                        // ApplyHybridBackup read from disk and skip the cache checks.
                        UploadedFileInfo uploadedFileInfo = new UploadedFileInfo()
                        {
                            lFileSize = item.m_llSize,
                            lModificationDate = item.m_ModDate.ToFileTimeUtc(),
                            nFileFlags = flags,
                            sCachePath = string.Empty,
                            sFileGUID = string.Empty,
                            sFileName = sEncodeTo64(item.m_sItemFullPath)
                        };
                        bool copy = true;
                        string cachedBlFile = string.Empty;
                        #region Check if sub files found
                        // For block-level items, the cached base file becomes the copy source. If
                        // it is gone, the item is logged, not copied, and still counted as
                        // processed.
                        if (isBlockLevel)
                        {
                            //check if baseFile Exists on disk
                            string baseFilePath = xdeltaManager.GetBaseFilePath(item.m_sItemFullPath);
                            //For block level version manager store the correct physical location of the file
                            
                            if (File.Exists(baseFilePath))
                            {
                                cachedBlFile = baseFilePath;
                            }
                            else
                            {
                                CoreStaticMembers.ologger.LogError("Base file could not be found in cache");
                                CoreStaticMembers.ologger.LogError("Original Path: " + item.m_sItemFullPath);
                                CoreStaticMembers.ologger.LogError("Base Path: " + baseFilePath);
                                copy = false;
                            }
                        }
                        #endregion
                        if (copy)
                        {
                            #region Copy
                            // Uses isCopyBLBase = isBlockLevel and purgeWhenNecessary = false, so
                            // room is never made by purging during a reindex. The returned
                            // destination path is checked for existence because it can be
                            // non-empty even when nothing was copied.
                            string hybridFile = ApplyHybridBackup(uploadedFileInfo, item.m_sItemFullPath, false, isBlockLevel, false, cachedBlFile);
                            if (!string.IsNullOrEmpty(hybridFile) && File.Exists(hybridFile) && Settings.GetInstance()._Configurations.LimitHybridBackupSize)
                            {
                                // Adds the size actually copied. If the total is now over the
                                // limit, the run stops, even though the file has already been
                                // copied.
                                hybridFolderSize += (ulong)new FileInfo(hybridFile).Length;
                                if (hybridFolderSize > limitSizeinBytes)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Hybrid limit reached");
                                    break;
                                }
                            }
                            #endregion
                        }
                        // Counted after every item that gets this far, whether it was copied or
                        // not, so the count part of the progress reaches its total; items skipped
                        // by the size limit are not counted.
                        _totalReindexCountProcessed++;
                        
                        ReindexProgress(_totalReindexCountProcessed, _totalReindexSizeProcessed, _totalReIndexCount, _totalReindexSize);
                    }
                    catch (Exception ex)
                    {
                        // One failed file is logged and the loop goes on with the next one.
                        CoreStaticMembers.ologger.LogException("Could not hybrid file: " + item.m_sItemFullPath ?? "", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
            finally
            {
                // The forced final report always uses the full totals, so subscribers see
                // completion whether the run finished, stopped early or failed.
                ReindexProgress( _totalReIndexCount, _totalReindexSize, _totalReIndexCount, _totalReindexSize,true);
            }
        }

        /// <summary>
        /// Copies one file into the hybrid folder and returns its hybrid destination path, or an
        /// empty string when the file is excluded, a thumbnail or the feature is disabled. When
        /// isCached is true, the cached upload file and its ".GSXml" sidecar are deleted afterwards
        /// whatever the outcome. purgeWhenNecessary is passed to AllowFileHybridBackup, and
        /// BLCacheFileLocation is used only when isCopyBLBase is set.
        /// </summary>
        public string ApplyHybridBackup(UploadedFileInfo info, string fullName, bool isCached,bool isCopyBLBase = false ,bool purgeWhenNecessary =true, String BLCacheFileLocation = "")
        {
            Settings settings = Settings.GetInstance();
            string hybridFilePath="";
            // A cached call needs its cache file to still exist. A call with isCached = false
            // (reindex) skips that test.
            if (settings._Configurations.EnbaleHybridBackup && (File.Exists(info.sCachePath) || !isCached))
            {
                #region Backup To Hybrid Drive
                bool hybridDriveConnected = false;
                if (!string.IsNullOrEmpty(settings._Configurations.HybridBackupFolder))
                {
                    try
                    {
                        // Creating the folder is also used as the connectivity check: if it
                        // throws, the drive is treated as disconnected and no copy is tried.
                        if (!Directory.Exists(settings._Configurations.HybridBackupFolder))
                            Directory.CreateDirectory(settings._Configurations.HybridBackupFolder);
                        hybridDriveConnected = true;
                    }
                    catch (Exception inner)
                    {
                        CoreStaticMembers.ologger.LogException("Failed creating hybrid repo.");
                        CoreStaticMembers.ologger.LogException("Reason: ",inner);
                        hybridDriveConnected = false;
                    }
                }

                try
                {
                    if (!string.IsNullOrEmpty(settings._Configurations.HybridBackupFolder) && !(hybridDriveConnected == false))
                    {
                        // The record id is a hash of the full path. It is later parsed with
                        // ulong.Parse, so HashGenerator's result must print as an unsigned
                        // integer.
                        string fileGuid = HashGenerator.sComputeHashForString(fullName).ToString();
                        FileFlags flags = new FileFlags((int)info.nFileFlags);
                        // Thumbnail uploads are never copied to the hybrid folder, and
                        // hybridFilePath stays empty for them.
                        bool isThumb = flags.IsSmallThumb || flags.IsLargeThumb;
                        if (!isThumb)
                        {
                            string FileName = sDecodeFrom64(info.sFileName);
                            hybridFilePath = GetHybridPath(FileName, (int)info.nFileFlags);
                            ulong copyFileSize = 0;

                            // Returning here still runs the finally block, so a cached file that
                            // is excluded by the user's rules is deleted just like a copied one.
                            if (!_hybridFiltersManager.IsFileIncludedInHybrid(FileName))
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" is excluded from hybrid backup due to user rules", FileName));
                                return string.Empty;
                            }

                            // The size is taken from the cached file when cached, otherwise from
                            // the file on disk. For block-level reindex items the "disk" path is
                            // the original location.
                            copyFileSize = (ulong)(isCached ? new FileInfo(info.sCachePath).Length : new FileInfo(FileName).Length);

                            bool mustReplace = false;
                            if (File.Exists(hybridFilePath))
                            {
                                ulong hybridFileSize = (ulong)new FileInfo(hybridFilePath).Length;
                                // If the existing hybrid copy is larger, the replacement cannot
                                // need more space, so the space check is skipped. Otherwise only
                                // the growth is requested: an existing 30 MB copy replaced by 50
                                // MB asks AllowFileHybridBackup for 20 MB, and that 20 MB is also
                                // the size stored by InsertHybridRecord.
                                if (hybridFileSize > copyFileSize)
                                {
                                    mustReplace = true;
                                }
                                else
                                {
                                    copyFileSize -= hybridFileSize;
                                }
                            }
                            // Destinations longer than 260 characters (the classic Windows
                            // MAX_PATH) are skipped with an error, but hybridFilePath is still
                            // returned.
                            if (!string.IsNullOrEmpty(hybridFilePath) && hybridFilePath.Length <= 260)
                            {
                                DateTime modDate = DateTime.FromFileTimeUtc(info.lModificationDate);
                                try
                                {
                                  if (mustReplace || AllowFileHybridBackup(copyFileSize, purgeWhenNecessary))
                                  {
                                      #region Backup Hybrid
                                      // Convert.ToBoolean on the masked long is true for any
                                      // non-zero result, so each flag reads as set whenever its
                                      // bit is present.
                                      bool isCompressed = Convert.ToBoolean(info.nFileFlags & (int)FileFlags.FlagsNumbers.Compressed);
                                      bool isEncrypt = Convert.ToBoolean(info.nFileFlags & (int)FileFlags.FlagsNumbers.Encrypted);
                                      bool isBlockLevel = Convert.ToBoolean(info.nFileFlags & (int)FileFlags.FlagsNumbers.BlockLevel);
                                      bool isBlockSource = Convert.ToBoolean(info.nFileFlags & (int)FileFlags.FlagsNumbers.BlockSource);
                                      bool IsRSyncDelta = Convert.ToBoolean(info.nFileFlags & (int)FileFlags.FlagsNumbers.RSyncDelta);


                                      CoreStaticMembers.ologger.LogToFile("\nHybrid File Info");
                                      CoreStaticMembers.ologger.LogToFile("######################################");
                                      CoreStaticMembers.ologger.LogToFile("Source: " + FileName);
                                      CoreStaticMembers.ologger.LogToFile("Destination: " + hybridFilePath);
                                      CoreStaticMembers.ologger.LogToFile("Flags: " + info.nFileFlags.ToString());
                                      CoreStaticMembers.ologger.LogToFile("Is Compressed: " + isCompressed.ToString());
                                      CoreStaticMembers.ologger.LogToFile("Is Encrypted: " + isEncrypt.ToString());
                                      CoreStaticMembers.ologger.LogToFile("######################################\n");
                                      // The password is passed on only for files flagged as
                                      // encrypted, so the hybrid copy is encrypted the same way as
                                      // the upload.
                                      string password = "";
                                      if (isEncrypt)
                                      {
                                          password = settings._OnlineSettings.EncryptionPassword;
                                      }
                                      // By default the copy source is the original path, not
                                      // info.sCachePath. On the upload path the cached file only
                                      // controls whether the method runs and how much space is
                                      // requested.
                                      string hybridPath = FileName;
                                      bool copy = true;
                                      // A block-level base copy reads from the cached base file.
                                      // RSync deltas are never copied this way.
                                      if (isCopyBLBase)
                                      {
                                          if (IsRSyncDelta)
                                          {
                                              copy = false;
                                          }
                                          else if (!String.IsNullOrEmpty(BLCacheFileLocation) && File.Exists(BLCacheFileLocation))
                                          {
                                              hybridPath = BLCacheFileLocation;
                                          }
                                          else
                                          {
                                              CoreStaticMembers.ologger.LogError("Could not find file: " + BLCacheFileLocation);
                                              copy = false;
                                          }
                                      }
                                      if (isBlockLevel)
                                      {
                                          // For RSync block-level files that are not block sources,
                                          // the rsync delta file becomes the source. Its existence
                                          // alone decides copy, overriding the value set above.
                                          if (IsRSyncDelta && !isBlockSource)
                                          {
                                              RSyncManager rsyncMgr = new RSyncManager();
                                              string deltaFilePath = rsyncMgr.GetDeltaFilePath(FileName);
                                              if (String.IsNullOrEmpty(deltaFilePath) || !File.Exists(deltaFilePath))
                                              {
                                                  copy = false;
                                              }
                                              else
                                              {
                                                  copy = true;
                                                  hybridPath = deltaFilePath;
                                              }
                                          }
                                          // An xdelta3 delta likewise: its copy (".zxd") is the delta, which
                                          // the restore applies to the base's copy.
                                          else if (!isBlockSource)
                                          {
                                              hybridPath = xdeltaManager.sGetDeltaFilePath(FileName);
                                              copy = File.Exists(hybridPath);
                                          }
                                      }
                                      // A hybrid record is inserted only when CopyHybridFileEx
                                      // reports success, so a failed copy leaves no database
                                      // entry.
                                      if (copy && CopyHybridFileEx(hybridPath, hybridFilePath, FileName, modDate, isCompressed, isEncrypt, password))
                                      {
                                          InsertHybridRecord(ulong.Parse(fileGuid), FileName, (int)info.nFileFlags, copyFileSize);
                                      }
                                      #endregion
                                  }
                              }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogError("Failed copying Hybrid file");
                                    CoreStaticMembers.ologger.LogException(ex.Message, ex);
                                }
                            }
                            else
                            {
                                CoreStaticMembers.ologger.LogError("Hybrid destination is longer than 260 characters, file will be skipped from hybrid backup");
                            }
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("No path specified for hybrid backup");
                    }
                    // Deletes the cache file once the copy path is finished. The finally block
                    // repeats the delete for early-return and exception paths; File.Delete does
                    // not throw for a file that no longer exists.
                    if (isCached)
                    {
                        try
                        {
                            File.Delete(info.sCachePath);
                            File.Delete(info.sCachePath + ".GSXml");
                        }
                        catch (Exception)
                        {
                            ;
                        }
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed taking file into hybrid backup");
                    CoreStaticMembers.ologger.LogException("File: " + fullName);
                    CoreStaticMembers.ologger.LogException("Reason: ",ex);
                }
                finally
                {
                    // During a reindex the abort event decides. Otherwise a backup abort or pause
                    // does. In either case any pending hybrid DB transactions are committed before
                    // disconnecting, and _hybridDB is set to null.
                    if ((_bHybridReIndexStarted && IsHybridReindexingAborted()) || 
                        ((bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted))
                    {
                        if (_hybridDB != null)
                        {
                            CoreStaticMembers.ologger.LogToFile("Abort/Pause backup detected. Committing Hybrid DB entries and disconnecting");
                            _hybridDB.ForceCommitTransactions(false);
                            _hybridDB.DisconnectDB();
                            _hybridDB = null;
                        }
                    }
                    if (isCached)
                    {
                        try
                        {
                            File.Delete(info.sCachePath);
                            File.Delete(info.sCachePath + ".GSXml");
                        }
                        catch (Exception)
                        {
                            ;
                        }
                    }
                }
                #endregion
            }

            // Empty when the feature is off, the cache file was missing, the file is a thumbnail
            // or excluded, or no folder is set. Otherwise it is the computed destination, whether
            // or not a copy happened.
            return hybridFilePath;
        }

        /// <summary>
        /// Exceptions thrown by the BackupManagerErrorOcurredEvent handler are logged here and never reach the upload handler.
        /// </summary>
        void oUploadOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                // With no subscribers Invoke throws a NullReferenceException, which the catch
                // below logs, so the upload handler is never interrupted.
                BackupManagerErrorOcurredEvent.Invoke(errorCode, sErrorMessage);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerError ... Ex.Message " + ex.Message, LogActionStatus.Error, LogActionType.ExceptionLogFile);
            }
        }

        void oUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
            try
            {
                // Forwards upload progress unchanged. As with errors, a missing or failing
                // subscriber only produces a log entry.
                BackupManagerProgressEvent.Invoke(oProgressInfo);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerActionProgress ... Ex.Message " + ex.Message, LogActionStatus.Error, LogActionType.ExceptionLogFile);
            }
        }
#endregion

#region Thumbnails Delegates

        /// <summary>
        /// The empty body means progress from the thumbnail upload handler is not passed on to
        /// BackupManagerProgressEvent.
        /// </summary>
        void oThumbsUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {

        }

        /// <summary>
        /// Only logs each thumbnail result. Thumbnails get no backup-list, versioning, cache or
        /// hybrid handling, unlike the main upload handler.
        /// </summary>
        void oThumbsUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile(" ENTER oThumbsUploadOnlineHandler_UploadFilesCompleteEvent : ", LogActionStatus.Debug, LogActionType.FileOnly);
            for (int i = 0; i < filesName.Length; i++)
            {
                String sFileName = sDecodeFrom64(filesName[i].sFileName);
                CoreStaticMembers.ologger.LogToFile(" Thumbs Files Upload .... File Name ::: " + sFileName + "  Error Code : " + errorCode[i], LogActionStatus.Debug, LogActionType.FileOnly);
            }
            CoreStaticMembers.ologger.LogToFile(" EXIT oThumbsUploadOnlineHandler_UploadFilesCompleteEvent : ", LogActionStatus.Debug, LogActionType.FileOnly);
        }

#endregion

#region CheckDeDup Delegates

        /// <summary>
        /// Only sets bDedupQueCompleteRecieved; the response XML is not read here.
        /// </summary>
        void oCheckDeDupOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile(" CheckDeDup Que Complete Rcecived ", LogActionStatus.Debug, LogActionType.FileOnly);
            bDedupQueCompleteRecieved = true;
        }

        /// <summary>
        /// Same forwarding as the upload error handler: errors from the dedup check go to
        /// BackupManagerErrorOcurredEvent, and exceptions from subscribers are logged.
        /// </summary>
        void oCheckDeDupOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                BackupManagerErrorOcurredEvent.Invoke(errorCode, sErrorMessage);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerError ... Ex.Message " + ex.Message, LogActionStatus.Error, LogActionType.ExceptionLogFile);
            }
        }
#endregion

        /// <summary>
        /// Writes
        /// &lt;BackupRun&gt;&lt;LastBackupDate&gt;…&lt;/LastBackupDate&gt;&lt;/BackupRun&gt;,
        /// replacing the file. The value is a FILETIME from ToFileTime, which vLoadBackupSettings
        /// reads back with FromFileTime.
        /// </summary>
        private void vSaveLastBackupDate()
        {
            try
            {
                // XmlWriter.Create overwrites an existing file, so only the latest finish time is
                // kept. Write errors are logged and the old file may be lost.
                using (XmlWriter writer = XmlWriter.Create(oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath))
                {
                    // Start the Xml
                    writer.WriteStartElement("BackupRun");

                    // LastBackupDate
                    writer.WriteElementString("LastBackupDate", dtiBackupFinishTime.ToFileTime().ToString());

                    // End the file
                    writer.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BakupManager---vSaveLastBackupDate Exc: " + ex.Message, LogActionStatus.Error, LogActionType.ExceptionLogFile);
            }
        }

        /// <summary>
        /// Restores dtiBackupFinishTime from the file written by vSaveLastBackupDate.
        /// </summary>
        private void vLoadBackupSettings()
        {
            try
            {
                if (File.Exists(oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    // XmlResolver is set to null before loading so external DTDs and entities are
                    // not resolved.
                    doc.Load(oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath);
                    // A missing LastBackupDate element makes Item(0) return null and throw here.
                    // The exception is logged and dtiBackupFinishTime keeps its previous value.
                    String sLastBackupDate = doc.GetElementsByTagName("LastBackupDate").Item(0).InnerText;
                    dtiBackupFinishTime = DateTime.FromFileTime(Convert.ToInt64(sLastBackupDate));
                }
                else
                {
                    // With no saved file, the last backup time is set to now.
                    dtiBackupFinishTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BakupManager---vLoadBackupSettings Exc: "+ex.Message, LogActionStatus.Error, LogActionType.ExceptionLogFile);
            }
        }

        /// <summary>
        /// Returns true only when the FileHash stored in the GSXml sidecar matches sNewHash. Any
        /// load or lookup failure returns false.
        /// </summary>
        bool bCompareFilesHashes(string sSourceGSXMLFilePath, string sNewHash)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(sSourceGSXMLFilePath);
                string sOriginalHash = doc.SelectSingleNode("OnlineApi/GSXml/FileHash").InnerText;
                // Only the stored hash is lower-cased, so sNewHash must already be lower-case to
                // match. For example, "ABC1" stored matches "abc1" but not "ABC1".
                return (sOriginalHash.ToLower() == sNewHash);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the CallbackPath text from a GSXml sidecar, or an empty string when the file
        /// cannot be loaded or the node is missing.
        /// </summary>
        string sGetFilePathFromGSXMl(string sSourceGSXMLFilePath)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(sSourceGSXMLFilePath);
                return doc.SelectSingleNode("OnlineApi/GSXml/CallbackPath").InnerText;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Starts a separate upload handler for thumbnails. Errors, speed reports and
        /// action-complete events go to the same handlers as the main upload, while progress and
        /// per-file completion go to the thumbnail handlers above. All handlers are attached before
        /// the request is sent.
        /// </summary>
        private void vUploadThumbs()
        {
            try
            {
                oThumbsUploadOnlineHandler = new Upload(true, false, "");
                oThumbsUploadOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oUploadOnlineHandler_OnlineHandlerActionComplete);
                oThumbsUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oUploadOnlineHandler_OnlineHandlerError);
                oThumbsUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oThumbsUploadOnlineHandler_OnlineHandlerActionProgress);
                oThumbsUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oThumbsUploadOnlineHandler_UploadFilesCompleteEvent);
                oThumbsUploadOnlineHandler.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(oUploadOnlineHandler_ReportSpeedEvent);
                oThumbsUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Upload instance ... Ex.Message " + ex.Message, LogActionStatus.Error, LogActionType.ExceptionLogFile);
            }
        }

        /// <summary>
        /// Sends a progress event that carries only a state, with no file or byte details.
        /// </summary>
        private void vSendGenericUIProgress(BackupProgressState enumState)
        {
            BackupProgressInfo oProgressInfo = new BackupProgressInfo();
            oProgressInfo.enumProgressState = enumState;
            // Unlike the handler wrappers above, an exception from BackupManagerProgressEvent is not caught here and
            // reaches the caller.
            BackupManagerProgressEvent.Invoke(oProgressInfo);
        }

        /// <summary>
        /// Puts every file in DicSkippedFiles back into the main backup list, unless versioning
        /// reports a manually watched file as not ready. The dictionary is not cleared here.
        /// </summary>
        private void vAddSkippedFilesToMainBackupList()
        {
            foreach (var itm in DicSkippedFiles.Values)
            {
                // The manual-watch check runs only for non-null files. An item with a null fsiFile
                // goes to the else branch and is passed to AddEntry as it is.
                if (itm.fsiFile != null && !CoreStaticMembers.oVersioningManager.bBackupManuallyWatchedFile((FileInfo)itm.fsiFile))
                {
                    CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} is under manual watch and is not ready for backup.. skip adding to backup list", itm.fsiFile.FullName));
                }
                else
                {
                    // The second argument to AddEntry is true for every skipped item added back.
                    m_backupList.AddEntry(itm.fsiFile,true);
                }
            }
        }


        /// <summary>
        /// Runs on a network availability change. bHandleNetworkConnection gets the first chance to
        /// handle it; if it returns true, nothing else happens.
        /// </summary>
        private void NetworkAvailabilityChanged(object sender, EventArgs e)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Network change Occured ", LogActionStatus.Debug, LogActionType.LogServerConnection);
                if (bHandleNetworkConnection(true))
                    return;
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    CoreStaticMembers.ologger.LogToFile("Network change Occured .... Network Connected ", LogActionStatus.Debug, LogActionType.LogServerConnection);
                    // Online handlers are resumed only when the network is back and the backup is
                    // not paused by the user. A change to disconnected only produces the first log
                    // line.
                    if (!bBackupManagerPaused)
                    {
                        vResumeOnlineHandlers(false);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
        }
    }

}
