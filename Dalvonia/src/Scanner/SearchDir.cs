using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Walks the selected folders: SearchDir fills the backup list, and a Scanner object reports
    /// the files of a data category (see Scanner.cs).
    /// </summary>
    public partial class Scanner
    {
        public enum ExcludeRule
        {
            FILE,
            DIRECTORY
        }

        /// <summary>
        /// A rule that leaves a file, or a folder (with its subfolders when IncludeSubDir), out of the backup.
        /// </summary>
        public enum MaskType
        {
            IncludeOnly,
            ExcludeOnly
        }

        /// <summary>
        /// A rule that leaves a file, or a folder (with its subfolders when IncludeSubDir), out of the backup.
        /// A folder rule with a mask, size or date leaves out only the files in it that the mask
        /// picks (ExcludeOnly) or doesn't pick (IncludeOnly), that are larger than SizeRule, or
        /// that were last written before TimeRule.
        /// </summary>
        public class GlobalRuleObj
        {
            public string Path;
            public bool IncludeSubDir;
            public ExcludeRule RuleType;
            public MaskType maskType = MaskType.ExcludeOnly;
            public long SizeRule;
            public DateTime TimeRule = DateTime.MinValue;
            private Regex _oMask;

            /// <summary>
            /// The mask: a Regex when bIsRegEx, else wildcards separated by ';' ("*.tmp;~*").
            /// </summary>
            public void UpdateMask(string sMask, bool bIsRegEx)
            {
                _oMask = bIsRegEx ? new Regex(sMask, RegexOptions.IgnoreCase) : oWildcards(sMask);
            }

            public bool bIsFileRuleOnly
            {
                get { return _oMask != null || SizeRule > 0 || TimeRule > DateTime.MinValue; }
            }

            /// <summary>
            /// True when this folder rule's mask, size or date leaves the file out.
            /// </summary>
            public bool bExcludesFile(string sPath)
            {
                if (_oMask != null && _oMask.IsMatch(System.IO.Path.GetFileName(sPath)) != (maskType == MaskType.ExcludeOnly))
                {
                    return false;
                }
                FileInfo oFile = new FileInfo(sPath);
                if (SizeRule > 0 && (!oFile.Exists || oFile.Length <= SizeRule))
                {
                    return false;
                }
                return TimeRule == DateTime.MinValue || (oFile.Exists && oFile.LastWriteTime < TimeRule);
            }
        }

        /// <summary>
        /// A Regex for wildcard masks separated by ';' ("*.jpg;*.png"), or null for none.
        /// </summary>
        public static Regex oWildcards(string sMasks)
        {
            if (string.IsNullOrEmpty(sMasks))
            {
                return null;
            }
            List<string> lstParts = new List<string>();
            foreach (string sMask in sMasks.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                lstParts.Add(Regex.Escape(sMask.Trim()).Replace(@"\*", ".*").Replace(@"\?", "."));
            }
            return new Regex("^(" + string.Join("|", lstParts) + ")$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// What a scan leaves out: the agent's own data folder, the rules given, and files on
        /// drives that are not local unless those are allowed.
        /// </summary>
        public class ScanOptions
        {
            public bool m_bAllowNonLocalDrives;
            public bool m_bSkipHidden;
            public bool m_bIncludeSub = true;
            private Regex _oIncludeFiles;
            private Regex _oExcludeFiles;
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

            /// <summary>
            /// Files a scan takes (null: all) and leaves out, as wildcard masks separated by ';'.
            /// </summary>
            public void CreateFileFilters(string sInclude, string sExclude)
            {
                _oIncludeFiles = oWildcards(sInclude);
                _oExcludeFiles = oWildcards(sExclude);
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
                if (!bIsDirectory)
                {
                    string sName = System.IO.Path.GetFileName(sPath);
                    if ((_oIncludeFiles != null && !_oIncludeFiles.IsMatch(sName)) || (_oExcludeFiles != null && _oExcludeFiles.IsMatch(sName)))
                    {
                        return true;
                    }
                }
                foreach (GlobalRuleObj oRule in _lstGlobalRules)
                {
                    if (oRule.RuleType == ExcludeRule.FILE ? (!bIsDirectory && sPath == oRule.Path) : bIsUnder(sPath, oRule.Path, oRule.IncludeSubDir) && (!oRule.bIsFileRuleOnly || (!bIsDirectory && oRule.bExcludesFile(sPath))))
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
}
