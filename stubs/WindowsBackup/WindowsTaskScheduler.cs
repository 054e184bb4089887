// Stand-in for the Windows Task Scheduler task that starts backup runs when the agent's own
// interval (Configurations/EnableBackupInterval) is off. Here the agent's Main runs the passes;
// the next run it reports is one interval (Configurations/BackupIntervalMinutes) from now.
using System;

namespace Dalvonia.Scheduler
{
    public class WindowsTaskScheduler
    {
        public static WindowsTaskScheduler StartBackupInstance = new WindowsTaskScheduler();

        public DateTime dtiGetWindowsSchedulerNextRun()
        {
            return DateTime.Now.AddMinutes(Settings.GetInstance().nBackupIntervalMinutes);
        }
    }
}
