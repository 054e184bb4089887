// Stand-in for the Windows Task Scheduler task that starts backup runs when the agent's own
// interval (Configurations/EnableBackupInterval) is off. Here the agent's Main runs the passes;
// the next run it reports is one interval (Configurations/BackupIntervalMinutes) from now.
// Also the task the restore program uses on Windows 8 to open a web link in the signed-in user's
// session: here the link opens with the system's default handler.
using System;
using System.Diagnostics;

namespace Dalvonia.Scheduler
{
    public class WindowsTaskScheduler
    {
        public static WindowsTaskScheduler StartBackupInstance = new WindowsTaskScheduler();

        public DateTime dtiGetWindowsSchedulerNextRun()
        {
            return DateTime.Now.AddMinutes(Settings.GetInstance().nBackupIntervalMinutes);
        }

        public static void LaunchWin8BrowserThroughTaskScheduler(string sURL)
        {
            Process.Start(sURL);
        }
    }
}
