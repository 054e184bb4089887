/*
 * Runs a restore from building the file list through to the final UI update, and turns progress
 * reports from worker threads into the form's progress display. StartPopulation drives a hidden
 * PopulateFiles form, polling it every 500 ms, then sets the file and size totals and starts
 * StartRestore on its own thread. StartRestore sizes a countdown to the items still to restore,
 * starts a feeder or a cold storage list-check thread, and blocks until the countdown completes or
 * _abortEvent is set before it invokes FinalizeRestore. Progress callbacks are marshalled to
 * ComputeProgress, which under LockProgress keeps each file's last reported byte count so only
 * increases are added, weights download bytes 70% and copy bytes 30%, and throttles calls to
 * UpdateProgressUI. Cold storage file aborts collect in _abortList under _abortFileLock and are
 * sent in batches from a five minute timer, and failed batches are queued again.
 */
namespace Dalvonia {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Timers;
    using System.Windows.Forms;
    using Transitions;
    using Dalvonia.CommonTypes;
    using QuavaNix;

    public partial class RestoreForm : Form {

        /// <summary>
        /// When called off the UI thread this re-enters itself through Invoke, so the label is only
        /// written on the UI thread and the caller waits until that is done.
        /// </summary>
        private void SetCSIdleState() {
            if(this.InvokeRequired) {

                SetCSIdleDelegate d = new SetCSIdleDelegate(this.SetCSIdleState);
                this.Invoke(d);
            } else {
                lblFileNameStatus.Text = string.Format(GHelper.GetResourceString("IDS_RESTORE_CS_WAIT", true));
            }
        }

        /// <summary>
        /// Marshals to the UI thread, passing bHide along. If a job ID is known it shows the
        /// AbortCSJob dialog modally for the current worker. In every case it then tries to remove
        /// the local cold storage job directory and marks the job as aborted.
        /// </summary>
        private void AbortColdStorageJob(bool bHide = false) {
            if(this.InvokeRequired) {
                this.Invoke(new AbortCSJobDelegate(this.AbortColdStorageJob), bHide);
            } else {
                // Without a job ID there is nothing to abort on the server, so only the local
                // cleanup below runs.
                if(!string.IsNullOrEmpty(_restoreWorker.sColdStorageJobID)) {
                    AbortCSJob frmAbortCSJob = new AbortCSJob();
                    if(bHide)
                        frmAbortCSJob.Visible = false;
                    frmAbortCSJob.SetWorker(_restoreWorker);
                    frmAbortCSJob.StartPosition = FormStartPosition.CenterParent;
                    frmAbortCSJob.IsHidden = bHide;
                    // ShowDialog blocks until the dialog closes, so the directory cleanup below
                    // only starts after the abort dialog has finished.
                    frmAbortCSJob.ShowDialog();
                } else {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Cannot Abort CSJob, the job ID does not exist");
                }
                
                Settings settings = Settings.GetInstance();
                // Directory.Delete without the recursive flag fails on a directory that still has
                // content, so the directory is emptied first.
                if(Directory.Exists(settings._DalvoniaPaths.CSRestoreJobPath)) {
                    int nTrialNumber = 0;
                    bool bSuccess = false;
                    // nTrialNumber only grows when an exception is caught, so the loop stops at
                    // the first success or after the fifth failed attempt, with no pause between
                    // attempts.
                    do {
                        try {
                            PathHelper.EmptyDirectory(settings._DalvoniaPaths.CSRestoreJobPath);
                            Directory.Delete(settings._DalvoniaPaths.CSRestoreJobPath);
                            bSuccess = true;
                            // This inner try keeps a registry failure from reaching the outer
                            // catch, so a directory that was already deleted is not counted as a
                            // failed attempt and retried.
                            try
                            {
                                // Counterpart of the call with false that StartRestore makes when
                                // it creates a new cold storage job.
                                Policy.WriteRestoreRunCommandInRegistry(true);
                            }
                            catch (Exception exRunDs)
                            {
                            }
                        } catch(Exception e) {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception deleting CS job directory");
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception: ", e);
                            nTrialNumber++;
                        }
                    } while((nTrialNumber < 5) && !bSuccess);
                }
                // Set even when no job ID existed or every delete attempt failed.
                _bIsCSJobAlreadyAborted = true;
            }
        }

