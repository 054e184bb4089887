using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Dalvonia;
using Dalvonia.CommonTypes;
using LanreNor;
using QuavaNix.Restore;

namespace QuavaNix.BrowserManage
{
    /// <summary>
    /// A machine of the account, as the restore lists them.
    /// </summary>
    public class MachineItem
    {
        public string MachineName { get; set; }
        public string MachineGUID { get; set; }
        public int MachineFlags;
        public Dictionary<RestoreOptions.MachinePaths, string> MachinePaths = new Dictionary<RestoreOptions.MachinePaths, string>();
        public bool IsEncrypted;
        public string EncPass = "";
        public string ComputerName = "";
    }

    /// <summary>
    /// An entry of a browsed folder: a file or a folder.
    /// </summary>
    public class Files
    {
        public string Name = "";
        public string Text = "";
        public string FilePath = "";
        public bool IsDeleted;
        public bool IsColdStorage;
        public bool IsColdStorageRoot;
        public bool IsFile;
        public bool IsDesktop;
        public bool IsDocuments;
        public bool IsMusic;
        public bool IsPhotos;
        public bool IsVideos;
        public bool IsNetwork;
        public DateTime ModificationDate = DateTime.MinValue;
        public long Size = -1;
    }

    /// <summary>
    /// The restore browser: the machines of an account, the entries of a folder of a machine,
    /// and the stored versions of one file (MetaFunctions "ListMachines", "ListFiles",
    /// "Versions"). The lists arrive as events.
    /// </summary>
    public class BrowserManage
    {
        public delegate void MachinesListCompleteDelegate(List<MachineItem> Machines);
        public delegate void FilesListCompleteDelegate(ArrayList files, string sPath, bool bIsColdStorage);
        public delegate void MachinesListErrorDelegate(DalvoniaErrorCodes code);
        public delegate void FilesListErrorDelegate(DalvoniaErrorCodes code);

        public event MachinesListCompleteDelegate eventListMachineComplete;
        public event FilesListCompleteDelegate eventListFilesComplete;
        public event MachinesListErrorDelegate eventMachinesListError;
        public event FilesListErrorDelegate eventListFilesError;

        private volatile bool _bAbort;

        /// <summary>
        /// Drops the answer of the request in progress; later requests are answered again.
        /// </summary>
        public void Abort()
        {
            _bAbort = true;
        }

        public void GetMachinesList(GetFilesAndFolders.UserInfo oUser)
        {
            _bAbort = false;
            DalvoniaErrorCodes enumCode;
            XmlElement xMessage = new BrowserHandler().xSend("ListMachines", oUser, "", out enumCode);
            if (_bAbort)
            {
                return;
            }
            if (xMessage == null)
            {
                if (eventMachinesListError != null) eventMachinesListError(enumCode);
                return;
            }
            List<MachineItem> lstMachines = new List<MachineItem>();
            foreach (XmlElement xMachine in xMessage.SelectNodes("Machines/Machine"))
            {
                MachineItem oMachine = new MachineItem
                {
                    MachineGUID = xMachine.GetAttribute("GUID"),
                    MachineName = xMachine.GetAttribute("Name"),
                    ComputerName = xMachine.GetAttribute("ComputerName"),
                    IsEncrypted = xMachine.GetAttribute("IsEncrypted") == "1",
                    EncPass = xMachine.GetAttribute("EncPass")
                };
                int.TryParse(xMachine.GetAttribute("Flags"), out oMachine.MachineFlags);
                foreach (XmlElement xPath in xMachine.SelectNodes("Path"))
                {
                    RestoreOptions.MachinePaths enumKey;
                    if (Enum.TryParse(xPath.GetAttribute("Key"), out enumKey))
                    {
                        oMachine.MachinePaths[enumKey] = xPath.InnerText;
                    }
                }
                lstMachines.Add(oMachine);
            }
            if (eventListMachineComplete != null) eventListMachineComplete(lstMachines);
        }

