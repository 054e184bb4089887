using System.IO;

namespace Timeline.Online
{
    /// <summary>
    /// The memory stream the on-the-fly zip writes into. It reports itself as not seekable, so
    /// the zip writer never goes back into bytes that were already cut off and sent as a chunk.
    /// </summary>
    public class CustomStream : MemoryStream
    {
        public CustomStream()
        {
        }

        public override bool CanSeek
        {
            get { return false; }
        }
    }

    /// <summary>
    /// The state of an on-the-fly compressed upload, kept beside its temp files.
    /// </summary>
    public class CompressedFileInfo
    {
        public string _sFileName;
        public long _nSeekPosition;
        public long _nSourceOffset;
        public long _nCompressedOffset;
        public string _sFileHash;

        public CompressedFileInfo()
        {
        }

        public CompressedFileInfo(string sFileName, long nSeekPosition, long nSourceOffset, long nCompressedOffset, string sFileHash)
        {
            _sFileName = sFileName;
            _nSeekPosition = nSeekPosition;
            _nSourceOffset = nSourceOffset;
            _nCompressedOffset = nCompressedOffset;
            _sFileHash = sFileHash;
        }
    }
}
