/*
 * Drives the restore form's browse page: it sets up the file list, loads the account's machines
 * and the folder listings on worker threads, and shows the results on the UI thread. GetMachines
 * fetches machines; UpdateMachines binds them and calls MachineSelectionChanged, which points
 * _UserInfo at the chosen machine, clears the cache and browses the root. FetchViewFiles starts
 * ThreadGetFiles, which either replays a cached listing through PopulateFilesListView or asks
 * browserManager for it. ListFilesInView then caches, fills and sorts the list and records the
 * current path. The Populate* and *Error methods hand their data to the UI thread with
 * BeginInvoke, and the two error handlers offer a retry.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using DalvoniaListViewLib;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using QuavaNix.BrowserManage;
using LanreNor;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Builds the browse page's localized text, icons and columns. The ImageList order fixed
        /// here (folder 0, file 1, desktop 2, documents 3, photos 4, videos 5, music 6, network 7,
        /// cold storage 8) is the index scheme GetImageIndex returns, and the four columns match
        /// the three subitems AddItemstoList adds after the name.
        /// </summary>
        private void InitializeBrowserViewPanel()
        {
            lblRestoreTitleBrowse.Text = GHelper.GetResourceString("RESTORE_TITLE", true);
            lblComputerName.Text = GHelper.GetResourceString("LBL_COMPUTER_NAME", true) + ":";
            btnRefresh.BackgroundImage = (Image)(GHelper.GetResourceObject("BTN_REFRESH"));
            
            lblNoItems.Text = GHelper.GetResourceString("ERR_NO_ITEMS_IN_VIEW", true);

            // Stays hidden until ListFilesInView receives a listing with no entries.
            lblNoItems.Visible = false;

            ImgLoader.Image = (Image)(GHelper.GetResourceObject("RESTORE_LOADER"));

            lnkSelectAll.Text = GHelper.GetResourceString("SELECT_ALL", true);
            lnkClearAll.Text = GHelper.GetResourceString("CLEAR_ALL", true);

            btnSignInDiff.Text = GHelper.GetResourceString("RESTORE_DIFF_LOCATION", true);

            btnRestoreViewNext.Image = (Image)(GHelper.GetResourceObject("IMG_NEXT"));
            btnRestoreViewNext.Text = GHelper.GetResourceString("BTN_NEXT", true);

            RestoreTip.SetToolTip(btnRestoreViewNext, GHelper.GetResourceString("BTN_NEXT", true));
            RestoreTip.SetToolTip(btnRefresh, GHelper.GetResourceString("REFRESH", true));

            btnBrowserClose.Image = (Image)(GHelper.GetResourceObject("CANCEL_UI_BUTTON"));
            btnBrowserClose.Text = GHelper.GetResourceString("ID_LATER", true);

            RestoreTip.SetToolTip(btnBrowserClose, GHelper.GetResourceString("ID_LATER", true));

            Image FolderImage = (Image)(GHelper.GetResourceObject("FOLDER_ICON"));
            Image FileImage = (Image)(GHelper.GetResourceObject("FILE_ICON"));
            Image DesktopImage = (Image)(GHelper.GetResourceObject("DESKTOP_ICO_LIST"));
            Image DocumentsImage = (Image)(GHelper.GetResourceObject("DOCS_ICO_LIST"));
            Image PhotosImage = (Image)(GHelper.GetResourceObject("PIC_ICO_LIST"));
            Image VideosImage = (Image)(GHelper.GetResourceObject("VID_ICO_LIST"));
            Image MusicImage = (Image)(GHelper.GetResourceObject("MUSIC_ICO_LIST"));
            Image NetworkImage = (Image)(GHelper.GetResourceObject("NET_ICO_LIST"));
            Image ColdStorageImage = (Image)(GHelper.GetResourceObject("COLDSTORAGE_ICO_LIST"));

            // Insertion order sets each image's index, so reordering these adds breaks the icons
            // chosen by GetImageIndex.
            ImageList myList = new ImageList();

            myList.Images.Add(FolderImage);
            myList.Images.Add(FileImage);
            myList.Images.Add(DesktopImage);
            myList.Images.Add(DocumentsImage);
            myList.Images.Add(PhotosImage);
            myList.Images.Add(VideosImage);
            myList.Images.Add(MusicImage);
            myList.Images.Add(NetworkImage);
            myList.Images.Add(ColdStorageImage);

            this.myListView1.SmallImageList = myList;

            // Clears any existing columns so these four are the only ones, keeping SubItems[3] in
            // AddItemstoList on the versions column.
            this.myListView1.Columns.Clear();

            ColumnHeader _nameHeader = new ColumnHeader();
            _nameHeader.Name = "_Name";
            _nameHeader.Text = GHelper.GetResourceString("LISTVIEW_NAME_HEADER", true);
            _nameHeader.Width = 300;
            _nameHeader.TextAlign = HorizontalAlignment.Left;

            ColumnHeader _dateHeader = new ColumnHeader();
            _dateHeader.Name = "Date";
            _dateHeader.Text = GHelper.GetResourceString("LISTVIEW_DATEMOD_HEADER", true);
            _dateHeader.Width = 200;
            _dateHeader.TextAlign = HorizontalAlignment.Left;


            ColumnHeader _sizeHeader = new ColumnHeader();
            _sizeHeader.Name = "_Size";
            _sizeHeader.Text = GHelper.GetResourceString("LISTVIEW_SIZE_HEADER", true);
            _sizeHeader.Width = 100;
            _sizeHeader.TextAlign = HorizontalAlignment.Left;

            ColumnHeader _versionHeader = new ColumnHeader();
            _versionHeader.Name = "_versions";
            // The versions column has no header text; file rows fill it with a highlighted "show
            // versions" label.
            _versionHeader.Text = "";
            _versionHeader.Width = 150;
            _versionHeader.TextAlign = HorizontalAlignment.Left;

            this.myListView1.Columns.Add(_nameHeader);
            this.myListView1.Columns.Add(_dateHeader);
            this.myListView1.Columns.Add(_sizeHeader);
            this.myListView1.Columns.Add(_versionHeader);

            // Each control is placed from the previous one's Right edge, so these three lines must
            // keep this order.
            lnkSelectAll.Left = myListView1.Left;
            lnkClearAll.Left = lnkSelectAll.Right + 5;
            ckbShowDeleted.Left = lnkClearAll.Right + 50;

            ckbShowDeleted.CheckState = CheckState.Unchecked;
            ckbShowDeleted.Text = GHelper.GetResourceString("IDS_SHOW_DELETED_RESTORE", true);

            imgLeftCrumb.Image = (Image)(GHelper.GetResourceObject("rLeft"));
            ImgRightBar.Image = (Image)(GHelper.GetResourceObject("rRight"));

            // Lays out the computer-name row left to right: label, machine combo box, refresh
            // button, 2 pixels apart.
            MachinesCBox.Left = lblComputerName.Right + 2;
            btnRefresh.Left = MachinesCBox.Right + 2;

            // Scroll bars are added in netbook mode or when the form's height or width was
            // adjusted.
            if (this._bIsNetBookMode || this._FormHeightAdjusted || _FormWidthAdjusted)
            {
                ShowScrollBars();
            }
        }

        #region Machines

        /// <summary>
        /// Asks browserManager for the user's machine list on a new thread after showing the busy
        /// state. A request still running is aborted and joined first, so at most one machine
        /// request thread is kept in _GetMachinesThread.
        /// </summary>
        private void GetMachines()
        {
            SetBrowserWorkingState();

            if ((_GetMachinesThread != null) && (_GetMachinesThread.IsAlive))
            {
                _GetMachinesThread.Abort();
                _GetMachinesThread.Join();
            }
            _GetMachinesThread = new System.Threading.Thread(delegate() { browserManager.GetMachinesList(_UserInfo); });
            _GetMachinesThread.Start();
        }

        /// <summary>
        /// Runs when the combo box selection changes and is also called directly by UpdateMachines.
        /// A valid selection repoints _UserInfo at that machine and browses its root.
        /// </summary>
        private void MachineSelectionChanged(object senders, EventArgs args)
        {
            try
            {
                string selectedUID = MachinesCBox.SelectedValue.ToString();
                // Only a 32-character value is taken as a machine GUID; any other length just
                // returns the page to idle without fetching.
                if (selectedUID.Length == 32)
                {
                    try
                    {
                        _machinesList.TryGetValue(selectedUID, out _CurrentMachine);
                    }
                    catch (Exception) { }

                    // GUID and flags go into _UserInfo before the fetch so the request targets the
                    // new machine. The cache is cleared because its keys are path hashes only, so
                    // the same path on two machines would share one entry.
                    SetBrowserWorkingState();
                    _UserInfo.GUID = selectedUID;
                    _UserInfo.MachineFlags = _CurrentMachine.MachineFlags;
                    _BrowserCache.Clear();
                    // An empty path browses the machine's top level; AddItemstoList uses this
                    // empty path to spot the cold-storage root.
                    FetchViewFiles("");
                }
                else
                {
                    SetBrowserIdleState();
                }

            }
            catch (Exception) { SetBrowserIdleState(); }
        }



        #endregion






        /// <summary>
        /// Runs on the UI thread via PopulateFilesListView. args holds the file ArrayList, the
        /// folder path and the cold-storage flag, in that order.
        /// </summary>
        private void ListFilesInView(object[] args)
        {
            ArrayList files = (ArrayList)args[0];
            string sPath = (string)args[1];
            bool bIsColdStorage = (bool)args[2];

            // The old rows are cleared even when the new listing is empty, so an empty folder
            // shows no leftovers.
            this.myListView1.Items.Clear();

            if (files.Count > 0)
            {
                // Only non-empty listings are cached, so an empty folder is requested from the
                // server again on every visit. The full list, deleted entries included, is stored;
                // AddItemstoList filters deleted entries later, so toggling "show deleted" can
                // redraw from the cache.
                ulong ulHash = HashGenerator.uComputeHashForString(sPath);

                try
                {
                    CacheItems item = new CacheItems();
                    item.FolderPath = sPath;
                    item.files = files;
                    // The indexer overwrites any existing entry for the same path hash instead of
                    // throwing on a duplicate key.
                    _BrowserCache[ulHash] = item;
                }
                catch (Exception)
                { }

                // BeginUpdate and EndUpdate hold repainting until every row is added.
                this.myListView1.BeginUpdate();
                foreach (Files f in files)
                {

                    AddItemstoList(f, sPath);
                }
                this.myListView1.EndUpdate();
                // Defaults to column 0 ascending only when no sort was chosen, so a user's sort
                // choice carries over from folder to folder.
                if (this.sorting == SortOrder.None)
                {
                    this.sorting = SortOrder.Ascending;
                }
                if (sortColumn == -1)
                {
                    sortColumn = 0;
                }

                this.ForceSort(sortColumn, sorting);

            }

            // The current path and cold-storage flag are updated even for an empty listing, so
            // refresh, retry and the show-deleted toggle reload the folder just shown.
            _sCurrentParentPath = sPath;
            _bIsColdStorageCurrentPath = bIsColdStorage;
            SetBrowserIdleState();

            if (files.Count > 0)
            {
                this.lblNoItems.Visible = false;
            }
            else
            {
                this.lblNoItems.Visible = true;
            }
            // The path box and navigation buttons are refreshed only after _sCurrentParentPath
            // holds the new folder.
            this.txtPath = _sCurrentParentPath;
            makeNavButtons();

            // The first listing after sign-in leaves the sign-in page; a listing that arrives later
            // does not pull the user away from another page.
            if (_CurrentPage == Pages.PageAuth)
            {
                GotoPage(Pages.PageBrowse);

            }

        }


        /// <summary>
        /// Can be called from the worker thread in ThreadGetFiles. The three values are packed into
        /// one array and wrapped again, so BeginInvoke passes that array as ListFilesInView's
        /// single argument rather than spreading it into three. The call returns without waiting
        /// for the list to be drawn.
        /// </summary>
        void PopulateFilesListView(ArrayList files, string sPath, bool bIsColdStorage)
        {
            object[] arg = new object[3];
            arg[0] = files;
            arg[1] = sPath;
            arg[2] = bIsColdStorage;
            UpdateFilesListDel del = new UpdateFilesListDel(ListFilesInView);
            this.BeginInvoke(del, new object[] { arg });
        }

        /// <summary>
        /// Runs on the UI thread with the machines found for the account. An empty list sends the
        /// user back to the sign-in page, turns its back button into a "later" button that closes
        /// restore (Tag 1), shows a message and leaves the combo box untouched.
        /// </summary>
        private void UpdateMachines(List<MachineItem> Machines)
        {
            if (Machines.Count == 0)
            {

                btnAuthBack.Image = (Image)(GHelper.GetResourceObject("CANCEL_UI_BUTTON"));
                btnAuthBack.Text = GHelper.GetResourceString("ID_LATER", true);

                RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("ID_LATER", true));

                btnAuthBack.Tag = 1; // close restore
                SetAuthIdleState();
                GotoPage(Pages.PageAuth);
                GHelper.GMessageBox(GHelper.GetResourceString("ERR_NO_MACHINES", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return;
            }
            MachinesCBox.SelectedValueChanged -= new EventHandler(MachineSelectionChanged);
            MachinesCBox.DataSource = Machines;
            MachinesCBox.DisplayMember = "MachineName";
            MachinesCBox.ValueMember = "MachineGUID";
            MachinesCBox.SelectedValueChanged += new EventHandler(MachineSelectionChanged);

            // Reselects the machine used before, comparing GUIDs case-insensitively; if none
            // matches, the combo box keeps the selection the binding gave it.
            if (!String.IsNullOrEmpty(_UserInfo.GUID))
            {
                foreach (object o in MachinesCBox.Items)
                {
                    MachineItem m = (MachineItem)o;
                    if (String.Compare(_UserInfo.GUID, m.MachineGUID, true) == 0)
                    {
                        MachinesCBox.SelectedItem = o;
                        break;
                    }
                }
            }
            else
            {
                // With no earlier GUID the first machine is chosen; Items[0] exists because an
                // empty list returned above.
                MachinesCBox.SelectedItem = MachinesCBox.Items[0];
            }
            // The lookup dictionary is rebuilt before MachineSelectionChanged runs, since that
            // method reads it. A duplicate GUID makes Add throw; the catch skips it, so the first
            // machine with that GUID is kept.
            _machinesList.Clear();

            foreach (MachineItem m in Machines)
            {
                try
                {
                    _machinesList.Add(m.MachineGUID, m);
                }
                catch { }
            }
            // Called directly because the handler was detached, so a selection made above would
            // not have fired it; this makes one fetch happen for the chosen machine.
            MachineSelectionChanged(this, null);

        }

        /// <summary>
        /// Runs on the UI thread via PopulateMachinesError. Session and authentication failures, an
        /// expired account and a suspended account or user each show their own message and return
        /// to sign-in. Any other code offers a retry.
        /// </summary>
        private void ListMachinesErrorHandler(DalvoniaErrorCodes code)
        {
            SetBrowserIdleState();

            switch (code)
            {
                case DalvoniaErrorCodes.InvalidSession:
                case DalvoniaErrorCodes.AuthenticationError:
                case DalvoniaErrorCodes.MachineGUIDNotSent:
                    GHelper.GMessageBox(GHelper.GetResourceString("ERR_ONLINE_AUTHENTICATION", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;

                case DalvoniaErrorCodes.AccountExpired:
                    GHelper.GMessageBox(GHelper.GetResourceString("ERR_ONLINE_ACCOUNT_EXPIRED", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;

                case DalvoniaErrorCodes.AccountSuspended:
                case DalvoniaErrorCodes.UserSuspended:
                    GHelper.GMessageBox(GHelper.GetResourceString("ERR_ONLINE_ACCOUNT_SUSPENDED", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;

                default:
                    if (DialogResult.Retry == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.RetryCancel, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1))
                    {
                        // A retry repeats the step that failed: on the browse page the machine
                        // list is reloaded; elsewhere sign-in is run again.
                        if (_CurrentPage == Pages.PageBrowse)
                        {
                            GetMachines();
                        }
                        else
                        {
                            AuthenticateUser();
                        }
                    }
                    else
                    {
                        SetAuthIdleState();
                        GotoPage(Pages.PageAuth);
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles any listing error the same way. A retry reloads the last shown folder with
        /// bForceRefresh set, so the cache is skipped; cancel closes the whole form.
        /// </summary>
        private void ListFilesErrorHandler(DalvoniaErrorCodes code)
        {
            SetBrowserIdleState();

            if (DialogResult.Retry == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.RetryCancel, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1))
            {
                FetchViewFiles(_sCurrentParentPath, _bIsColdStorageCurrentPath, true);
            }
            else
            {
                Close();
            }

        }


        /// <summary>
        /// ListFilesError, PopulateMachinesError and PopulateMachineListView each queue their
        /// handler on the UI thread with BeginInvoke and return without waiting, so they can be
        /// called from a worker thread.
        /// </summary>
        private void ListFilesError(DalvoniaErrorCodes code)
        {
            ListFilesErrorDelegate del = new ListFilesErrorDelegate(this.ListFilesErrorHandler);
            this.BeginInvoke(del, new object[] { code });
        }

        private void PopulateMachinesError(DalvoniaErrorCodes code)
        {
            LisMachinesErrorDelegate del = new LisMachinesErrorDelegate(this.ListMachinesErrorHandler);
            this.BeginInvoke(del, new object[] { code });
        }
        private void PopulateMachineListView(List<MachineItem> Machines)
        {
            UpdateMachinesListDel del = new UpdateMachinesListDel(this.UpdateMachines);
            this.BeginInvoke(del, new object[] { Machines });
        }

        /// <summary>
        /// Runs on the fetch thread started by FetchViewFiles. Trailing slashes and backslashes are
        /// trimmed first, so "Docs/", "Docs\" and "Docs" hash to the same cache key.
        /// </summary>
        private void ThreadGetFiles(string PathtoBrowse, bool bForceRefresh, bool bIsColdStorage)
        {
            PathtoBrowse = PathtoBrowse.TrimEnd(new char[] { '/', '\\' });

            ulong ulHash = HashGenerator.uComputeHashForString(PathtoBrowse);
            try
            {
                try
                {
                    // A cache hit with bForceRefresh false redraws from memory through
                    // PopulateFilesListView; a miss or a forced refresh asks browserManager for
                    // the listing.
                    if (!bForceRefresh && _BrowserCache.ContainsKey(ulHash))
                    {
                        CacheItems item = _BrowserCache[ulHash];
                        if (item != null)
                        {
                            PopulateFilesListView(item.files, PathtoBrowse, bIsColdStorage);
                        }
                    }
                    else
                    {
                        browserManager.GetFilesToView(_UserInfo, PathtoBrowse, bIsColdStorage);
                    }
                }
                catch (Exception)
                {
                    // If reading the cache throws, the listing is requested from the server
                    // instead; an exception from that request is swallowed by the outer catch.
                    browserManager.GetFilesToView(_UserInfo, PathtoBrowse, bIsColdStorage);

                }
            }
            catch
            { }
        }

        /// <summary>
        /// Puts the page into its busy state. Called off the UI thread, it re-runs itself through
        /// Invoke, which blocks the caller until the controls have been updated.
        /// </summary>
        private void SetBrowserWorkingState()
        {
            if (this.InvokeRequired)
            {
                _delSetBrowseWork = new SetBrowserWorkingStateDelegate(SetBrowserWorkingState);
                this.Invoke(_delSetBrowseWork);
                return;
            }
            btnRestoreViewNext.Enabled = false;
            lblNoItems.Visible = false;

            MachinesCBox.Enabled = false;
            panelNavServer.Enabled = false;
            btnRefresh.Enabled = false;
            pnlSettingsLoader.Visible = true;

            btnSignInDiff.Enabled = false;
            btnSignInDiff.BackColor = _ColorButtonDisabled;

            lnkSelectAll.Enabled = false;
            lnkClearAll.Enabled = false;
        }




        /// <summary>
        /// Reverses SetBrowserWorkingState, also through a blocking Invoke when needed. lblNoItems
        /// is left alone here; ListFilesInView sets it from the listing.
        /// </summary>
        private void SetBrowserIdleState()
        {

            if (this.InvokeRequired)
            {
                _delSetBrowseIdel = new SetBrowseIdleStateDelegate(SetBrowserIdleState);
                this.Invoke(_delSetBrowseIdel);
                return;
            }

            btnRestoreViewNext.Enabled = true;

            MachinesCBox.Enabled = true;
            panelNavServer.Enabled = true;
            btnRefresh.Enabled = true;
            pnlSettingsLoader.Visible = false;

            btnSignInDiff.Enabled = true;
            btnSignInDiff.BackColor = _ColorButtonBlue;

            lnkSelectAll.Enabled = true;
            lnkClearAll.Enabled = true;
        }

        /// <summary>
        /// Starts a folder listing. On the browse page with rows checked, the user must confirm,
        /// since the new listing clears the list and its checks. "No" restores the idle state
        /// because callers such as MachineSelectionChanged set the busy state before calling.
        /// </summary>
        private void FetchViewFiles(string PathtoBrowse, bool bIsColdStorage = false, bool bForceRefresh = false)
        {
            if (IsAnyItemCheckedInView() && this._CurrentPage == Pages.PageBrowse)
            {
                if (DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RETORE_VIEW_CHECKED_WARNING", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
                {
                    SetBrowserIdleState();
                    return;
                }
            }
            // While a fetch thread is still alive the new request is dropped and the page stays as
            // it is; there is no queue.
            if (_FetchFilesthread == null || !_FetchFilesthread.IsAlive)
            {
                _FetchFilesthread = new Thread(delegate() { ThreadGetFiles(PathtoBrowse, bForceRefresh, bIsColdStorage); });

                _FetchFilesthread.Start();
                // The busy state is set only after the thread starts, and only when a fetch was
                // actually begun.
                SetBrowserWorkingState();
            }
        }

        /// <summary>
        /// Returns true at the first checked row. The foreach cast assumes every row is a
        /// MyListViewItem.
        /// </summary>
        private bool IsAnyItemCheckedInView()
        {
            foreach (MyListViewItem item in myListView1.Items)
            {
                if (item.CheckState == CheckState.Checked)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Double-clicking a folder opens it with its own cold-storage flag; double-clicking a file
        /// does nothing.
        /// </summary>
        private void listView1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            try
            {
                if (myListView1.SelectedItem != null && myListView1.SelectedItem.IsFolder)
                {
                    FetchViewFiles(myListView1.SelectedItem.ItemPath, myListView1.SelectedItem.IsColdStorage);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Turns one Files entry into a list row. Deleted entries are skipped unless "show deleted"
        /// is on. Any exception drops just that row, so one bad entry does not stop the listing.
        /// </summary>
        private void AddItemstoList(object Info, string PATH)
        {
            MyListViewItem item = new MyListViewItem();
            try
            {
                Files files = (Files)Info;

                if (_bShowDeleted == false && files.IsDeleted == true)
                {
                    return;
                }
                bool coldStorageRoot = false;
                // A cold-storage entry reached with an empty path is the cold-storage root. The
                // flag is written back onto the Files object before GetImageIndex runs, which
                // makes it choose icon 8.
                if (files.IsColdStorage == true && String.IsNullOrEmpty(PATH))
                {
                    coldStorageRoot = true;
                }

                if (coldStorageRoot)
                {
                    files.IsColdStorageRoot = true;
                }

                int imagIndex = GetImageIndex(files);

                // Folder rows get blank date, size and versions cells tagged "0", so every row has
                // the same four columns.
                if (!files.IsFile)
                {
                    ListViewItem.ListViewSubItem date = item.SubItems.Add("");
                    date.Tag = "0";
                    ListViewItem.ListViewSubItem size = item.SubItems.Add("");
                    size.Tag = "0";
                    ListViewItem.ListViewSubItem version = item.SubItems.Add("");
                    version.Tag = "0";
                }
                else
                {
                    string sModifiedDate = string.Empty;

                    if (files.ModificationDate > DateTime.MinValue)
                    {
                        Settings sett = Settings.GetInstance();
                        // A missing setting converts to 0. A value that is not a number throws,
                        // and the catch below then drops the row.
                        int iClientEdition = Convert.ToInt32((string)sett.GetValue("AppConfig:EditionMode", Settings.SettingsType.Local));
                        int iClientHourse = files.ModificationDate.Hour;
                        string amOrPM = GHelper.GetResourceString("AM", true);

                        // Converts to a 12-hour clock: hour 0 becomes 12 AM, hour 12 becomes 12 %
                        // 12 = 0 and so 12 PM, and hour 13 becomes 1 PM.
                        if (iClientHourse == 0)
                        {
                            iClientHourse = 12;
                        }
                        else if (iClientHourse >= 12)
                        {
                            iClientHourse %= 12;
                            amOrPM = GHelper.GetResourceString("PM", true);
                            
                            if (iClientHourse == 0)
                            {
                                iClientHourse = 12;
                            }
                        }

                        int iClientDay = files.ModificationDate.Day;
                        // Day, month, hour, minute and second are padded to two digits, so 7
                        // minutes shows as "07".
                        string sClientDay = (iClientDay < 10) ? string.Format("0{0}", iClientDay) : string.Format("{0}", iClientDay);

                        int iClientMonth = files.ModificationDate.Month;
                        string sClientMonth = (iClientMonth < 10) ? string.Format("0{0}", iClientMonth) : string.Format("{0}", iClientMonth);
                        string sClientYear = string.Format("{0}", files.ModificationDate.Year);
                        string sClientHourse = (iClientHourse < 10) ? string.Format("0{0}", iClientHourse) : string.Format("{0}", iClientHourse);
                        string sClientMinutes = (files.ModificationDate.Minute < 10) ? string.Format("0{0}", files.ModificationDate.Minute) : string.Format("{0}", files.ModificationDate.Minute);
                        string sClientSeconds = (files.ModificationDate.Second < 10) ? string.Format("0{0}", files.ModificationDate.Second) : string.Format("{0}", files.ModificationDate.Second);

                        // Edition 0 shows month/day/year hh:mm:ss followed by AM or PM. Any other
                        // edition shows year/month/day, then AM or PM, then hh:mm:ss.
                        if (iClientEdition == 0)
                        {
                            sModifiedDate = string.Format("{0}/{1}/{2} {3}:{4}:{5} {6}",
                                                sClientMonth, sClientDay, sClientYear, sClientHourse,
                                                sClientMinutes, sClientSeconds, amOrPM);
                        }
                        else
                        {
                            sModifiedDate = string.Format("{0}/{1}/{2} {3} {4}:{5}:{6}",
                                                sClientYear, sClientMonth, sClientDay, amOrPM,
                                                sClientHourse, sClientMinutes, sClientSeconds);
                        }
                    }
                    else
                    {
                        sModifiedDate = "";
                    }

                    ListViewItem.ListViewSubItem date = item.SubItems.Add(sModifiedDate);

                    if (files.ModificationDate > DateTime.MinValue)
                    {
                        // The tag holds the UTC file time as a string, or an empty string when the
                        // entry has no date.
                        date.Tag = files.ModificationDate.ToFileTimeUtc().ToString();
                    }
                    else
                    {
                        date.Tag = "";
                    }

                    // A negative size shows the localized "not available" text, while the tag
                    // always keeps the raw size.
                    ListViewItem.ListViewSubItem size = item.SubItems.Add((files.Size >= 0) ? GHelper.SizeFormat(files.Size) : GHelper.GetResourceString("IDS_NOT_AVAILABLE", true));
                    size.Tag = files.Size.ToString();
                    item.SubItems.Add(GHelper.GetResourceString("IDS_SHOW_VERSIONS", true));
                    item.SubItems[3].ForeColor = SystemColors.Highlight;
                    // Turning off item style lets the versions cell keep its highlight color. It
                    // also means the gray set for deleted rows colors only the name cell of a file
                    // row.
                    item.UseItemStyleForSubItems = false;
                }

                // Special folders show localized names, checked in this order. An entry named
                // exactly "Cold Storage" also gets a localized label; all others show files.Text.
                if (files.IsDesktop)
                {
                    item.Text = GHelper.GetResourceString("DESKTOP", true);
                }
                else if (files.IsDocuments)
                {
                    item.Text = GHelper.GetResourceString("DOCUMENTS", true);
                }
                else if (files.IsMusic)
                {
                    item.Text = GHelper.GetResourceString("MUSIC", true);
                }
                else if (files.IsPhotos)
                {
                    item.Text = GHelper.GetResourceString("PHOTOS", true);
                }
                else if (files.IsVideos)
                {
                    item.Text = GHelper.GetResourceString("VIDEOS", true);
                }
                else if (files.IsNetwork)
                {
                    item.Text = GHelper.GetResourceString("NETWORK", true);
                }
                else if (files.Name.CompareTo("Cold Storage") == 0)
                {
                    item.Text = GHelper.GetResourceString("COLD_STORAGE", true);

                }
                else
                {
                    item.Text = files.Text;
                }

                item.Tag = item.Text;
                item.Name = files.Name;
                item.ImageIndex = imagIndex;
                item.CheckState = CheckState.Unchecked;
                item.ItemPath = files.FilePath;
                item.IsFolder = !files.IsFile;
                // A row counts as special if it is one of the special folders or the cold-storage
                // root.
                item.IsSpecial = (files.IsDesktop || files.IsDocuments || files.IsMusic || files.IsPhotos || files.IsVideos || files.IsNetwork) || coldStorageRoot;
                item.IsColdStorage = files.IsColdStorage;
                item.IsColdStorageRoot = coldStorageRoot;

                if (files.IsDeleted)
                {
                    item.ForeColor = Color.Gray;
                }

                AddItem(item);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Re-lists the current folder without forcing a refresh, so a cached listing is redrawn
        /// with deleted entries shown or hidden. The checked-items prompt in FetchViewFiles can
        /// still cancel it.
        /// </summary>
        private void ckbShowDeleted_CheckedChanged(object sender, EventArgs e)
        {
            if (ckbShowDeleted.CheckState == CheckState.Checked)
            {
                _bShowDeleted = true;
            }
            else
            {
                _bShowDeleted = false;
            }
            FetchViewFiles(_sCurrentParentPath, _bIsColdStorageCurrentPath);
        }


        /// <summary>
        /// The order of these checks sets priority: a folder flagged as desktop gets 2 even if
        /// other flags are set. Each index points into the ImageList built in
        /// InitializeBrowserViewPanel, and 8 is also returned if reading a flag throws.
        /// </summary>
        private int GetImageIndex(Files file)
        {
            try
            {
                if (file.IsDesktop)
                {
                    return 2;
                }
                else if (file.IsDocuments)
                {
                    return 3;
                }

                else if (file.IsPhotos)
                {
                    return 4;
                }
                else if (file.IsVideos)
                {
                    return 5;
                }
                else if (file.IsMusic)
                {
                    return 6;
                }
                else if (file.IsNetwork)
                {
                    return 7;
                }
                else if (file.IsColdStorageRoot)
                {
                    return 8;
                }
                else if (file.IsFile)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception)
            {
                return 8;
            }
        }

        private void myListView1_Scroll(object sender, ScrollEventArgs e)
        {
            try
            {
                // Reacts only to the listed scroll event types. The wait flag stops a second fetch
                // while one is pending, and it is cleared here only when the end of the list is
                // not reached.
                if (e.Type == ScrollEventType.EndScroll || e.Type == ScrollEventType.SmallDecrement || e.Type == (ScrollEventType)40 || e.Type == (ScrollEventType)35)
                {
                    if (!wait)
                    {
                        wait = true;
                        int cliHeight;
                        int cliWidth;
                        int lastVisibeItemIndex = 0;

                        cliHeight = myListView1.ClientRectangle.Height;
                        cliWidth = myListView1.ClientRectangle.Width;

                        // Finds the first row whose bottom, plus one more row height, passes the
                        // client height; in Details view the width test always passes. If no row
                        // matches, the index stays 0.
                        for (int i = 0; i < myListView1.Items.Count; i++)
                        {
                            if (myListView1.Items[i].Bounds.Y + 2 * myListView1.Items[i].Bounds.Height > cliHeight)
                            {
                                if (myListView1.Items[i].Bounds.X + 2 * myListView1.Items[i].Bounds.Width > cliWidth || myListView1.View == View.Details)
                                {
                                    lastVisibeItemIndex = i;
                                    break;
                                }
                            }
                        }


                        // Reaching the last row loads more of the current folder when NextMarker
                        // is set. A one-row list counts as the end (0 equals 1 − 1), while an
                        // empty list gives −1 and only clears wait.
                        if (lastVisibeItemIndex == myListView1.Items.Count - 1)
                        {
                            if (NextMarker != "")
                            {
                                SetBrowserWorkingState();
                                FetchViewFiles(VisitedDirs[CurrentIndex].ToString());
                            }
                        }
                        else
                        {
                            wait = false;
                        }
                    }
                }

            }
            catch (Exception)
            { }

        }

        /// <summary>
        /// ManualCheck is set only while each single row's Checked value is changed, once per row.
        /// </summary>
        private void lnkSelectAll_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            for (int i = 0; i < myListView1.Items.Count; i++)
            {
                ManualCheck = true;
                myListView1.Items[i].Checked = true;
                ManualCheck = false;
            }
        }

        /// <summary>
        /// Same pattern as select all, clearing every row's check with ManualCheck raised around
        /// each change.
        /// </summary>
        private void lnkClearAll_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            for (int i = 0; i < myListView1.Items.Count; i++)
            {
                ManualCheck = true;
                myListView1.Items[i].Checked = false;
                ManualCheck = false;
            }
        }

    }
}
