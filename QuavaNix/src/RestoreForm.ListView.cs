/*
 * Drives the restore browser's file list: mouse handlers turn hover and clicks into checkbox
 * toggles, folder navigation or a version-history dialog, and breadcrumb links rebuild the path
 * bar and navigate through FetchViewFiles. Column sorting runs on a worker thread that reaches the
 * list view only through Invoke-based helpers, which also let other threads add items and read
 * check counts. The Next button checks the selection, the encryption password, cold-storage mixing
 * and migration before moving to the options page. A two-phase loop sends restore start and stop
 * status reports until each succeeds. A verification pass sorts restore-list items into downloads,
 * missing files, local hybrid copies and items the user must decide on in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DalvoniaListViewLib;
using Dalvonia.CommonTypes;
using QuavaNix;
using LanreNor;
using QuavaNix.BrowserManage;
using GenieLog;
namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        #region Manage Items In List View

        #region Event Methods

        /// <summary>
        /// Runs on every move over the list and walks all items, so every row's cursor and
        /// underline state is updated, not just the hovered row. The zones in each row are: left of
        /// the item's position (past x=3) is the checkbox, up to column 0's right edge is the name,
        /// and a band starting at column 3's left edge is the version-history cell. Folders react
        /// only to the name and files only to the version cell.
        /// </summary>
        private void myListView1_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // Once one row sets the hand cursor, later rows in the same pass must not reset it
                // to Default. Without this flag, an item listed after the hovered one would undo
                // the hand cursor.
                bool bHandCursorSet = false;
                foreach (MyListViewItem item in myListView1.Items)
                {
                    if (item.Bounds.Contains(e.Location))
                    {
                        // Checkbox zone: any hover underline on the folder name is cleared,
                        // because the pointer has left the name.
                        if (e.X < item.Position.X && e.X > 3)
                        {
                            if (!bHandCursorSet) Cursor = Cursors.Default;
                            if (item.IsFolder)
                            {
                                GHelper.GetFont();
                                // simulate font hoover for checkbox turn off
                                Font f = item.Font;
                                if (f.Underline)
                                    item.Font = new Font(f.Name, f.Size, FontStyle.Regular, f.Unit);
                            }
                        }
                        else if (e.X < item.Bounds.Left + myListView1.Columns[0].Width)
                        {
                            if (item.IsFolder)
                            {
                                bHandCursorSet = true;
                                Cursor = Cursors.Hand;
                                GHelper.GetFont();
                                // simulate font hoover
                                Font f = item.Font;
                                if (!f.Underline)
                                    item.Font = new Font(f.Name, f.Size, FontStyle.Underline, f.Unit);
                            }
                        }
                        else
                        {
                            // Column 3's left edge is found by measuring back from the row's right
                            // edge by column 3's width. For example, a row ending at x=700 with a
                            // 120-wide column 3 gives col4Left 580.
                            int col4Left = item.Bounds.Right - myListView1.Columns[3].Width;
                            if (e.X < col4Left + myListView1.Columns[0].Width && e.X > col4Left) // col3 = version history
                            {
                                // Only files have version history, so folders get no hand cursor
                                // here.
                                if (!item.IsFolder)
                                {
                                    bHandCursorSet = true;
                                    Cursor = Cursors.Hand;
                                    GHelper.GetFont();
                                    // simulate font hoover
                                    Font f = item.SubItems[3].Font; // col3 = version history 
                                    if (!f.Underline)
                                        item.SubItems[3].Font = new Font(f.Name, f.Size, FontStyle.Underline, f.Unit); // col3 = version history
                                } 
                            }
                        }
                    }
                    else
                    {
                        // The pointer is outside this row, so any underline left from an earlier
                        // hover is removed: on the name for folders and on the version cell for
                        // files.
                        if (!bHandCursorSet) Cursor = Cursors.Default;
                        if (item.IsFolder)
                        {
                            GHelper.GetFont();
                            // simulate font hoover for checkbox turn off
                            Font f = item.Font;
                            if (f.Underline)
                                item.Font = new Font(f.Name, f.Size, FontStyle.Regular, f.Unit);
                        }
                        else
                        {
                            GHelper.GetFont();
                            // simulate font hoover for checkbox turn off
                            Font f = item.SubItems[3].Font;
                            if (f.Underline)
                                item.SubItems[3].Font = new Font(f.Name, f.Size, FontStyle.Regular, f.Unit);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the same zones as the hover handler. A click in the checkbox zone only syncs
        /// StateImageIndex with CheckState (Checked gives 1, anything else gives 0) and moves on. A
        /// click on a folder name opens that folder, and a click on a file's version cell opens the
        /// versions dialog. Any exception ends the handler silently.
        /// </summary>
        private void listView1_MouseClick(object sender, MouseEventArgs e)
        {
            try
            {
                ManualCheck = true;
                foreach (MyListViewItem item in myListView1.Items)
                {
                    if (item.Bounds.Contains(e.Location))
                    {
                        // In LargeIcon view the checkbox sits under the icon, 17 to 31 pixels
                        // below the item's position and within 13 pixels of its left. For example,
                        // an item at (40,100) takes checkbox clicks with y from 118 to 130 and x
                        // below 53.
                        if (myListView1.View == View.LargeIcon)
                        {
                            if (e.Y > item.Position.Y + 17 && e.Y < item.Position.Y + 31)
                            {
                                if (e.X < item.Position.X + 13)
                                {
                                    switch (item.CheckState)
                                    {
                                        case CheckState.Checked:
                                            item.StateImageIndex = 1;
                                            break;
                                        default:
                                            item.StateImageIndex = 0;
                                            break;
                                    }
                                    // continue skips the navigation checks, so a checkbox click
                                    // never also opens a folder.
                                    continue;
                                }
                            }
                            // Outside the checkbox zone, a click within column 0's width of the
                            // row's left edge opens a folder; files clicked there do nothing.
                            if (e.X < item.Bounds.Left + myListView1.Columns[0].Width)
                            {
                                if (item.IsFolder)
                                    FetchViewFiles(item.ItemPath, item.IsColdStorage, false);
                            }
                        }
                        else
                        {
                            // In Details view the checkbox lies between x=3 and the item's
                            // position, as in the hover handler.
                            if (e.X < item.Position.X && e.X > 3)
                            {
                                switch (item.CheckState)
                                {
                                    case CheckState.Checked:
                                        item.StateImageIndex = 1;
                                        break;
                                    default:
                                        item.StateImageIndex = 0;
                                        break;
                                }
                                continue;
                            }
                            if (e.X < item.Bounds.Left + myListView1.Columns[0].Width)
                            {
                                if (item.IsFolder)
                                    FetchViewFiles(item.ItemPath, item.IsColdStorage, false);
                            }
                            else
                            {
                                int col4Left = item.Bounds.Right - myListView1.Columns[3].Width;
                                // This band runs from col4Left to the row's right edge.
                                if (e.X > col4Left && e.X < col4Left + myListView1.Columns[3].Width)  // col3 =version history
                                {
                                    if (!item.IsFolder)
                                    {
                                        try
                                        {
                                            QuavaNix.Restore.Versions vers = new QuavaNix.Restore.Versions(_UserInfo, item.ItemPath, item.IsColdStorage);
                                            vers.StartPosition = FormStartPosition.CenterParent;
                                            // On OK the chosen file and version are stored and the
                                            // Next handler is called directly. IsVersionRestore
                                            // lets it pass its "no files selected" check even when
                                            // nothing is checked.
                                            if (vers.ShowDialog() == DialogResult.OK)
                                            {
                                                IsVersionRestore = true;
                                                _fileVersion = new FileVersion();
                                                _fileVersion.SelectedFile = item.ItemPath;
                                                _fileVersion.VersionNumber = vers.SelectedVersion;
                                                btnRestoreViewNext_Click(this, null);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            CoreStaticMembers.ologger.LogException(ex.Message, ex);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Cross Thread Invokes

        /// <summary>
        /// Marshals to the control's thread with a blocking Invoke. Only that path also calls
        /// Refresh; the direct path just sets Visible.
        /// </summary>
        public void setImageVisibilty(Control Control, bool bVisible)
        {
            if (Control.InvokeRequired)
            {
                Control.Invoke(new MethodInvoker(delegate
                {
                    Control.Visible = bVisible;
                    Control.Refresh();
                }));

            }
            else
            {
                Control.Visible = bVisible;
            }
        }
        /// <summary>
        /// Re-calls itself on the UI thread through Invoke, which blocks the calling thread until
        /// the item is added. o must be a MyListViewItem.
        /// </summary>
        private void AddItem(object o)
        {
            if (myListView1.InvokeRequired)
            {
                AddItemCallback DLG = new AddItemCallback(AddItem);
                this.Invoke(DLG, new object[] { o });
                return;
            }
            myListView1.Items.Add((MyListViewItem)o);
        }

        /// <summary>
        /// Shares AddItemCallback because it has the same object-taking signature. o must be a
        /// boxed SortOrder.
        /// </summary>
        private void SetSorting(object o)
        {

            if (myListView1.InvokeRequired)
            {
                AddItemCallback DLG = new AddItemCallback(SetSorting);
                this.Invoke(DLG, new object[] { o });
                return;
            }
            SortOrder sortOrder = (SortOrder)o;
            myListView1.Sorting = sortOrder;
        }

        /// <summary>
        /// Returns the list's checked-item count, read on the UI thread and marshalled through
        /// Invoke when called from another thread.
        /// </summary>
        private int GetChechedItems(object LV)
        {
            if (myListView1.InvokeRequired)
            {
                getCurrentItemCallBack d = new getCurrentItemCallBack(GetChechedItems);
                return (int)this.Invoke(d, new object[] { LV });
            }
            else
            {
                return myListView1.CheckedItems.Count;
            }
        }

        /// <summary>
        /// Returns true as soon as one item is Indeterminate, and false for an empty list or when
        /// none is found. Like the other helpers, it runs on the UI thread through Invoke.
        /// </summary>
        private bool GetIndeterminedItems(int Itemscount)
        {
            if (myListView1.InvokeRequired)
            {
                getIndeterminedItemCallBack d = new getIndeterminedItemCallBack(GetIndeterminedItems);
                return (bool)this.Invoke(d, new object[] { Itemscount });
            }
            else
            {
                foreach (MyListViewItem li in myListView1.Items)
                {
                    if (li.CheckState == CheckState.Indeterminate)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// o must be a ListViewItemComparer; it is cast here without a check.
        /// </summary>
        private void SetItemSorter(Object o)
        {
            if (myListView1.InvokeRequired)
            {
                AddItemCallback DLG = new AddItemCallback(SetItemSorter);
                this.Invoke(DLG, new object[] { o });
                return;
            }
            ListViewItemComparer comparer = (ListViewItemComparer)o;
            myListView1.ListViewItemSorter = comparer;
        }

        /// <summary>
        /// Applies the same blocking Invoke pattern to a CheckBox's CheckState.
        /// </summary>
        public void setCheckboxState(CheckBox Control, CheckState state)
        {
            if (Control.InvokeRequired)
            {


                Control.Invoke(new MethodInvoker(delegate
                {
                    Control.CheckState = state;


                }));

            }
            else
            {
                Control.CheckState = state;


            }
        }


        #endregion

        #region Mis Methods

        private void btnLargeIcons_Click(object sender, EventArgs e)
        {
            myListView1.View = View.LargeIcon;
        }

        private void btnDetails_Click(object sender, EventArgs e)
        {
            myListView1.View = View.Details;
        }

        /// <summary>
        /// Columns 3 and up (version history) do not sort. The browser enters its working state
        /// here, and sort returns it to idle when it finishes.
        /// </summary>
        private void ListView1_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (e.Column >= 3)  // col3 = version history
                return;

            SetBrowserWorkingState();
            // Sorting runs on a worker thread. SetSorting, SetItemSorter and myListView1.Sort() run on
            // the UI thread through Invoke.
            Thread t = new Thread(new ParameterizedThreadStart(sort));
            t.Start(e);
        }

        /// <summary>
        /// Runs the same steps as sort, but for a given column and order and on the calling thread;
        /// each step still marshals through the helpers. The order is captured in sorting and in
        /// the comparer before Sorting is set back to None.
        /// </summary>
        void ForceSort(int column, SortOrder order)
        {
            SetSorting(order);
            sorting = myListView1.Sorting;
            myListView1.Sort();
            sortColumn = column;
            ListViewItemComparer comparer = new ListViewItemComparer(column, myListView1.Sorting);
            SetItemSorter(comparer);
            SetSorting(SortOrder.None);
        }
       
        /// <summary>
        /// Toggle rule: a new column starts Ascending, and the same column flips between Ascending
        /// and Descending. For example, clicking column 1 three times gives Ascending, Descending,
        /// Ascending, and a following click on column 2 gives Ascending again. The sorting field
        /// keeps the last order, because the list's own Sorting is reset to None at the end.
        /// </summary>
        void sort(object o)
        {
            try
            {
                ColumnClickEventArgs e = (ColumnClickEventArgs)o;
                if (e.Column != sortColumn)
                {
                    sortColumn = e.Column;
                    SetSorting(SortOrder.Ascending);
                    sorting = myListView1.Sorting;
                }
                else
                {
                    if (sorting == SortOrder.Ascending)
                    {
                        SetSorting(SortOrder.Descending);
                        sorting = myListView1.Sorting;
                    }
                    else
                    {
                        SetSorting(SortOrder.Ascending);
                        sorting = myListView1.Sorting;
                    }
                }

                // Sort runs on the UI thread; afterwards the comparer holds this column and order
                // as the list's sorter.
                this.Invoke(new MethodInvoker(myListView1.Sort));
                ListViewItemComparer comparer = new ListViewItemComparer(e.Column, myListView1.Sorting);
                SetItemSorter(comparer);
                SetSorting(SortOrder.None);

                SetBrowserIdleState();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception sorting the file list", ex);
                // Returning to idle is skipped when the form is closing or already disposed.
                if (!_bFormClosing && !IsDisposed)
                    SetBrowserIdleState();
            }
        }

        #endregion

        #region Nav Buttons

        /// <summary>
        /// Goes up one level by cutting the last '/' segment: "A/B/C" becomes "A/B", and "A" with
        /// no slash becomes the empty root path. The cold-storage flag is kept below the root and
        /// is always false at the root.
        /// </summary>
        private void btnUP_Click(object sender, EventArgs e)
        {
            string tmpPath = string.Empty;
            int idx = _sCurrentParentPath.LastIndexOf('/');
            if (idx != -1)
            {
                tmpPath = _sCurrentParentPath.Remove(_sCurrentParentPath.LastIndexOf('/'));
            }
            SetBrowserWorkingState();
            FetchViewFiles(tmpPath, (!string.IsNullOrEmpty(tmpPath) && _bIsColdStorageCurrentPath), false);
        }

        /// <summary>
        /// Gate before the options page; nothing happens when no machine is selected. The steps run
        /// in this order: selection (or version restore), a password for encrypted machines, the
        /// cold-storage mix check at the root, and the migration dialog in restore-and-continue
        /// mode. Any failing step either returns or clears canProceed.
        /// </summary>
        private void btnRestoreViewNext_Click(object sender, EventArgs e)
        {
            if (!IsAnyItemCheckedInView() && !IsVersionRestore)
            {
                GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERROR_NO_FILES_SELECTED", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                return;
            }

            if (_CurrentMachine != null)
            {
                if (_CurrentMachine.IsEncrypted)
                {
                    // Without the stored hash the password cannot be checked, so the step ends
                    // after logging.
                    if (string.IsNullOrEmpty(_CurrentMachine.EncPass))
                    {
                        CoreStaticMembers.ologger.LogToFile("Selected machine is encrypted yet password hash was not sent", LogActionStatus.Error, LogActionType.Critical);
                        return;
                    }

                    PasswordCheck pwdCheck = new PasswordCheck(_CurrentMachine.EncPass);
                    pwdCheck.ShowInTaskbar = false;
                    pwdCheck.StartPosition = FormStartPosition.CenterParent;
                    pwdCheck.ShowDialog();
                    // The verified password is kept on _UserInfo for the restore; a cancelled or
                    // wrong entry stops here.
                    if (pwdCheck.IsPasswordVerified())
                    {
                        _UserInfo.IsEncrypted = true;
                        _UserInfo.EncryptionPassword = pwdCheck.GetPassword();
                    }
                    else
                        return;
                }

                bool canProceed = true;
                // At the root, checking an item whose path starts with "Cold Storage" or "Storage"
                // together with any other checked item shows a notice and stops. For example,
                // "Cold Storage" alone proceeds, but "Cold Storage" plus one folder does not.
                if (string.IsNullOrEmpty(_sCurrentParentPath))
                {
                    bool csSelected = false;
                    int checkedCount = 0;
                    foreach (MyListViewItem item in _ThisForm.myListView1.Items)
                    {
                        if (item.CheckState == CheckState.Checked)
                        {
                            if (item.ItemPath.StartsWith("Cold Storage") || item.ItemPath.StartsWith("Storage"))
                                csSelected = true;
                            
                            checkedCount++;
                        }
                    }
                    if (csSelected && checkedCount > 1)
                    {
                        using (QuavaNix.ColdStorageNotification pwdCheck = new QuavaNix.ColdStorageNotification())
                        {
                            pwdCheck.StartPosition = FormStartPosition.CenterParent;
                            pwdCheck.ShowInTaskbar = false;
                            pwdCheck.ShowDialog();
                        }

                        canProceed = false;
                    }
                }

                // In restore-and-continue mode, the migration dialog decides whether to proceed,
                // unless the cold-storage check above has already stopped it.
                if (canProceed && _backupContinueOpts != null && _backupContinueOpts.IsRestoreAndContinue)
                {
                    // Only a Yes answer lets the restore continue.
                    MigrationInfo mgInfo = new MigrationInfo(_CurrentMachine.ComputerName);
                    mgInfo.StartPosition = FormStartPosition.CenterParent;
                    DialogResult res = mgInfo.ShowDialog();
                    canProceed = (res == DialogResult.Yes);
                }

                if (canProceed)
                {
                    GotoPage(Pages.PageOption);
                }
            }
        }

        /// <summary>
        /// Reloads the current folder, passing true as the last FetchViewFiles argument where
        /// navigation passes false.
        /// </summary>
        private void btnRefresh_Click(object sender, EventArgs e)
        {
            try
            {
                FetchViewFiles(_sCurrentParentPath, _bIsColdStorageCurrentPath, true);
            }
            catch (Exception)
            {

            }
        }

        #endregion

        /// <summary>
        /// The sender must be one of the labels that makeNavButtons registered in _navDic. txtPath
        /// holds the path that makeNavButtons reads. Matching ignores case and a trailing '/', so
        /// crumb "A/B/" against current "a/b" reloads the current folder.
        /// </summary>
        public void lnklbl_Click(object sender, EventArgs e)
        {
            string navTo = _navDic[(LinkLabel)sender];
            txtPath = navTo;
            // Clicking the current folder's breadcrumb (crumb paths end in '/') reloads it. Any
            // crumb but the root keeps the cold-storage flag, as btnUP_Click does.
            if (string.Compare(navTo.TrimEnd('/'), _sCurrentParentPath.TrimEnd('/'), true) == 0)
                FetchViewFiles(_sCurrentParentPath, _bIsColdStorageCurrentPath, false);
            else
                FetchViewFiles(navTo, !string.IsNullOrEmpty(navTo) && _bIsColdStorageCurrentPath, false);
        }

        private void panelNavServer_Click(object sender, EventArgs e)
        {
        }

        private void panelNavServer_Leave(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds the breadcrumb bar from txtPath, split on '/'. Index -1 adds the root icon, and
        /// every pass adds a separator image and a text link. Each control is mapped in _navDic to
        /// the path up to its node with a trailing '/', and empty segments add nothing. For
        /// example, "Cold Storage/Docs" gives crumbs for "", "Cold Storage/" (shown with the
        /// localized name) and "Cold Storage/Docs/".
        /// </summary>
        public void makeNavButtons()
        {
            panelNavServer.Visible = true;
            panelNavServer.Controls.Clear();
            panelNavServer.Width = 800;
            // _navDic is cleared together with the controls because both lnklbl_Click and the x
            // layout below read it.
            _navDic.Clear();

            string fullPath = txtPath;
            string[] Dirs = fullPath.Split(new char[] { '/' });
            for (int i = -1; i < Dirs.Length; i++)
            {
                if (i >= 0 && string.IsNullOrEmpty(Dirs[i]))
                    continue;

                // Each control's x is the sum of the widths of all controls added so far. Trace:
                // the root icon goes at x=1 (left becomes 16), the first separator at 16 and the
                // root text at 31. The next separator then sits at 32 plus the root text's width.
                int left = 0;
                foreach (LinkLabel lb in _navDic.Keys)
                    left += lb.Width;

                // Built from Dirs[0..i], so i=-1 yields the empty root path.
                string nodePath = "";
                for (int j = 0; j <= i; j++)
                    nodePath += Dirs[j] + '/';

                if (i == -1)
                {
                    // create root node
                    LinkLabel rootNav = new LinkLabel();
                    rootNav.AutoSize = false;
                    rootNav.Size = new System.Drawing.Size(16, 16);
                    rootNav.Click += new EventHandler(lnklbl_Click);
                    rootNav.Location = new Point(left = left + 1, 0);
                    Image imgRef = (Image)GHelper.GetResourceObject("BROWSER_ROOT_IMG");
                    rootNav.Image = imgRef;
                    left += 15;
                    rootNav.TabStop = false;
                    rootNav.LinkBehavior = LinkBehavior.HoverUnderline;
                    if (nodePath.CompareTo("Cold Storage") == 0)
                    {
                        nodePath = GHelper.GetResourceString("COLD_STORAGE", true);
                    }
                    _navDic.Add(rootNav, nodePath);
                    panelNavServer.Controls.Add(rootNav);
                }

                // ADD BREADCRUMB IMG
                LinkLabel breadcrumbNav = new LinkLabel();
                breadcrumbNav.AutoSize = false;
                breadcrumbNav.Size = new System.Drawing.Size(16, 16);
                breadcrumbNav.Click += new EventHandler(lnklbl_Click);
                breadcrumbNav.Location = new Point(left, 2);
                Image imgRef2 = (Image)GHelper.GetResourceObject("BROWSER_BREADCRUMB_NAV");
                breadcrumbNav.Image = imgRef2;
                breadcrumbNav.TabStop = false;
                _navDic.Add(breadcrumbNav, nodePath);
                panelNavServer.Controls.Add(breadcrumbNav);

                // ADD LinkLabel
                LinkLabel ll = new LinkLabel();
                if (i == -1)
                    ll.Text = GHelper.GetResourceString("BROWSER_BREADCRUMB_ROOT", true);
                else
                {
                    string txtNode = Dirs[i];
                    if (txtNode.CompareTo("Cold Storage") == 0)
                    {
                        txtNode = GHelper.GetResourceString("COLD_STORAGE", true);
                    }
                    ll.Text = txtNode;
                }

                ll.Click += new EventHandler(lnklbl_Click);
                ll.AutoSize = true;
                ll.LinkColor = _ColorButtonBlue;
                ll.ActiveLinkColor = _ColorBlueButtonHover;
                ll.Location = new Point(left + 15, 0);
                ll.TabStop = false;
                ll.LinkBehavior = LinkBehavior.HoverUnderline;
                _navDic.Add(ll, nodePath);
                panelNavServer.Controls.Add(ll);
                ll.BringToFront();
                // txtPath is cleared after each node. fullPath already holds the value, so the
                // loop is unaffected, but a later call without a new txtPath builds only the root.
                txtPath = "";
            }

            // With the width fixed at 800, the panel is placed at x = 820 - 800 = 20.
            panelNavServer.Location = new Point(820 - panelNavServer.Width, panelNavServer.Location.Y);
            pnlLeft.Visible = panelNavServer.Width > 800;
            pnlRight.Visible = false;
        }
	#endregion

        /// <summary>
        /// Reads Enabled from the sender but colours myListView1: white when enabled, red when
        /// disabled.
        /// </summary>
        void SetDisabledControlBackColor(Object sender, EventArgs e)
        {
            if (((MyListView)(sender)).Enabled == true)
            {
                this.myListView1.BackColor = System.Drawing.Color.White;
            }
            else
            {
                this.myListView1.BackColor = System.Drawing.Color.Red;
            }
        }	

        #region Status Report and State Handlers

        /// <summary>
        /// Counts successes in call order: the first marks the start report as sent and any later
        /// one the stop report. This matches ReportStatusThread, which sends the stop report only
        /// after the start flag is set.
        /// </summary>
        private void OnStatusReportSuccess(LanreNor.DalvoniaErrorCodes code)
        {
            if (code != DalvoniaErrorCodes.Success)
                return;

            if (!_startReportSent)
                _startReportSent = true;
            else
                _stopReportSent = true;
        }

        /// <summary>
        /// Failures change nothing, so the report loops keep retrying.
        /// </summary>
        private void OnStatusReportFailed(LanreNor.DalvoniaErrorCodes code)
        {
        }

        /// <summary>
        /// Loops in two phases. The start phase waits until the restore is on the progress or
        /// finish page, then sends STATUS_RESTORE_START. The stop phase polls _sendCompleteResponse
        /// and sends STATUS_RESTORE_SUCC. Each phase repeats every 5 seconds until
        /// OnStatusReportSuccess sets its flag or the form starts closing.
        /// </summary>
        private void ReportStatusThread()
        {
            StatusReport startStatus = null;
            StatusReport stopStatus = null;
            while (!_startReportSent && !_bFormClosing)
            {
                try
                {
                    if (_CurrentPage == Pages.PageProgress || _CurrentPage == Pages.PageFinish)
                    {
                        // Created once, so every retry sends the timestamp of the first attempt.
                        if (startStatus == null)
                            startStatus = new StatusReport() { Type = StatusReport.ReportType.STATUS_RESTORE_START, ReportDateUTC = DateTime.UtcNow };

                        MachineInfo mInfo = _restoreWorker.GetMachineInfo();
                        // Until machine info becomes available, the loop waits 5 seconds and retries.
                        if (mInfo == null) goto SleepStart;
                        // All three credentials are needed to load online settings. If any is
                        // empty, the loop waits and retries.
                        if (string.IsNullOrEmpty(mInfo.AccountEmail) || string.IsNullOrEmpty(mInfo.AccountPassWord) || string.IsNullOrEmpty(mInfo.MachineGUID)) goto SleepStart;

                        // Online settings are loaded, and a new handler is built and subscribed,
                        // on every attempt.
                        Settings HostSettings = Settings.GetInstance();
                        HostSettings.LoadOnlineSettings(mInfo.AccountEmail, mInfo.AccountPassWord, mInfo.MachineGUID, "", "", "");
                        StatusReportOnlineHandler statusHandler = new StatusReportOnlineHandler(HostSettings);
                        statusHandler.SetStatus(startStatus);
                        statusHandler.eventStatusReportComplete += new StatusReportOnlineHandler.StatusReportCompleteDelegate(OnStatusReportSuccess);
                        statusHandler.eventStatusReportError += new StatusReportOnlineHandler.StatusReportErrorDelegate(OnStatusReportFailed);
                        statusHandler.vSendOnlineHandlerRequest(mInfo);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception sending restore start report", ex);
                }

                SleepStart:
                if (!_startReportSent && !_bFormClosing)
                    Thread.Sleep(5000);
            }

            // The stop phase starts only after the start report is marked sent, and never if the
            // form is closing.
            while (!_stopReportSent && !_bFormClosing)
            {
                try
                {
                    // WaitOne(0) checks the signal without waiting, so the 5-second sleep below
                    // paces the polling.
                    if (_sendCompleteResponse.WaitOne(0))
                    {
                        // The count and size are captured when the report is first built; later
                        // changes to _stopReportCount or _stopReportSize are not sent.
                        if (stopStatus == null)
                            stopStatus = new StatusReport() { Type = StatusReport.ReportType.STATUS_RESTORE_SUCC, ReportDateUTC = DateTime.UtcNow, JobRunCount = _stopReportCount, JobRunSize = _stopReportSize };

                        MachineInfo mInfo = _restoreWorker.GetMachineInfo();
                        // As in the start phase, the loop waits and retries.
                        if (mInfo == null) goto SleepStop;
                        if (string.IsNullOrEmpty(mInfo.AccountEmail) || string.IsNullOrEmpty(mInfo.AccountPassWord) || string.IsNullOrEmpty(mInfo.MachineGUID)) goto SleepStop;

                        Settings HostSettings = Settings.GetInstance();
                        HostSettings.LoadOnlineSettings(mInfo.AccountEmail, mInfo.AccountPassWord, mInfo.MachineGUID, "", "", "");
                        StatusReportOnlineHandler statusHandler = new StatusReportOnlineHandler(HostSettings);
                        statusHandler.SetStatus(stopStatus);
                        statusHandler.eventStatusReportComplete += new StatusReportOnlineHandler.StatusReportCompleteDelegate(OnStatusReportSuccess);
                        statusHandler.eventStatusReportError += new StatusReportOnlineHandler.StatusReportErrorDelegate(OnStatusReportFailed);
                        statusHandler.vSendOnlineHandlerRequest(mInfo);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception sending restore stop report", ex);
                }

                SleepStop:
                if (!_stopReportSent && !_bFormClosing)
                    Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Checks every restore-list item before download and returns those that can't be
        /// downloaded as they are, keyed by list key, for PromptNonRestorableItems. Along the way,
        /// missing files and files served from a local hybrid copy are completed and put on the
        /// abort list, so no download starts for them. An abort returns an empty dictionary.
        /// </summary>
        private Dictionary<ulong, RestoreWorkers.NonRestorableItems> GetNonRestorableItems()
        {
            CoreStaticMembers.ologger.LogToFile("Verifying files download requirements");
            Dictionary<ulong, RestoreWorkers.NonRestorableItems> nonRestorableItems = new Dictionary<ulong, RestoreWorkers.NonRestorableItems>();
            List<ulong> restoreListKeys = _restoreWorker.GetRestoreListKeys();
            foreach (ulong key in restoreListKeys)
            {
                // Clearing the dictionary makes an aborted pass look like one with nothing to
                // prompt.
                if (IsAbort())
                {
                    nonRestorableItems.Clear();
                    break;
                }

                RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(key);
                // When an older cold-storage restore is being continued, finished items are only
                // logged and not verified again.
                if (ContinueOldCSRestore && _restoreWorker.IsItemRestoreFinished(key))
                    CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} has been restored", item.RestoreLocation));
                else
                {
                    RestoreWorkers.DownloadVerificationError verifyError;
                    // Verification runs under _lockVerify, and the possibly updated item is
                    // written back to the restore list whatever the result.
                    lock (_lockVerify)
                    {
                        verifyError = _restoreWorker.VerifyFileDownload(ref item, false);
                    }
                    _restoreWorker.AddOrUpdateItemInRestoreList(key, item, true);

                    if (verifyError != RestoreWorkers.DownloadVerificationError.NO_ERROR)
                    {
                        if (verifyError == RestoreWorkers.DownloadVerificationError.MISSING) // cold storage missing file
                        {
                            // A missing file that is not yet finished is first reported as
                            // FileNotFoundRemotely. In both cases it goes on the abort list, so no
                            // download is attempted.
                            if (!_restoreWorker.IsItemRestoreFinished(key))
                            {
                                DownloadComplete(DalvoniaErrorCodes.Success, key, RestoreErrors.FileNotFoundRemotely, false);
                                AddCSFileToAbortList(key);
                            }
                            else
                                AddCSFileToAbortList(key);
                        }
                        else
                        {
                            // Other errors, such as lack of disk space or storage, are collected
                            // for the user to decide on.
                            RestoreWorkers.NonRestorableItems nonItem = new RestoreWorkers.NonRestorableItems() { Item = item, ListKey = key, PreRestoreErr = verifyError };
                            nonRestorableItems.Add(key, nonItem);
                        }
                    }
                    else if (!_restoreWorker.IsItemRestoreFinished(key))
                    {
                        Settings Settings = Settings.GetInstance();
                        // A hybrid-backup copy replaces the download only when hybrid backup is
                        // on, a hybrid folder is set and this is not a version restore.
                        if (Settings._Configurations.EnbaleHybridBackup && !string.IsNullOrEmpty(Settings._Configurations.HybridBackupFolder) && !_restoreWorker.IsVersionRestore)
                        {
                            string pathHybrid = _restoreWorker.GetHybridPath(item);
                            if (File.Exists(pathHybrid))
                            {
                                FileInfo f = new FileInfo(pathHybrid);
                                // The local copy counts as current if its last write time is
                                // within 60 seconds of the item's ModDate, before or after. A copy
                                // 45 seconds apart qualifies; one 90 seconds apart does not.
                                if (Math.Abs((f.LastWriteTime - item.ModDate).TotalSeconds) <= 60)
                                {
                                    item.TempCacheLocation = pathHybrid;
                                    // DeleteAfterCopy is cleared because TempCacheLocation now
                                    // points at the hybrid backup file rather than a download.
                                    item.DeleteAfterCopy = false;

                                    #region Block Files Handling
                                    if (item.IsBlockFile || item.IsBlockSource)
                                    {
                                        // The delta repository path is the download cache folder,
                                        // then DeltaCache, then the list key, joined with AddBS,
                                        // so each list key gets its own folder.
                                        item.TempDeltaRepository = _restoreWorker.Options.sDownloadCacheFolder;
                                        item.TempDeltaRepository = PathHelper.AddBS(item.TempDeltaRepository);
                                        item.TempDeltaRepository += "DeltaCache";
                                        item.TempDeltaRepository = PathHelper.AddBS(item.TempDeltaRepository);
                                        item.TempDeltaRepository += key.ToString();
                                        // Delta list entries are looked up by list key for block
                                        // sources but by the hash of FilePath for block items.
                                        // Either entry is updated only if it is found.
                                        if (item.IsBlockSource)
                                        {
                                            RestoreWorkers.DeltaItem sourceItem = _restoreWorker.GetItemFromDeltaListByID(key);
                                            if (sourceItem != null)
                                            {
                                                sourceItem.BlockSourceItem.TempDeltaRepository = item.TempDeltaRepository;
                                                sourceItem.BlockSourceItem.TempCacheLocation = item.TempCacheLocation;
                                                _restoreWorker.AddOrUpdateItemInDeltaList(key, sourceItem, true);
                                            }
                                        }
                                        else
                                        {
                                            ulong crcForPath = HashGenerator.uComputeHashForString(item.FilePath);
                                            RestoreWorkers.DeltaItem blockItem = _restoreWorker.GetItemFromDeltaListByID(crcForPath);
                                            if (blockItem != null)
                                            {
                                                blockItem.BLockItem.TempDeltaRepository = item.TempDeltaRepository;
                                                blockItem.BLockItem.TempCacheLocation = item.TempCacheLocation;
                                                _restoreWorker.AddOrUpdateItemInDeltaList(crcForPath, blockItem, true);
                                            }
                                        }
                                    }
                                    #endregion

                                    // The item is marked complete with Success and put on the
                                    // abort list, so no download starts for it.
                                    DownloadComplete(DalvoniaErrorCodes.Success, key, RestoreErrors.Success, true);
                                    AddCSFileToAbortList(key);
                                }
                            }
                        }
                    }
                }
            }
            return nonRestorableItems;
        }

        /// <summary>
        /// Shows the non-restorable items modally. If the dialog hands back a finished worker, that
        /// worker replaces _restoreWorker, and its skipped and rechecked-missing files are reported
        /// and put on the abort list. If it returns no worker, nothing is reported.
        /// </summary>
        private void PromptNonRestorableItems(Dictionary<ulong, RestoreWorkers.NonRestorableItems> nonRestorableList)
        {
            QuavaNix.NonRestorableItemsDialog nRestDialog = new QuavaNix.NonRestorableItemsDialog(nonRestorableList, _restoreWorker);
            nRestDialog.StartPosition = FormStartPosition.CenterParent;
            nRestDialog.ShowInTaskbar = true;
            nRestDialog.ShowDialog();

            #region Report Skipped Files
            RestoreWorkers finWorker = nRestDialog.GetFinishedWorker();
            if (finWorker != null)
            {
                _restoreWorker = finWorker;
                List<ulong> skippedFiles = nRestDialog.GetSkippedFiles();
                foreach (ulong key in skippedFiles)
                {
                    RestoreWorkers.NonRestorableItems nonItem;
                    // Skipped keys that are not in the original list are ignored.
                    if (nonRestorableList.TryGetValue(key, out nonItem))
                    {
                        if (nonItem != null)
                        {
                            // Error mapping: NO_SPACE_AVAILABLE gives E_NOT_ENOUGH_DISK_SPACE,
                            // NO_STORAGE_AVAILABLE gives E_NOT_ENOUGH_STORAGE, and anything else
                            // gives E_GENERAL.
                            RestoreErrors err = RestoreErrors.E_GENERAL;
                            switch (nonItem.PreRestoreErr)
                            {
                                case RestoreWorkers.DownloadVerificationError.NO_SPACE_AVAILABLE:
                                    err = RestoreErrors.E_NOT_ENOUGH_DISK_SPACE;
                                    break;
                                case RestoreWorkers.DownloadVerificationError.NO_STORAGE_AVAILABLE:
                                    err = RestoreErrors.E_NOT_ENOUGH_STORAGE;
                                    break;
                            }
                            DownloadComplete(DalvoniaErrorCodes.RESTORE_FILE_SKIPPED, key, err, false);
                            AddCSFileToAbortList(key);
                        }
                    }
                }
                // Files the dialog checked again and found missing are reported as FileNotFoundRemotely,
                // so they are not downloaded.
                Dictionary<ulong, RestoreWorkers.DownloadVerificationError> verifiedItems = nRestDialog.GetVerifiedFiles();
                foreach (KeyValuePair<ulong, RestoreWorkers.DownloadVerificationError> verified in verifiedItems)
                {
                    if (verified.Value == RestoreWorkers.DownloadVerificationError.MISSING)
                    {
                        DownloadComplete(DalvoniaErrorCodes.Success, verified.Key, RestoreErrors.FileNotFoundRemotely, false);
                        AddCSFileToAbortList(verified.Key);
                    }
                }
            }

            #endregion
        }

        #endregion
    }
}
