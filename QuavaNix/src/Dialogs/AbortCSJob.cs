using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Cancels the cold-storage job of a restore at the online service: its files still listed
    /// in the worker are aborted there (AbortCSFilesHandler), and the window closes when done.
    /// With IsHidden the work runs without the window being seen.
    /// </summary>
    public class AbortCSJob : Form
    {
        private RestoreWorkers _restoreWorker;

        public bool IsHidden;

        public AbortCSJob()
        {
            DialogLayout.Build(this, GHelper.GetResourceString("RESTORE_STATUS_ABORTING", true));
            ControlBox = false;
            Shown += OnShown;
        }

        public void SetWorker(RestoreWorkers oWorker)
        {
            _restoreWorker = oWorker;
        }

        protected override void OnLoad(EventArgs e)
        {
            if (IsHidden)
            {
                Opacity = 0;
                ShowInTaskbar = false;
            }
            base.OnLoad(e);
        }

        private void OnShown(object sender, EventArgs e)
        {
            Thread oThread = new Thread(() =>
            {
                try
                {
                    List<ulong> lstFiles = _restoreWorker.GetRestoreListKeys();
                    AbortCSFilesHandler oAbort = new AbortCSFilesHandler();
                    oAbort.SetWorker(_restoreWorker);
                    oAbort.SetSettings(Settings.GetInstance());
                    oAbort.SetFiles(lstFiles);
                    oAbort.vSendOnlineHandlerRequest(_restoreWorker.GetMachineInfo());
                    CoreStaticMembers.ologger.LogToFile("Cold storage job " + _restoreWorker.sColdStorageJobID + " abort: " + oAbort.GetAbortResult());
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Abort cold storage job failed", ex);
                }
                BeginInvoke(new MethodInvoker(Close));
            });
            oThread.IsBackground = true;
            oThread.Start();
        }
    }
}
