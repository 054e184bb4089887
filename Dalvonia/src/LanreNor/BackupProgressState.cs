/*
 * Backup stages reported during a run; values count from 0 in declaration order.
 */
namespace LanreNor
{
    public enum BackupProgressState
    {
        Preparing,
        Copying,
        Uploading,
        Downloading,
        WaitingForNextScheduleToRun,
        PreparingBackup,
        Scanning,
        Hybrid,
        ComputingHash,
        Scanning_After_Backup
    }
}
