/*
 * Part of a restore window class. It sets up the restore-options page (destination, replace mode
 * and date range) and animates the collapsible replace-options panel. Before a restore goes ahead,
 * it checks that the original destinations of the chosen items can be reached. IsAllDrivesExist
 * passes each checked item's path, or the current parent path, to ValidateOriginalPath, which maps
 * the remote path to a local one and checks the drive, UNC share or mapped drive; the first
 * failure is reported through ShowOriginalDestinationRootError, which moves to the UI thread.
 * FillCurrentMachinePaths collects this machine's special folders into a dictionary keyed by
 * MachinePaths.
 */
using System;
using System.Collections.Generic;  
using System.IO; 
using System.Drawing; 
using System.Text; 
using System.Threading; 
using System.Windows.Forms; 
using System.Timers; 
using System.Runtime.InteropServices;

using DalvoniaListViewLib; 
using GenieLog; 
using Transitions; 
using QuavaNix;
using QuavaNix.BrowserManage;
using Dalvonia.CommonTypes;
namespace Dalvonia 
{ 
	public partial class RestoreForm : System.Windows.Forms.Form 
	{
        GetFilesAndFolders.UserInfo _UserInfo;
        
        /// <summary>
        /// Win32 import that brings the window with the given handle to the foreground.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Win32 default window procedure, which handles any message the window does not process
        /// itself.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, uint uMsg, UIntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture(IntPtr hwnd);

        /// <summary>
        /// Win32 SendMessage with integer wParam and lParam, so window-message constants like the
        /// ones below can be sent straight to a handle.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hwnd, uint Msg, int wParam, int lParam);
        /// <summary>
        /// WM_SYSCOMMAND with MOUSE_MOVE (SC_MOVE plus the caption hit-test code 2) asks Windows to
        /// start a mouse-driven move of the window.
        /// </summary>
        private const uint WM_SYSCOMMAND = 0x0112;
        private const uint MOUSE_MOVE = 0xF012;
        /// <summary>
        /// WM_NCLBUTTONDOWN with HT_CAPTION makes Windows treat a click as a press on the title
        /// bar, the usual way to drag a form that has no border.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;
        /// <summary>
        /// Page of the restore wizard that is currently shown; the back button below moves it to
        /// the browse page through GotoPage.
        /// </summary>
        private Pages _CurrentPage;

        RestoreWorkers _restoreWorker;

        /// <summary>
        /// Delegates cached for calls made back onto the UI thread;
        /// ShowOriginalDestinationRootError creates _delRootError the first time it needs it and
        /// reuses it after that.
        /// </summary>
        bool _restoreAndContinueSuccess = false;
        FinalizeRestoreDelegate _delFinalize;
        ShowOriginalDestinationRootErrorDelegate _delRootError;

        public ForceCloseUIDel DelForceClose;

        int LastValue = 0;

        /// <summary>
        /// Background threads that this form owns for starting the restore, fetching files and
        /// listing machines.
        /// </summary>
        Thread _startRestoreThread;
        Thread _FetchFilesthread;
        Thread _GetMachinesThread;
        SetBrowserWorkingStateDelegate _delSetBrowseWork;
        SetBrowseIdleStateDelegate _delSetBrowseIdel;
        Thread _downloadFeederThread;
        Thread _csListCheckThread;
        GCountdownEvent _downloadBatchEvent;
        GCountdownEvent _restoreFinishEvent;
        ManualResetEvent _sendCompleteResponse;
        DownloadHandler _downloadHandler;
        ColdStorageListCompleteHandler _csListCompHandler;
        bool _bFormClosing = false;
        bool _bShowDeleted = false;
        bool IsVersionRestore = false;
        bool _bIsColdStorageCurrentPath;
        FileVersion _fileVersion = new FileVersion();
        //local vars
        ulong _currentDownloadBytes = 0;
        ulong _currentCopyBytes = 0;
        ulong _totalItemsFinished = 0;
        ulong _totalSizeProcessed = 0;
        ulong _totalFailedCount = 0;
        ulong _totalFilesCount = 0;
        ulong _totalRestoreSize = 0;
        ulong _downloadSpeed = 0;

