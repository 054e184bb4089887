using System.Threading;

namespace Dalvonia.Scheduler
{
    public static class BackupScheduler
    {
        /// <summary>
        /// Set by the backup worker once it is ready and waiting for a run.
        /// </summary>
        public static EventWaitHandle eventBackupInitilaized = new ManualResetEvent(false);
    }
}
