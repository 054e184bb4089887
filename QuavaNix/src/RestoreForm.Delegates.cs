/*
 * Declares RestoreForm's private delegate signatures for its callbacks, a small record pairing a
 * folder path with an untyped ArrayList of files, and static lock objects for progress, speed,
 * failed, finished and download-finish state.
 */
using System.Windows.Forms;
using QuavaNix.BrowserManage;
using QuavaNix;
using System.Collections;
using LanreNor;
namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        private class CacheItems
        {
            public string FolderPath;
            public ArrayList files;
        }

        delegate void ShowOriginalDestinationRootErrorDelegate(string Drive);
        delegate void ComputeProgressDelegate(object[] args);
        delegate void AddItemCallback(object o);
        delegate void DownloadErrorHandlerDelegate(object[] param);
        delegate void FinalizeRestoreDelegate();
        delegate void FinishDelegate();
        delegate void SetBrowseIdleStateDelegate();
        delegate void SetBrowserWorkingStateDelegate();
        delegate void HideNonBlock();
        delegate void ShowNonBlockDel(string message, int LinkId, string LinkText);
        delegate void AbortCSJobDelegate(bool bHide);
        delegate void SetCSCalculatingDelegate();
        delegate void SetCSIdleDelegate();
        delegate bool ShowPendingCSJobsDelegate();
        delegate void ShowLogDelegate();

        delegate void UpdateFilesListDel(object[] args);
        delegate void UpdateProgressDel(object[] args);
        delegate void RefreshStateDelegate();

        /// <summary>
        /// Being static, each lock is shared by every RestoreForm instance, not only this one;
        /// readonly keeps a lock object from being replaced while it is held.
        /// </summary>
        private static readonly object LockProgress = new object();
        private static readonly object SpeedLock = new object();
        private static readonly object FailedCountLock = new object();
        private static readonly object FinishedCountLock = new object();
        private static readonly object DownloadFinishLock = new object();
    }
}