        [STAThread]
        private void StartRestore() {
            if(_ThisForm._restoreWorker.GetRestoreListSize() > 0) {
                _sendCompleteResponse = new ManualResetEvent(false);

                // The status report thread starts before either restore path is chosen, so it runs
                // for normal and cold storage restores alike.
                _statusReportThread = new Thread(ReportStatusThread);
                _statusReportThread.Start();

                if(_BrowserCache != null)
                    _BrowserCache.Clear();
                if(VisitedDirs != null)
                    VisitedDirs.Clear();

                // The countdown counts only items still to restore: list size minus delta items
                // minus items already finished. Example: 100 items, 10 deltas and 30 finished from
                // a resumed job give a count of 60. WaitAny below returns index 0 once the count
                // reaches zero.
                _ThisForm._restoreFinishEvent = new GCountdownEvent(_ThisForm._restoreWorker.GetRestoreListSize() - _restoreWorker.GetDeltaListSize()
                    - _restoreWorker.GetFinishedItemsCount());

                // A normal restore hands the work to DownloadFeeder, while a cold storage restore
                // first prepares the job on the server side.
                if(!_ThisForm._restoreWorker.bIsColdStorageRestore) {
                    _ThisForm._downloadFeederThread = new Thread(DownloadFeeder);
                    _ThisForm._downloadFeederThread.Start();
                }
                else {
                    if(!ContinueOldCSRestore)
                    {
                        SetCSIdleState();
                    }

                    // Only a new cold storage job creates its job XML; outside server mode it also
                    // writes the registry run command with false.
                    if(!ContinueOldCSRestore) {
                        _restoreWorker.CreateCSRestoreJobXml();
                        if (!_settingsObj.IsServerMode())
                        {
                            try
                            {
                                Policy.WriteRestoreRunCommandInRegistry(false);
                            }
                            catch (Exception exRunDs)
                            {
                            }
                        }
                    }

                    // Interactive sessions let the user decide about items that cannot be
                    // restored. Non-interactive sessions log, close the UI and the app, and return
                    // without waiting or calling FinalizeRestore.
                    Dictionary<ulong, RestoreWorkers.NonRestorableItems> nonRestorableItems = GetNonRestorableItems();

                    if(nonRestorableItems.Count > 0) {
                        if (System.Environment.UserInteractive)
                        {
                            PromptNonRestorableItems(nonRestorableItems);
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogError("Some files cannot be restored, possible destination inaccessible issue... closing application");
                            ForceCloseUI(false, true);
                            QuavaNixMain.CloseApp();
                            return;
                        }
                        
                    }
                    nonRestorableItems.Clear();

                    // Nothing further starts once an abort is requested; the wait below then
                    // returns at once with index 1.
                    if(!IsAbort()) {
                        _restoreWorker.ForceCommitAllPendingTransactions(true);                        

                        // Items already ready on the server go straight to the cold storage
                        // download feeder. Otherwise, if nothing is left to restore, as when every
                        // item of a resumed job already finished, the job is aborted and its data
                        // cleared at once; in all other cases a thread polls the server list.
                        if(_restoreWorker.PendingCSReadyIDs.Count > 0) {
                            _ThisForm._downloadFeederThread = new Thread(() => ColdStorageDownloadFeeder(_restoreWorker.PendingCSReadyIDs));
                            _ThisForm._downloadFeederThread.Start();
                        } else {
                            if(_restoreFinishEvent.GetRemainCount() == 0) {
                                AbortColdStorageJob();
                                ClearCSData();
                            } else {
                                _ThisForm._csListCheckThread = new Thread(CheckListThread);
                                _ThisForm._csListCheckThread.Start();
                            }
                        }
                    }
                } //else (cold storage)

                // WaitAny returns the lowest signalled index, so when both handles are set the
                // completion branch (0) wins over the abort branch (1).
                int nFinishEventIndex = WaitHandle.WaitAny(new WaitHandle[] { _restoreFinishEvent.GetHandle(), _abortEvent });

                switch(nFinishEventIndex) {
                    case 0:
                        // On completion of a cold storage restore, the list timer stops, IDs the
                        // server has not yet confirmed are reported in one last check request,
                        // pending transactions are committed with false and the local job data is
                        // cleared.
                        if (_restoreWorker.bIsColdStorageRestore)
                        {
                            StopColdStorageListTimer();
                            if (_lastNonConfirmedIDs.Count > 0)
                            {
                                SendColdStorageListCheckRequest();
                            }
                            _restoreWorker.ForceCommitAllPendingTransactions(false);
                            ClearCSData();
                        }
                        CoreStaticMembers.ologger.LogToFile("Restore Finished");
                        break;
                    case 1:
                        CoreStaticMembers.ologger.LogToFile("Restore Aborted");
                        break;
                }

            }
            // This also runs when the restore list was empty or the restore was aborted, so
            // FinalizeRestore handles every outcome unless the form is already closing.
            if(!_bFormClosing)
            {
                RestoreForm.FinishDelegate d = new RestoreForm.FinishDelegate(this.FinalizeRestore);
                this.Invoke(d);
            }

        }

        /// <summary>
        /// True when no countdown has been created yet or its handle is already signalled;
        /// WaitOne(0) tests the handle without blocking.
        /// </summary>
        private bool IsRestoreDone() {
            return _restoreFinishEvent == null || _restoreFinishEvent.GetHandle().WaitOne(0);
        }

        /// <summary>
        /// Queues one cold storage file ID for the next batched abort; the lock guards _abortList
        /// against the timer callback and the abort thread.
        /// </summary>
        private void AddCSFileToAbortList(ulong fileid) {
            lock(_abortFileLock)
                _abortList.Add(fileid);

        }

        /// <summary>
        /// Batch form of AddCSFileToAbortList, under the same lock.
        /// </summary>
        private void AddCSFilesToAbortList(List<ulong> fileIds) {
            lock(_abortFileLock)
                _abortList.AddRange(fileIds);
        }

