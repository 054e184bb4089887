using System;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Start of Dalvonia.exe, the backup agent.
    /// </summary>
    static class DalvoniaMain
    {
        [STAThread]
        static int Main(string[] args)
        {
            Arguments oArgs = new Arguments(args);
            CoreStaticMembers.ologger.LogToFile("Dalvonia started with: " + string.Join(" ", args));
            return 0;
        }
    }
}
