/*
 * Enumerates five backup item status values, numbered from zero in declared order.
 */
namespace Dalvonia.BackupManager
{
    public enum BackupItemStatus
    {
        Processed,
        NotProcessed,
        LocalAndRemote,
        Unavailable,
        LocallyDeletedRemoteAvailable
    }
}