        RestoreProgress _progressSet = null;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so any handler that touches
        /// controls has to marshal back to the UI thread, as ShowOriginalDestinationRootError does.
        /// </summary>
        System.Timers.Timer _coldStorageListCheckTimer;
        System.Timers.Timer _retryTimer;
        System.Timers.Timer _abortFilesTimer;

        bool _startReportSent = false;
        bool _stopReportSent = false;

        Thread _statusReportThread;

        bool _bIsCSJobAlreadyAborted = false; 

        int _nLastCount = 0;

        SimpleErrorMessage _simpleMsg = null;
        ShowNonBlockDel _nonBlockDel = null;
        HideNonBlock _nonBlockHideDel = null;

        bool _isColdStorageIdle = false;
        int _nConsecutiveListRetries = 0;
        long _ncdownloadCount = 0;

        bool _isAnyCSItemReceived = false;

        Thread _downloadThread;

        ShowLogDelegate _delShowLog;

        bool _bPopulationAborted = false;

        long _stopReportCount = 0;
        long _stopReportSize = 0;

        GenieLog.Logger _RestoreLogger = new GenieLog.Logger(CoreStaticMembers.logFile, 400, CoreStaticMembers.logDirectory, CoreStaticMembers.sLogFolderName);
        /// <summary>
        /// Static, so a single Settings instance is shared by every RestoreForm in the process.
        /// </summary>
        static Settings _settingsObj = new Settings();

        AbortBackupDelegate _delAbortBackup;
        ResumeBackupDelegate _delResumeBackup;
        bool _bIsBackupPausedByRestore = false;

        /// <summary>
        /// Form reference that IsAllDrivesExist uses to read the list view's items when it checks
        /// the destinations of checked entries.
        /// </summary>
        RestoreForm _ThisForm;

        MachineItem _CurrentMachine = null;

        bool ManualCheck = false;
        bool wait = false;
        bool AutoCheck = false;
        /// <summary>
        /// Sort direction for the file list; it starts as ascending.
        /// </summary>
        SortOrder sorting = SortOrder.Ascending;
        RestoreForm.RefreshStateDelegate _delRefresh;

        bool _bIsNetBookMode = false;

        RestoreForm.RestorePreset _backupContinueOpts;

        bool _bVScrollBarAdded;
        bool _bHScrollBarAdded;
        System.Windows.Forms.VScrollBar vScrollBarMain;
        System.Windows.Forms.HScrollBar hScrollBarMain;
        bool _FormHeightAdjusted;
        bool _FormWidthAdjusted;

        int _breadCrumbSpeed;
        Thread _breadCrumbThread;
        bool _beginTrace;
        int nLastY;
        int nFirstY;
        int nFirstMouseY;
        

        //  Private designer variables 
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ColumnHeader _Name;
        private System.Windows.Forms.ColumnHeader Date;
        private System.Windows.Forms.ColumnHeader _Size; 
   
