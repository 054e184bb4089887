using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceProcess;
using GenieLog;
using NAT.INFRA;
using System.IO;
using System.Xml;
using Ionic.Zip;
using Dalvonia;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;


namespace DalvoniaService
{




    public class DalvoniaService : ServiceBase
    {
        #region Logging
        private void LogToEventViewer(string sMessage, System.Diagnostics.EventLogEntryType type = EventLogEntryType.Information)
        {
            try
            {
                string sName = Dalvonia.Settings.GetInstance()._brandingVars.IsBranded ? Dalvonia.Settings.GetInstance()._brandingVars.ProductName + "Service" : "DalvoniaService";
                if (!EventLog.SourceExists(sName))
                {
                    EventLog.CreateEventSource(sName, "Application");
                }
	            EventLog.WriteEntry(sName, sMessage, type);
            }
            catch (Exception /*ex*/)
            {
            }
        }

        private void LogToFile(string sMessage, LogActionStatus stat = LogActionStatus.Normal, LogActionType type = LogActionType.Information)
        {
            try
            {
                if (null != oLogger)
                {
                    oLogger.LogToFile(sMessage, stat, type);
                }
            }
            catch (Exception /*ex*/)
            {
            }
        }

        private void LogException(string sMessage, Exception ex)
        {
            try
            {
                if (null != oLogger)
                {
                    oLogger.LogException(sMessage, ex);
                }
            }
            catch (Exception /*ex*/)
            {
            }
        }
        #endregion

        #region Vars

        private ManualResetEvent m_evtTerminateSignal = new ManualResetEvent(false);
        private const int _userCheckTime = 900000;
        private object _sessionCheckLock = new object();
        const UInt32 INFINITE = 0xFFFFFFFF;


        private GenieLog.Logger oLogger;
        private string m_sDalvoniaExePath;
        private string m_sQuavaNixExePath;
        private Thread m_threadMessageReceiver;
        private System.Timers.Timer _checkInstallerTimer;
        private Thread _ServiceStartThread;
        private UserProcess.ProcessStarter m_process;
        private UserSession m_UserSession;

        protected ExecuteRequestCallBack On_Request;

        private System.ComponentModel.IContainer components;

        public delegate void ExecuteRequestCallBack(string sPathWParams);

        #endregion


        #region Native Methods
        public enum LogonType : int
        {
            Interactive = 2,
            Network,
            Batch,
            Service,
            Unlock = 7,
            NetworkClearText,
            NewCredentials
        };

        enum LogonProvider : int
        {
            Default = 0,
            WinNT35,
            WinNT40,
            WinNT50
        };
        //********************************
        [DllImport("advapi32.DLL", SetLastError = true)]
        public static extern int LogonUser(string lpszUsername,
                                    string lpszDomain,
                                    string lpszPassword,
                                    int dwLogonType,
                                    int dwLogonProvider,
                                    out IntPtr phToken
                                    );



        [DllImport("advapi32.DLL")]
        public static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("advapi32.DLL")]
        public static extern bool RevertToSelf();

        [DllImport("kernel32.dll")]
        public extern static bool CloseHandle(IntPtr hToken);


        #region Kernel Object Access Control
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern uint SetNamedSecurityInfoW(
            string pObjectName,
            [In] SE_OBJECT_TYPE ObjectType,
            [In] SECURITY_INFORMATION SecurityInfo,
            [In] IntPtr psidOwner,
            [In] IntPtr psidGroup,
            [In] IntPtr pDacl,
            [In] IntPtr pSacl);

        [DllImport("Advapi32.dll", SetLastError = true)]
        static extern bool ConvertStringSidToSid(string StringSid, ref IntPtr Sid);

        #region enums
        /// <summary>
        /// Specifies the type of a windows NT object
        /// </summary>
        enum SE_OBJECT_TYPE
        {
            SE_UNKNOWN_OBJECT_TYPE = 0,
            /// <summary>
            /// Indicates a file or directory
            /// </summary>
            SE_FILE_OBJECT,
            /// <summary>
            /// Indicates a service
            /// </summary>
            SE_SERVICE,
            /// <summary>
            /// Indicates a printer
            /// </summary>
            SE_PRINTER,
            /// <summary>
            /// Indicates a registry key
            /// </summary>
            SE_REGISTRY_KEY,
            /// <summary>
            /// Indicates a network share
            /// </summary>
            SE_LMSHARE,
            /// <summary>
            /// Indicates a local kernel object
            /// </summary>
            SE_KERNEL_OBJECT,
            /// <summary>
            /// Indicates a window station or desktop object on the local computer
            /// </summary>
            SE_WINDOW_OBJECT,
            /// <summary>
            /// Indicates a directory service object or a property set or property of a directory service object. The 
	        /// name string for this object type is a full path identifying a particular object.
            /// </summary>
            SE_DS_OBJECT,
            /// <summary>
            /// Indicates a directory service object and all of its property sets and properties
            /// </summary>
            SE_DS_OBJECT_ALL,
            /// <summary>
            /// Indicates a provider-defined object
            /// </summary>
            SE_PROVIDER_DEFINED_OBJECT,
            /// <summary>
            /// Indicates a WMI object
            /// </summary>
            SE_WMIGUID_OBJECT,
            /// <summary>
            /// Indicates an object for a registry entry under WOW64
            /// </summary>
            SE_REGISTRY_WOW64_32KEY,
        }
        /// <summary>
        /// Used to specify the type of access control list (ACL) entry and to control inheritance of ACL entries.
        /// </summary>
        [Flags]
        enum SECURITY_INFORMATION : uint
        {
            /// <summary>
            /// Identifies the owner of the object's security descriptor.
            /// </summary>
            Owner = 0x00000001,
            /// <summary>
            /// Identifies the primary group of the object's security descriptor.
            /// </summary>
            Group = 0x00000002,
            /// <summary>
            /// Identifies the discretionary access control list (DACL) of the security descriptor.
            /// </summary>
            Dacl = 0x00000004,
            /// <summary>
            /// Identifies the system access control list (SACL) of the security descriptor.
            /// </summary>
            Sacl = 0x00000008,
            /// <summary>
            /// Prevents the DACL from being modified by any means.
            /// </summary>
            ProtectedDacl = 0x80000000,
            /// <summary>
            /// Prevents the SACL from being modified by any means.
            /// </summary>
            ProtectedSacl = 0x40000000,
            /// <summary>
            /// Causes the DACL inherited from the object's parent to be combined with a DACL supplied by a security descriptor to form the 
	        /// object's new DACL.
            /// </summary>
            UnprotectedDacl = 0x20000000,
            /// <summary>
            /// Causes the SACL inherited from the object's parent to be combined with a SACL supplied by a security descriptor to form the 
	        /// object's new SACL.
            /// </summary>
            UnprotectedSacl = 0x10000000
        }
        #endregion
#endregion
        #endregion
        #region Terminal Services Import

