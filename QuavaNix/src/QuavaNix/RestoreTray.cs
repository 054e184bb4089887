/*
 * Keeps a hidden form alive as the owner of a notification-area icon for a restore program, and
 * opens, watches and shuts down the RestoreForm window from it. Start-up arguments parsed in the
 * constructor are acted on when the form loads, and a later start can hand over a new command line
 * through WM_COPYDATA, which ExecuteAction parses the same way. A background thread polls the
 * restore state every half second and marshals each check to the UI thread, where a 100 ms timer
 * cycles twelve icons while a restore runs. The tray menu is rebuilt from the current progress
 * figures each time it opens. Exit from the menu, session end and machine suspend all go through
 * ForceQuit and then ExitApp, with _bFormCLosing set before ExitApp so the polling and icon code
 * stop touching the icon.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.MessageHelper;

namespace QuavaNix
{
    /// <summary>
    /// A form that is never shown, because OnLoad hides it and keeps it out of the taskbar. Its
    /// window handle receives WM_COPYDATA, session and power messages, and it is the Invoke target
    /// and timer SynchronizingObject for work coming from other threads.
    /// </summary>
    public class RestoreTray : Form
    {
        /// <summary>
        /// Used on the RestoreForm handle to bring an already visible restore window to the front.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        private Container components;
        /// <summary>
        /// Created in the constructor, hidden by ExitApp and disposed in RestoreTray_FormClosing.
        /// </summary>
        private readonly NotifyIcon _trayIcon;
        private readonly ContextMenuStrip _trayMenu;
        /// <summary>
        /// Static single-click timer set to the system double-click time. If no double click stops
        /// it first, ClickTimeOut shows the menu.
        /// </summary>
        private static System.Timers.Timer _clickTimer;
        private Icon _NormalIcon;
        /// <summary>
        /// Twelve animation frames loaded by InitTrayIcons and indexed through the static
        /// nIconCounter.
        /// </summary>
        private Icon[] _aAnimateIcons;

        /// <summary>
        /// Created by the first StartAnimation and afterwards only enabled and disabled; its ticks
        /// run on this form's thread.
        /// </summary>
        private static System.Timers.Timer _AnimationTimer;

        /// <summary>
        /// Runs UpdateStatusData until shutdown; RestoreTray_FormClosing aborts it and waits for
        /// it.
        /// </summary>
        private static Thread _StatusUpdateThread;
        private static Thread _logCleanerThread;

        public CloseUIDelegate CloseUIEvent;

        public CloseAppDelegate CloseAppEvent;

        /// <summary>
        /// Null until the first OpenRestoreUI and reused after that, so every status and progress
        /// query returns its "nothing running" answer until then.
        /// </summary>
        private RestoreForm _mainUi;

        /// <summary>
        /// Set once shutdown starts. The icon, animation and balloon code return early when it is
        /// true, and the polling loop ends on it.
        /// </summary>
        private bool _bFormCLosing;
        /// <summary>
        /// When true, ForceQuit neither prompts nor calls ForceCloseUI and simply reports true.
        /// </summary>
        private bool bUIClosing;
        /// <summary>
        /// Replaced by ExecuteAction for each command line handed over by another start.
        /// </summary>
        private Arguments _commandLine;
        /// <summary>
        /// Recorded by ExitApp. A session-end message that arrives after a user exit then starts no
        /// second shutdown.
        /// </summary>
        private bool _bIsUserExit;

        /// <summary>
        /// Cached delegate that OnExit uses to call itself again on the UI thread.
        /// </summary>
        private OnExitDelegate _delOnExit;

        private const int WM_QUERYENDSESSION = 0x0011;
        private const int WM_ENDSESSION = 0x0016;


        /// <summary>
        /// WM_POWERBROADCAST carries the power event in WParam. WndProc compares that value against
        /// the PBT constants below.
        /// </summary>
        private const int WM_POWERBROADCAST = 0x0218;
        private const int PBT_APMQUERYSUSPEND = 0x0000;
        private const int PBT_APMRESUMESUSPEND = 0x0007;
        private const int PBT_APMQUERYSTANDBY = 0x0001;
        private const int PBT_APMQUERYSUSPENDFAILED = 0x0002;
        private const int PBT_APMQUERYSTANDBYFAILED = 0x0003;
        private const int PBT_APMSUSPEND = 0x0004;
        private const int PBT_APMSTANDBY = 0x0005;
        private const int PBT_APMRESUMECRITICAL = 0x0006;
        private const int PBT_APMRESUMESTANDBY = 0x0008;
        private const int PBTF_APMRESUMEFROMFAILURE = 0x00000001;
        private const int PBT_APMBATTERYLOW = 0x0009;
        private const int PBT_APMPOWERSTATUSCHANGE = 0x000A;
        private const int PBT_APMOEMEVENT = 0x000B;
        private const int PBT_APMRESUMEAUTOMATIC = 0x0012;

        /// <summary>
        /// Non-null only after a Delay argument. While it is enabled, WndProc drops handed-over
        /// commands, and every way of opening the UI stops it.
        /// </summary>
        private System.Timers.Timer _DelayStartTimer; 


        /// <summary>
        /// The constructor subscribes OpenRestoreUI, so raising this event opens the window on
        /// whichever thread raises it.
        /// </summary>
        public event OpenDashboardDelegate EventOpenMainUI;

        Settings _settingsObj = Settings.GetInstance();

        /// <summary>
        /// Serializes OpenRestoreUI so that two callers cannot both create a RestoreForm.
        /// </summary>
        private readonly object DashBoardLock = new object();

        public delegate void CloseUIDelegate();
        public delegate void CloseAppDelegate(object sender, System.EventArgs e);

        public delegate void OpenDashboardDelegate();

        /// <summary>
        /// The steps run in a set order. The icons are loaded before the polling thread can read
        /// _NormalIcon. The menu, click handling and parsed arguments all exist before that thread
        /// starts, and it starts last. No handle exists yet at this point, so the thread skips its
        /// checks until IsHandleCreated becomes true.
        /// </summary>
        public RestoreTray(string[] args)
        {
            this.InitializeComponent();
            Name = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE");
            this.Text = GHelper.GetResourceString("IDS_RESTORE_APPNAME");

            // The tray icon gets its own 16x16 copy of the normal icon, separate from _NormalIcon.
            // Because of that, the first normal-state poll sees a different reference and assigns
            // _NormalIcon.
            this._trayIcon = new NotifyIcon
            {
                Text = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE"),
                Icon = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_NORMAL"), new Size(16, 16)),
                Visible = true
            };

            this.InitTrayIcons();

            this._trayMenu = new ContextMenuStrip();

            // The items are rebuilt each time the menu opens, so the progress lines reflect the
            // moment of opening.
            this._trayMenu.Opening += this.InitMenuEntries;

            this._trayIcon.ContextMenuStrip = this._trayMenu;
            this._trayIcon.Visible = true;
            this._trayIcon.Click += this.TrayClickHandler;

            this.CloseUIEvent += this.CloseUIBalloon;
            
            this.CloseAppEvent += this.OnExit;

            this.EventOpenMainUI += this.OpenRestoreUI;


            // Its Elapsed event has no SynchronizingObject, so it runs on a pool thread. A
            // DoubleClick within the interval reaches OnOpenRestoreUI, which stops the timer, so a
            // double click opens the window instead of the menu.
            _clickTimer = new System.Timers.Timer
            {
                Interval = SystemInformation.DoubleClickTime,
                Enabled = false
            };
            _clickTimer.Elapsed += this.ClickTimeOut;


            _trayIcon.DoubleClick += this.OnOpenRestoreUI;

            // If parsing fails, _commandLine stays null. DoExcuteAction treats that as a plain
            // start: the access check runs, and the UI opens if it passes.
            ParseCMDArgs(args);
            _StatusUpdateThread = new Thread(delegate()
                                                 {
                                                     UpdateStatusData();
                                                 });
            _StatusUpdateThread.Start();
        }


        /// <summary>
        /// Called from the poll when no restore is running. It stops the frame timer and restores
        /// the normal icon, and it swallows errors so a failing icon change cannot break the posted
        /// callback.
        /// </summary>
        private void SetNormalState()
        {
            if (this._bFormCLosing)
            {
                return;
            }
            try
            {
                this.StopAnimation();
                // The reference check avoids reassigning the same icon on every 500 ms poll.
                if (this._trayIcon.Icon != this._NormalIcon)
                {
                    this._trayIcon.Icon = this._NormalIcon;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// False while no RestoreForm exists; otherwise RestoreForm's own answer.
        /// </summary>
        private bool IsRestoreRunning()
        {
            return (this._mainUi != null) && this._mainUi.IsRunning();

        }

        /// <summary>
        /// Queues one running-or-idle check on the UI thread and then sleeps. BeginInvoke does not
        /// wait, so the loop never blocks on the UI thread. The loop ends only on _bFormCLosing or
        /// when the thread is aborted at close.
        /// </summary>
        private void UpdateStatusData()
        {
            while (true)
            {
                if (this._bFormCLosing)
                {
                    return;
                }

                // The tray icon is set on the UI thread, where Mono paints it.
                if (this.IsHandleCreated)
                {
                    this.BeginInvoke(new MethodInvoker(delegate
                    {
                        if (IsRestoreRunning())
                        {
                            this.StartAnimation();
                        }
                        else
                        {
                            this.SetNormalState();
                        }
                    }));
                }
                // A restore that starts is shown by the icon after at most about 500 ms plus
                // whatever is already queued on the UI thread.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Returns false and logs the exception message if Arguments throws. _commandLine then
        /// keeps its earlier value, which is null during construction.
        /// </summary>
        private bool ParseCMDArgs(String[] args)
        {
            try
            {
                this._commandLine = new Arguments(args);
                return true;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("ParseCMDArgs failed:" + e.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Loads the normal icon and frames ICO_RESTORE_ANIM1 to ANIM12 into slots 0 to 11, each
        /// scaled to 16x16. AnimationTimer shows them in that slot order.
        /// </summary>
        private void InitTrayIcons()
        {
            this._NormalIcon = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_NORMAL"), new Size(16, 16));
            this._aAnimateIcons = new Icon[12];
            this._aAnimateIcons[0] = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_ANIM1"), new Size(16, 16));
            this._aAnimateIcons[1] = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_ANIM2"), new Size(16, 16));
            this._aAnimateIcons[2] = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_ANIM3"), new Size(16, 16));
            this._aAnimateIcons[3] = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_ANIM4"), new Size(16, 16));
            this._aAnimateIcons[4] = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_ANIM5"), new Size(16, 16));
            this._aAnimateIcons[5] = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_ANIM6"), new Size(16, 16));
            this._aAnimateIcons[6] = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_ANIM7"), new Size(16, 16));
            this._aAnimateIcons[7] = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_ANIM8"), new Size(16, 16));
            this._aAnimateIcons[8] = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_ANIM9"), new Size(16, 16));
            this._aAnimateIcons[9] = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_ANIM10"), new Size(16, 16));
            this._aAnimateIcons[10] = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_ANIM11"), new Size(16, 16));
            this._aAnimateIcons[11] = new Icon((Icon)GHelper.GetResourceObject("ICO_RESTORE_ANIM12"), new Size(16, 16));
        }

        /// <summary>
        /// Event-handler form of StopAnimation that swallows anything it throws.
        /// </summary>
        private void StopAnimationTimer(object sender, EventArgs e)
        {
            try
            {
                this.StopAnimation();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Acts only when the timer exists and is running: it disables the timer and restores the
        /// normal icon in one step. When the timer is already off, the icon is left as it is, which
        /// is why SetNormalState checks the icon itself afterwards.
        /// </summary>
        private void StopAnimation()
        {
            if (this._bFormCLosing)
                return;
            try
            {
                if (RestoreTray._AnimationTimer != null)
                {
                    try
                    {
                        if (RestoreTray._AnimationTimer.Enabled)
                        {
                            RestoreTray._AnimationTimer.Enabled = false;
                            this._trayIcon.Icon = this._NormalIcon;
                        }
                    }
                    catch
                    {
                    }

                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Static and never reset on stop, so a restarted animation continues from the frame after
        /// the last one shown.
        /// </summary>
        private static int nIconCounter = 0;
        /// <summary>
        /// Shows frame nIconCounter, then advances the counter and wraps it. With 12 frames, after
        /// index 11 the counter becomes 12, which is greater than 11, so it resets to 0. One full
        /// cycle takes 12 ticks of 100 ms, which is 1.2 s.
        /// </summary>
        private void AnimationTimer(object sender, ElapsedEventArgs e)
        {
            try
            {
                if ((this._trayIcon != null) && (this._aAnimateIcons != null) && (this._aAnimateIcons.Length > 0))
                {
                    try
                    {
                        // A failed icon change is swallowed, but the counter still advances.
                        this._trayIcon.Icon = this._aAnimateIcons[RestoreTray.nIconCounter];
                    }
                    catch (Exception)
                    {
                    }
                    RestoreTray.nIconCounter++;
                    if (RestoreTray.nIconCounter > (this._aAnimateIcons.Length - 1))
                    {
                        RestoreTray.nIconCounter = 0;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called on every poll while a restore runs. The first call creates the timer with this
        /// form as SynchronizingObject, so the ticks that change the icon run on the UI thread.
        /// Later calls only switch it back on if it is off.
        /// </summary>
        private void StartAnimation()
        {
            if (this._bFormCLosing)
                return;
            try
            {
                if (RestoreTray._AnimationTimer == null)
                {
                    RestoreTray._AnimationTimer = new System.Timers.Timer(100.0);
                    RestoreTray._AnimationTimer.SynchronizingObject = this;
                    RestoreTray._AnimationTimer.Elapsed += this.AnimationTimer;
                    RestoreTray._AnimationTimer.Enabled = true;
                }
                else if (!RestoreTray._AnimationTimer.Enabled)
                {
                    RestoreTray._AnimationTimer.Enabled = true;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns false only when the user declines the abort warning. It returns true with no
        /// further action when no RestoreForm exists or bUIClosing is set. Otherwise ForceCloseUI
        /// decides the result. The session-end and suspend callers ignore the result.
        /// </summary>
        public bool ForceQuit(bool bPromptUser = false)
        {
            CoreStaticMembers.ologger.LogToFile("Force quit detected");
            if (this._mainUi != null)
            {
                if (bPromptUser && !this.bUIClosing && this._mainUi.IsRunning())
                {
                    // No keeps the restore running and cancels the exit. Yes falls through to
                    // ForceCloseUI, which receives the same bPromptUser.
                    if (DialogResult.No == MessageBox.Show(GHelper.GetResourceString("RESTORE_ABORT_WARNING"),
                        GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.YesNo,
                        MessageBoxIcon.Exclamation))
                    {
                        return false;
                    }
                }
                
                if (!this.bUIClosing)
                {
                    return this._mainUi.ForceCloseUI(bPromptUser, true);
                }
            }
            return true;
        }

        /// <summary>
        /// Null while no RestoreForm exists. InitMenuEntries then shows 0% and the not-available
        /// text.
        /// </summary>
        public RestoreForm.RestoreProgress GetProgress()
        {
            if (this._mainUi != null)
            {
                return this._mainUi.GetProgressStats();
            }
            return null;
        }

        /// <summary>
        /// Under the lock, stops any pending delayed start. It then either brings the visible
        /// window forward, or creates the form once and shows it centred. Off the form's thread, it
        /// posts itself with BeginInvoke and returns; the lock is released and taken again when the
        /// posted call runs. Those early returns do not write the LEAVE log line.
        /// </summary>
        private void OpenRestoreUI()
        {
            CoreStaticMembers.ologger.LogToFile("Open UI ENTER");
            lock (DashBoardLock)
            {
                if (this._DelayStartTimer != null)
                    this._DelayStartTimer.Stop();
                if (this._mainUi != null && this._mainUi.Visible)
                {
                    if (this._mainUi.InvokeRequired)
                    {
                        _mainUi.BeginInvoke(new OpenDashboardDelegate(OpenRestoreUI), null);
                        return;
                    }
                    this._mainUi.WindowState = FormWindowState.Normal;
                    SetForegroundWindow(_mainUi.Handle);
                    this._mainUi.Focus();
                    return;
                }

                // _bContinueRestore is read only here, when the form is first created. Later
                // changes to it do not reach an existing RestoreForm.
                if (this._mainUi == null)
                {
                    this._mainUi = new RestoreForm(this._bContinueRestore);
                }

                if (this._mainUi.InvokeRequired)
                {
                    _mainUi.BeginInvoke(new OpenDashboardDelegate(OpenRestoreUI), null);
                    return;
                }
                this._mainUi.StartPosition = FormStartPosition.CenterScreen;
                this._mainUi.Show();                
            }
            CoreStaticMembers.ologger.LogToFile("Open UI LEAVE");
        }

        /// <summary>
        /// Only forwards to base. Because it is sealed, the Text assignment in the constructor
        /// cannot reach an override in a derived class.
        /// </summary>
        public sealed override string Text
        {
            get
            {
                return base.Text;
            }
            set
            {
                base.Text = value;
            }
        }

        /// <summary>
        /// Gives the menu's window the foreground, then shows the menu at the current mouse
        /// position. Reached only through ClickTimeOut, which invokes it on the UI thread.
        /// </summary>
        private void ShowMenu(object sender, EventArgs e)
        {
            if (this._trayIcon.ContextMenuStrip != null)
            {
                RestoreTray.Win32.SetForegroundWindow(new HandleRef(_trayIcon.ContextMenuStrip, this._trayIcon.ContextMenuStrip.Handle));
                this._trayIcon.ContextMenuStrip.Show(MousePosition.X, MousePosition.Y);
            }
        }

        /// <summary>
        /// HandleRef overload of SetForegroundWindow. The HandleRef keeps the menu object alive for
        /// the length of the native call.
        /// </summary>
        public static class Win32
        {
            [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
            public static extern bool SetForegroundWindow(HandleRef hWnd);
        }

        /// <summary>
        /// Shows a five-second info balloon when CloseUIEvent is raised, unless shutdown has
        /// already begun.
        /// </summary>
        private void CloseUIBalloon()
        {
            if (this._bFormCLosing)
                return;
            _trayIcon.ShowBalloonTip(5000, GHelper.GetResourceString("APP_TITLE"), GHelper.GetResourceString("IDS_RESTORE_CLOSE_BGRUN"), ToolTipIcon.Info);
        }

        /// <summary>
        /// Builds the menu in this order: Open in bold, a separator, five disabled status lines, a
        /// separator, then Exit. For example, with 40 of 100 files done, the restored line shows
        /// its label followed by 40/100. With no RestoreForm, every figure shows the not-available
        /// text and the progress line shows 0%.
        /// </summary>
        private void InitMenuEntries(Object sender, CancelEventArgs e)
        {
            // The entries of the last opening are disposed, the bold font after the first one
            // (disposing an entry lays the menu out again with the fonts of those left).
            for (int i = this._trayMenu.Items.Count - 1; i >= 0; i--)
            {
                Font oFont = this._trayMenu.Items[i].Font;
                this._trayMenu.Items[i].Dispose();
                // Only item 0, the Open entry, was given a font created here, so only that font is
                // disposed.
                if (i == 0)
                    oFont.Dispose();
            }
            // Clear runs after the loop because Dispose alone is not relied on to empty the
            // collection.
            this._trayMenu.Items.Clear();

            ToolStripItem openItem = this._trayMenu.Items.Add(GHelper.GetResourceString("IDS_OPEN"), null, this.OnOpenRestoreUI);
            
            //Add a bold style to the font
            openItem.Font = new Font(openItem.Font, openItem.Font.Style | FontStyle.Bold);

            this._trayMenu.Items.Add("-");
            var restoreProgress = GetProgress();
            ToolStripItem prog = this._trayMenu.Items.Add(string.Format("{0}: {1}%", GHelper.GetResourceString("IDS_LBL_RESTORE_PROGRESS"),
                restoreProgress != null ? restoreProgress.ProgressPercentage : 0));
            prog.Enabled = false;
            var filecount = restoreProgress != null ? string.Format("{0}/{1}",restoreProgress.FinishedCount,restoreProgress.TotalCount) : GHelper.GetResourceString("IDS_NOT_AVAILABLE");
            ToolStripItem restoredItem = this._trayMenu.Items.Add(string.Format("{0} {1}", GHelper.GetResourceString("LBL_RESTORED_TITLE"),filecount)
                );
            restoredItem.Enabled = false;
            var filesize = restoreProgress != null ? string.Format("{0}/{1}", GHelper.SizeFormat(restoreProgress.FinishedSize),
                GHelper.SizeFormat(restoreProgress.TotalSize)) : GHelper.GetResourceString("IDS_NOT_AVAILABLE");
            ToolStripItem Sizeitem = this._trayMenu.Items.Add(string.Format("{0} {1}", GHelper.GetResourceString("LBL_RESTORE_SIZE_TITLE"), filesize));
            Sizeitem.Enabled = false;

            // A speed of 0 or less shows the not-available text rather than a zero rate.
            var speed = restoreProgress != null && (restoreProgress.Speed > 0) ? string.Format("{0}", GHelper.SpeedFormat(restoreProgress.Speed)) : GHelper.GetResourceString("IDS_NOT_AVAILABLE");
            ToolStripItem speeditem = this._trayMenu.Items.Add(string.Format("{0} {1}", GHelper.GetResourceString("LBL_SPEED_TITLE"), speed));
            speeditem.Enabled = false;
            
              ToolStripItem failed = this._trayMenu.Items.Add(string.Format("{0} {1}", GHelper.GetResourceString("LBL_FAILED_RESTORE_TITLE"), restoreProgress!=null?string.Format("{0}", restoreProgress.FailedCount): GHelper.GetResourceString("IDS_NOT_AVAILABLE")));
            failed.Enabled = false;

            this._trayMenu.Items.Add("-");
            this._trayMenu.Items.Add(GHelper.GetResourceString("TRAY_MENU_EXIT"), null, this.OnExit);
            // Cancel stays false so the menu still opens with the items just built.
            e.Cancel = false;
        }


        /// <summary>
        /// Right clicks are left to the NotifyIcon's own context-menu handling, and EventArgs that
        /// are not mouse arguments are ignored. Any other button starts the timer, which shows the
        /// menu unless a double click stops it first.
        /// </summary>
        private void TrayClickHandler(object sender, EventArgs e)
        {
            var me = e as MouseEventArgs;
            if (me != null)
            {
                if (me.Button == MouseButtons.Right)
                    return;
                _clickTimer.Enabled = true;
                _clickTimer.Start();
            }
        }


        private delegate void ShowMenuDelegate(object sender, EventArgs e);
        /// <summary>
        /// Runs on a timer pool thread. It stops the timer so one click yields one menu, then shows
        /// the menu on the UI thread through a waiting Invoke. Nothing is shown while no handle
        /// exists.
        /// </summary>
        private void ClickTimeOut(object sender, EventArgs e)
        {
            // stop timer
            _clickTimer.Stop();
            _clickTimer.Enabled = false;
            if (this.IsHandleCreated)
            {
                this.Invoke(new ShowMenuDelegate(this.ShowMenu), new object[] { sender, e });
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            //open invisible
            Visible = false;
            ShowInTaskbar = false;

            // The form is hidden before base.OnLoad, so the Load handler RestoreTrayLoad runs with
            // the form already invisible.
            base.OnLoad(e);
        }

        private delegate void OnExitDelegate(object sender, System.EventArgs e);
        /// <summary>
        /// Used by the Exit menu item and by CloseAppEvent. It moves itself to the UI thread with a
        /// waiting Invoke, because ForceQuit may show a message box and ExitApp closes the form. If
        /// the user declines the prompt, everything keeps running.
        /// </summary>
        public void OnExit(Object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                if (this._delOnExit == null)
                {
                    _delOnExit = this.OnExit;
                }
                this.Invoke(this._delOnExit, new object[] {sender, e});
                return;
            }

            if (!this.ForceQuit(true))
                return;

            // Set before ExitApp so that callbacks still queued stop touching the tray icon that
            // RestoreTray_FormClosing disposes.
            _bFormCLosing = true;
            ExitApp(true);
        }

        /// <summary>
        /// Hides the icon and records whether the user asked for the exit. It then closes this
        /// form, which runs RestoreTray_FormClosing, and calls Application.Exit.
        /// </summary>
        public void ExitApp(bool bIsUserExit=true)
        {
            _trayIcon.Visible = false;
            _bIsUserExit = bIsUserExit;
            this.Close();
            Application.Exit();
        }

        private delegate void OpenDashDelegate(object sender, System.EventArgs e);
        /// <summary>
        /// Shared by the double click, the Open menu entry and the delayed start. The delayed start
        /// calls it from a pool thread, so it posts itself to the UI thread first. It stops the
        /// click timer so a pending single click does not pop up the menu over the window.
        /// </summary>
        private void OnOpenRestoreUI(Object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new OpenDashDelegate(this.OnOpenRestoreUI), new object[] {sender, e});
                return;
            }
            _clickTimer.Stop();
            _clickTimer.Enabled = false;
            OpenRestoreUI();
        }

        /// <summary>
        /// The messages handled in the switch never reach base.WndProc. WM_COPYDATA, the session
        /// messages and power broadcasts all break out, and only the default case forwards.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_QUERYENDSESSION)
            {
                CoreStaticMembers.ologger.LogToFile("********************** RECEIVED END SESSION MESSAGE *************************************");
            }
            switch (m.Msg)
            {
                // Another start passes its command line as the lpData string. It is run through
                // ExecuteAction, but only when no delayed start is pending; otherwise it is
                // dropped.
                case (int)MessageHelper.Message.WM_COPYDATA:
                    COPYDATASTRUCT copyData = new COPYDATASTRUCT();
                    Type copyDataType = copyData.GetType();
                    copyData = (COPYDATASTRUCT)m.GetLParam(copyDataType);
                    string command = copyData.lpData;
                    CoreStaticMembers.ologger.LogToFile(" ************************************************** Message Received from power event  ************************************************** " + command);
                    if (_DelayStartTimer == null || !_DelayStartTimer.Enabled)
                    {
                        ExecuteAction(command);
                    }
                    break;

                // A result of 1 lets the session end. When the user already chose to exit, nothing
                // more is done here.
                case WM_QUERYENDSESSION:
                case WM_ENDSESSION:
                    if (!_bIsUserExit)
                    {
                        CoreStaticMembers.ologger.LogToFile("Session END received");
                        // ForceQuit runs without a prompt and its result is not checked, so the
                        // exit always goes ahead.
                        this.ForceQuit();
                        this._bFormCLosing = true;
                        ExitApp(false);
                    }
                    
                    m.Result = (IntPtr)1;
                    break;

                case WM_POWERBROADCAST:
                    {
                        CoreStaticMembers.ologger.LogToFile("PowerBroadcast message received");
                        IntPtr param = m.WParam;
                        var value = param.ToInt32();
                        // Only PBT_APMSUSPEND is acted on. Other power events, resume included,
                        // are logged and otherwise ignored.
                        switch (value)
                        {
                            case PBT_APMSUSPEND:
                                {

                                    CoreStaticMembers.ologger.LogToFile("Machine being suspended, aborting restore");
                                    
                                    this.ForceQuit();
                                    this._bFormCLosing = true;
                                    ExitApp(false);
                                }
                                break;
                        }
                        break;
                    }
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        /// <summary>
        /// Acts on the command line parsed in the constructor. bNewInstance defaults to true here,
        /// so a PCA argument counts.
        /// </summary>
        private void RestoreTrayLoad(object sender, EventArgs e)
        {
            DoExcuteAction();
        }

        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

        /// <summary>
        /// Splits a command line using the shell's own quoting rules and throws Win32Exception when
        /// the call fails. The strings are copied into managed memory before the native block is
        /// freed in finally.
        /// </summary>
        public string[] CommandLineToArgs(string commandLine)
        {
            int argc;
            var argv = CommandLineToArgvW(commandLine, out argc);
            if (argv == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception();
            try
            {
                var args = new string[argc];
                for (var i = 0; i < args.Length; i++)
                {
                    // Entry i sits at byte offset i times IntPtr.Size. In a 64-bit process that is
                    // 8 bytes per entry, so entry 2 starts at byte 16.
                    var p = Marshal.ReadIntPtr(argv, i * IntPtr.Size);
                    args[i] = Marshal.PtrToStringUni(p);
                }

                return args;
            }
            finally
            {
                Marshal.FreeHGlobal(argv);
            }
        }

        /// <summary>
        /// Stops a pending delayed start, then raises EventOpenMainUI on the calling thread.
        /// </summary>
        public void ShowUIPublic()
        {
            if (_DelayStartTimer != null)
                _DelayStartTimer.Stop();
            this.EventOpenMainUI();
        }

        /// <summary>
        /// Replaces _commandLine with the parsed string and runs DoExcuteAction with bNewInstance
        /// false. A PCA argument handed over this way therefore does not skip the access check.
        /// </summary>
        public void ExecuteAction(string args="")
        {
            this._commandLine = new Arguments(CommandLineToArgs(args));
            DoExcuteAction(false);
        }

        /// <summary>
        /// Passed to RestoreForm when the form is first created. It is set either by
        /// DetermineUserContinuePref or from IsPreviousCSJobExist.
        /// </summary>
        private bool _bContinueRestore;

        /// <summary>
        /// True only when both CSRestore.db and RestoreInfo.xml exist in the CS restore job folder.
        /// Either file on its own counts as no previous job.
        /// </summary>
        private bool IsPreviousCSJobExist()
        {
            string dbPathString = System.IO.Path.Combine(
                this._settingsObj._DalvoniaPaths.CSRestoreJobPath, "CSRestore.db");

            string restoreInfoXmlPath = System.IO.Path.Combine(
                this._settingsObj._DalvoniaPaths.CSRestoreJobPath, "RestoreInfo.xml");

            return File.Exists(dbPathString) && File.Exists(restoreInfoXmlPath);
        }

        /// <summary>
        /// Always sets true. Every caller reaches it only after IsPreviousCSJobExist has returned
        /// true.
        /// </summary>
        private void DetermineUserContinuePref()
        {
            _bContinueRestore = true;
        }

        /// <summary>
        /// Fires on a pool thread 180000 ms (three minutes) after Delay. Disabling the timer here
        /// makes it fire once despite AutoReset, and OnOpenRestoreUI moves the open to the UI
        /// thread.
        /// </summary>
        private void _DelayStartTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CoreStaticMembers.ologger.LogToFile("Delay start elapsed... Sending open UI event");
            this._DelayStartTimer.Enabled = false;
            OnOpenRestoreUI(null, null);
        }

        /// <summary>
        /// A visible RestoreForm counts as access already granted unless bypassUICheck is set.
        /// Otherwise the ClientAccess check decides.
        /// </summary>
        public bool AllowAccess(bool bypassUICheck=false)
        {
            if (this._mainUi != null && this._mainUi.Visible && !bypassUICheck)
                return true;
            return Dalvonia.PIN.ClientAccess.Instance().AllowAccess(true);
        }

        /// <summary>
        /// Applies an access gate first, then at most one action, chosen in this order: Show or no
        /// arguments, CR, Delay, then Shutdown or ShutdownSrv. Arguments matching none of these do
        /// nothing. For example, a handed-over "PCA Show" still goes through AllowAccess and exits
        /// if access fails, while any Shutdown argument skips the check.
        /// </summary>
        private void DoExcuteAction(bool bNewInstance = true)
        {
            // PCA (access checked by the starter) counts only on the program's own command line,
            // not on one handed over by another start.
            if ((_commandLine == null || (_commandLine["PCA"] == null || !bNewInstance) && _commandLine["Shutdown"] == null && _commandLine["ShutdownSrv"] == null) && !Dalvonia.PIN.ClientAccess.Instance().AllowAccess(true))
            {
                this.ExitApp(false);
                return;
            }
            if (this._commandLine != null)
            {
                // Show or an empty command line opens the UI. The continue flag is set only when a
                // previous job exists; otherwise it keeps its current value.
                if (this._commandLine["Show"] != null || this._commandLine.GetCount() == 0)
                {
                    if (IsPreviousCSJobExist())
                    {
                        DetermineUserContinuePref();
                    }
                    this.EventOpenMainUI();
                }
                else if (this._commandLine["CR"] != null)
                {
                    // Unlike Show, CR assigns the flag directly, so it also resets the flag to
                    // false when no job exists.
                    this._bContinueRestore = IsPreviousCSJobExist();
                    this.EventOpenMainUI();
                }
                else if (this._commandLine["Delay"] != null)
                {
                    this._bContinueRestore = IsPreviousCSJobExist();
                    // A running delay is not restarted, so repeated Delay commands keep the first
                    // deadline.
                    if ((this._DelayStartTimer == null) || !this._DelayStartTimer.Enabled)
                    {
                        this._DelayStartTimer = new System.Timers.Timer(180000.0);
                        this._DelayStartTimer.Elapsed += this._DelayStartTimer_Elapsed;
                        this._DelayStartTimer.Enabled = true;
                        this._DelayStartTimer.AutoReset = true;
                    }
                }
                else if (this._commandLine["Shutdown"] != null || this._commandLine["ShutdownSrv"] != null)
                {
                    // Exits without prompting and marks the exit as not requested by the user.
                    ExitApp(false);
                }
            }
            else
            {
                if (IsPreviousCSJobExist())
                {
                    DetermineUserContinuePref();
                }

                this.EventOpenMainUI();
            }
            return;
        }

        /// <summary>
        /// Marks shutdown, stops the polling thread and waits for it, and disposes the tray icon.
        /// It then makes sure the whole application ends when this form was closed by something
        /// other than Application.Exit.
        /// </summary>
        private void RestoreTray_FormClosing(object sender, FormClosingEventArgs e)
        {
            this._bFormCLosing = true;
            if (_StatusUpdateThread != null)
            {
                _StatusUpdateThread.Abort();
                _StatusUpdateThread.Join();
            }
            this._trayIcon.Dispose();
            try
            {
                // Closing because of Application.Exit must not call it again (Mono recurses).
                if (e.CloseReason != CloseReason.ApplicationExitCall)
                    Application.Exit();
            }
            catch (Exception)
            {
            }
        }


        #region Code placed in this region was auto-generated Begin

        /// <summary>
        /// Component(s) used and disposed by this class
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is never assigned in this class, so in practice only the base disposal
            // runs.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// Method required by the Designer
        /// Do not modify the contents of this method with the code editor
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // RestoreTray
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Name = "RestoreTray";
            this.Text = "Form1";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.RestoreTray_FormClosing);
            this.Load += new System.EventHandler(this.RestoreTrayLoad);
            this.ResumeLayout(false);

        }
        #endregion

    }
}