        private System.Windows.Forms.ImageList CheckStates;
        private DalvoniaListViewLib.MyListView myListView1; 
        private System.Windows.Forms.ComboBox MachinesCBox; 
        private System.Windows.Forms.Panel panelAuth; 
        private System.Windows.Forms.Label lblRestoreTitleAuth;
        private System.Windows.Forms.Panel panelBrowse; 
        private System.Windows.Forms.Button btnRefresh; 
        private System.Windows.Forms.Panel panelNavServer;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtUserName;
        private System.Windows.Forms.Label lblUserName;
        private System.Windows.Forms.Button btnLogin;
        private System.Windows.Forms.PictureBox ImgLoaderAuth;
        private System.Windows.Forms.Button btnSignInDiff;
        private System.Windows.Forms.Panel panelOptions;
        private System.Windows.Forms.Panel panelResOptReplaceExpandable;
        private System.Windows.Forms.Label LblRestoreOptions;
        private System.Windows.Forms.Panel panelRestoreOptionsLocation;
        private System.Windows.Forms.Label lblRestoreLocation;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.TextBox txtBoxAlteranteLoc;
        private System.Windows.Forms.RadioButton rbRestoreOriginal;
        private System.Windows.Forms.RadioButton rbRestoreAlternateLocation;
        private System.Windows.Forms.Label lblReplaceOptions;
        private System.Windows.Forms.RadioButton rbAlwaysReplace;
        private System.Windows.Forms.RadioButton rbDontReplace;
        private System.Windows.Forms.RadioButton rbNewOnly;
        private System.Windows.Forms.Label lblReplaceFileInfo;
        private System.Windows.Forms.Button btnRestoreViewNext;
        private System.Windows.Forms.Panel panel1;  
        private System.Windows.Forms.Panel panel2; 
        private System.Windows.Forms.Panel panel3; 
        private System.Windows.Forms.Button btnRestoreOptionsBack; 
        private System.Windows.Forms.Button btnRestoreOptionsNext; 
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1; 
        private System.Windows.Forms.PictureBox ImgLoader; 
        private System.Windows.Forms.Panel panel5; 
        private System.Windows.Forms.Panel panel6; 
        private System.Windows.Forms.Panel panelRestoreProgress;
        private System.Windows.Forms.Button btnAbortRestore;
        private System.Windows.Forms.Panel panelProgressContainer;
        private System.Windows.Forms.Panel panelProgressBarInner;
        private System.Windows.Forms.Panel panelProgressBar;
        private System.Windows.Forms.Panel panelAuthControls;
        private System.Windows.Forms.Panel ColorBandAuth;
        private System.Windows.Forms.Button btnAuthBack;
        private System.Windows.Forms.Label lblSignIn;
        private TransparentLabel lblRestoreProgress;
        private System.Windows.Forms.Label lblComputerName;
        private System.Windows.Forms.Panel panel7;
        private System.Windows.Forms.Label lblRestoreTitleBrowse;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.Label lblRestoreOptionsTitle;
        private System.Windows.Forms.Panel panel10;
        private System.Windows.Forms.Label lblNoItems;
        private System.Windows.Forms.Panel panel9;
        private System.Windows.Forms.Label lblFailedCount;
        private System.Windows.Forms.Label lblFailedCountTitle;
        private System.Windows.Forms.Label lblRestoreSpeed;
        private System.Windows.Forms.Label lblRestoreSpeedTitle;
        private System.Windows.Forms.Label lblRestoreSize;
        private System.Windows.Forms.Label lblRestoreSizeTitle;
        private System.Windows.Forms.Label lblRestoredFilesCount;
        private System.Windows.Forms.Label lblRestoredCountTitle;
        private System.Windows.Forms.Label lblFileNameStatus;
        private System.Windows.Forms.Label lblRestoreStatusTitle;
        private System.Windows.Forms.Panel panel8;
        private System.Windows.Forms.Panel panel11;
        private System.Windows.Forms.Label lblPanelProgressRestoreTitle;
        private System.Windows.Forms.Panel panel12;
        private System.Windows.Forms.Panel panelRestoreFinished;
        private System.Windows.Forms.Panel panel14;
        private System.Windows.Forms.Label lblRestoreFinishedFailed;
        private System.Windows.Forms.Label lblRestoreFinishedFailedTitle;
        private System.Windows.Forms.Label lblRestoreFinishedSpeed;
        private System.Windows.Forms.Label lblRestoreFinishedSpeedTitle;
        private System.Windows.Forms.Label lblRestoreFinishedSize;
        private System.Windows.Forms.Label lblRestoreFinishedSizeTitle; 
        private System.Windows.Forms.Label lblRestoreFinishedRestored; 
        private System.Windows.Forms.Label lblRestoreFinishedRestoredTitle;
        private System.Windows.Forms.Label lblRestoreFinishedState;
        private System.Windows.Forms.Label lblRestoreFinishedStatusTitle; 
        private System.Windows.Forms.Panel panel15;
        private System.Windows.Forms.Panel panel16; 
        private System.Windows.Forms.Label lblRestoreFinishedPanelTitle; 
        private System.Windows.Forms.Panel panel17;
        private System.Windows.Forms.Panel panel18;
        private System.Windows.Forms.Panel panalFinishProgBarContainer;
        private TransparentLabel lblFinishProgressPercent;
        private System.Windows.Forms.Panel panelFinishProgBar;
        private System.Windows.Forms.ColumnHeader _versions;
        private System.Windows.Forms.ToolTip RestoreTip;
        private System.Windows.Forms.Button btnRestoreOptionExpand;
        private System.Windows.Forms.Button btnFinish;
        private System.Windows.Forms.LinkLabel lnkSelectAll;
        private System.Windows.Forms.LinkLabel lnkClearAll;
        private System.Windows.Forms.Panel pnlNavContainer;
        private System.Windows.Forms.Panel pnlRight;
        private System.Windows.Forms.Panel pnlLeft;
        private System.Windows.Forms.Button btnBrowserClose;
        private System.Windows.Forms.Button btnShowLog;
        private System.Windows.Forms.PictureBox ImgRightBar;
        private System.Windows.Forms.PictureBox imgLeftCrumb;
        private System.Windows.Forms.Panel pnlSettingsLoader;
        private System.Windows.Forms.Panel panel13;
        private System.Windows.Forms.CheckBox ckbShowDeleted;
        private System.Windows.Forms.PictureBox ImgRunningLoader;

