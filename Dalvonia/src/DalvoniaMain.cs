using System;
using System.IO;
using System.Threading;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Start of Dalvonia.exe, the backup agent.
    ///   Dalvonia.exe               runs the agent (BackupAgent) until asked to stop;
    ///   Dalvonia.exe -DelayServer  the same, its first pass after Configurations/DelayStartSeconds (as the service starts it);
    ///   Dalvonia.exe -ShutdownSrv  asks the running agent to stop and exit.
    /// </summary>
    static class DalvoniaMain
    {
        [STAThread]
        static int Main(string[] args)
        {
            Arguments oArgs = new Arguments(args);
            Settings oSettings = Settings.GetInstance();
            CoreStaticMembers.ologger.LogToFile("Dalvonia started with: " + string.Join(" ", args));

            if (oArgs["ShutdownSrv"] != null)
            {
                bool bTaken = BackupAgent.bRequestShutdown(30);
                CoreStaticMembers.ologger.LogToFile("Shutdown request " + (bTaken ? "taken" : "not taken: no agent running"));
                return bTaken ? 0 : 1;
            }

            if (oArgs["DelayServer"] != null)
            {
                int nDelaySeconds;
                int.TryParse(oSettings.GetValue("Configurations:DelayStartSeconds"), out nDelaySeconds);
                // A shutdown asked for while waiting ends the agent before it starts.
                string sRequest = BackupAgent.sShutdownRequestPath();
                for (int i = 0; i < nDelaySeconds * 10 && !File.Exists(sRequest); i++)
                {
                    Thread.Sleep(100);
                }
                if (File.Exists(sRequest))
                {
                    File.Delete(sRequest);
                    CoreStaticMembers.ologger.LogToFile("Dalvonia stopped before its start");
                    return 0;
                }
            }

            BackupAgent oAgent = new BackupAgent();
            if (!oAgent.bStart())
            {
                Console.Error.WriteLine("Dalvonia: no account in " + oSettings._DalvoniaPaths.MachineInfoPath);
                return 2;
            }
            Console.WriteLine("Dalvonia: backing up " + oSettings._DalvoniaPaths.DataXMLPath + " to " + oSettings._OnlineSettings.ServerURL);
            oAgent.vWaitForShutdown();
            CoreStaticMembers.ologger.LogToFile("Dalvonia stopped");
            Environment.Exit(0);
            return 0;
        }
    }
}
