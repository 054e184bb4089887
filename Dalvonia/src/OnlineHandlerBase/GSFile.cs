namespace OnlineHandlerBase
{
    /// <summary>
    /// One file of an online transfer: where it is read from and written to, its hash, sizes and
    /// flags, and (in replies of the service) its error code and place in the reply body.
    /// </summary>
    public class GSFile
    {
        public string fileSource = string.Empty;
        public string fileDestination = string.Empty;
        public string sBackupFileSource = string.Empty;
        public string fileHash = string.Empty;
        public string exifDataAsXML = string.Empty;
        public string machineKey = string.Empty;
        public string sCSEGGUID = string.Empty;
        public string sCSEEncPWD = string.Empty;
        public string smallThumbHash = string.Empty;
        public string largeThumbHash = string.Empty;
        public long fileSize;
        public long offset;
        public long fileCost;
        public long fileCompressedSize;
        public long fileUnCompressedSize;
        public long lModificationDate;
        public uint nFileFlags;
        public int nFilesAttributes;
        public bool IsThumbnail;
        public bool isSystemFile;
        public bool isDalvoniaDataArchive;
        public int errorCode;
        public byte[] lastByte = new byte[0];

        public GSFile()
        {
        }

        public GSFile(string fileSource, string fileDestination, long fileSize, byte[] lastByte, bool isSystemFile, long offset, int errorCode,
            string fileHash, long fileCost, long fileUnCompressedSize, long fileCompressedSize, long lModificationDate, bool IsThumbnail,
            uint nFileFlags, string smallThumbHash, string exifDataAsXML, int nFilesAttributes, string largeThumbHash,
            string machineKey, string sCSEGGUID, string sCSEEncPWD)
        {
            this.fileSource = fileSource;
            this.fileDestination = fileDestination;
            this.fileSize = fileSize;
            this.lastByte = lastByte;
            this.isSystemFile = isSystemFile;
            this.offset = offset;
            this.errorCode = errorCode;
            this.fileHash = fileHash ?? string.Empty;
            this.fileCost = fileCost;
            this.fileUnCompressedSize = fileUnCompressedSize;
            this.fileCompressedSize = fileCompressedSize;
            this.lModificationDate = lModificationDate;
            this.IsThumbnail = IsThumbnail;
            this.nFileFlags = nFileFlags;
            this.smallThumbHash = smallThumbHash ?? string.Empty;
            this.exifDataAsXML = exifDataAsXML ?? string.Empty;
            this.nFilesAttributes = nFilesAttributes;
            this.largeThumbHash = largeThumbHash ?? string.Empty;
            this.machineKey = machineKey;
            this.sCSEGGUID = sCSEGGUID;
            this.sCSEEncPWD = sCSEEncPWD;
        }
    }

    /// <summary>
    /// What the service reports of the account in its reply headers (UsedSpace, Quota).
    /// </summary>
    public struct MachineStatusInfo
    {
        public long lUsedSpace;
        public long lQuota;
    }
}
