using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Dalvonia.CommonTypes;

namespace Dalvonia.DeltaManagers
{
    /// <summary>
    /// Chooses how a block-level file is backed up: rsync deltas (rdiff, librsync) for the
    /// extensions of Configurations/RsyncBlockLevelExts, xdelta3 for the others.
    /// </summary>
    public static class BlockLevelManager
    {
        public enum BlockLevelType
        {
            Rsync,
            Xdelta
        }

        public enum BlockLevelError
        {
            Success,
            ErrNoBaseFile
        }

        public static BlockLevelType GetBlockLevelType(string sFilePath)
        {
            List<string> lstRsync = new List<string>((Settings.GetInstance().GetValue("Configurations:RsyncBlockLevelExts") ?? "").ToLower().Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return lstRsync.Contains(Path.GetExtension(sFilePath).ToLower()) ? BlockLevelType.Rsync : BlockLevelType.Xdelta;
        }

        /// <summary>
        /// The folder that keeps the bases, signatures and deltas of block-level files.
        /// </summary>
        public static string sBlockLevelFolder()
        {
            string sFolder = Path.Combine(Settings.GetInstance()._DalvoniaPaths.DataFolderPath, "BlockLevel");
            Directory.CreateDirectory(sFolder);
            return sFolder;
        }

        /// <summary>
        /// Runs a delta tool; true when it exits with 0. oRunning holds the process while it runs.
        /// </summary>
        public static bool bRunTool(string sTool, string sArguments, ref Process oRunning)
        {
            ProcessStartInfo oInfo = new ProcessStartInfo(sTool, sArguments);
            oInfo.UseShellExecute = false;
            oInfo.CreateNoWindow = true;
            oInfo.RedirectStandardError = true;
            using (Process oProcess = Process.Start(oInfo))
            {
                oRunning = oProcess;
                string sError = oProcess.StandardError.ReadToEnd();
                oProcess.WaitForExit();
                oRunning = null;
                if (oProcess.ExitCode != 0)
                {
                    CoreStaticMembers.ologger.LogError(sTool + " " + sArguments + ": " + sError);
                }
                return oProcess.ExitCode == 0;
            }
        }

        public static string sQuote(string sPath)
        {
            return "\"" + sPath.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }

    /// <summary>
    /// rsync-style deltas with rdiff: the first backup of a file keeps its signature
    /// ("&lt;id&gt;.sig") and sends the whole file; later ones send the delta against it ("&lt;id&gt;.zxd").
    /// </summary>
    public class RSyncManager
    {
        public enum ErrorCodes
        {
            SuccessDeltaCreated,
            SuccessSignatureCreated,
            ErrFailedRsync
        }

        private Process _oRunning;

        public static string GetSignatureFilePath(string sFilePath)
        {
            return Path.Combine(BlockLevelManager.sBlockLevelFolder(), HashGenerator.sComputeHashForString(sFilePath) + ".sig");
        }

        public string GetDeltaFilePath(string sFilePath)
        {
            return Path.Combine(BlockLevelManager.sBlockLevelFolder(), HashGenerator.sComputeHashForString(sFilePath) + ".zxd");
        }

        /// <summary>
        /// The delta against the kept signature when there is one, else a new signature. The file
        /// is read from sVssPath when given.
        /// </summary>
        public ErrorCodes DoRsync(string sFilePath, out string sOutputFilePath, string sVssPath)
        {
            string sSource = string.IsNullOrEmpty(sVssPath) ? sFilePath : sVssPath;
            string sSignature = GetSignatureFilePath(sFilePath);
            if (File.Exists(sSignature))
            {
                sOutputFilePath = GetDeltaFilePath(sFilePath);
                return BlockLevelManager.bRunTool("rdiff", "delta " + BlockLevelManager.sQuote(sSignature) + " " + BlockLevelManager.sQuote(sSource) + " " + BlockLevelManager.sQuote(sOutputFilePath), ref _oRunning) ? ErrorCodes.SuccessDeltaCreated : ErrorCodes.ErrFailedRsync;
            }
            sOutputFilePath = sSignature;
            return BlockLevelManager.bRunTool("rdiff", "signature " + BlockLevelManager.sQuote(sSource) + " " + BlockLevelManager.sQuote(sSignature), ref _oRunning) ? ErrorCodes.SuccessSignatureCreated : ErrorCodes.ErrFailedRsync;
        }

        /// <summary>
        /// Deletes the delta; without bDeltaOnly the signature as well.
        /// </summary>
        public void RemoveDeltaResidues(string sFilePath, bool bDeltaOnly)
        {
            vDelete(GetDeltaFilePath(sFilePath));
            if (!bDeltaOnly)
            {
                vDelete(GetSignatureFilePath(sFilePath));
            }
        }

        public void AbortRSyncOPs()
        {
            vKill(_oRunning);
        }

        internal static void vDelete(string sPath)
        {
            try
            {
                File.Delete(sPath);
            }
            catch (Exception)
            {
            }
        }

        internal static void vKill(Process oProcess)
        {
            try
            {
                if (oProcess != null && !oProcess.HasExited)
                {
                    oProcess.Kill();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
