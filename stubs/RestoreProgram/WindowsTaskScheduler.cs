// Stand-in for the Windows Task Scheduler task the restore program uses on Windows 8 to open a web
// link in the signed-in user's session: here the link opens with the system's default handler.
using System.Diagnostics;

namespace Dalvonia.Scheduler
{
    public class WindowsTaskScheduler
    {
        public static void LaunchWin8BrowserThroughTaskScheduler(string sURL)
        {
            Process.Start(sURL);
        }
    }
}
