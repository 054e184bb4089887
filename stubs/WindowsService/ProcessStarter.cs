// Stands in for UserProcess.ProcessStarter, which starts a program in a Windows user session
// (CreateProcessAsUser with the active user's token, a given token, or a token moved to a given
// session). Linux has no such sessions: the program starts as the service's own user and the
// session is only logged. A .exe starts through the copy of the Mono runtime named after it beside
// it (bin/Dalvonia for bin/Dalvonia.exe, made by build.sh), so that its process name is the
// program's name as on Windows; without that copy, through mono. Other files start directly.
// A name without ".exe" that has a .exe beside it means that .exe.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using GenieLog;

namespace UserProcess
{
    public class ProcessStarter
    {
        #region Members

        private string m_sFullExeName;
        private string m_sArguments;
        private string m_sUser;
        private Logger m_oLogger;
        private Process m_oProcess;

        #endregion

        public ProcessStarter(string sProcessName, string sFullExeName, string sArguments)
            : this(sProcessName, sFullExeName, sArguments, "", "", "")
        {
        }

        public ProcessStarter(string sProcessName, string sFullExeName, string sArguments, string sUser, string sDomain, string sSID)
        {
            m_sFullExeName = sFullExeName;
            m_sArguments = sArguments ?? "";
            m_sUser = string.IsNullOrEmpty(sUser) ? "the active user" : sUser;
        }

        public void SetLogger(Logger oLogger)
        {
            m_oLogger = oLogger;
        }

        /// <summary>
        /// Starts the program in the session of the requester (the active user); 0 or a Win32 error.
        /// </summary>
        public int Run()
        {
            return Start("in the session of " + m_sUser);
        }

        public int RunWithToken(IntPtr hToken)
        {
            return Start("with the installer's token");
        }

        public int RunWithTokenInSession(IntPtr hToken, int nSessionId)
        {
            return Start("in session " + nSessionId);
        }

        public void WaitForExit()
        {
            if (m_oProcess != null)
            {
                m_oProcess.WaitForExit();
            }
        }

        private int Start(string sWhere)
        {
            string sExe = m_sFullExeName;
            if (!sExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(sExe + ".exe"))
            {
                sExe += ".exe";
            }
            if (!File.Exists(sExe))
            {
                Log("ProcessStarter: no program " + sExe);
                return 2; // ERROR_FILE_NOT_FOUND
            }
            ProcessStartInfo oInfo = new ProcessStartInfo(sExe, m_sArguments);
            oInfo.UseShellExecute = false;
            if (sExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                string sRuntime = Path.Combine(Path.GetDirectoryName(sExe), Path.GetFileNameWithoutExtension(sExe));
                oInfo.FileName = File.Exists(sRuntime) ? sRuntime : "mono";
                oInfo.Arguments = "\"" + sExe + "\" " + m_sArguments;
            }
            try
            {
                m_oProcess = Process.Start(oInfo);
                Log(string.Format("ProcessStarter: started {0} {1} {2}, process {3}", sExe, m_sArguments, sWhere, m_oProcess.Id));
                return 0;
            }
            catch (Win32Exception ex)
            {
                Log("ProcessStarter: could not start " + sExe + ": " + ex.Message);
                return ex.NativeErrorCode;
            }
        }

        private void Log(string sMessage)
        {
            if (m_oLogger != null)
            {
                m_oLogger.LogToFile(sMessage);
            }
        }
    }
}
