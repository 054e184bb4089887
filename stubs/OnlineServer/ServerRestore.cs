// Stand-in for the online storage service: the MetaFunctions of the restore (the restore wizard
// and ListFilesForDownload): machines of an account, a folder's entries, a file's versions,
// download lists with links, the cold-storage job with its ready list and abort, status reports.
// All answered from the files stored. Paths are keyed as the client hashes them: '\' as '/', no
// ':'; a folder's id is HashGenerator's of its key (first 8 bytes of MD5 of UTF-8, little-endian).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace OnlineServer
{
    public partial class Server
    {
        internal const uint FlagEncrypted = 0x4;
        private const uint FlagDeleted = 0x8;
        private const uint FlagColdStorage = 0x40000;
        private const uint FlagBlockLevel = 0x40;
        private const uint FlagBlockSource = 0x400;
        private const string ColdStorageRoot = "Cold Storage";
        private const int HasRestoreJobsBefore = 2042;
        private const int ColdListPage = 100;

        partial void vRegisterRestoreHandlers()
        {
            AddMeta("ListMachines", sListMachines);
            AddMeta("ListFiles", sListFiles);
            AddMeta("Versions", sVersions);
            AddMeta("Download", (x, a) => sDownload(x, a, false));
            AddMeta("DownloadCold", (x, a) => sDownload(x, a, true));
            AddMeta("ColdStorageList", sColdStorageList);
            AddMeta("AbortCSFiles", sAbortCSFiles);
            AddMeta("StatusReport", sStatusReport);
        }

        #region Keys

        public static string sPathKey(string sPath)
        {
            return (sPath ?? "").Replace('\\', '/').Replace(":", "");
        }

        public static ulong uPathHash(string sKey)
        {
            using (MD5 oMd5 = MD5.Create())
            {
                return BitConverter.ToUInt64(oMd5.ComputeHash(Encoding.UTF8.GetBytes(sKey)), 0);
            }
        }

        /// <summary>
        /// True when the file's key is the id, or one of its folders' is.
        /// </summary>
        private static bool bMatches(string sKey, ulong uID)
        {
            if (uPathHash(sKey) == uID)
            {
                return true;
            }
            for (int i = 1; i < sKey.Length; i++)
            {
                if (sKey[i] == '/' && uPathHash(sKey.Substring(0, i)) == uID)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool bIsCold(StoredFile oFile)
        {
            return (oFile.nFlags & FlagColdStorage) != 0;
        }

        private static string sAttr(string sName, object oValue)
        {
            return " " + sName + "=\"" + SecurityElementEscape(Convert.ToString(oValue, CultureInfo.InvariantCulture)) + "\"";
        }

        private static string sGUIDOf(XmlElement xSettings)
        {
            return sText(xSettings, "GUID") ?? "";
        }

        #endregion

        #region Browse

        /// <summary>
        /// ListMachines: the machines of the account (a wrong password is answered 2001 by the
        /// MetaFunction, so this is also the sign-in check). A machine whose folder has encpass.txt
        /// (its encryption password, put there by the operator) is sent with EncPass, the password's
        /// hash that the restore's password dialog checks.
        /// </summary>
        private string sListMachines(XmlElement xSettings, Account oAccount)
        {
            StringBuilder sb = new StringBuilder("<Machines>");
            foreach (string sGUID in oStore.GetMachines(oAccount))
            {
                bool bEncrypted = oStore.GetLatestFiles(oAccount, sGUID).Exists(f => (f.nFlags & FlagEncrypted) != 0);
                string sName = oStore.GetMachineName(oAccount, sGUID);
                string sEncPassFile = Path.Combine(oStore.sMachineFolder(oAccount, sGUID), "encpass.txt");
                string sEncPass = File.Exists(sEncPassFile) ? sAttr("EncPass", uPathHash(File.ReadAllText(sEncPassFile).TrimEnd('\r', '\n'))) : "";
                sb.Append("<Machine" + sAttr("GUID", sGUID) + sAttr("Name", sName) + sAttr("ComputerName", sName) + sAttr("Flags", 0) + sAttr("IsEncrypted", bEncrypted ? 1 : 0) + sEncPass + "/>");
            }
            return sb.Append("</Machines>").ToString();
        }

        /// <summary>
        /// ListFiles: the entries of a folder (Path, '/'-separated, "" the top). The top also has a
        /// "Cold Storage" folder when files are kept there; its entries carry that prefix.
        /// </summary>
        private string sListFiles(XmlElement xSettings, Account oAccount)
        {
            string sPath = sPathKey(sText(xSettings, "Path")).TrimEnd('/');
            bool bCold = sText(xSettings, "IsColdStorage") == "1" || sPath == ColdStorageRoot || sPath.StartsWith(ColdStorageRoot + "/");
            string sPrefix = "";
            if (bCold && (sPath == ColdStorageRoot || sPath.StartsWith(ColdStorageRoot + "/")))
            {
                sPrefix = ColdStorageRoot + "/";
                sPath = sPath.Length > ColdStorageRoot.Length ? sPath.Substring(ColdStorageRoot.Length + 1) : "";
            }
            SortedDictionary<string, string> dicEntries = new SortedDictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, bool> dicFolderLive = new Dictionary<string, bool>();
            bool bAnyCold = false;
            foreach (StoredFile oFile in oStore.GetLatestFiles(oAccount, sGUIDOf(xSettings)))
            {
                bAnyCold |= bIsCold(oFile);
                if (bIsCold(oFile) != bCold)
                {
                    continue;
                }
                string sKey = sPathKey(oFile.sPath);
                int nStart;
                if (sPath.Length == 0)
                {
                    nStart = 0;
                }
                else if (sKey.StartsWith(sPath + "/", StringComparison.Ordinal))
                {
                    nStart = sPath.Length + 1;
                }
                else
                {
                    continue;
                }
                bool bDeleted = oFile.bDeleted || (oFile.nFlags & FlagDeleted) != 0;
                int nSlash = sKey.IndexOf('/', nStart + 1);
                if (nSlash < 0)
                {
                    dicEntries[sKey] = "<File" + sAttr("Name", sKey.Substring(nStart)) + sAttr("Path", sPrefix + sKey) + sAttr("IsFile", 1) + sAttr("IsDeleted", bDeleted ? 1 : 0)
                        + sAttr("IsColdStorage", bCold ? 1 : 0) + sAttr("M_date", oFile.lModificationDate) + sAttr("Size", oFile.lSize) + sAttr("Flag", oFile.nFlags) + "/>";
                }
                else
                {
                    string sFolder = sKey.Substring(0, nSlash);
                    bool bLive;
                    dicFolderLive[sFolder] = (dicFolderLive.TryGetValue(sFolder, out bLive) && bLive) || !bDeleted;
                    dicEntries[sFolder] = null;
                }
            }
            StringBuilder sb = new StringBuilder("<Files>");
            if (sPath.Length == 0 && !bCold && bAnyCold)
            {
                sb.Append("<File" + sAttr("Name", ColdStorageRoot) + sAttr("Path", ColdStorageRoot) + sAttr("IsFile", 0) + sAttr("IsDeleted", 0) + sAttr("IsColdStorage", 1) + sAttr("M_date", 0) + sAttr("Size", -1) + "/>");
            }
            foreach (KeyValuePair<string, string> kv in dicEntries)
            {
                if (kv.Value != null)
                {
                    sb.Append(kv.Value);
                    continue;
                }
                int nStart = sPath.Length == 0 ? 0 : sPath.Length + 1;
                sb.Append("<File" + sAttr("Name", kv.Key.Substring(nStart)) + sAttr("Path", sPrefix + kv.Key) + sAttr("IsFile", 0) + sAttr("IsDeleted", dicFolderLive[kv.Key] ? 0 : 1)
                    + sAttr("IsColdStorage", bCold ? 1 : 0) + sAttr("M_date", 0) + sAttr("Size", -1) + "/>");
            }
            return sb.Append("</Files>").ToString();
        }

        /// <summary>
        /// Versions: every stored version of the file whose key hashes to File.
        /// </summary>
        private string sVersions(XmlElement xSettings, Account oAccount)
        {
            ulong uID = ulong.Parse(sText(xSettings, "File") ?? "0", CultureInfo.InvariantCulture);
            StringBuilder sb = new StringBuilder("<Versions>");
            foreach (StoredFile oFile in oStore.GetFileVersions(oAccount, sGUIDOf(xSettings)))
            {
                if (uPathHash(sPathKey(oFile.sPath)) == uID)
                {
                    sb.Append("<Version" + sAttr("Number", oFile.nVersion) + sAttr("M_date", oFile.lModificationDate) + sAttr("O_Size", oFile.lSize) + sAttr("C_Size", oFile.lCompressedSize) + sAttr("Flag", nFlagsOf(oFile)) + "/>");
                }
            }
            return sb.Append("</Versions>").ToString();
        }

        private static uint nFlagsOf(StoredFile oFile)
        {
            return oFile.bDeleted ? oFile.nFlags | FlagDeleted : oFile.nFlags;
        }

        #endregion

        #region Download lists

        /// <summary>
        /// Download / DownloadCold: the files under the folders and files of Files (their ids; 0 is
        /// the whole cold storage), newest versions or version V_Number, Limit a page from page
        /// Index. Files have their links; cold-storage files are added to the job (JobID -1 starts
        /// one; 2042 while another job is open, unless ForceReset).
        /// </summary>
        private string sDownload(XmlElement xSettings, Account oAccount, bool bCold)
        {
            string sGUID = sGUIDOf(xSettings);
            int nIndex = int.Parse(sText(xSettings, "Index") ?? "0", CultureInfo.InvariantCulture);
            int nLimit = Math.Max(1, int.Parse(sText(xSettings, "Limit") ?? "2000", CultureInfo.InvariantCulture));
            string sVersion = sText(xSettings, "V_Number");
            List<ulong> lstIDs = new List<ulong>();
            foreach (XmlNode xFile in xSettings.SelectNodes("Files/File"))
            {
                lstIDs.Add(ulong.Parse(xFile.InnerText.Trim(), CultureInfo.InvariantCulture));
            }
            List<StoredFile> lstSource = string.IsNullOrEmpty(sVersion) ? oStore.GetLatestFiles(oAccount, sGUID) : oStore.GetFileVersions(oAccount, sGUID);
            List<StoredFile> lstFiles = new List<StoredFile>();
            foreach (StoredFile oFile in lstSource)
            {
                if (bIsCold(oFile) != bCold || (!string.IsNullOrEmpty(sVersion) && oFile.nVersion.ToString(CultureInfo.InvariantCulture) != sVersion.Trim()))
                {
                    continue;
                }
                string sKey = sPathKey(oFile.sPath);
                if (lstIDs.Exists(u => (bCold && u == 0) || bMatches(sKey, u)))
                {
                    lstFiles.Add(oFile);
                }
            }
            // A block-level version is a delta, the newest or a chosen one: its block source goes with it.
            List<StoredFile> lstVersions = oStore.GetFileVersions(oAccount, sGUID);
            foreach (StoredFile oBlock in lstFiles.FindAll(f => (f.nFlags & (FlagBlockLevel | FlagBlockSource)) == FlagBlockLevel))
            {
                StoredFile oSource = lstVersions.FindLast(f => f.sPath == oBlock.sPath && f.nVersion < oBlock.nVersion && (f.nFlags & FlagBlockSource) != 0);
                if (oSource != null)
                {
                    lstFiles.Add(oSource);
                }
            }
            lstFiles.Sort((a, b) => a.sPath == b.sPath ? a.nVersion.CompareTo(b.nVersion) : string.CompareOrdinal(a.sPath, b.sPath));
            List<StoredFile> lstPage = lstFiles.GetRange(Math.Min(lstFiles.Count, nIndex * nLimit), Math.Max(0, Math.Min(nLimit, lstFiles.Count - nIndex * nLimit)));
            bool bMore = (nIndex + 1) * (long)nLimit < lstFiles.Count;

            StringBuilder sb = new StringBuilder();
            if (bCold)
            {
                sb.Append("<JobID>" + nAddToColdJob(oAccount, sGUID, sText(xSettings, "JobID"), sText(xSettings, "ForceReset") == "1", lstPage) + "</JobID>");
            }
            sb.Append("<Files IsThereMore=\"" + (bMore ? "true" : "false") + "\">");
            foreach (StoredFile oFile in lstPage)
            {
                sb.Append("<File" + sAttr("Path", oFile.sPath) + sAttr("URL", bCold ? "" : sBlobUrl(oAccount, sGUID, oFile)) + sAttr("M_date", oFile.lModificationDate) + sAttr("Flag", nFlagsOf(oFile))
                    + sAttr("Att", oFile.nAttributes) + sAttr("C_Size", oFile.lCompressedSize) + sAttr("O_Size", oFile.lSize) + "/>");
            }
            return sb.Append("</Files>").ToString();
        }

        #endregion

        #region Cold-storage job

        /// <summary>
        /// The open cold-storage job of a machine (csjob.xml): its id and its files, each with
        /// an entry id, the stored version and whether the client confirmed receiving it.
        /// </summary>
        private XmlDocument xLoadColdJob(Account oAccount, string sGUID)
        {
            string sFile = Path.Combine(oStore.sMachineFolder(oAccount, sGUID), "csjob.xml");
            if (!File.Exists(sFile))
            {
                return null;
            }
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sFile);
            return xDoc;
        }

        private void vSaveColdJob(Account oAccount, string sGUID, XmlDocument xDoc)
        {
            string sFile = Path.Combine(oStore.sMachineFolder(oAccount, sGUID), "csjob.xml");
            if (xDoc == null)
            {
                File.Delete(sFile);
            }
            else
            {
                xDoc.Save(sFile);
            }
        }

        private int nAddToColdJob(Account oAccount, string sGUID, string sJobID, bool bForceReset, List<StoredFile> lstFiles)
        {
            lock (oStore.oLock)
            {
                XmlDocument xJob = xLoadColdJob(oAccount, sGUID);
                bool bNew = string.IsNullOrEmpty(sJobID) || sJobID.Trim() == "-1";
                if (bNew && xJob != null && xJob.DocumentElement.SelectSingleNode("File") != null && !bForceReset)
                {
                    throw new ServerException(HasRestoreJobsBefore, "A cold storage restore job is open");
                }
                if (bNew || xJob == null || xJob.DocumentElement.GetAttribute("ID") != sJobID.Trim())
                {
                    int nLast = xJob == null ? 0 : int.Parse(xJob.DocumentElement.GetAttribute("ID"), CultureInfo.InvariantCulture);
                    xJob = new XmlDocument();
                    XmlElement xRoot = xJob.CreateElement("Job");
                    xRoot.SetAttribute("ID", (nLast + 1).ToString(CultureInfo.InvariantCulture));
                    xRoot.SetAttribute("Next", "1");
                    xJob.AppendChild(xRoot);
                }
                XmlElement xJobRoot = xJob.DocumentElement;
                int nNext = int.Parse(xJobRoot.GetAttribute("Next"), CultureInfo.InvariantCulture);
                foreach (StoredFile oFile in lstFiles)
                {
                    XmlElement xFile = xJob.CreateElement("File");
                    xFile.SetAttribute("ID", (nNext++).ToString(CultureInfo.InvariantCulture));
                    xFile.SetAttribute("Path", oFile.sPath);
                    xFile.SetAttribute("Version", oFile.nVersion.ToString(CultureInfo.InvariantCulture));
                    xJobRoot.AppendChild(xFile);
                }
                xJobRoot.SetAttribute("Next", nNext.ToString(CultureInfo.InvariantCulture));
                vSaveColdJob(oAccount, sGUID, xJob);
                return int.Parse(xJobRoot.GetAttribute("ID"), CultureInfo.InvariantCulture);
            }
        }

        private XmlDocument xOpenColdJob(XmlElement xSettings, Account oAccount)
        {
            XmlDocument xJob = xLoadColdJob(oAccount, sGUIDOf(xSettings));
            if (xJob == null || xJob.DocumentElement.GetAttribute("ID") != (sText(xSettings, "JobID") ?? "").Trim())
            {
                throw new ServerException(2026, "No such cold storage job");
            }
            return xJob;
        }

        /// <summary>
        /// ColdStorageList: drops the entries the client confirmed (Received/ID) and lists the next
        /// ready ones with their links (the stand-in brings a file back at once). A stored version
        /// that is gone is listed as failed. The job ends when every entry was confirmed; it is kept
        /// empty, so that a client resuming it is listed nothing more.
        /// </summary>
        private string sColdStorageList(XmlElement xSettings, Account oAccount)
        {
            string sGUID = sGUIDOf(xSettings);
            lock (oStore.oLock)
            {
                XmlDocument xJob = xOpenColdJob(xSettings, oAccount);
                HashSet<string> setReceived = new HashSet<string>();
                foreach (XmlNode xID in xSettings.SelectNodes("Received/ID"))
                {
                    setReceived.Add(xID.InnerText.Trim());
                }
                List<XmlElement> lstLeft = new List<XmlElement>();
                foreach (XmlElement xFile in xJob.DocumentElement.SelectNodes("File"))
                {
                    if (setReceived.Contains(xFile.GetAttribute("ID")))
                    {
                        xJob.DocumentElement.RemoveChild(xFile);
                    }
                    else
                    {
                        lstLeft.Add(xFile);
                    }
                }
                vSaveColdJob(oAccount, sGUID, xJob);
                List<StoredFile> lstVersions = oStore.GetFileVersions(oAccount, sGUID);
                StringBuilder sb = new StringBuilder("<Files IsThereMore=\"" + (lstLeft.Count > ColdListPage ? "true" : "false") + "\" FailedCount=\"0\">");
                for (int i = 0; i < lstLeft.Count && i < ColdListPage; i++)
                {
                    XmlElement xFile = lstLeft[i];
                    StoredFile oFile = lstVersions.Find(f => f.sPath == xFile.GetAttribute("Path") && f.nVersion.ToString(CultureInfo.InvariantCulture) == xFile.GetAttribute("Version"));
                    bool bFailed = oFile == null || !File.Exists(oStore.BlobPath(oAccount, sGUID, oFile));
                    sb.Append("<File" + sAttr("ID", xFile.GetAttribute("ID")) + sAttr("Path", xFile.GetAttribute("Path")) + sAttr("URL", bFailed ? "" : sBlobUrl(oAccount, sGUID, oFile)) + sAttr("Failed", bFailed ? 1 : 0) + "/>");
                }
                return sb.Append("</Files>").ToString();
            }
        }

        /// <summary>
        /// AbortCSFiles: drops the files (their path ids) from the job; no files drops the job.
        /// </summary>
        private string sAbortCSFiles(XmlElement xSettings, Account oAccount)
        {
            string sGUID = sGUIDOf(xSettings);
            lock (oStore.oLock)
            {
                XmlDocument xJob = xOpenColdJob(xSettings, oAccount);
                XmlNodeList xIDs = xSettings.SelectNodes("Files/File");
                if (xIDs.Count == 0)
                {
                    vSaveColdJob(oAccount, sGUID, null);
                    return "";
                }
                HashSet<ulong> setIDs = new HashSet<ulong>();
                foreach (XmlNode xID in xIDs)
                {
                    setIDs.Add(ulong.Parse(xID.InnerText.Trim(), CultureInfo.InvariantCulture));
                }
                foreach (XmlElement xFile in xJob.DocumentElement.SelectNodes("File"))
                {
                    if (setIDs.Contains(uPathHash(xFile.GetAttribute("Path").Replace("//", "/"))))
                    {
                        xJob.DocumentElement.RemoveChild(xFile);
                    }
                }
                vSaveColdJob(oAccount, sGUID, xJob.DocumentElement.SelectNodes("File").Count == 0 ? null : xJob);
                return "";
            }
        }

        #endregion

        /// <summary>
        /// StatusReport: a restore's start or end, kept in the machine's restore-status.txt.
        /// </summary>
        private string sStatusReport(XmlElement xSettings, Account oAccount)
        {
            string sLine = string.Join(" ", new[] { sText(xSettings, "Type"), sText(xSettings, "ReportDateUTC"), sText(xSettings, "JobRunCount"), sText(xSettings, "JobRunSize") });
            lock (oStore.oLock)
            {
                File.AppendAllText(Path.Combine(oStore.sMachineFolder(oAccount, sGUIDOf(xSettings)), "restore-status.txt"), sLine + "\n");
            }
            return "";
        }
    }
}
