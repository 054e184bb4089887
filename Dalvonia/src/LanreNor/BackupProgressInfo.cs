namespace LanreNor
{
    /// <summary>
    /// Progress of one file through a backup.
    /// </summary>
    public class BackupProgressInfo
    {
        public string sFullFileName;
        public string sFileName;
        public BackupProgressState enumProgressState;
        public double dFileProgressPercentage;
        public int nFilesCount;
        public bool bIsXDeltaProgress;
        public bool bIsVssProgress;
    }
}