        [DllImport("shell32.dll", SetLastError = true)]
        static extern IntPtr CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);
        [DllImport("wtsapi32.dll")]

        static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);
        [DllImport("wtsapi32.dll")]
        static extern void WTSCloseServer(IntPtr hServer);
        [DllImport("wtsapi32.dll")]

        static extern Int32 WTSEnumerateSessions(
                System.IntPtr hServer,
                [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
                [MarshalAs(UnmanagedType.U4)] Int32 Version,
                ref System.IntPtr ppSessionInfo,
                [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);
        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);
        [DllImport("Wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            uint sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out System.IntPtr ppBuffer,
            out uint pBytesReturned);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private extern static Int32 WaitForSingleObject(IntPtr token, uint timeInterval);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private extern static Int32 GetLastError();

        enum WTS_INFO_CLASS : int
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo
        }

        public enum WTS_CONNECTSTATE_CLASS : int
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit,
        }

        struct WTS_SESSION_INFO
        {
            public Int32 SessionID;
            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }
        #region Session Id
        public static int nSessionId = -1;

        #endregion
        private bool IsServer(bool bForceFEaturesReload = false)
        {
            try
            {
                Settings oSettings = Settings.GetInstance();
                if (bForceFEaturesReload && !oSettings.LoadFeaturesXML())
                {
                    LogToFile("failed loading features", GenieLog.LogActionStatus.Normal, GenieLog.LogActionType.Information);
                }
                return oSettings.IsServerMode();
            }
            catch
            {
                return false;
            }

        }
        #endregion
        #region Service Starts Here

        public DalvoniaService()
        {
            InitializeComponent();


            Settings oSettings = Settings.GetInstance();
            oSettings.LoadFeaturesXML();

            // Service Config
            this.CanHandleSessionChangeEvent = true;
            CanStop = true;

            // our logger
            try
            {
                // Whenever a dalvonia process starts, it creates the logs folder if it reads its settings, since we're at the logoff-logoff point, there are no clients to modify the settings, so the logs folder won't show until we behave like one

                // so we create the directory here and try setting logs into it
                if (!System.IO.Directory.Exists(oSettings._DalvoniaPaths.LogsFolder))
                {
                    System.IO.Directory.CreateDirectory(oSettings._DalvoniaPaths.LogsFolder);
                }

                string sPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Logs");
                sPath = System.IO.Path.Combine(sPath, "ServiceLog.txt");
                LogSettings LogSettings = new LogSettings(true, GenieLog.LogActionType.Information, sPath, true, true, true);
                oLogger = new GenieLog.Logger("Service", LogSettings);
            }
            catch (Exception /*ex*/)
            {
            }






            LogToFile("Service Object Const", LogActionStatus.Normal, LogActionType.Information);

            m_evtTerminateSignal.Reset();



            LogToFile("Service Object Const -- Exit", LogActionStatus.Normal, LogActionType.Information);

        }

        private static void CheckInstallerCallback(Object objectState)
        {
            EventLog oEventLog = new EventLog("MyServiceLog", "workstation.example", "MyService");
            oEventLog.WriteEntry("MyService is polling");

        }

        private void LogonInstaller()
        {
            string sInstallerUser = "";
            string sInstallerDomain = "";
            string sInstallerPwd = "";
            string sInstallerSID = "";


            LogToFile("Querying user session", LogActionStatus.Normal, LogActionType.Information);
            if (UserSession.QueryCredentials(ref sInstallerUser, ref sInstallerDomain, ref sInstallerPwd, ref sInstallerSID, UserSession.CredFileName))
            {
                LogToFile("User session queried successfully", LogActionStatus.Normal, LogActionType.Information);
                m_UserSession = new UserSession(sInstallerUser, sInstallerDomain, sInstallerPwd, sInstallerSID);
                LogToFile("new user session created", LogActionStatus.Normal, LogActionType.Information);
                LogToFile("Modifying process privilages", LogActionStatus.Normal, LogActionType.Information);
                bool bPrivilegeModified = Privilege.ModifyProcessPrivilege("SeTcbPrivilege", true);
                LogToFile("process previlages modified: " + bPrivilegeModified.ToString(), LogActionStatus.Normal, LogActionType.Information);
                if (bPrivilegeModified)
                {
                    m_UserSession.SetLogger(oLogger);

                    bool bRet = m_UserSession.LogOn();
                    if (bRet)
                    {

                        LogToFile("User " + sInstallerUser + " Logged on Successfully. ", LogActionStatus.Normal, LogActionType.Information);
                        string sCommonAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                        try
                        {

                            if (m_UserSession.LoadProfile())
                            {
                                sCommonAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                                LogToFile("After LoadProfile : Common Application data path  " + sCommonAppPath, LogActionStatus.Normal, LogActionType.Information);
                                if (m_UserSession.Impersonate())
                                {

                                    sCommonAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                                    LogToFile("After Impersonate : Common Application data path  " + sCommonAppPath, LogActionStatus.Normal, LogActionType.Information);

                                    try
                                    {
                                        LogToFile("Try Connecting Mapped Drives... ", LogActionStatus.Normal, LogActionType.Information);
                                        if (m_UserSession.ConnectAllMappedDrives() == false)
                                        {
                                            LogToFile("Failed to connect mapped drives", LogActionStatus.Normal, LogActionType.Information);
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        LogToFile("Exception while connecting mapped drives: " + ex.Message, LogActionStatus.Normal, LogActionType.Information);

                                    }
                                }

                                else
                                {
                                    LogToFile("Failed to impersonate User Profile ", LogActionStatus.Normal, LogActionType.Error);
                                }

                            }

                        }
                        catch (Exception /*ex*/)
                        {
                            LogToFile("Failed to impersonate User Profile ", LogActionStatus.Normal, LogActionType.Error);

                        }

                    }
                   
                }
            }
        }

        private void ServiceStart()
        {
            //server mode
            LogToFile("server mode detected", LogActionStatus.Normal, LogActionType.Information);
            string sInstallerUser = "";
            string sInstallerDomain = "";
            string sInstallerPwd = "";
            string sInstallerSID = "";




            LogToFile("Querying user session", LogActionStatus.Normal, LogActionType.Information);
            if (UserSession.QueryCredentials(ref sInstallerUser, ref sInstallerDomain, ref sInstallerPwd, ref sInstallerSID, UserSession.CredFileName))
            {
                LogToFile("User session queried successfully", LogActionStatus.Normal, LogActionType.Information);
                m_UserSession = new UserSession(sInstallerUser, sInstallerDomain, sInstallerPwd, sInstallerSID);
                LogToFile("new user session created", LogActionStatus.Normal, LogActionType.Information);
                LogToFile("Modifying process privilages", LogActionStatus.Normal, LogActionType.Information);
                bool bPrivilegeModified = Privilege.ModifyProcessPrivilege("SeTcbPrivilege", true);
                LogToFile("process previlages modified: " + bPrivilegeModified.ToString(), LogActionStatus.Normal, LogActionType.Information);
                if (bPrivilegeModified)
                {
                    m_UserSession.SetLogger(oLogger);

                    int nSessionId = 0;




                    bool bRet = m_UserSession.LogOn();
                    if (bRet)
                    {

                        LogToFile("User " + sInstallerUser + " Logged on Successfully. ", LogActionStatus.Normal, LogActionType.Information);
                        string sCommonAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                        try
                        {

                            if (m_UserSession.LoadProfile())
                            {
                                sCommonAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                                LogToFile("After LoadProfile : Common Application data path  " + sCommonAppPath, LogActionStatus.Normal, LogActionType.Information);
                                if (m_UserSession.Impersonate())
                                {

                                    sCommonAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                                    LogToFile("After Impersonate : Common Application data path  " + sCommonAppPath, LogActionStatus.Normal, LogActionType.Information);
                                    try
                                    {
                                        LogToFile("Try Connecting Mapped Drives... ", LogActionStatus.Normal, LogActionType.Information);
                                        if (m_UserSession.ConnectAllMappedDrives() == false)
                                        {
                                            LogToFile("Failed to connect mapped drives", LogActionStatus.Normal, LogActionType.Information);
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        LogToFile("Exception while connecting mapped drives: " + ex.Message, LogActionStatus.Normal, LogActionType.Information);

                                    }
                                }

                                else
                                {
                                    LogToFile("Failed to impersonate User Profile ", LogActionStatus.Normal, LogActionType.Error);
                                }





                                string sStartDalvoniaCmd = System.Reflection.Assembly.GetExecutingAssembly().Location;
                                sStartDalvoniaCmd = System.IO.Path.GetDirectoryName(sStartDalvoniaCmd);
                                sStartDalvoniaCmd = System.IO.Path.Combine(sStartDalvoniaCmd, Dalvonia.Settings.GetInstance().MainExecName);
                                string sArgs = "";
                                string sCommand = "\"" + sStartDalvoniaCmd + "\" \"" + sArgs + "\"";
                                LogToFile(string.Format("Now will lunch   <{0}>   ", sCommand), LogActionStatus.Complete, LogActionType.Block);
                              
                                m_sDalvoniaExePath = sStartDalvoniaCmd;
                                string sQuavaNixExe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                                sQuavaNixExe = System.IO.Path.GetDirectoryName(sQuavaNixExe);
                                if(sQuavaNixExe != null)
                                sQuavaNixExe = System.IO.Path.Combine(sQuavaNixExe, Dalvonia.Settings.GetInstance().QuavaNixAppName);
                                m_sQuavaNixExePath = sQuavaNixExe;

                                if (Environment.OSVersion.Version.Major < 6)
                                {
                                    this.RestartDalvoniaInSession(nSessionId);
                                }
                                else if (IsInstallerStillActive(out nSessionId))
                                {
                                    this.RestartDalvoniaInSession(nSessionId);
                                }
                                else
                                {
                                    RunInSessionZERO();
                                }


                            }
                            else
                            {
                                LogToFile("ERROR: Failed while trying to load user profile . ", LogActionStatus.Normal, LogActionType.Error);
                            }

                        }
                        catch (Exception ex)
                        {
                            LogToFile("Failed while trying to load user profile . " + ex.Message, LogActionStatus.Normal, LogActionType.ExceptionRaised);

                        }

                    }
                    if (true == bRet)
                    {
                        string sCommonAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        string sLogonFailMarker = Path.Combine(sCommonAppPath, "CloudBackup");
                        sLogonFailMarker = Path.Combine(sLogonFailMarker, "{5C79C017-0261-45D2-96AD-DEFD3E256D46}");
                        sLogonFailMarker = Path.Combine(sLogonFailMarker, "logonfail");
                        if (!File.Exists(sLogonFailMarker))
                        {
                            sLogonFailMarker = Path.Combine(sCommonAppPath, "Zenmevio");
                            sLogonFailMarker = Path.Combine(sLogonFailMarker, "Dalvonia");
                            sLogonFailMarker = Path.Combine(sLogonFailMarker, "logonfail");
                        }

                        if (File.Exists(sLogonFailMarker))
                        {
                            File.Delete(sLogonFailMarker);
                        }
                    }
                    else
                    {
                        LogToFile("Error Logging user on ", LogActionStatus.Normal, LogActionType.Error);
                        string sCommonAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                        string sLogonFailMarker = Path.Combine(sCommonAppPath, "CloudBackup");
                        sLogonFailMarker = Path.Combine(sLogonFailMarker, "{5C79C017-0261-45D2-96AD-DEFD3E256D46}");
                        sLogonFailMarker = Path.Combine(sLogonFailMarker, "logonfail");
                        if (!File.Exists(sLogonFailMarker))
                        {
                            sLogonFailMarker = Path.Combine(sCommonAppPath, "Zenmevio");
                            sLogonFailMarker = Path.Combine(sLogonFailMarker, "Dalvonia");
                            sLogonFailMarker = Path.Combine(sLogonFailMarker, "logonfail");
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(sLogonFailMarker));
                        File.Create(sLogonFailMarker);



                        string sStartDalvoniaCmd = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        sStartDalvoniaCmd = Path.GetDirectoryName(sStartDalvoniaCmd);
                        sStartDalvoniaCmd = Path.Combine(sStartDalvoniaCmd,Dalvonia.Settings.GetInstance().MainExecName);
                        string sArgs = "";
                        string sCommand = "\"" + sStartDalvoniaCmd + "\" \"" + sArgs + "\"";
                         
                        LogToFile(string.Format("Now will lunch   <{0}>   ", sCommand), LogActionStatus.Complete, LogActionType.Block);
                     

                        m_sDalvoniaExePath = sStartDalvoniaCmd;
                        string sQuavaNixExe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        sQuavaNixExe = Path.GetDirectoryName(sQuavaNixExe);
                        if(sQuavaNixExe != null)sQuavaNixExe = Path.Combine(sQuavaNixExe, Settings.GetInstance().QuavaNixAppName);
                        m_sQuavaNixExePath = sQuavaNixExe;
                        if (Environment.OSVersion.Version.Major < 6)
                        {
                            this.RestartDalvoniaInSession(nSessionId);
                            return;
                        }
                        else if (IsInstallerStillActive(out nSessionId))
                        {
                            this.RestartDalvoniaInSession(nSessionId);
                            return;
                        }
                    }
                }
                else
                {
                    LogToFile("Failed to set backup Privilege", LogActionStatus.Normal, LogActionType.Error);
                }

            }
            else
            {
                LogToFile("failed to query credentials", LogActionStatus.Normal, LogActionType.Information);
            }
        }

        protected override void OnStart(string[] args)
        {
            string brandingPrefix = Dalvonia.Settings.GetInstance()._brandingVars.IsBranded ? Dalvonia.Settings.GetInstance()._brandingVars.ProductName : "Dalvonia";
            this.LogToEventViewer(string.Format("{0} Service is starting", brandingPrefix), EventLogEntryType.Information);
            try
            {
                LogToFile("OnStart -- Begin", LogActionStatus.Normal, LogActionType.Information);
                // start message receving thread...
                LogToFile("Starting receiver thread", LogActionStatus.Normal, LogActionType.Information);
                LogToFile("Start Populating sessions", LogActionStatus.Normal, LogActionType.Information);
                LogToFile("*****************************************************\n", LogActionStatus.Normal, LogActionType.Information);

                List<string> liSessionInfos = Diagnose.PopulateSessionsList();
                foreach (string sLine in liSessionInfos)
                {
                    LogToFile(sLine, LogActionStatus.Normal, LogActionType.Information);
                }
                LogToFile("\n*****************************************************\n", LogActionStatus.Normal, LogActionType.Information);
                LogToFile("End Populating sessions", LogActionStatus.Normal, LogActionType.Information);

                m_threadMessageReceiver = new System.Threading.Thread(MessageReceiverThread);
                m_threadMessageReceiver.Start(new ExecuteRequestCallBack(OnExecuteRequest));

                _eventCheckSession += OnCheckSession;

                LogToFile("Checking if server mode", LogActionStatus.Normal, LogActionType.Information);



                if (IsServer(true))
                {
                    if (_ServiceStartThread != null && _ServiceStartThread.IsAlive)
                    {
                        LogToFile("Service already started", LogActionStatus.Normal, LogActionType.Information);
                        return;
                    }
                    try
                    {
                        this.RequestAdditionalTime(300000);
                    }
                    catch (NotImplementedException)
                    {
                        // Mono's ServiceBase lacks it; the start goes on without more time
                    }

                    _checkInstallerTimer = new System.Timers.Timer(_userCheckTime);
                    _checkInstallerTimer.Elapsed += CheckUserEleapsed;
                    _checkInstallerTimer.Start();

                    _ServiceStartThread = new Thread(new ThreadStart(ServiceStart));
                    _ServiceStartThread.Start();

                }
				string startedBrandingPrefix = Dalvonia.Settings.GetInstance()._brandingVars.IsBranded ? Dalvonia.Settings.GetInstance()._brandingVars.ProductName : "Dalvonia";
                this.LogToEventViewer(string.Format("{0} Service started", startedBrandingPrefix), EventLogEntryType.Information);
                LogToFile("Exit--OnStart", LogActionStatus.Normal, LogActionType.Information);

            }
            catch (Exception ex)
            {
                this.LogToEventViewer(ex.Message + "\n" + ex.StackTrace, EventLogEntryType.Error);
            }

        }

        private static String PROCESSNAME = "Dalvonia";

        private static Process GetDalvoniaProcess(string processName="")
        {
            string toBeSearched = PROCESSNAME;
            if (!string.IsNullOrEmpty(processName))
            {
                toBeSearched = processName;
            }
            else if (Dalvonia.Settings.GetInstance()._brandingVars.IsBranded)
            {
                toBeSearched = Dalvonia.Settings.GetInstance()._brandingVars.ProductName;
            }

            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                try
                {
                    if (process.ProcessName == toBeSearched)
                    {
                        return process;
                    }
                }
                catch (InvalidOperationException)
                {
                    // it exited since the list was taken: Mono reads the name only now
                }
            }
            return null;

        }

        private void CheckUserEleapsed(object sender, System.Timers.ElapsedEventArgs e)
        {

            LogToFile("#########Check User Elapsed######################", LogActionStatus.Normal, LogActionType.Information);
            Process process = GetDalvoniaProcess();
            int nSessionId = -1;
            if (IsInstallerStillActive(out nSessionId))
            {
                string sExitMarkerFile = Settings.GetExitConfigPath();
                if (process == null || process.SessionId != nSessionId)
                {
                    LogToFile("Dalvonia is not running or is running in a different session than the installer, terminating and starting in the user session", LogActionStatus.Normal, LogActionType.Information);
                    try
                    {
                        if (process != null)
                        {
                            LogToFile("Killing Dalvonia as it is running in different session ...", LogActionStatus.Normal, LogActionType.Information);
                            ShutdownDalvonia();
                            LogToFile("Dalvonia Killed. REVERT TO SELF. then run Dalvonia in session " + nSessionId, LogActionStatus.Normal, LogActionType.Information);
                        }
                        else
                        {

                            LogToFile("Dalvonia is not running", LogActionStatus.Normal, LogActionType.Information);
                            if (File.Exists(sExitMarkerFile))
                            {
                                LogToFile("User manual exit detected, will not run Dalvonia", LogActionStatus.Normal, LogActionType.Information);
                                return;
                            }
                        }
                        RevertToSelf();
                        m_process = new UserProcess.ProcessStarter(m_sDalvoniaExePath, m_sDalvoniaExePath, "-DelayServer");
                        m_process.SetLogger(oLogger);
                        m_process.RunWithTokenInSession(m_UserSession.UserToken, nSessionId);
                        Process newProcess = GetDalvoniaProcess();
                        if (newProcess == null)
                        {
                            LaunchInSessionIdWithRetries(nSessionId);
                        }

                    }
                    catch (Exception ex)
                    {
                        LogException("Failed to Restart Dalvonia . Reason : ", ex);
                    }



                }
            }
            else if (process == null)
            {
                //maybe the installer exited without verifying its not active.. or moved to another session similar to the installer pissibly the user logged out and logged back while uninstalation.. this will result in not killing the process..
                //so we run in session 0
                LogToFile("No Dalvonia session was found, checking if the user has manually exited the process", LogActionStatus.Normal, LogActionType.Information);
                string sExitMarkerFile = Settings.GetExitConfigPath();
                if (!File.Exists(sExitMarkerFile))
                {
                    try
                    {
                        LogToFile("Could not find exit marker, starting Dalvonia in System session", LogActionStatus.Normal, LogActionType.Information);
                        RunInSessionZERO();
                        LogToFile("Dalvonia started successfully", LogActionStatus.Normal, LogActionType.Information);
                    }
                    catch (Exception ex)
                    {
                        LogException("Failed starting Dalvonia in session 0", ex);
                    }

                }
            }
        }

        private void RunInSessionZERO(string sApp = "", string Args = "")
        {
            RevertToSelf();
            string strApplicationName = m_sDalvoniaExePath;
            if (string.IsNullOrEmpty(sApp) == false)
            {
                strApplicationName = sApp;
            }

            LogToFile("Args= " + Args, LogActionStatus.Normal, LogActionType.Information);
            LogToFile("sApp= " + sApp, LogActionStatus.Normal, LogActionType.Information);
            if (string.IsNullOrEmpty(Args))
            {
                LogToFile("Launching: " + strApplicationName + " -DelayServer", LogActionStatus.Normal, LogActionType.Information);
                m_process = null;
                m_process = new UserProcess.ProcessStarter(strApplicationName, strApplicationName, "-DelayServer");
                m_process.SetLogger(oLogger);
            }
            else
            {
                LogToFile("Launching: " + strApplicationName + " " + Args, LogActionStatus.Normal, LogActionType.Information);
                m_process = null;
                m_process = new UserProcess.ProcessStarter(strApplicationName, strApplicationName, Args);
                m_process.SetLogger(oLogger);
            }
            int iRet = m_process.RunWithToken(m_UserSession.UserToken);
            if (iRet != 0)
            {
                LogToFile(string.Format("Win Error Code <{0}>   ", iRet), LogActionStatus.Complete, LogActionType.Block);
            }
        }
        #endregion
        #region Service Stops Here

        protected override void OnStop()
        {
            string stoppingBrandingPrefix = Dalvonia.Settings.GetInstance()._brandingVars.IsBranded ? Dalvonia.Settings.GetInstance()._brandingVars.ProductName : "Dalvonia";
            this.LogToEventViewer(string.Format("Stopping {0} service", stoppingBrandingPrefix), EventLogEntryType.Information);

            if (null != m_evtTerminateSignal)
            {
                LogToFile("Aborting message receiver thread", LogActionStatus.Normal, LogActionType.Information);
                m_evtTerminateSignal.Set();
                if (m_threadMessageReceiver != null && m_threadMessageReceiver.IsAlive)
                {
                    m_threadMessageReceiver.Join();
                }

            }
            if (m_UserSession != null)
            {
                try
                {
                    LogToFile("Shutting down dalvonia", LogActionStatus.Normal, LogActionType.Information);
                    ShutdownDalvonia();
                }
                catch (Exception ex)
                {
                    LogToFile("Exception While closing Dalvonia: " + ex.Message, LogActionStatus.Normal, LogActionType.ExceptionRaised);
                }
               try
               {
                    if(_ServiceStartThread != null && _ServiceStartThread.IsAlive)
                    {
                        LogToFile("Aborting start thread as its still running", LogActionStatus.Normal, LogActionType.Information);
                        _ServiceStartThread.Abort();
                        _ServiceStartThread.Join();
                    }
               }catch(Exception ex)
               {
                    LogToFile("Exception while Aborting start Thread: " + ex.Message, LogActionStatus.Normal, LogActionType.ExceptionRaised);
               }
                m_UserSession.UnloadProfile();

            }

			string brandingPrefix = Dalvonia.Settings.GetInstance()._brandingVars.IsBranded ? Dalvonia.Settings.GetInstance()._brandingVars.ProductName : "Dalvonia";
            this.LogToEventViewer(string.Format("{0} service stopped", brandingPrefix), EventLogEntryType.Information);
            base.OnStop();

        }
        #endregion

        #region Message Passing... MessageReceiverThread & OnExecuteRequest

        /// <summary>
        /// Sets the DACL of a named kernel object
        /// The sample sets a NULL DACL, which allows all access to the object
        /// </summary>
        /// <param name="objectName">Name of the object to update the DACL on</param>
        public static void SetKernelObjectDACL(string objectName)
        {
            IntPtr pSid = IntPtr.Zero;

            SECURITY_INFORMATION secInfo = SECURITY_INFORMATION.Dacl;

            SecurityIdentifier id = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            id.Translate(typeof(NTAccount));
            ConvertStringSidToSid(id.ToString(), ref pSid);
            SetNamedSecurityInfoW(
                objectName, SE_OBJECT_TYPE.SE_KERNEL_OBJECT, secInfo, pSid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);


        }

        private sealed class StringOnlySerializationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                throw new SerializationException("Unexpected type in message: " + typeName);
            }
        }


        public void MessageReceiverThread(object oCallback)
        {
            this.LogToFile("MessageReceiverThread Started....", LogActionStatus.Complete, LogActionType.Block);
            ExecuteRequestCallBack callback = (ExecuteRequestCallBack)oCallback;


            Mutex mutex = null;
            EventWaitHandle hEvent = null;
            MemoryMappedFile mapFile = null;
            bool bMutexWasCreated = false;
            //Security Stuff...
            MutexSecurity mutexsecurity = new MutexSecurity();
            SecurityIdentifier everybodySID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            MutexAccessRule mar = new MutexAccessRule(everybodySID, MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow);

            try
            {
                mutexsecurity.AddAccessRule(mar);
                try
                {
                    mutex = new Mutex(false, "Global\\Zenmevio.Dalvonia.Net.MESSAGE_MUTEX", out bMutexWasCreated, mutexsecurity);

                }
                catch (Exception)
                {
                }

                EventWaitHandleSecurity eventsecurity = new EventWaitHandleSecurity();

                SecurityIdentifier securitySID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                EventWaitHandleAccessRule EHAR = new EventWaitHandleAccessRule(securitySID, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow);
                eventsecurity.AddAccessRule(EHAR);
                try
                {
                    hEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\Zenmevio.Dalvonia.Net.MESSAGE_EVENT", out bMutexWasCreated, eventsecurity);
                }
                catch (Exception)
                {
                    hEvent = EventWaitHandle.OpenExisting("Global\\Zenmevio.Dalvonia.Net.MESSAGE_EVENT", EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                }
                try
                {
                    mapFile = new MemoryMappedFile("", MapProtection.PageReadWrite, MapAccess.FileMapAllAccess, 2048, "Global\\Zenmevio.Dalvonia.Net.AgentServiceMapping");
                }
                catch { }

                SetKernelObjectDACL("Global\\Zenmevio.Dalvonia.Net.AgentServiceMapping");
            }
            catch (Exception e)
            {
                this.LogToFile(string.Format("Exception happened while initializing Kernel Objects . Desc : {0}", e.Message), LogActionStatus.Complete, LogActionType.Block);
                this.LogToEventViewer("Exception happened while initializing Kernel Objects . Desc : " + e.Message, EventLogEntryType.Error);
            }


            WaitHandle[] messageEventHandles = { 
                                        hEvent,
                                        m_evtTerminateSignal
                                    };
            WaitHandle[] messageMutexHandles = { 
                                        mutex,
                                        m_evtTerminateSignal
                                    };


            bool bMutexAcquired = false;
            try
            {
                while (true)
                {
                    try
                    {

                        this.LogToFile("Waiting for 'Message posted' event to be triggered by a client", LogActionStatus.Complete, LogActionType.Block);
                        int index = WaitHandle.WaitAny(messageEventHandles);
                        if (index == 1)
                        {
                            this.LogToFile("Terminate Signal has been received while waiting for command", LogActionStatus.Complete, LogActionType.Block);
                            m_evtTerminateSignal.Reset();
                            return;
                        }

                        this.LogToFile(string.Format("Message posted event has been triggered by client"), LogActionStatus.Complete, LogActionType.Block);
                        hEvent.Reset();
                        index = WaitHandle.WaitAny(messageMutexHandles);

                        if (index == 1)
                        {
                            this.LogToFile("Terminate Signal has been received while acquiring Mutex", LogActionStatus.Complete, LogActionType.Block);
                            m_evtTerminateSignal.Reset();
                            return;
                        }

                        bMutexAcquired = true;


                        BinaryFormatter formatter = new BinaryFormatter();
                        formatter.Binder = new StringOnlySerializationBinder();
                        MapViewStream stream = mapFile.MapView(MapAccess.FileMapAllAccess, 0, 2048);
                        stream.Position = 0;
                        string sPathWParams = (string)formatter.Deserialize(stream);
                        stream.Close();

                        callback.Invoke(sPathWParams);

                    }
                    catch (Exception e)
                    {
                        this.LogToFile(string.Format("Exception occured while processing incoming messages from clients . Desc : <{0}> ", e.Message), LogActionStatus.Complete, LogActionType.Block);
                        this.LogToEventViewer("Exception occurred while processing incoming messages from clients . Desc : " + e.Message, EventLogEntryType.Error);
                    }
                    finally
                    {
                        if (bMutexAcquired)
                        {
                            mutex.ReleaseMutex();
                            bMutexAcquired = false;
                        }
                    }
                }
            }
            catch
            {
                if (hEvent != null)
                {
                    hEvent.Reset();
                }
            }
        }

        public static string[] CommandLineToArgs(string commandLine)
        {
            int argc;
            var argv = CommandLineToArgvW(commandLine, out argc);
            if (argv == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception();
            try
            {
                var args = new string[argc];
                for (var i = 0; i < args.Length; i++)
                {
                    var p = Marshal.ReadIntPtr(argv, i * IntPtr.Size);
                    args[i] = Marshal.PtrToStringUni(p);
                }

                return args;
            }
            finally
            {
                Marshal.FreeHGlobal(argv);
            }
        }

        protected void OnExecuteRequest(string sPathWParams)
        {

            LogToFile(string.Format("Execute Request received {0}", sPathWParams), LogActionStatus.Complete, LogActionType.Block);

            System.Console.WriteLine("Message Received in Main Thread : {0}", sPathWParams);

            string[] aExePath = sPathWParams.Split('|');
            if (aExePath.Length < 3)
            {
                LogToFile(string.Format("String <{0}> doesn't contain \"|\" separated tokens ", sPathWParams), LogActionStatus.Complete, LogActionType.Block);
                return;
            }
            LogToFile(string.Format("After splitting , we got {0} tokens in array ", aExePath.Length), LogActionStatus.Complete, LogActionType.Block);
            LogToFile(string.Format("Executable Path :  <{0}> ", aExePath[0] ?? ""), LogActionStatus.Complete, LogActionType.Block);
            LogToFile(string.Format("Arguments       :  <{0}> ", aExePath[1] ?? ""), LogActionStatus.Complete, LogActionType.Block);
            LogToFile(string.Format("Requester Info  :  <{0}> ", aExePath[2] ?? ""), LogActionStatus.Complete, LogActionType.Block);

            string username;
            string domain;
            string sSID;
            try
            {
                string info = aExePath[2];
                Arguments InfoOptions = new Arguments(CommandLineToArgs(info));
                username = InfoOptions["usr"] ?? "";
                domain = InfoOptions["dom"] ?? "";
                sSID = InfoOptions["sid"] ?? "";
            }
            catch (Exception /*ex*/)
            {
                username = domain = sSID = "";
            }

            if (this.runInActiveUserSession(aExePath, username, domain, sSID))
            {
                LogToFile(string.Format("<{0}> ran successfully", aExePath[0]), LogActionStatus.Complete, LogActionType.Block);
            }
            else
            {
                LogToFile(string.Format("Failed to execute   :  <{0}> ", aExePath[0]), LogActionStatus.Complete, LogActionType.Block);
            }
        }

        protected bool runInActiveUserSession(string[] args, string username = "", string domain = "", string sSID="")
        {
            string sCmd = "\"" + args[0] + "\" \"" + args[1] + "\"";
            
            LogToFile(string.Format("Now will lunch   <{0}>   ", sCmd), LogActionStatus.Complete, LogActionType.Block);
            LogToFile("Requester username: " + username, LogActionStatus.Normal, LogActionType.Information);
            LogToFile("Requester domain: " + domain, LogActionStatus.Normal, LogActionType.Information);
            LogToFile("Requester SID: " + sSID, LogActionStatus.Normal, LogActionType.Information);

            UserProcess.ProcessStarter Starter = new UserProcess.ProcessStarter(args[0], args[0], args[1],username,domain,sSID);
            Starter.SetLogger(oLogger);
            int iRet = Starter.Run();
            if (iRet != 0)
            {
                LogToFile(string.Format("Win Error Code <{0}>   ", iRet), LogActionStatus.Complete, LogActionType.Block);
                LogToFile("Failed to start dalvonia normally, reverting to token method", LogActionStatus.Normal, LogActionType.Information);
                try
                {
                    this.RunInSessionZERO(args[0], args[1]);
                }
                catch (Exception ex)
                {
                    this.LogToFile("Could not run process, Reason: " + ex.Message,LogActionStatus.Normal,LogActionType.ExceptionRaised);
                }
            }

            return true;
        }

        #endregion

        protected void ReadData()
        {
            string sPwd = "<zip-password>";
            string sTargetPath = @"C:\";

            using (MemoryStream stream = new MemoryStream())
            {


                using (ZipFile zip = ZipFile.Read(sTargetPath))
                {
                    ZipEntry e = zip["data.xml"];

                    e.ExtractWithPassword(stream, sPwd);
                }

                byte[] result = new byte[10240];
                stream.Read(result, 0, -1);
                string xmlResult = Encoding.ASCII.GetString(result);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.InnerXml = xmlResult;
            }




        }

        protected void RunWithUser(string executable, string args, string domain, string username, string pass)
        {

        }

        private void GetInstallerUsernameAndDomain(out string username, out string domain, out string SID)
        {
            if (this.m_UserSession == null)
            {
                LogToFile("User session is null", LogActionStatus.Normal, LogActionType.Information);
                username = String.Empty;
                domain = String.Empty;
                SID = string.Empty;
                return;

            }
            if (string.IsNullOrEmpty(this.m_UserSession.m_sUser))
            {
                LogToFile("session username is empty", LogActionStatus.Normal, LogActionType.Information);
                username = String.Empty;
                domain = String.Empty;
                SID = string.Empty;
                return;
            }

            string sInstallerUser = this.m_UserSession.m_sUser;
            string sInstallerDomain = this.m_UserSession.m_sDomain;
            SID = this.m_UserSession.m_sSID;
            if (string.IsNullOrEmpty(sInstallerDomain))
            {
                if (sInstallerUser.Contains("@"))
                {
                    string[] arrUserParts = sInstallerUser.Split('@');
                    string sUser = arrUserParts[0];
                    sInstallerDomain = arrUserParts[1];
                    if (string.IsNullOrEmpty(sUser))
                    {
                        sInstallerUser = this.m_UserSession.m_sUser;
                        sInstallerDomain = String.Empty;
                    }
                    else
                    {
                        sInstallerUser = sUser;
                    }
                    if (sInstallerDomain.Contains("."))
                    {
                        sInstallerDomain = sInstallerDomain.Remove(sInstallerDomain.IndexOf('.'));
                    }
                }
                else if (sInstallerUser.Contains(@"\"))
                {
                    string[] arrUserParts = sInstallerUser.Split('\\');
                    sInstallerDomain = arrUserParts[0];
                    string sUser = arrUserParts[1];
                    if (string.IsNullOrEmpty(sUser))
                    {
                        sInstallerUser = this.m_UserSession.m_sUser;
                        sInstallerDomain = String.Empty;
                    }
                    else
                    {
                        sInstallerUser = sUser;
                    }
                    if (sInstallerDomain.Contains("."))
                    {
                        sInstallerDomain = sInstallerDomain.Remove(sInstallerDomain.IndexOf('.'));
                    }
                }
            }
            else if (sInstallerDomain.Contains("."))
            {
                sInstallerDomain = sInstallerDomain.Remove(sInstallerDomain.IndexOf('.'));
            }


            LogToFile("Installer username: " + sInstallerUser, LogActionStatus.Normal, LogActionType.Information);
            LogToFile("Installer Domain: " + sInstallerDomain, LogActionStatus.Normal, LogActionType.Information);

            username = sInstallerUser;
            domain = sInstallerDomain;
        }
        private bool IsInstallerStillActive(out int sessionId)
        {
            LogToFile("Checking if installer is still active", LogActionStatus.Normal, LogActionType.Information);
            string username = string.Empty;
            string domain = string.Empty;
            string SID = string.Empty;
            GetInstallerUsernameAndDomain(out username, out domain, out SID);

            LogToFile("Installer name: " + username, LogActionStatus.Normal, LogActionType.Information);
            LogToFile("Installer domain: " + domain, LogActionStatus.Normal, LogActionType.Information);
            LogToFile("Installer SID: " + SID, LogActionStatus.Normal, LogActionType.Information);

            if (string.IsNullOrEmpty(username))
            {
                LogToFile("Failed to get installer username from file", LogActionStatus.Normal, LogActionType.Information);
                sessionId = 0;
                return false;
            }


            return IsUserStillActive("", username, domain, SID,out sessionId);
        }

        #region Terminal Services Helper Functions

        private IntPtr OpenServer(String Name)
        {
            return WTSOpenServer(Name);
        }


        private void CloseServer(IntPtr ServerHandle)
        {
            WTSCloseServer(ServerHandle);
        }
        private bool IsUserStillActiveXP(string ServerName, string username, string domain, string SID, ref int sessionId)
        {
            LogToFile("Enumerating sessions", LogActionStatus.Normal, LogActionType.Information);
            if (domain.Contains("."))
            {
                domain = domain.Remove(domain.IndexOf('.'));
            }
            IntPtr server = IntPtr.Zero;

            server = OpenServer(ServerName);
            int count = 0;
            try
            {
                IntPtr ppSessionInfo = IntPtr.Zero;
                IntPtr ppUserName = IntPtr.Zero;
                IntPtr ppDomainName = IntPtr.Zero;
                Int32 dwCount = 0;




                Int32 dwRetVal = WTSEnumerateSessions(server, 0, 1, ref ppSessionInfo, ref dwCount);
                Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                IntPtr currentSession = ppSessionInfo;
                UInt32 bytes = 0;
                if (dwRetVal != 0)
                {
                    for (Int32 i = 0; i < dwCount; i++)
                    {
                        WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure(currentSession, typeof(WTS_SESSION_INFO));
                        currentSession = currentSession + dataSize;


                        LogToFile("Checking info for sessionId = " + si.SessionID.ToString(), LogActionStatus.Normal, LogActionType.Information);
                        WTSQuerySessionInformation(server, Convert.ToUInt32(si.SessionID), WTS_INFO_CLASS.WTSUserName, out ppUserName, out bytes);
                        WTSQuerySessionInformation(server, Convert.ToUInt32(si.SessionID), WTS_INFO_CLASS.WTSDomainName, out ppDomainName, out bytes);
                        string parsedUserName = Marshal.PtrToStringAnsi(ppUserName);
                        string parsedDomainName = Marshal.PtrToStringAnsi(ppDomainName);
                        LogToFile("Domain and User: " + parsedDomainName + @"\" + parsedUserName, LogActionStatus.Normal, LogActionType.Information);

                        string fullUserDomain = parsedUserName;
                        if (!string.IsNullOrEmpty(parsedDomainName))
                        {
                            fullUserDomain += "@" + parsedDomainName;
                        }
                        string sCurrentUserSID = "";
                        try
                        {
                            sCurrentUserSID = WindowsAccountManager.GetAccountSid(fullUserDomain);

                        }
                        catch (Exception exx)
                        {
                            this.LogException("Failed getting session SID: " + exx.Message, exx);
                        }
                        LogToFile("Installer SID: " + SID, LogActionStatus.Normal, LogActionType.Information);
                        LogToFile("Current SID: " + sCurrentUserSID, LogActionStatus.Normal, LogActionType.Information);
                        if (string.IsNullOrEmpty(SID) || string.IsNullOrEmpty(sCurrentUserSID))
                        {

                            if (string.Compare(parsedUserName, username, true) == 0
                        &&
                        (
                        string.IsNullOrEmpty(domain)
                        ||
                        string.Compare(parsedDomainName, domain, true) == 0))
                            {
                                LogToFile("Installer session still active (user/domain match)", LogActionStatus.Normal, LogActionType.Information);
                                sessionId = si.SessionID;
                                count++;
                            }

                        }
                        else
                        {
                            if (SID.CompareTo(sCurrentUserSID) == 0)
                            {
                                LogToFile("Installer session still active (SID match)", LogActionStatus.Normal, LogActionType.Information);
                                sessionId = si.SessionID;
                                count++;

                            }
                        }
                    }
                    LogToFile("User: " + username + " is not active", LogActionStatus.Normal, LogActionType.Information);

                    WTSFreeMemory(ppSessionInfo);
                    WTSFreeMemory(ppUserName);
                    WTSFreeMemory(ppDomainName);
                }

            }
            catch(Exception ex)
            {
                LogToFile("IsUserStillActive Exception ....... Ex.Message ::: " + ex.Message, LogActionStatus.Normal, LogActionType.Information);
            }
            finally
            {
                CloseServer(server);
            }
            if (count > 1)
            {
                return true;
            }
            sessionId = 0;
            return false;

        }

        private bool IsUserStillActive(string ServerName, string username, string domain, string SID,out int sessionId)
        {
            LogToFile("Enumerating sessions", LogActionStatus.Normal, LogActionType.Information);
            if (domain.Contains("."))
            {
                domain = domain.Remove(domain.IndexOf('.'));
            }
            IntPtr server = IntPtr.Zero;

            server = OpenServer(ServerName);

            try
            {
                IntPtr ppSessionInfo = IntPtr.Zero;
                IntPtr ppUserName = IntPtr.Zero;
                IntPtr ppDomainName = IntPtr.Zero;
                Int32 dwCount = 0;




                Int32 dwRetVal = WTSEnumerateSessions(server, 0, 1, ref ppSessionInfo, ref dwCount);
                Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                IntPtr currentSession = ppSessionInfo;
                UInt32 bytes = 0;
                if (dwRetVal != 0)
                {
                    for (Int32 i = 0; i < dwCount; i++)
                    {
                        WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure(currentSession, typeof(WTS_SESSION_INFO));
                        currentSession = currentSession + dataSize;


                        LogToFile("Checking info for sessionId = " + si.SessionID.ToString(), LogActionStatus.Normal, LogActionType.Information);
                        WTSQuerySessionInformation(server, Convert.ToUInt32(si.SessionID), WTS_INFO_CLASS.WTSUserName, out ppUserName, out bytes);
                        WTSQuerySessionInformation(server, Convert.ToUInt32(si.SessionID), WTS_INFO_CLASS.WTSDomainName, out ppDomainName, out bytes);
                        string parsedUserName = Marshal.PtrToStringAnsi(ppUserName);
                        string parsedDomainName = Marshal.PtrToStringAnsi(ppDomainName);
                        LogToFile("Session state: " + si.State.ToString(), LogActionStatus.Normal, LogActionType.Information);
                        if (si.State != WTS_CONNECTSTATE_CLASS.WTSActive && si.State != WTS_CONNECTSTATE_CLASS.WTSConnected)
                        {
                            LogToFile(string.Format("Session: {0} is currently disconnected/inactive, checking other sessions", si.SessionID.ToString()), LogActionStatus.Normal, LogActionType.Information);
                        }
                        else
                        {
                          
                            LogToFile("Domain and User: " + parsedDomainName + @"\" + parsedUserName, LogActionStatus.Normal, LogActionType.Information);

                            string fullUserDomain = parsedUserName;
                            if (!string.IsNullOrEmpty(parsedDomainName))
                            {
                                fullUserDomain += "@" + parsedDomainName;
                            }
                            string sCurrentUserSID = "";
                            try
                            {
                                sCurrentUserSID = WindowsAccountManager.GetAccountSid(fullUserDomain);

                            }
                            catch (Exception exx)
                            {
                                this.LogException("Failed getting session SID: ", exx);
                            }
                            LogToFile("Installer SID: " + SID, LogActionStatus.Normal, LogActionType.Information);
                            LogToFile("Current SID: " + sCurrentUserSID, LogActionStatus.Normal, LogActionType.Information);
                            if (string.IsNullOrEmpty(SID) || string.IsNullOrEmpty(sCurrentUserSID))
                            {
                                if (string.Compare(parsedUserName, username, true) == 0
                            &&
                            (
                            string.IsNullOrEmpty(domain)
                            ||
                            string.Compare(parsedDomainName, domain, true) == 0))
                                {
                                    LogToFile("Installer session still active (username/domain match)", LogActionStatus.Normal, LogActionType.Information);
                                    WTSFreeMemory(ppSessionInfo);
                                    WTSFreeMemory(ppUserName);
                                    WTSFreeMemory(ppDomainName);
                                    sessionId = si.SessionID;
                                    return true;
                                }

                            }
                            else
                            {
                                if (SID.CompareTo(sCurrentUserSID) == 0)
                                {
                                    LogToFile("Installer session still active (SID match)", LogActionStatus.Normal, LogActionType.Information);
                                    WTSFreeMemory(ppSessionInfo);
                                    WTSFreeMemory(ppUserName);
                                    WTSFreeMemory(ppDomainName);
                                    sessionId = si.SessionID;
                                    return true;

                                }
                            }
                        }
                    }

                    LogToFile("User: " + username + " is not active", LogActionStatus.Normal, LogActionType.Information);

                    WTSFreeMemory(ppSessionInfo);
                    WTSFreeMemory(ppUserName);
                    WTSFreeMemory(ppDomainName);
            
                }
            }
            catch (Exception ex)
            {
                LogToFile("IsUserStillActive Exception ....... Ex.Message ::: " + ex.Message, LogActionStatus.Normal, LogActionType.Information);
                
            }
            finally
            {
                CloseServer(server);
            }
            sessionId = 0;
            return false;

        }

        #endregion
        private int KillProcess(Process p, bool bWait=false)
        {
            p.Kill();
            if (bWait)
            {

                p.WaitForExit();
            }
            return 0;

        }

        private void ShutdownDalvonia()
        {
            //shutdown Dalvonia
   			string brandingPrefix = Dalvonia.Settings.GetInstance()._brandingVars.IsBranded ? Dalvonia.Settings.GetInstance()._brandingVars.ProductName : "Dalvonia";


            UserProcess.ProcessStarter Starter = new UserProcess.ProcessStarter(m_sDalvoniaExePath, m_sDalvoniaExePath, "-ShutdownSrv");
            Starter.SetLogger(oLogger);

            if (Starter != null)        // if we have a starter process, then it didn't shutdown alone
            {
                int nRetVal = Starter.Run();

                LogToFile("Dalvonia Shut down sent, with error: " + nRetVal.ToString(), LogActionStatus.Normal, LogActionType.Information);

                Starter.WaitForExit();

                // so we check 1 - Dalvonia is running? if yes, wait for some time, then close it by force
                int counter = 0;
                while (GetDalvoniaProcess(brandingPrefix) != null)
                {
                    LogToFile("Dalvonia is still running", LogActionStatus.Normal, LogActionType.Information);
                    Thread.Sleep(500);
                    counter += 1;
                    if (counter >= 30)
                    {
                        LogToFile("Dalvonia is still running, killing it", LogActionStatus.Normal, LogActionType.Information);
                        KillProcess(GetDalvoniaProcess(brandingPrefix), true);
                    }
                }
            }
            else
            {
                KillProcess(GetDalvoniaProcess(brandingPrefix), true);
            }

            UserProcess.ProcessStarter quavaNixStarter = new UserProcess.ProcessStarter(m_sQuavaNixExePath, m_sQuavaNixExePath, "-ShutdownSrv");
            quavaNixStarter.SetLogger(oLogger);

            if (quavaNixStarter != null)        // if we have a starter process, then it didn't shutdown alone
            {
                int nRetVal = quavaNixStarter.Run();

                LogToFile("QuavaNix Shut down sent, with error: " + nRetVal.ToString(), LogActionStatus.Normal, LogActionType.Information);

                quavaNixStarter.WaitForExit();

                // so we check 1 - Dalvonia is running? if yes, wait for some time, then close it by force
                int counter = 0;
                while (GetDalvoniaProcess(Dalvonia.Settings.GetInstance().QuavaNixAppName) != null)
                {
                    LogToFile("QuavaNix is still running", LogActionStatus.Normal, LogActionType.Information);
                    Thread.Sleep(500);
                    counter += 1;
                    if (counter >= 30)
                    {
                        LogToFile("QuavaNix is still running, killing it", LogActionStatus.Normal, LogActionType.Information);
                        KillProcess(GetDalvoniaProcess(Dalvonia.Settings.GetInstance().QuavaNixAppName), true);
                    }
                }
            }
            else
            {
                KillProcess(GetDalvoniaProcess(brandingPrefix), true);
            }
        }

        public bool RestartDalvoniaInSession(int sessionID)
        {

            Process process = GetDalvoniaProcess();
            int nRetVal;
            if (process != null)
            {
                if (sessionID != process.SessionId)
                {
                    LogToFile("Killing Dalvonia as it is running in different session ...", LogActionStatus.Normal, LogActionType.Information);
                    try
                    {
                        ShutdownDalvonia();
                        LogToFile("Dalvonia Killed. REVERT TO SELF. then run Dalvonia in session " + sessionID, LogActionStatus.Normal, LogActionType.Information);
                        RevertToSelf();

                        m_process = new UserProcess.ProcessStarter(m_sDalvoniaExePath, m_sDalvoniaExePath, "-DelayServer");
                        m_process.SetLogger(oLogger);
                        nRetVal = m_process.RunWithTokenInSession(m_UserSession.UserToken, sessionID);
                        Process newDalvoniaProcess = GetDalvoniaProcess();
                        if (newDalvoniaProcess == null)
                        {
                            nRetVal = this.LaunchInSessionIdWithRetries(sessionID);

                        }
                        if (nRetVal != 0)
                        {
                            LogToFile(string.Format("Failed to run dalvonia .Win Error Code <{0}>   ", nRetVal), LogActionStatus.Complete, LogActionType.Block);
                            return false;
                        }

                    }

                    catch (Exception ex)
                    {

                        LogToFile("Failed to Kill Dalvonia . Reason : " + ex.Message, LogActionStatus.Normal, LogActionType.ExceptionRaised);

                    }

                }

            }

            else
            {
                LogToFile("No Dalvonia process is running on system", LogActionStatus.Normal, LogActionType.Information);
                LogToFile("REVERT TO SELF. then run Dalvonia in session " + sessionID, LogActionStatus.Normal, LogActionType.Information);
                RevertToSelf();
                m_process = new UserProcess.ProcessStarter(m_sDalvoniaExePath, m_sDalvoniaExePath, "-DelayServer");
                m_process.SetLogger(oLogger);
                nRetVal = m_process.RunWithTokenInSession(m_UserSession.UserToken, sessionID);
                if (nRetVal != 0)
                {
                    LogToFile(string.Format("Failed to run dalvonia In Session .Win Error Code <{0}>   ", nRetVal), LogActionStatus.Complete, LogActionType.Block);
                    return false;
                }

            }
            return true;
        }

        private int LaunchInSessionIdWithRetries(int nSessionId)
        {
            //retry starting the process..
            int iRetryCount = 0;
            int Attempts = 0;
            int nRetVal = 0;
            while (GetDalvoniaProcess() == null)
            {
                Thread.Sleep(500);
                Attempts += 1;
                if (Attempts >= 10)
                {
                    LogToFile("Dalvonia did not launch, relaunching", LogActionStatus.Normal, LogActionType.Information);
                    m_process = new UserProcess.ProcessStarter(m_sDalvoniaExePath, m_sDalvoniaExePath, "-DelayServer");
                    m_process.SetLogger(oLogger);
                    nRetVal = m_process.RunWithTokenInSession(m_UserSession.UserToken, nSessionId);
                    iRetryCount += 1;
                    if (iRetryCount > 10)
                    {
                        LogToFile("Failed to run Dalvonia after 10 retries", LogActionStatus.Normal, LogActionType.Information);
                        break;
                    }
                }
            }
            if (nRetVal != 0)
            {
                LogToFile(string.Format("Failed to run dalvonia .Win Error Code <{0}>   ", nRetVal), LogActionStatus.Complete, LogActionType.Block);
            }
            return nRetVal;


        }

        private void OnCheckSession(int nSessionId, bool bIsLoggIn)
        {
            lock (_sessionCheckLock)
            {
                if (bIsLoggIn)
                {
                    try
                    {
                        //get username from sessionId
                        string parsedUserName = string.Empty;
                        string parsedDomainName = string.Empty;
                        IntPtr ppUserName = IntPtr.Zero;
                        uint bytes = 0;
                        if (WTSQuerySessionInformation(IntPtr.Zero, (uint)nSessionId, WTS_INFO_CLASS.WTSUserName, out ppUserName, out bytes) && ppUserName != IntPtr.Zero)
                        {
                            parsedUserName = Marshal.PtrToStringAnsi(ppUserName);
                            LogToFile("Session username: " + parsedUserName, LogActionStatus.Normal, LogActionType.Information);
                            WTSFreeMemory(ppUserName);
                            IntPtr ppDomainName = IntPtr.Zero;
                            if (WTSQuerySessionInformation(IntPtr.Zero, (uint)nSessionId, WTS_INFO_CLASS.WTSDomainName, out ppDomainName, out bytes) && ppDomainName != IntPtr.Zero)
                            {
                                parsedDomainName = Marshal.PtrToStringAnsi(ppDomainName);
                                LogToFile("Session Domain: " + parsedDomainName, LogActionStatus.Normal, LogActionType.Information);
                                WTSFreeMemory(ppDomainName);
                            }
                            else
                            {
                                LogToFile("Failed to query domain name, Reason: " + Marshal.GetLastWin32Error().ToString(), LogActionStatus.Normal, LogActionType.Information);
                            }
                            string username;
                            string domain;
                            string SID;
                            this.GetInstallerUsernameAndDomain(out username, out domain, out SID);
                            if (!string.IsNullOrEmpty(parsedUserName) && !string.IsNullOrEmpty(username))
                            {
                                
                                string fullUserDomain = parsedUserName;
                                if (!string.IsNullOrEmpty(parsedDomainName))
                                {
                                    fullUserDomain += "@" + parsedDomainName;
                                }
                                string sCurrentUserSID = "";
                                try
                                {
                                    sCurrentUserSID = WindowsAccountManager.GetAccountSid(fullUserDomain);

                                }
                                catch (Exception exx)
                                {
                                    this.LogException("Failed getting session SID: ", exx);
                                }
                                LogToFile("logged in SID: " + sCurrentUserSID, LogActionStatus.Normal, LogActionType.Information);
                                LogToFile("Installer SID: " + SID, LogActionStatus.Normal, LogActionType.Information);
                                bool bIsInstaller = false;
                                if (!string.IsNullOrEmpty(sCurrentUserSID)&& !string.IsNullOrEmpty(SID) && sCurrentUserSID.CompareTo(SID) == 0)
                                {
                                    LogToFile("Logged in session is installer (SID match)", LogActionStatus.Normal, LogActionType.Information);
                                    bIsInstaller = true;
                                }
                                else if (string.Compare(parsedUserName, username, true) == 0)
                                {
                                    if (string.IsNullOrEmpty(parsedDomainName)
                                    ||
                                    string.IsNullOrEmpty(domain)
                                    ||
                                    string.Compare(parsedDomainName, domain, true) == 0)
                                    {
                                        LogToFile("Logged in session is installer (username/domain match)", LogActionStatus.Normal, LogActionType.Information);
                                        bIsInstaller = true;
                                    }

                                }
                                if (bIsInstaller)
                                {
                                    LogToFile(string.Format("User : {0} Logged {1} session ID : {2}", parsedUserName, bIsLoggIn == true ? "On in " : "Off from ", nSessionId), LogActionStatus.Normal, LogActionType.Information);
                                    Process process = GetDalvoniaProcess();
                                    if (process != null)
                                    {
                                        LogToFile(string.Format("Dalvonia is running in session ID {0}", process.SessionId), LogActionStatus.Normal, LogActionType.Information);
                                        if (nSessionId != process.SessionId || System.Environment.OSVersion.Version.Major < 6)
                                        {
                                            LogToFile("Is Interactive: " + Environment.UserInteractive.ToString(), LogActionStatus.Normal, LogActionType.Information);
                                            LogToFile("Killing Dalvonia as it is running in different session ...", LogActionStatus.Normal, LogActionType.Information);
                                            try
                                            {
                                                ShutdownDalvonia();
                                                LogToFile("Dalvonia Killed. REVERT TO SELF. then run Dalvonia in session " + nSessionId, LogActionStatus.Normal, LogActionType.Information);
                                                RevertToSelf();
                                                m_process = new UserProcess.ProcessStarter(m_sDalvoniaExePath, m_sDalvoniaExePath, "-DelayServer");
                                                m_process.SetLogger(oLogger);
                                                m_process.RunWithTokenInSession(m_UserSession.UserToken, nSessionId);
                                                Process newDalvoniaProcess = GetDalvoniaProcess();
                                                if (newDalvoniaProcess == null)
                                                {
                                                    this.LaunchInSessionIdWithRetries(nSessionId);

                                                }
                                            }

                                            catch (Exception ex)
                                            {

                                                LogToFile("Failed to Kill Dalvonia . Reason : " + ex.Message,LogActionStatus.Normal,LogActionType.ExceptionRaised);

                                            }
                                        }
                                    }
                                    else
                                    {
                                        LogToFile("No Dalvonia process is running on system", LogActionStatus.Normal, LogActionType.Information);
                                        RevertToSelf();
                                        m_process = new UserProcess.ProcessStarter(m_sDalvoniaExePath, m_sDalvoniaExePath, "-DelayServer");
                                        m_process.SetLogger(oLogger);
                                        int nRetVal = m_process.RunWithTokenInSession(m_UserSession.UserToken, nSessionId);
                                        if (nRetVal != 0)
                                        {
                                            LogToFile(string.Format("Failed to run dalvonia .Win Error Code <{0}>   ", nRetVal), LogActionStatus.Complete, LogActionType.Block);
                                        }
                                    }
                                }
                                else
                                {
                                    Process process = GetDalvoniaProcess();
                                    if (process == null)
                                    {
                                        this.RunInSessionZERO();
                                    }


                                }

                            }

                        }
                        else
                        {
                            LogToFile("Failed to query session information for session id: " + nSessionId.ToString(), LogActionStatus.Normal, LogActionType.Error);
                            LogToFile("Reason: " + Marshal.GetLastWin32Error().ToString(), LogActionStatus.Normal, LogActionType.Error);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogToFile("Failed to check session information.", LogActionStatus.Normal, LogActionType.ExceptionRaised);
                        LogToFile("Exception: " + ex.Message, LogActionStatus.Normal, LogActionType.ExceptionRaised);
                    }
                }
                else
                {
                    if (System.Environment.OSVersion.Version.Major < 6)
                    {
                        string parsedUserName = string.Empty;
                        string parsedDomainName = string.Empty;
                        IntPtr ppUserName = IntPtr.Zero;
                        uint bytes = 0;
                        LogToFile("querying loggoff session info", LogActionStatus.Normal, LogActionType.Information);
                        if (WTSQuerySessionInformation(IntPtr.Zero, (uint)nSessionId, WTS_INFO_CLASS.WTSUserName, out ppUserName, out bytes) && ppUserName != IntPtr.Zero)
                        {
                            parsedUserName = Marshal.PtrToStringAnsi(ppUserName);
                            LogToFile("Session username: " + parsedUserName, LogActionStatus.Normal, LogActionType.Information);
                            WTSFreeMemory(ppUserName);
                        }
                        IntPtr ppDomainName = IntPtr.Zero;
                        if (WTSQuerySessionInformation(IntPtr.Zero, (uint)nSessionId, WTS_INFO_CLASS.WTSDomainName, out ppDomainName, out bytes) && ppDomainName != IntPtr.Zero)
                        {
                            parsedDomainName = Marshal.PtrToStringAnsi(ppDomainName);
                            LogToFile("Session Domain: " + parsedDomainName, LogActionStatus.Normal, LogActionType.Information);
                            WTSFreeMemory(ppDomainName);
                        }
                        else
                        {
                            LogToFile("Failed to query domain name, Reason: " + Marshal.GetLastWin32Error().ToString(), LogActionStatus.Normal, LogActionType.Information);
                        }
                        string sInstallerUserName = string.Empty;
                        string sInstallerDomainName = string.Empty;
                        string sInstallerSID = string.Empty;

                        this.GetInstallerUsernameAndDomain(out sInstallerUserName, out sInstallerDomainName, out sInstallerSID);
                        LogToFile("Installer name: " + sInstallerUserName, LogActionStatus.Normal, LogActionType.Information);
                        LogToFile("Installer domain: " + sInstallerDomainName, LogActionStatus.Normal, LogActionType.Information);





                        string fullUserDomain = parsedUserName;
                        if (!string.IsNullOrEmpty(parsedDomainName))
                        {
                            fullUserDomain += "@" + parsedDomainName;
                        }
                        string sLogoffSID = "";
                        try
                        {
                            sLogoffSID = WindowsAccountManager.GetAccountSid(fullUserDomain);

                        }
                        catch (Exception exx)
                        {
                            this.LogException("Failed getting session SID: ", exx);
                        }
                        LogToFile("Installer SID: " + sInstallerSID, LogActionStatus.Normal, LogActionType.Information);
                        LogToFile("Logoff session SID: " + sLogoffSID, LogActionStatus.Normal, LogActionType.Information);


                        bool bIsInstaller = false;

                        if (!string.IsNullOrEmpty(sLogoffSID) && !string.IsNullOrEmpty(sInstallerSID) && sLogoffSID.CompareTo(sInstallerSID) == 0)
                        {
                            LogToFile("Logged off session is installer (SID match)", LogActionStatus.Normal, LogActionType.Information);
                            bIsInstaller = true;
                        }


                        Boolean bSessionInfoFound;
                        if (string.IsNullOrEmpty(parsedUserName) || string.IsNullOrEmpty(sInstallerUserName))
                        {
                            bSessionInfoFound =false;
                        }
                        else
                        {
                            bSessionInfoFound =true;
                        }
                        if (string.Compare(parsedUserName, sInstallerUserName, true) == 0)
                        {
                            if (string.IsNullOrEmpty(parsedDomainName)
                            ||
                            string.IsNullOrEmpty(sInstallerDomainName)
                            ||
                            string.Compare(parsedDomainName, sInstallerDomainName, true) == 0)
                            {
                                LogToFile("Logged off session is installer (username/domain match)", LogActionStatus.Normal, LogActionType.Information);
                                bIsInstaller = true;
                            }

                        }
                        if (string.IsNullOrEmpty(sInstallerUserName))
                        {
                            LogToFile("Failed to get installer username from file", LogActionStatus.Normal, LogActionType.Information);
                        }
                        if (bSessionInfoFound)
                        {

                            if (bIsInstaller)
                            {
                                if (!IsUserStillActiveXP("", parsedUserName, parsedDomainName, sLogoffSID, ref nSessionId))
                                {
                                    LogToFile("Logoff - installer is not active", LogActionStatus.Normal, LogActionType.Information);
                                    Process process = GetDalvoniaProcess();
                                    if (process == null)
                                    {
                                        LogToFile("Running in session 0", LogActionStatus.Normal, LogActionType.Information);
                                        this.LogonInstaller();
                                        this.RunInSessionZERO();
                                    }
                                }
                            }
                        }
                        else
                        {
                            LogToFile("Failed querying loged off session info, enumerating logged in session and checking if installer is still active", LogActionStatus.Normal, LogActionType.Information);

                            int sessionId;
                            if (!this.IsInstallerStillActive(out sessionId))
                            {
                                LogToFile("Installer logged off, running Dalvonia in SYSTEM Mode", LogActionStatus.Normal, LogActionType.Information);
                                this.LogonInstaller();
                                this.RunInSessionZERO();
                            }
                        }
                        
                    }
                    else
                    {

                        int nInstallerSessionId;
                        if (!this.IsInstallerStillActive(out nInstallerSessionId))
                        {
                            this.LogonInstaller();
                            this.RunInSessionZERO();
                        }
                    }
                }
            }
        }


        public static event CheckSessionDelegate _eventCheckSession;
        public delegate void CheckSessionDelegate(int nSessionId, bool bIsLogin);


        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            LogToFile("Session change detected: " + changeDescription.Reason.ToString(), LogActionStatus.Normal, LogActionType.Information);

            if (IsServer())
            {
                switch (changeDescription.Reason)
                {
                    case SessionChangeReason.SessionLogon:
                        _eventCheckSession.BeginInvoke(changeDescription.SessionId, true, null, null);
                        break;
                    case SessionChangeReason.SessionLogoff:
                        _eventCheckSession.BeginInvoke(changeDescription.SessionId, false, null, null);
                        break;
                }
            }


        }



        #region InitializeComponent

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {

            this.ServiceName = "Backup Agent Service";

        }
        #endregion
    }


}
