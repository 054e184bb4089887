/*
 * Drives the download side of a restore: it asks the server which cold storage items are ready,
 * marks reported failures, and feeds ready or verified items to a DownloadHandler in batches.
 * SendColdStorageListCheckRequest lists completed cold storage items and starts
 * ColdStorageDownloadFeeder on its own thread for the new keys. DownloadFeeder walks the whole
 * restore list instead, and can use a recent local hybrid copy in place of a download. Both
 * feeders cut the work into batches of at most MAX_FILES_PER_DOWNLOAD downloads, run DoDownload on
 * a separate thread, and block on three handles: the batch countdown, _retryEvent and _abortEvent.
 * State is shared with the download callbacks through _currentDownloadBatchFinishedIDs under
 * DownloadFinishLock, _restoreNames, _downloadBatchEvent and the restore worker's item lists and
 * database.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Security;
using System.Windows.Forms;

using LanreNor;
using Dalvonia.CommonTypes;
namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Makes one listing request and picks the next step from its result: start a feeder thread
        /// for newly ready keys, abort the restore when the server has nothing more and the worker
        /// is idle, or re-arm the list timer. The handler's results are read right after
        /// vSendOnlineHandlerRequest returns, so the request finishes inside that call.
        /// </summary>
        void SendColdStorageListCheckRequest()
        {
            // List completed Cold Storage files
            CoreStaticMembers.ologger.LogToFile("Checking if any cold storage job has completed");

            Settings localSettings;
            localSettings = Settings.GetInstance();
            // Settings is a shared instance. It is reloaded with the account and machine taken
            // from the worker's machine info before each request, so the handler built below sees
            // the current account.
            localSettings.LoadOnlineSettings(_restoreWorker.GetMachineInfo().AccountEmail, _restoreWorker.GetMachineInfo().AccountPassWord, _restoreWorker.GetMachineInfo().MachineGUID,
                                                "", "", "");    // Pass empty url, uses default in config
            _csListCompHandler = new ColdStorageListCompleteHandler();
            _csListCompHandler = null;

            // A SCAN_PROGRESS report with no file and zero sizes goes to the form before the
            // request is sent.
            ProgressInfo progInfo = new ProgressInfo();
            progInfo.type = ProgressInfo.ProgressType.SCAN_PROGRESS;
            progInfo.fileId = 0;
            progInfo.fileName = string.Empty;
            progInfo.ProgressSizeBytes = 0;
            progInfo.TotalFileSizeBytes = 0;
            ComputeProgressDelegate worker = new ComputeProgressDelegate(ComputeProgress);
            object[] args = { progInfo };
            // BeginInvoke queues ComputeProgress on the form's thread and does not wait for it.
            // The outer array holds a single element, the args array, so that array is the
            // delegate's single argument.
            BeginInvoke(worker, new object[] { args });

            List<ulong> successKeys = new List<ulong>();
            List<ulong> failedKeys = new List<ulong>();
            ulong nUnknownFailCount = 0;
            DalvoniaErrorCodes code = DalvoniaErrorCodes.Success;
            List<ulong> keys = new List<ulong>();
            List<ulong> failedkeys = new List<ulong>();
            List<int> lastReadIDs = new List<int>();
            ulong nUnknownFailsCount = 0;
            bool IsThereMore = true;
            
            keys.Clear();
            failedkeys.Clear();
            nUnknownFailsCount = 0;

            _csListCompHandler = new ColdStorageListCompleteHandler();
            _csListCompHandler.SetSettings(localSettings);
            _csListCompHandler.SetWorker(_restoreWorker);
            // IDs read on the previous successful listing and not yet confirmed are handed to the
            // handler with this request.
            _csListCompHandler.SetLastReceivedIDs(_lastNonConfirmedIDs);

            _csListCompHandler.vSendOnlineHandlerRequest(_restoreWorker.GetMachineInfo());

            // Every result is read from the handler once the request is done. When the code is not
            // Success, only the code is used below and the key lists are ignored.
            code = _csListCompHandler.GetLastError();
            keys = _csListCompHandler.GetSuccessKeys();
            failedkeys = _csListCompHandler.GetFailedKeys();
            nUnknownFailsCount = _csListCompHandler.GetFailedCount();
            lastReadIDs = _csListCompHandler.GetLastCSIDs();
            IsThereMore = _csListCompHandler.IsThereMore();

            if (DalvoniaErrorCodes.Success == code)
            {
                // The files a resumed job had received before it was ended are listed again, as
                // their ids were never confirmed: they are fed from its ready list or are done, so
                // only their ids go on, to be confirmed by the next listing.
                successKeys.AddRange(keys.FindAll(k => !_restoreWorker.PendingCSReadyIDs.Contains(k) && !_restoreWorker.IsItemRestoreFinished(k)));
                // Failed keys are taken as the server gives them, with no filtering, unlike the
                // success keys above.
                failedKeys.AddRange(failedkeys);

                nUnknownFailCount += nUnknownFailsCount;

                // The unconfirmed ID list is replaced only after a successful listing. After a
                // failed listing, the next request resends the same IDs.
                _lastNonConfirmedIDs.Clear();
                _lastNonConfirmedIDs.AddRange(lastReadIDs);
            }

            // An abort or finished restore returns here, after the ID bookkeeping but before any
            // error display, feeder start or timer re-arm, so no further listing is scheduled from
            // this method.
            if (IsAbort() || IsRestoreDone())
                return;

            if (DalvoniaErrorCodes.Success == code)
            {
                // A successful listing clears any connection error shown by an earlier failed
                // listing.
                HideNonBlockingErrorMessage();
                // Failures are applied before the feeder starts, so failed items are marked and
                // added to the abort list ahead of any download in this round.
                if (failedKeys.Count > 0 || nUnknownFailCount > 0)
                    UpdateCSFailedFiles(failedKeys, nUnknownFailCount);

                if (successKeys.Count > 0)
                {
                    // The list timer stays off while the feeder runs. ColdStorageDownloadFeeder
                    // triggers the next listing itself once it has finished its keys.
                    StopColdStorageListTimer();

                    // The feeder runs on its own thread, held in _ThisForm._downloadFeederThread,
                    // so this method returns without waiting for the downloads. The lambda
                    // captures successKeys, which nothing here changes after this point.
                    _ThisForm._downloadFeederThread = new System.Threading.Thread(delegate()
                    {
                        ColdStorageDownloadFeeder(successKeys);
                    });

                    _ThisForm._downloadFeederThread.Start();

                    // Polls every 500 ms until the new thread reports alive, so this method
                    // returns only once the feeder is running.
                    while (!_ThisForm._downloadFeederThread.IsAlive)
                        Thread.Sleep(500);
                }
                else
                {
                    // If nomore files and server is done and the cache folder is empty
                    //  ,then we need to abort restoring.
                    if( !IsThereMore && !_restoreWorker.IsProcessingFiles() )
                    {
                        CoreStaticMembers.ologger.LogToFile("No more files to restore, " + "" + 
                                                            "server is done and no pending copy files found.... Aborting Restore!!!");
                        // Setting _abortEvent releases a feeder blocked in WaitAny through its
                        // abort branch. Then the worker itself is aborted.
                        if (_abortEvent != null)
                            _abortEvent.Set();

                        if( _restoreWorker != null )
                            _restoreWorker.AbortWorker();
                    }
                    else    // Check again later!
                        CheckStartColdStorageListTimer();   
                }
            }
            else
            {
                // Both the failure and the error code are logged, because the code also chooses
                // the message and help link shown below.
                CoreStaticMembers.ologger.LogError("Failed to list completed Cold Storage files. Possible connection error");
                CoreStaticMembers.ologger.LogError("Error listing CS files: " + code.ToString());
                // The message is non-blocking and stays up until a later successful listing hides
                // it. The timer is re-armed so listing is retried.
                ShowNonBlockingErrorMessage(GetRestoreErrorString(code), GetRestoreErrorLinkID(code), GetRestoreErrorLinkString(code));
                
                CheckStartColdStorageListTimer();   // Check again later!
            }
        }

        /// <summary>
        /// Marks every failed key's restore item as unsuccessful, reports it as a failed download
        /// unless it is already finished, and adds it to the abort list. Failures with no key only
        /// raise the failed total and release the finish countdown.
        /// </summary>
        void UpdateCSFailedFiles(IEnumerable<ulong> failedKeys, ulong nUnknownFailsCount)
        {
            ulong fileID;
            RestoreFileInfoItem itm;
            // Process Failed Restores
            foreach (ulong key in failedKeys)
            {
                // A key can be a chunk offset. GetFileIdFromOffset maps it to the owning file, and
                // 0 means there is no mapping, so the key itself is the file ID. For example, key
                // 7 mapping to 0 gives file 7.
                fileID = _restoreWorker.GetFileIdFromOffset(key);
                if (fileID == 0)
                    fileID = key;
                itm = _restoreWorker.GetItemInRestoreListByID(fileID);
                itm.IsRestoreSuccess = false;

                // The item is written back with the flag set. DownloadComplete is then called only
                // if the item is not yet finished, so a file that already ended is not reported a
                // second time.
                _restoreWorker.AddOrUpdateItemInRestoreList(fileID, itm, true);
                if (!_restoreWorker.IsItemRestoreFinished(fileID))
                    DownloadComplete(DalvoniaErrorCodes.E_DALVONIA_COLD_STORAGE_FILE_FAILED, fileID, RestoreErrors.FailedDownload);

                // Every failed file is added to the abort list, including one whose restore had
                // already finished.
                AddCSFileToAbortList(fileID);
            }

            // Unknown failures have no key to mark. The count is added to _totalFailedCount under
            // FailedCountLock, and _restoreFinishEvent is signalled once per failure. For example,
            // 3 unknown failures give 3 signals, in place of the completion reports those files
            // will not produce.
            if (nUnknownFailsCount > 0)
            {
                CoreStaticMembers.ologger.LogError("Unknown failed files detected");

                lock (FailedCountLock)
                {
                    _totalFailedCount += nUnknownFailsCount;
                }

                ulong nDec;
                for (nDec = 0; nDec < nUnknownFailsCount; nDec++)
                    _restoreFinishEvent.Signal();
            }
        }

        void CSListComplete(DalvoniaErrorCodes code, List<ulong> successKeys, List<ulong> failedKeys, ulong nUnknownFailsCount, bool IsThereMore)
        {
            _nConsecutiveListRetries = 0;
        }

        void CSListError(DalvoniaErrorCodes code){}

        /// <summary>
        /// Runs on the feeder thread for the keys from one listing. It records the keys as ready
        /// items and commits them, then gives each key a cache destination and, for block items, a
        /// delta repository, and sends the keys in batches. The whole run holds _feederLock, so two
        /// feeders started by successive listings never interleave their batches.
        /// </summary>
        void ColdStorageDownloadFeeder(List<ulong> keys)
        {
            CoreStaticMembers.ologger.LogToFile("Begin Download feed");
            lock (_feederLock)
            {
                List<RestoreWorkers.DownloadFileInfo> DownloadList = new List<RestoreWorkers.DownloadFileInfo>();

                ulong LastValidFileID;
                // The last key marks the point where a final partial batch is flushed, and the
                // list must not be empty. SendColdStorageListCheckRequest starts the feeder only
                // when its key list is non-empty.
                LastValidFileID = keys[keys.Count - 1];

                Settings localSettings;
                localSettings = Settings.GetInstance();
                localSettings.LoadOnlineSettings(_restoreWorker.GetMachineInfo().AccountEmail, _restoreWorker.GetMachineInfo().AccountPassWord, _restoreWorker.GetMachineInfo().MachineGUID,
                                                    "", "", "");    // Pass empty url, uses default in config

                // Set before any key is processed, even if every key is later skipped for want of
                // a URL.
                _isAnyCSItemReceived = true;

                // Transfer Cursor Received Stuff to the FileItems DB
                foreach (ulong key in keys )
                {
                    // Each key is stored as a ready item in the worker's database, and the pending
                    // transactions are committed before any lookup or download begins, so the
                    // received keys are persisted first.
                    _restoreWorker.InsertCSReadyItemInDB(key);
                }
                
                _restoreWorker.ForceCommitAllPendingTransactions(true);

                foreach (ulong key in keys)
                {
                    // As in UpdateCSFailedFiles, a chunk key maps to its file, and 0 means the key
                    // is the file ID. The item is fetched by file ID, but the cache file and the
                    // DownloadFileInfo below use the key.
                    ulong fileID = _restoreWorker.GetFileIdFromOffset(key);
                    if (fileID == 0)
                        fileID = key;

                    RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(fileID);

                    string downloadURL = item.DownloadURL;

                    if (item.IsRangedFile)
                    {
                        // For a ranged file, each key names one chunk, and a valid chunk's own URL
                        // replaces the item URL.
                        RestoreChunkInfo ck = item.GetChunkInfoFromId( key );
                        if (ck.IsValid)
                        {
                            downloadURL = ck.DownloadURL;
                        }
                    }

                    RestoreWorkers.DownloadFileInfo infoDown = new RestoreWorkers.DownloadFileInfo();
                    infoDown.sURL = downloadURL;
                    infoDown.fileID = key;
                    infoDown.size = item.FileSizeCompressed;
                    // The cache folder string is used as-is and the key's digits are appended with
                    // no separator. For example, a folder "C:\Cache\" and key 42 give
                    // "C:\Cache\42", so each chunk of a ranged file gets its own cache file.
                    infoDown.sDownloadDestination = _restoreWorker.Options.sDownloadCacheFolder + key.ToString();

                    if (item.IsRangedFile)
                    {
                        RestoreChunkInfo ck = item.GetChunkInfoFromId(key);

                        // A chunk with no valid info or no URL fails its whole file and is not
                        // queued. Jumping to FlushBatch still runs the batch check, so a batch
                        // already pending is sent if this was the last key.
                        if (!ck.IsValid || string.IsNullOrEmpty(ck.DownloadURL))
                        {
                            CoreStaticMembers.ologger.LogError("Could not get chunk download URL.... File: " + item.FilePath);
                            CoreStaticMembers.ologger.LogError("Skipping File: " + item.FilePath);

                            if (!_restoreWorker.IsItemRestoreFinished(fileID))
                                DownloadComplete(DalvoniaErrorCodes.E_DALVONIA_COLD_STORAGE_FILE_FAILED, fileID, RestoreErrors.FailedDownload);

                            AddCSFileToAbortList(fileID);

                            goto FlushBatch;
                        }

                        // A chunk's cache path is stored on the chunk and written back into the
                        // item. Non-ranged items carry the path themselves.
                        ck.TempCacheLocation = infoDown.sDownloadDestination;
                        item.AddOrUpdateChunkInfo(key, ck);
                    }
                    else
                    {
                        // A non-ranged item without a URL is failed and skipped in the same way as
                        // a bad chunk.
                        if( string.IsNullOrEmpty( downloadURL ))
                        {
                            CoreStaticMembers.ologger.LogError("File to be downloaded has no download URL: " + item.FilePath);

                            if (!_restoreWorker.IsItemRestoreFinished(fileID))
                                DownloadComplete(DalvoniaErrorCodes.E_DALVONIA_COLD_STORAGE_FILE_FAILED, fileID, RestoreErrors.FailedDownload);

                            AddCSFileToAbortList(fileID);

                            goto FlushBatch;
                        }

                        item.TempCacheLocation = infoDown.sDownloadDestination;
                    }
                    

                    // Block items also get a delta repository, built from the cache folder,
                    // "DeltaCache" and the file ID, with PathHelper.AddBS applied before each
                    // append.
                    if (item.IsBlockFile || item.IsBlockSource)
                    {
                        item.TempDeltaRepository = _restoreWorker.Options.sDownloadCacheFolder;
                        item.TempDeltaRepository = PathHelper.AddBS(item.TempDeltaRepository);
                        item.TempDeltaRepository += "DeltaCache";
                        item.TempDeltaRepository = PathHelper.AddBS(item.TempDeltaRepository);
                        item.TempDeltaRepository += fileID.ToString();

                        // For block sources ( diff patch source ), set the delta repository and cach location on the block item source
                        if (item.IsBlockSource)
                        {
                            // A block source's delta entry is keyed by its own file ID. A block
                            // file's entry is found under the hash of its FilePath, and that
                            // entry's BLockItem gets the paths. Either way the entry is written
                            // back so the delta list holds the new locations.
                            RestoreWorkers.DeltaItem delItem = _restoreWorker.GetItemFromDeltaListByID(fileID);

                            if (delItem != null)
                            {
                                delItem.BlockSourceItem.TempDeltaRepository = item.TempDeltaRepository;
                                delItem.BlockSourceItem.TempCacheLocation = item.TempCacheLocation;

                                // Update Change in the list
                                _restoreWorker.AddOrUpdateItemInDeltaList(fileID, delItem, true);
                            }
                        }
                        else    // Find the block item source 
                        {
                            ulong nSrcID = HashGenerator.uComputeHashForString(item.FilePath);
                            RestoreWorkers.DeltaItem delItem = _restoreWorker.GetItemFromDeltaListByID(nSrcID);

                            if (delItem != null)
                            {
                                delItem.BLockItem.TempDeltaRepository = item.TempDeltaRepository;
                                delItem.BLockItem.TempCacheLocation = item.TempCacheLocation;

                                // Update Change in the list
                                _restoreWorker.AddOrUpdateItemInDeltaList(nSrcID, delItem, true);
                            }
                        }
                    }

                        
                    CoreStaticMembers.ologger.LogToFile(String.Format("Downloading file: \"{0}\" to \"{1}\"", item.FilePath, item.TempCacheLocation));

                    if (item.IsBlockFile || item.IsBlockSource)
                        CoreStaticMembers.ologger.LogToFile(String.Format("Block level file will be temporarily stored in: {0}", item.TempDeltaRepository));

                    // The item is saved with its new cache and delta paths before it is queued, so
                    // the download callbacks can find where the file goes.
                    _restoreWorker.AddOrUpdateItemInRestoreList(fileID, item, true);

                    DownloadList.Add(infoDown);

                    // A batch is sent when it reaches MAX_FILES_PER_DOWNLOAD or when the last key
                    // is reached, a last key skipped for want of a URL too.
                    FlushBatch:
                    if (DownloadList.Count == RestoreWorkers.MAX_FILES_PER_DOWNLOAD || key == LastValidFileID)
                    {
                        // The batch can be empty when the last key was skipped and nothing else
                        // was pending. Then nothing is sent.
                        if (DownloadList.Count > 0)
                        {
                            // The timer is stopped again and the worker commits before each batch,
                            // so item updates are stored before DoDownload starts.
                            StopColdStorageListTimer();
                            _restoreWorker.ForceCommitAllPendingTransactions(true);

                            bool bRetry = false;
                            // Each pass stops any live download thread and handler, builds a new
                            // handler with fresh event subscriptions, sizes the countdown to the
                            // batch, starts DoDownload on a new thread, and waits. It repeats only
                            // when the retry event fires.
                            do
                            {
                                if (_downloadThread != null && _downloadThread.IsAlive)
                                {
                                    if (_downloadHandler != null)
                                        _downloadHandler.vDownloadAbort(true);
                                    _downloadThread.Abort();
                                    _downloadThread.Join();
                                }
                                _downloadHandler = null;

                                GC.Collect();

                                _downloadHandler = new DownloadHandler();
                                _downloadHandler.SetSettings(localSettings);
                                // The handler is new on each pass, so these subscriptions are
                                // attached once to that handler and not stacked onto an earlier
                                // one.
                                _downloadHandler.eventDownloadComplete += new DownloadHandler.DownloadCompleteDelegate(this.DownloadComplete);
                                _downloadHandler.eventDownloadProgress += new DownloadHandler.DownloadProgressDelegate(this.DownloadProgress);
                                _downloadHandler.eventDownloadError += new DownloadHandler.DownloadErrorDelegate(this.DownloadError);
                                _downloadHandler.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(this.UpdateDownloadSpeed);

                                lock (_ndownloadcountlock)
                                {
                                    // The batch size is published under _ndownloadcountlock for
                                    // code that reads _ncdownloadCount.
                                    _ncdownloadCount = DownloadList.Count;
                                    CoreStaticMembers.ologger.LogToFile(String.Format("*********** Download Count: {0} *******************", _ncdownloadCount));
                                }

                                CoreStaticMembers.ologger.LogToFile("######## DUMPING DOWNLOAD LST BEGIN");

                                foreach (RestoreWorkers.DownloadFileInfo lst in DownloadList)
                                {
                                    CoreStaticMembers.ologger.LogToFile(String.Format("{0} ***** {1}", lst.fileID.ToString(), lst.sURL));
                                }

                                CoreStaticMembers.ologger.LogToFile("######## DUMPING DOWNLOAD LST END");

                                // The countdown is sized to the batch, and its handle is index 0
                                // in the WaitAny below.
                                _downloadBatchEvent = new GCountdownEvent(DownloadList.Count);

                                // The thread captures DownloadList itself, not a copy. The retry
                                // branch trims that same list only after this thread has been
                                // stopped.
                                _downloadThread = new Thread(delegate()
                                    {
                                        DoDownload(DownloadList, null);
                                    });

                                _downloadThread.Start();

                                int nEventIndex;
                                // WaitAny returns the lowest index among the handles that are set,
                                // so a finished batch takes precedence over a retry or abort that
                                // is set at the same moment.
                                nEventIndex = WaitHandle.WaitAny(new WaitHandle[] { _downloadBatchEvent.GetHandle(), _retryEvent, _abortEvent });

                                switch (nEventIndex)
                                {
                                    case 0: // All Done
                                        {
                                            lock (DownloadFinishLock)
                                            {
                                                // The finished IDs belong to this batch only and are
                                                // cleared so that they do not affect the next batch.
                                                _currentDownloadBatchFinishedIDs.Clear();
                                            }

                                            // Single File Download Handler Event handlers Raised OK
                                            if (_downloadHandler != null)
                                                _downloadHandler.vDownloadAbort(true);

                                            // Thread Raised OK
                                            if (_downloadThread.IsAlive)
                                            {
                                                _downloadThread.Abort();
                                                _downloadThread.Join();
                                            }

                                            // Clearing the list lets the next batch fill from zero
                                            // up to MAX_FILES_PER_DOWNLOAD again.
                                            DownloadList.Clear();
                                            lock (_restoreNames)
                                            {
                                                _restoreNames.Clear();
                                            }

                                            bRetry = false;

                                            _restoreWorker.ForceCommitAllPendingTransactions(true);
                                        }
                                        break;


                                    case 1: // Retry Event
                                        {
                                            CoreStaticMembers.ologger.LogToFile("Retrying download");

                                            lock (DownloadFinishLock)
                                            {
                                                // Finished items are removed while iterating over a
                                                // copy, because removing from a list during its own
                                                // foreach throws. For example, a batch of IDs 1 to 5
                                                // with 2 and 4 finished is resent as 1, 3 and 5.
                                                List<RestoreWorkers.DownloadFileInfo> removeLst = new List<RestoreWorkers.DownloadFileInfo>(DownloadList);
                                                foreach (RestoreWorkers.DownloadFileInfo iCheck in removeLst)
                                                {
                                                    if (_currentDownloadBatchFinishedIDs.Contains(iCheck.fileID))
                                                        DownloadList.Remove(iCheck);
                                                }
                                                _currentDownloadBatchFinishedIDs.Clear();
                                            }

                                            if (_downloadHandler != null)
                                            {
                                                _downloadHandler.vDownloadAbort(true);
                                                _downloadHandler = null;
                                            }

                                            if (_downloadThread.IsAlive)
                                            {
                                                _downloadThread.Abort();
                                                _downloadThread.Join();
                                            }

                                            // Reset before the next pass, because a retry event
                                            // still set would make the next WaitAny return 1 again
                                            // at once.
                                            _retryEvent.Reset();
                                            bRetry = true;

                                            lock (_restoreNames)
                                            {
                                                _restoreNames.Clear();
                                            }

                                            _restoreWorker.ForceCommitAllPendingTransactions(true);
                                        }
                                        break;

                                    case 2: // Abort Event
                                        {
                                            // The abort path stops the handler and thread and ends
                                            // the retry loop. The foreach over keys continues
                                            // afterwards.
                                            CoreStaticMembers.ologger.LogToFile("Download aborted");

                                            // Single File Download Handler Event handlers Raised OK
                                            if (_downloadHandler != null)
                                                _downloadHandler.vDownloadAbort(true);

                                            // Thread Raised OK
                                            if (_downloadThread.IsAlive)
                                            {
                                                _downloadThread.Abort();
                                                _downloadThread.Join();
                                            }

                                            lock (_restoreNames)
                                            {
                                                _restoreNames.Clear();
                                            }

                                            bRetry = false;
                                        }
                                        break;
                                }
                            } while (bRetry);
                        }
                    }
                }

                // Once every key has been handled, the list timer's elapsed handler is called
                // directly with null arguments if the restore is still running, and the worker
                // commits again.
                if (!IsAbort() && !IsRestoreDone())
                {
                    ColdStorageCheckListElapsed(null, null);    // Check again later!
                    _restoreWorker.ForceCommitAllPendingTransactions(true);
                }

                // Any handler left from the last batch is told to abort before the feed ends and
                // _feederLock is released.
                if (_downloadHandler != null)
                    _downloadHandler.vDownloadAbort(true);

                CoreStaticMembers.ologger.LogToFile("END Download feed");
            }
        }

        /// <summary>
        /// Walks every key in the restore list. Items that fail verification are reported through
        /// DownloadComplete and not downloaded. Items that pass get cache paths and either a recent
        /// local hybrid copy or a place in a download batch. Batching, waiting and retrying work as
        /// in ColdStorageDownloadFeeder, but the countdown also covers hybrid items, and no
        /// _feederLock, timer stop or batch commits are involved.
        /// </summary>
        void DownloadFeeder()
        {
            CoreStaticMembers.ologger.LogToFile("Begin Download feed");

            List<RestoreWorkers.DownloadFileInfo> DownloadList = new List<RestoreWorkers.DownloadFileInfo>();
            Dictionary<ulong, RestoreFileInfoItem> HybridList = new Dictionary<ulong, RestoreFileInfoItem>();

            List<ulong> keys = _restoreWorker.GetRestoreListKeys();
            // The restore list must be non-empty. The last key is used to flush the final partial
            // batch.
            ulong LastValidFileID = keys[keys.Count - 1];

            Settings localSettings;
            localSettings = Settings.GetInstance();
            localSettings.LoadOnlineSettings(_restoreWorker.GetMachineInfo().AccountEmail, _restoreWorker.GetMachineInfo().AccountPassWord, _restoreWorker.GetMachineInfo().MachineGUID,
                                                "", "", "");    // Pass empty url, uses default in config

            foreach (ulong key in keys)
            {
                RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(key);

                RestoreWorkers.DownloadVerificationError verifyError;
                lock (_lockVerify)
                {
                    // VerifyFileDownload takes the item by ref, and it runs under _lockVerify. The
                    // item it returns is saved just below when the result is not NO_ERROR.
                    verifyError = _restoreWorker.VerifyFileDownload(ref item);
                }


                if (verifyError != RestoreWorkers.DownloadVerificationError.NO_ERROR)
                {
                    _restoreWorker.AddOrUpdateItemInRestoreList(key, item, true);

                    // Idiosynchratic and Exceptional Behaviour
                    bool bfailed = false;
                    // Only a size or MAC mismatch counts as a failure. Any other non-zero result
                    // is reported as success with SuccessSkip.
                    switch (verifyError)
                    {
                        case RestoreWorkers.DownloadVerificationError.FILE_VERIFICATION_WRONG_SIZE:
                        case RestoreWorkers.DownloadVerificationError.FILE_VERIFICATION_WRONG_MAC:
                            bfailed = true;
                            break;

                        default:
                            bfailed = false;
                            break;

                    }
                    // For example, WRONG_SIZE reports E_DALVONIA_DOWNLOAD_VERIFICATION_FAILED with
                    // FileCorrupted, and any other non-zero result reports Success with
                    // SuccessSkip. The item is not queued either way.
                    DownloadComplete(bfailed ? DalvoniaErrorCodes.E_DALVONIA_DOWNLOAD_VERIFICATION_FAILED : DalvoniaErrorCodes.Success, key,
                                            bfailed ? RestoreErrors.FileCorrupted : RestoreErrors.SuccessSkip, false);
                    
                    // Only a failed ranged file also goes to the abort list.
                    if ( bfailed && item.IsRangedFile  )
                        AddCSFileToAbortList(key);
                }

                if (verifyError == RestoreWorkers.DownloadVerificationError.NO_ERROR)
                {
                    RestoreWorkers.DownloadFileInfo infoDown = new RestoreWorkers.DownloadFileInfo();
                    infoDown.sURL = item.DownloadURL;
                    infoDown.fileID = key;
                    infoDown.size = item.FileSizeCompressed;
                    // The destination is built the same way as in the cold storage feeder: the
                    // cache folder string followed by the key's digits.
                    infoDown.sDownloadDestination = _restoreWorker.Options.sDownloadCacheFolder + key.ToString();

                    item.TempCacheLocation = infoDown.sDownloadDestination;

                    if (item.IsBlockFile || item.IsBlockSource)
                    {
                        item.TempDeltaRepository = _restoreWorker.Options.sDownloadCacheFolder;
                        item.TempDeltaRepository = PathHelper.AddBS(item.TempDeltaRepository);
                        item.TempDeltaRepository += "DeltaCache";
                        item.TempDeltaRepository = PathHelper.AddBS(item.TempDeltaRepository);
                        item.TempDeltaRepository += key.ToString();

                        // For block sources ( diff patch source ), set the delta repository and cach location on the block item source
                        if (item.IsBlockSource)
                        {
                            RestoreWorkers.DeltaItem delItem = _restoreWorker.GetItemFromDeltaListByID(key);

                            if (delItem != null)
                            {
                                delItem.BlockSourceItem.TempDeltaRepository = item.TempDeltaRepository;
                                delItem.BlockSourceItem.TempCacheLocation = item.TempCacheLocation;

                                // Update Change in the list
                                _restoreWorker.AddOrUpdateItemInDeltaList(key, delItem, true);
                            }
                        }
                        else    // Find the block item source 
                        {
                            ulong nSrcID = HashGenerator.uComputeHashForString(item.FilePath);
                            RestoreWorkers.DeltaItem delItem = _restoreWorker.GetItemFromDeltaListByID(nSrcID);

                            if (delItem != null)
                            {
                                delItem.BLockItem.TempDeltaRepository = item.TempDeltaRepository;
                                delItem.BLockItem.TempCacheLocation = item.TempCacheLocation;

                                // Update Change in the list
                                _restoreWorker.AddOrUpdateItemInDeltaList(nSrcID, delItem, true);
                            }
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile(String.Format("Downloading file: \"{0}\" to \"{1}\"", item.FilePath, item.TempCacheLocation));

                    if (item.IsBlockFile || item.IsBlockSource)
                        CoreStaticMembers.ologger.LogToFile(String.Format("Block level file will be temporarily stored in: {0}", item.TempDeltaRepository));


                    _restoreWorker.AddOrUpdateItemInRestoreList(key, item, true);

                    bool bdonewHybrid = false;
                    // A local hybrid copy is considered only when hybrid backup is enabled, its
                    // folder is set, and this is not a version restore.
                    if (localSettings._Configurations.EnbaleHybridBackup && !String.IsNullOrEmpty(localSettings._Configurations.HybridBackupFolder)
                            &&  !_restoreWorker.IsVersionRestore)
                    {
                        string hybridPath = _restoreWorker.GetHybridPath(item);

                        if (File.Exists(hybridPath))
                        {
                            FileInfo ifo = new FileInfo(hybridPath);

                            CoreStaticMembers.ologger.LogToFile("hybrid file Modification date:  " + ifo.LastWriteTime.ToShortDateString()+ " " + ifo.LastWriteTime.ToShortTimeString());
                            CoreStaticMembers.ologger.LogToFile("server file Modification date:  " + item.ModDate.ToShortDateString()+ " " + item.ModDate.ToShortTimeString());

                            // The copy is used only if its write time is within 300 seconds of the
                            // server's ModDate in either direction. For example, 10:00:00 against
                            // 10:04:30 gives 270 s and is accepted, while 10:06:00 gives 360 s and
                            // the server file is downloaded.
                            double secs = Math.Abs((ifo.LastWriteTime - item.ModDate).TotalSeconds);
                            CoreStaticMembers.ologger.LogToFile("Time diff in secs between files = " + secs.ToString());
                            if (secs <= 300)
                            {
                                bdonewHybrid = true;

                                // The hybrid file becomes the item's source and DeleteAfterCopy is
                                // cleared so the local copy is kept. The item goes to HybridList
                                // instead of DownloadList.
                                item.TempCacheLocation = hybridPath;
                                item.DeleteAfterCopy = false;
                                _restoreWorker.AddOrUpdateItemInRestoreList(key, item, true);

                                HybridList.Add(key, item);
                            }
                            else
                            {
                                CoreStaticMembers.ologger.LogToFile("Time difference between files is too high. Will revert to server file and skip hybrid");
                            }
                        }
                    }

                    if (!bdonewHybrid)
                        DownloadList.Add(infoDown);
                }

                // Only DownloadList counts toward MAX_FILES_PER_DOWNLOAD, so HybridList can hold
                // more items than that before a batch is sent at the last key or at a full
                // download list.
                if (DownloadList.Count == RestoreWorkers.MAX_FILES_PER_DOWNLOAD || key == LastValidFileID)
                {
                    // A batch made only of hybrid copies is still sent. The countdown covers both
                    // lists, for example 3 downloads and 2 hybrid copies give 5.
                    if (DownloadList.Count > 0 || HybridList.Count > 0)
                    {
                        bool bRetry = false;
                        do
                        {
                            if (_downloadThread != null && _downloadThread.IsAlive)
                            {
                                if (_downloadHandler != null)
                                    _downloadHandler.vDownloadAbort(true);
                                _downloadThread.Abort();
                                _downloadThread.Join();
                            }
                            _downloadHandler = null;

                            GC.Collect();

                            _downloadHandler = new DownloadHandler();
                            _downloadHandler.SetSettings(localSettings);
                            _downloadHandler.eventDownloadComplete += new DownloadHandler.DownloadCompleteDelegate(this.DownloadComplete);
                            _downloadHandler.eventDownloadProgress += new DownloadHandler.DownloadProgressDelegate(this.DownloadProgress);
                            _downloadHandler.eventDownloadError += new DownloadHandler.DownloadErrorDelegate(this.DownloadError);
                            _downloadHandler.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(this.UpdateDownloadSpeed);

                            _downloadBatchEvent = new GCountdownEvent(DownloadList.Count + HybridList.Count);

                            _ThisForm._downloadThread = new Thread(delegate()
                                {
                                    DoDownload(DownloadList, HybridList);
                                });

                            _downloadThread.Start();

                            int nEventIndex;
                            // As above, index 0 wins over retry and abort when both are set.
                            nEventIndex = WaitHandle.WaitAny(new WaitHandle[] { _downloadBatchEvent.GetHandle(), _retryEvent, _abortEvent });

                            switch (nEventIndex)
                            {
                                case 0: // All Done
                                    {
                                        lock (DownloadFinishLock)
                                        {
                                            // Both lists are cleared on success so the next batch
                                            // starts empty.
                                            _currentDownloadBatchFinishedIDs.Clear();
                                        }
                                        DownloadList.Clear();
                                        HybridList.Clear();
                                        if (_downloadHandler != null)
                                            _downloadHandler.vDownloadAbort(true);

                                        lock (_restoreNames)
                                        {
                                            _restoreNames.Clear();
                                        }

                                        bRetry = false;
                                    }
                                    break;

                                case 1: // Retry Event
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Retrying download");

                                        lock (DownloadFinishLock)
                                        {
                                            // Download items already finished are dropped before
                                            // the retry. For example, a batch of IDs 10, 11 and 12
                                            // with 11 finished is resent as 10 and 12.
                                            List<RestoreWorkers.DownloadFileInfo> removeLst = new List<RestoreWorkers.DownloadFileInfo>(DownloadList);
                                            foreach (RestoreWorkers.DownloadFileInfo iCheck in removeLst)
                                            {
                                                if (_currentDownloadBatchFinishedIDs.Contains(iCheck.fileID))
                                                    DownloadList.Remove(iCheck);
                                            }
                                            // Local copies already handed on are not copied again.
                                            foreach (ulong nHybridID in new List<ulong>(HybridList.Keys))
                                            {
                                                if (_currentDownloadBatchFinishedIDs.Contains(nHybridID))
                                                    HybridList.Remove(nHybridID);
                                            }
                                            _currentDownloadBatchFinishedIDs.Clear();
                                        }

                                        if (_downloadHandler != null)
                                        {
                                            _downloadHandler.vDownloadAbort(true);
                                            _downloadHandler = null;
                                        }

                                        if (_downloadThread.IsAlive)
                                        {
                                            _downloadThread.Abort();
                                            _downloadThread.Join();
                                        }

                                        lock (_restoreNames)
                                        {
                                            _restoreNames.Clear();
                                        }

                                        // Reset so the next pass waits afresh rather than seeing
                                        // the retry at once.
                                        _retryEvent.Reset();
                                        bRetry = true;
                                    }
                                    break;

                                case 2: // Abort Event
                                    {
                                        // The abort path stops the thread and handler and ends the
                                        // retry loop. The walk over the remaining keys continues.
                                        CoreStaticMembers.ologger.LogToFile("Download aborted");
                                        if (_downloadThread.IsAlive)
                                        {
                                            _downloadThread.Abort();
                                            _downloadThread.Join();
                                        }

                                        if (_downloadHandler != null)
                                            _downloadHandler.vDownloadAbort(true);

                                        lock (_restoreNames)
                                        {
                                            _restoreNames.Clear();
                                        }

                                        bRetry = false;
                                    }
                                    break;
                            }
                        } while (bRetry);
                    }
                }
            }
        }
    }
}
