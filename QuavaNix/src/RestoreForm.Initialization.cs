/*
 * Holds the restore form's shared state (navigation history, download bookkeeping, retry and abort
 * events, locks, colors, default size) and runs its startup. The constructor takes account
 * credentials from the preset options or from machine info saved on disk, subscribes to the
 * browser manager's result and error events, then builds controls, fonts, panels and mouse-down
 * handlers. The Load handler, through LoadFormState, sizes the form and lays out its panels,
 * choosing the progress page when an old CS restore is being resumed. The Shown handler then
 * verifies that saved job: it either resumes file population on a separate thread or falls back to
 * the sign-in or browse page. TransitionComplete puts the current page's panel back in place after
 * a page animation.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

using Log = GenieLog;
using QuavaNix;
using CachedProgress = System.Collections.Generic.Dictionary<ulong, int>;
using CacheErrorItems = System.Collections.Generic.List<string>;
using DownloadEvents = System.Collections.Generic.Dictionary<ulong, System.Threading.AutoResetEvent>;
using Dalvonia.CommonTypes;
using QuavaNix.BrowserManage;
using static Transitions.Transition;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        #region Private vars

        // Browser Item colors on hover
        private Color _expandButtonColor = new Color();
        /// <summary>
        /// Near-white grey used as the hover background for browser items.
        /// </summary>
        private Color _ItemHoverColor = Color.FromArgb(247, 247, 247);

        Dictionary<ulong, CacheItems> _BrowserCache = new Dictionary<ulong, CacheItems>();
        #endregion

        #region Browser definitions

        //Machines lis that that user have access to 
        private Dictionary<string, MachineItem> _machinesList = new System.Collections.Generic.Dictionary<string, MachineItem>();

        //Cached paths for navigation
        private string txtPath = string.Empty;
        private string NextMarker = "";

        /// <summary>
        /// VisitedDirs holds the navigation history and CurrentIndex points into it; -1 is the
        /// start value, before any entry exists.
        /// </summary>
        private ArrayList _FilesInfo = new ArrayList();
        private ArrayList VisitedDirs = new ArrayList();
        private int CurrentIndex = -1;
        /// <summary>
        /// -1 is the start value, before any column has been chosen for sorting.
        /// </summary>
        private int sortColumn = -1;

        private string _sCurrentParentPath = string.Empty;

        /// <summary>
        /// Maps each navigation LinkLabel to a string kept for that link.
        /// </summary>
        private Dictionary<LinkLabel, string> _navDic = new Dictionary<LinkLabel, string>();

        Dictionary<long, MachineItem> UserMachines = new Dictionary<long, MachineItem>();

        #endregion

        #region Retry mechanism

        /// <summary>
        /// abort cmd: this switch to determine whether the download procedure aborted by user, or re-feed the list
        /// because of hosts changing
        /// </summary>
        private readonly System.Threading.ManualResetEvent _retryEvent = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Both events start unsignaled. Because they are manual-reset, once Set they release every
        /// waiting thread until Reset is called.
        /// </summary>
        private readonly System.Threading.ManualResetEvent _abortEvent = new System.Threading.ManualResetEvent(false);

        #endregion

        #region Download state
        /// <summary>
        /// Public and true by default, but the constructor overwrites it with bContinueCSJob, so
        /// the caller's argument decides whether a saved CS job is resumed.
        /// </summary>
        public bool ContinueOldCSRestore = true;
        /// <summary>
        /// Starts at construction time, not at the first progress report.
        /// </summary>
        private DateTime _lastProgress = DateTime.Now;

        private readonly List<string> _restoreNames = new List<string>();
        private readonly Dictionary<ulong, int> _restoreStatusCount = new Dictionary<ulong, int>();
        //Here Private _currentFilesProgress Bytes are defined which are set in each copy progress
        private readonly Dictionary<ulong, ProgressBytes> _currentFilesProgress = new Dictionary<ulong, ProgressBytes>();
        //[ROTATE] To handle any batch downloads where rotaet option could be resulted in batch file retry while other batch files have been downloaded
        private readonly List<ulong> _currentDownloadBatchFinishedIDs = new List<ulong>();

        /// <summary>
        /// Starts unsignaled. As a manual-reset event it stays set for all waiters until it is
        /// reset.
        /// </summary>
        private readonly ManualResetEvent _eventProcessingOnlineError = new ManualResetEvent(false);
        /// <summary>
        /// These are used only as monitor targets. Being readonly, every lock on them always uses
        /// the same object.
        /// </summary>
        private readonly Object _feederLock = new Object();
        private readonly Object _abortFileLock = new Object();
        private List<ulong> _abortList = new List<ulong>();
        private Object _lockVerify = new Object();
        private Object _globalDownloadEventsLock = new Object();//[GLOBALBATCHDOWNLOAD] this lock to proctect GlobalSharedDownloadState
        private List<int> _lastNonConfirmedIDs = new List<int>();

        //[ROTATE] Lock for protecting concurrent access to _nDownloadingCount
        private readonly object _ndownloadcountlock = new object();

        #endregion

        #region Hover Colors constants

        /// <summary>
        /// Button colors given as RGB hex components: blue for enabled, grey for disabled, a
        /// lighter blue for hover, and near-black.
        /// </summary>
        private Color _ColorButtonBlue = Color.FromArgb(0x00, 0x72, 0xc6);
        private Color _ColorButtonDisabled = Color.FromArgb(0xa6, 0xa6, 0xa6);
        private Color _ColorBlueButtonHover = Color.FromArgb(0x2b, 0x90, 0xdb);
        private Color _ColorButtonBlack = Color.FromArgb(0x26, 0x26, 0x26);
        #endregion

        #region private members

        // browser state object
        BrowserManage browserManager = new BrowserManage();
        #endregion

        #region form size
        /// <summary>
        /// Default window size that InitializeForm applies while _FormSize is still 0 by 0.
        /// </summary>
        private int _FormWidth = 855;
        private int _FormHeight = 675;
        /// <summary>
        /// 0 by 0 marks the size as not yet set; InitializeForm replaces it with 855 by 675.
        /// </summary>
        private Size _FormSize = new Size(0, 0);
        private Point _FormLocation = new Point(0, 0);
        #endregion

        private GetFilesAndFolders _GetFilesAndFolders = new GetFilesAndFolders();
        private object YLock = new object(); // this lock blcok requesting from the same device in same time, avoid request collision error

        #region Public vars

        /// <summary>
        /// Credentials are resolved inside the try block. If anything there throws, the error is
        /// logged when a logger exists and the constructor returns before InitializeComponent, so
        /// none of the control setup below it runs.
        /// </summary>
        public RestoreForm(bool bContinueCSJob = false, RestorePreset Opts = null)
        {
            try
            {
                _settingsObj = Settings.GetInstance();
                MachineInfo temp_minfo = new MachineInfo();
                // Preset options win only when both Email and Password are non-empty. Otherwise
                // the machine info saved on disk is tried, and only that source also supplies the
                // GUID.
                if (Opts != null && !String.IsNullOrEmpty(Opts.Email) && !String.IsNullOrEmpty(Opts.Password))
                {
                    // _UserInfo is created only when one of the two sources provides credentials.
                    // If neither does it stays null, and the Load and Shown handlers then open the
                    // sign-in page.
                    if (_UserInfo == null)
                        _UserInfo = new GetFilesAndFolders.UserInfo();

                    _UserInfo.UserName = Opts.Email;
                    _UserInfo.Password = Opts.Password;
                }
                else if (temp_minfo.bloadMachineInfoFromDisk())
                {
                    if (_UserInfo == null)
                        _UserInfo = new GetFilesAndFolders.UserInfo();

                    _UserInfo.UserName = temp_minfo.AccountEmail;
                    _UserInfo.Password = temp_minfo.AccountPassWord;
                    _UserInfo.GUID = temp_minfo.MachineGUID;
                }
                // Kept even when null, so later code can tell whether a preset was given.
                _backupContinueOpts = Opts;
                ContinueOldCSRestore = bContinueCSJob;

                // These handlers must be subscribed before GetMachines can run from the Load or
                // Shown handler; otherwise machine and file list results or errors would have no
                // receiver.
                browserManager.eventListMachineComplete += new BrowserManage.MachinesListCompleteDelegate(PopulateMachineListView);
                browserManager.eventListFilesComplete += new BrowserManage.FilesListCompleteDelegate(PopulateFilesListView);
                browserManager.eventMachinesListError += new BrowserManage.MachinesListErrorDelegate(PopulateMachinesError);
                browserManager.eventListFilesError += new BrowserManage.FilesListErrorDelegate(ListFilesError);
            }
            catch (Exception ee)
            {
                // The shared logger may not exist yet at construction time, so the failure is
                // written only when it does.
                if (CoreStaticMembers.ologger != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Form Init failed:" + ee.Message, Log.LogActionStatus.ProcessError, Log.LogActionType.ProcessHandling);
                }
                return;
            }

            InitializeComponent();

            // Only the height of the first entry in AllScreens is checked. For example, a 1024 by
            // 600 screen gives 600 <= 600, which switches netbook mode on.
            if (System.Windows.Forms.Screen.AllScreens[0].Bounds.Height <= 600)
            {
                _bIsNetBookMode = true;
                ShowScrollBars();
            }

            // This also covers a flag that was already set before this point. When the height
            // check has just set it, ShowScrollBars runs a second time.
            if (_bIsNetBookMode)
            {
                ShowScrollBars();
            }
            // The order is window size, icon and title first, then fonts, then the view panels.
            InitializeForm();
            InitFormFonts();
            InitializeViewPanels();


            // Every page panel and several inner panels send MouseDown to the same handler, so a
            // press anywhere on a panel surface is handled the same way.
            panelBrowse.MouseDown += OnMainPanelMouseDown;
            panelAuth.MouseDown += OnMainPanelMouseDown;
            panelAuthControls.MouseDown += OnMainPanelMouseDown;
            panelOptions.MouseDown += OnMainPanelMouseDown;
            panelRestoreOptionsLocation.MouseDown += OnMainPanelMouseDown;
            panelResOptReplaceExpandable.MouseDown += OnMainPanelMouseDown;
            panelRestoreProgress.MouseDown += OnMainPanelMouseDown;
            panel9.MouseDown += OnMainPanelMouseDown;
            panelRestoreFinished.MouseDown += OnMainPanelMouseDown;
            panel14.MouseDown += OnMainPanelMouseDown;
            panel11.MouseDown += OnMainPanelMouseDown;
            panel8.MouseDown += OnMainPanelMouseDown;
            panel2.MouseDown += OnMainPanelMouseDown;
            panel1.MouseDown += OnMainPanelMouseDown;
            panel4.MouseDown += OnMainPanelMouseDown;
            panel3.MouseDown += OnMainPanelMouseDown;
            panel6.MouseDown += OnMainPanelMouseDown;
            panel5.MouseDown += OnMainPanelMouseDown;
            panel16.MouseDown += OnMainPanelMouseDown;
            panel15.MouseDown += OnMainPanelMouseDown;

            _ThisForm = this;
            SizeFormToWorkingArea();
        }

        /// <summary>
        /// Applies the font family from GHelper.GetFont to the controls. Sizes built with
        /// GraphicsUnit.Pixel are exact pixels. The two-argument Font constructor uses points, so
        /// 14F there is about 18.7 pixels at 96 DPI (14 × 96 / 72). The trailing 0 is the GDI
        /// character set argument.
        /// </summary>
        private void InitFormFonts()
        {
            string sFont = GHelper.GetFont();

            myListView1.Font = new Font(sFont, 12, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            MachinesCBox.Font = new Font(sFont, 12, FontStyle.Regular, GraphicsUnit.Pixel, 0);

            // The text boxes use point sizes while the labels next to them use pixel sizes, so 14F
            // here is larger on screen than the labels' 15 pixels.
            txtPassword.Font = new System.Drawing.Font(sFont, 14F);
            lblUserName.Font = new Font(sFont, 15F, FontStyle.Regular, GraphicsUnit.Pixel);
            txtUserName.Font = new System.Drawing.Font(sFont, 14F);
            btnLogin.Font = new Font(sFont, 12, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            lblPassword.Font = new Font(sFont, 15F, FontStyle.Regular, GraphicsUnit.Pixel);

            btnAuthBack.Font = new Font(sFont, 18F, FontStyle.Regular, GraphicsUnit.Pixel);



            lblSignIn.Font = new Font(sFont, 14F);

            lblRestoreTitleAuth.Font = new Font(sFont, 16F);

            //Options page
            lblRestoreOptionsTitle.Font = new Font(sFont, 16F);
            btnRestoreOptionsBack.Font = new Font(sFont, 18F, FontStyle.Regular, GraphicsUnit.Pixel);
            btnRestoreOptionsNext.Font = new Font(sFont, 18F, FontStyle.Regular, GraphicsUnit.Pixel);

            panelRestoreOptionsLocation.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            lblRestoreLocation.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            btnBrowse.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            txtBoxAlteranteLoc.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);

            rbRestoreOriginal.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            rbRestoreAlternateLocation.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);

            lblReplaceOptions.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            rbAlwaysReplace.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            rbDontReplace.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            rbNewOnly.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblReplaceFileInfo.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);

            LblRestoreOptions.Font = new Font(sFont, 14F);

            // Browser form
            panelNavServer.Font = new Font(sFont, 12, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            lnkClearAll.Font = new Font(sFont, 10F);
            lnkSelectAll.Font = new Font(sFont, 10F);
            panelNavServer.Font = new Font(sFont, 12, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            lblNoItems.Font = new Font(sFont, 12, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            lblComputerName.Font = new Font(sFont, 14, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            btnSignInDiff.Font = new Font(sFont, 12, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            btnBrowserClose.Font = new Font(sFont, 18F, FontStyle.Regular, GraphicsUnit.Pixel);
            btnRestoreViewNext.Font = new Font(sFont, 18F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreTitleBrowse.Font = new Font(sFont, 18, FontStyle.Regular, GraphicsUnit.Pixel, 0);

            // progress panel
            panelRestoreProgress.Font = new Font(sFont, 11, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            // Point-sized, so at 96 DPI it is about 13.3 pixels, larger than the 11 pixels set on
            // the panel that holds it.
            panel9.Font = new Font(sFont, 10F, System.Drawing.FontStyle.Regular);
            lblFailedCount.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblFailedCountTitle.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreSpeed.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreSpeedTitle.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreSize.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreSizeTitle.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoredFilesCount.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoredCountTitle.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblFileNameStatus.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreStatusTitle.Font = new Font(sFont, 16, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            btnAbortRestore.Font = new Font(sFont, 18F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblPanelProgressRestoreTitle.Font = new Font(sFont, 16F);
            
            // The percentage labels use a fixed bold Arial Narrow at 22 pixels rather than the
            // configured family.
            lblRestoreProgress.Font = new Font("Arial Narrow", 22, FontStyle.Bold, GraphicsUnit.Pixel, 0);

            // panel finished
            panelRestoreFinished.Font = new Font(sFont, 12, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            panel14.Font = new Font(sFont, 10F, System.Drawing.FontStyle.Regular);
            lblRestoreFinishedFailed.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreFinishedFailedTitle.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreFinishedSpeed.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreFinishedSpeedTitle.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreFinishedSize.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreFinishedSizeTitle.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreFinishedRestored.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreFinishedRestoredTitle.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreFinishedState.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreFinishedStatusTitle.Font = new Font(sFont, 16, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            btnFinish.Font = new Font(sFont, 18F, FontStyle.Regular, GraphicsUnit.Pixel);
            lblRestoreFinishedPanelTitle.Font = new Font(sFont, 16F);
            
            // Uses the same fixed font as the progress percentage, so both pages show the
            // percentage alike.
            lblFinishProgressPercent.Font = new Font("Arial Narrow", 22, FontStyle.Bold, GraphicsUnit.Pixel, 0);
            btnShowLog.Font = new Font(sFont, 12, FontStyle.Regular, GraphicsUnit.Pixel, 0);

            //Date range Ranges panel
            ckbShowDeleted.Font = new Font(sFont, 10F, FontStyle.Regular);

            // Pixel sizes keep the date range controls the same size as the option labels on the
            // other pages.
            lblDateRangeTitle.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            ckbEnableDateRange.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            dateTimePickFrom.Font = new Font(sFont, 12F, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            dateTimePickTo.Font = new Font(sFont, 12F, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            ckbRangeFrom.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            ckbRangeTo.Font = new Font(sFont, 14F, FontStyle.Regular, GraphicsUnit.Pixel, 0);
        }

        /// <summary>
        /// Applies the stored size, falling back to the default only while _FormSize is still 0 by
        /// 0. A size already stored is therefore kept if this runs again. The icon and title are
        /// loaded from resources.
        /// </summary>
        private void InitializeForm()
        {

            if (_FormSize.Height == _FormSize.Width && _FormSize.Height == 0)
                _FormSize = new Size(_FormWidth, _FormHeight);

            Size = _FormSize;

            Icon = (Icon)GHelper.GetResourceObject("ICO_RESTORE_MAIN");
            Text = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true);
        }
        #endregion

        #region Initialization

        /// <summary>
        /// Runs after LoadFormState has already laid out the pages. When no old job is being
        /// resumed, bInitializeUIDefault stays false, the page chosen at load time is kept, and
        /// only RefreshState runs. When a job is being resumed, the saved job is verified here, and
        /// the default sign-in or browse setup is applied only if that fails.
        /// </summary>
        private void RestoreForm_Shown(object sender, EventArgs e)
        {
            CoreStaticMembers.ologger.LogToFile("Begin load UI");

            bool bInitializeUIDefault = false;
            if (ContinueOldCSRestore)
            {
                CoreStaticMembers.ologger.LogToFile("Old CS job found, begin verification process");
                _restoreWorker = new RestoreWorkers();
                // InitCSRestoreJob runs only when loading the saved XML succeeds, because && stops
                // at the first false.
                if (_restoreWorker.LoadCSReastoreInfoFromXml() && _restoreWorker.InitCSRestoreJob())
                {
                    CoreStaticMembers.ologger.LogToFile("Info and DB were loaded successfully");
                    // Set unconditionally here, so the InitCSDB branch further down always runs on
                    // this path.
                    _restoreWorker.bIsColdStorageRestore = true;
                    bool bReady = true;
                
                    // Only an alternate destination is checked for access. With the original
                    // location bReady stays true.
                    if (_restoreWorker.Options.RL == RestoreOptions.RestoreLocation.Alternate)
                    {
                        
                        CoreStaticMembers.ologger.LogToFile("Verifying restore destination accessibility");

                        // Starting at Retry means the loop condition depends only on bReady until
                        // a dialog has actually been shown.
                        DialogResult result = DialogResult.Retry;

                        // Repeats the access check while the user keeps choosing Retry. For
                        // example, if the folder is unreachable and the user clicks Retry, the
                        // check runs again. If it is then reachable, bReady becomes true and the
                        // loop ends; if the user clicks Cancel, bReady stays false.
                        do
                        {
                            VerifyRestoreRequirements verify = new VerifyRestoreRequirements();
                            if (!verify.IsLocationAccessible(_restoreWorker.Options.sAlternativeLocation, true))
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to access restore destination");
                                bReady = false;

                                // The path is wrapped in double quotes so it stands out in the
                                // message.
                                string strSapce = ("\"" + _restoreWorker.Options.sAlternativeLocation + "\"");
                                string strDirAccessErrorMessag = GHelper.GetResourceString("RESTORE_CANT_ACCESS_DIRECTORY", true) + ": " + strSapce;

                                result = GHelper.GMessageBox(strDirAccessErrorMessag,
                                                            GHelper.GetResourceString("APP_TITLE", true),
                                                            MessageBoxButtons.RetryCancel,
                                                            MessageBoxIcon.Warning,
                                                            MessageBoxDefaultButton.Button1);
                            }
                            else
                                bReady = true;
                        }
                        while (!bReady && result == DialogResult.Retry);
                    }

                    if (!Directory.Exists(_restoreWorker.Options.sDownloadCacheFolder)) //should never happen unless user manually delete it
                    {
                        CoreStaticMembers.ologger.LogError("Download cache location does not exist");
                        CoreStaticMembers.ologger.LogError("Some files might not restore correctly");
                        // This runs even when the destination check was cancelled. The folder is
                        // recreated empty.
                        Directory.CreateDirectory(_restoreWorker.Options.sDownloadCacheFolder);
                    }

                    // bReady is false only when the user cancelled the destination check. The
                    // saved job is then left in place and the normal UI is shown, no longer resuming.
                    if (!bReady)
                    {
                        // The saved job files are not deleted on this path, unlike the integrity
                        // failure below.
                        CoreStaticMembers.ologger.LogToFile("Failed to initialize old CS job, will revert to default mode");
                        bInitializeUIDefault = true;
                        ContinueOldCSRestore = false;
                    }
                    else
                    {
                        // The worker's events are wired before population starts, so copy, chunk
                        // and XDelta notifications from the resumed job reach the form.
                        _restoreWorker.eventWorkerCopyComplete += new RestoreWorkers.WorkerCopyCompleteDelegate(CopyComplete);
                        _restoreWorker.eventWorkerCopyProgress += new RestoreWorkers.WorkerCopyProgressDelegate(CopyProgress);
                        _restoreWorker.eventWorkerXDeltaComplete += new RestoreWorkers.WorkerXDeltaCompleteDelegate(XDeltaComplete);
                        _restoreWorker.eventWorkerCopyChunkComplete += new RestoreWorkers.WorkerCopyChunkCompleteDelegate(CopyChunkComplete);
                        if (_restoreWorker.bIsColdStorageRestore)
                        {
                            CoreStaticMembers.ologger.LogToFile("Initializing DB for read/write");
                            InitCSDB();
                        }
                        CoreStaticMembers.ologger.LogToFile("Start populating files from DB");
                        // Population runs on a separate thread so this UI-thread handler can
                        // return, and it starts with an empty dictionary.
                        Thread th = new Thread(() => { StartPopulation(new Dictionary<string, bool>()); });
                        th.Start();
                    }
                }
                else
                {
                    // Either the saved info or the job itself failed to load. The user is told,
                    // the worker is cleared and the job folder is removed.
                    CoreStaticMembers.ologger.LogToFile("Could not verify CS job integrity");
                    GMessageBox.MsgBox.Show(GHelper.GetResourceString("IDS_ERR_RESTORE_INTEGRITY", true),
                    GHelper.GetResourceString("APP_TITLE", true),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error,
                        MessageBoxDefaultButton.Button1);

                    _restoreWorker.ClearWorker();
                    if (Directory.Exists(_settingsObj._DalvoniaPaths.CSRestoreJobPath))
                    {
                        // The folder is emptied first because Directory.Delete without the
                        // recursive flag fails on a non-empty directory.
                        PathHelper.EmptyDirectory(_settingsObj._DalvoniaPaths.CSRestoreJobPath);
                        Directory.Delete(_settingsObj._DalvoniaPaths.CSRestoreJobPath);
                    }
                    // Resetting the flag together with bInitializeUIDefault makes the default UI
                    // setup below run in place of the resume.
                    ContinueOldCSRestore = false;

                    bInitializeUIDefault = true;
                }
            }

            // The setup matches the default branch of LoadFormState. Without credentials it shows
            // the sign-in page with a Later button and Tag 1. With credentials it shows the browse
            // page with a Back button and Tag 0 and requests the machine list. GetMachines runs
            // here only when LoadFormState skipped it because a resume was pending, so it runs
            // once per start.
            if (bInitializeUIDefault)
            {
                CoreStaticMembers.ologger.LogToFile("No or invalid previous CS job found... doing normal initialization");
                if (_UserInfo == null)
                {
                    btnAuthBack.Image = (Image)GHelper.GetResourceObject("CANCEL_UI_BUTTON");
                    btnAuthBack.Text = GHelper.GetResourceString("ID_LATER", true);
                    RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("ID_LATER", true));

                    btnAuthBack.Tag = 1;
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                }
                else
                {
                    panelAuth.Visible = false;
                    panelBrowse.Visible = true;
                    btnAuthBack.Image = (Image)GHelper.GetResourceObject("IMG_BACK");
                    btnAuthBack.Text = GHelper.GetResourceString("BTN_BACK", true);
                    RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("BTN_BACK", true));
                    btnAuthBack.Tag = 0;

                    GotoPage(Pages.PageBrowse);
                    GetMachines();
                }
            }

            // Runs on every path, whether the job resumed, failed or was never requested.
            RefreshState();
        }


        /// <summary>
        /// Startup/Initialization of form
        /// </summary>
        private void RestoreForm_Load(object sender, EventArgs e)
        {
            // Any exception from LoadFormState is caught without logging, so the form still shows.
            try
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Form Load Enter");

                LoadFormState();

                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Form Load Leave");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Perform initial actions
        /// </summary>
        private void LoadFormState()
        {
            // Lays out every page panel and picks the current page before the form is shown. A
            // pending resume selects the progress page. Otherwise credentials decide between the
            // sign-in and browse pages.
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Load form state enter");

            // After setting the outer size to the panel size, the border is measured and added
            // back so the client area matches the panel. For example, with panelAuth at 800 by 600
            // and borders of 16 by 39, the form becomes 816 by 639 with a client area of 800 by
            // 600.
            Size = panelAuth.Size;
            int borderWidth = this.Width - this.ClientRectangle.Width;
            int borderHeight = this.Height - this.ClientRectangle.Height;
            this.Width += borderWidth;
            this.Height += borderHeight;
            // This applies because it is set before the form is first shown.
            this.StartPosition = FormStartPosition.CenterScreen;

            bool bInitializeUIDefault = true;

            // The progress panel becomes the starting page. As in the default branch, only the
            // starting page gets the extra two true flags, and the other panels are only sized.
            if (ContinueOldCSRestore)
            {
                SetPanelSizeAndDefProps(panelRestoreProgress, true, true, true);
                _CurrentPage = Pages.PageProgress;
                SetPanelSizeAndDefProps(panelOptions, true);
                SetPanelSizeAndDefProps(panelRestoreFinished, true);
                SetPanelSizeAndDefProps(panelAuth, true);
                SetPanelSizeAndDefProps(panelBrowse, true);
                bInitializeUIDefault = false;
            }

            if (bInitializeUIDefault)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Revert to normal view");

                ContinueOldCSRestore = false;
                // No credentials were found by the constructor, so sign-in is shown first and the
                // back button acts as Later, with Tag 1.
                if (_UserInfo == null)
                {
                    panelAuth.Visible = true;
                    panelBrowse.Visible = false;
                    btnAuthBack.Image = (Image)GHelper.GetResourceObject("CANCEL_UI_BUTTON");
                    btnAuthBack.Text = GHelper.GetResourceString("ID_LATER", true);
                    RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("ID_LATER", true));

                    btnAuthBack.Tag = 1;
                    SetAuthIdleState();
                    SetPanelSizeAndDefProps(panelAuth, true, true, true);
                    _CurrentPage = Pages.PageAuth;
                }
                else
                {
                    panelAuth.Visible = false;
                    panelBrowse.Visible = true;
                    btnAuthBack.Image = (Image)GHelper.GetResourceObject("IMG_BACK");
                    btnAuthBack.Text = GHelper.GetResourceString("BTN_BACK", true);
                    RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("BTN_BACK", true));

                    btnAuthBack.Tag = 0;
                    SetPanelSizeAndDefProps(panelBrowse, true, true, true);
                    _CurrentPage = Pages.PageBrowse;
                    // The machine list is requested only here in the default branch. The Shown
                    // handler makes the same request only after a failed resume, so each start
                    // makes one request.
                    GetMachines();
                }

                SetPanelSizeAndDefProps(panelOptions, true);
                SetPanelSizeAndDefProps(panelRestoreProgress, true);
                SetPanelSizeAndDefProps(panelRestoreFinished, true);
            }

            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Load form state leave");
            // Sizing to the working area runs after the pages are laid out, and netbook mode then
            // adds scroll bars again.
            SizeFormToWorkingArea();

            if (_bIsNetBookMode)
            {
                ShowScrollBars();
            }
        }

        /// <summary>
        /// After transition restore top/left normal values of moved panel
        /// </summary>
        private void TransitionComplete(Object sender, EventArgs e)
        {
            // The panel is chosen from _CurrentPage, so that must already name the target page
            // when the animation ends. Any offset left from sliding is cleared by moving the panel
            // back to 0,0, and it is then raised, focused and redrawn along with the form.
            Panel panel = GetPanel(_CurrentPage);
            panel.Top = 0;
            panel.Left = 0;
            panel.BringToFront();
            panel.Focus();
            panel.Refresh();
            Refresh();
        }

        #endregion
    }
}
