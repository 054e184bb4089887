using System;
using System.Collections.Generic;
using System.IO;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// The data-selection scan: reports each file of a category that the scan options take, and
    /// counts its bytes (all of them, and those not backed up yet).
    /// </summary>
    public partial class Scanner
    {
        #region Members

        /// <summary>
        /// Extensions backed up as block-level deltas.
        /// </summary>
        public List<string> BLExts = new List<string>();

        /// <summary>
        /// Whether the scan is for the cold-storage selection.
        /// </summary>
        public static bool IsSSColdStorage;

        /// <summary>
        /// The versioning records by path id: a file whose record has its size and time is backed up.
        /// </summary>
        public Dictionary<ulong, VersioningInfo> m_dicCachedDBRecords;

        public event SharedEvents.ActionErrorDelegate _actionError;
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event SharedEvents.ActionProgressDelegate _actionProgress;

        private static readonly List<string> _lstFiles = new List<string>();

        #endregion

        /// <summary>
        /// Empties the list of files found, before all categories are scanned anew.
        /// </summary>
        public static void InitFilesList()
        {
            lock (_lstFiles)
            {
                _lstFiles.Clear();
            }
        }

        /// <summary>
        /// Reports the file (progress: DataType, FilePath, Size) when the options take it, and adds
        /// its length to lSize, and to lRealSize when it is not backed up yet. A file that can't be
        /// read counts in nErrors and is reported as an error.
        /// </summary>
        public void CheckFileInclusion(DataSelectionType enumType, string sPath, ref long lSize, ref long lRealSize, ref int nErrors, ref int nFirstChances, ScanOptions oOptions)
        {
            try
            {
                FileInfo oFile = new FileInfo(sPath);
                if ((oOptions.m_bSkipHidden && (oFile.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden) || oOptions.bIsExcluded(oFile.FullName, false))
                {
                    return;
                }
                long lLength = oFile.Length;
                lock (_lstFiles)
                {
                    _lstFiles.Add(oFile.FullName);
                }
                lSize += lLength;
                VersioningInfo oRecord = null;
                Dictionary<ulong, VersioningInfo> dicRecords = m_dicCachedDBRecords;
                if (dicRecords != null)
                {
                    lock (dicRecords)
                    {
                        dicRecords.TryGetValue(HashGenerator.sComputeHashForString(oFile.FullName), out oRecord);
                    }
                }
                if (oRecord == null || oRecord.m_llSize != lLength || oRecord.m_ModDate != oFile.LastWriteTimeUtc)
                {
                    lRealSize += lLength;
                }
                SharedEvents.ActionProgressDelegate oProgress = _actionProgress;
                if (oProgress != null)
                {
                    oProgress(DalvoniaErrorCodes.Success, new Dictionary<string, string> { { "DataType", enumType.ToString() }, { "FilePath", oFile.FullName }, { "Size", lLength.ToString() } });
                }
            }
            catch (Exception ex)
            {
                nErrors++;
                CoreStaticMembers.ologger.LogException("Scanner: cannot read " + sPath, ex);
                SharedEvents.ActionErrorDelegate oError = _actionError;
                if (oError != null)
                {
                    oError(DalvoniaErrorCodes.IoError, new Dictionary<string, string> { { "DataType", enumType.ToString() }, { "FilePath", sPath } });
                }
            }
        }

        /// <summary>
        /// Checks each file of the folder, and of its subfolders when the options say so (links
        /// are not followed); folders the options leave out are skipped whole.
        /// </summary>
        public void SearchDirectory(DataSelectionType enumType, DirectoryInfo oDirectory, ref long lSize, ref long lRealSize, ref int nErrors, ref int nFirstChances, ScanOptions oOptions, int nDepth, bool bIsLinkTarget)
        {
            if (!oDirectory.Exists || oOptions.bIsExcluded(oDirectory.FullName, true))
            {
                return;
            }
            try
            {
                foreach (FileInfo oFile in oDirectory.GetFiles())
                {
                    CheckFileInclusion(enumType, oFile.FullName, ref lSize, ref lRealSize, ref nErrors, ref nFirstChances, oOptions);
                }
                if (!oOptions.m_bIncludeSub)
                {
                    return;
                }
                foreach (DirectoryInfo oSub in oDirectory.GetDirectories())
                {
                    if ((oSub.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint && !(oOptions.m_bSkipHidden && (oSub.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden))
                    {
                        SearchDirectory(enumType, oSub, ref lSize, ref lRealSize, ref nErrors, ref nFirstChances, oOptions, nDepth + 1, false);
                    }
                }
            }
            catch (Exception ex)
            {
                nErrors++;
                CoreStaticMembers.ologger.LogException("Scanner: cannot read " + oDirectory.FullName, ex);
            }
        }
    }
}
