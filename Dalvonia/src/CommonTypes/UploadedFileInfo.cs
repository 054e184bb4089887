namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// One file the online service took: its path and cache name (Base64), and what it stored.
    /// </summary>
    public class UploadedFileInfo
    {
        public string sFileName;
        public string sFileGUID;
        public string sCachePath;
        public long lModificationDate;
        public long lFileSize;
        public long nFileFlags;
    }
}
