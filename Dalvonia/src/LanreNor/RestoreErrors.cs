namespace LanreNor
{
    /// <summary>
    /// Success is 0 and SuccessSkip is 11. Both are success outcomes but are far apart, so a range
    /// check cannot group them.
    /// </summary>
    public enum RestoreErrors
    {
        Success,
        DestinationInaccessible,
        DestinationPathTooLong,
        FailedBlockMerge,
        FailedCopy,
        FailedCopyChunk,
        FailedDownload,
        FileAborted,
        FileCorrupted,
        FileNotFoundRemotely,
        MissingFileInfo,
        SuccessSkip,
        E_GENERAL,
        E_NOT_ENOUGH_DISK_SPACE,
        E_NOT_ENOUGH_STORAGE,
        OfflineRestoreInterupted,

        #region Other names the parts use for the same outcomes

        RESTORE_ERROR_NONE = Success,
        RESTORE_ERROR_DESTINATION_ACCESS_DENIED = DestinationInaccessible,
        RESTORE_ERROR_DESTINATION_TOO_LONG = DestinationPathTooLong,
        RESTORE_ERROR_BLOCK_FILE_MISSING = FailedBlockMerge,
        RESTORE_ERROR_COPY_FAILED = FailedCopy,
        RESTORE_ERROR_COPY_CHUNK_FAILED = FailedCopyChunk,
        RESTORE_ERROR_DOWNLOAD_FAILED = FailedDownload,
        RESTORE_ERROR_ABORTED = FileAborted,
        RESTORE_ERROR_FILE_CORRUPTED = FileCorrupted,
        RESTORE_ERROR_FILE_NOT_FOUND = FileNotFoundRemotely,
        RESTORE_ERROR_MISSING_NFO = MissingFileInfo,

        NoError = Success,
        E_SUCCESS = Success,
        CopyFailure = FailedCopy,
        DownloadFailure = FailedDownload,
        RESTORE_FAILED_DOWNLOAD = FailedDownload,
        FileFailure = DestinationInaccessible,
        E_FILE_MISSING = FileNotFoundRemotely,
        RESTORE_FAILED_VERIFICATION = FileCorrupted,
        RESTORE_EXIST = SuccessSkip,

        #endregion
    }
}
