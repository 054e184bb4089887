using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// The backup agent that Dalvonia.exe runs: the account from the machine-info file
    /// (_DalvoniaPaths.MachineInfoPath), the folders from the data selection
    /// (_DalvoniaPaths.DataXMLPath), and a BackupManager with its hash generator and compressor
    /// that backs them up to the online service: one pass at start, then one each
    /// Configurations/BackupIntervalMinutes, each after a new look for changed files.
    /// </summary>
    internal class BackupAgent
    {
        #region Members

        private readonly Settings _oSettings = Settings.GetInstance();
        private Dalvonia.BackupManager.BackupManager _oBackupManager;
        private System.Timers.Timer _oPassTimer;
        private readonly object _oPassLock = new object();
        private readonly ManualResetEvent _eventStop = new ManualResetEvent(false);

        /// <summary>
        /// Raised when a pass has nothing left to send.
        /// </summary>
        public event Dalvonia.BackupManager.BackupManager.BackupManagerComplete PassCompleteEvent;

        public Dalvonia.BackupManager.BackupManager oBackupManager
        {
            get { return _oBackupManager; }
        }

        #endregion

        #region Start and stop

        /// <summary>
        /// Reads the account and the data selection and starts the backup manager with a first
        /// pass. False when there is no account to back up to.
        /// </summary>
        public bool bStart()
        {
            MachineInfo oMachineInfo = new MachineInfo();
            if (!oMachineInfo.bloadMachineInfoFromDisk())
            {
                CoreStaticMembers.ologger.LogError("No account: " + _oSettings._DalvoniaPaths.MachineInfoPath + " is missing or has no AccountEmail");
                return false;
            }
            _oSettings.LoadOnlineSettings(oMachineInfo.AccountEmail, oMachineInfo.AccountPassWord, oMachineInfo.MachineGUID, oMachineInfo.MachineName, oMachineInfo.SystemAccount, oMachineInfo.EncryptionPassWord);
            // The backup code takes a null password for "not encrypted".
            if (string.IsNullOrEmpty(_oSettings._OnlineSettings.EncryptionPassword))
            {
                _oSettings._OnlineSettings.EncryptionPassword = null;
            }
            foreach (string sFolder in new string[] { _oSettings._DalvoniaPaths.BackupCacheDirectory, _oSettings._DalvoniaPaths.DeDupTempFolderPath,
                _oSettings._DalvoniaPaths.ThumbsCacheFolderPath, _oSettings._DalvoniaPaths.OnlineTempPath, _oSettings._DalvoniaPaths.JobFolder, _oSettings.TempFolderPath })
            {
                Directory.CreateDirectory(sFolder);
            }
            if (CoreStaticMembers.oVersioningManager == null)
            {
                CoreStaticMembers.oVersioningManager = new Dalvonia.VersioningManager.DBVersioningManager(Path.Combine(_oSettings._DalvoniaPaths.DataFolderPath, "Versioning.db"));
            }

            BackupList oBackupList = new BackupList();
            _oBackupManager = new Dalvonia.BackupManager.BackupManager(new DataXMLHandler(_oSettings._DalvoniaPaths.DataXMLPath, oBackupList), oBackupList);
            _oBackupManager.CompressorBackupPlugin = new CompressorPlugin();
            _oBackupManager.HashGeneratorBackupPlugin = new HashGeneratorPlugin();
            _oBackupManager.CompressorPluginSettings = xPluginSettings(true);
            _oBackupManager.HashGeneratorPluginSettings = xPluginSettings(false);
            _oBackupManager.dSettingsInterval = _oSettings.nBackupIntervalMinutes * 60000.0;
            _oBackupManager.BackupManagerSendUIStatusEvent += oBackupManager_SendUIStatusEvent;
            _oBackupManager.MainScannerCompletedEvent += oBackupManager_MainScannerCompletedEvent;
            _oBackupManager.BackupManagerCompleteEvent += oBackupManager_CompleteEvent;
            _oBackupManager.BackupManagerErrorOcurredEvent += oBackupManager_ErrorOcurredEvent;
            _oBackupManager.BackupManagerProgressEvent += oBackupManager_ProgressEvent;
            _oBackupManager.WebDeletedfilesRecievedEvent += oBackupManager_WebDeletedfilesRecievedEvent;
            _oBackupManager.Start(ScanType.Continue);
            _oBackupManager.eventRunBackupNow.Set();

            _oPassTimer = new System.Timers.Timer(_oBackupManager.dSettingsInterval);
            _oPassTimer.Elapsed += (sender, e) => vRunPass();
            _oPassTimer.Enabled = true;
            CoreStaticMembers.ologger.LogToFile("Backup agent started for " + oMachineInfo.AccountEmail + " / " + oMachineInfo.MachineName);
            return true;
        }

        /// <summary>
        /// A pass now: the data selection is searched again for new and changed files, which then go up.
        /// </summary>
        public void vRunPass()
        {
            lock (_oPassLock)
            {
                if (_oBackupManager == null || _eventStop.WaitOne(0))
                {
                    return;
                }
                _oBackupManager.oFilesPopulator.Start(false);
                _oBackupManager.eventRunBackupNow.Set();
            }
        }

        /// <summary>
        /// Stops the backup manager (a hard stop: the pending list is saved).
        /// </summary>
        public void vStop()
        {
            _eventStop.Set();
            // A pass whose scan waits while the manager is paused holds the lock: its scan is let go first.
            if (_oBackupManager != null)
            {
                _oBackupManager.oFilesPopulator.Cancel();
                _oBackupManager.oFilesPopulator.MrePauseEvent.Set();
            }
            lock (_oPassLock)
            {
                if (_oPassTimer != null)
                {
                    _oPassTimer.Enabled = false;
                    _oPassTimer.Dispose();
                    _oPassTimer = null;
                }
                if (_oBackupManager != null)
                {
                    _oBackupManager.Stop(false, false);
                }
            }
        }

        /// <summary>
        /// Waits until vStop, or until another Dalvonia.exe asks this one to stop (-ShutdownSrv).
        /// </summary>
        public void vWaitForShutdown()
        {
            string sRequest = sShutdownRequestPath();
            while (!_eventStop.WaitOne(1000))
            {
                if (File.Exists(sRequest))
                {
                    CoreStaticMembers.ologger.LogToFile("Shutdown requested");
                    vStop();
                    File.Delete(sRequest);
                }
            }
        }

        /// <summary>
        /// Asks the running agent to stop and waits (up to nWaitSeconds) until it has taken the request.
        /// </summary>
        public static bool bRequestShutdown(int nWaitSeconds)
        {
            string sRequest = sShutdownRequestPath();
            Directory.CreateDirectory(Path.GetDirectoryName(sRequest));
            File.WriteAllText(sRequest, DateTime.Now.ToString("o"));
            for (int i = 0; i < nWaitSeconds * 10; i++)
            {
                if (!File.Exists(sRequest))
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            File.Delete(sRequest);
            return false;
        }

        /// <summary>
        /// The file by which one Dalvonia.exe asks the running one to stop.
        /// </summary>
        public static string sShutdownRequestPath()
        {
            return Path.Combine(Settings.GetInstance()._DalvoniaPaths.DataFolderPath, "Dalvonia.shutdown");
        }

        /// <summary>
        /// The plugins' settings: Root/Settings/DestinationFolderPath (the backup cache),
        /// IsEncrypted and EncryptionPassWord.
        /// </summary>
        private XmlDocument xPluginSettings(bool bWithPassword)
        {
            XmlDocument xDoc = new XmlDocument();
            XmlElement xSettings = xDoc.CreateElement("Settings");
            xDoc.AppendChild(xDoc.CreateElement("Root")).AppendChild(xSettings);
            string sPassword = _oSettings._OnlineSettings.EncryptionPassword;
            xSettings.AppendChild(xDoc.CreateElement("DestinationFolderPath")).InnerText = _oSettings._DalvoniaPaths.BackupCacheDirectory;
            xSettings.AppendChild(xDoc.CreateElement("IsEncrypted")).InnerText = sPassword == null ? "False" : "True";
            xSettings.AppendChild(xDoc.CreateElement("EncryptionPassWord")).InnerText = bWithPassword ? sPassword ?? "" : "";
            return xDoc;
        }

        #endregion

        #region Backup manager events

        void oBackupManager_SendUIStatusEvent(BackupStatus oBackupStatus)
        {
        }

        void oBackupManager_MainScannerCompletedEvent()
        {
            CoreStaticMembers.ologger.LogToFile("Scan of the data selection complete");
        }

        void oBackupManager_CompleteEvent()
        {
            CoreStaticMembers.ologger.LogToFile("Backup pass complete");
            Dalvonia.BackupManager.BackupManager.BackupManagerComplete oHandler = PassCompleteEvent;
            if (oHandler != null)
            {
                oHandler();
            }
        }

        void oBackupManager_ErrorOcurredEvent(DalvoniaErrorCodes enumErroCode, string sErrorMessage)
        {
            CoreStaticMembers.ologger.LogError("Backup error " + enumErroCode + ": " + sErrorMessage);
        }

        void oBackupManager_WebDeletedfilesRecievedEvent(List<string> lstWebDeletedfiles)
        {
            CoreStaticMembers.ologger.LogToFile("Deleted on the web, now excluded: " + string.Join(", ", lstWebDeletedfiles));
        }

        void oBackupManager_ProgressEvent(BackupProgressInfo oProgreesInfo)
        {
            if (!string.IsNullOrEmpty(oProgreesInfo.sFullFileName) && oProgreesInfo.dFileProgressPercentage >= 100)
            {
                CoreStaticMembers.ologger.LogToFile(oProgreesInfo.enumProgressState + ": " + oProgreesInfo.sFullFileName);
            }
        }

        #endregion
    }
}
