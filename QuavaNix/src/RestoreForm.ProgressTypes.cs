/*
 * Defines two progress records: ProgressBytes keeps the last download and copy byte counts, both
 * starting at zero.
 */
using System.Windows.Forms;
using System.Timers;
using QuavaNix.BrowserManage;
using QuavaNix;
using LanreNor;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        private class ProgressBytes
        {
            public ulong LastDownloadProgress;
            public ulong LastCopyProgress;

            public ProgressBytes()
            {
                LastCopyProgress = 0;
                LastDownloadProgress = 0;
            }
        }
        
        /// <summary>
        /// Groups one snapshot of the current file, counts, sizes, percentage and speed; it only
        /// holds data and does no locking of its own.
        /// </summary>
        public class RestoreProgress
        {
            public string CurrentFile;
            public int ProgressPercentage;
            public ulong FinishedCount;
            public ulong TotalCount;
            public ulong FailedCount;
            public ulong FinishedSize;
            public ulong TotalSize;
            public ulong Speed; 
        }
    }
}
