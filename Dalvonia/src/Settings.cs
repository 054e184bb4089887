using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace Dalvonia
{
    /// <summary>
    /// The programs' settings. Values come from Dalvonia.settings.xml beside the programs
    /// (GetValue("Section:Key")); the folders the programs keep their data in derive from
    /// AppConfig:DataFolder, which may be relative to the settings file.
    /// </summary>
    public class Settings
    {
        #region Nested types

        public enum SettingsType
        {
            SETTINGS_TYPE_CHILD,
            Dalvonia_GUI,
            CONSTANT,
            Application,
            baseConfig,
            INT,
            Local,
            Permanent
        }

        public class DalvoniaPaths
        {
            public string DataFolderPath;
            public string LogsFolder;
            public string JobFolder;
            public string CSRestoreJobPath;
            public string BackupCacheDirectory;
            public string DeDupTempFolderPath;
            public string ThumbsCacheFolderPath;
            public string OnlineTempPath;
            public string RAWImagesCach;
            public string DataXMLPath;
            public string AutoExcludeXMLPath;
            public string AutoExcludeXMLPathEx;
            public string FiltersPath;
            public string PolicyXMLPath;
            public string BackupRunSettingXMLFilePath;
            public string HybridDBPath;
            public string MachineInfoPath;
            public string TempCredentialsPath;
        }

        public class Configurations
        {
            public bool AllowHiddenFiles;
            public string CacheFolder;
            public bool EnableAutoExclude;
            public bool EnableBackupInterval;
            public bool EnableColdStorage;
            public bool EnableRAWProcessing;
            public bool EnableStream;
            public bool EnbaleHybridBackup;
            public int FullScanInterval;
            public string HybridBackupFolder;
            public double HybridSizeinGB;
            public DateTime LastSuccessScan;
            public bool LimitHybridBackupSize;
            public string LinkSourceID;
            public int StorageType;
        }

        public class OnlineSettings
        {
            public string ServerURL;
            public string AccountEmail;
            public string AccountPassword;
            public string MachineGUID;
            public string MachineName;
            public string SystemAccount;
            public string EncryptionPassword;
            public bool AllowNonLocalDrivesBackup;
        }

        public class BrandingVars
        {
            public bool IsBranded;
            public string ProductName;
            public string BrandLinkId;
        }

        public class DalvoniaCESConfig
        {
            public bool CESEnabled;
            public string CESDrive;
            public string CESPass;
        }

        public class ArchiveConfig
        {
            public DateTime lastArchiveUploadDate;
        }

        public class HybridConfig
        {
            public DateTime lastPurgeDate;
        }

        #endregion

        #region Members

        /// <summary>
        /// The settings file read by every new instance; the programs ship it beside their exes.
        /// </summary>
        public static string sSettingsFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dalvonia.settings.xml");

        public static object _machineInfoLock = new object();

        private static Settings _instance;
        private static readonly object _instanceLock = new object();

        private XmlDocument _xmlSettings = new XmlDocument();

        public DalvoniaPaths _DalvoniaPaths = new DalvoniaPaths();
        public Configurations _Configurations = new Configurations();
        public OnlineSettings _OnlineSettings = new OnlineSettings();
        public BrandingVars _brandingVars = new BrandingVars();
        public DalvoniaCESConfig _DalvoniaCESConfig = new DalvoniaCESConfig();
        public ArchiveConfig archiveConfig = new ArchiveConfig();
        public HybridConfig hybridConfig = new HybridConfig();

        public string MainExecName = "Dalvonia.exe";

        /// <summary>
        /// A bare name: it is both the file the service starts (ProcessStarter adds ".exe") and
        /// the process name it looks for.
        /// </summary>
        public string QuavaNixAppName = "QuavaNix";

        public List<string> lstRWAImagesExtensions = new List<string>();

        #endregion

        #region Creation

        public Settings()
        {
            LoadState();
        }

        public static Settings GetInstance()
        {
            lock (_instanceLock)
            {
                if (_instance == null)
                {
                    _instance = new Settings();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Replaces the shared instance with one read anew from the settings file.
        /// </summary>
        public static Settings CreateNewInstance()
        {
            lock (_instanceLock)
            {
                _instance = new Settings();
                return _instance;
            }
        }

        #endregion

        #region Loading

        /// <summary>
        /// Reads the settings file and derives every path from the data folder.
        /// </summary>
        public void LoadState()
        {
            _xmlSettings = new XmlDocument();
            if (File.Exists(sSettingsFilePath))
            {
                _xmlSettings.Load(sSettingsFilePath);
            }

            string sData = GetValue("AppConfig:DataFolder");
            if (string.IsNullOrEmpty(sData))
            {
                sData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvonia");
            }
            sData = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sSettingsFilePath)), Environment.ExpandEnvironmentVariables(sData)));

            _DalvoniaPaths.DataFolderPath = sData;
            _DalvoniaPaths.LogsFolder = Path.Combine(sData, "Logs");
            _DalvoniaPaths.JobFolder = Path.Combine(sData, "Job");
            _DalvoniaPaths.CSRestoreJobPath = Path.Combine(sData, "CSRestoreJob");
            _DalvoniaPaths.BackupCacheDirectory = PathHelper.AddBS(Path.Combine(sData, "BackupCache"));
            _DalvoniaPaths.DeDupTempFolderPath = PathHelper.AddBS(Path.Combine(sData, "DeDupTemp"));
            _DalvoniaPaths.ThumbsCacheFolderPath = PathHelper.AddBS(Path.Combine(sData, "Thumbs"));
            _DalvoniaPaths.OnlineTempPath = Path.Combine(sData, "OnlineTemp");
            _DalvoniaPaths.RAWImagesCach = PathHelper.AddBS(Path.Combine(sData, "RAWImages"));
            _DalvoniaPaths.DataXMLPath = Path.Combine(sData, "Data.xml");
            _DalvoniaPaths.AutoExcludeXMLPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoExclude.xml");
            _DalvoniaPaths.AutoExcludeXMLPathEx = Path.Combine(sData, "AutoExcludeEx.xml");
            _DalvoniaPaths.FiltersPath = Path.Combine(sData, "Filters.xml");
            _DalvoniaPaths.PolicyXMLPath = Path.Combine(sData, "Policy.xml");
            _DalvoniaPaths.BackupRunSettingXMLFilePath = Path.Combine(sData, "BackupRun.xml");
            _DalvoniaPaths.HybridDBPath = Path.Combine(sData, "Hybrid.db");
            _DalvoniaPaths.MachineInfoPath = Path.Combine(sData, "MachineInfo.xml");
            _DalvoniaPaths.TempCredentialsPath = Path.Combine(sData, "TempCredentials.xml");

            _Configurations.AllowHiddenFiles = GetBool("Configurations:AllowHiddenFiles");
            _Configurations.CacheFolder = GetValue("Configurations:CacheFolder") ?? _DalvoniaPaths.BackupCacheDirectory;
            _Configurations.EnableAutoExclude = GetBool("Configurations:EnableAutoExclude");
            _Configurations.EnableBackupInterval = GetBool("Configurations:EnableBackupInterval");
            _Configurations.EnableColdStorage = GetBool("Configurations:EnableColdStorage");
            _Configurations.EnableRAWProcessing = GetBool("Configurations:EnableRAWProcessing");
            _Configurations.EnableStream = GetBool("Configurations:EnableStream");
            _Configurations.EnbaleHybridBackup = GetBool("Configurations:EnbaleHybridBackup");
            _Configurations.FullScanInterval = GetInt("Configurations:FullScanInterval");
            _Configurations.HybridBackupFolder = GetValue("Configurations:HybridBackupFolder") ?? Path.Combine(sData, "Hybrid");
            _Configurations.HybridSizeinGB = GetInt("Configurations:HybridSizeinGB");
            _Configurations.LimitHybridBackupSize = GetBool("Configurations:LimitHybridBackupSize");
            _Configurations.LinkSourceID = GetValue("Configurations:LinkSourceID") ?? "";
            _Configurations.StorageType = GetInt("Configurations:StorageType");

            _OnlineSettings.ServerURL = GetValue("Online:ServerURL") ?? "";
            _OnlineSettings.EncryptionPassword = GetValue("Online:EncryptionPassword") ?? "";
            _OnlineSettings.AllowNonLocalDrivesBackup = GetBool("Online:AllowNonLocalDrivesBackup");

            _brandingVars.IsBranded = GetBool("Branding:IsBranded");
            _brandingVars.ProductName = GetValue("Branding:ProductName") ?? "Dalvonia";
            _brandingVars.BrandLinkId = GetValue("Branding:BrandLinkId") ?? "";

            _DalvoniaCESConfig.CESEnabled = GetBool("CES:CESEnabled");
            _DalvoniaCESConfig.CESDrive = GetValue("CES:CESDrive") ?? "";
            _DalvoniaCESConfig.CESPass = GetValue("CES:CESPass") ?? "";

            lstRWAImagesExtensions = new List<string>((GetValue("AppConfig:RAWImagesExtensions") ?? "").ToLower().Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Account and machine the online calls use from now on.
        /// </summary>
        public void LoadOnlineSettings(string sEmail, string sPassword, string sGUID, string sMachineName = "", string sSystemAccount = "", string sEncryptionPassword = "")
        {
            _OnlineSettings.AccountEmail = sEmail;
            _OnlineSettings.AccountPassword = sPassword;
            _OnlineSettings.MachineGUID = sGUID;
            _OnlineSettings.MachineName = sMachineName;
            _OnlineSettings.SystemAccount = sSystemAccount;
            if (!string.IsNullOrEmpty(sEncryptionPassword))
            {
                _OnlineSettings.EncryptionPassword = sEncryptionPassword;
            }
        }

        #endregion

        #region Values

        /// <summary>
        /// The text of Section/Key in the settings file, or null when it has none. Every type
        /// reads the same file.
        /// </summary>
        public string GetValue(string sKey, SettingsType enumType)
        {
            return GetValue(sKey);
        }

        public string GetValue(string sKey)
        {
            string[] arrParts = sKey.Split(':');
            XmlNode oNode = _xmlSettings.SelectSingleNode("Settings/" + string.Join("/", arrParts));
            return oNode == null ? null : oNode.InnerText.Trim();
        }

        private bool GetBool(string sKey)
        {
            string sValue = GetValue(sKey);
            return sValue != null && (sValue == "1" || sValue.Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        private int GetInt(string sKey)
        {
            int nValue;
            int.TryParse(GetValue(sKey), out nValue);
            return nValue;
        }

        #endregion

        #region Secure files

        /// <summary>
        /// The key the machine's secure files are read with.
        /// </summary>
        public string _MK = "";

        /// <summary>
        /// Reads a file kept by the activation (machine info, temporary credentials) into sText;
        /// leaves it empty when the file is missing. Here these files are plain XML: the
        /// activation that would protect them with sKey is not part of these programs.
        /// </summary>
        public static void LoadSecureFile(string sPath, string sKey, ref string sText)
        {
            if (File.Exists(sPath))
            {
                sText = File.ReadAllText(sPath);
            }
        }

        #endregion

        #region Folders under the names other parts read them by

        public string PolicyXMLFilePath { get { return _DalvoniaPaths.PolicyXMLPath; } }
        public string DataXMLFilePath { get { return _DalvoniaPaths.DataXMLPath; } }
        public string AutoExcludeXMLFilePath { get { return _DalvoniaPaths.AutoExcludeXMLPath; } }
        public string BackupCacheFolderPath { get { return _DalvoniaPaths.BackupCacheDirectory; } }
        public string DeDupTempFolderPath { get { return _DalvoniaPaths.DeDupTempFolderPath; } }
        public string ThumbnailsCacheFolder { get { return _DalvoniaPaths.ThumbsCacheFolderPath; } }
        public string TempFolderPath { get { return Path.Combine(_DalvoniaPaths.DataFolderPath, "Temp"); } }
        public string OnlinePurgeFolderPath { get { return Path.Combine(_DalvoniaPaths.DataFolderPath, "OnlinePurge"); } }

        #endregion

        #region Static helpers

        public static void SaveXml(XmlDocument xDoc, string sPath)
        {
            string sDir = Path.GetDirectoryName(sPath);
            if (!string.IsNullOrEmpty(sDir) && !Directory.Exists(sDir))
            {
                Directory.CreateDirectory(sDir);
            }
            xDoc.Save(sPath);
        }

        /// <summary>
        /// An XPath string literal for any text, quotes included.
        /// </summary>
        public static string XPathLiteral(string sValue)
        {
            if (!sValue.Contains("'"))
            {
                return "'" + sValue + "'";
            }
            if (!sValue.Contains("\""))
            {
                return "\"" + sValue + "\"";
            }
            return "concat('" + sValue.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Files the user asked the agent to quit for: while it exists the service does not restart it.
        /// </summary>
        public static string GetExitConfigPath()
        {
            return Path.Combine(GetInstance()._DalvoniaPaths.DataFolderPath, "exit.cfg");
        }

        [DllImport("shell32.dll")]
        public static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, StringBuilder pszPath);

        #endregion

        #region Online layer

        /// <summary>
        /// Whether a file marked for cold storage goes there: only while cold storage is enabled.
        /// </summary>
        public static bool ValidateColdStorageitem(bool bIsColdStorageItem)
        {
            return bIsColdStorageItem && GetInstance()._Configurations.EnableColdStorage;
        }

        /// <summary>
        /// The assembly and class of the online storage plugin the online manager creates.
        /// </summary>
        public string PluginName { get { return GetValue("Online:PluginName") ?? "Dalvonia"; } }

        public string ClassName { get { return GetValue("Online:ClassName") ?? "Timeline.Online.XSPManager"; } }

        /// <summary>
        /// What the plugin's SetSettings takes: the service and account, as an OnlineApi/Settings document.
        /// </summary>
        public string PluginSettings
        {
            get
            {
                XmlDocument xDoc = new XmlDocument();
                XmlElement xSettings = xDoc.CreateElement("Settings");
                xDoc.AppendChild(xDoc.CreateElement("OnlineApi")).AppendChild(xSettings);
                string[] arrValues = { "ServerURL", _OnlineSettings.ServerURL, "AccountEmail", _OnlineSettings.AccountEmail, "AccountPassword", _OnlineSettings.AccountPassword,
                    "MachineGUID", _OnlineSettings.MachineGUID, "MachineName", _OnlineSettings.MachineName };
                for (int i = 0; i < arrValues.Length; i += 2)
                {
                    xSettings.AppendChild(xDoc.CreateElement(arrValues[i])).InnerText = arrValues[i + 1] ?? "";
                }
                return xDoc.OuterXml;
            }
        }

        #endregion

        #region Service

        /// <summary>
        /// Reads the settings file again, its Features section with it; false when there is none.
        /// </summary>
        public bool LoadFeaturesXML()
        {
            LoadState();
            return File.Exists(sSettingsFilePath);
        }

        /// <summary>
        /// Server mode (Features:ServerMode): the service keeps the agent running under the
        /// installer's account.
        /// </summary>
        public bool IsServerMode()
        {
            return GetBool("Features:ServerMode");
        }

        #endregion

        #region Backup agent

        /// <summary>
        /// Minutes between backup passes (Configurations/BackupIntervalMinutes; 60 when unset).
        /// </summary>
        public int nBackupIntervalMinutes
        {
            get
            {
                int nMinutes = GetInt("Configurations:BackupIntervalMinutes");
                return nMinutes > 0 ? nMinutes : 60;
            }
        }

        /// <summary>
        /// Whether changes in the selected folders are followed as they happen (Configurations/EnableWatcher).
        /// </summary>
        public bool EnableWatcher()
        {
            return GetBool("Configurations:EnableWatcher");
        }

        /// <summary>
        /// Extensions (".pst") backed up as block-level deltas (Configurations/ForcedBlockLevelExts, ";"-separated).
        /// </summary>
        public List<string> GetForcedBlockLevelExts()
        {
            return lstGetExtensions("Configurations:ForcedBlockLevelExts");
        }

        /// <summary>
        /// Extensions always read through a snapshot (Configurations/ForcedVSSExts, ";"-separated).
        /// </summary>
        public List<string> GetForcedVSSExts()
        {
            return lstGetExtensions("Configurations:ForcedVSSExts");
        }

        private List<string> lstGetExtensions(string sKey)
        {
            return new List<string>((GetValue(sKey) ?? "").ToLower().Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Thumbnails are made for files up to Configurations/ThumbnailMaxFileSizeMB (50 when unset).
        /// </summary>
        public static bool NeedGenerateThumb(long lFileSize)
        {
            int nMaxMB = GetInstance().GetInt("Configurations:ThumbnailMaxFileSizeMB");
            return lFileSize > 0 && lFileSize <= (nMaxMB > 0 ? nMaxMB : 50) * 1024L * 1024L;
        }

        /// <summary>
        /// Reads the settings file again.
        /// </summary>
        public int nLoadGlobalSettings(string sLogName)
        {
            LoadState();
            return 0;
        }

        /// <summary>
        /// archiveConfig from ArchiveConfig.xml in the data folder (LastArchiveUploadDate, a file time).
        /// </summary>
        public void LoadArchiveConfig()
        {
            archiveConfig.lastArchiveUploadDate = dtiReadDate("ArchiveConfig.xml", "LastArchiveUploadDate");
        }

        public void SaveArchiveConfig()
        {
            vWriteDate("ArchiveConfig.xml", "LastArchiveUploadDate", archiveConfig.lastArchiveUploadDate);
        }

        /// <summary>
        /// hybridConfig from HybridConfig.xml in the data folder (LastPurgeDate, a file time).
        /// </summary>
        public void LoadHybridConfig()
        {
            hybridConfig.lastPurgeDate = dtiReadDate("HybridConfig.xml", "LastPurgeDate");
        }

        public void SaveHybridConfig()
        {
            vWriteDate("HybridConfig.xml", "LastPurgeDate", hybridConfig.lastPurgeDate);
        }

        private DateTime dtiReadDate(string sFileName, string sName)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(Path.Combine(_DalvoniaPaths.DataFolderPath, sFileName));
                return DateTime.FromFileTime(long.Parse(xDoc.DocumentElement.SelectSingleNode(sName).InnerText));
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        private void vWriteDate(string sFileName, string sName, DateTime dtiValue)
        {
            XmlDocument xDoc = new XmlDocument();
            XmlElement xRoot = xDoc.CreateElement(Path.GetFileNameWithoutExtension(sFileName));
            xDoc.AppendChild(xRoot);
            XmlElement xValue = xDoc.CreateElement(sName);
            xValue.InnerText = dtiValue.ToFileTime().ToString();
            xRoot.AppendChild(xValue);
            SaveXml(xDoc, Path.Combine(_DalvoniaPaths.DataFolderPath, sFileName));
        }

        #endregion

        #region Restore program

        /// <summary>
        /// The branding file with the product's web links (Branding:OptionsFile, beside the settings file).
        /// </summary>
        public string GetBrandOptionsPath()
        {
            return Path.Combine(Path.GetDirectoryName(sSettingsFilePath), GetValue("Branding:OptionsFile") ?? "");
        }

        #endregion
    }
}
