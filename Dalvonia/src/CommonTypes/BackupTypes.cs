using System;
using System.Collections.Generic;
using System.IO;

namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// A backed-up file as the versioning records keep it.
    /// </summary>
    public class VersioningInfo
    {
        public string m_sItemFullPath;
        public long m_flags;
        public DateTime m_ModDate;
        public long m_llSize;

        /// <summary>
        /// Newest modification date first.
        /// </summary>
        public class CompareFilesByModDateDescending : IComparer<VersioningInfo>
        {
            public int Compare(VersioningInfo x, VersioningInfo y)
            {
                return y.m_ModDate.CompareTo(x.m_ModDate);
            }
        }
    }

    /// <summary>
    /// A backed-up file that is gone from disk: what the purge on the online service needs.
    /// </summary>
    public class DeletedFile
    {
        public string sFileName;
        public string sFileHash;
        public long lFileCost;
        public long lFileCompressedSize;
        public string sFileGUID;
        public long lFileUnCompressedSize;
        public long lModificationDate;
        public long nFileFlags;

        public DeletedFile(string sFileName, string sFileHash, long lFileCost, long lFileCompressedSize, string sFileGUID, long lFileUnCompressedSize, long lModificationDate, long nFileFlags)
        {
            this.sFileName = sFileName;
            this.sFileHash = sFileHash;
            this.lFileCost = lFileCost;
            this.lFileCompressedSize = lFileCompressedSize;
            this.sFileGUID = sFileGUID;
            this.lFileUnCompressedSize = lFileUnCompressedSize;
            this.lModificationDate = lModificationDate;
            this.nFileFlags = nFileFlags;
        }
    }

    /// <summary>
    /// A file or folder that moved from sOldFilePath to sNewFilePath.
    /// </summary>
    public class RenamedPath
    {
        public string sNewFilePath;
        public string sOldFilePath;
    }

    /// <summary>
    /// What the compressor is to store: the file to read and how it stands to the original.
    /// </summary>
    public class CompressorFileInfo
    {
        public FileSystemInfo SourceFileInfo;
        public string sOriginalFilePath;
        public string sVolumeSource;
        public string sCustomExtension;
        public bool bIsBlockLevel;
        public bool bIsBlockLevelRSync;
        public bool bIsBlockSource;
        public bool bUseThisFileCost;
        public long nFileCost;
    }
}
