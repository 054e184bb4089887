/*
 * Takes the completion and progress callbacks of a restore's download, copy and delta rebuild
 * stages, and moves each file from download to copy to rebuild while recording its result.
 * DownloadComplete maps a chunk's offset ID back to its file, then either queues a copy or passes
 * the result to CopyComplete. CopyComplete finishes plain files at once. Block source and block
 * file items pair up under one delta entry: the first to finish waits, the second either queues
 * the rebuild or records a failure, and the rebuild's end arrives in XDeltaComplete. Download
 * errors show one reusable non-blocking Retry/Cancel window on the UI thread and start a retry
 * timer; in cold storage restores, finished items are removed from the database and a list-check
 * thread runs after the feeder thread ends. Shared state is guarded by _globalDownloadEventsLock,
 * FailedCountLock, DownloadFinishLock, _lockVerify and _feederLock, and each handled file signals
 * _restoreFinishEvent or _downloadBatchEvent.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using LanreNor;
using Dalvonia.CommonTypes;
using GMessageBox;
using System.IO;
using System.IO.Pipes;
namespace Dalvonia
{
	/// <summary>
	/// This is the main Form of QuavaNix
	/// Most of the processing are done here
	/// </summary>
	public partial class RestoreForm : Form
	{
        #region "CopyEvents"

        /// <summary>
        /// Handles the end of a delta rebuild; sourceFileID keys the delta list. It records the
        /// result for the rebuilt file and for a companion entry, updates the failed count and the
        /// progress display, and signals _restoreFinishEvent in every case, including a missing
        /// delta item or a closing form, so the countdown still advances.
        /// </summary>
        void XDeltaComplete(ulong sourceFileID, bool bSuccess, RestoreErrors error)
        {
            // When no delta entry is found or the form is closing, the whole block is skipped and
            // only the signal at the end runs.
            RestoreWorkers.DeltaItem deltaItem = _restoreWorker.GetItemFromDeltaListByID(sourceFileID);
            if (deltaItem != null && !_bFormClosing)
            {
                //find the right file id
                ulong fileID = HashGenerator.uComputeHashForString(deltaItem.BlockSourceItem.FilePath);

                // The finished entry prefers the restore location over the original path, so the
                // result names where the file was written whenever a location was built.
                RestoreWorkers.FinishedItems fi = new RestoreWorkers.FinishedItems
                {
                    IsSuccess = bSuccess,
                    ItemPath = !String.IsNullOrEmpty(deltaItem.BlockSourceItem.RestoreLocation) ? deltaItem.BlockSourceItem.RestoreLocation : deltaItem.BlockSourceItem.FilePath,
                    ItemPathHash = fileID,
                    ErrorCode = error
                };
                // The finished list is keyed by the path hash, not by sourceFileID.
                _restoreWorker.AddFileToFinishedList(fi.ItemPathHash, fi, true);
                // Clears the rebuilt file's download, cache and chunk fields before writing it
                // back, so a finished item keeps only its result.
                RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(fileID);

                item.IsRestoreSuccess = bSuccess;
                item.TempCacheLocation = null;
                item.DownloadURL = null;
                item.RestoreLocation = null;
                item.ClearChunks();
                _restoreWorker.AddOrUpdateItemInRestoreList(fileID, item, true);

                // The companion key is a hash of the first hash written as decimal text; for
                // example, a fileID of 42 gives the hash of the string "42".
                string tempIDinString = fileID.ToString();
                ulong companionID = HashGenerator.uComputeHashForString(tempIDinString);
                item = _restoreWorker.GetItemInRestoreListByID(companionID);
                // An empty FilePath is taken to mean there is no companion entry, and then nothing
                // is written for it.
                if (!String.IsNullOrEmpty(item.FilePath))
                {
                    item.IsRestoreSuccess = bSuccess;
                    item.TempCacheLocation = null;
                    item.DownloadURL = null;
                    item.RestoreLocation = null;
                    item.ClearChunks();
                    _restoreWorker.AddOrUpdateItemInRestoreList(companionID, item, true);
                }

                #region Remove CS Item from DB
                //On cold storage restore, remove item to indicate completion        
                if (_restoreWorker.bIsColdStorageRestore)
                {
                    // Each removal has its own try, so a failure to remove the source row does not
                    // stop the companion removal; errors are logged, not rethrown.
                    try
                    {
                        _restoreWorker.RemoveReadyCSItemFromDB(sourceFileID);
                    }
                    catch (Exception ex)
                    {

                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                    }

                    try
                    {
                        _restoreWorker.RemoveReadyCSItemFromDB(companionID);
                    }
                    catch (Exception ex)
                    {

                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                    }
                }
                #endregion

                //Compute failed count
                if (!bSuccess)
                {
                    // _totalFailedCount is also changed by CopyComplete on other callback threads,
                    // so each increment is made under FailedCountLock; one failed rebuild adds
                    // one.
                    lock (FailedCountLock)
                    {
                        _totalFailedCount += 1;
                    }
                }

                // A rebuild is reported as finished, with progress equal to total, both the sum of
                // the two halves' flat sizes; for example, 300 and 200 bytes give 500 of 500.
                ProgressInfo pi = new ProgressInfo
                {
                    type = ProgressInfo.ProgressType.DELTA,
                    fileId = sourceFileID,
                    fileName = Path.GetFileName(deltaItem.BlockSourceItem.RestoreLocation),
                    ProgressSizeBytes = deltaItem.BlockSourceItem.FileSizeFlat + deltaItem.BLockItem.FileSizeFlat,
                    TotalFileSizeBytes = deltaItem.BlockSourceItem.FileSizeFlat + deltaItem.BLockItem.FileSizeFlat,
                    bComplete = true,
                    bSuccess = bSuccess
                };
                ComputeProgressDelegate delForm = new ComputeProgressDelegate(ComputeProgress);
                // Invoke blocks this callback thread until ComputeProgress has run on the UI
                // thread; the outer array is Invoke's argument list, so ComputeProgress receives
                // object[] { pi } as its single parameter.
                this.Invoke(delForm, new object[] { new object[] { pi } });

            }

            // This sits outside the if, so the signal happens even when the delta item is missing
            // or the form is closing.
            _restoreFinishEvent.Signal();
        }
        void CopyChunkComplete(ulong offsetId, bool bSuccess, RestoreErrors err)
        {
        }

        /// <summary>
        /// A null or empty path returns false without a check; any other path is checked by
        /// VerifyRestoreRequirements.IsLocationAccessible with false as its second argument.
        /// Callers hold _lockVerify around this call.
        /// </summary>
        private bool VerfiyDestinationAccessibility(string destinationPath)
        {
            if (String.IsNullOrEmpty(destinationPath))
            {
                return false;

            }
            VerifyRestoreRequirements verifyWR = new VerifyRestoreRequirements();

            return verifyWR.IsLocationAccessible(destinationPath, false);
        }

        /// <summary>
        /// Finishes one copied item, or one that DownloadComplete failed or skipped. Plain files
        /// end here. For a block pair, the first half stores its result in the delta entry, and the
        /// second half either queues the rebuild when both succeeded or records a failure.
        /// bNeedUpdate decides whether _restoreFinishEvent is signaled here; it is cleared when a
        /// later call or XDeltaComplete will signal for the pair.
        /// </summary>
        private void CopyComplete(ulong fileID, bool bSuccess, RestoreErrors err)
        {
            // The item is read before the closing check; while the form closes, only the signal
            // decision at the end runs.
            RestoreFileInfoItem restoreItem = _restoreWorker.GetItemInRestoreListByID(fileID);

            // Starts true, so a call made while the form closes still signals.
            bool bNeedUpdate = true;
            if (!_bFormClosing)
            {
                bool bNeedRemoveCSItem = false;
                // Set when this item finishes second after its linked item succeeded.
                bool bLinkedSucceeded = false;

                // id is the hash of this item's path and keys the finished list and the delta
                // list; it can differ from fileID, which keys the restore list.
                ulong id = HashGenerator.uComputeHashForString(restoreItem.FilePath);
                // An item that is neither a block source nor a block file is a plain file and
                // finishes on this single callback.
                if (!restoreItem.IsBlockSource && !restoreItem.IsBlockFile)
                {
                    // normal file end here, conversion to file ends in this case
                    RestoreWorkers.FinishedItems fi = new RestoreWorkers.FinishedItems
                    {
                        IsSuccess = bSuccess,
                        ItemPath = !String.IsNullOrEmpty(restoreItem.RestoreLocation) ? restoreItem.RestoreLocation : restoreItem.FilePath,
                        ItemPathHash = id,
                        ErrorCode = err
                    };
                    _restoreWorker.AddFileToFinishedList(fi.ItemPathHash, fi, true);


                    // Drops the transfer and cache fields and the chunk list, and keeps only the
                    // success flag for the finished item.
                    restoreItem.DownloadURL = null;
                    restoreItem.TempCacheLocation = null;
                    restoreItem.RestoreLocation = null;
                    restoreItem.TempDeltaRepository = null;
                    restoreItem.ClearChunks();
                    restoreItem.IsRestoreSuccess = bSuccess;
                    _restoreWorker.AddOrUpdateItemInRestoreList(fileID, restoreItem, true);
                    // Only plain files are marked here for removal from the cold storage database;
                    // block pairs that reach the rebuild are removed in XDeltaComplete.
                    bNeedRemoveCSItem = true;
                }
                else
                {
                    // IsAnyItemFinished tells whether this call is the second half of the pair to
                    // finish.
                    RestoreWorkers.DeltaItem currentDeltaItem = _restoreWorker.GetItemFromDeltaListByID(id);
                    if (currentDeltaItem.IsAnyItemFinished)
                    {
                        bLinkedSucceeded = currentDeltaItem.bIsLinkedItemRestoredSuccessfully;
                        // Both halves succeeded, so the rebuild will do the signaling and
                        // bNeedUpdate is cleared, unless the destination check below fails.
                        if (currentDeltaItem.bIsLinkedItemRestoredSuccessfully && bSuccess != false)
                        {
                            bNeedUpdate = false;

                            bool bRestoreDistinationAccessible = true;

                            // In a cold storage restore the block source may still lack a restore
                            // location, so one is built and checked before the rebuild is queued.
                            if (_restoreWorker.bIsColdStorageRestore)
                            {

                                bool bIsItemDestinationAccessible = false;
                                bool bUserRetrySelection = true;
                                // Repeats while the destination is unreachable and the user picks
                                // Retry; an empty location ends the loop without a dialog.
                                do
                                {
                                    if (string.IsNullOrEmpty(currentDeltaItem.BlockSourceItem.RestoreLocation))
                                    {
                                        // BuildRestoreDestiantion fills the block source's
                                        // RestoreLocation through ref. The new location is copied
                                        // into the restore list item and the delta entry is saved,
                                        // so later lookups by id see it.
                                        VerifyRestoreRequirements.BuildRestoreDestiantion(ref currentDeltaItem.BlockSourceItem, _restoreWorker.Options);

                                        RestoreFileInfoItem bsItem = _restoreWorker.GetItemInRestoreListByID(id);
                                        bsItem.RestoreLocation = currentDeltaItem.BlockSourceItem.RestoreLocation;
                                        _restoreWorker.AddOrUpdateItemInRestoreList(id, bsItem, true);

                                        _restoreWorker.AddOrUpdateItemInDeltaList(id, currentDeltaItem, true);
                                    }

                                    // _lockVerify makes accessibility checks from concurrent
                                    // completion callbacks run one at a time.
                                    lock (_lockVerify)
                                    {
                                        bIsItemDestinationAccessible = VerfiyDestinationAccessibility(currentDeltaItem.BlockSourceItem.RestoreLocation);
                                    }

                                    if (!bIsItemDestinationAccessible)
                                    {
                                        if (!String.IsNullOrEmpty(currentDeltaItem.BlockSourceItem.RestoreLocation))
                                        {
                                            string errorStr = String.Format(GHelper.GetResourceString("IDS_RESTORE_DESTINATION_ERR", true), currentDeltaItem.BlockSourceItem.RestoreLocation);
                                            // MsgBox.Show blocks this callback thread until the
                                            // user answers; Retry is the default button.
                                            DialogResult result = MsgBox.Show(errorStr, GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true), MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                                            bUserRetrySelection = (result == DialogResult.Retry);
                                        }
                                        else
                                        {
                                            bUserRetrySelection = false;
                                        }
                                    }
                                }
                                while (!bIsItemDestinationAccessible && bUserRetrySelection != false);


                                // An unreachable destination fails the pair with DestinationInaccessible,
                                // skips the rebuild and signals here.
                                if (!bIsItemDestinationAccessible)
                                {
                                    // Clearing bSuccess makes the failed count and the progress
                                    // report below treat this half as a failure.
                                    bSuccess = false;
                                    bNeedUpdate = true;
                                    RestoreWorkers.FinishedItems fi = new RestoreWorkers.FinishedItems
                                    {
                                        IsSuccess = false,
                                        ItemPath = !String.IsNullOrEmpty(restoreItem.RestoreLocation) ? restoreItem.RestoreLocation : restoreItem.FilePath,
                                        ItemPathHash = id,
                                        ErrorCode = RestoreErrors.DestinationInaccessible
                                    };
                                    _restoreWorker.AddFileToFinishedList(fi.ItemPathHash, fi, true);
                                    restoreItem.IsRestoreSuccess = false;
                                    _restoreWorker.AddOrUpdateItemInRestoreList(fileID, restoreItem, true);
                                    bRestoreDistinationAccessible = false;
                                }




                            }

                            // Only a reachable destination, or any restore that is not cold
                            // storage, hands the pair to the rebuild queue, whose end is handled
                            // by XDeltaComplete.
                            if (bRestoreDistinationAccessible != false)
                                _restoreWorker.AddItemToDeltaQueue(currentDeltaItem); // no delta file means no more conversion, add to CS
                        }
                        else
                        {
                            // Either the linked half or this half failed, so this half is recorded
                            // as failed with the incoming error and bNeedUpdate stays true, giving
                            // one signal for the pair. For example, if the block file failed first
                            // and the source then succeeds, bSuccess is forced false here and the
                            // source adds one to the failed count below.
                            bSuccess = false;
                            RestoreWorkers.FinishedItems fi = new RestoreWorkers.FinishedItems
                            {
                                IsSuccess = false,
                                ItemPath = !String.IsNullOrEmpty(restoreItem.RestoreLocation) ? restoreItem.RestoreLocation : restoreItem.FilePath,
                                ItemPathHash = id,
                                ErrorCode = err
                            };
                            _restoreWorker.AddFileToFinishedList(fi.ItemPathHash, fi, true);
                            restoreItem.IsRestoreSuccess = false;
                            _restoreWorker.AddOrUpdateItemInRestoreList(fileID, restoreItem, true);
                        }
                    }
                    else
                    {
                        // First half to finish: its result is stored in the delta entry for its
                        // partner to read, and nothing is signaled yet.
                        bNeedUpdate = false;
                        currentDeltaItem.IsAnyItemFinished = true;
                        currentDeltaItem.bIsLinkedItemRestoredSuccessfully = bSuccess;
                        restoreItem.IsRestoreSuccess = bSuccess;

                        _restoreWorker.AddOrUpdateItemInRestoreList(fileID, restoreItem, true);
                        _restoreWorker.AddOrUpdateItemInDeltaList(id, currentDeltaItem, true);

                    }

                }
                if (!bSuccess)
                {
                    lock (FailedCountLock)
                    {
                        // Plain files and block sources add to the failed count. A failure
                        // reported on a block file counts only when its source succeeded (else
                        // the source's failure counted), so a failed pair counts once.
                        if (restoreItem.IsBlockFile == false || restoreItem.IsBlockSource == true || bLinkedSucceeded)
                            _totalFailedCount += 1;
                    }

                    // A failed ranged file is passed to AddCSFileToAbortList under its restore
                    // list ID.
                    if (restoreItem.IsRangedFile)
                        AddCSFileToAbortList(fileID);
                }

                if (_restoreWorker.bIsColdStorageRestore)
                {
                    if (bNeedRemoveCSItem)
                    {
                        _restoreWorker.RemoveReadyCSItemFromDB(fileID);
                    }
                }

                // For ranged files, pending transactions are committed after every completion,
                // success or failure.
                if (restoreItem.IsRangedFile)
                    _restoreWorker.ForceCommitAllPendingTransactions(true);

                #region "Update Progress"
                // A copy is reported as finished, with progress and total both equal to the flat
                // size; the name prefers the restore location over the original path.
                ProgressInfo pi = new ProgressInfo
                {
                    type = ProgressInfo.ProgressType.COPY,
                    fileId = fileID,
                    fileName = Path.GetFileName(!String.IsNullOrEmpty(restoreItem.RestoreLocation) ? restoreItem.RestoreLocation : restoreItem.FilePath),
                    ProgressSizeBytes = restoreItem.FileSizeFlat,
                    TotalFileSizeBytes = restoreItem.FileSizeFlat,
                    bComplete = true,
                    bSuccess = bSuccess
                };
                ComputeProgressDelegate delForm = new ComputeProgressDelegate(ComputeProgress);
                // Invoke blocks until the UI thread has applied the progress.
                this.Invoke(delForm, new object[] { new object[] { pi } });
                #endregion
            }
            // False only when a later call or the rebuild will signal for this item.
            if (bNeedUpdate)
            {
                _restoreFinishEvent.Signal();
            }
        }

        #endregion

        #region "Download related"

        /// <summary>
        /// fileID is either a chunk offset ID or a file ID. The work runs under
        /// _globalDownloadEventsLock, which DownloadProgress and DownloadError also take, so
        /// download callbacks are handled one at a time. The method lowers the active download
        /// count, records the ID in the current batch, and then queues a copy or calls CopyComplete
        /// directly; bNeedCopy false sends even a success straight to CopyComplete. Exceptions are
        /// logged, and the finally block signals the batch countdown.
        /// </summary>
        void DownloadComplete(DalvoniaErrorCodes code, ulong fileID, RestoreErrors error, bool bNeedCopy = true)
        {
            try
            {

                lock (_globalDownloadEventsLock)
                {

                    lock (_ndownloadcountlock)
                    {
                        // The count stops at zero, so extra completions never make it negative.
                        if (_ncdownloadCount > 0)
                        {
                            _ncdownloadCount--;
                            CoreStaticMembers.ologger.LogToFile(String.Format("***********%%Download Complete%% Download Count: {0} *******************", _ncdownloadCount));
                        }
                    }

                    bool bIsChunk = false;
                    // A return of 0 means fileID is not a known chunk offset and is treated as the
                    // file's own ID; a nonzero result is the owning file, and the call is marked
                    // as a chunk.
                    ulong realFileID = _restoreWorker.GetFileIdFromOffset(fileID);
                    if (realFileID == 0)
                    {
                        //not a chunk
                        realFileID = fileID;
                    }
                    else
                    {
                        bIsChunk = true;
                    }

                    RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(realFileID);


                    CoreStaticMembers.ologger.LogToFile(String.Format("Download Completed for File: {0} ### Error: {1}", item.FilePath, code.ToString()));

                    if (!_bFormClosing)
                    {
                        if (!string.IsNullOrEmpty(item.FilePath))
                        {
                            lock (DownloadFinishLock)
                            {
                                // The raw ID is stored, so each chunk of a ranged file is recorded
                                // separately; a duplicate or a null batch list adds nothing.
                                if (_currentDownloadBatchFinishedIDs != null && !_currentDownloadBatchFinishedIDs.Contains(fileID))
                                {
                                    _currentDownloadBatchFinishedIDs.Add(fileID);
                                }
                            }

                            // Only a successful download with bNeedCopy set reaches the copy path,
                            // and it first hides any error window and stops the retry timer; every
                            // other case finishes through CopyComplete below.
                            if (bNeedCopy && code == DalvoniaErrorCodes.Success)
                            {

                                //hide any error messages
                                HideNonBlockingErrorMessage();
                                // copy the file here
                                bool bQueueCopy = true;
                                RestoreWorkers.CopyItem ci = new RestoreWorkers.CopyItem
                                {
                                    RestoreItem = item
                                };

                                // A chunk of a ranged file carries its byte range and temp
                                // location in the copy item. A chunk whose info is not valid is
                                // not queued and fails below as FailedCopy. A ranged file reported
                                // under its own ID is queued as a whole.
                                if (item.IsRangedFile)
                                {
                                    if (bIsChunk)
                                    {
                                        RestoreChunkInfo chunk = item.GetChunkInfoFromId(fileID);

                                        if (chunk.IsValid)
                                        {
                                            ci.IsRanged = true;
                                            ci.RangeOffsetId = fileID;
                                            ci.RangeStart = chunk.RangeStart;
                                            ci.RangeEnd = chunk.RangeEnd;
                                            ci.ChunkLocation = chunk.TempCacheLocation;
                                        }
                                        else
                                            bQueueCopy = false;
                                    }
                                }

                                // FailedCopy applies to an invalid chunk. DestinationInaccessible replaces it
                                // when the destination cannot be reached.
                                RestoreErrors errorToCopyComplete = RestoreErrors.FailedCopy;


                                // In a cold storage restore the destination is built and checked
                                // the same way as in CopyComplete, but only for items still set to
                                // be queued.
                                if (_restoreWorker.bIsColdStorageRestore)
                                {
                                    bool bIsItemDestinationAccessible = false;
                                    bool bUserRetrySelection = true;

                                    if (bQueueCopy)
                                    {
                                        do
                                        {
                                            if (string.IsNullOrEmpty(item.RestoreLocation))
                                            {
                                                // BuildRestoreDestiantion fills item.RestoreLocation
                                                // through ref; the item is saved under the file ID,
                                                // not the chunk ID.
                                                VerifyRestoreRequirements.BuildRestoreDestiantion(ref item, _restoreWorker.Options);
                                                _restoreWorker.AddOrUpdateItemInRestoreList(realFileID, item, true);
                                            }

                                            lock (_lockVerify)
                                            {
                                                bIsItemDestinationAccessible = VerfiyDestinationAccessibility(item.RestoreLocation);
                                            }

                                            if (!bIsItemDestinationAccessible)
                                            {
                                                if (!String.IsNullOrEmpty(item.RestoreLocation))
                                                {
                                                    string errorStr = String.Format(GHelper.GetResourceString("IDS_RESTORE_DESTINATION_ERR", true), item.RestoreLocation);
                                                    DialogResult result = MsgBox.Show(errorStr, GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true), MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                                                    bUserRetrySelection = (result == DialogResult.Retry);
                                                }
                                                else
                                                {
                                                    bUserRetrySelection = false;
                                                }
                                            }
                                        }
                                        while (!bIsItemDestinationAccessible && bUserRetrySelection != false);

                                        // The user cancelled or no location could be built, so the
                                        // item is not queued and fails with
                                        // DestinationInaccessible.
                                        if (!bIsItemDestinationAccessible)
                                        {
                                            bQueueCopy = false;
                                            errorToCopyComplete = RestoreErrors.DestinationInaccessible;
                                        }
                                    }
                                }


                                if (bQueueCopy)
                                {
                                    _restoreWorker.AddItemToCopyQueue(ci);
                                }
                                else
                                {
                                    //It is a chunk with noting inside it.
                                    CopyComplete(realFileID, false, errorToCopyComplete);
                                }
                            }
                            else
                            {
                                // The error given is passed through unchanged. Without one the
                                // error is Success when the code is Success, and FailedDownload
                                // for any other code; only a success or an existing file counts.
                                if (error == RestoreErrors.Success)
                                    error = (code == DalvoniaErrorCodes.Success) ? RestoreErrors.Success : RestoreErrors.FailedDownload;
                                // CopyComplete gets success only when code is Success and error is
                                // Success or SuccessSkip. For example, code ConnectionError with
                                // error Success turns into FailedDownload and a failure, while
                                // code Success with error SuccessSkip passes as a success with
                                // SuccessSkip.
                                CopyComplete(realFileID, code == DalvoniaErrorCodes.Success && (error == RestoreErrors.Success || error == RestoreErrors.SuccessSkip), error);
                            }

                            #region "Update Progress"

                            // The download is shown as finished, with progress equal to total;
                            // ranged files use FillSize and other files their compressed size.
                            ProgressInfo pi = new ProgressInfo
                            {
                                type = ProgressInfo.ProgressType.DOWNLOAD,
                                fileId = fileID,
                                fileName = Path.GetFileName(item.RestoreLocation)
                            };
                            ulong downloadedSize = item.IsRangedFile ? item.FillSize : item.FileSizeCompressed;
                            pi.ProgressSizeBytes = downloadedSize;
                            pi.TotalFileSizeBytes = downloadedSize;
                            ComputeProgressDelegate delForm = new ComputeProgressDelegate(ComputeProgress);

                            // BeginInvoke posts the update without waiting, so this thread does
                            // not block on the UI thread while it holds the locks.
                            this.BeginInvoke(delForm, new object[] { new object[] { pi } });

                            #endregion
                        }
                        else
                        {
                            // The item is not in the restore list, so the file is counted as
                            // finished here and the method returns; the finally block still
                            // signals the batch countdown.
                            CoreStaticMembers.ologger.LogToFile("Downloaded item cannot be found in restore list", GenieLog.LogActionStatus.Failure, GenieLog.LogActionType.FileAccess);
                            _restoreFinishEvent.Signal();
                            return;
                        }

                        // Failures are logged after they have been passed to CopyComplete.
                        if (code != DalvoniaErrorCodes.Success)
                        {
                            CoreStaticMembers.ologger.LogToFile("Downloaded Failed: " + item.FilePath, GenieLog.LogActionStatus.Failure, GenieLog.LogActionType.FileAccess);
                        }



                    }
                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception handling a download completion", ex);
            }
            finally
            {
                // The batch countdown is signaled for every completion, failed ones included, once
                // the file is queued or finished: at zero the feeder ends this download thread.
                // RetryTimerElapsed reads its remaining count.
                if (_downloadBatchEvent != null)
                {
                    CoreStaticMembers.ologger.LogToFile("@@@@@@@@ SIGNALING COMPLETE EVENT COUNTDOWN");
                    // Signaled once per call, including after exceptions and the early return
                    // above.
                    _downloadBatchEvent.Signal();
                }
            }
        }

        /// <summary>
        /// Maps a chunk offset ID to its file the same way DownloadComplete does and posts a
        /// non-blocking progress update. fileCount and uploadedBuffer are passed through as Count
        /// and DownloadSpeed. Any exception is swallowed.
        /// </summary>
        public void DownloadProgress(string fileName, long transferred, long totalSize, int fileCount, long uploadedBuffer, ulong fileID)
        {
            try
            {
                lock (_globalDownloadEventsLock)
                {
                    // Any progress callback hides the error window and stops the retry timer, so a
                    // transfer that resumes clears a shown error.
                    HideNonBlockingErrorMessage(); ;

                    ulong realFileID = _restoreWorker.GetFileIdFromOffset(fileID);

                    if (realFileID == 0)
                    {
                        realFileID = fileID;
                    }

                    RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(realFileID);

                    if (!String.IsNullOrEmpty(item.FilePath) && !_bFormClosing)
                    {

                        #region "Update Progress"
                        ProgressInfo pi = new ProgressInfo
                        {
                            type = ProgressInfo.ProgressType.DOWNLOAD,
                            fileId = fileID,
                            fileName = Path.GetFileName(item.RestoreLocation),
                            ProgressSizeBytes = (ulong)transferred,
                            TotalFileSizeBytes = item.FileSizeCompressed,
                            DownloadSpeed = (ulong)uploadedBuffer,
                            Count = fileCount

                        };
                        ComputeProgressDelegate delForm = new ComputeProgressDelegate(ComputeProgress);

                        this.BeginInvoke(delForm, new object[] { new object[] { pi } });
                        #endregion
                    }
                }

            }
            catch (Exception)
            { }
        }
        #endregion

        /// <summary>
        /// Hybrid items are reported as downloaded with Success before any transfer, so they go
        /// straight to copying. downloadList must not be null. When it is empty, no download is
        /// started.
        /// </summary>
        private void DoDownload(List<RestoreWorkers.DownloadFileInfo> downloadList, Dictionary<ulong, RestoreFileInfoItem> hybridlist = null)
        {
            // Each hybrid key goes through DownloadComplete's copy path as a success, which also
            // lowers the download count and signals the batch countdown like a real download.
            if (hybridlist != null)
            {
                // A copy: the last completion lets the feeder clear the list while this loop runs.
                foreach (KeyValuePair<ulong, RestoreFileInfoItem> kvp in new List<KeyValuePair<ulong, RestoreFileInfoItem>>(hybridlist))
                {
                    DownloadComplete(DalvoniaErrorCodes.Success, kvp.Key, RestoreErrors.Success, true);
                }
            }

            // Only a non-empty list is handed to the download handler, along with the machine
            // info.
            if (downloadList.Count > 0)
            {
                _downloadHandler.DoDownload(_restoreWorker.GetMachineInfo(), downloadList);
            }
        }

        /// <summary>
        /// Runs on the UI thread through DownloadError. A new error is ignored while another is
        /// being handled, while aborting, or while a retry runs. _eventProcessingOnlineError stays
        /// set from here until the window is shown, so IsProcessingOnlineRestoreError turns away
        /// overlapping errors. Downloads in progress are aborted before the message appears.
        /// </summary>
        void DownloadErrorHandler(object[] param)
        {
            try
            {
                if (param == null)
                {
                    return;
                }

                if (IsProcessingOnlineRestoreError() || IsAbort() || IsRetryingDownload())
                {
                    return;
                }

                _eventProcessingOnlineError.Set();

                if (_downloadHandler != null)
                {
                    _downloadHandler.vDownloadAbort(true);
                }

                // This value is kept when param[0] is missing or is not a DalvoniaErrorCodes.
                DalvoniaErrorCodes code = DalvoniaErrorCodes.ConnectionError;

                try
                {
                    // An invalid cast or a missing element throws, and that is caught, which
                    // leaves the ConnectionError default.
                    code = (DalvoniaErrorCodes)param[0];

                }
                catch (Exception)
                { }

                // The message, link ID and link text come from three switches that group the codes
                // the same way.
                ShowNonBlockingErrorMessage(GetRestoreErrorString(code), GetRestoreErrorLinkID(code), GetRestoreErrorLinkString(code));

                _eventProcessingOnlineError.Reset();

            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Maps error codes to resource strings: quota exceeded and account suspended share one
        /// message, the three login codes share one, and unlisted codes get the general one.
        /// </summary>
        string GetRestoreErrorString(DalvoniaErrorCodes code)
        {
            switch (code)
            {
                case DalvoniaErrorCodes.AccountExpired:
                    return GHelper.GetResourceString("IDS_ERR_ACCOUNT_EXPIRED_CONTACT", true);

                case DalvoniaErrorCodes.AccountQuotaExceeded:
                    return GHelper.GetResourceString("IDS_ERR_ACCOUNT_SUSPENDED", true);

                case DalvoniaErrorCodes.AccountSuspended:
                    return GHelper.GetResourceString("IDS_ERR_ACCOUNT_SUSPENDED", true);

                case DalvoniaErrorCodes.InvalidUsername:
                case DalvoniaErrorCodes.NoPendingServer:
                case DalvoniaErrorCodes.AuthenticationError:
                    return GHelper.GetResourceString("ERR_ONLINE_AUTHENTICATION", true);

                case DalvoniaErrorCodes.ArchiveMachine:
                    return GHelper.GetResourceString("ERR_ONLINE_ACCOUNT_ARCHIVED", true);

                case DalvoniaErrorCodes.DeletedMachine:
                    return GHelper.GetResourceString("ERR_ONLINE_ACCOUNT_DELETED", true);

                case DalvoniaErrorCodes.UserSuspended:
                    return GHelper.GetResourceString("IDS_ERR_USER_SUSPENDED", true);

                case DalvoniaErrorCodes.ConnectionError:
                    return GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION", true);

                default:
                    return GHelper.GetResourceString("IDS_ERR_GENERAL", true);
            }
        }

        /// <summary>
        /// All account codes share LINK_DALVONIA2_UNSPECIFIED, except AccountExpired.
        /// Connection failures and unlisted codes share one ID.
        /// </summary>
        int GetRestoreErrorLinkID(DalvoniaErrorCodes code)
        {
            // The three switches group codes alike, so an added code must go into each of them.
            LinkBuilder lB = LinkBuilder.GetInstance();
            switch (code)
            {
                case DalvoniaErrorCodes.AccountExpired:
                    return 298;
                case DalvoniaErrorCodes.AccountQuotaExceeded:
                case DalvoniaErrorCodes.AccountSuspended:
                case DalvoniaErrorCodes.InvalidUsername:
                case DalvoniaErrorCodes.NoPendingServer:
                case DalvoniaErrorCodes.AuthenticationError:
                case DalvoniaErrorCodes.ArchiveMachine:
                case DalvoniaErrorCodes.DeletedMachine:
                case DalvoniaErrorCodes.UserSuspended:
                    return LinkBuilder.LINK_DALVONIA2_UNSPECIFIED;
                case DalvoniaErrorCodes.ConnectionError:
                default:
                    return LinkBuilder.LINK_DALVONIA2_OOPS;
            }
        }

        /// <summary>
        /// Link text is empty for account codes, a support text for an expired account, and the
        /// connection troubleshooting text for ConnectionError and unlisted codes.
        /// </summary>
        string GetRestoreErrorLinkString(DalvoniaErrorCodes code)
        {
            switch (code)
            {
                case DalvoniaErrorCodes.AccountExpired:
                    return GHelper.GetResourceString("IDS_LINK_CONTACT_SUPPORT", true);
                case DalvoniaErrorCodes.AccountQuotaExceeded:
                case DalvoniaErrorCodes.AccountSuspended:
                case DalvoniaErrorCodes.InvalidUsername:
                case DalvoniaErrorCodes.NoPendingServer:
                case DalvoniaErrorCodes.AuthenticationError:
                case DalvoniaErrorCodes.ArchiveMachine:
                case DalvoniaErrorCodes.DeletedMachine:
                case DalvoniaErrorCodes.UserSuspended:
                    return "";
                case DalvoniaErrorCodes.ConnectionError:
                default:
                    return GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION", true);
            }
        }

        /// <summary>
        /// Marshals itself to the UI thread with a blocking Invoke. One SimpleErrorMessage window
        /// is reused; it is created when it is missing or disposed. A visible window that already
        /// shows the same text is not brought forward again. The retry timer is started in every
        /// case unless it is already running.
        /// </summary>
        void ShowNonBlockingErrorMessage(string message, int LinkID, string LinkText)
        {
            //check if invoke required
            if (this.InvokeRequired)
            {
                _nonBlockDel = new ShowNonBlockDel(ShowNonBlockingErrorMessage);
                this.Invoke(_nonBlockDel, new object[] { message, LinkID, LinkText });
                return;
            }

            if (_bFormClosing)
                return;

            bool bShouldBringWindowToFront = true;
            if (_simpleMsg == null || _simpleMsg.IsDisposed || _simpleMsg.Disposing)
            {
                // Retry and Cancel handlers are attached only when the window is created, so a
                // reused window never gets them twice.
                _simpleMsg = new SimpleErrorMessage(SimpleErrorMessage.SimpleError.UserSpecifiedError, message, SimpleErrorMessage.BlockMode.NonBlock, SimpleErrorMessage.MessageButtons.ButtonsRetryCancel);
                _simpleMsg.RetryEvent += new SimpleErrorMessage.Delegate(RetryDownload);
                _simpleMsg.CancelEvent += new SimpleErrorMessage.Delegate(AbortRestore);
                _simpleMsg.StartPosition = FormStartPosition.CenterScreen;
                _simpleMsg.ShowInTaskbar = true;
                _simpleMsg.ShowIcon = true;
                _simpleMsg.SetData(message, LinkID, LinkText);
            }
            else
            {
                // Compared without regard to case.
                if (_simpleMsg.Visible && String.Compare(message, _simpleMsg.GetLastData(), true) == 0)
                {
                    bShouldBringWindowToFront = false;
                }
                else
                {
                    _simpleMsg.SetData(message, LinkID, LinkText);
                }
            }
            if (bShouldBringWindowToFront)
            {
                _simpleMsg.Show();
                // Show alone may not bring the window in front of other applications, so
                // SetForegroundWindow is called with its handle.
                Win32.SetForegroundWindow(_simpleMsg.Handle);
            }
            //Start retry timer
            CheckStartRetryTimer();
        }

        /// <summary>
        /// Runs on the UI thread, creating the delegate on first use. It hides the window without
        /// disposing it, so ShowNonBlockingErrorMessage can reuse it, and it stops the retry timer.
        /// </summary>
        void HideNonBlockingErrorMessage()
        {
            //check if invoke required
            if (this.InvokeRequired)
            {
                if (_nonBlockHideDel == null)
                {
                    _nonBlockHideDel = new HideNonBlock(HideNonBlockingErrorMessage);
                }
                this.Invoke(_nonBlockHideDel, null);
                return;
            }

            if (_simpleMsg != null)
            {
                _simpleMsg.Hide();
            }

            StopRetryTimer();
        }

        /// <summary>
        /// The Retry button runs the retry logic at once instead of waiting for the timer.
        /// </summary>
        void RetryDownload()
        {
            HideNonBlockingErrorMessage();
            RetryTimerElapsed(null, null);
        }

        /// <summary>
        /// The Cancel button runs the abort button's handler; the window is hidden only if an abort
        /// actually began, so a declined abort leaves it visible.
        /// </summary>
        void AbortRestore()
        {

            BtnAbortRestoreClick(null, null);
            if (IsAbort())
            {
                HideNonBlockingErrorMessage();
            };
        }

        /// <summary>
        /// The interval of 300000 ms is five minutes; the timer and its handler are set up only
        /// once. A running timer is left alone, so repeated errors do not restart its period.
        /// </summary>
        void CheckStartRetryTimer()
        {
            //Do not start download retry if new retry timer is running
            if (IsRetryTimerRunning())
            {
                CoreStaticMembers.ologger.LogToFile("Retry timer running, will not start a new instance");
                return;
            }

            if (_retryTimer == null)
            {
                _retryTimer = new System.Timers.Timer(300000);
                _retryTimer.Elapsed += RetryTimerElapsed;
            }

            _retryTimer.Enabled = true;
            _retryTimer.Start();
            CoreStaticMembers.ologger.LogToFile("Retry timer started");
        }

        /// <summary>
        /// Stops only a timer that is enabled.
        /// </summary>
        void StopRetryTimer()
        {
            if (IsRetryTimerRunning())
            {
                CoreStaticMembers.ologger.LogToFile("Stopping retry timer");
                _retryTimer.Enabled = false;
                _retryTimer.Stop();

            }
        }

        /// <summary>
        /// Also called directly by RetryDownload. It does nothing while a retry runs or the restore
        /// aborts. When the current batch still has downloads pending and the feeder thread is
        /// alive, it sets _retryEvent for the feeder; otherwise a cold storage restore gets an
        /// immediate list check, and any other restore gets nothing.
        /// </summary>
        void RetryTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            CoreStaticMembers.ologger.LogToFile("Retry timer signaled");

            if (IsRetryingDownload() || IsAbort())
            {
                CoreStaticMembers.ologger.LogToFile("In retry session or aborting restore... Do nothing");

                return;
            }

            StopRetryTimer();

            if (_retryEvent != null && _downloadBatchEvent != null
                && _downloadBatchEvent.GetRemainCount() > 0
                && _downloadFeederThread != null && _downloadFeederThread.IsAlive)
            {
                _retryEvent.Set();
            }
            else if (_restoreWorker.bIsColdStorageRestore)
            {
                StopColdStorageListTimer();
                ColdStorageCheckListElapsed(null, null);
            }
        }

        bool IsRetryTimerRunning()
        {
            return (_retryTimer != null && _retryTimer.Enabled);
        }

        bool IsProcessingOnlineRestoreError()
        {
            // WaitOne with a zero timeout tests the event's state without waiting.
            return (_eventProcessingOnlineError.WaitOne(0));
        }

        bool IsRetryingDownload()
        {
            // A missing event counts as not retrying.
            if (_retryEvent == null)
                return false;

            return _retryEvent.WaitOne(0);
        }

        /// <summary>
        /// Marshals the error to DownloadErrorHandler with a blocking Invoke while holding
        /// _globalDownloadEventsLock, so download completions and progress wait until the handler
        /// returns. Errors during a form close are dropped, and exceptions are swallowed.
        /// </summary>
        void DownloadError(DalvoniaErrorCodes code)
        {
            try
            {
                lock (_globalDownloadEventsLock)
                {
                    if (!_bFormClosing)
                    {
                        //block further errors until the currect one stopped/retry process done

                        object[] param = new object[] { code };
                        DownloadErrorHandlerDelegate errorDel = new DownloadErrorHandlerDelegate(DownloadErrorHandler);
                        this.Invoke(errorDel, new object[] { param });

                    }
                }
            }
            catch (Exception)
            {

            }
        }

        #region ColdStorageHandling
        /// <summary>
        /// The interval of 900000 ms is fifteen minutes; the timer and its handler are created
        /// once, and a running timer is left as it is.
        /// </summary>
        void CheckStartColdStorageListTimer()
        {
            if (IsColdStorageListTimerRunning())
            {
                return;
            }
            CoreStaticMembers.ologger.LogToFile("Starting List Timer");
            if (_coldStorageListCheckTimer == null)
            {
                _coldStorageListCheckTimer = new System.Timers.Timer(900000);
                _coldStorageListCheckTimer.Elapsed += ColdStorageCheckListElapsed;

            }

            _coldStorageListCheckTimer.Enabled = true;
            _coldStorageListCheckTimer.Start();
        }

        /// <summary>
        /// Stops the timer without checking its state; a timer not yet created is skipped.
        /// </summary>
        void StopColdStorageListTimer()
        {
            if (_coldStorageListCheckTimer != null)
            {
                _coldStorageListCheckTimer.Enabled = false;
                _coldStorageListCheckTimer.Stop();
            }
        }

        bool IsColdStorageListTimerRunning()
        {
            return (_coldStorageListCheckTimer != null && _coldStorageListCheckTimer.Enabled);
        }


        /// <summary>
        /// Runs on its own thread. It stops the list timer so no second check is triggered, commits
        /// pending transactions, and polls every 500 ms until the feeder thread ends before sending
        /// the request.
        /// </summary>
        void CheckListThread()
        {
            StopColdStorageListTimer();
            _restoreWorker.ForceCommitAllPendingTransactions(true);
            //first wait for the downloader thread to finish its job
            while (_downloadFeederThread != null && _downloadFeederThread.IsAlive)
            {
                Thread.Sleep(500);
            }
            // to make sure missing chunks would not be found because of the lock
            lock (_feederLock)
            {
                SendColdStorageListCheckRequest();
            }
        }


        void ColdStorageCheckListElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Each call starts a new thread and replaces the stored reference; an earlier check
            // thread keeps running.
            _ThisForm._csListCheckThread = new Thread(CheckListThread);
            _ThisForm._csListCheckThread.Start();
        }

        #endregion
	}
}
