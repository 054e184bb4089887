// Stands in for NAT.INFRA.Diagnose, which lists the Windows user sessions for the service's log.
// It lists them through the same WTS calls as the service (wtsapi32, the C stand-in in
// stubs/win32, which reads the sessions file).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NAT.INFRA
{
    public static class Diagnose
    {
        private struct WTS_SESSION_INFO
        {
            public Int32 SessionID;
            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;
            public Int32 State;
        }

        [DllImport("wtsapi32.dll")]
        private static extern Int32 WTSEnumerateSessions(IntPtr hServer, Int32 nReserved, Int32 nVersion, ref IntPtr ppSessionInfo, ref Int32 pCount);

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, uint nSessionId, int nInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// One line a session: id, station, state (0 Active ... 4 Disconnected ...) and domain\user.
        /// </summary>
        public static List<string> PopulateSessionsList()
        {
            List<string> liLines = new List<string>();
            IntPtr pSessions = IntPtr.Zero;
            Int32 nCount = 0;
            if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref pSessions, ref nCount) == 0)
            {
                liLines.Add("Sessions could not be listed");
                return liLines;
            }
            for (int i = 0; i < nCount; i++)
            {
                WTS_SESSION_INFO oInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure(IntPtr.Add(pSessions, i * Marshal.SizeOf(typeof(WTS_SESSION_INFO))), typeof(WTS_SESSION_INFO));
                liLines.Add(string.Format("Session {0} ({1}), state {2}: {3}\\{4}", oInfo.SessionID, oInfo.pWinStationName, oInfo.State, QueryString(oInfo.SessionID, 7), QueryString(oInfo.SessionID, 5)));
            }
            WTSFreeMemory(pSessions);
            if (nCount == 0)
            {
                liLines.Add("No user sessions");
            }
            return liLines;
        }

        /// <summary>
        /// WTSUserName (5) or WTSDomainName (7) of a session.
        /// </summary>
        private static string QueryString(int nSessionId, int nInfoClass)
        {
            IntPtr pBuffer;
            uint nBytes;
            if (!WTSQuerySessionInformation(IntPtr.Zero, (uint)nSessionId, nInfoClass, out pBuffer, out nBytes))
            {
                return "";
            }
            string sValue = Marshal.PtrToStringAnsi(pBuffer);
            WTSFreeMemory(pBuffer);
            return sValue;
        }
    }
}
