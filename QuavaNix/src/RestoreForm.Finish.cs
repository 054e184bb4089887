/*
 * Drives the end of a restore in this form: it resets and fills the progress and finish panels,
 * writes an HTML report of every restored and failed item, and handles abort, finish and
 * form-close. It also scrolls and resizes the form on screens smaller than 850 by 650. Counters
 * are shared with other threads: the finished and failed counts are guarded by FinishedCountLock
 * and FailedCountLock, and _restoreNames is locked on itself. FinalizeRestore reads those counters
 * before ClearData zeroes them, so that order matters. Methods that may be called from worker
 * threads (ShowLog, FinalizeRestore, RefreshState) first re-invoke themselves on the UI thread
 * through a cached delegate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using LanreNor;
using GenieLog;
using Dalvonia.CommonTypes;
using System.IO;
using QuavaNix;
using System.Windows.Forms;
namespace Dalvonia
{
    public partial class RestoreForm
    {
        #region Restore Reports

        /// <summary>
        /// Sets localized captions and placeholder values on the finish page, with the bar already
        /// full and the percentage at 100%; FinalizeRestore overwrites the count, size, speed and
        /// failed labels with real figures when the run ends.
        /// </summary>
        private void InitializeRestoreFinishPanel()
        {
            lblRestoreFinishedPanelTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");
            lblRestoreFinishedStatusTitle.Text = GHelper.GetResourceString("RESTORE_STATUS_TITLE");
            lblRestoreFinishedState.Text = GHelper.GetResourceString("RESTORE_FINISHED");
            lblRestoreFinishedRestoredTitle.Text = GHelper.GetResourceString("LBL_RESTORED_TITLE");
            lblRestoreFinishedSizeTitle.Text = GHelper.GetResourceString("LBL_RESTORE_SIZE_TITLE");
            lblRestoreFinishedSpeedTitle.Text = GHelper.GetResourceString("LBL_SPEED_TITLE");
            lblRestoreFinishedFailedTitle.Text = GHelper.GetResourceString("LBL_FAILED_RESTORE_TITLE");

            // The IDS_FILES_COUNT template takes one preformatted argument, here "0/0", which
            // FinalizeRestore later replaces with finished/total such as "40/100".
            lblRestoreFinishedRestored.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0/0");
            lblRestoreFinishedSize.Text = GHelper.SizeFormat(0);
            lblRestoreFinishedSpeed.Text = GHelper.SpeedFormat(0);
            lblRestoreFinishedFailed.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0");
            lblFinishProgressPercent.Text = "100%";


            // The bar is a panel inside a container panel, so giving it the container's width and
            // left edge draws a complete bar.
            panelFinishProgBar.Width = panalFinishProgBarContainer.Width;
            panelFinishProgBar.Left = panalFinishProgBarContainer.Left;

            btnShowLog.Text = GHelper.GetResourceString("VIEW_LOG");
            btnFinish.Image = (Image)GHelper.GetResourceObject("IMG_DONE");
            btnFinish.Text = GHelper.GetResourceString("DONE");
            RestoreTip.SetToolTip(btnFinish, GHelper.GetResourceString("DONE"));
        }
        

        /// <summary>
        /// Prepares the progress page for a new run by clearing per-run collections and zeroing the
        /// byte, size, finished and failed counters, then setting captions to their starting text.
        /// Counters that other threads update are reset under the same locks used elsewhere, so a
        /// reset cannot interleave with an increment.
        /// </summary>
        private void InitializeRestoreProgressPanel()
        {
            //Progress Bar
            panelProgressBar.Width = 0;
            panelProgressBar.Left = panelProgressBarInner.Left;

            //Data
            lock (_restoreNames)
            {
                _restoreNames.Clear();
            }
            _restoreStatusCount.Clear();
            _currentFilesProgress.Clear();

            _currentDownloadBatchFinishedIDs.Clear();

            _currentDownloadBytes = 0;
            _currentCopyBytes = 0;

            lock (FinishedCountLock)
            {
                _totalItemsFinished = 0;
            }
            _totalSizeProcessed = 0;
            
            lock (FailedCountLock)
            {
                _totalFailedCount = 0;
            }

            lblPanelProgressRestoreTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");
            lblRestoreStatusTitle.Text = GHelper.GetResourceString("RESTORE_STATUS_TITLE");
            lblFileNameStatus.Text = GHelper.GetResourceString("RESTORE_STATUS_READYING");
            lblRestoredCountTitle.Text = GHelper.GetResourceString("LBL_RESTORED_TITLE");
            lblRestoredFilesCount.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0/0");
            lblRestoreSizeTitle.Text = GHelper.GetResourceString("LBL_RESTORE_SIZE_TITLE");
            lblRestoreSize.Text = GHelper.SizeFormat(0);
            lblRestoreSpeedTitle.Text = GHelper.GetResourceString("LBL_SPEED_TITLE");
            // Speed shows the not-available text rather than a formatted zero until real progress
            // figures arrive.
            lblRestoreSpeed.Text = GHelper.GetResourceString("IDS_NOT_AVAILABLE");
            lblFailedCountTitle.Text = GHelper.GetResourceString("LBL_FAILED_RESTORE_TITLE");
            lblFailedCount.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0");
            lblRestoreProgress.Text = "0%";
            
            btnAbortRestore.Image = (Image)GHelper.GetResourceObject("CANCEL_UI_BUTTON");
            btnAbortRestore.Text = GHelper.GetResourceString("LBL_ABORT");
            RestoreTip.SetToolTip(btnAbortRestore, GHelper.GetResourceString("LBL_ABORT"));
            ImgRunningLoader.Image = (Image)GHelper.GetResourceObject("DASH_LOADER_WHITE");
        }

        /// <summary>
        /// Opens the restore report from any thread; off the UI thread it caches a delegate to
        /// itself and calls Invoke, which blocks the caller until BtnShowLogClick has run on the UI
        /// thread. FinalizeRestore hooks it to the restore-fail dialog's show-log event.
        /// </summary>
        private void ShowLog()
        {
            if (this.InvokeRequired)
            {
                if (_delShowLog == null)
                    _delShowLog = new ShowLogDelegate(ShowLog);
                this.Invoke(_delShowLog, null);
            }
            else
                BtnShowLogClick(null, null);
        }

        /// <summary>
        /// Maps a RestoreErrors value to its localized message. Any value not listed, including
        /// Success, falls to the default and yields an empty string, so a failed row with such an
        /// error shows empty parentheses.
        /// </summary>
        private string GetErrorString(RestoreErrors err)
        {
            switch (err)
            {
                case RestoreErrors.DestinationInaccessible:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_DEST_ACCS");
                    
                case RestoreErrors.DestinationPathTooLong:
                    return GHelper.GetResourceString("IDS_ERR_DEST_TOO_LONG");
                    
                case RestoreErrors.FailedBlockMerge:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_BL_FAIL");
                    
                case RestoreErrors.FailedCopy:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_COPY_FAIL");
                    
                case RestoreErrors.FailedCopyChunk:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_COPY_CHK_FAIL");
                    
                case RestoreErrors.FailedDownload:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_DOWNLOAD_FAIL");
                    
                case RestoreErrors.FileAborted:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_FILE_ABORTED");
                    
                case RestoreErrors.FileCorrupted:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_FILE_CORRUPTED");
                    
                case RestoreErrors.FileNotFoundRemotely:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_NOT_FOUND");

                case RestoreErrors.MissingFileInfo:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_MISSING_NFO");
                    
                default:
                    break;
            }

            return String.Empty;
        }

        /// <summary>
        /// Builds RestoreLog.htm in the data folder from every item in the restore worker's list
        /// and opens it with the shell. It returns early, after logging, when the data folder path
        /// is empty, when an old report cannot be deleted, or when writing fails, so in those cases
        /// no viewer opens.
        /// </summary>
        private void BtnShowLogClick(object sender, EventArgs e)
        {
            Settings settingsObj = Settings.GetInstance();

            string sLogPath = settingsObj._DalvoniaPaths.DataFolderPath;
            if (String.IsNullOrEmpty(sLogPath))
            {
                CoreStaticMembers.ologger.LogToFile("Failed to get data folder path, unable to generate log", LogActionStatus.Fail, LogActionType.WriteFile);
                return;
            }

            sLogPath = PathHelper.AddBS(sLogPath);
            sLogPath += "RestoreLog.htm";

            // The previous report is removed first; if deletion throws, the method stops and no
            // new report is written.
            if (File.Exists(sLogPath))
            {
                try
                {
                    File.Delete(sLogPath);
                }
                catch (System.Exception exc)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to delete file: " + sLogPath, LogActionStatus.Fail, LogActionType.DeleteFile);
                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + exc.Message, LogActionStatus.Fail, LogActionType.DeleteFile);
                    return;
                }
            }

            // The keys are copied into a new list, so the loop below walks that list rather than
            // the worker's own collection.
            List<ulong> itemsInRestoreList = new List<ulong>(_restoreWorker.GetRestoreListKeys());
            // Rows go into separate success and failure builders and are joined only at the end,
            // so every success row precedes every failure row whatever the order in the restore
            // list.
            StringBuilder sbHeader = new StringBuilder(), sbSuccess = new StringBuilder(), sbFailed = new StringBuilder();

            sbHeader.Append("<!doctype html public \"-//w3c//dtd html 4.0 transitional//en\"><html><head><title>");
            sbHeader.Append(GHelper.GetResourceString("RESTORE_REPORT_TITLE"));
            sbHeader.Append("</title><style>body{font-family:arial;margin:0px;padding:0px;}td{padding-left:15px;padding-top:5px;padding-bottom:5px;border-bottom:solid 1px #dddddd;font-size:14px;}span{color:#999999; font-size:12px; padding-left:10px;}</style></head><body><table style=\"width:100%;\" cellpadding=\"0\" cellspacing=\"0\"><tr><td colspan=\"2\" style=\"background-color:#3897d6;width:100%;height:40px;color:white;\">");
            sbHeader.Append(GHelper.GetResourceString("RESTORE_REPORT_TITLE"));
            sbHeader.Append("</td></tr>");

            foreach (ulong id in itemsInRestoreList)
            {
                RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(id);
                // Items flagged as block files get a row only when they are also the block source;
                // all other block items are left out of the report.
                if (item.IsBlockFile && !item.IsBlockSource)
                    continue;

                RestoreErrors restoreError;
                // An item that has not finished is reported as FileAborted; only finished items
                // get the error the worker recorded.
                if (_restoreWorker.IsItemRestoreFinished(id))
                    restoreError = _restoreWorker.GetRestoreError(id);
                else
                    restoreError = RestoreErrors.FileAborted;

                string error = GetErrorString(restoreError);
                // Success or failure is decided by IsRestoreSuccess, not by the error; a
                // successful item whose error is not Success is therefore listed in green as
                // skipped.
                bool bRestored = item.IsRestoreSuccess;
                // Location precedence is the finished item's ItemPath, then RestoreLocation, then
                // FilePath; for example with an empty RestoreLocation and a finished ItemPath of
                // D:\out\a.txt, the row shows D:\out\a.txt.
                string newLocation = !String.IsNullOrEmpty(item.RestoreLocation) ? item.RestoreLocation : item.FilePath;
                if (_restoreWorker.IsItemRestoreFinished(id))
                {
                    RestoreWorkers.FinishedItems finishedItem = _restoreWorker.GetFinishedItemById(id);
                    if (!String.IsNullOrEmpty(finishedItem.ItemPath))
                    {
                        newLocation = finishedItem.ItemPath;
                    }
                }

                if (bRestored)
                {
                    string path = newLocation;
                    // Doubled separators are collapsed before encoding, so C:\\dir\\a.txt is shown
                    // as C:\dir\a.txt and doubled forward slashes become single ones.
                    path = path.Replace(@"\\", @"\");
                    path = path.Replace(@"//", "/");

                    sbSuccess.Append("<tr><td>");
                    // HtmlEncode keeps characters such as < and & in file names from being read as
                    // markup.
                    sbSuccess.Append(System.Net.WebUtility.HtmlEncode(path));
                    if (restoreError == RestoreErrors.Success)
                        sbSuccess.Append(String.Format(" <span style=\"color:green;\">({0})<span>&nbsp;<span></span></td>", GHelper.GetResourceString("RESTORE_LOG_SUCCESS")));
                    else
                        sbSuccess.Append(String.Format(" <span style=\"color:green;\">({0})<span>&nbsp;<span></span></td>", GHelper.GetResourceString("IDS_ERR_RESTORE_SKIPPED")));
                }
                else
                {
                    string path = newLocation;
                    path = path.Replace(@"\\", @"\");
                    path = path.Replace(@"//", "/");
                    sbFailed.Append("<tr><td>");
                    sbFailed.Append(System.Net.WebUtility.HtmlEncode(path));
                    sbFailed.Append(String.Format(" <span style=\"color:red;\" >({0})<span>&nbsp;<span style=\"color:silver;\">({1})</span></td>", GHelper.GetResourceString("RESTORE_LOG_FAILED"), error));
                }
            }
            // The closing tags go on the failure builder because it is the last piece concatenated
            // into the file.
            sbFailed.Append("</table></body></html>");

            // write log
            try
            {
                // Header, success rows and failure rows are written in that order as one UTF-8
                // file.
                File.WriteAllText(sLogPath, sbHeader.ToString() + sbSuccess + sbFailed, Encoding.UTF8);
                GC.Collect();
            }
            catch (System.Exception exc)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to write to file: " + sLogPath, LogActionStatus.Fail, LogActionType.DeleteFile);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + exc.Message, LogActionStatus.Fail, LogActionType.DeleteFile);
                return;
            }

            // Start process
            {
                // The first attempt passes only the path; if it throws, a second attempt asks
                // explicitly for shell execution with ErrorDialog set, so the system can show its
                // own message when nothing opens the file. Failures of either attempt are only
                // logged.
                bool bSucceessfull = false;
                try
                {
                    System.Diagnostics.Process.Start(sLogPath);
                    bSucceessfull = true;
                }
                catch (System.Exception exc)
                {
                    CoreStaticMembers.ologger.LogException("Exception opening log file: ", exc);
                }

                if (!bSucceessfull)
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sLogPath)
                        {
                            ErrorDialog = true,
                            UseShellExecute = true
                        });
                    }
                    catch (System.Exception exc)
                    {
                        CoreStaticMembers.ologger.LogException("Exception opening log file: ", exc);
                    }
                }
            }
        }


        #endregion

        #region Action

        public bool IsRestoreAndContinueSuccess()
        {
            return _restoreAndContinueSuccess;
        }

        /// <summary>
        /// Writes the final figures into the finish page and _progressSet, handles the
        /// restore-and-continue failure dialog, clears run data, releases any waiting thread and
        /// shows the finish page. Off the UI thread it re-invokes itself synchronously first. It
        /// must run before ClearData because ClearData zeroes every counter it reads.
        /// </summary>
        private void FinalizeRestore()
        {
            if (this.InvokeRequired)
            {
                if (_delFinalize == null)
                    _delFinalize = new FinalizeRestoreDelegate(FinalizeRestore);
                this.Invoke(_delFinalize);
            }
            else
            {
                // Without an abort the run is reported as complete, _totalFilesCount out of
                // _totalFilesCount, whatever _totalItemsFinished says; after an abort the real
                // finished count is used, for example 40 of 100 gives "40/100".
                _stopReportCount = (Int64)(IsAbort() == false ? _totalFilesCount : _totalItemsFinished);
                String strRestored = String.Format("{0}/{1}", IsAbort() == false ? _totalFilesCount : _totalItemsFinished, _totalFilesCount);
                lblRestoreFinishedRestored.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), strRestored);

                // The worker's nTotalCopySize is preferred when a worker exists and the value is
                // above zero; being unsigned, that only rules out zero. Otherwise
                // _totalRestoreSize is used.
                ulong totalSize = (this._restoreWorker == null || this._restoreWorker.nTotalCopySize <= 0) ?
                                    _totalRestoreSize : this._restoreWorker.nTotalCopySize;

                _stopReportSize = (Int64)(IsAbort() == false ? totalSize : _totalSizeProcessed);
                lblRestoreFinishedSize.Text = String.Format("{0}/{1}", GHelper.SizeFormat(IsAbort() == false ? totalSize : _totalSizeProcessed), GHelper.SizeFormat(totalSize));
                lblRestoreFinishedSpeed.Text = GHelper.SpeedFormat(0);

                // Without an abort the failed label shows _totalFailedCount; after an abort it
                // shows the unfinished remainder, floored at zero, so 100 files with 40 finished
                // shows 60 and a finished count above the total shows 0.
                lblRestoreFinishedFailed.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), IsAbort() == false ? _totalFailedCount :
                                                                                                        _totalFilesCount > _totalItemsFinished ?
                                                                                                            (_totalFilesCount - _totalItemsFinished) : 
                                                                                                            0);
                lblFinishProgressPercent.Text = "100%";

                panelFinishProgBar.Width = panalFinishProgBarContainer.Width;
                panelFinishProgBar.Left = panalFinishProgBarContainer.Left;

                // _progressSet is created on first use and filled with a final snapshot at 100%
                // and zero speed; its FailedCount takes _totalFailedCount even after an abort,
                // unlike the failed label above.
                if (_progressSet == null)
                    _progressSet = new RestoreProgress();

                _progressSet.CurrentFile = "";
                _progressSet.FailedCount = _totalFailedCount;
                _progressSet.FinishedCount = IsAbort() == false ? _totalFilesCount : _totalItemsFinished;
                _progressSet.TotalCount = _totalFilesCount;
                _progressSet.ProgressPercentage = 100;
                _progressSet.FinishedSize = IsAbort() == false ? totalSize : _totalSizeProcessed;
                _progressSet.TotalSize = totalSize;
                _progressSet.Speed = 0;

                // check for migration restoreandcontinue
                if (_backupContinueOpts != null && _backupContinueOpts.IsRestoreAndContinue && !_bPopulationAborted)
                {
                    // check for restore fail
                    if (_totalFailedCount > 0)
                    {
                        // Shown only in restore-and-continue mode, when population was not aborted
                        // and at least one item failed; the dialog can open the report through
                        // ShowLog. Choosing Retry clears data and returns to the browse page,
                        // returning before _sendCompleteResponse is set and before the finish page
                        // is shown.
                        MigrationRestoreFail fail = new MigrationRestoreFail();
                        fail.eventShowLog += ShowLog;
                        fail.StartPosition = FormStartPosition.CenterParent;
                        fail.ShowDialog();

                        if (fail.Code == MigrationRestoreFail.ExitCode.Retry)
                        {
                            ClearData();
                            GotoPage(Pages.PageBrowse);
                            return;
                        }
                    }
                }

                // Every path other than Retry reaches this point and clears the run data before
                // signaling and moving to the finish page.
                ClearData();

                // ckecked in case Abort is pressed while relogin and when form is closed by unknown reason, while this thread is waiting
                if (_sendCompleteResponse != null)
                {
                    // Setting the event lets the thread waiting on it continue; the Retry path
                    // above returns without reaching this.
                    _sendCompleteResponse.Set();
                }

                GotoPage(Pages.PageFinish);
            }
        }

        /// <summary>
        /// Deletes the cold storage restore job folder, making up to five attempts with no pause
        /// between them and logging each failure. If the folder does not exist nothing is done,
        /// including the registry update.
        /// </summary>
        private void ClearCSData()
        {
            if (System.IO.Directory.Exists(_settingsObj._DalvoniaPaths.CSRestoreJobPath))
            {
                int failCount = 0;
                bool success = false;

                do
                {
                    try
                    {
                        // The folder is emptied first because Directory.Delete without the
                        // recursive flag throws on a non-empty directory.
                        PathHelper.EmptyDirectory(_settingsObj._DalvoniaPaths.CSRestoreJobPath);
                        System.IO.Directory.Delete(_settingsObj._DalvoniaPaths.CSRestoreJobPath);
                        // Success is recorded before the registry write, and that write's
                        // exceptions are swallowed, so a registry failure neither triggers another
                        // attempt nor is logged.
                        success = true;
                        try
                        {
                            // delete restore cs library path from registry
                            Policy.WriteRestoreRunCommandInRegistry(true);
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                    catch (System.Exception exc)
                    {
                        CoreStaticMembers.ologger.LogException("Exception deleting CS job directory");
                        CoreStaticMembers.ologger.LogException("Exception: ", exc);
                        failCount += 1;
                    }
                } while (failCount < 5 && (success == false));
            }
        } //void ClearCSData()

        /// <summary>
        /// Resets all run state, including _totalFilesCount, which InitializeRestoreProgressPanel
        /// leaves as it is. It also aborts any pending download, stops the cold storage list and
        /// abort-files timers, and empties the download cache folder.
        /// </summary>
        private void ClearData()
        {
            lock (_restoreNames)
            {
                _restoreNames.Clear();
            }
            _restoreStatusCount.Clear();
            _currentFilesProgress.Clear();

            _currentDownloadBatchFinishedIDs.Clear();

            _currentDownloadBytes = 0;
            _currentCopyBytes = 0;

            _totalFilesCount = 0;
            lock (FinishedCountLock)
            {
                _totalItemsFinished = 0;
            }
            _totalSizeProcessed = 0;
            lock (FailedCountLock)
            {
                _totalFailedCount = 0;
            }

            if (_downloadHandler != null)
                _downloadHandler.vDownloadAbort(false);

            StopColdStorageListTimer();

            StopAbortFilesTimer();

            // The cache folder is only emptied, not removed, and is left untouched when
            // ContinueOldCSRestore is true.
            if (System.IO.Directory.Exists(_restoreWorker.Options.sDownloadCacheFolder) && (!ContinueOldCSRestore))
            {
                PathHelper.EmptyDirectory(_restoreWorker.Options.sDownloadCacheFolder);
            }
        }

        /// <summary>
        /// Stops everything so the application can exit: marks the form as closing, signals the
        /// abort event, aborts the worker, the download and the browser manager, and ends the two
        /// background threads. For a cold storage restore closed without user abort, as OnFormClose
        /// does on shutdown, pending transactions are committed if the database is connected and
        /// the job folder is kept; with a user abort the worker is cleared and the job folder
        /// deleted. It returns true on every path.
        /// </summary>
        public bool ForceCloseUI(bool bAbortedByUser = true, bool bForceInvoke = true)
        {
            CoreStaticMembers.ologger.LogToFile("Force close UI detected");

            _bFormClosing = true;

            if (this._abortEvent != null)
            {
                this._abortEvent.Set(); // to stop thread waiting for upload complete response
            }

            //abort restoreworker
            if (this._restoreWorker != null)
            {
                this._restoreWorker.AbortWorker();
            }

            //cancel download
            if (this._downloadHandler != null)
                this._downloadHandler.vDownloadAbort(false);

            if (this.browserManager != null)
            {
                this.browserManager.Abort();
            }

            //Fetching subfolders
            if (_FetchFilesthread != null && _FetchFilesthread.IsAlive)
            {
                // Join after Abort blocks the calling thread until the background thread has
                // actually ended, so it is gone before cleanup continues.
                _FetchFilesthread.Abort();
                _FetchFilesthread.Join();
            }

            //Machine Listing
            if (_GetMachinesThread != null && _GetMachinesThread.IsAlive)
            {
                _GetMachinesThread.Abort();
                _GetMachinesThread.Join();
            }

            //close db connection
            if (_restoreWorker != null && _restoreWorker.bIsColdStorageRestore)
            {
                if (!bAbortedByUser)
                {
                    if (_restoreWorker.IsDBConnected)
                    {
                        _restoreWorker.ForceCommitAllPendingTransactions(false);
                        _restoreWorker.ClearWorker();
                    }
                }
                else
                {
                    _restoreWorker.ClearWorker();
                    ClearCSData();
                }
            }


            return true;
        }

        /// <summary>
        /// Reports a running restore only while the progress page is current.
        /// </summary>
        public bool IsRunning()
        {
            return _CurrentPage == Pages.PageProgress;
        }

        /// <summary>
        /// During a restore a user close is cancelled and QuavaNixMain.UIClosing is called, while a
        /// shutdown or ApplicationExitCall runs ForceCloseUI(false, true) and closes the app;
        /// either way the form hides and the handler returns. On other pages it may ask for
        /// confirmation, then hides and force-closes before the final teardown below.
        /// </summary>
        private void OnFormClose(object sender, FormClosingEventArgs e)
        {
            if (_CurrentPage == Pages.PageProgress)
            {
                CoreStaticMembers.ologger.LogToFile("Close reason: " + e.CloseReason.ToString());
                
                // Only Windows shutdown and ApplicationExitCall are allowed to end the application
                // while the progress page is showing; every other reason keeps the form alive and
                // only hides it.
                if (e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.ApplicationExitCall)
                {
                    e.Cancel = true;
                    QuavaNix.QuavaNixMain.UIClosing();
                }
                else
                {
                    this.ForceCloseUI(false, true);
                    _bFormClosing = true;
                    QuavaNix.QuavaNixMain.CloseApp();
                }

                this.Hide();

                return;
            }
            else
            {
                // The confirmation appears only for an unfinished, unaborted restore in an
                // interactive session closed for a reason other than shutdown or
                // ApplicationExitCall; answering No cancels the close, whereas closing after a
                // finished restore skips the prompt.
                if (IsRestoreDone() == false && e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.ApplicationExitCall && IsAbort() == false && Environment.UserInteractive == true)
                {
                    if (DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING"), GHelper.GetResourceString("APP_TITLE"),
                                                             MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
                    {
                        e.Cancel = true;
                        return;
                    }
                }
                this.Hide();
                //force close UI and abort all threads so that app can be closed
                if (this.ForceCloseUI(true, true) == false && e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.ApplicationExitCall)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Worker and download are aborted again after ForceCloseUI, and _downloadThread, which
            // ForceCloseUI does not touch, is aborted here before the app closes.
            if (_restoreWorker != null)
            {
                _restoreWorker.AbortWorker();
            }

            if (this._downloadHandler != null)
                this._downloadHandler.vDownloadAbort(false);

            if (_downloadThread != null && _downloadThread.IsAlive)
                _downloadThread.Abort();

            _bFormClosing = true;

            QuavaNix.QuavaNixMain.CloseApp();
        }

        /// <summary>
        /// Does nothing if an abort is already under way. Otherwise it brings the form forward,
        /// asks for confirmation and on Yes signals the abort event and aborts the worker and
        /// download. For cold storage it also clears the chunk cache, aborts the cold storage job
        /// and deletes the job folder. No page change happens here.
        /// </summary>
        private void BtnAbortRestoreClick(object sender, EventArgs e)
        {
            if (IsAbort())
                return;

            Show();
            GMessageBox.Win32.SetForegroundWindow(this.Handle);
            if (DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING"), GHelper.GetResourceString("APP_TITLE"),
                                                     MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
                return;

            CoreStaticMembers.ologger.LogToFile("Aborting Restore");

            if (this._abortEvent != null)
            {
                this._abortEvent.Set(); // to stop thread waiting for upload complete response
            }

            if (this._restoreWorker != null)
            {
                this._restoreWorker.AbortWorker();
            }

            //cancel download
            if (this._downloadHandler != null)
                this._downloadHandler.vDownloadAbort(false);

            if (_restoreWorker != null && _restoreWorker.bIsColdStorageRestore)
            {
                _restoreWorker.ClearChunkCache();
                AbortColdStorageJob(false);
                ClearCSData();
            }
        }

        /// <summary>
        /// Even after a finished run, the worker and download are aborted and cold storage data is
        /// cleared before closing; AbortColdStorageJob is skipped when _bIsCSJobAlreadyAborted is
        /// set. Close then raises the form-closing handler, which on this page runs
        /// ForceCloseUI(true, true) and exits the app.
        /// </summary>
        private void BtnFinishClick(object sender, EventArgs e)
        {
            if (_restoreWorker != null)
            {
                _restoreWorker.AbortWorker();
            }

            //cancel download
            if (this._downloadHandler != null)
                this._downloadHandler.vDownloadAbort(false);

            if (_restoreWorker != null && _restoreWorker.bIsColdStorageRestore)
            {
                _restoreWorker.ClearChunkCache();
                if (!_bIsCSJobAlreadyAborted)
                {
                    AbortColdStorageJob(false);
                }
                ClearCSData();
            }

            Close();
        }

        #endregion

        #region Eventhandlers

        public event AbortBackupDelegate eventAbortBackup;
        public event ResumeBackupDelegate eventResumeBackup;

        #endregion

        #region Delegates

        /// <summary>
        /// Restores a minimized or hidden-behind window and brings it to the foreground,
        /// re-invoking itself on the UI thread when called from elsewhere.
        /// </summary>
        public void RefreshState()
        {
            if (this.InvokeRequired)
            {
                if (_delRefresh == null)
                    _delRefresh = new RefreshStateDelegate(RefreshState);
                this.Invoke(_delRefresh, null);
            }
            else
            {
                this.WindowState = FormWindowState.Normal;
                this.BringToFront();
                this.Focus();
                SetForegroundWindow(this.Handle);

            }
        }

        /// <summary>
        /// Scrolls the current page's panel by hand: the form's own scrollbars from ShowScrollBars
        /// move the panel by setting Top and Left to minus their values. The panel is then clamped
        /// using the 650 by 850 design size so its far edge does not stop short of the client area.
        /// </summary>
        private void ScrollBar_ValueChanged(object sender, EventArgs e)
        {
            VScrollBar vsb = vScrollBarMain;
            HScrollBar hsb = hScrollBarMain;
            if (vsb == null && hsb == null) return;

            Panel p = GetPanel(_CurrentPage);

            if (vsb != null && hsb != null)
            {
                // When both bars exist, an axis whose bar is at zero is reset to the origin before
                // the general positioning below.
                if (vsb.Value == 0)
                    p.Top = 0;
                if (hsb.Value == 0)
                    p.Left = 0;
            }

            //logic to make sure that panel bottom right does not immediately go way below (or beyond) visible area
            int wm = this.panelBrowse.Width - this.ClientRectangle.Width;
            int hm = this.panelBrowse.Height - this.ClientRectangle.Height;
            if (p.AutoScrollMargin.Width < wm || p.AutoScrollMargin.Height < hm)
                p.SetAutoScrollMargin(wm, hm);
            if (vsb != null)
                p.Top = -vsb.Value;
            if (hsb != null)
                p.Left = -hsb.Value;

            // If the panel's bottom would sit above the client bottom, it is pinned so its bottom
            // meets it; for example Height 650, client height 500 and a bar value of 200 give Top
            // -200, and since 450 is below 500, Top becomes -150.
            if (p.Top + 650 < this.ClientRectangle.Bottom) // don't allow weird behavior when upcoming screen is just a bit larger than browse panel height
                p.Top = -(p.Height - this.ClientRectangle.Height);
            if (p.Left + 850 < this.ClientRectangle.Right) // don't allow weird behavior when upcoming screen is just a bit larger than browse panel width
                p.Left = -(p.Width - this.ClientRectangle.Width);

            // dirty fix to snap back to lower-most scrolling position 
            if (vsb != null)
                if (p.Top + 650 == this.ClientRectangle.Bottom && vsb.Value != 0 && hsb != null)
                    p.Top -= hsb.Height;

            // When the panel's right edge lands exactly on the client's right edge while scrolled
            // and a vertical bar exists, the panel shifts left by that bar's width so the bar does
            // not hide content; the vertical block above does the same with the horizontal bar's
            // height.
            if (hsb != null)
                if (p.Left + 850 == this.ClientRectangle.Right && hsb.Value != 0 && vsb != null)
                    p.Left -= vsb.Width;
        }

        #endregion

        #region Form Events

        /// <summary>
        /// Adjust the form size according to the display mode
        /// </summary>
        public void SizeFormToWorkingArea()
        {
            // A working area under 650 pixels high sets the form 20 pixels shorter than it, for
            // example 600 gives 580, and marks netbook mode. Once the screen is tall enough again,
            // the vertical bar is dropped and the height restored.
            if (System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height < 650)
            {
                this.Height = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height - 20;
                _FormHeightAdjusted = true;
                _bIsNetBookMode = true;
            }
            else if (_FormHeightAdjusted)
            {
                vScrollBarMain.Visible = false;
                // Setting the field to null makes ShowScrollBars build a fresh bar the next time
                // the height has to be adjusted.
                vScrollBarMain = null;
                this.Height = 650;
                // extraH is the non-client height, title bar and borders, so adding it gives a
                // 650-pixel client area; for example a 611-pixel client at Height 650 gives 39 and
                // a final Height of 689.
                int extraH = this.Size.Height - this.ClientRectangle.Height;
                if (extraH > 0)
                    this.Height += extraH;
                _FormHeightAdjusted = false;
            }

            if (System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width < 850)
            {
                this.Width = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width - 20;
                _FormWidthAdjusted = true;
                _bIsNetBookMode = true;
            }
            else if (_FormWidthAdjusted)
            {
                if (hScrollBarMain != null)
                {
                    hScrollBarMain.Visible = false;
                    hScrollBarMain = null;
                }
                this.Width = 850;
                int extraW = this.Size.Width - this.ClientRectangle.Width;
                if (extraW > 0)
                    this.Width += extraW;
                _FormWidthAdjusted = false;
            }

            if (_FormHeightAdjusted || _FormWidthAdjusted)
                ShowScrollBars();

            if (this.Visible)
                this.Invalidate();
        }

        /// <summary>
        /// Adds a vertical bar docked right when the height was adjusted and a horizontal bar
        /// docked bottom when the width was adjusted, creating each only when it has not been added
        /// yet or its field is null. An existing bar is instead brought to the front and reset to
        /// 0. Maximum is panelBrowse's size, and the starting Value uses Math.Abs because
        /// AutoScrollPosition reports negative offsets.
        /// </summary>
        private void ShowScrollBars()
        {
            if (!_FormHeightAdjusted && !_FormWidthAdjusted) return;

            if (_FormHeightAdjusted)
            {
                if (!_bVScrollBarAdded || vScrollBarMain == null)
                {
                    vScrollBarMain = new VScrollBar()
                    {
                        Dock = System.Windows.Forms.DockStyle.Right,
                        Maximum = panelBrowse.Height,
                        LargeChange = 2 * (panelBrowse.Height - this.ClientRectangle.Height),
                        SmallChange = 10,
                        Value = Math.Abs(panelBrowse.AutoScrollPosition.Y)
                    };

                    // The handler is attached only when a bar is created, so each bar has exactly
                    // one subscription; resetting an existing bar's Value to 0 later raises
                    // ValueChanged if the value changed, moving the panel back to its origin.
                    vScrollBarMain.ValueChanged += new EventHandler(ScrollBar_ValueChanged);
                    this.Controls.Add(vScrollBarMain);
                    vScrollBarMain.Visible = true;
                    vScrollBarMain.BringToFront();
                    _bVScrollBarAdded = true;
                }
                else if (vScrollBarMain != null)
                {
                    vScrollBarMain.BringToFront();
                    vScrollBarMain.Value = 0;
                }
            }

            if (_FormWidthAdjusted)
            {
                if (!_bHScrollBarAdded || hScrollBarMain == null)
                {
                    hScrollBarMain = new HScrollBar()
                    {
                        Dock = System.Windows.Forms.DockStyle.Bottom,
                        Maximum = panelBrowse.Width,
                        LargeChange = 10 * (panelBrowse.Width - this.ClientRectangle.Width),
                        SmallChange = 10,
                        Value = Math.Abs(panelBrowse.AutoScrollPosition.X)
                    };

                    hScrollBarMain.ValueChanged += new EventHandler(ScrollBar_ValueChanged);
                    this.Controls.Add(hScrollBarMain);
                    hScrollBarMain.Visible = true;
                    hScrollBarMain.BringToFront();
                    _bHScrollBarAdded = true;
                }
                else if (hScrollBarMain != null)
                {
                    hScrollBarMain.BringToFront();
                    hScrollBarMain.Value = 0;
                }
            }
        }


        #endregion
    }
}
