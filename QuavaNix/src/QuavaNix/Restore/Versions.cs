using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.CommonTypes;
using LanreNor;

namespace QuavaNix.Restore
{
    /// <summary>
    /// The stored versions of one file (rows ViewInfo, newest first, listed by the service);
    /// OK keeps the chosen one in SelectedVersion (-1: none).
    /// </summary>
    public class Versions : Form
    {
        private readonly ListView _lstVersions;
        private readonly Label _lblText;
        private readonly Button _btnOk;
        private List<ViewInfo> _lstInfo;

        public int SelectedVersion = -1;

        public Versions(GetFilesAndFolders.UserInfo oUser, string sPath, bool bIsColdStorage)
        {
            _btnOk = DialogLayout.Button("BTN_NEXT", DialogResult.OK);
            _lblText = DialogLayout.Build(this, sPath, _btnOk, DialogLayout.Button("ID_CANCEL", DialogResult.Cancel));
            Text = GHelper.GetResourceString("IDS_SHOW_VERSIONS", true);
            ClientSize = new Size(560, 320);
            _lblText.Height = 30;
            _lstVersions = new ListView { View = View.Details, Location = new Point(15, 45), Size = new Size(530, 220), FullRowSelect = true, MultiSelect = false, HideSelection = false };
            _lstVersions.Columns.Add(GHelper.GetResourceString("IDS_SHOW_VERSIONS", true), 80);
            _lstVersions.Columns.Add(GHelper.GetResourceString("LISTVIEW_DATEMOD_HEADER", true), 270);
            _lstVersions.Columns.Add(GHelper.GetResourceString("LISTVIEW_SIZE_HEADER", true), 150);
            _lstVersions.SelectedIndexChanged += (oSender, oArgs) => _btnOk.Enabled = _lstVersions.SelectedIndices.Count > 0;
            _lstVersions.DoubleClick += (oSender, oArgs) => _btnOk.PerformClick();
            Controls.Add(_lstVersions);
            _btnOk.Enabled = false;
            _btnOk.Click += (oSender, oArgs) =>
            {
                if (_lstVersions.SelectedIndices.Count > 0)
                {
                    SelectedVersion = _lstInfo[_lstVersions.SelectedIndices[0]].OriginalVnum;
                }
            };
            Shown += (oSender, oArgs) =>
            {
                Thread oThread = new Thread(() => ListVersions(oUser, sPath, bIsColdStorage));
                oThread.IsBackground = true;
                oThread.Start();
            };
        }

        private void ListVersions(GetFilesAndFolders.UserInfo oUser, string sPath, bool bIsColdStorage)
        {
            DalvoniaErrorCodes enumCode;
            List<ViewInfo> lstInfo = new QuavaNix.BrowserManage.BrowserManage().GetFileVersions(oUser, sPath, bIsColdStorage, out enumCode);
            if (lstInfo == null)
            {
                CoreStaticMembers.ologger.LogError("Listing versions of " + sPath + " failed: " + enumCode);
            }
            try
            {
                BeginInvoke(new MethodInvoker(() => ShowVersions(lstInfo)));
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void ShowVersions(List<ViewInfo> lstInfo)
        {
            if (lstInfo == null)
            {
                _lblText.Text = GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION", true);
                return;
            }
            _lstInfo = lstInfo;
            foreach (ViewInfo oInfo in lstInfo)
            {
                ListViewItem oRow = _lstVersions.Items.Add(oInfo.VersionNumber);
                oRow.SubItems.Add(oInfo.ModDate);
                oRow.SubItems.Add(oInfo.Size);
            }
        }
    }
}
