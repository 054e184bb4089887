// Stands in for NAT.INFRA.UserSession, the installer's Windows logon: its password kept in a
// credentials file, LogonUser, LoadUserProfile, ImpersonateLoggedOnUser and the reconnection of
// its mapped drives. Here the credentials file is plain text, one "key=value" a line (user,
// domain, password, sid), in the data folder; logging on checks only that the account exists on
// this machine (no password check); profile, impersonation and mapped drives have nothing to do
// on Linux, where the service keeps its own user.
using System;
using System.IO;
using Dalvonia;
using GenieLog;

namespace NAT.INFRA
{
    public class UserSession
    {
        #region Members

        public string m_sUser;
        public string m_sDomain;
        public string m_sSID;

        private Logger m_oLogger;

        #endregion

        /// <summary>
        /// The password is not kept: nothing here checks it.
        /// </summary>
        public UserSession(string sUser, string sDomain, string sPassword, string sSID)
        {
            m_sUser = sUser;
            m_sDomain = sDomain;
            m_sSID = sSID;
        }

        public static string CredFileName
        {
            get { return Path.Combine(Settings.GetInstance()._DalvoniaPaths.DataFolderPath, "ServiceCredentials.txt"); }
        }

        /// <summary>
        /// Reads the installer's account from the credentials file; false without a file or user.
        /// </summary>
        public static bool QueryCredentials(ref string sUser, ref string sDomain, ref string sPassword, ref string sSID, string sCredFile)
        {
            if (!File.Exists(sCredFile))
            {
                return false;
            }
            foreach (string sLine in File.ReadAllLines(sCredFile))
            {
                int nEquals = sLine.IndexOf('=');
                string sValue = nEquals < 0 ? "" : sLine.Substring(nEquals + 1).Trim();
                switch (nEquals < 0 ? "" : sLine.Substring(0, nEquals).Trim().ToLower())
                {
                    case "user": sUser = sValue; break;
                    case "domain": sDomain = sValue; break;
                    case "password": sPassword = sValue; break;
                    case "sid": sSID = sValue; break;
                }
            }
            return !string.IsNullOrEmpty(sUser);
        }

        public IntPtr UserToken
        {
            get { return IntPtr.Zero; }
        }

        public void SetLogger(Logger oLogger)
        {
            m_oLogger = oLogger;
        }

        public bool LogOn()
        {
            try
            {
                WindowsAccountManager.GetAccountSid(m_sUser);
                return true;
            }
            catch (Exception ex)
            {
                if (m_oLogger != null)
                {
                    m_oLogger.LogException("Log on of " + m_sUser + " failed:", ex);
                }
                return false;
            }
        }

        public bool LoadProfile()
        {
            return true;
        }

        public bool Impersonate()
        {
            return true;
        }

        public bool ConnectAllMappedDrives()
        {
            return true;
        }

        public void UnloadProfile()
        {
        }
    }
}
