namespace Dalvonia
{
    partial class RestoreForm
    {
        #region Windows Form Designer generated code

        /// <summary>
        /// The five page panels (sign in, browse, options, progress, finish) and their controls,
        /// each page the size of the client area; the handlers are in the RestoreForm files.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.RestoreTip = new System.Windows.Forms.ToolTip(this.components);
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.CheckStates = new System.Windows.Forms.ImageList(this.components);
            this._Name = new System.Windows.Forms.ColumnHeader();
            this.Date = new System.Windows.Forms.ColumnHeader();
            this._Size = new System.Windows.Forms.ColumnHeader();
            this._versions = new System.Windows.Forms.ColumnHeader();
            this.panelAuth = new System.Windows.Forms.Panel();
            this.panelBrowse = new System.Windows.Forms.Panel();
            this.panelOptions = new System.Windows.Forms.Panel();
            this.panelRestoreProgress = new System.Windows.Forms.Panel();
            this.panelRestoreFinished = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.lblRestoreTitleAuth = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.panelAuthControls = new System.Windows.Forms.Panel();
            this.ColorBandAuth = new System.Windows.Forms.Panel();
            this.lblSignIn = new System.Windows.Forms.Label();
            this.lblUserName = new System.Windows.Forms.Label();
            this.txtUserName = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.btnLogin = new System.Windows.Forms.Button();
            this.ImgLoaderAuth = new System.Windows.Forms.PictureBox();
            this.btnAuthBack = new System.Windows.Forms.Button();
            this.panel3 = new System.Windows.Forms.Panel();
            this.lblRestoreTitleBrowse = new System.Windows.Forms.Label();
            this.lblComputerName = new System.Windows.Forms.Label();
            this.MachinesCBox = new System.Windows.Forms.ComboBox();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.btnSignInDiff = new System.Windows.Forms.Button();
            this.panel4 = new System.Windows.Forms.Panel();
            this.pnlNavContainer = new System.Windows.Forms.Panel();
            this.panelNavServer = new System.Windows.Forms.Panel();
            this.pnlLeft = new System.Windows.Forms.Panel();
            this.imgLeftCrumb = new System.Windows.Forms.PictureBox();
            this.pnlRight = new System.Windows.Forms.Panel();
            this.ImgRightBar = new System.Windows.Forms.PictureBox();
            this.myListView1 = new DalvoniaListViewLib.MyListView();
            this.lblNoItems = new System.Windows.Forms.Label();
            this.pnlSettingsLoader = new System.Windows.Forms.Panel();
            this.ImgLoader = new System.Windows.Forms.PictureBox();
            this.lnkSelectAll = new System.Windows.Forms.LinkLabel();
            this.lnkClearAll = new System.Windows.Forms.LinkLabel();
            this.ckbShowDeleted = new System.Windows.Forms.CheckBox();
            this.panel5 = new System.Windows.Forms.Panel();
            this.btnBrowserClose = new System.Windows.Forms.Button();
            this.btnRestoreViewNext = new System.Windows.Forms.Button();
            this.panel7 = new System.Windows.Forms.Panel();
            this.panel6 = new System.Windows.Forms.Panel();
            this.lblRestoreOptionsTitle = new System.Windows.Forms.Label();
            this.LblRestoreOptions = new System.Windows.Forms.Label();
            this.panel10 = new System.Windows.Forms.Panel();
            this.panelRestoreOptionsLocation = new System.Windows.Forms.Panel();
            this.lblRestoreLocation = new System.Windows.Forms.Label();
            this.rbRestoreOriginal = new System.Windows.Forms.RadioButton();
            this.rbRestoreAlternateLocation = new System.Windows.Forms.RadioButton();
            this.txtBoxAlteranteLoc = new System.Windows.Forms.TextBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.btnRestoreOptionExpand = new System.Windows.Forms.Button();
            this.lblReplaceOptions = new System.Windows.Forms.Label();
            this.panelResOptReplaceExpandable = new System.Windows.Forms.Panel();
            this.lblReplaceFileInfo = new System.Windows.Forms.Label();
            this.rbNewOnly = new System.Windows.Forms.RadioButton();
            this.rbDontReplace = new System.Windows.Forms.RadioButton();
            this.rbAlwaysReplace = new System.Windows.Forms.RadioButton();
            this.panel19 = new System.Windows.Forms.Panel();
            this.lblDateRangeTitle = new System.Windows.Forms.Label();
            this.ckbEnableDateRange = new System.Windows.Forms.CheckBox();
            this.ckbRangeFrom = new System.Windows.Forms.CheckBox();
            this.dateTimePickFrom = new System.Windows.Forms.DateTimePicker();
            this.ckbRangeTo = new System.Windows.Forms.CheckBox();
            this.dateTimePickTo = new System.Windows.Forms.DateTimePicker();
            this.panel8 = new System.Windows.Forms.Panel();
            this.btnRestoreOptionsBack = new System.Windows.Forms.Button();
            this.btnRestoreOptionsNext = new System.Windows.Forms.Button();
            this.panel11 = new System.Windows.Forms.Panel();
            this.lblPanelProgressRestoreTitle = new System.Windows.Forms.Label();
            this.panel12 = new System.Windows.Forms.Panel();
            this.panelProgressContainer = new System.Windows.Forms.Panel();
            this.lblRestoreProgress = new TransparentLabel();
            this.panelProgressBar = new System.Windows.Forms.Panel();
            this.panelProgressBarInner = new System.Windows.Forms.Panel();
            this.panel9 = new System.Windows.Forms.Panel();
            this.lblRestoreStatusTitle = new System.Windows.Forms.Label();
            this.lblFileNameStatus = new System.Windows.Forms.Label();
            this.lblRestoredCountTitle = new System.Windows.Forms.Label();
            this.lblRestoredFilesCount = new System.Windows.Forms.Label();
            this.lblRestoreSizeTitle = new System.Windows.Forms.Label();
            this.lblRestoreSize = new System.Windows.Forms.Label();
            this.lblRestoreSpeedTitle = new System.Windows.Forms.Label();
            this.lblRestoreSpeed = new System.Windows.Forms.Label();
            this.lblFailedCountTitle = new System.Windows.Forms.Label();
            this.lblFailedCount = new System.Windows.Forms.Label();
            this.ImgRunningLoader = new System.Windows.Forms.PictureBox();
            this.panel13 = new System.Windows.Forms.Panel();
            this.btnAbortRestore = new System.Windows.Forms.Button();
            this.panel15 = new System.Windows.Forms.Panel();
            this.lblRestoreFinishedPanelTitle = new System.Windows.Forms.Label();
            this.panel16 = new System.Windows.Forms.Panel();
            this.lblFinishProgressPercent = new TransparentLabel();
            this.panelFinishProgBar = new System.Windows.Forms.Panel();
            this.panalFinishProgBarContainer = new System.Windows.Forms.Panel();
            this.panel14 = new System.Windows.Forms.Panel();
            this.lblRestoreFinishedStatusTitle = new System.Windows.Forms.Label();
            this.lblRestoreFinishedState = new System.Windows.Forms.Label();
            this.lblRestoreFinishedRestoredTitle = new System.Windows.Forms.Label();
            this.lblRestoreFinishedRestored = new System.Windows.Forms.Label();
            this.lblRestoreFinishedSizeTitle = new System.Windows.Forms.Label();
            this.lblRestoreFinishedSize = new System.Windows.Forms.Label();
            this.lblRestoreFinishedSpeedTitle = new System.Windows.Forms.Label();
            this.lblRestoreFinishedSpeed = new System.Windows.Forms.Label();
            this.lblRestoreFinishedFailedTitle = new System.Windows.Forms.Label();
            this.lblRestoreFinishedFailed = new System.Windows.Forms.Label();
            this.btnShowLog = new System.Windows.Forms.Button();
            this.panel17 = new System.Windows.Forms.Panel();
            this.btnFinish = new System.Windows.Forms.Button();
            this.panel18 = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // panelAuth
            // 
            this.panelAuth.Location = new System.Drawing.Point(0, 0);
            this.panelAuth.Size = new System.Drawing.Size(850, 650);
            this.panelAuth.Name = "panelAuth";
            this.panelAuth.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.panelAuth);
            // 
            // panelBrowse
            // 
            this.panelBrowse.Location = new System.Drawing.Point(0, 0);
            this.panelBrowse.Size = new System.Drawing.Size(850, 650);
            this.panelBrowse.Name = "panelBrowse";
            this.panelBrowse.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.panelBrowse);
            // 
            // panelOptions
            // 
            this.panelOptions.Location = new System.Drawing.Point(0, 0);
            this.panelOptions.Size = new System.Drawing.Size(850, 650);
            this.panelOptions.Name = "panelOptions";
            this.panelOptions.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.panelOptions);
            // 
            // panelRestoreProgress
            // 
            this.panelRestoreProgress.Location = new System.Drawing.Point(0, 0);
            this.panelRestoreProgress.Size = new System.Drawing.Size(850, 650);
            this.panelRestoreProgress.Name = "panelRestoreProgress";
            this.panelRestoreProgress.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.panelRestoreProgress);
            // 
            // panelRestoreFinished
            // 
            this.panelRestoreFinished.Location = new System.Drawing.Point(0, 0);
            this.panelRestoreFinished.Size = new System.Drawing.Size(850, 650);
            this.panelRestoreFinished.Name = "panelRestoreFinished";
            this.panelRestoreFinished.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.panelRestoreFinished);
            // 
            // panel1
            // 
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Size = new System.Drawing.Size(850, 8);
            this.panel1.Name = "panel1";
            this.panel1.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.panelAuth.Controls.Add(this.panel1);
            // 
            // lblRestoreTitleAuth
            // 
            this.lblRestoreTitleAuth.Location = new System.Drawing.Point(20, 20);
            this.lblRestoreTitleAuth.Size = new System.Drawing.Size(500, 30);
            this.lblRestoreTitleAuth.Name = "lblRestoreTitleAuth";
            this.panelAuth.Controls.Add(this.lblRestoreTitleAuth);
            // 
            // panel2
            // 
            this.panel2.Location = new System.Drawing.Point(20, 55);
            this.panel2.Size = new System.Drawing.Size(810, 1);
            this.panel2.Name = "panel2";
            this.panel2.BackColor = System.Drawing.Color.FromArgb(0xf2, 0xf2, 0xf2);
            this.panelAuth.Controls.Add(this.panel2);
            // 
            // panelAuthControls
            // 
            this.panelAuthControls.Location = new System.Drawing.Point(175, 150);
            this.panelAuthControls.Size = new System.Drawing.Size(500, 260);
            this.panelAuthControls.Name = "panelAuthControls";
            this.panelAuthControls.BackColor = System.Drawing.Color.FromArgb(0xf2, 0xf2, 0xf2);
            this.panelAuth.Controls.Add(this.panelAuthControls);
            // 
            // ColorBandAuth
            // 
            this.ColorBandAuth.Location = new System.Drawing.Point(0, 0);
            this.ColorBandAuth.Size = new System.Drawing.Size(500, 4);
            this.ColorBandAuth.Name = "ColorBandAuth";
            this.ColorBandAuth.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.panelAuthControls.Controls.Add(this.ColorBandAuth);
            // 
            // lblSignIn
            // 
            this.lblSignIn.Location = new System.Drawing.Point(30, 20);
            this.lblSignIn.Size = new System.Drawing.Size(440, 28);
            this.lblSignIn.Name = "lblSignIn";
            this.panelAuthControls.Controls.Add(this.lblSignIn);
            // 
            // lblUserName
            // 
            this.lblUserName.Location = new System.Drawing.Point(30, 60);
            this.lblUserName.Size = new System.Drawing.Size(440, 20);
            this.lblUserName.Name = "lblUserName";
            this.panelAuthControls.Controls.Add(this.lblUserName);
            // 
            // txtUserName
            // 
            this.txtUserName.Location = new System.Drawing.Point(30, 82);
            this.txtUserName.Size = new System.Drawing.Size(440, 26);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Credentials_KeyDown);
            this.txtUserName.TabIndex = 0;
            this.panelAuthControls.Controls.Add(this.txtUserName);
            // 
            // lblPassword
            // 
            this.lblPassword.Location = new System.Drawing.Point(30, 118);
            this.lblPassword.Size = new System.Drawing.Size(440, 20);
            this.lblPassword.Name = "lblPassword";
            this.panelAuthControls.Controls.Add(this.lblPassword);
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(30, 140);
            this.txtPassword.Size = new System.Drawing.Size(440, 26);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.UseSystemPasswordChar = true;
            this.txtPassword.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Credentials_KeyDown);
            this.txtPassword.TabIndex = 1;
            this.panelAuthControls.Controls.Add(this.txtPassword);
            // 
            // btnLogin
            // 
            this.btnLogin.Location = new System.Drawing.Point(330, 190);
            this.btnLogin.Size = new System.Drawing.Size(140, 36);
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.btnLogin.ForeColor = System.Drawing.Color.White;
            this.btnLogin.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnLogin.TabIndex = 2;
            this.btnLogin.Click += new System.EventHandler(this.btnLogin_Click);
            this.panelAuthControls.Controls.Add(this.btnLogin);
            // 
            // ImgLoaderAuth
            // 
            this.ImgLoaderAuth.Location = new System.Drawing.Point(290, 198);
            this.ImgLoaderAuth.Size = new System.Drawing.Size(24, 24);
            this.ImgLoaderAuth.Name = "ImgLoaderAuth";
            this.ImgLoaderAuth.Visible = false;
            this.panelAuthControls.Controls.Add(this.ImgLoaderAuth);
            // 
            // btnAuthBack
            // 
            this.btnAuthBack.Location = new System.Drawing.Point(20, 590);
            this.btnAuthBack.Size = new System.Drawing.Size(140, 40);
            this.btnAuthBack.Name = "btnAuthBack";
            this.btnAuthBack.BackColor = System.Drawing.Color.FromArgb(0x26, 0x26, 0x26);
            this.btnAuthBack.ForeColor = System.Drawing.Color.White;
            this.btnAuthBack.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAuthBack.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnAuthBack.Tag = 0;
            this.btnAuthBack.Click += new System.EventHandler(this.btnAuthBack_Click);
            this.panelAuth.Controls.Add(this.btnAuthBack);
            // 
            // panel3
            // 
            this.panel3.Location = new System.Drawing.Point(0, 0);
            this.panel3.Size = new System.Drawing.Size(850, 8);
            this.panel3.Name = "panel3";
            this.panel3.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.panelBrowse.Controls.Add(this.panel3);
            // 
            // lblRestoreTitleBrowse
            // 
            this.lblRestoreTitleBrowse.Location = new System.Drawing.Point(20, 20);
            this.lblRestoreTitleBrowse.Size = new System.Drawing.Size(400, 30);
            this.lblRestoreTitleBrowse.Name = "lblRestoreTitleBrowse";
            this.panelBrowse.Controls.Add(this.lblRestoreTitleBrowse);
            // 
            // lblComputerName
            // 
            this.lblComputerName.Location = new System.Drawing.Point(20, 60);
            this.lblComputerName.Size = new System.Drawing.Size(130, 24);
            this.lblComputerName.Name = "lblComputerName";
            this.lblComputerName.AutoSize = true;
            this.panelBrowse.Controls.Add(this.lblComputerName);
            // 
            // MachinesCBox
            // 
            this.MachinesCBox.Location = new System.Drawing.Point(155, 58);
            this.MachinesCBox.Size = new System.Drawing.Size(300, 24);
            this.MachinesCBox.Name = "MachinesCBox";
            this.MachinesCBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.panelBrowse.Controls.Add(this.MachinesCBox);
            // 
            // btnRefresh
            // 
            this.btnRefresh.Location = new System.Drawing.Point(460, 57);
            this.btnRefresh.Size = new System.Drawing.Size(26, 26);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRefresh.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            this.panelBrowse.Controls.Add(this.btnRefresh);
            // 
            // btnSignInDiff
            // 
            this.btnSignInDiff.Location = new System.Drawing.Point(600, 55);
            this.btnSignInDiff.Size = new System.Drawing.Size(230, 30);
            this.btnSignInDiff.Name = "btnSignInDiff";
            this.btnSignInDiff.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSignInDiff.Click += new System.EventHandler(this.btnSignInDiff_Click);
            this.panelBrowse.Controls.Add(this.btnSignInDiff);
            // 
            // panel4
            // 
            this.panel4.Location = new System.Drawing.Point(20, 92);
            this.panel4.Size = new System.Drawing.Size(810, 1);
            this.panel4.Name = "panel4";
            this.panel4.BackColor = System.Drawing.Color.FromArgb(0xf2, 0xf2, 0xf2);
            this.panelBrowse.Controls.Add(this.panel4);
            // 
            // pnlNavContainer
            // 
            this.pnlNavContainer.Location = new System.Drawing.Point(20, 98);
            this.pnlNavContainer.Size = new System.Drawing.Size(810, 24);
            this.pnlNavContainer.Name = "pnlNavContainer";
            this.pnlNavContainer.Visible = false;
            this.panelBrowse.Controls.Add(this.pnlNavContainer);
            // 
            // panelNavServer
            // 
            this.panelNavServer.Location = new System.Drawing.Point(20, 100);
            this.panelNavServer.Size = new System.Drawing.Size(800, 20);
            this.panelNavServer.Name = "panelNavServer";
            this.panelNavServer.Click += new System.EventHandler(this.panelNavServer_Click);
            this.panelNavServer.Leave += new System.EventHandler(this.panelNavServer_Leave);
            this.panelBrowse.Controls.Add(this.panelNavServer);
            // 
            // pnlLeft
            // 
            this.pnlLeft.Location = new System.Drawing.Point(2, 100);
            this.pnlLeft.Size = new System.Drawing.Size(16, 20);
            this.pnlLeft.Name = "pnlLeft";
            this.pnlLeft.Visible = false;
            this.pnlLeft.MouseEnter += new System.EventHandler(this.pnlBreadCrumbLeft_MouseEnter);
            this.pnlLeft.MouseLeave += new System.EventHandler(this.pnlBreadCrumbLeft_MouseLeave);
            this.panelBrowse.Controls.Add(this.pnlLeft);
            // 
            // imgLeftCrumb
            // 
            this.imgLeftCrumb.Location = new System.Drawing.Point(0, 2);
            this.imgLeftCrumb.Size = new System.Drawing.Size(16, 16);
            this.imgLeftCrumb.Name = "imgLeftCrumb";
            this.pnlLeft.Controls.Add(this.imgLeftCrumb);
            // 
            // pnlRight
            // 
            this.pnlRight.Location = new System.Drawing.Point(832, 100);
            this.pnlRight.Size = new System.Drawing.Size(16, 20);
            this.pnlRight.Name = "pnlRight";
            this.pnlRight.Visible = false;
            this.pnlRight.MouseEnter += new System.EventHandler(this.pnlBreadCrumbRight_MouseEnter);
            this.pnlRight.MouseLeave += new System.EventHandler(this.pnlBreadCrumbRight_MouseLeave);
            this.panelBrowse.Controls.Add(this.pnlRight);
            // 
            // ImgRightBar
            // 
            this.ImgRightBar.Location = new System.Drawing.Point(0, 2);
            this.ImgRightBar.Size = new System.Drawing.Size(16, 16);
            this.ImgRightBar.Name = "ImgRightBar";
            this.pnlRight.Controls.Add(this.ImgRightBar);
            // 
            // myListView1
            // 
            this.myListView1.Location = new System.Drawing.Point(20, 128);
            this.myListView1.Size = new System.Drawing.Size(810, 400);
            this.myListView1.Name = "myListView1";
            this.myListView1.View = System.Windows.Forms.View.Details;
            this.myListView1.CheckBoxes = true;
            this.myListView1.FullRowSelect = true;
            this.myListView1.HideSelection = false;
            this.myListView1.MultiSelect = false;
            this.myListView1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.myListView1_MouseMove);
            this.myListView1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listView1_MouseClick);
            this.myListView1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.listView1_MouseDoubleClick);
            this.myListView1.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.ListView1_ColumnClick);
            this.myListView1.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.myListView1_ItemCheck);
            this.myListView1.Scroll += new System.Windows.Forms.ScrollEventHandler(this.myListView1_Scroll);
            this.myListView1.EnabledChanged += new System.EventHandler(this.SetDisabledControlBackColor);
            this.panelBrowse.Controls.Add(this.myListView1);
            // 
            // lblNoItems
            // 
            this.lblNoItems.Location = new System.Drawing.Point(40, 300);
            this.lblNoItems.Size = new System.Drawing.Size(770, 24);
            this.lblNoItems.Name = "lblNoItems";
            this.lblNoItems.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.panelBrowse.Controls.Add(this.lblNoItems);
            // 
            // pnlSettingsLoader
            // 
            this.pnlSettingsLoader.Location = new System.Drawing.Point(405, 300);
            this.pnlSettingsLoader.Size = new System.Drawing.Size(40, 40);
            this.pnlSettingsLoader.Name = "pnlSettingsLoader";
            this.pnlSettingsLoader.Visible = false;
            this.panelBrowse.Controls.Add(this.pnlSettingsLoader);
            // 
            // ImgLoader
            // 
            this.ImgLoader.Location = new System.Drawing.Point(4, 4);
            this.ImgLoader.Size = new System.Drawing.Size(32, 32);
            this.ImgLoader.Name = "ImgLoader";
            this.pnlSettingsLoader.Controls.Add(this.ImgLoader);
            // 
            // lnkSelectAll
            // 
            this.lnkSelectAll.Location = new System.Drawing.Point(20, 535);
            this.lnkSelectAll.Size = new System.Drawing.Size(80, 20);
            this.lnkSelectAll.Name = "lnkSelectAll";
            this.lnkSelectAll.AutoSize = true;
            this.lnkSelectAll.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkSelectAll_LinkClicked);
            this.panelBrowse.Controls.Add(this.lnkSelectAll);
            // 
            // lnkClearAll
            // 
            this.lnkClearAll.Location = new System.Drawing.Point(105, 535);
            this.lnkClearAll.Size = new System.Drawing.Size(80, 20);
            this.lnkClearAll.Name = "lnkClearAll";
            this.lnkClearAll.AutoSize = true;
            this.lnkClearAll.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkClearAll_LinkClicked);
            this.panelBrowse.Controls.Add(this.lnkClearAll);
            // 
            // ckbShowDeleted
            // 
            this.ckbShowDeleted.Location = new System.Drawing.Point(240, 533);
            this.ckbShowDeleted.Size = new System.Drawing.Size(250, 22);
            this.ckbShowDeleted.Name = "ckbShowDeleted";
            this.ckbShowDeleted.CheckedChanged += new System.EventHandler(this.ckbShowDeleted_CheckedChanged);
            this.panelBrowse.Controls.Add(this.ckbShowDeleted);
            // 
            // panel5
            // 
            this.panel5.Location = new System.Drawing.Point(20, 575);
            this.panel5.Size = new System.Drawing.Size(810, 1);
            this.panel5.Name = "panel5";
            this.panel5.BackColor = System.Drawing.Color.FromArgb(0xf2, 0xf2, 0xf2);
            this.panelBrowse.Controls.Add(this.panel5);
            // 
            // btnBrowserClose
            // 
            this.btnBrowserClose.Location = new System.Drawing.Point(20, 590);
            this.btnBrowserClose.Size = new System.Drawing.Size(140, 40);
            this.btnBrowserClose.Name = "btnBrowserClose";
            this.btnBrowserClose.BackColor = System.Drawing.Color.FromArgb(0x26, 0x26, 0x26);
            this.btnBrowserClose.ForeColor = System.Drawing.Color.White;
            this.btnBrowserClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBrowserClose.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnBrowserClose.Click += new System.EventHandler(this.btnBrowserClose_Click);
            this.panelBrowse.Controls.Add(this.btnBrowserClose);
            // 
            // btnRestoreViewNext
            // 
            this.btnRestoreViewNext.Location = new System.Drawing.Point(690, 590);
            this.btnRestoreViewNext.Size = new System.Drawing.Size(140, 40);
            this.btnRestoreViewNext.Name = "btnRestoreViewNext";
            this.btnRestoreViewNext.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.btnRestoreViewNext.ForeColor = System.Drawing.Color.White;
            this.btnRestoreViewNext.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRestoreViewNext.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnRestoreViewNext.Click += new System.EventHandler(this.btnRestoreViewNext_Click);
            this.panelBrowse.Controls.Add(this.btnRestoreViewNext);
            // 
            // panel7
            // 
            this.panel7.Location = new System.Drawing.Point(0, 642);
            this.panel7.Size = new System.Drawing.Size(850, 8);
            this.panel7.Name = "panel7";
            this.panel7.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.panelBrowse.Controls.Add(this.panel7);
            // 
            // panel6
            // 
            this.panel6.Location = new System.Drawing.Point(0, 0);
            this.panel6.Size = new System.Drawing.Size(850, 8);
            this.panel6.Name = "panel6";
            this.panel6.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.panelOptions.Controls.Add(this.panel6);
            // 
            // lblRestoreOptionsTitle
            // 
            this.lblRestoreOptionsTitle.Location = new System.Drawing.Point(20, 20);
            this.lblRestoreOptionsTitle.Size = new System.Drawing.Size(400, 30);
            this.lblRestoreOptionsTitle.Name = "lblRestoreOptionsTitle";
            this.panelOptions.Controls.Add(this.lblRestoreOptionsTitle);
            // 
            // LblRestoreOptions
            // 
            this.LblRestoreOptions.Location = new System.Drawing.Point(20, 60);
            this.LblRestoreOptions.Size = new System.Drawing.Size(400, 26);
            this.LblRestoreOptions.Name = "LblRestoreOptions";
            this.panelOptions.Controls.Add(this.LblRestoreOptions);
            // 
            // panel10
            // 
            this.panel10.Location = new System.Drawing.Point(20, 92);
            this.panel10.Size = new System.Drawing.Size(810, 1);
            this.panel10.Name = "panel10";
            this.panel10.BackColor = System.Drawing.Color.FromArgb(0xf2, 0xf2, 0xf2);
            this.panelOptions.Controls.Add(this.panel10);
            // 
            // panelRestoreOptionsLocation
            // 
            this.panelRestoreOptionsLocation.Location = new System.Drawing.Point(20, 100);
            this.panelRestoreOptionsLocation.Size = new System.Drawing.Size(810, 130);
            this.panelRestoreOptionsLocation.Name = "panelRestoreOptionsLocation";
            this.panelOptions.Controls.Add(this.panelRestoreOptionsLocation);
            // 
            // lblRestoreLocation
            // 
            this.lblRestoreLocation.Location = new System.Drawing.Point(0, 0);
            this.lblRestoreLocation.Size = new System.Drawing.Size(500, 22);
            this.lblRestoreLocation.Name = "lblRestoreLocation";
            this.panelRestoreOptionsLocation.Controls.Add(this.lblRestoreLocation);
            // 
            // rbRestoreOriginal
            // 
            this.rbRestoreOriginal.Location = new System.Drawing.Point(10, 28);
            this.rbRestoreOriginal.Size = new System.Drawing.Size(500, 24);
            this.rbRestoreOriginal.Name = "rbRestoreOriginal";
            this.rbRestoreOriginal.CheckedChanged += new System.EventHandler(this.rbRestoreOriginalCheckChanged);
            this.panelRestoreOptionsLocation.Controls.Add(this.rbRestoreOriginal);
            // 
            // rbRestoreAlternateLocation
            // 
            this.rbRestoreAlternateLocation.Location = new System.Drawing.Point(10, 56);
            this.rbRestoreAlternateLocation.Size = new System.Drawing.Size(500, 24);
            this.rbRestoreAlternateLocation.Name = "rbRestoreAlternateLocation";
            this.panelRestoreOptionsLocation.Controls.Add(this.rbRestoreAlternateLocation);
            // 
            // txtBoxAlteranteLoc
            // 
            this.txtBoxAlteranteLoc.Location = new System.Drawing.Point(30, 88);
            this.txtBoxAlteranteLoc.Size = new System.Drawing.Size(600, 24);
            this.txtBoxAlteranteLoc.Name = "txtBoxAlteranteLoc";
            this.panelRestoreOptionsLocation.Controls.Add(this.txtBoxAlteranteLoc);
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(640, 88);
            this.btnBrowse.Size = new System.Drawing.Size(120, 26);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBrowse.ForeColor = System.Drawing.Color.White;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            this.panelRestoreOptionsLocation.Controls.Add(this.btnBrowse);
            // 
            // btnRestoreOptionExpand
            // 
            this.btnRestoreOptionExpand.Location = new System.Drawing.Point(20, 236);
            this.btnRestoreOptionExpand.Size = new System.Drawing.Size(24, 24);
            this.btnRestoreOptionExpand.Name = "btnRestoreOptionExpand";
            this.btnRestoreOptionExpand.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRestoreOptionExpand.Click += new System.EventHandler(this.btnRestoreOptionExpand_Click);
            this.panelOptions.Controls.Add(this.btnRestoreOptionExpand);
            // 
            // lblReplaceOptions
            // 
            this.lblReplaceOptions.Location = new System.Drawing.Point(50, 238);
            this.lblReplaceOptions.Size = new System.Drawing.Size(500, 22);
            this.lblReplaceOptions.Name = "lblReplaceOptions";
            this.panelOptions.Controls.Add(this.lblReplaceOptions);
            // 
            // panelResOptReplaceExpandable
            // 
            this.panelResOptReplaceExpandable.Location = new System.Drawing.Point(20, 264);
            this.panelResOptReplaceExpandable.Size = new System.Drawing.Size(810, 200);
            this.panelResOptReplaceExpandable.Name = "panelResOptReplaceExpandable";
            this.panelOptions.Controls.Add(this.panelResOptReplaceExpandable);
            // 
            // lblReplaceFileInfo
            // 
            this.lblReplaceFileInfo.Location = new System.Drawing.Point(10, 0);
            this.lblReplaceFileInfo.Size = new System.Drawing.Size(780, 40);
            this.lblReplaceFileInfo.Name = "lblReplaceFileInfo";
            this.panelResOptReplaceExpandable.Controls.Add(this.lblReplaceFileInfo);
            // 
            // rbNewOnly
            // 
            this.rbNewOnly.Location = new System.Drawing.Point(10, 45);
            this.rbNewOnly.Size = new System.Drawing.Size(600, 24);
            this.rbNewOnly.Name = "rbNewOnly";
            this.panelResOptReplaceExpandable.Controls.Add(this.rbNewOnly);
            // 
            // rbDontReplace
            // 
            this.rbDontReplace.Location = new System.Drawing.Point(10, 75);
            this.rbDontReplace.Size = new System.Drawing.Size(600, 24);
            this.rbDontReplace.Name = "rbDontReplace";
            this.panelResOptReplaceExpandable.Controls.Add(this.rbDontReplace);
            // 
            // rbAlwaysReplace
            // 
            this.rbAlwaysReplace.Location = new System.Drawing.Point(10, 105);
            this.rbAlwaysReplace.Size = new System.Drawing.Size(600, 24);
            this.rbAlwaysReplace.Name = "rbAlwaysReplace";
            this.panelResOptReplaceExpandable.Controls.Add(this.rbAlwaysReplace);
            // 
            // panel19
            // 
            this.panel19.Location = new System.Drawing.Point(20, 470);
            this.panel19.Size = new System.Drawing.Size(810, 1);
            this.panel19.Name = "panel19";
            this.panel19.BackColor = System.Drawing.Color.FromArgb(0xf2, 0xf2, 0xf2);
            this.panelOptions.Controls.Add(this.panel19);
            // 
            // lblDateRangeTitle
            // 
            this.lblDateRangeTitle.Location = new System.Drawing.Point(20, 478);
            this.lblDateRangeTitle.Size = new System.Drawing.Size(500, 22);
            this.lblDateRangeTitle.Name = "lblDateRangeTitle";
            this.panelOptions.Controls.Add(this.lblDateRangeTitle);
            // 
            // ckbEnableDateRange
            // 
            this.ckbEnableDateRange.Location = new System.Drawing.Point(30, 502);
            this.ckbEnableDateRange.Size = new System.Drawing.Size(400, 24);
            this.ckbEnableDateRange.Name = "ckbEnableDateRange";
            this.ckbEnableDateRange.CheckedChanged += new System.EventHandler(this.ckbEnableDateRange_CheckedChanged);
            this.panelOptions.Controls.Add(this.ckbEnableDateRange);
            // 
            // ckbRangeFrom
            // 
            this.ckbRangeFrom.Location = new System.Drawing.Point(50, 534);
            this.ckbRangeFrom.Size = new System.Drawing.Size(70, 24);
            this.ckbRangeFrom.Name = "ckbRangeFrom";
            this.ckbRangeFrom.CheckedChanged += new System.EventHandler(this.ckbRangeFrom_CheckedChanged);
            this.panelOptions.Controls.Add(this.ckbRangeFrom);
            // 
            // dateTimePickFrom
            // 
            this.dateTimePickFrom.Location = new System.Drawing.Point(121, 534);
            this.dateTimePickFrom.Size = new System.Drawing.Size(200, 24);
            this.dateTimePickFrom.Name = "dateTimePickFrom";
            this.dateTimePickFrom.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.panelOptions.Controls.Add(this.dateTimePickFrom);
            // 
            // ckbRangeTo
            // 
            this.ckbRangeTo.Location = new System.Drawing.Point(361, 534);
            this.ckbRangeTo.Size = new System.Drawing.Size(70, 24);
            this.ckbRangeTo.Name = "ckbRangeTo";
            this.ckbRangeTo.CheckedChanged += new System.EventHandler(this.ckbRangeTo_CheckedChanged);
            this.panelOptions.Controls.Add(this.ckbRangeTo);
            // 
            // dateTimePickTo
            // 
            this.dateTimePickTo.Location = new System.Drawing.Point(432, 534);
            this.dateTimePickTo.Size = new System.Drawing.Size(200, 24);
            this.dateTimePickTo.Name = "dateTimePickTo";
            this.dateTimePickTo.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.panelOptions.Controls.Add(this.dateTimePickTo);
            // 
            // panel8
            // 
            this.panel8.Location = new System.Drawing.Point(20, 575);
            this.panel8.Size = new System.Drawing.Size(810, 1);
            this.panel8.Name = "panel8";
            this.panel8.BackColor = System.Drawing.Color.FromArgb(0xf2, 0xf2, 0xf2);
            this.panelOptions.Controls.Add(this.panel8);
            // 
            // btnRestoreOptionsBack
            // 
            this.btnRestoreOptionsBack.Location = new System.Drawing.Point(20, 590);
            this.btnRestoreOptionsBack.Size = new System.Drawing.Size(140, 40);
            this.btnRestoreOptionsBack.Name = "btnRestoreOptionsBack";
            this.btnRestoreOptionsBack.BackColor = System.Drawing.Color.FromArgb(0x26, 0x26, 0x26);
            this.btnRestoreOptionsBack.ForeColor = System.Drawing.Color.White;
            this.btnRestoreOptionsBack.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRestoreOptionsBack.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnRestoreOptionsBack.Click += new System.EventHandler(this.btnRestoreOptionsBack_Click);
            this.panelOptions.Controls.Add(this.btnRestoreOptionsBack);
            // 
            // btnRestoreOptionsNext
            // 
            this.btnRestoreOptionsNext.Location = new System.Drawing.Point(690, 590);
            this.btnRestoreOptionsNext.Size = new System.Drawing.Size(140, 40);
            this.btnRestoreOptionsNext.Name = "btnRestoreOptionsNext";
            this.btnRestoreOptionsNext.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.btnRestoreOptionsNext.ForeColor = System.Drawing.Color.White;
            this.btnRestoreOptionsNext.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRestoreOptionsNext.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnRestoreOptionsNext.Click += new System.EventHandler(this.btnRestoreOptionsNext_Click);
            this.panelOptions.Controls.Add(this.btnRestoreOptionsNext);
            // 
            // panel11
            // 
            this.panel11.Location = new System.Drawing.Point(0, 0);
            this.panel11.Size = new System.Drawing.Size(850, 8);
            this.panel11.Name = "panel11";
            this.panel11.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.panelRestoreProgress.Controls.Add(this.panel11);
            // 
            // lblPanelProgressRestoreTitle
            // 
            this.lblPanelProgressRestoreTitle.Location = new System.Drawing.Point(20, 20);
            this.lblPanelProgressRestoreTitle.Size = new System.Drawing.Size(400, 30);
            this.lblPanelProgressRestoreTitle.Name = "lblPanelProgressRestoreTitle";
            this.panelRestoreProgress.Controls.Add(this.lblPanelProgressRestoreTitle);
            // 
            // panel12
            // 
            this.panel12.Location = new System.Drawing.Point(20, 58);
            this.panel12.Size = new System.Drawing.Size(810, 1);
            this.panel12.Name = "panel12";
            this.panel12.BackColor = System.Drawing.Color.FromArgb(0xf2, 0xf2, 0xf2);
            this.panelRestoreProgress.Controls.Add(this.panel12);
            // 
            // panelProgressContainer
            // 
            this.panelProgressContainer.Location = new System.Drawing.Point(20, 80);
            this.panelProgressContainer.Size = new System.Drawing.Size(810, 60);
            this.panelProgressContainer.Name = "panelProgressContainer";
            this.panelProgressContainer.Visible = false;
            this.panelRestoreProgress.Controls.Add(this.panelProgressContainer);
            // 
            // lblRestoreProgress
            // 
            this.lblRestoreProgress.Location = new System.Drawing.Point(380, 95);
            this.lblRestoreProgress.Size = new System.Drawing.Size(90, 30);
            this.lblRestoreProgress.Name = "lblRestoreProgress";
            this.lblRestoreProgress.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.panelRestoreProgress.Controls.Add(this.lblRestoreProgress);
            // 
            // panelProgressBar
            // 
            this.panelProgressBar.Location = new System.Drawing.Point(20, 90);
            this.panelProgressBar.Size = new System.Drawing.Size(0, 40);
            this.panelProgressBar.Name = "panelProgressBar";
            this.panelProgressBar.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.panelRestoreProgress.Controls.Add(this.panelProgressBar);
            // 
            // panelProgressBarInner
            // 
            this.panelProgressBarInner.Location = new System.Drawing.Point(30, 90);
            this.panelProgressBarInner.Size = new System.Drawing.Size(790, 40);
            this.panelProgressBarInner.Name = "panelProgressBarInner";
            this.panelProgressBarInner.BackColor = System.Drawing.Color.FromArgb(0xf2, 0xf2, 0xf2);
            this.panelRestoreProgress.Controls.Add(this.panelProgressBarInner);
            // 
            // panel9
            // 
            this.panel9.Location = new System.Drawing.Point(20, 160);
            this.panel9.Size = new System.Drawing.Size(810, 300);
            this.panel9.Name = "panel9";
            this.panelRestoreProgress.Controls.Add(this.panel9);
            // 
            // lblRestoreStatusTitle
            // 
            this.lblRestoreStatusTitle.Location = new System.Drawing.Point(10, 10);
            this.lblRestoreStatusTitle.Size = new System.Drawing.Size(250, 24);
            this.lblRestoreStatusTitle.Name = "lblRestoreStatusTitle";
            this.panel9.Controls.Add(this.lblRestoreStatusTitle);
            // 
            // lblFileNameStatus
            // 
            this.lblFileNameStatus.Location = new System.Drawing.Point(270, 10);
            this.lblFileNameStatus.Size = new System.Drawing.Size(530, 40);
            this.lblFileNameStatus.Name = "lblFileNameStatus";
            this.panel9.Controls.Add(this.lblFileNameStatus);
            // 
            // lblRestoredCountTitle
            // 
            this.lblRestoredCountTitle.Location = new System.Drawing.Point(10, 60);
            this.lblRestoredCountTitle.Size = new System.Drawing.Size(250, 24);
            this.lblRestoredCountTitle.Name = "lblRestoredCountTitle";
            this.panel9.Controls.Add(this.lblRestoredCountTitle);
            // 
            // lblRestoredFilesCount
            // 
            this.lblRestoredFilesCount.Location = new System.Drawing.Point(270, 60);
            this.lblRestoredFilesCount.Size = new System.Drawing.Size(530, 40);
            this.lblRestoredFilesCount.Name = "lblRestoredFilesCount";
            this.panel9.Controls.Add(this.lblRestoredFilesCount);
            // 
            // lblRestoreSizeTitle
            // 
            this.lblRestoreSizeTitle.Location = new System.Drawing.Point(10, 110);
            this.lblRestoreSizeTitle.Size = new System.Drawing.Size(250, 24);
            this.lblRestoreSizeTitle.Name = "lblRestoreSizeTitle";
            this.panel9.Controls.Add(this.lblRestoreSizeTitle);
            // 
            // lblRestoreSize
            // 
            this.lblRestoreSize.Location = new System.Drawing.Point(270, 110);
            this.lblRestoreSize.Size = new System.Drawing.Size(530, 40);
            this.lblRestoreSize.Name = "lblRestoreSize";
            this.panel9.Controls.Add(this.lblRestoreSize);
            // 
            // lblRestoreSpeedTitle
            // 
            this.lblRestoreSpeedTitle.Location = new System.Drawing.Point(10, 160);
            this.lblRestoreSpeedTitle.Size = new System.Drawing.Size(250, 24);
            this.lblRestoreSpeedTitle.Name = "lblRestoreSpeedTitle";
            this.panel9.Controls.Add(this.lblRestoreSpeedTitle);
            // 
            // lblRestoreSpeed
            // 
            this.lblRestoreSpeed.Location = new System.Drawing.Point(270, 160);
            this.lblRestoreSpeed.Size = new System.Drawing.Size(530, 40);
            this.lblRestoreSpeed.Name = "lblRestoreSpeed";
            this.panel9.Controls.Add(this.lblRestoreSpeed);
            // 
            // lblFailedCountTitle
            // 
            this.lblFailedCountTitle.Location = new System.Drawing.Point(10, 210);
            this.lblFailedCountTitle.Size = new System.Drawing.Size(250, 24);
            this.lblFailedCountTitle.Name = "lblFailedCountTitle";
            this.panel9.Controls.Add(this.lblFailedCountTitle);
            // 
            // lblFailedCount
            // 
            this.lblFailedCount.Location = new System.Drawing.Point(270, 210);
            this.lblFailedCount.Size = new System.Drawing.Size(530, 40);
            this.lblFailedCount.Name = "lblFailedCount";
            this.panel9.Controls.Add(this.lblFailedCount);
            // 
            // ImgRunningLoader
            // 
            this.ImgRunningLoader.Location = new System.Drawing.Point(20, 540);
            this.ImgRunningLoader.Size = new System.Drawing.Size(32, 32);
            this.ImgRunningLoader.Name = "ImgRunningLoader";
            this.panelRestoreProgress.Controls.Add(this.ImgRunningLoader);
            // 
            // panel13
            // 
            this.panel13.Location = new System.Drawing.Point(20, 575);
            this.panel13.Size = new System.Drawing.Size(810, 1);
            this.panel13.Name = "panel13";
            this.panel13.BackColor = System.Drawing.Color.FromArgb(0xf2, 0xf2, 0xf2);
            this.panelRestoreProgress.Controls.Add(this.panel13);
            // 
            // btnAbortRestore
            // 
            this.btnAbortRestore.Location = new System.Drawing.Point(20, 590);
            this.btnAbortRestore.Size = new System.Drawing.Size(140, 40);
            this.btnAbortRestore.Name = "btnAbortRestore";
            this.btnAbortRestore.BackColor = System.Drawing.Color.FromArgb(0x26, 0x26, 0x26);
            this.btnAbortRestore.ForeColor = System.Drawing.Color.White;
            this.btnAbortRestore.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAbortRestore.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnAbortRestore.Click += new System.EventHandler(this.BtnAbortRestoreClick);
            this.panelRestoreProgress.Controls.Add(this.btnAbortRestore);
            // 
            // panel15
            // 
            this.panel15.Location = new System.Drawing.Point(0, 0);
            this.panel15.Size = new System.Drawing.Size(850, 8);
            this.panel15.Name = "panel15";
            this.panel15.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.panelRestoreFinished.Controls.Add(this.panel15);
            // 
            // lblRestoreFinishedPanelTitle
            // 
            this.lblRestoreFinishedPanelTitle.Location = new System.Drawing.Point(20, 20);
            this.lblRestoreFinishedPanelTitle.Size = new System.Drawing.Size(400, 30);
            this.lblRestoreFinishedPanelTitle.Name = "lblRestoreFinishedPanelTitle";
            this.panelRestoreFinished.Controls.Add(this.lblRestoreFinishedPanelTitle);
            // 
            // panel16
            // 
            this.panel16.Location = new System.Drawing.Point(20, 58);
            this.panel16.Size = new System.Drawing.Size(810, 1);
            this.panel16.Name = "panel16";
            this.panel16.BackColor = System.Drawing.Color.FromArgb(0xf2, 0xf2, 0xf2);
            this.panelRestoreFinished.Controls.Add(this.panel16);
            // 
            // lblFinishProgressPercent
            // 
            this.lblFinishProgressPercent.Location = new System.Drawing.Point(380, 95);
            this.lblFinishProgressPercent.Size = new System.Drawing.Size(90, 30);
            this.lblFinishProgressPercent.Name = "lblFinishProgressPercent";
            this.lblFinishProgressPercent.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.panelRestoreFinished.Controls.Add(this.lblFinishProgressPercent);
            // 
            // panelFinishProgBar
            // 
            this.panelFinishProgBar.Location = new System.Drawing.Point(30, 90);
            this.panelFinishProgBar.Size = new System.Drawing.Size(790, 40);
            this.panelFinishProgBar.Name = "panelFinishProgBar";
            this.panelFinishProgBar.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.panelRestoreFinished.Controls.Add(this.panelFinishProgBar);
            // 
            // panalFinishProgBarContainer
            // 
            this.panalFinishProgBarContainer.Location = new System.Drawing.Point(30, 90);
            this.panalFinishProgBarContainer.Size = new System.Drawing.Size(790, 40);
            this.panalFinishProgBarContainer.Name = "panalFinishProgBarContainer";
            this.panalFinishProgBarContainer.BackColor = System.Drawing.Color.FromArgb(0xf2, 0xf2, 0xf2);
            this.panelRestoreFinished.Controls.Add(this.panalFinishProgBarContainer);
            // 
            // panel14
            // 
            this.panel14.Location = new System.Drawing.Point(20, 160);
            this.panel14.Size = new System.Drawing.Size(810, 300);
            this.panel14.Name = "panel14";
            this.panelRestoreFinished.Controls.Add(this.panel14);
            // 
            // lblRestoreFinishedStatusTitle
            // 
            this.lblRestoreFinishedStatusTitle.Location = new System.Drawing.Point(10, 10);
            this.lblRestoreFinishedStatusTitle.Size = new System.Drawing.Size(250, 24);
            this.lblRestoreFinishedStatusTitle.Name = "lblRestoreFinishedStatusTitle";
            this.panel14.Controls.Add(this.lblRestoreFinishedStatusTitle);
            // 
            // lblRestoreFinishedState
            // 
            this.lblRestoreFinishedState.Location = new System.Drawing.Point(270, 10);
            this.lblRestoreFinishedState.Size = new System.Drawing.Size(530, 40);
            this.lblRestoreFinishedState.Name = "lblRestoreFinishedState";
            this.panel14.Controls.Add(this.lblRestoreFinishedState);
            // 
            // lblRestoreFinishedRestoredTitle
            // 
            this.lblRestoreFinishedRestoredTitle.Location = new System.Drawing.Point(10, 60);
            this.lblRestoreFinishedRestoredTitle.Size = new System.Drawing.Size(250, 24);
            this.lblRestoreFinishedRestoredTitle.Name = "lblRestoreFinishedRestoredTitle";
            this.panel14.Controls.Add(this.lblRestoreFinishedRestoredTitle);
            // 
            // lblRestoreFinishedRestored
            // 
            this.lblRestoreFinishedRestored.Location = new System.Drawing.Point(270, 60);
            this.lblRestoreFinishedRestored.Size = new System.Drawing.Size(530, 40);
            this.lblRestoreFinishedRestored.Name = "lblRestoreFinishedRestored";
            this.panel14.Controls.Add(this.lblRestoreFinishedRestored);
            // 
            // lblRestoreFinishedSizeTitle
            // 
            this.lblRestoreFinishedSizeTitle.Location = new System.Drawing.Point(10, 110);
            this.lblRestoreFinishedSizeTitle.Size = new System.Drawing.Size(250, 24);
            this.lblRestoreFinishedSizeTitle.Name = "lblRestoreFinishedSizeTitle";
            this.panel14.Controls.Add(this.lblRestoreFinishedSizeTitle);
            // 
            // lblRestoreFinishedSize
            // 
            this.lblRestoreFinishedSize.Location = new System.Drawing.Point(270, 110);
            this.lblRestoreFinishedSize.Size = new System.Drawing.Size(530, 40);
            this.lblRestoreFinishedSize.Name = "lblRestoreFinishedSize";
            this.panel14.Controls.Add(this.lblRestoreFinishedSize);
            // 
            // lblRestoreFinishedSpeedTitle
            // 
            this.lblRestoreFinishedSpeedTitle.Location = new System.Drawing.Point(10, 160);
            this.lblRestoreFinishedSpeedTitle.Size = new System.Drawing.Size(250, 24);
            this.lblRestoreFinishedSpeedTitle.Name = "lblRestoreFinishedSpeedTitle";
            this.panel14.Controls.Add(this.lblRestoreFinishedSpeedTitle);
            // 
            // lblRestoreFinishedSpeed
            // 
            this.lblRestoreFinishedSpeed.Location = new System.Drawing.Point(270, 160);
            this.lblRestoreFinishedSpeed.Size = new System.Drawing.Size(530, 40);
            this.lblRestoreFinishedSpeed.Name = "lblRestoreFinishedSpeed";
            this.panel14.Controls.Add(this.lblRestoreFinishedSpeed);
            // 
            // lblRestoreFinishedFailedTitle
            // 
            this.lblRestoreFinishedFailedTitle.Location = new System.Drawing.Point(10, 210);
            this.lblRestoreFinishedFailedTitle.Size = new System.Drawing.Size(250, 24);
            this.lblRestoreFinishedFailedTitle.Name = "lblRestoreFinishedFailedTitle";
            this.panel14.Controls.Add(this.lblRestoreFinishedFailedTitle);
            // 
            // lblRestoreFinishedFailed
            // 
            this.lblRestoreFinishedFailed.Location = new System.Drawing.Point(270, 210);
            this.lblRestoreFinishedFailed.Size = new System.Drawing.Size(530, 40);
            this.lblRestoreFinishedFailed.Name = "lblRestoreFinishedFailed";
            this.panel14.Controls.Add(this.lblRestoreFinishedFailed);
            // 
            // btnShowLog
            // 
            this.btnShowLog.Location = new System.Drawing.Point(20, 470);
            this.btnShowLog.Size = new System.Drawing.Size(160, 30);
            this.btnShowLog.Name = "btnShowLog";
            this.btnShowLog.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnShowLog.Click += new System.EventHandler(this.BtnShowLogClick);
            this.panelRestoreFinished.Controls.Add(this.btnShowLog);
            // 
            // panel17
            // 
            this.panel17.Location = new System.Drawing.Point(20, 575);
            this.panel17.Size = new System.Drawing.Size(810, 1);
            this.panel17.Name = "panel17";
            this.panel17.BackColor = System.Drawing.Color.FromArgb(0xf2, 0xf2, 0xf2);
            this.panelRestoreFinished.Controls.Add(this.panel17);
            // 
            // btnFinish
            // 
            this.btnFinish.Location = new System.Drawing.Point(690, 590);
            this.btnFinish.Size = new System.Drawing.Size(140, 40);
            this.btnFinish.Name = "btnFinish";
            this.btnFinish.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.btnFinish.ForeColor = System.Drawing.Color.White;
            this.btnFinish.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnFinish.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnFinish.Click += new System.EventHandler(this.BtnFinishClick);
            this.panelRestoreFinished.Controls.Add(this.btnFinish);
            // 
            // panel18
            // 
            this.panel18.Location = new System.Drawing.Point(0, 642);
            this.panel18.Size = new System.Drawing.Size(850, 8);
            this.panel18.Name = "panel18";
            this.panel18.BackColor = System.Drawing.Color.FromArgb(0x00, 0x72, 0xc6);
            this.panelRestoreFinished.Controls.Add(this.panel18);
            // 
            // RestoreForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(850, 650);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "RestoreForm";
            this.Load += new System.EventHandler(this.RestoreForm_Load);
            this.Shown += new System.EventHandler(this.RestoreForm_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClose);
            this.ResizeEnd += new System.EventHandler(this.RestoreForm_ResizeEnd);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
