/*
 * Declares public delegate signatures of RestoreForm for closing the UI, aborting or resuming a
 * backup, and querying list-view items.
 */
using System.Windows.Forms;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        public delegate bool ForceCloseUIDel(bool bAbortedByUser, bool bForceInvoke);
        public delegate void AbortBackupDelegate();
        public delegate void ResumeBackupDelegate();
        public delegate int getCurrentItemCallBack(object LV);
        public delegate bool getIndeterminedItemCallBack(int ItemsCount);
    }
}
