using System.Windows.Forms;

namespace Dalvonia
{
    /// <summary>
    /// Restore-and-continue: asks whether to restore the files of the given computer to this one
    /// (Yes goes on).
    /// </summary>
    public class MigrationInfo : Form
    {
        public MigrationInfo(string sComputerName)
        {
            DialogLayout.Build(this, string.Format(GHelper.GetResourceString("IDS_MIGRATION_INFO", true), sComputerName),
                DialogLayout.Button("BTN_NEXT", DialogResult.Yes), DialogLayout.Button("ID_CANCEL", DialogResult.No));
        }
    }

    /// <summary>
    /// Restore-and-continue: some files failed. The user may see the log, retry (back to the
    /// browser) or go on; Code tells which.
    /// </summary>
    public class MigrationRestoreFail : Form
    {
        public enum ExitCode
        {
            Continue,
            Retry
        }

        public delegate void ShowLogDelegate();

        public event ShowLogDelegate eventShowLog;

        public ExitCode Code = ExitCode.Continue;

        public MigrationRestoreFail()
        {
            Button btnLog = DialogLayout.Button("VIEW_LOG", DialogResult.None);
            Button btnRetry = DialogLayout.Button("IDS_RETRY", DialogResult.Retry);
            Button btnContinue = DialogLayout.Button("DONE", DialogResult.OK);
            DialogLayout.Build(this, GHelper.GetResourceString("IDS_MIGRATION_RESTORE_FAILED", true), btnRetry, btnContinue, btnLog);
            btnLog.Click += (oSender, oArgs) =>
            {
                if (eventShowLog != null)
                {
                    eventShowLog();
                }
            };
            btnRetry.Click += (oSender, oArgs) => Code = ExitCode.Retry;
        }
    }

    /// <summary>
    /// The service still runs cold-storage jobs of this machine: Yes cancels them and starts
    /// this restore.
    /// </summary>
    public class AbortPreviousJobsNotification : Form
    {
        public AbortPreviousJobsNotification()
        {
            DialogLayout.Build(this, GHelper.GetResourceString("IDS_ABORT_PREVIOUS_CS_JOBS", true),
                DialogLayout.Button("IDS_YES", DialogResult.Yes), DialogLayout.Button("ID_CANCEL", DialogResult.No));
        }
    }
}
