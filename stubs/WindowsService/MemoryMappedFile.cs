// Stands in for NAT.INFRA.MemoryMappedFile and MapViewStream, a wrapper of Windows file mappings
// (CreateFileMapping, MapViewOfFile), over System.IO.MemoryMappedFiles. An empty file name is a
// named mapping in memory; under Mono named mappings are seen only inside one process.
using System.IO;
using System.IO.MemoryMappedFiles;

namespace NAT.INFRA
{
    public enum MapProtection
    {
        PageReadWrite = 0x04
    }

    public enum MapAccess
    {
        FileMapAllAccess = 0xF001F
    }

    public class MemoryMappedFile
    {
        private System.IO.MemoryMappedFiles.MemoryMappedFile m_oMap;

        public MemoryMappedFile(string sFileName, MapProtection enumProtection, MapAccess enumAccess, long nMaxSize, string sName)
        {
            m_oMap = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(sName, nMaxSize);
        }

        public MapViewStream MapView(MapAccess enumAccess, long nOffset, long nSize)
        {
            return new MapViewStream(m_oMap.CreateViewAccessor(nOffset, nSize));
        }
    }

    /// <summary>
    /// A stream over a mapped view; closing it unmaps the view.
    /// </summary>
    public class MapViewStream : UnmanagedMemoryStream
    {
        private MemoryMappedViewAccessor m_oView;

        public MapViewStream(MemoryMappedViewAccessor oView)
            : base(oView.SafeMemoryMappedViewHandle, oView.PointerOffset, oView.Capacity, FileAccess.ReadWrite)
        {
            m_oView = oView;
        }

        protected override void Dispose(bool bDisposing)
        {
            base.Dispose(bDisposing);
            if (bDisposing)
            {
                m_oView.Dispose();
            }
        }
    }
}
