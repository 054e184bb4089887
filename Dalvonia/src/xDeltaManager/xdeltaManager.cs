using System.Diagnostics;
using System.IO;
using Dalvonia.DeltaManagers;

namespace Dalvonia.xDeltaManager
{
    /// <summary>
    /// xdelta3 deltas: a copy of the file as first backed up is kept as its base
    /// ("&lt;id&gt;&lt;ext&gt;"); later backups send the delta against it ("&lt;id&gt;.xd").
    /// </summary>
    public class xdeltaManager
    {
        public enum ErrorCodes
        {
            SuccessDeltaCreated,
            ErrFailFindBase,
            ErrStartNewVersion,
            ErrFailedxDelta
        }

        private Process _oRunning;

        public static string GetBaseFilePath(string sFilePath)
        {
            return Path.Combine(BlockLevelManager.sBlockLevelFolder(), HashGenerator.sComputeHashForString(sFilePath) + Path.GetExtension(sFilePath));
        }

        public static string sGetDeltaFilePath(string sFilePath)
        {
            return Path.Combine(BlockLevelManager.sBlockLevelFolder(), HashGenerator.sComputeHashForString(sFilePath) + ".xd");
        }

        public BlockLevelManager.BlockLevelError IsUseXdeltaOnFile(string sFilePath)
        {
            return File.Exists(GetBaseFilePath(sFilePath)) ? BlockLevelManager.BlockLevelError.Success : BlockLevelManager.BlockLevelError.ErrNoBaseFile;
        }

        public ErrorCodes DoxDelta(string sFilePath, out string sDeltaFilePath, string sVssPath)
        {
            sDeltaFilePath = sGetDeltaFilePath(sFilePath);
            string sBase = GetBaseFilePath(sFilePath);
            if (!File.Exists(sBase))
            {
                return ErrorCodes.ErrFailFindBase;
            }
            string sSource = string.IsNullOrEmpty(sVssPath) ? sFilePath : sVssPath;
            return BlockLevelManager.bRunTool("xdelta3", "-e -f -s " + BlockLevelManager.sQuote(sBase) + " " + BlockLevelManager.sQuote(sSource) + " " + BlockLevelManager.sQuote(sDeltaFilePath), ref _oRunning) ? ErrorCodes.SuccessDeltaCreated : ErrorCodes.ErrFailedxDelta;
        }

        /// <summary>
        /// Deletes the delta; without bDeltaOnly the base as well.
        /// </summary>
        public void RemoveDeltaResidues(string sFilePath, bool bDeltaOnly)
        {
            RSyncManager.vDelete(sGetDeltaFilePath(sFilePath));
            if (!bDeltaOnly)
            {
                RSyncManager.vDelete(GetBaseFilePath(sFilePath));
            }
        }

        public void AbortXDeltaOPs()
        {
            RSyncManager.vKill(_oRunning);
        }
    }
}
