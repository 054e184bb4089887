// Stand-in for the Windows Volume Shadow Copy Service (VSS) snapshot manager of the backup agent.
// Linux has no shadow copies: no snapshot is made, the volume path stays empty and the live file
// is read.
using GenieLog;

namespace VSSManager
{
    public class VSSSnapshotManager
    {
        public delegate void CreatingVSSSnapshot();

        public event CreatingVSSSnapshot CreatingVssSnapshtEvent;

        private static readonly VSSSnapshotManager _oInstance = new VSSSnapshotManager();
        private Logger _oLogger;

        public static VSSSnapshotManager GetInstance()
        {
            return _oInstance;
        }

        public void SetLog(Logger oLogger)
        {
            _oLogger = oLogger;
        }

        /// <summary>
        /// No snapshot: sVolumePath is null, so callers read the file where it is.
        /// </summary>
        public void GetVssVolumePath(string sFilePath, out string sVolumePath)
        {
            sVolumePath = null;
        }

        public void DisposeSnapshot()
        {
        }
    }
}