        private System.Windows.Forms.Panel panel19;
        private System.Windows.Forms.DateTimePicker dateTimePickTo;
        private System.Windows.Forms.DateTimePicker dateTimePickFrom;
        private System.Windows.Forms.CheckBox ckbEnableDateRange;
        private System.Windows.Forms.Label lblDateRangeTitle;
        private System.Windows.Forms.CheckBox ckbRangeTo;
        private System.Windows.Forms.CheckBox ckbRangeFrom;
        
        // END private designer variables

        private void IntializeRestoreOptionsPanel()
        {
            // The height is first matched to the expand button and then set to 0 just below, so
            // the panel starts fully collapsed.
            panelResOptReplaceExpandable.Height = this.btnRestoreOptionExpand.Height;

            //initially set expand button as down
            this.btnRestoreOptionExpand.Image = (Image)GHelper.GetResourceObject("EXPAND_CONTROL");
            // The Tag string is the only record of whether the panel is expanded;
            // btnRestoreOptionExpand_Click compares it with "Expanded", so both values must stay
            // spelled exactly this way.
            panelResOptReplaceExpandable.Tag = "Collapsed";
            panelResOptReplaceExpandable.Height = 0;

            //restore options panel initial settings            
            rbRestoreOriginal.Checked = true;
            // Restoring to the original location is the default, so the alternate-path text box
            // and the browse button start disabled and grey.
            rbRestoreAlternateLocation.Checked = false;
            txtBoxAlteranteLoc.Enabled = false;
            btnBrowse.Enabled = false;
            btnBrowse.BackColor = _ColorButtonDisabled;
            // The default replace mode is "newer only"; the three radio buttons are set explicitly
            // so exactly one of them starts checked.
            rbNewOnly.Checked = true;
            rbDontReplace.Checked = false;
            rbAlwaysReplace.Checked = false;

            // Date filtering starts off. The From and To boxes are pre-checked but disabled, so
            // switching the range on later leaves both ends active by default.
            ckbEnableDateRange.Checked = false;
            ckbRangeFrom.Checked = true;
            ckbRangeTo.Checked = true;
            ckbRangeFrom.Enabled = false;
            ckbRangeTo.Enabled = false;
            // Both pickers are capped at the current time, so no future date can be chosen; the
            // cap is taken once, when the panel is initialised.
            dateTimePickFrom.MaxDate = System.DateTime.Now;
            dateTimePickTo.MaxDate = System.DateTime.Now;
            
            dateTimePickFrom.Enabled = false;
            dateTimePickTo.Enabled = false;            

            // Every visible caption comes from localized resources, so the layout below has to
            // follow the measured widths of the controls rather than fixed positions.
            lblRestoreOptionsTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");
            LblRestoreOptions.Text = GHelper.GetResourceString("RESTORE_OPTIONS_TITLE");
            lblRestoreLocation.Text = GHelper.GetResourceString("RESTORE_LOCATION_TITLE");
            rbRestoreOriginal.Text = GHelper.GetResourceString("RESTORE_TO_ORG_RB");
            rbRestoreAlternateLocation.Text = GHelper.GetResourceString("RESTORE_TO_ALT_RB");
            btnBrowse.Text = GHelper.GetResourceString("RESTORE_BTN_BROWSE");

            lblReplaceOptions.Text = GHelper.GetResourceString("RESTORE_REPLACE_FILE_OPTIONS_TITLE");
            lblReplaceFileInfo.Text = GHelper.GetResourceString("RESTORE_REPLACE_FILE_OPTIONS_INFO");
            rbNewOnly.Text = GHelper.GetResourceString("RESTORE_REPLACE_NEWER_RB");
            rbDontReplace.Text = GHelper.GetResourceString("RESTORE_DONT_REPLACE_RB");
            rbAlwaysReplace.Text = GHelper.GetResourceString("RESTORE_ALWAYS_REPLACE_RB");

            btnRestoreOptionsBack.Image = (Image)GHelper.GetResourceObject("IMG_BACK");
            btnRestoreOptionsBack.Text = GHelper.GetResourceString("BTN_BACK");
            RestoreTip.SetToolTip(btnRestoreOptionsBack, GHelper.GetResourceString("BTN_BACK"));

            btnRestoreOptionsNext.Text = GHelper.GetResourceString("BTN_NEXT");
            RestoreTip.SetToolTip(btnRestoreOptionsNext, GHelper.GetResourceString("BTN_NEXT"));
            btnRestoreOptionsNext.Image = (Image)GHelper.GetResourceObject("IMG_NEXT");

            //date range options
            lblDateRangeTitle.Text = GHelper.GetResourceString("IDS_RESTORE_RANGE");
            ckbEnableDateRange.Text = GHelper.GetResourceString("IDS_ENABLE_RESTORE_RANGE");
            ckbRangeFrom.Text = GHelper.GetResourceString("FROM");
            ckbRangeTo.Text = GHelper.GetResourceString("TO");
            // Controls are laid out left to right: each picker sits 1 px to the right of its
            // checkbox, and the To checkbox sits 40 px after the From picker. For example, with
            // ckbRangeFrom.Right = 100 and a 120 px picker, the picker gets Left = 101 and Right =
            // 221, and ckbRangeTo.Left = 261.
            dateTimePickFrom.Left = ckbRangeFrom.Right + 1;
            ckbRangeTo.Left = dateTimePickFrom.Right + 40;
            dateTimePickTo.Left = ckbRangeTo.Right + 1;

            //browse button
            btnBrowse.Top = txtBoxAlteranteLoc.Top;
        }

