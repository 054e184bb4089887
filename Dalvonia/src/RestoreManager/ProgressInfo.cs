namespace Dalvonia
{
    /// <summary>
    /// One progress report of a restore: a download, copy or delta step of a file.
    /// </summary>
    public class ProgressInfo
    {
        public enum ProgressType
        {
            NONE,
            COPY,
            DELTA,
            DOWNLOAD,
            SCAN_PROGRESS
        }

        public ProgressType type;
        public ulong fileId;
        public string fileName;
        public ulong ProgressSizeBytes;
        public ulong TotalFileSizeBytes;
        public ulong DownloadSpeed;
        public bool bComplete;
        public bool bForceRefresh;
        public bool bSuccess;
        public int Count;
    }
}
