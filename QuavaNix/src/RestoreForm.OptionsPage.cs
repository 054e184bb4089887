/*
 * Drives the restore wizard's options page: it checks the chosen destination and selection, builds
 * a RestoreOptions and a RestoreWorkers instance, and starts population on a background thread.
 * The Next handler runs its checks in order, and each failing check returns early, sometimes after
 * sending the user back to the browse page. It then fills the options from the radio buttons,
 * prepares the download cache folder and wires the worker's events. It gathers the checked list
 * items, or the chosen file version, into a path-to-is-folder map and hands that map to
 * StartPopulation on a new thread. Paths under cold storage set a flag that makes InitCSDB open
 * the restore database before that thread starts, while the other handlers keep the destination
 * and date-range controls in step with their tick boxes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
//
using GenieLog;
using QuavaNix.BrowserManage;
//
using DalvoniaListViewLib;
using Dalvonia.CommonTypes;
using Transitions;
//

using System.Collections.Generic;
namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
       private void btnRestoreOptionsNext_Click(object sender, EventArgs e)
        {
            // Returns at once if a restore thread is still alive, so a second click cannot start a
            // parallel restore.
            if (_startRestoreThread != null && _startRestoreThread.IsAlive)// incase user double clicked the restore button
            {
                CoreStaticMembers.ologger.LogToFile("Restore thread already running", LogActionStatus.Error, LogActionType.READ);
                return;
            }

            // A version restore needs both a version object and a selected file in it; either
            // missing sends the user back to browsing.
            if (IsVersionRestore && _fileVersion == null)
            {
                CoreStaticMembers.ologger.LogError("Could not restore version, insufficient Data");
                GotoPage(Pages.PageBrowse);
                return;
            }

            if (IsVersionRestore && _fileVersion != null && String.IsNullOrEmpty(_fileVersion.SelectedFile))
            {
                CoreStaticMembers.ologger.LogError("Could not restore version, insufficient Data");
                GotoPage(Pages.PageBrowse);
                return;
            }

            if (rbRestoreAlternateLocation.Checked)
            {
                if (String.IsNullOrEmpty(txtBoxAlteranteLoc.Text))
                {
                    string sErr = GHelper.GetResourceString("RESTORE_SPICIFY_DESTINATION_ERR");
                    GHelper.GMessageBox(sErr, GHelper.GetResourceString("APP_TITLE"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);

                    txtBoxAlteranteLoc.Focus();
                    return;
                }
                // A path longer than CoreStaticMembers.MAX_PATH is rejected with the same
                // destination message as an empty one.
                if (txtBoxAlteranteLoc.Text.Length > CoreStaticMembers.MAX_PATH)
                {
                    string sErr = GHelper.GetResourceString("RESTORE_SPICIFY_DESTINATION_ERR");
                    GHelper.GMessageBox(sErr, GHelper.GetResourceString("APP_TITLE"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);

                    txtBoxAlteranteLoc.Focus();
                    return;
                }

                VerifyRestoreRequirements verifier = new VerifyRestoreRequirements();

                if (!verifier.IsLocationAccessible(txtBoxAlteranteLoc.Text, true))
                {
                    string sErr = GHelper.GetResourceString("RESTORE_CANT_ACCESS_DIRECTORY");
                    GHelper.GMessageBox(sErr, GHelper.GetResourceString("APP_TITLE"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    txtBoxAlteranteLoc.Focus();
                    return;
                }
            }
            // The options object takes its settings from this page's controls and is read by the
            // worker, not by this form.
            RestoreOptions options = new RestoreOptions();
            options.sCurrentViewParentPath = _sCurrentParentPath;
            if (rbRestoreOriginal.Checked)
            {
                // When the original location is chosen, IsAllDrivesExist decides whether the
                // restore may go on; on false nothing further is set up.
                if (!IsAllDrivesExist())
                    return;
                options.RL = RestoreOptions.RestoreLocation.Original;
            }
            else
            {
                options.RL = RestoreOptions.RestoreLocation.Alternate;
                options.sAlternativeLocation = txtBoxAlteranteLoc.Text;
                // An alternate restore drops the leading "Cold Storage/" (13 characters), so "Cold
                // Storage/Docs/a" becomes "Docs/a" under the alternate folder.
                if (options.sCurrentViewParentPath.StartsWith("Cold Storage/"))
                    options.sCurrentViewParentPath = options.sCurrentViewParentPath.Remove(0, "Cold Storage/".Length);

            }

            // NEW_ONLY and DONT_REPLACE come from their own radio buttons; if neither is ticked
            // the policy falls back to REPLACE_ALL.
            if (rbNewOnly.Checked)
                options.RO = RestoreOptions.ReplaceOptions.NEW_ONLY;
            else if (rbDontReplace.Checked)
            {
                options.RO = RestoreOptions.ReplaceOptions.DONT_REPLACE;
            }
            else
                options.RO = RestoreOptions.ReplaceOptions.REPLACE_ALL;

            // The cache path is the job folder followed by DownloadCache, with each part passed
            // through PathHelper.AddBS before joining.
            options.sDownloadCacheFolder = _settingsObj._DalvoniaPaths.JobFolder;
            options.sDownloadCacheFolder = PathHelper.AddBS(options.sDownloadCacheFolder);
            options.sDownloadCacheFolder += PathHelper.AddBS("DownloadCache");

            if (!Directory.Exists(options.sDownloadCacheFolder))
                Directory.CreateDirectory(options.sDownloadCacheFolder);

            // Cached downloads are wiped unless an earlier cold-storage restore is being
            // continued, in which case they are kept for reuse.
            if (!ContinueOldCSRestore)
            {
                PathHelper.EmptyDirectory(options.sDownloadCacheFolder);
            }

            _restoreWorker = new RestoreWorkers();
            _restoreWorker.Options = options;

            // The worker receives the account credentials, machine GUID and flags from the current
            // user info.
            MachineInfo miUser = new MachineInfo();
            miUser.AccountEmail = _UserInfo.UserName;
            miUser.AccountPassWord = _UserInfo.Password;
            miUser.MachineGUID = _UserInfo.GUID;
            miUser.Flags = _UserInfo.MachineFlags;
            var settings = Settings.CreateNewInstance();
            settings.LoadOnlineSettings(miUser.AccountEmail, miUser.AccountPassWord, miUser.MachineGUID, "", "", "");
            _restoreWorker.SetMachineInfo(miUser);

            // Handlers are attached before the thread starts so that copy, chunk and delta
            // progress from the worker reaches this form.
            _restoreWorker.eventWorkerCopyComplete += new RestoreWorkers.WorkerCopyCompleteDelegate(CopyComplete);
            _restoreWorker.eventWorkerCopyProgress += new RestoreWorkers.WorkerCopyProgressDelegate(CopyProgress);
            _restoreWorker.eventWorkerXDeltaComplete += new RestoreWorkers.WorkerXDeltaCompleteDelegate(XDeltaComplete);
            _restoreWorker.eventWorkerCopyChunkComplete+=new RestoreWorkers.WorkerCopyChunkCompleteDelegate(CopyChunkComplete);
            // The custom encryption password is given to the worker only for an encrypted account.
            if (_UserInfo.IsEncrypted)
            {
                _restoreWorker.IsCustomEncrypted = true;
                _restoreWorker.EncryptionPassword = _UserInfo.EncryptionPassword;
            }

            _restoreWorker.bRestoreDeletedFiles = (ckbShowDeleted.CheckState == CheckState.Checked);

            // For a folder restore with nothing ticked, the wizard returns to browsing before the
            // message box is shown; a version restore skips this check.
            if (!_ThisForm.IsAnyItemCheckedInView() && !IsVersionRestore)
            {
                GotoPage(Pages.PageBrowse);
                GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERROR_NO_FILES_SELECTED"),
                    GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                return;
            }

            GotoPage(Pages.PageProgress);

            // Passed by ref so that FillCurrentMachinePaths can set the options field itself.
            FillCurrentMachinePaths(ref _restoreWorker.Options.CurrentMachinePaths);

            // Each saved path of the machine being restored is copied in; any exception from Add
            // is caught, so the remaining entries are still copied.
            foreach (KeyValuePair<RestoreOptions.MachinePaths, string> aPath in _CurrentMachine.MachinePaths)
            {
                try
                {
                    _restoreWorker.Options.RestoreMachinePaths.Add(aPath.Key, aPath.Value);
                }
                catch (Exception ) { }
            }

            Dictionary<string, bool> filesToPopulate = new Dictionary<string, bool>();
            if (!IsVersionRestore)//when restoring a folder
            {
                foreach (MyListViewItem item in this._ThisForm.myListView1.Items)
                {
                    if (item.CheckState == CheckState.Checked)
                    {
                        // A single checked item under "Cold Storage" or "Storage" is enough to
                        // mark the whole restore as cold storage.
                        if (item.ItemPath.StartsWith("Cold Storage") || item.ItemPath.StartsWith("Storage"))
                            _restoreWorker.bIsColdStorageRestore = true;
                        try
                        {
                            // Add throws on a repeated path; the catch keeps the first entry and
                            // carries on.
                            filesToPopulate.Add(item.ItemPath, item.IsFolder);
                        }
                        catch
                        {
                        }
                    }
                }

                if (ckbEnableDateRange.Checked)
                {
                    _restoreWorker.EnableDateRange = true;
                    // An unticked bound falls back to DateTime.MinValue or DateTime.MaxValue,
                    // leaving that side of the range open. From is the start of its day, To the end of its day.
                    _restoreWorker.DateRangeStart = ckbRangeFrom.Checked ? dateTimePickFrom.Value.Date : DateTime.MinValue;
                    // Worked example: picking 5 March for From and 7 March for To gives 5 March
                    // 00:00:00 up to 7 March 23:59:59.9999999.
                    _restoreWorker.DateRangeEnd = ckbRangeTo.Checked ? dateTimePickTo.Value.Date.AddDays(1).AddTicks(-1) : DateTime.MaxValue;
                }
            }
            else //when restoring a file version
            {
                if (_fileVersion.SelectedFile.StartsWith("Cold Storage") || _fileVersion.SelectedFile.StartsWith("Storage"))
                    _restoreWorker.bIsColdStorageRestore = true;
                _restoreWorker.IsVersionRestore = true;
                // The version number tells the worker which stored revision of the single selected
                // file to fetch.
                _restoreWorker.FileVersion = _fileVersion.VersionNumber;

                // A version restore always holds exactly one entry, marked as not a folder.
                filesToPopulate.Add(_fileVersion.SelectedFile, false);
            }

            // With no entries the progress page shown above is left for the browse page and no
            // thread is started.
            if (filesToPopulate.Count == 0)
            {
                GotoPage(Pages.PageBrowse);
                return;
            }
            // The cold-storage database is opened here, on this thread, before StartPopulation can
            // use it.
            if (_restoreWorker.bIsColdStorageRestore)
            {
                InitCSDB();
            }
            // The lambda captures the map, and the click handler returns at once so the form stays
            // responsive while population runs.
            Thread restoreThread = new Thread(() => StartPopulation(filesToPopulate));
            restoreThread.Start();
        }

        private void InitCSDB()
        {
            // Passing true when not continuing an earlier restore asks for a new job rather than
            // reopening the old one; failures in either step are only logged.
            if (!_restoreWorker.InitCSRestoreJob(!ContinueOldCSRestore))
            {
                CoreStaticMembers.ologger.LogError("Failed to create or open CS restore DB");
            }
            if (!_restoreWorker.InitCSRestoreDBForWriting())
            {
                CoreStaticMembers.ologger.LogError("Failed to open data base writers");
            }
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            // The dialog opens at the current text box path when one has been typed.
            folderBrowserDialog1.ShowNewFolderButton = true;
            folderBrowserDialog1.Description = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE");
            if (!String.IsNullOrEmpty(txtBoxAlteranteLoc.Text))
                folderBrowserDialog1.SelectedPath = txtBoxAlteranteLoc.Text;
            folderBrowserDialog1.ShowDialog();
            // After the dialog closes, a non-empty selected path is copied back with
            // PathHelper.AddBS applied.
            if (!String.IsNullOrEmpty(folderBrowserDialog1.SelectedPath))
                txtBoxAlteranteLoc.Text = PathHelper.AddBS(folderBrowserDialog1.SelectedPath);
        }

        #region on checked changed
        /// <summary>
        /// Keeps the two destination radio buttons exclusive and enables the alternate path box and
        /// Browse button only for the alternate choice.
        /// </summary>
        private void rbRestoreOriginalCheckChanged(object sender, EventArgs args)
        {
            if (rbRestoreOriginal.Checked)
            {
                rbRestoreAlternateLocation.Checked = false;
                txtBoxAlteranteLoc.Enabled = false;
                btnBrowse.Enabled = false;
                btnBrowse.BackColor = _ColorButtonDisabled;
            }
            else
            {
                rbRestoreAlternateLocation.Checked = true;
                txtBoxAlteranteLoc.Enabled = true;
                btnBrowse.Enabled = true;
                btnBrowse.BackColor = _ColorButtonBlue;
            }
        }

        private void ckbEnableDateRange_CheckedChanged(object sender, EventArgs e)
        {
            ckbRangeFrom.Enabled = ckbEnableDateRange.Checked;
            ckbRangeTo.Enabled = ckbEnableDateRange.Checked;
            // A date picker is usable only when the range is enabled and its own bound is ticked.
            dateTimePickFrom.Enabled = ckbEnableDateRange.Checked && ckbRangeFrom.Checked;
            dateTimePickTo.Enabled = ckbEnableDateRange.Checked && ckbRangeTo.Checked;
        }

        private void ckbRangeFrom_CheckedChanged(object sender, EventArgs e)
        {
            // Ties the From picker's enabled state to its own tick box.
            dateTimePickFrom.Enabled = ckbRangeFrom.Checked;
        }

        private void ckbRangeTo_CheckedChanged(object sender, EventArgs e)
        {
            // Ties the To picker's enabled state to its own tick box.
            dateTimePickTo.Enabled = ckbRangeTo.Checked;
        }
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The designer's component container is disposed only on an explicit dispose, and the
            // base class is always called afterwards.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
