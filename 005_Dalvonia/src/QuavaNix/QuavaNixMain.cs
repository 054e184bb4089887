using System;
using Dalvonia;
using Dalvonia.CommonTypes;

namespace QuavaNix
{
    /// <summary>
    /// Start of QuavaNix.exe, the restore program.
    /// </summary>
    public static class QuavaNixMain
    {
        [STAThread]
        static int Main(string[] args)
        {
            Settings.GetInstance();
            CoreStaticMembers.ologger.LogToFile("QuavaNix started with: " + string.Join(" ", args));
            return 0;
        }
    }
}
