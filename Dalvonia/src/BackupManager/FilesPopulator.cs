using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using static Dalvonia.Scanner;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Fills the backup list from the data selection: each included path is searched, the
    /// excluded ones left out. MrePopulaterStart is set when the list is ready for a pass.
    /// </summary>
    public class FilesPopulator
    {
        public delegate void PopulatorCompleted(int nPopulationCount);

        public event PopulatorCompleted PopulatorCompletedEvent;

        public ManualResetEvent MrePopulaterStart = new ManualResetEvent(false);
        public ManualResetEvent MrePauseEvent = new ManualResetEvent(true);
        public int nPopulatedCount;

        private readonly DataXMLHandler _oDataHandler;
        private readonly BackupList _oBackupList;
        private volatile bool _bCancel;
        private SearchDir _oCurrentSearch;

        public FilesPopulator(DataXMLHandler oDataHandler, BackupList oBackupList)
        {
            _oDataHandler = oDataHandler;
            _oBackupList = oBackupList;
        }

        /// <summary>
        /// Scans on a new thread when bInThread, else on this one.
        /// </summary>
        public void Start(bool bInThread)
        {
            _bCancel = false;
            if (bInThread)
            {
                new Thread(vPopulate) { IsBackground = true }.Start();
            }
            else
            {
                vPopulate();
            }
        }

        public void Cancel()
        {
            _bCancel = true;
            SearchDir oSearch = _oCurrentSearch;
            if (oSearch != null)
            {
                oSearch.Cancel();
            }
        }

        private void vPopulate()
        {
            int nCount = 0;
            try
            {
                List<GlobalRuleObj> lstRules = new List<GlobalRuleObj>();
                foreach (string sExcluded in _oDataHandler.lstExcludedPaths)
                {
                    lstRules.Add(new GlobalRuleObj { Path = sExcluded, IncludeSubDir = true, RuleType = File.Exists(sExcluded) ? ExcludeRule.FILE : ExcludeRule.DIRECTORY });
                }
                foreach (string sPath in _oDataHandler.lstIncludedPaths)
                {
                    MrePauseEvent.WaitOne();
                    if (_bCancel)
                    {
                        break;
                    }
                    ScanOptions oOptions = new ScanOptions();
                    oOptions.CreateExcludedPathsList();
                    oOptions.AddGlobalRules(lstRules);
                    oOptions.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
                    SearchDir oSearch = new SearchDir(sPath, _oBackupList);
                    oSearch.oScanOption = oOptions;
                    _oCurrentSearch = oSearch;
                    oSearch.StartSearching(false);
                    nCount += oSearch.nAddedCount;
                }
                _oCurrentSearch = null;
                if (!_bCancel)
                {
                    Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("FilesPopulator", ex);
            }
            Interlocked.Add(ref nPopulatedCount, nCount);
            MrePopulaterStart.Set();
            PopulatorCompleted oHandler = PopulatorCompletedEvent;
            if (oHandler != null)
            {
                oHandler(nCount);
            }
        }
    }

    /// <summary>
    /// Picks up the work an earlier run left half done.
    /// </summary>
    public class PreviousJobRecovery
    {
        /// <summary>
        /// Metadata files whose dedup check was under way when the agent stopped (DeDupTemp
        /// "*._GSXML") go back to ".gsxml", to be checked again. Gives their paths.
        /// </summary>
        public string[] sArrCheckForPendingCheckDeDupGSXML(out string[] arrFiles, out LanreNor.DalvoniaErrorCodes[] arrErrors)
        {
            List<string> lstFiles = new List<string>();
            string sDeDupFolder = CoreStaticMembers.oSettings.DeDupTempFolderPath;
            if (Directory.Exists(sDeDupFolder))
            {
                foreach (string sMarker in Directory.GetFiles(sDeDupFolder))
                {
                    if (!string.Equals(Path.GetExtension(sMarker), "._gsxml", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string sGSXml = sMarker.Substring(0, sMarker.Length - Path.GetExtension(sMarker).Length) + ".gsxml";
                    try
                    {
                        if (File.Exists(sGSXml))
                        {
                            File.Delete(sMarker);
                        }
                        else
                        {
                            File.Move(sMarker, sGSXml);
                        }
                        lstFiles.Add(sGSXml);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("PreviousJobRecovery " + sMarker, ex);
                    }
                }
            }
            arrFiles = lstFiles.ToArray();
            arrErrors = new LanreNor.DalvoniaErrorCodes[arrFiles.Length];
            return arrFiles;
        }
    }

    /// <summary>
    /// Finds renames: a backed-up file gone from its place whose name, size and date turn up in
    /// the pending list under another folder.
    /// </summary>
    public class RenamedFilesDetector
    {
        public List<RenamedPath> lstGetRenamedFilesList(List<DeletedFile> lstDeletedFiles, BackupList oBackupList)
        {
            if (lstDeletedFiles == null || lstDeletedFiles.Count == 0)
            {
                return null;
            }
            Dictionary<string, List<FileInfo>> dicPendingByName = new Dictionary<string, List<FileInfo>>();
            foreach (string sPending in oBackupList.lstGetCopyOfList())
            {
                FileInfo oInfo = new FileInfo(sPending);
                List<FileInfo> lstSameName;
                if (!dicPendingByName.TryGetValue(oInfo.Name, out lstSameName))
                {
                    dicPendingByName[oInfo.Name] = lstSameName = new List<FileInfo>();
                }
                lstSameName.Add(oInfo);
            }
            List<RenamedPath> lstRenamed = new List<RenamedPath>();
            foreach (DeletedFile oDeleted in lstDeletedFiles)
            {
                List<FileInfo> lstSameName;
                if (string.IsNullOrEmpty(oDeleted.sFileName) || !dicPendingByName.TryGetValue(Path.GetFileName(oDeleted.sFileName), out lstSameName))
                {
                    continue;
                }
                foreach (FileInfo oCandidate in lstSameName)
                {
                    if (oCandidate.Exists && oCandidate.Length == oDeleted.lFileUnCompressedSize && oCandidate.LastWriteTimeUtc.ToFileTimeUtc() == oDeleted.lModificationDate)
                    {
                        lstRenamed.Add(new RenamedPath { sOldFilePath = oDeleted.sFileName, sNewFilePath = oCandidate.FullName });
                        lstSameName.Remove(oCandidate);
                        break;
                    }
                }
            }
            return lstRenamed.Count == 0 ? null : lstRenamed;
        }

        /// <summary>
        /// Files that all moved from one folder, now gone, to one other folder become one
        /// rename of that folder; the others stay file renames.
        /// </summary>
        public List<RenamedPath> vDetectRenamedFolder(List<RenamedPath> lstRenamed)
        {
            if (lstRenamed == null)
            {
                return null;
            }
            Dictionary<string, string> dicFolderMoves = new Dictionary<string, string>();
            HashSet<string> setMixed = new HashSet<string>();
            foreach (RenamedPath oPath in lstRenamed)
            {
                string sOldDir = Path.GetDirectoryName(oPath.sOldFilePath);
                string sNewDir = Path.GetDirectoryName(oPath.sNewFilePath);
                string sKnown;
                if (Path.GetFileName(oPath.sOldFilePath) != Path.GetFileName(oPath.sNewFilePath) || Directory.Exists(sOldDir) || (dicFolderMoves.TryGetValue(sOldDir, out sKnown) && sKnown != sNewDir))
                {
                    setMixed.Add(sOldDir);
                }
                dicFolderMoves[sOldDir] = sNewDir;
            }
            List<RenamedPath> lstRefined = new List<RenamedPath>();
            HashSet<string> setAdded = new HashSet<string>();
            foreach (RenamedPath oPath in lstRenamed)
            {
                string sOldDir = Path.GetDirectoryName(oPath.sOldFilePath);
                if (setMixed.Contains(sOldDir))
                {
                    lstRefined.Add(oPath);
                }
                else if (setAdded.Add(sOldDir))
                {
                    lstRefined.Add(new RenamedPath { sOldFilePath = sOldDir, sNewFilePath = dicFolderMoves[sOldDir] });
                }
            }
            return lstRefined;
        }
    }
}