        /// <summary>
        /// The timer is created once and only (re)started afterwards. 300000 ms is five minutes,
        /// and since AutoReset defaults to true it keeps firing until StopAbortFilesTimer is
        /// called.
        /// </summary>
        private void CheckStartCSAbortFilesTimer() {
            if(_abortFilesTimer == null) {
                _abortFilesTimer = new System.Timers.Timer();
                _abortFilesTimer.Interval = 300000; // Every 5 mins
                _abortFilesTimer.Elapsed += CSAbortFilesElapsed;
            }
            _abortFilesTimer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread. An empty list leaves the timer running. Otherwise the
        /// timer stops, the list is copied and cleared under the lock, and the request goes out on
        /// a new thread so the network call happens outside the lock.
        /// </summary>
        private void CSAbortFilesElapsed(object sender, ElapsedEventArgs e) {
            lock(_abortFileLock) {
                if(_abortList.Count == 0)
                    return;
                StopAbortFilesTimer();
                // The copy is handed to the abort thread while the shared list is cleared, so IDs
                // added meanwhile land in the fresh list.
                List<ulong> files = new List<ulong>(_abortList);
                _abortList.Clear();

                Thread thread = new Thread(() => CSAbortFiles(files));
                thread.Start();
            }
        }

        /// <summary>
        /// Sends one abort request for the whole batch. After a successful batch the timer stays
        /// stopped until CheckStartCSAbortFilesTimer is called again; an empty batch or a failure
        /// restarts it.
        /// </summary>
        private void CSAbortFiles(List<ulong> files) {
            if(files.Count == 0) {
                CheckStartCSAbortFilesTimer();
                return;
            }

            CoreStaticMembers.ologger.LogToFile("Aborting Files");
            CoreStaticMembers.ologger.LogToFile("Files to abort count: " + files.Count);
            AbortCSFilesHandler abort = new AbortCSFilesHandler();
            abort.SetWorker(_restoreWorker);
            abort.SetSettings(_settingsObj);
            abort.SetFiles(files);
            abort.vSendOnlineHandlerRequest(_restoreWorker.GetMachineInfo());

            // A failed batch is appended back to whatever arrived meanwhile so it is retried on
            // the next tick. Example: a batch of 3 fails while 2 new IDs were queued, so the count
            // goes from 2 to 5.
            if(abort.GetAbortResult() != AbortCSFilesHandler.AbortFilesResult.SUCCESSFULL) {
                lock(_abortFileLock) {
                    CoreStaticMembers.ologger.LogError("Abort files failed");
                    CoreStaticMembers.ologger.LogError("Adding failed abort files to abort list");
                    CoreStaticMembers.ologger.LogError("Abort list old count: " + _abortList.Count);
                    _abortList.AddRange(files);
                    CoreStaticMembers.ologger.LogError("Abort list new count: " + _abortList.Count);
                }
                CheckStartCSAbortFilesTimer();
            }
        }

        /// <summary>
        /// Only stops the timer; the instance is kept so CheckStartCSAbortFilesTimer can restart
        /// it.
        /// </summary>
        private void StopAbortFilesTimer() {
            if(_abortFilesTimer != null) {
                _abortFilesTimer.Stop();
            }
        }

        /// <summary>
        /// Puts every counter label into the calculating state before population starts; the status
        /// text depends on whether this is a cold storage restore.
        /// </summary>
        private void SetCalculatingState() {
            if(this.InvokeRequired) {
                SetCSCalculatingDelegate d = new SetCSCalculatingDelegate(this.SetCalculatingState);
                this.Invoke(d);
            } else {
                lblFileNameStatus.Text = GHelper.GetResourceString(_restoreWorker.bIsColdStorageRestore ? "IDS_RESTORE_CS_WAIT" : "RESTORE_STATUS_READYING", true);
                lblRestoredFilesCount.Text = GHelper.GetResourceString("IDS_CALCULATING2", true);
                lblRestoreSize.Text = GHelper.GetResourceString("IDS_CALCULATING2", true);
                lblRestoreSpeed.Text = GHelper.GetResourceString("IDS_NOT_AVAILABLE", true);
                lblFailedCount.Text = GHelper.GetResourceString("IDS_CALCULATING2", true);
            }
        }

        /// <summary>
        /// Only an explicit Yes counts as consent to cancel the earlier jobs.
        /// </summary>
        private bool IsForceCancelPreviousJobs() {
            AbortPreviousJobsNotification notification = new AbortPreviousJobsNotification();
            return notification.ShowDialog() == DialogResult.Yes;

        }

        /// <summary>
        /// Builds the restore list through a hidden PopulateFiles form, handles its failures and
        /// aborts, then sets the totals and starts StartRestore. A failed population finalizes and
        /// returns without ever starting the restore thread.
        /// </summary>
        private void StartPopulation(Dictionary<string, bool> filesToPopulate) {
            Settings settingsObj = Settings.GetInstance();
            // Persisted settings state is reloaded before population so the run works from current
            // values.
            settingsObj.LoadState();

            if(_restoreWorker.bIsColdStorageRestore) {
                // Cold storage files queued for abort during population and the restore are sent
                // by this timer.
                CheckStartCSAbortFilesTimer();
            }

            SetCalculatingState();
            PopulateFiles workingForm = new PopulateFiles(_ThisForm._restoreWorker, ContinueOldCSRestore);
            workingForm.StartPosition = FormStartPosition.CenterParent;
            workingForm.ShowInTaskbar = false;
            workingForm.Visible = false;
            workingForm.SetFilesToPopulate(filesToPopulate);
            workingForm.SetUserInfo(_ThisForm._UserInfo);

            // Show followed by Hide creates the form's window while keeping it out of view before
            // population starts.
            workingForm.Show();
            workingForm.Hide();
            workingForm.StartPopulating();

            bool bIsForceCancel = false;

            // Polled every 500 ms. An abort request stops the job and leaves the loop. On failure,
            // an already existing customer job asks the user: Yes sets the force-cancel flag and
            // clears the job ID before retrying, No stops the job. Any other failure is retried
            // with the flag as it stands, and once set the flag stays true for later retries.
            while(workingForm.IsRunning()) {
                if(IsAbort()) {
                    workingForm.AbortJob();
                    break;
                }

                if(workingForm.Failed) {
                    if(workingForm.FailReason == PopulateFiles.FailureReason.CUSTOMER_JOB_ALREADY_EXIST) {
                        if(IsForceCancelPreviousJobs()) {
                            bIsForceCancel = true;
                            _restoreWorker.sColdStorageJobID = "";
                        } else {
                            workingForm.AbortJob();
                            break;
                        }

                    }

                    workingForm.StartPopulating(bIsForceCancel);
                }

                Thread.Sleep(500);
            }

            PopulateFiles.ExitCode exitCode = workingForm.GetExitCode();


            // Any exit code other than SUCCESS marks population as aborted, logs the code and
            // finalizes without starting the restore thread.
            if(exitCode.ExitError != PopulateFiles.ExitCode.ERROR.SUCCESS) {
                // A resumed cold storage job that fails its integrity check has its worker and
                // cold storage data cleared when a user is present; without one the app closes and
                // returns before finalizing.
                if(ContinueOldCSRestore && workingForm.IsFailIntegrity()) {
                    if (System.Environment.UserInteractive)
                    {
                        _restoreWorker.ClearWorker();
                        ClearCSData();
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Failed verifying job integrity, exiting application");
                        ForceCloseUI(false, true);
                        QuavaNixMain.CloseApp(); 
                        return;
                    }
                }
                _bPopulationAborted = true;
                CoreStaticMembers.ologger.LogToFile("Failed to populate files: " + exitCode.ExitError.ToString());

                FinalizeRestore();
                return;
            }
            // From here on the worker filled by the population form replaces the current one.
            _ThisForm._restoreWorker = workingForm.GetFinishedWorker();
            //cancel any invalid counts
            _restoreWorker.FilterDeltaList(false);

            // The file total leaves out delta items, the same base the countdown in StartRestore
            // uses. The size total weights copy 30% and download 70%: 1000 copy and 2000 download
            // bytes give 300 + 1400 = 1700, the same weights ComputeProgress applies to processed
            // bytes.
            _totalFilesCount = (ulong)(_restoreWorker.GetRestoreListSize() - _restoreWorker.GetDeltaListSize());
            _totalRestoreSize = (ulong)((float)(0.3 * _restoreWorker.nTotalCopySize) + (float)(0.7 * _restoreWorker.nTotalDownloadSize));
            ProgressInfo progressInfo = new ProgressInfo();
            progressInfo.type = ProgressInfo.ProgressType.NONE;

            // A NONE report adds no bytes to either counter but can push the new totals to the UI
            // if the refresh interval has passed. The argument is wrapped twice because Invoke
            // spreads its array over the delegate's parameters, and the delegate's single
            // parameter is itself an object array.
            ComputeProgressDelegate d = new ComputeProgressDelegate(this.ComputeProgress);
            this.Invoke(d, new object[] { new object[] { progressInfo } });
            //When resuming from CS job should set a proper value for the already finished files to avoid messing up the progress bar
            if(ContinueOldCSRestore) {
                ulong nFilesSizeRestored = 0;
                ulong nFilesSizeCopied = 0;
                ulong nFilesToBeDownloadedCopied = 0;
                _totalFailedCount = 0;

                // For each finished item, download size is the fill size for a ranged file and the
                // compressed size otherwise, copy size is the flat size, and block source items
                // add the flat sizes of both parts of their delta entry. Finished items that did
                // not succeed count as failed.
                foreach(ulong key in _restoreWorker.GetFinishedItemsKeys()) {
                    RestoreFileInfoItem ritem = _restoreWorker.GetItemInRestoreListByID(key);
                    ulong itemSize = ritem.IsRangedFile ? ritem.FillSize : ritem.FileSizeCompressed;
                    nFilesSizeRestored += itemSize;
                    nFilesSizeCopied += ritem.FileSizeFlat;
                    //Add deltasize also in case of download
                    if(ritem.IsBlockSource) {
                        RestoreWorkers.DeltaItem deltaItem = _restoreWorker.GetItemFromDeltaListByID(key);
                        nFilesToBeDownloadedCopied += (deltaItem.BlockSourceItem.FileSizeFlat + deltaItem.BLockItem.FileSizeFlat);
                    }
                    RestoreWorkers.FinishedItems finItem = _restoreWorker.GetFinishedItemById(key);
                    if(finItem != null && !finItem.IsSuccess) {
                        _totalFailedCount++;
                    }
                }


                Thread.Sleep(1000);
                //Now insert the download progress into the Computeprogress
                if(nFilesSizeRestored > 0 || _restoreWorker.GetFinishedItemsCount() > 0) {
                    // The same ProgressInfo is reused for each type, carrying one aggregated total
                    // marked complete; bForceRefresh makes ComputeProgress update the UI at once
                    // regardless of its throttle.
                    progressInfo.type = ProgressInfo.ProgressType.DOWNLOAD;
                    progressInfo.ProgressSizeBytes = nFilesSizeRestored;
                    progressInfo.TotalFileSizeBytes = nFilesSizeRestored;
                    progressInfo.bComplete = true;
                    progressInfo.bForceRefresh = true;

                    object[] args = { progressInfo };
                    this.Invoke(d, new object[] { args });
                }

                if(nFilesSizeCopied > 0) {
                    progressInfo.type = ProgressInfo.ProgressType.COPY;
                    progressInfo.ProgressSizeBytes = nFilesSizeCopied;
                    progressInfo.TotalFileSizeBytes = nFilesSizeCopied;
                    progressInfo.bComplete = true;
                    progressInfo.bForceRefresh = true;

                    object[] args = { progressInfo };
                    this.Invoke(d, new object[] { args });
                }

                if(nFilesToBeDownloadedCopied > 0) {
                    progressInfo.type = ProgressInfo.ProgressType.DELTA;
                    progressInfo.ProgressSizeBytes = nFilesToBeDownloadedCopied;
                    progressInfo.TotalFileSizeBytes = nFilesToBeDownloadedCopied;
                    progressInfo.bComplete = true;
                    progressInfo.bForceRefresh = true;
                    object[] args = { progressInfo };
                    this.Invoke(d, new object[] { args });
                }

            }

            // StartRestore blocks until the restore ends, so it gets its own thread and this
            // method returns right after starting it.
            _startRestoreThread = new Thread(StartRestore);
            _startRestoreThread.Start();
        }

        /// <summary>
        /// Non-blocking test of the abort event.
        /// </summary>
        private bool IsAbort() {
            return _abortEvent.WaitOne(0);
        }
        /// <summary>
        /// Reached through Invoke, so it runs on the UI thread, and it also holds LockProgress.
        /// Senders report cumulative bytes per file, so the last seen value per id is kept and only
        /// the increase is added: copy reports of 400 and then 1000 for one file add 400 and then
        /// 600.
        /// </summary>
        private void ComputeProgress(object[] args) {
            try {
                lock(LockProgress) {
                    ProgressInfo info = (ProgressInfo)args[0];
                    if(info == null)
                        return;
                    // A chunk of a ranged file is mapped back to its main file through its offset;
                    // a result of 0 means the id is already a main file.
                    ulong mainFileID = _restoreWorker.GetFileIdFromOffset(info.fileId);
                    if(mainFileID == 0)
                        mainFileID = info.fileId;

                    // The first report with Count of 1 or more stores Count - 1 under the main
                    // file; a report with Count below 1 drops the file. The number of keys is the
                    // active-file count that GetStatusString shows.
                    if(info.Count >= 1) {
                        if(!_restoreStatusCount.ContainsKey(mainFileID)) {
                            _restoreStatusCount.Add(mainFileID, info.Count - 1);
                        }
                    } else {
                        try {
                            if(_restoreStatusCount.ContainsKey(mainFileID)) {
                                _restoreStatusCount.Remove(mainFileID);
                            }
                        } catch { }
                    }
                    // Reports larger than their own total are dropped, though the active-file
                    // count above has already been updated.
                    if(info.ProgressSizeBytes > info.TotalFileSizeBytes)
                        return;

                    // A chunk of a ranged file is tracked under its own id (see below).
                    if(_currentFilesProgress.ContainsKey(mainFileID) || _currentFilesProgress.ContainsKey(info.fileId)) {
                        string fileName = info.fileName;
                        try {
                            // Names of files still in progress are kept for GetStatusString to
                            // fall back on when a report has no name; nothing here removes them.
                            lock(_restoreNames) {
                                if(!_restoreNames.Contains(fileName) && !info.bComplete && !string.IsNullOrEmpty(fileName))
                                    _restoreNames.Add(fileName);
                            }
                        } catch { }

                        switch(info.type) {
                            case ProgressInfo.ProgressType.COPY: {
                                    ProgressBytes pBytes;
                                    _currentFilesProgress.TryGetValue(mainFileID, out pBytes);
                                    if(pBytes == null)
                                        pBytes = new ProgressBytes();
                                    // A report lower than the last seen value is ignored and the
                                    // stored value kept. A completing report removes the entry, so
                                    // a later report for that id starts fresh in the branch for
                                    // new ids.
                                    long tempCopyBytes = (long)(info.ProgressSizeBytes - pBytes.LastCopyProgress);
                                    if(tempCopyBytes < 0)
                                        break;
                                    _currentCopyBytes += (ulong)tempCopyBytes;
                                    pBytes.LastCopyProgress = info.ProgressSizeBytes;
                                    if(info.bComplete) {
                                        try {
                                            //Removing any file completing its copy progress
                                            _currentFilesProgress.Remove(mainFileID);
                                        } catch { }

                                    } else
                                        _currentFilesProgress[mainFileID] = pBytes;
                                    break;
                                }
                            case ProgressInfo.ProgressType.DELTA: {
                                    ProgressBytes pBytes;
                                    _currentFilesProgress.TryGetValue(mainFileID, out pBytes);
                                    if(pBytes == null)
                                        pBytes = new ProgressBytes();
                                    // Same accounting as COPY: delta bytes also add to the copy
                                    // counter.
                                    long tempCopyBytes = (long)(info.ProgressSizeBytes - pBytes.LastCopyProgress);
                                    if(tempCopyBytes < 0)
                                        break;
                                    _currentCopyBytes += (ulong)tempCopyBytes;
                                    pBytes.LastCopyProgress = info.ProgressSizeBytes;

                                    if(info.bComplete) {
                                        try {
                                            //Removing any file completing its copy progress
                                            _currentFilesProgress.Remove(mainFileID);
                                        } catch(Exception e) { }

                                    } else
                                        _currentFilesProgress[mainFileID] = pBytes;
                                    break;
                                }
                            case ProgressInfo.ProgressType.DOWNLOAD: {
                                    ProgressBytes pBytes;
                                    _currentFilesProgress.TryGetValue(info.fileId, out pBytes);
                                    if(pBytes == null)
                                        pBytes = new ProgressBytes();
                                    // Unlike copy, a zero increase is skipped too, and the entry
                                    // is kept after completion because only copy and delta reports
                                    // remove one.
                                    long tempDownloadBytes = (long)(info.ProgressSizeBytes - pBytes.LastDownloadProgress);
                                    if(tempDownloadBytes <= 0)
                                        break;
                                    _currentDownloadBytes += (ulong)tempDownloadBytes;
                                    pBytes.LastDownloadProgress = info.ProgressSizeBytes;
                                    _currentFilesProgress[info.fileId] = pBytes;
                                    break;
                                }
                            default:
                                break;
                        }
                    } else {
                        // First report for an id counts its full byte value. The entry is stored
                        // only if the file is not complete, so a single completing report counts
                        // once and leaves nothing behind.
                        ProgressBytes pBytes = new ProgressBytes();

                        if(info.type == ProgressInfo.ProgressType.DOWNLOAD) {
                            pBytes.LastDownloadProgress = info.ProgressSizeBytes;
                            _currentDownloadBytes += info.ProgressSizeBytes;
                        } else if(info.type == ProgressInfo.ProgressType.COPY) {
                            pBytes.LastCopyProgress = info.ProgressSizeBytes;
                            _currentCopyBytes += info.ProgressSizeBytes;
                        } else if(info.type == ProgressInfo.ProgressType.DELTA) {
                            pBytes.LastCopyProgress = info.ProgressSizeBytes;
                            _currentCopyBytes += info.ProgressSizeBytes;
                        }

                        if(!info.bComplete) {
                            _currentFilesProgress[info.fileId] = pBytes;
                        }
                    }
                    // Same 70/30 weighting as _totalRestoreSize: 1000 download and 500 copy bytes
                    // give 700 + 150 = 850.
                    _totalSizeProcessed = (ulong)(float)(0.7 * _currentDownloadBytes);
                    _totalSizeProcessed += (ulong)(float)(0.3 * _currentCopyBytes);
                    // The finished count is re-read from the worker only on completing reports.
                    if(info.bComplete) {
                        lock(FinishedCountLock) {
                            _totalItemsFinished =
                                (ulong)(_restoreWorker == null ? 0 : _restoreWorker.GetFinishedItemsCount());
                        }
                    }

                    // Processed size is pinned to the total when it overshoots or the finished
                    // count exceeds the file count. While files or names are still outstanding, a
                    // ratio above 98% is set to 99% so the bar never reads complete early: 985 of
                    // 1000 becomes 990.
                    if((_totalSizeProcessed > _totalRestoreSize) || (_totalItemsFinished > _totalFilesCount)) {
                        _totalSizeProcessed = _totalRestoreSize;
                    } else if(_totalItemsFinished != _totalFilesCount || _restoreNames.Count > 0) {
                        if((double)_totalSizeProcessed / (double)_totalRestoreSize > 0.98) {
                            _totalSizeProcessed = (ulong)(float)(0.99 * _totalRestoreSize);
                        }
                    }

                    // The interval is 2000 ms divided by the processor count capped at 4: 2000 ms
                    // on one processor, 1000 ms on two, 500 ms on four or more.
                    int interval = 2000 / (System.Environment.ProcessorCount > 4 ? 4 : System.Environment.ProcessorCount); // Send limit to the UI main thread every 2 seconds if computed in 4 threads so later every two less threads
                    DateTime now = DateTime.Now;
                    TimeSpan refreshInterval = new TimeSpan(0, 0, 0, 0, interval);
                    // A forced refresh bypasses the throttle. _lastProgress only moves forward
                    // when an update was actually sent, and none is sent while the form is
                    // closing.
                    if(now >= _lastProgress.Add(refreshInterval) || info.bForceRefresh) {
                        if(!_bFormClosing) {
                            UpdateProgressDel Updel = new UpdateProgressDel(this.UpdateProgressUI);
                            object[] resultObjs = new object[2];
                            resultObjs[0] = _totalSizeProcessed;
                            resultObjs[1] = info;
                            this.Invoke(Updel, new object[] { resultObjs });
                            _lastProgress = now;
                        }
                    }
                }
            } catch(Exception) {

            }

        }

        /// <summary>
        /// Negative or NaN speeds are stored as 0, and the cast to ulong drops any fraction;
        /// SpeedLock is shared with UpdateProgressUI, which reads the value.
        /// </summary>
        private void UpdateDownloadSpeed(double dSpeedinBytes) {
            try {
                lock(SpeedLock) {
                    if(dSpeedinBytes < 0 || double.IsNaN(dSpeedinBytes))
                        dSpeedinBytes = 0;
                    _downloadSpeed = (ulong)dSpeedinBytes;
                }
            } catch(Exception) {

            }
        }

        /// <summary>
        /// Blends the size percentage (70%) and the finished-count percentage (30%) into the bar
        /// position and label. Example: size 50% and count 20% give 0.35 + 0.06 = 0.41, so the
        /// label reads 41% and the bar covers 41% of the inner panel width.
        /// </summary>
        private void UpdateProgressUI(object[] args) {
            try {
                lock(LockProgress) {
                    ulong processedSize = (ulong)args[0];
                    ProgressInfo info = (ProgressInfo)args[1];
                    // With a zero total and a positive processed size the divisor equals the
                    // numerator, giving 100; a negative result is clamped to 0.
                    int nSizePercentage = (int)((float)(processedSize * 100) / (float)(_totalRestoreSize > 0 ? _totalRestoreSize : processedSize * 100));
                    if(nSizePercentage < 0)
                        nSizePercentage = 0;
                    //Removing the below line makes the progress bar fluctuate
                    if(nSizePercentage == 0 && _totalSizeProcessed > 0)
                        nSizePercentage = 1;

                    // Same scheme for file counts: a zero file total with finished items gives
                    // 100.
                    int nCountPercentage = (int)((float)(_totalItemsFinished * 100) / (float)(_totalFilesCount > 0 ? _totalFilesCount : _totalItemsFinished * 100));
                    if(nCountPercentage < 0)
                        nCountPercentage = 0;
                    //Removing the below line makes the progress bar fluctuate
                    if(nCountPercentage == 0 && _totalSizeProcessed > 0)
                        nCountPercentage = 1;
                    double factor = 0.7 * (nSizePercentage / 100.0) + 0.3 * nCountPercentage / 100.0;
                    int barPos = (int)(factor * panelProgressBarInner.Width);
                    lblRestoreProgress.Text = string.Format("{0}%", (int)(Math.Floor(factor * 100)));


                    if(info != null) {
                        lblFileNameStatus.Text = GetStatusString(info.fileName);
                    }

                    // Once processed size exceeds the total copy size, 99% of it is shown so the
                    // displayed size stays short of complete.
                    ulong totalFinishedSize = _totalSizeProcessed > _restoreWorker.nTotalCopySize ? (ulong)(_totalSizeProcessed * 0.99) : _totalSizeProcessed;
                    string restoredFilesCount = string.Format("{0}/{1}", _totalItemsFinished, _totalFilesCount);
                    lblRestoredFilesCount.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT", true), restoredFilesCount);
                    lblRestoreSize.Text = string.Format("{0}/{1}", GHelper.SizeFormat(totalFinishedSize), GHelper.SizeFormat(_restoreWorker.nTotalCopySize));
                    // The speed label only changes on download reports. For cold storage, no
                    // active files, no known names or an idle queue show the not-available text
                    // instead of a stale speed.
                    if(info != null && info.type == ProgressInfo.ProgressType.DOWNLOAD) {
                        lock(SpeedLock) {
                            if(_restoreWorker.bIsColdStorageRestore) {
                                if(_restoreStatusCount.Count == 0 || _restoreNames.Count == 0 ||
                                    (_isColdStorageIdle == true)) {
                                    _downloadSpeed = 0;
                                }
                            }

                            lblRestoreSpeed.Text = (_downloadSpeed > 0 ? GHelper.SpeedFormat(_downloadSpeed) : GHelper.GetResourceString("IDS_NOT_AVAILABLE", true));
                        }
                    }
                    lblFailedCount.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT", true), _totalFailedCount);
                    // The bar animates linearly over 200 ms to barPos plus 10 px, starting 10 px
                    // left of the inner panel.
                    Transition t = new Transition(new TransitionType_Linear(200));
                    t.add(panelProgressBar, "Width", barPos + 10);
                    t.add(panelProgressBar, "Left", panelProgressBarInner.Left - 10);
                    t.run();
                    // Created on first update and refreshed here on every update; GetProgressStats
                    // hands out this same object.
                    if(_progressSet == null) {
                        _progressSet = new RestoreProgress();
                    }
                    _progressSet.CurrentFile = info != null ? info.fileName : "";
                    _progressSet.FailedCount = _totalFailedCount;
                    _progressSet.FinishedCount = _totalItemsFinished;
                    _progressSet.TotalCount = _totalFilesCount;
                    _progressSet.ProgressPercentage = nSizePercentage;
                    _progressSet.FinishedSize = totalFinishedSize;
                    _progressSet.TotalSize = _restoreWorker.nTotalCopySize;
                    lock(SpeedLock) {
                        _progressSet.Speed = _downloadSpeed;
                    }
                }
            } catch(Exception) { }
        }

        /// <summary>
        /// Returns true at once when an abort is already under way. Otherwise a No answer returns
        /// false and changes nothing. Yes sets _abortEvent, which wakes StartRestore's wait with
        /// index 1 and ends the population loop, then aborts the worker and the download handler.
        /// </summary>
        public bool AbortRestoreAndClose() {
            if(IsAbort())
                return true;
            if(DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING", true),
                GHelper.GetResourceString("APP_TITLE", true),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
                return false;
            if(_abortEvent != null)
                _abortEvent.Set();
            if(_restoreWorker != null)
                _restoreWorker.AbortWorker();
            if(_downloadHandler != null)
                _downloadHandler.vDownloadAbort(false);
            return true;
        }

        public RestoreProgress GetProgressStats() {
            return _progressSet;
        }

        /// <summary>
        /// Aborting overrides every other text. Otherwise it names the current file, falls back to
        /// the first stored name when none is given, and shows a waiting text when nothing is
        /// active, queued or named.
        /// </summary>
        private string GetStatusString(string fileName) {
            int nCount = _restoreStatusCount.Count;
            string statusOut;
            if(IsAbort()) {
                statusOut = GHelper.GetResourceString("RESTORE_STATUS_ABORTING", true);
            } else {
                _nLastCount = nCount;
                statusOut = string.Format(GHelper.GetResourceString("RESTORE_STATUS_RESTORING", true), fileName);
                string sMoreFiles = string.Empty;
                // Outstanding work is the copy queue plus the delta queue plus what is left in the
                // download batch countdown; zero or less marks the cold storage restore idle, a
                // flag UpdateProgressUI also reads.
                int itemsOutstanding = (_restoreWorker.GetCopyQueueCount() + _restoreWorker.GetDeltaQueueCount()
                    + (_downloadBatchEvent == null ? 0 : (int)_downloadBatchEvent.GetRemainCount()));

                _isColdStorageIdle = (itemsOutstanding <= 0);

                bool coldidle = false;
                //Setting name from names list if filename empty
                if(string.IsNullOrEmpty(fileName)) {
                    lock(_restoreNames) {
                        foreach(string name in _restoreNames) {
                            if(!string.IsNullOrEmpty(name)) {
                                fileName = name;
                                statusOut = string.Format(GHelper.GetResourceString("RESTORE_STATUS_RESTORING", true), fileName);
                                break;
                            }
                        }
                    }
                    if(string.IsNullOrEmpty(fileName))
                        coldidle = true;
                }
                if(nCount == 0 || _isColdStorageIdle || coldidle) {
                    // Before any cold storage item has arrived the text says the job is still
                    // waiting rather than readying.
                    if(!_isAnyCSItemReceived && _restoreWorker.bIsColdStorageRestore) {
                        statusOut = string.Format(GHelper.GetResourceString("IDS_RESTORE_CS_WAIT", true));
                    } else {
                        statusOut = string.Format(GHelper.GetResourceString("RESTORE_STATUS_READYING", true));
                    }
                } else {
                    // One active file adds nothing, two add the one-more text, and more than two
                    // give the number of other files: 4 active files show 3 more.
                    if(nCount == 1) {
                        sMoreFiles = string.Empty;
                    } else if(nCount == 2) {
                        sMoreFiles = " ";
                        sMoreFiles += GHelper.GetResourceString("RESTOR_STATUS_RESTORING_ONE_MORE", true);
                    } else if(nCount > 2) {
                        sMoreFiles = " ";
                        sMoreFiles += string.Format(GHelper.GetResourceString("RESTOR_STATUS_RESTORING_MORE_FILES", true), nCount - 1);
                    }
                }
                statusOut += sMoreFiles;
            }
            return statusOut;
        }

        /// <summary>
        /// Copy callback: builds a COPY report named after the file's restore location and passes
        /// it to ComputeProgress on the UI thread, waiting for it. Nothing is sent for an item
        /// without a file path or while the form is closing.
        /// </summary>
        private void CopyProgress(ulong fileID, ulong totalSize, ulong transferredSize) {
            RestoreFileInfoItem ritem = _restoreWorker.GetItemInRestoreListByID(fileID);
            if(!string.IsNullOrEmpty(ritem.FilePath) && !_bFormClosing) {
                ProgressInfo progressInfo = new ProgressInfo();
                progressInfo.type = ProgressInfo.ProgressType.COPY;
                progressInfo.fileId = fileID;
                progressInfo.fileName = Path.GetFileName(ritem.RestoreLocation);
                progressInfo.ProgressSizeBytes = transferredSize;
                progressInfo.TotalFileSizeBytes = totalSize;

                ComputeProgressDelegate d = new ComputeProgressDelegate(this.ComputeProgress);
                object[] args = { progressInfo };
                this.Invoke(d, new object[] { args });
            }
        }
    }
}