        /// <summary>
        /// Toggles the replace-options panel between height 0 and height 200 with a 300 ms
        /// ease-in/ease-out animation of its Height property, and swaps the button icon to match.
        /// </summary>
        private void btnRestoreOptionExpand_Click(object sender, System.EventArgs e)
        {
            Transition t = new Transition(new TransitionType_EaseInEaseOut(300));
            // Any Tag other than "Expanded", including null, counts as collapsed, so the click
            // expands the panel.
            if ((string)panelResOptReplaceExpandable.Tag == "Expanded")
            {
                this.btnRestoreOptionExpand.Image = (Image)GHelper.GetResourceObject("EXPAND_CONTROL");
                // The animation is built on the Height property by name, so the panel must keep a
                // settable Height.
                t.add(panelResOptReplaceExpandable, "Height", 0);                
                t.run();
                panelResOptReplaceExpandable.Tag = "Collapsed";
            }
            else
            {
                this.btnRestoreOptionExpand.Image = (Image)GHelper.GetResourceObject("COLLAPSE_CONTROL");
                t.add(panelResOptReplaceExpandable, "Height", 200);
                t.run();
                panelResOptReplaceExpandable.Tag = "Expanded";
            }
        }

        /// <summary>
        /// The back button returns the wizard to the file-browsing page.
        /// </summary>
        private void btnRestoreOptionsBack_Click(object sender, System.EventArgs e)
        {
            GotoPage(Pages.PageBrowse);
        }

