using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Dalvonia;

namespace QuavaNix
{
    /// <summary>
    /// Lists the files that cannot be restored yet (no disk space, no storage at the
    /// destination). Retry checks them again; Skip leaves the ones still failing out. Either way
    /// the worker is handed back (GetFinishedWorker); closing the window hands back nothing.
    /// </summary>
    public class NonRestorableItemsDialog : Form
    {
        private readonly Dictionary<ulong, RestoreWorkers.NonRestorableItems> _dicItems;
        private readonly RestoreWorkers _restoreWorker;
        private readonly Dictionary<ulong, RestoreWorkers.DownloadVerificationError> _dicVerified = new Dictionary<ulong, RestoreWorkers.DownloadVerificationError>();
        private readonly List<ulong> _lstSkipped = new List<ulong>();
        private readonly ListView _lstView;
        private RestoreWorkers _finishedWorker;

        public NonRestorableItemsDialog(Dictionary<ulong, RestoreWorkers.NonRestorableItems> dicItems, RestoreWorkers oWorker)
        {
            _dicItems = new Dictionary<ulong, RestoreWorkers.NonRestorableItems>(dicItems);
            _restoreWorker = oWorker;
            Button btnRetry = DialogLayout.Button("IDS_RETRY", DialogResult.None);
            Button btnSkip = DialogLayout.Button("IDS_SKIP", DialogResult.OK);
            Label lblText = DialogLayout.Build(this, GHelper.GetResourceString("IDS_NON_RESTORABLE_ITEMS", true), btnRetry, btnSkip);
            ClientSize = new Size(560, 320);
            lblText.Height = 30;
            _lstView = new ListView { View = View.Details, Location = new Point(15, 45), Size = new Size(530, 220), FullRowSelect = true };
            _lstView.Columns.Add(GHelper.GetResourceString("LISTVIEW_NAME_HEADER", true), 380);
            _lstView.Columns.Add("", 140);
            Controls.Add(_lstView);
            btnRetry.Click += OnRetryClick;
            btnSkip.Click += (oSender, oArgs) =>
            {
                _lstSkipped.AddRange(_dicItems.Keys);
                _finishedWorker = _restoreWorker;
            };
            FillList();
        }

        private void FillList()
        {
            _lstView.Items.Clear();
            foreach (RestoreWorkers.NonRestorableItems oItem in _dicItems.Values)
            {
                ListViewItem oRow = _lstView.Items.Add(oItem.Item.RestoreLocation ?? oItem.Item.FilePath);
                oRow.SubItems.Add(oItem.PreRestoreErr.ToString());
            }
        }

        private void OnRetryClick(object sender, EventArgs e)
        {
            foreach (ulong nKey in new List<ulong>(_dicItems.Keys))
            {
                RestoreFileInfoItem oItem = _restoreWorker.GetItemInRestoreListByID(nKey);
                RestoreWorkers.DownloadVerificationError enumError = _restoreWorker.VerifyFileDownload(ref oItem, false);
                _restoreWorker.AddOrUpdateItemInRestoreList(nKey, oItem, true);
                if (enumError == RestoreWorkers.DownloadVerificationError.NO_ERROR || enumError == RestoreWorkers.DownloadVerificationError.MISSING)
                {
                    _dicVerified[nKey] = enumError;
                    _dicItems.Remove(nKey);
                }
            }
            FillList();
            if (_dicItems.Count == 0)
            {
                _finishedWorker = _restoreWorker;
                DialogResult = DialogResult.OK;
            }
        }

        public RestoreWorkers GetFinishedWorker()
        {
            return _finishedWorker;
        }

        public List<ulong> GetSkippedFiles()
        {
            return _lstSkipped;
        }

        public Dictionary<ulong, RestoreWorkers.DownloadVerificationError> GetVerifiedFiles()
        {
            return _dicVerified;
        }
    }
}
