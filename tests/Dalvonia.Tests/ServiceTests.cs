using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The service's jobs through its own class: requests to run a program, and in server mode the
    /// agent started in the installer's session, moved on logon and logoff, shut down on stop.
    /// The agent here is a fake beside the test's settings: a shell script named like a .exe, run
    /// through a copy of /bin/sh named after it (as build.sh names the Mono copies), so that it has
    /// its own process name (the branded product name); it writes each command line to "calls"
    /// and runs until an instance is given -ShutdownSrv.
    /// </summary>
    public class ServiceTests : TestBase, IDisposable
    {
        private class ServiceHarness : global::DalvoniaService.DalvoniaService
        {
            public void Start()
            {
                OnStart(new string[0]);
            }

            public void Stop()
            {
                OnStop();
            }

            public void ChangeSession(SessionChangeReason enumReason, int nSessionId)
            {
                object oChange = Activator.CreateInstance(typeof(SessionChangeDescription), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { enumReason, nSessionId }, null);
                OnSessionChange((SessionChangeDescription)oChange);
            }
        }

        private readonly string _sDir = sNewTempFolder();
        private readonly string _sAgent = "Dlv" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _sLogPath = Path.Combine(Path.GetDirectoryName(typeof(global::DalvoniaService.DalvoniaService).Assembly.Location), "Logs", "ServiceLog.txt");
        private readonly long _nLogStart;
        private readonly string _sOldSettings = Settings.sSettingsFilePath;
        private readonly string _sOldMainExecName = Settings.GetInstance().MainExecName;
        private ServiceHarness _oService;

        public ServiceTests()
        {
            _nLogStart = File.Exists(_sLogPath) ? new FileInfo(_sLogPath).Length : 0;
            Environment.SetEnvironmentVariable("DALVONIA_SESSIONS", Path.Combine(_sDir, "sessions.txt"));
            File.Copy("/bin/sh", Path.Combine(_sDir, _sAgent));
            File.WriteAllText(Path.Combine(_sDir, _sAgent + ".exe"), "d=$(dirname \"$0\"); echo \"$1 $$\" >> \"$d/calls\"\n" +
                "if [ \"$1\" = -ShutdownSrv ]; then touch \"$d/stop\"; exit 0; fi\nrm -f \"$d/stop\"\nwhile [ ! -f \"$d/stop\" ]; do sleep 0.1; done\n");
            Directory.CreateDirectory(Path.Combine(_sDir, "data"));
            File.WriteAllText(Path.Combine(_sDir, "data", "ServiceCredentials.txt"), "user=" + Environment.UserName + "\npassword=secret\n");
            Settings.GetInstance().MainExecName = Path.Combine(_sDir, _sAgent + ".exe");
        }

        public void Dispose()
        {
            File.WriteAllText(Path.Combine(_sDir, "stop"), "");
            foreach (int nPid in Calls().Select(s => int.Parse(s.Split(' ')[1])))
            {
                try
                {
                    Process oProcess = Process.GetProcessById(nPid);
                    if (!oProcess.WaitForExit(2000))
                    {
                        oProcess.Kill();
                    }
                }
                catch (ArgumentException)
                {
                }
            }
            FieldInfo oTimer = typeof(global::DalvoniaService.DalvoniaService).GetField("_checkInstallerTimer", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_oService != null && oTimer.GetValue(_oService) != null)
            {
                ((System.Timers.Timer)oTimer.GetValue(_oService)).Dispose();
            }
            typeof(global::DalvoniaService.DalvoniaService).GetField("_eventCheckSession", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            Environment.SetEnvironmentVariable("DALVONIA_SESSIONS", null);
            Settings.sSettingsFilePath = _sOldSettings;
            Settings.GetInstance().LoadFeaturesXML();
            Settings.GetInstance().MainExecName = _sOldMainExecName;
            Directory.Delete(_sDir, true);
        }

        #region Helpers

        /// <summary>
        /// Starts the service with server mode on or off; the installer's sessions are given.
        /// </summary>
        private void StartService(bool bServerMode, string sSessions)
        {
            File.WriteAllText(Path.Combine(_sDir, "sessions.txt"), sSessions);
            string sSettings = Path.Combine(_sDir, "settings.xml");
            File.WriteAllText(sSettings, "<Settings><AppConfig><DataFolder>data</DataFolder></AppConfig><Branding><IsBranded>1</IsBranded><ProductName>" + _sAgent +
                "</ProductName></Branding><Features><ServerMode>" + (bServerMode ? 1 : 0) + "</ServerMode></Features></Settings>");
            Settings.sSettingsFilePath = sSettings;
            _oService = new ServiceHarness();
            _oService.Start();
        }

        private string[] Calls()
        {
            string sCalls = Path.Combine(_sDir, "calls");
            return File.Exists(sCalls) ? File.ReadAllLines(sCalls) : new string[0];
        }

        private string[] CallArguments()
        {
            return Calls().Select(s => s.Split(' ')[0]).ToArray();
        }

        private string NewLog()
        {
            using (FileStream oStream = new FileStream(_sLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                oStream.Position = _nLogStart;
                return new StreamReader(oStream).ReadToEnd();
            }
        }

        private static void WaitFor(Func<bool> fnDone)
        {
            for (int i = 0; i < 3600 && !fnDone(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(fnDone());
        }

        private bool AgentRuns()
        {
            return Process.GetProcessesByName(_sAgent).Length > 0;
        }

        /// <summary>
        /// What a client does: under the mutex, writes the request into the mapping and sets the event.
        /// </summary>
        private void PostRequest(string sRequest)
        {
            WaitFor(() => NewLog().Contains("Waiting for 'Message posted' event"));
            using (Mutex oMutex = new Mutex(false, "Global\\Zenmevio.Dalvonia.Net.MESSAGE_MUTEX"))
            using (EventWaitHandle oEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\Zenmevio.Dalvonia.Net.MESSAGE_EVENT"))
            using (MemoryMappedFile oMap = MemoryMappedFile.CreateOrOpen("Global\\Zenmevio.Dalvonia.Net.AgentServiceMapping", 2048))
            using (Stream oView = oMap.CreateViewStream(0, 2048))
            {
                oMutex.WaitOne();
                new BinaryFormatter().Serialize(oView, sRequest);
                oEvent.Set();
                oMutex.ReleaseMutex();
                WaitFor(() => NewLog().Contains("Execute Request received " + sRequest));
            }
        }

        #endregion

        [Fact]
        public void RequestRunsTheProgramItNamesForTheRequester()
        {
            StartService(false, "");
            string sMarker = Path.Combine(_sDir, "ran");
            PostRequest("/usr/bin/touch|" + sMarker + "|-usr \"John Smith\" -dom CORP -sid S-1-5-21-7");
            WaitFor(() => File.Exists(sMarker));
            _oService.Stop();
            Assert.Contains("Requester username: John Smith", NewLog());
            Assert.Contains("Requester SID: S-1-5-21-7", NewLog());
            Assert.Empty(Calls());
        }

        [Fact]
        public void RequestWithoutRequesterInfoIsRefused()
        {
            StartService(false, "");
            string sMarker = Path.Combine(_sDir, "ran");
            PostRequest("/usr/bin/touch|" + sMarker);
            WaitFor(() => NewLog().Contains("doesn't contain"));
            _oService.Stop();
            Assert.False(File.Exists(sMarker));
        }

        [Fact]
        public void RequesterInfoIsSplitWithWindowsQuoting()
        {
            Assert.Equal(new[] { "-usr", "a \"b\" c", "x\\\\y", "q\\\"", "-dom", "" }, global::DalvoniaService.DalvoniaService.CommandLineToArgs("-usr \"a \\\"b\\\" c\" x\\\\y q\\\\\\\" -dom \"\""));
        }

        [Fact]
        public void ServerModeStartsTheAgentInTheInstallersSessionAndStopShutsItDown()
        {
            StartService(true, "0 Disconnected\n3 Active " + Environment.UserName + "\n");
            WaitFor(() => AgentRuns() && NewLog().Contains("-DelayServer in session 3"));
            _oService.Stop();
            Assert.Equal(new[] { "-DelayServer", "-ShutdownSrv" }, CallArguments());
            Assert.False(AgentRuns());
            Assert.Contains("QuavaNix.exe -ShutdownSrv", NewLog());
            Assert.Contains("QuavaNix Shut down sent, with error: 0", NewLog());
        }

        [Fact]
        public void WithoutCredentialsTheAgentIsNotStarted()
        {
            File.Delete(Path.Combine(_sDir, "data", "ServiceCredentials.txt"));
            StartService(true, "3 Active " + Environment.UserName + "\n");
            WaitFor(() => NewLog().Contains("failed to query credentials"));
            _oService.Stop();
            Assert.Empty(Calls());
        }

        [Fact]
        public void ACredentialsFileThatCannotLogOnLeavesTheMarkerAndTheServiceUp()
        {
            File.WriteAllText(Path.Combine(_sDir, "data", "ServiceCredentials.txt"), "user=nosuchuser" + _sAgent + "\npassword=secret\n");
            StartService(true, "");
            WaitFor(() => NewLog().Contains("Now will lunch"));
            Assert.Contains("Error Logging user on", NewLog());
            Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenmevio", "Dalvonia", "logonfail")));
            _oService.Stop();
        }

        [Fact]
        public void LogonOfTheInstallerMovesTheAgentIntoItsSession()
        {
            StartService(true, "0 Disconnected\n");
            WaitFor(() => AgentRuns() && NewLog().Contains("with the installer's token"));
            File.WriteAllText(Path.Combine(_sDir, "sessions.txt"), "0 Disconnected\n5 Active " + Environment.UserName + "\n");
            _oService.ChangeSession(SessionChangeReason.SessionLogon, 5);
            WaitFor(() => CallArguments().Length == 3 && AgentRuns());
            Assert.Equal(new[] { "-DelayServer", "-ShutdownSrv", "-DelayServer" }, CallArguments());
            Assert.Contains("-DelayServer in session 5", NewLog());
            _oService.Stop();
            Assert.False(AgentRuns());
        }

        [Fact]
        public void LogoffOfTheInstallerStartsTheAgentOutsideTheSession()
        {
            StartService(true, "3 Active " + Environment.UserName + "\n");
            WaitFor(() => AgentRuns() && NewLog().Contains("-DelayServer in session 3"));
            File.WriteAllText(Path.Combine(_sDir, "sessions.txt"), "");
            _oService.ChangeSession(SessionChangeReason.SessionLogoff, 3);
            WaitFor(() => CallArguments().Length == 2);
            Assert.Equal(new[] { "-DelayServer", "-DelayServer" }, CallArguments());
            Assert.Contains("with the installer's token", NewLog());
            _oService.Stop();
            Assert.False(AgentRuns());
        }
    }
}
