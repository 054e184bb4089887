/*
 * Per-file restore outcomes numbered from 0, separate from DalvoniaErrorCodes, so equal numbers
 * mean different things.
 */
namespace LanreNor
{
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
        /// <summary>
        /// SuccessSkip is 11, not 0, so a check for Success alone misses it.
        /// </summary>
        SuccessSkip,
        E_GENERAL,
        E_NOT_ENOUGH_DISK_SPACE,
        E_NOT_ENOUGH_STORAGE,
        OfflineRestoreInterupted
    }
}