        /// <summary>
        /// The entries of a folder ("" is the machine's top); sPath is '/'-separated as the
        /// entries' FilePath gives it.
        /// </summary>
        public void GetFilesToView(GetFilesAndFolders.UserInfo oUser, string sPath, bool bIsColdStorage)
        {
            _bAbort = false;
            DalvoniaErrorCodes enumCode;
            string sSettings = "<Path><![CDATA[" + (sPath ?? "") + "]]></Path><IsColdStorage>" + (bIsColdStorage ? "1" : "0") + "</IsColdStorage>";
            XmlElement xMessage = new BrowserHandler().xSend("ListFiles", oUser, sSettings, out enumCode);
            if (_bAbort)
            {
                return;
            }
            if (xMessage == null)
            {
                if (eventListFilesError != null) eventListFilesError(enumCode);
                return;
            }
            ArrayList lstFiles = new ArrayList();
            foreach (XmlElement xFile in xMessage.SelectNodes("Files/File"))
            {
                Files oFile = new Files
                {
                    Name = xFile.GetAttribute("Name"),
                    Text = xFile.GetAttribute("Name"),
                    FilePath = xFile.GetAttribute("Path"),
                    IsFile = xFile.GetAttribute("IsFile") == "1",
                    IsDeleted = xFile.GetAttribute("IsDeleted") == "1",
                    IsColdStorage = xFile.GetAttribute("IsColdStorage") == "1"
                };
                oFile.IsNetwork = !oFile.IsFile && oFile.FilePath == "NETWORK";
                long nValue;
                if (long.TryParse(xFile.GetAttribute("M_date"), out nValue) && nValue > 0)
                {
                    oFile.ModificationDate = DateTime.FromFileTime(nValue);
                }
                if (long.TryParse(xFile.GetAttribute("Size"), out nValue))
                {
                    oFile.Size = nValue;
                }
                lstFiles.Add(oFile);
            }
            if (eventListFilesComplete != null) eventListFilesComplete(lstFiles, sPath, bIsColdStorage);
        }

        /// <summary>
        /// The stored versions of one file, newest first, as the Versions window shows them;
        /// null when the service could not be asked (the error in enumCode).
        /// </summary>
        public List<ViewInfo> GetFileVersions(GetFilesAndFolders.UserInfo oUser, string sPath, bool bIsColdStorage, out DalvoniaErrorCodes enumCode)
        {
            string sKey = VerifyRestoreRequirements.sServicePath(sPath);
            if (bIsColdStorage && sKey.StartsWith("Cold Storage/"))
            {
                sKey = sKey.Substring("Cold Storage/".Length);
            }
            string sSettings = "<File>" + HashGenerator.uComputeHashForString(sKey) + "</File><IsColdStorage>" + (bIsColdStorage ? "1" : "0") + "</IsColdStorage>";
            XmlElement xMessage = new BrowserHandler().xSend("Versions", oUser, sSettings, out enumCode);
            if (xMessage == null)
            {
                return null;
            }
            List<ViewInfo> lstVersions = new List<ViewInfo>();
            foreach (XmlElement xVersion in xMessage.SelectNodes("Versions/Version"))
            {
                int nVersion = int.Parse(xVersion.GetAttribute("Number"), CultureInfo.InvariantCulture);
                long nDate = long.Parse(xVersion.GetAttribute("M_date"), CultureInfo.InvariantCulture);
                lstVersions.Add(new ViewInfo
                {
                    ModificationDate = nDate > 0 ? DateTime.FromFileTime(nDate) : DateTime.MinValue,
                    FileSize = ulong.Parse(xVersion.GetAttribute("O_Size"), CultureInfo.InvariantCulture),
                    VersionNumber = nVersion.ToString(),
                    OriginalVnum = nVersion
                });
            }
            lstVersions.Sort((a, b) => b.OriginalVnum.CompareTo(a.OriginalVnum));
            return lstVersions;
        }

        /// <summary>
        /// The online handler the browser's requests go through.
        /// </summary>
        private class BrowserHandler : RestoreOnlineHandler
        {
            public XmlElement xSend(string sAction, GetFilesAndFolders.UserInfo oUser, string sSettings, out DalvoniaErrorCodes enumCode)
            {
                Settings oSettings = Settings.GetInstance();
                oSettings.LoadOnlineSettings(oUser.UserName, oUser.Password, oUser.GUID);
                SetSettings(oSettings);
                MachineInfo oInfo = new MachineInfo { AccountEmail = oUser.UserName, AccountPassWord = oUser.Password, MachineGUID = oUser.GUID };
                return xSendMetaFunction(sAction, oInfo, sSettings, out enumCode);
            }

            public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
            {
            }
        }
    }
}
