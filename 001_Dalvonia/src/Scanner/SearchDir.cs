using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Dalvonia;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;

namespace Scanner
{
    public enum ExcludeRule
    {
        FILE,
        DIRECTORY
    }

    /// <summary>
    /// A rule that leaves a file, or a folder (with its subfolders when IncludeSubDir), out of the backup.
    /// </summary>
    public class GlobalRuleObj
    {
        public string Path;
        public bool IncludeSubDir;
        public ExcludeRule RuleType;
    }

    /// <summary>
    /// What a scan leaves out: the agent's own data folder, the rules given, and files on
    /// drives that are not local unless those are allowed.
    /// </summary>
    public class ScanOptions
    {
        public bool m_bAllowNonLocalDrives;
        private readonly List<string> _lstExcludedPaths = new List<string>();
        private readonly List<GlobalRuleObj> _lstGlobalRules = new List<GlobalRuleObj>();

        public void CreateExcludedPathsList()
        {
            Settings oSettings = Settings.GetInstance();
            _lstExcludedPaths.Clear();
            _lstExcludedPaths.Add(oSettings._DalvoniaPaths.DataFolderPath);
            if (!string.IsNullOrEmpty(oSettings._Configurations.CacheFolder))
            {
                _lstExcludedPaths.Add(oSettings._Configurations.CacheFolder);
            }
        }

        public void AddGlobalRules(List<GlobalRuleObj> lstRules)
        {
            if (lstRules != null)
            {
                _lstGlobalRules.AddRange(lstRules);
            }
        }

        /// <summary>
        /// True when the file or folder is left out.
        /// </summary>
        public bool bIsExcluded(string sPath, bool bIsDirectory)
        {
            foreach (string sExcluded in _lstExcludedPaths)
            {
                if (bIsUnder(sPath, sExcluded, true))
                {
                    return true;
                }
            }
            foreach (GlobalRuleObj oRule in _lstGlobalRules)
            {
                if (oRule.RuleType == ExcludeRule.FILE ? (!bIsDirectory && sPath == oRule.Path) : bIsUnder(sPath, oRule.Path, oRule.IncludeSubDir))
                {
                    return true;
                }
            }
            return !m_bAllowNonLocalDrives && !LocalDrivesEnumHandler.IsDriveLocal(sPath);
        }

        private static bool bIsUnder(string sPath, string sFolder, bool bSubFolders)
        {
            string sRoot = sFolder.TrimEnd('/', '\\');
            if (sPath == sRoot)
            {
                return true;
            }
            if (!sPath.StartsWith(sRoot + System.IO.Path.DirectorySeparatorChar))
            {
                return false;
            }
            return bSubFolders || sPath.IndexOf(System.IO.Path.DirectorySeparatorChar, sRoot.Length + 1) < 0;
        }
    }

    /// <summary>
    /// Walks a folder (or takes a file) and puts into the backup list each file the versioning
    /// records say needs a backup.
    /// </summary>
    public class SearchDir
    {
        public ScanOptions oScanOption;
        private readonly string _sPath;
        private readonly BackupList _oBackupList;
        private volatile bool _bCancel;

        /// <summary>
        /// Files put into the list by this search.
        /// </summary>
        public int nAddedCount;

        public SearchDir(string sPath, BackupList oBackupList)
        {
            _sPath = sPath;
            _oBackupList = oBackupList;
        }

        /// <summary>
        /// Searches on a new thread when bInThread, else on this one.
        /// </summary>
        public void StartSearching(bool bInThread)
        {
            if (oScanOption == null)
            {
                oScanOption = new ScanOptions();
                oScanOption.CreateExcludedPathsList();
                oScanOption.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
            }
            if (bInThread)
            {
                new Thread(vSearch) { IsBackground = true }.Start();
            }
            else
            {
                vSearch();
            }
        }

        public void Cancel()
        {
            _bCancel = true;
        }

        private void vSearch()
        {
            try
            {
                if (File.Exists(_sPath))
                {
                    vAddFile(new FileInfo(_sPath));
                    return;
                }
                Stack<DirectoryInfo> stkDirs = new Stack<DirectoryInfo>();
                stkDirs.Push(new DirectoryInfo(_sPath));
                while (stkDirs.Count > 0 && !_bCancel)
                {
                    DirectoryInfo oDir = stkDirs.Pop();
                    if (!oDir.Exists || oScanOption.bIsExcluded(oDir.FullName, true))
                    {
                        continue;
                    }
                    try
                    {
                        foreach (FileInfo oFile in oDir.GetFiles())
                        {
                            vAddFile(oFile);
                        }
                        foreach (DirectoryInfo oSubDir in oDir.GetDirectories())
                        {
                            if ((oSubDir.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
                            {
                                stkDirs.Push(oSubDir);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("SearchDir: cannot read " + oDir.FullName, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("SearchDir " + _sPath, ex);
            }
        }

        private void vAddFile(FileInfo oFile)
        {
            if (_bCancel || oScanOption.bIsExcluded(oFile.FullName, false))
            {
                return;
            }
            if ((oFile.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden && !Settings.GetInstance()._Configurations.AllowHiddenFiles)
            {
                return;
            }
            if (CoreStaticMembers.oVersioningManager != null && !CoreStaticMembers.oVersioningManager.IsBackupNeeded(oFile.FullName))
            {
                return;
            }
            if (_oBackupList.AddEntry(oFile))
            {
                Interlocked.Increment(ref nAddedCount);
            }
        }
    }
}
