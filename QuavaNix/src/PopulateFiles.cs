/*
 * Lists the files for a restore on a background thread behind a form that stays hidden, and keeps
 * the outcome for the caller. StartPopulating runs StartPopulation on its own thread. That method
 * either reloads a previous restore from the worker's database or has ListFilesForDownload fetch
 * the list, with PopulationComplete, PopulationProgress and ListDownloadError as callbacks.
 * Success records ErrSuccess, marks the form done and closes it through BeginInvoke; a failure
 * sets Failed and FailReason, or, after a database integrity failure, goes through the cancel
 * handler. The cancel button, an early close and AbortJob all record ErrAborted, clear the worker
 * and abort the thread, and the first two also cancel a pending cold storage job. SetUserInfo and
 * SetFilesToPopulate must run before StartPopulating.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.Scheduler;

namespace Dalvonia
{
    public partial class PopulateFiles : Form
    {
        /// <summary>
        /// Signatures used to move calls onto the form's thread through Invoke and BeginInvoke.
        /// </summary>
        private delegate void CloseWindowDelegate();
        private delegate void ErrorHandlerDelegate(object[] param);
        private delegate void PopulationProgressUpdateDelegate(object[] args);

        /// <summary>
        /// A new ExitCode's ExitError is ErrSuccess, the enum's zero value, until something sets
        /// it. The failure path records into Failed and FailReason instead, so both must be
        /// checked.
        /// </summary>
        public class ExitCode
        {
            private DalvoniaErrorCodes _OnlineCode;
            private PopulationError _ExitErr;

            public DalvoniaErrorCodes OnlineCode
            {
                get
                {
                    return _OnlineCode;
                }
                set
                {
                    _OnlineCode = value;
                }
            }

            public PopulationError ExitError
            {
                get
                {
                    return _ExitErr;
                }
                set
                {
                    _ExitErr = value;
                }
            }

            /// <summary>
            /// The population results by the names RestoreForm uses.
            /// </summary>
            public static class ERROR
            {
                public const PopulationError SUCCESS = PopulationError.ErrSuccess;
            }
        }

        /// <summary>
        /// The failures RestoreForm tells apart in FailReason.
        /// </summary>
        public static class FailureReason
        {
            public const DalvoniaErrorCodes CUSTOMER_JOB_ALREADY_EXIST = DalvoniaErrorCodes.HasRestoreJobsBefore;
        }
        public enum PopulationError
        {
            ErrSuccess = 0,
            ErrFailedOnline = 1,
            ErrInvalidArgs = 2,
            ErrAborted = 3     
        }

        /// <summary>
        /// ErrorHandler sets both fields. StartPopulating clears only Failed, so FailReason keeps
        /// its last value.
        /// </summary>
        public bool Failed;
        public DalvoniaErrorCodes FailReason;

        /// <summary>
        /// SetFilesToPopulate replaces this dictionary rather than copying it, and it is passed to
        /// GetFilesList. userInfo supplies the credentials StartPopulation sends.
        /// </summary>
        Dictionary<String, bool> _itemsToPopulate = new Dictionary<string, bool>();
        List<RestoreFileInfoItem> _DownloadItems = new List<RestoreFileInfoItem>();
        GetFilesAndFolders.UserInfo userInfo = new GetFilesAndFolders.UserInfo();
        RestoreWorkers _RestoreWorker;
        private Thread _threadPopulate = null;
        PopulateFiles.ExitCode _ReturnCode = new ExitCode();

        /// <summary>
        /// InitializeComponent must run first, because InitFormFonts and InitView set properties on
        /// the controls it creates. bContinueOldRestore picks which branch StartPopulation takes.
        /// </summary>
        public PopulateFiles(RestoreWorkers worker, bool bContinueOldRestore = false)
        {
            InitializeComponent();
            InitFormFonts();
            InitView();
            _RestoreWorker = worker;
            _bContinueOldRestore = bContinueOldRestore;
        }

        private void InitView()
        {
            lblProgress.Visible = true;
            lblInfo.Visible = true;

            this.Icon = (System.Drawing.Icon)GHelper.GetResourceObject("ICO_RESTORE_MAIN");
            Text = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true);
            lblInfo.Text = GHelper.GetResourceString("RESTORE_POPULATE_INFO", true);
            // Centres the label using its auto-sized width after the new text. E.g. a client width
            // of 394 and a label 265 wide give 197 - 132 = 65.
            lblInfo.Left = ClientRectangle.Width / 2 - lblInfo.Width / 2;
            lblProgress.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT", true), "0");
            btnCancel.Text = GHelper.GetResourceString("ID_CANCEL", true);
        }

        void InitFormFonts()
        {
            string FontName = GHelper.GetFont();
            this.lblInfo.Font = new System.Drawing.Font(FontName, 14, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblProgress.Font = new System.Drawing.Font(FontName, 12, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.btnCancel.Font = new System.Drawing.Font(FontName, 14, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
        }

        /// <summary>
        /// Runs on the population thread that StartPopulating creates. ResWrk goes to the list
        /// manager, while the continue branch works on the worker given to the constructor.
        /// </summary>
        public void StartPopulation(RestoreWorkers ResWrk, bool bCancelPreviousCSJobs = false)
        {

            if (_bContinueOldRestore)
            {
                bool bRet = true;
                if (!_RestoreWorker.IsDBConnected)
                {
                    if (!_RestoreWorker.InitCSRestoreJob(false))
                    {
                        CoreStaticMembers.ologger.LogError("Failed to open restore database");
                        bRet = false;
                    }
                }

                if (bRet)
                {
                    //the restore file might hold lots of files.
                    _RestoreWorker.DBFileInfoProgressCbk += PopulationProgress;
                    // The progress callback is attached before the first read so its counts reach
                    // the label. Each later read runs only if all earlier ones succeeded, so bRet
                    // stops at the first failure.
                    bRet = _RestoreWorker.ReadFileInfoFromDB();
                    if (bRet)
                    {
                        bRet = _RestoreWorker.ReadDeltaItemsFromDB();
                        if (bRet)
                        {
                            bRet = _RestoreWorker.ReadChunksItemsFromDB();
                            if (bRet)
                            {
                                bRet = _RestoreWorker.ReadFinishedItemsFromDB();
                                if (bRet)
                                {
                                    bRet = _RestoreWorker.ReadLastReadyItems();
                                }
                            }
                        }
                    }

                }

                // The message box appears only in an interactive session. _bFailIntegrity must be
                // set before PopulationComplete, because on failure that call reaches
                // ErrorHandler, which then takes the cancel path instead of only recording the
                // reason.
                if (!bRet)
                {
                    if (Environment.UserInteractive)
                    {
                        GMessageBox.MsgBox.Show(GHelper.GetResourceString("IDS_ERR_RESTORE_INTEGRITY", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                    _bFailIntegrity = true;
                }

                PopulationComplete(bRet ? DalvoniaErrorCodes.Success : DalvoniaErrorCodes.ERROR_RESTORE_INTEGRITY_LOST, _RestoreWorker);
                return;
            }

            // New population: credentials from SetUserInfo load the online settings and the size
            // totals are reset. The list manager receives every handler before GetFilesList
            // starts, so no callback is missed.
            MachineInfo MInfo = new MachineInfo();
            MInfo.AccountEmail = userInfo.UserName;
            MInfo.AccountPassWord = userInfo.Password;
            MInfo.MachineGUID = userInfo.GUID;

            //Load global setting object for environment
            Settings OnlineSettings = Settings.GetInstance();
            OnlineSettings.LoadOnlineSettings(MInfo.AccountEmail, MInfo.AccountPassWord, MInfo.MachineGUID);

            _RestoreWorker.nTotalCopySize = 0;
            _RestoreWorker.nTotalDownloadSize = 0;

            populationManager = new ListFilesForDownload();
            populationManager.SetSettings(OnlineSettings);
            populationManager.ForceResetCSJobs = bCancelPreviousCSJobs;
            populationManager.eventDownloadListFilesComplete += PopulationComplete;
            populationManager.eventDownloadListFilesProgress += PopulationProgress;
            populationManager.eventDownloadListFilesError += ListDownloadError;
            populationManager.GetFilesList(MInfo, _itemsToPopulate, ResWrk);
        }

        public bool IsFailIntegrity()
        {
            return _bFailIntegrity;
        }

        public void SetUserInfo(GetFilesAndFolders.UserInfo info)
        {
            userInfo = info;
        }

        public List<RestoreFileInfoItem> GetRestoreItems()
        {
            return _DownloadItems;
        }

        public void SetFilesToPopulate(Dictionary<String, bool> items)
        {
            _itemsToPopulate = items;
        }

        /// <summary>
        /// Clears Failed and starts StartPopulation on a new thread. It then polls every 500 ms
        /// until the thread has left the Unstarted state; it does not wait for the population to
        /// finish.
        /// </summary>
        public void StartPopulating(bool bCacncelPreviousCSJobs = false)
        {
            Failed = false;

            _threadPopulate = new Thread(() => { StartPopulation(_RestoreWorker, bCacncelPreviousCSJobs); });
            _threadPopulate.Start();
            while (_threadPopulate.ThreadState == ThreadState.Unstarted)
            {
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Set when population succeeds or the window closes. IsRunning returns its negation, so it
        /// reports true from construction until then.
        /// </summary>
        bool bIsDone = false;
        public bool IsRunning()
        {
            return !bIsDone;
        }

        /// <summary>
        /// AccountQuotaExceeded shares the suspended text, and three codes share the authentication
        /// text. Among the remaining codes only ConnectionError has its own text; every other code
        /// gets the general one.
        /// </summary>
        private string GetRestoreErrorString(DalvoniaErrorCodes code)
        {
            switch (code)
            {
                case DalvoniaErrorCodes.AccountExpired:
                    {
                        return GHelper.GetResourceString("IDS_ERR_ACCOUNT_EXPIRED_CONTACT", true);
                    };
                case DalvoniaErrorCodes.AccountSuspended:
                    {
                        return GHelper.GetResourceString("IDS_ERR_ACCOUNT_SUSPENDED", true);
                    };
                case DalvoniaErrorCodes.AccountQuotaExceeded:
                    {
                        return GHelper.GetResourceString("IDS_ERR_ACCOUNT_SUSPENDED", true);
                    };
                case DalvoniaErrorCodes.InvalidUsername:
                    {
                        return GHelper.GetResourceString("ERR_ONLINE_AUTHENTICATION", true);
                    };
                case DalvoniaErrorCodes.MachineGUIDNotSent:
                    {
                        return GHelper.GetResourceString("ERR_ONLINE_AUTHENTICATION", true);
                    };
                case DalvoniaErrorCodes.AuthenticationError:
                    {
                        return GHelper.GetResourceString("ERR_ONLINE_AUTHENTICATION", true);
                    };
                case DalvoniaErrorCodes.ArchiveMachine:
                    {
                        return GHelper.GetResourceString("ERR_ONLINE_ACCOUNT_ARCHIVED", true);
                    };              
                case DalvoniaErrorCodes.DeletedMachine:
                    {
                        return GHelper.GetResourceString("ERR_ONLINE_ACCOUNT_DELETED", true);
                    };
                case DalvoniaErrorCodes.UserSuspended:
                    {
                        return GHelper.GetResourceString("IDS_ERR_USER_SUSPENDED", true);
                    };        
                default:
                    {
                        if (code == DalvoniaErrorCodes.ConnectionError)
                        {
                            return GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION", true);
                        }
                        else
                        {
                            return GHelper.GetResourceString("IDS_ERR_GENERAL", true);
                        }
                    }
            }
        }

        /// <summary>
        /// A normal failure is only recorded, and the window stays open. After an integrity failure
        /// the cancel handler runs instead, which asks the user to confirm the abort.
        /// </summary>
        private void ErrorHandler(object[] parma)
        {
            if (parma == null)
                return;

            if (!_bFailIntegrity)
            {
                // parma[0] must be a boxed DalvoniaErrorCodes, as ListDownloadError builds it.
                DalvoniaErrorCodes code = (DalvoniaErrorCodes)parma[0];

                FailReason = code;
                Failed = true;
                return;
            }

            btnCancel_Click(null, null);
        }

        private bool _bContinueOldRestore = false;
        private bool _bFailIntegrity = false;
        private ListFilesForDownload populationManager;
        /// <summary>
        /// Wraps the code in the one-element object array ErrorHandler expects.
        /// </summary>
        private void ListDownloadError(DalvoniaErrorCodes code)
        {
            object[] args = new object[1];
            args[0] = code;
            ErrorHandler(args);
        }

        private bool bPopulationCompleted = false;
        /// <summary>
        /// Called on the population thread, either by ListFilesForDownload or directly by
        /// StartPopulation's continue branch. On success it keeps the worker handed back and sets
        /// bPopulationCompleted before the close, so FormClosing skips its abort prompt.
        /// </summary>
        private void PopulationComplete(DalvoniaErrorCodes ErrCode, RestoreWorkers worker)
        {


            if (ErrCode == DalvoniaErrorCodes.Success)
            {
                _ReturnCode.ExitError = PopulationError.ErrSuccess;
                _RestoreWorker = worker;
                bPopulationCompleted = true;
            }
            else
            {
                ListDownloadError(ErrCode);
                return;
            }

            //access UI thread must use invoke
            bIsDone = true;
            CloseWindowDelegate CloseWin = CloseWindow;
            // BeginInvoke posts the close to the form's thread without making this thread wait.
            this.BeginInvoke(CloseWin);
        }

        private void CloseWindow()
        {
            Close();
        }

        /// <summary>
        /// Keeps the form out of sight after showing; together with the designer's minimized state
        /// and no taskbar button, it stays hidden. While hidden, PopulationProgress skips its
        /// updates.
        /// </summary>
        private void FormShown(object sender, EventArgs e)
        {
            Visible = false;
        }

        public RestoreWorkers GetFinishedWorker()
        {
            return _RestoreWorker;
        }

        private bool _bAborted = false;
        /// <summary>
        /// Aborts without asking, without closing the form and without cancelling a cold storage
        /// job. Only while the thread is alive does it stop the list manager, clear the worker and
        /// abort the thread, in that order.
        /// </summary>
        public void AbortJob()
        {
            _bAborted = true;
            _ReturnCode.ExitError = PopulationError.ErrAborted;
            if (_threadPopulate != null)
            {
                if (_threadPopulate.IsAlive)
                {
                    if (populationManager != null)
                        populationManager.AbortPopulation();
                    _RestoreWorker.ClearWorker();
                    _threadPopulate.Abort();
                }
            }
        }

        /// <summary>
        /// A No answer changes nothing. _bAborted is set before the window closes, so FormClosing
        /// does not ask a second time.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            
            if (DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1))
                return;

            _bAborted = true;

            //Abort CS jobs (if any!)
            if (_RestoreWorker.bIsColdStorageRestore && !String.IsNullOrEmpty(_RestoreWorker.sColdStorageJobID))
            {
                AbortColdStorageJob();
            }

            _ReturnCode.ExitError = PopulationError.ErrAborted;
            // The integrity path runs here on the population thread itself, which must not abort
            // itself before the window is closed.
            if (_threadPopulate != null)
            {
                if (_threadPopulate.IsAlive && _threadPopulate != Thread.CurrentThread)
                {
                    _RestoreWorker.ClearWorker();
                    _threadPopulate.Abort();
                }
            }

            // Off the form's thread, which waits for the population without handling messages, the
            // window is closed as PopulationComplete closes it.
            if (InvokeRequired)
            {
                bIsDone = true;
                BeginInvoke(new CloseWindowDelegate(CloseWindow));
                return;
            }
            Close();
        }

        public PopulateFiles.ExitCode GetExitCode()
        {
            return _ReturnCode;
        }

        private delegate void AbortCSJobDelegate();

        /// <summary>
        /// Returns at once while the form is hidden. Otherwise Invoke runs UpdateProgressLabel on
        /// the form's thread and the calling thread waits for it.
        /// </summary>
        private void PopulationProgress(Int64 Count)
        {
            if (!Visible)
                return;

            PopulationProgressUpdateDelegate ProgressUpdate = UpdateProgressLabel;
            object[]  args = new object[1];
            args[0] = Count;

            Invoke(ProgressUpdate, (object)(args));
        }

        private void UpdateProgressLabel(object[] args)
        {
            if (args == null)
                return;

            // The cast needs a boxed Int64, which is how PopulationProgress builds it.
            Int64 cnt = (Int64)args[0];
            lblProgress.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT", true), cnt);
        }

        private void AbortColdStorageJob()
        {
            // This can be reached from the worker thread through ErrorHandler, so it moves itself
            // onto the UI thread before showing a dialog; the population thread shows it itself, as
            // the form's thread waits for that thread without handling messages.
            if (this.InvokeRequired && _threadPopulate != Thread.CurrentThread)
            {
                this.Invoke(new AbortCSJobDelegate(this.AbortColdStorageJob));
                return;
            }

            _RestoreWorker.ClearChunkCache();

            // ShowDialog is modal, so the folder cleanup below waits until the dialog closes.
            AbortCSJob frm = new AbortCSJob();
            frm.SetWorker(_RestoreWorker);
            frm.StartPosition = FormStartPosition.CenterParent;
            frm.ShowDialog();

            //unlock and delete restore folder file
            Settings settings = Settings.GetInstance();
            if (Directory.Exists(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                // Up to five attempts, and only an exception counts as one; a folder that keeps
                // failing is left after five tries. A failed registry write after the delete is
                // ignored and does not undo success.
                int attempt = 0;
                bool success = false;
                do
                {

                    try
                    {
                        PathHelper.EmptyDirectory(settings._DalvoniaPaths.CSRestoreJobPath);
                        Directory.Delete(settings._DalvoniaPaths.CSRestoreJobPath);
                        success = true;

                        //Remove Restore from registry
                        try
                        {
                            Policy.WriteRestoreRunCommandInRegistry(true);
                        }
                        catch (Exception) { }

                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception deleting CS job directory");
                        CoreStaticMembers.ologger.LogException("Exception: ", ex);
                        attempt++;
                    }
                } while (attempt < 5 && !success);
            }
        }

        /// <summary>
        /// Prompts only when population has not completed and no abort was already handled, and a
        /// No answer cancels the close. A Yes then repeats the cancel handler's work, without its
        /// current-thread check, since this event runs on the form's thread. bIsDone is set on
        /// every close that goes ahead.
        /// </summary>
        private void PopulateFiles_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!bPopulationCompleted)
            {
                if (!_bAborted)
                {

                    if (DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1))
                    {
                        e.Cancel = true;
                        return;
                    }

                    //Abort CS jobs (if any!)
                    if (_RestoreWorker.bIsColdStorageRestore && !String.IsNullOrEmpty(_RestoreWorker.sColdStorageJobID))
                    {
                        AbortColdStorageJob();
                    }

                    _ReturnCode.ExitError = PopulationError.ErrAborted;
                    if (_threadPopulate != null)
                    {
                        if (_threadPopulate.IsAlive)
                        {
                            _RestoreWorker.ClearWorker();
                            _threadPopulate.Abort();
                        }
                    }
                }


            }

            bIsDone = true;
        }

        /// <summary>
        /// Hides the form while it loads; FormShown hides it again after it is shown.
        /// </summary>
        private void PopulateFiles_Load(object sender, EventArgs e)
        {
            Visible = false;
        }
    }
}
