using System;
using System.Collections.Generic;
using Dalvonia.BackupManager;

namespace Dalvonia
{
    /// <summary>
    /// One part of a ranged (cold storage) file: the bytes RangeStart..RangeEnd of the stored
    /// file, downloaded on their own.
    /// </summary>
    public struct RestoreChunkInfo
    {
        public bool IsValid;
        public ulong RangeStart;
        public ulong RangeEnd;
        public string TempCacheLocation;
        public string DownloadURL;
    }

    /// <summary>
    /// One file of a restore as the service listed it, and where the restore has got with it.
    /// A value type: callers read it from the RestoreWorkers lists, change it and write it back.
    /// </summary>
    public struct RestoreFileInfoItem
    {
        #region Members

        public string FilePath;
        public string DownloadURL;
        public string RestoreLocation;
        public string TempCacheLocation;
        public string TempDeltaRepository;
        public DateTime ModDate;
        public FileFlags.FlagsNumbers Flags;
        public int FileAttributes;
        public ulong FileSizeCompressed;
        public ulong FileSizeFlat;
        public ulong FillSize;
        public bool IsRangedFile;
        public bool IsRestoreSuccess;
        public bool DeleteAfterCopy;

        private Dictionary<ulong, RestoreChunkInfo> _dicChunks;

        #endregion

        public RestoreFileInfoItem(bool bIsRangedFile)
        {
            FilePath = null;
            DownloadURL = null;
            RestoreLocation = null;
            TempCacheLocation = null;
            TempDeltaRepository = null;
            ModDate = DateTime.MinValue;
            Flags = FileFlags.FlagsNumbers.Flat;
            FileAttributes = 0;
            FileSizeCompressed = 0;
            FileSizeFlat = 0;
            FillSize = 0;
            IsRangedFile = bIsRangedFile;
            IsRestoreSuccess = false;
            // The downloaded copy in the cache goes once it is restored; a hybrid copy is kept.
            DeleteAfterCopy = true;
            _dicChunks = new Dictionary<ulong, RestoreChunkInfo>();
        }

        #region Flags

        /// <summary>
        /// A block-level backup of a changed file: a delta against its block source.
        /// </summary>
        public bool IsBlockFile
        {
            get { return (Flags & FileFlags.FlagsNumbers.BlockLevel) == FileFlags.FlagsNumbers.BlockLevel && !IsBlockSource; }
        }

        /// <summary>
        /// The base a block file's delta is applied to.
        /// </summary>
        public bool IsBlockSource
        {
            get { return (Flags & FileFlags.FlagsNumbers.BlockSource) == FileFlags.FlagsNumbers.BlockSource; }
        }

        public bool IsCompressed
        {
            get { return (Flags & FileFlags.FlagsNumbers.Compressed) == FileFlags.FlagsNumbers.Compressed; }
        }

        public bool IsEncrypted
        {
            get { return (Flags & FileFlags.FlagsNumbers.Encrypted) == FileFlags.FlagsNumbers.Encrypted; }
        }

        #endregion

        #region Chunks

        /// <summary>
        /// The chunk of an offset id; IsValid is false when the item has no such chunk.
        /// </summary>
        public RestoreChunkInfo GetChunkInfoFromId(ulong nOffsetID)
        {
            RestoreChunkInfo oChunk;
            if (_dicChunks != null && _dicChunks.TryGetValue(nOffsetID, out oChunk))
            {
                return oChunk;
            }
            return new RestoreChunkInfo();
        }

        public void AddOrUpdateChunkInfo(ulong nOffsetID, RestoreChunkInfo oChunk)
        {
            if (_dicChunks == null)
            {
                _dicChunks = new Dictionary<ulong, RestoreChunkInfo>();
            }
            _dicChunks[nOffsetID] = oChunk;
        }

        public void ClearChunks()
        {
            if (_dicChunks != null)
            {
                _dicChunks = new Dictionary<ulong, RestoreChunkInfo>();
            }
        }

        public List<ulong> GetChunkIds()
        {
            return _dicChunks == null ? new List<ulong>() : new List<ulong>(_dicChunks.Keys);
        }

        #endregion
    }
}