        /// <summary>
        /// Shows a warning that the restore destination's drive was not found. When called from a
        /// worker thread, it re-enters itself on the UI thread through a synchronous Invoke, so the
        /// caller waits until the message box is closed.
        /// </summary>
        private void ShowOriginalDestinationRootError(string RootDrive)
        {
            if (this.InvokeRequired == true)
            {
                if (_delRootError == null)
                {
                    _delRootError = new ShowOriginalDestinationRootErrorDelegate(this.ShowOriginalDestinationRootError);
                }

                this.Invoke(_delRootError, new object[] { RootDrive });
            }
            else
            {
                // Shortens a full path to its drive root when there is one. For example,
                // "D:\Docs\a.txt" is shown as "D:\". A relative path gives an empty root and a
                // rooted path like "\Docs" gives "\", and both keep the text that was passed in.
                string LocalDrive = System.IO.Path.GetPathRoot(RootDrive);

                if (!string.IsNullOrEmpty(LocalDrive) && LocalDrive.Length > 1)
                {
                    RootDrive = LocalDrive;
                }

                GHelper.GMessageBox(string.Format(GHelper.GetResourceString("IDS_ERR_RESTORE_DRIVE_NOT_FOUND"), RootDrive), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Maps a backed-up path to its local destination and checks that the destination can be
        /// reached. It returns true with LocalPath empty when nothing is left to check, true with
        /// LocalPath set to the mapped path on success, and false with LocalPath set to the failing
        /// root or path, or empty when no mapping exists.
        /// </summary>
        private bool ValidateOriginalPath(string RemotePath, out string LocalPath)
        {
            // The network prefix is removed first, so a path like "NETWORK\Storage\x" loses both
            // prefixes. For example, "NETWORK\srv\share\x" becomes "srv\share\x" once the prefix
            // and the separator after it are removed.
            if (RemotePath.StartsWith("NETWORK"))
            {
                RemotePath = RemotePath.Remove(0, "NETWORK".Length);

                if (!string.IsNullOrEmpty(RemotePath))
                {
                    RemotePath = RemotePath.Remove(0, 1); //remove the "\" from the network path
                }
            }

            // "Cold Storage" and "Storage" are mutually exclusive here because of the else-if.
            // After "Cold Storage\" is removed, a remainder that starts with "Storage" is kept as
            // it is.
            if (RemotePath.StartsWith("Cold Storage"))
            {
                RemotePath = RemotePath.Remove(0, "Cold Storage".Length); //remove "Cold Storage" from replace router path (we are not going to restore from CS)

                if (!string.IsNullOrEmpty(RemotePath))
                {
                    RemotePath = RemotePath.Remove(0, 1); //remove the "\" from the path
                }
            }
            else if (RemotePath.StartsWith("Storage"))
            {
                RemotePath = RemotePath.Remove(0, "Storage".Length);

                if (!string.IsNullOrEmpty(RemotePath))
                {
                    RemotePath = RemotePath.Remove(0, 1); //remove the "\" from the path
                }
            }

            // A path that was exactly one of the prefixes leaves an empty string. It counts as
            // valid with no local path, because there is no destination to check.
            if (string.IsNullOrEmpty(RemotePath))
            {
                LocalPath = string.Empty;
                return true; 
            }
            
            string sLocalPath = VerifyRestoreRequirements.GetLocalPathFromRemotePath(RemotePath);

            // When the remote path cannot be mapped, LocalPath stays empty, so the callers show
            // the original remote path in the error.
            if (string.IsNullOrEmpty(sLocalPath))
            {
                LocalPath = string.Empty;
                return false;
            }

            String RootPath;
            DriveInfo RootDriveInfo;

            //first check if drive exists
            if (VerifyRestoreRequirements.IsLocalDrive(sLocalPath))
            {
                RootPath = System.IO.Path.GetPathRoot(sLocalPath);

                try
                {
                    RootDriveInfo = new DriveInfo(RootPath);

                    if (!RootDriveInfo.IsReady)
                    {
                        LocalPath = RootPath;
                        return false;
                    }
                }
                catch (Exception)
                {
                    // A root that DriveInfo cannot parse is treated like a drive that is not
                    // ready.
                    LocalPath = RootPath;
                    return false;
                }
            }
            else
            {
                // For a UNC path, the root such as "\\srv\share" is checked, falling back to the
                // whole path when there is no root. A missing root is created if possible, and
                // only a failed creation makes validation fail.
                if (Win32.PathIsUNC(sLocalPath))
                {
                    string sCheckingPath = System.IO.Path.GetPathRoot(sLocalPath);

                    if (string.IsNullOrEmpty(sCheckingPath))
                    {
                        sCheckingPath = sLocalPath;
                    }

                    if (!Directory.Exists(sCheckingPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(sCheckingPath);
                        }
                        catch (Exception excp)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to verify UNC destination: " + sCheckingPath, LogActionStatus.Failed, LogActionType.UNKNOWN);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + excp.Message, LogActionStatus.Failed, LogActionType.UNKNOWN);
                           
                            LocalPath = sCheckingPath;
                            return false;
                        }
                    }

                    // A reachable UNC destination returns right away with the full path, so the
                    // mapped-drive reconnect below is skipped.
                    LocalPath = sLocalPath;
                    return true;
                }

                // Otherwise the path's folder, or the path itself when it has no parent folder, is
                // passed through PathHelper.AddBS and then to TryReconnectDrive. A false result or
                // an exception fails validation with the full local path.
                string sDirecotryName = System.IO.Path.GetDirectoryName(sLocalPath);

                if (string.IsNullOrEmpty(sDirecotryName))
                {
                    sDirecotryName = sLocalPath;
                }

                //then try reconnecting if it is deleted
                try
                {
                    sDirecotryName = PathHelper.AddBS(sDirecotryName);
                     
                    if (VerifyRestoreRequirements.TryReconnectDrive(sDirecotryName) == false)
                    {
                        LocalPath = sLocalPath;
                        return false;
                    }
                }
                catch (Exception excp)
                {
                    // Exceptions are logged and turned into a false result, so a drive check never
                    // throws out of the validation.
                    CoreStaticMembers.ologger.LogToFile("Could not determine if mapped drive is connected: " + sLocalPath, LogActionStatus.Failed, LogActionType.UNKNOWN);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + excp.Message, LogActionStatus.Failed, LogActionType.UNKNOWN);
                    
                    LocalPath = sLocalPath;
                    return false;
                }
            }

            LocalPath = sLocalPath;
            return true; //ok
        }

        /// <summary>
        /// Returns true only when every destination that will be restored to can be reached. It
        /// stops at the first failure, after showing the warning, and it also returns true when
        /// nothing is checked.
        /// </summary>
        bool IsAllDrivesExist()
        {
            // With no current parent path the list shows top-level entries whose roots can differ,
            // so each checked item is validated on its own.
            if (string.IsNullOrEmpty(_sCurrentParentPath)) //custom system folders, check drive of each item
            {
                foreach (MyListViewItem item in _ThisForm.myListView1.Items)
                {
                    if (item.CheckState != CheckState.Checked)
                        continue;

                    // Items whose path is exactly "NETWORK", "Cold Storage" or "Storage", ignoring
                    // case, are container nodes with no destination and are skipped.
                    if ((string.Compare(item.ItemPath, "NETWORK", true) != 0) && (string.Compare(item.ItemPath, "Cold Storage", true) != 0) && (string.Compare(item.ItemPath, "Storage", true) != 0))
                    {
                        string localPath;

                        if (ValidateOriginalPath(item.ItemPath, out localPath) == false)
                        {
                            // Shows the resolved local root or path when validation produced one,
                            // and otherwise the item's own path.
                            this.ShowOriginalDestinationRootError(!string.IsNullOrEmpty(localPath) ? localPath : item.ItemPath);
                            return false; 
                        }
                    }
                }
            }
            else //user folders, check each parent folder only once
            {
                // Inside a folder, all items share one parent, so that parent is validated once
                // instead of once per item.
                string localPath = string.Empty;

                if (ValidateOriginalPath(_sCurrentParentPath, out localPath) == false)
                {
                    this.ShowOriginalDestinationRootError(!string.IsNullOrEmpty(localPath) ? localPath : _sCurrentParentPath);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fills the given dictionary with this machine's special-folder paths. Each entry has its
        /// own try block, so a failed lookup or a duplicate key (Dictionary.Add throws on one)
        /// skips only that entry and the rest are still added.
        /// </summary>
        private void FillCurrentMachinePaths(ref Dictionary<RestoreOptions.MachinePaths, string> Paths)
        {
            try
            {
                Paths.Add(RestoreOptions.MachinePaths.Desktop, System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop));
            }
            catch (Exception){ }

            try
            {
                Paths.Add(RestoreOptions.MachinePaths.MyDocuments, System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal));
            }
            catch (Exception){ }

            try
            {
                Paths.Add(RestoreOptions.MachinePaths.MyPictures, System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures));
            }
            catch (Exception){ }

            try
            {
                Paths.Add(RestoreOptions.MachinePaths.MyMusic, System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic));
            }
            catch (Exception){ }

            try
            {
                // The ApplicationData entry comes from the all-users CommonApplicationData folder,
                // not the per-user roaming folder.
                Paths.Add(RestoreOptions.MachinePaths.ApplicationData, System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData));
            }
            catch (Exception){ }

