using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using GenieLog;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// The restore engine: the restore, delta and finished lists of one restore, the copy queue
    /// that writes each downloaded file to its destination (unzipping and decrypting what the
    /// backup stored), and the delta queue that rebuilds block-level files from their source.
    /// A cold-storage restore also keeps its lists in CSRestore.db (RestoreWorkers.CSJob.cs).
    /// </summary>
    public partial class RestoreWorkers
    {
        #region Nested types

        public enum DownloadVerificationError
        {
            NO_ERROR = 0,
            MISSING,
            NO_SPACE_AVAILABLE,
            NO_STORAGE_AVAILABLE,
            FILE_VERIFICATION_WRONG_SIZE,
            FILE_VERIFICATION_WRONG_MAC,
            /// <summary>
            /// The destination holds the file and the replace option keeps it.
            /// </summary>
            FILE_EXISTS
        }

        /// <summary>
        /// A block file and its block source: the block file is a delta applied to the source.
        /// </summary>
        public class DeltaItem
        {
            public RestoreFileInfoItem BlockSourceItem;
            public RestoreFileInfoItem BLockItem;
            public bool HasBlockItem;
            public bool IsAnyItemFinished;
            public bool bIsLinkedItemRestoredSuccessfully;
        }

        public class FinishedItems
        {
            public bool IsSuccess;
            public string ItemPath;
            public ulong ItemPathHash;
            public RestoreErrors ErrorCode;
        }

        public class CopyItem
        {
            public RestoreFileInfoItem RestoreItem;
            public bool IsRanged;
            public ulong RangeOffsetId;
            public ulong RangeStart;
            public ulong RangeEnd;
            public string ChunkLocation;
        }

        public class DownloadFileInfo
        {
            public string sURL;
            public ulong fileID;
            public ulong size;
            public string sDownloadDestination;
        }

        public class NonRestorableItems
        {
            public RestoreFileInfoItem Item;
            public ulong ListKey;
            public DownloadVerificationError PreRestoreErr;
        }

        #endregion

        #region Delegates and events

        public delegate void WorkerCopyCompleteDelegate(ulong fileID, bool bSuccess, RestoreErrors err);
        public delegate void WorkerCopyProgressDelegate(ulong fileID, ulong totalSize, ulong transferredSize);
        public delegate void WorkerXDeltaCompleteDelegate(ulong sourceFileID, bool bSuccess, RestoreErrors err);
        public delegate void WorkerCopyChunkCompleteDelegate(ulong offsetId, bool bSuccess, RestoreErrors err);
        public delegate void DBFileInfoProgressDelegate(long nCount);

        public event WorkerCopyCompleteDelegate eventWorkerCopyComplete;
        public event WorkerCopyProgressDelegate eventWorkerCopyProgress;
        public event WorkerXDeltaCompleteDelegate eventWorkerXDeltaComplete;
        public event WorkerCopyChunkCompleteDelegate eventWorkerCopyChunkComplete;
        public event DBFileInfoProgressDelegate DBFileInfoProgressCbk;

        #endregion

        #region Members

        public const int MAX_FILES_PER_DOWNLOAD = 100;

        private const int CopyBufferSize = 81920;

        public RestoreOptions Options = new RestoreOptions();
        public bool IsCustomEncrypted;
        public string EncryptionPassword;
        public bool bRestoreDeletedFiles;
        public bool bIsColdStorageRestore;
        public bool IsVersionRestore;
        public int FileVersion = -1;
        public bool EnableDateRange;
        public DateTime DateRangeStart = DateTime.MinValue;
        public DateTime DateRangeEnd = DateTime.MaxValue;
        public string sColdStorageJobID = "";
        public ulong nTotalCopySize;
        public ulong nTotalDownloadSize;

        /// <summary>
        /// Cold-storage ids the service had made ready when the job was interrupted.
        /// </summary>
        public List<ulong> PendingCSReadyIDs = new List<ulong>();

        private MachineInfo _oMachineInfo = new MachineInfo();

        private readonly object _lockLists = new object();
        private readonly Dictionary<ulong, RestoreFileInfoItem> _dicRestoreList = new Dictionary<ulong, RestoreFileInfoItem>();
        private readonly Dictionary<ulong, DeltaItem> _dicDeltaList = new Dictionary<ulong, DeltaItem>();
        private readonly Dictionary<ulong, FinishedItems> _dicFinished = new Dictionary<ulong, FinishedItems>();

        /// <summary>
        /// Chunk offset id → id of its file in the restore list.
        /// </summary>
        private readonly Dictionary<ulong, ulong> _dicOffsets = new Dictionary<ulong, ulong>();

        /// <summary>
        /// Chunks of a ranged file written so far, by file id.
        /// </summary>
        private readonly Dictionary<ulong, HashSet<ulong>> _dicChunksDone = new Dictionary<ulong, HashSet<ulong>>();

        private readonly Queue<CopyItem> _queueCopy = new Queue<CopyItem>();
        private readonly Queue<DeltaItem> _queueDelta = new Queue<DeltaItem>();
        private Thread _threadCopy;
        private Thread _threadDelta;
        private volatile bool _bAbort;

        #endregion

        #region Machine

        public void SetMachineInfo(MachineInfo oInfo)
        {
            _oMachineInfo = oInfo;
        }

        public MachineInfo GetMachineInfo()
        {
            return _oMachineInfo;
        }

        #endregion

        #region Restore list

        public int GetRestoreListSize()
        {
            lock (_lockLists) return _dicRestoreList.Count;
        }

        public List<ulong> GetRestoreListKeys()
        {
            lock (_lockLists) return new List<ulong>(_dicRestoreList.Keys);
        }

        /// <summary>
        /// The item of an id, or an empty item (FilePath null) when there is none.
        /// </summary>
        public RestoreFileInfoItem GetItemInRestoreListByID(ulong nID)
        {
            lock (_lockLists)
            {
                RestoreFileInfoItem item;
                return _dicRestoreList.TryGetValue(nID, out item) ? item : new RestoreFileInfoItem(false);
            }
        }

        /// <summary>
        /// Adds or replaces an item; bWriteToDB keeps it in the cold-storage job's database too.
        /// </summary>
        public void AddOrUpdateItemInRestoreList(ulong nID, RestoreFileInfoItem item, bool bWriteToDB)
        {
            lock (_lockLists)
            {
                _dicRestoreList[nID] = item;
                foreach (ulong nOffset in item.GetChunkIds())
                {
                    _dicOffsets[nOffset] = nID;
                }
            }
            if (bWriteToDB)
            {
                vWriteItemToDB(nID, item);
            }
        }

        /// <summary>
        /// The file id a chunk offset id belongs to; 0 when the id is no chunk.
        /// </summary>
        public ulong GetFileIdFromOffset(ulong nOffsetID)
        {
            lock (_lockLists)
            {
                ulong nID;
                return _dicOffsets.TryGetValue(nOffsetID, out nID) ? nID : 0;
            }
        }

        /// <summary>
        /// Where the hybrid backup keeps its local copy of an item: the item's path under the
        /// hybrid folder.
        /// </summary>
        public string GetHybridPath(RestoreFileInfoItem item)
        {
            string sRelative = VerifyRestoreRequirements.sServicePath(item.FilePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            // The backup names its copy so (BackupManager.GetHybridPath): ".zxd" for a block file, ".zip" when compressed.
            sRelative += (item.IsBlockFile ? ".zxd" : "") + (item.IsCompressed ? ".zip" : "");
            return Path.Combine(Settings.GetInstance()._Configurations.HybridBackupFolder ?? "", sRelative);
        }

        #endregion

        #region Delta list

        public int GetDeltaListSize()
        {
            lock (_lockLists) return _dicDeltaList.Count;
        }

        public DeltaItem GetItemFromDeltaListByID(ulong nID)
        {
            lock (_lockLists)
            {
                DeltaItem oItem;
                return _dicDeltaList.TryGetValue(nID, out oItem) ? oItem : null;
            }
        }

        public void AddOrUpdateItemInDeltaList(ulong nID, DeltaItem oItem, bool bWriteToDB)
        {
            lock (_lockLists)
            {
                _dicDeltaList[nID] = oItem;
            }
            if (bWriteToDB)
            {
                vWriteDeltaToDB(nID, oItem);
            }
        }

        /// <summary>
        /// Drops delta entries that lack a half: a lone block source is restored as a plain file,
        /// and a lone block file, which cannot be rebuilt without its source, leaves the restore.
        /// </summary>
        public void FilterDeltaList(bool bWriteToDB)
        {
            lock (_lockLists)
            {
                foreach (ulong nID in new List<ulong>(_dicDeltaList.Keys))
                {
                    DeltaItem oItem = _dicDeltaList[nID];
                    bool bHasSource = !string.IsNullOrEmpty(oItem.BlockSourceItem.FilePath);
                    if (bHasSource && oItem.HasBlockItem)
                    {
                        continue;
                    }
                    _dicDeltaList.Remove(nID);
                    if (bHasSource)
                    {
                        RestoreFileInfoItem item;
                        if (_dicRestoreList.TryGetValue(nID, out item))
                        {
                            item.Flags &= ~(FileFlags.FlagsNumbers.BlockSource | FileFlags.FlagsNumbers.BlockLevel);
                            _dicRestoreList[nID] = item;
                        }
                    }
                    else
                    {
                        ulong nBlockID = HashGenerator.uComputeHashForString(nID.ToString());
                        RestoreFileInfoItem item;
                        if (_dicRestoreList.TryGetValue(nBlockID, out item))
                        {
                            CoreStaticMembers.ologger.LogToFile("Block file without its source is not restored: " + item.FilePath, LogActionStatus.Fail, LogActionType.RestoreFileInfo);
                            nTotalCopySize -= Math.Min(nTotalCopySize, item.FileSizeFlat);
                            nTotalDownloadSize -= Math.Min(nTotalDownloadSize, item.FileSizeCompressed);
                            _dicRestoreList.Remove(nBlockID);
                        }
                    }
                }
            }
            if (bWriteToDB)
            {
                ForceCommitAllPendingTransactions(true);
            }
        }

        #endregion

        #region Finished list

        public int GetFinishedItemsCount()
        {
            lock (_lockLists) return _dicFinished.Count;
        }

        public List<ulong> GetFinishedItemsKeys()
        {
            lock (_lockLists) return new List<ulong>(_dicFinished.Keys);
        }

        public FinishedItems GetFinishedItemById(ulong nID)
        {
            lock (_lockLists)
            {
                FinishedItems oItem;
                return _dicFinished.TryGetValue(nID, out oItem) ? oItem : null;
            }
        }

        public void AddFileToFinishedList(ulong nID, FinishedItems oItem, bool bWriteToDB)
        {
            lock (_lockLists)
            {
                _dicFinished[nID] = oItem;
            }
            if (bWriteToDB)
            {
                vWriteFinishedToDB(nID, oItem);
            }
        }

        public bool IsItemRestoreFinished(ulong nID)
        {
            lock (_lockLists) return _dicFinished.ContainsKey(nID);
        }

        public RestoreErrors GetRestoreError(ulong nID)
        {
            FinishedItems oItem = GetFinishedItemById(nID);
            return oItem == null ? RestoreErrors.Success : oItem.ErrorCode;
        }

        #endregion

        #region Verification

        /// <summary>
        /// Before a download: builds the item's destination and checks that it can be restored
        /// there. With bCheckExisting a file already at the destination that the replace option
        /// keeps gives FILE_EXISTS (nothing to download).
        /// </summary>
        public DownloadVerificationError VerifyFileDownload(ref RestoreFileInfoItem item, bool bCheckExisting = true)
        {
            if (string.IsNullOrEmpty(item.FilePath) || (!bIsColdStorageRestore && string.IsNullOrEmpty(item.DownloadURL)))
            {
                return DownloadVerificationError.MISSING;
            }
            if (string.IsNullOrEmpty(item.RestoreLocation))
            {
                VerifyRestoreRequirements.BuildRestoreDestiantion(ref item, Options);
            }
            if (bCheckExisting && !item.IsBlockFile && bKeepsExisting(item))
            {
                return DownloadVerificationError.FILE_EXISTS;
            }
            try
            {
                string sDestFolder = sExistingFolder(item.RestoreLocation);
                if (sDestFolder != null && Win32.GetFreeSpaceFromPath(sDestFolder) < item.FileSizeFlat)
                {
                    return DownloadVerificationError.NO_SPACE_AVAILABLE;
                }
                string sCacheFolder = sExistingFolder(Options.sDownloadCacheFolder);
                if (sCacheFolder != null && Win32.GetFreeSpaceFromPath(sCacheFolder) < item.FileSizeCompressed)
                {
                    return DownloadVerificationError.NO_STORAGE_AVAILABLE;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Free space not known for " + item.RestoreLocation + ": " + ex.Message);
            }
            return DownloadVerificationError.NO_ERROR;
        }

        /// <summary>
        /// True when a file is at the item's destination and the replace option keeps it:
        /// DONT_REPLACE always, NEW_ONLY unless the backed-up version is newer.
        /// </summary>
        private bool bKeepsExisting(RestoreFileInfoItem item)
        {
            if (string.IsNullOrEmpty(item.RestoreLocation) || !File.Exists(item.RestoreLocation))
            {
                return false;
            }
            switch (Options.RO)
            {
                case RestoreOptions.ReplaceOptions.DONT_REPLACE:
                    return true;
                case RestoreOptions.ReplaceOptions.NEW_ONLY:
                    // File times keep whole seconds on some file systems: a second or less is no
                    // newer.
                    return (item.ModDate - File.GetLastWriteTime(item.RestoreLocation)).TotalSeconds <= 1;
                default:
                    return false;
            }
        }

        private static string sExistingFolder(string sPath)
        {
            string sFolder = string.IsNullOrEmpty(sPath) ? null : Path.GetDirectoryName(Path.GetFullPath(sPath));
            while (!string.IsNullOrEmpty(sFolder) && !Directory.Exists(sFolder))
            {
                sFolder = Path.GetDirectoryName(sFolder);
            }
            return string.IsNullOrEmpty(sFolder) ? null : sFolder;
        }

        #endregion
    }
}