            try
            {
                Paths.Add(RestoreOptions.MachinePaths.ProgramFiles, System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles));
            }
            catch (Exception){ }

            try
            {
                // ProgramsInstalled gets the same Program Files folder as the ProgramFiles entry.
                Paths.Add(RestoreOptions.MachinePaths.ProgramsInstalled, System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles));
            }
            catch (Exception){ }

            try
            {
                Paths.Add(RestoreOptions.MachinePaths.System, System.Environment.GetFolderPath(System.Environment.SpecialFolder.System));
            }
            catch (Exception){ }

            // Public is read through the native call rather than Environment.GetFolderPath: the
            // parent of the public documents (CSIDL_COMMON_DOCUMENTS).
            try
            {
                // The buffer holds the path written by SHGetFolderPath, which is read back through
                // ToString.
                StringBuilder sbPath = new StringBuilder(259);
                int nCsidl = 0x2e;
                Settings.SHGetFolderPath(IntPtr.Zero, nCsidl, IntPtr.Zero, 0, sbPath);

                // GetDirectoryName keeps the parent of the returned folder. For example,
                // "C:\Users\Public\Documents" becomes "C:\Users\Public".
                string sPath = Path.GetDirectoryName(sbPath.ToString());

                Paths.Add(RestoreOptions.MachinePaths.Public, sPath);
            }
            catch (System.Exception) { }
        }
	}//Class 
}//Namespace
