using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using GenieLog;
using Ionic.Zip;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// The copy and delta queues. Each has one thread, started when an item is queued and ended
    /// when its queue is empty.
    /// </summary>
    public partial class RestoreWorkers
    {
        #region Queues

        public int GetCopyQueueCount()
        {
            lock (_queueCopy) return _queueCopy.Count;
        }

        public int GetDeltaQueueCount()
        {
            lock (_queueDelta) return _queueDelta.Count;
        }

        public bool IsProcessingFiles()
        {
            lock (_queueCopy)
            {
                if (_queueCopy.Count > 0 || _threadCopy != null)
                {
                    return true;
                }
            }
            lock (_queueDelta)
            {
                return _queueDelta.Count > 0 || _threadDelta != null;
            }
        }

        public void AddItemToCopyQueue(CopyItem oItem)
        {
            lock (_queueCopy)
            {
                _queueCopy.Enqueue(oItem);
                if (_threadCopy == null)
                {
                    _bAbort = false;
                    _threadCopy = new Thread(vCopyQueueThread) { IsBackground = true, Name = "Restore copy" };
                    _threadCopy.Start();
                }
            }
        }

        public void AddItemToDeltaQueue(DeltaItem oItem)
        {
            lock (_queueDelta)
            {
                _queueDelta.Enqueue(oItem);
                if (_threadDelta == null)
                {
                    _bAbort = false;
                    _threadDelta = new Thread(vDeltaQueueThread) { IsBackground = true, Name = "Restore delta" };
                    _threadDelta.Start();
                }
            }
        }

        /// <summary>
        /// Stops the queues: what is queued is dropped and the threads end after their file.
        /// </summary>
        public void AbortWorker()
        {
            _bAbort = true;
            Thread threadCopy, threadDelta;
            lock (_queueCopy)
            {
                _queueCopy.Clear();
                threadCopy = _threadCopy;
            }
            lock (_queueDelta)
            {
                _queueDelta.Clear();
                threadDelta = _threadDelta;
            }
            if (threadCopy != null && threadCopy != Thread.CurrentThread)
            {
                threadCopy.Join(10000);
            }
            if (threadDelta != null && threadDelta != Thread.CurrentThread)
            {
                threadDelta.Join(10000);
            }
        }

        private void vCopyQueueThread()
        {
            while (true)
            {
                CopyItem oItem;
                lock (_queueCopy)
                {
                    if (_queueCopy.Count == 0 || _bAbort)
                    {
                        _threadCopy = null;
                        return;
                    }
                    oItem = _queueCopy.Dequeue();
                }
                try
                {
                    vCopyItem(oItem);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("RestoreWorkers copy " + oItem.RestoreItem.FilePath, ex);
                }
            }
        }

        private void vDeltaQueueThread()
        {
            while (true)
            {
                DeltaItem oItem;
                lock (_queueDelta)
                {
                    if (_queueDelta.Count == 0 || _bAbort)
                    {
                        _threadDelta = null;
                        return;
                    }
                    oItem = _queueDelta.Dequeue();
                }
                try
                {
                    vApplyDelta(oItem);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("RestoreWorkers delta " + oItem.BlockSourceItem.FilePath, ex);
                }
            }
        }

        #endregion

        #region Copy

        /// <summary>
        /// The restore-list id of an item: the hash of its path; a block file's is the hash of the
        /// decimal text of that (ListFilesForDownload keys them so).
        /// </summary>
        private static ulong nItemID(RestoreFileInfoItem item)
        {
            ulong nID = HashGenerator.uComputeHashForString(item.FilePath);
            return item.IsBlockFile ? HashGenerator.uComputeHashForString(nID.ToString()) : nID;
        }

        /// <summary>
        /// Writes one downloaded file (or one chunk of a ranged file) where it belongs: a plain file
        /// to its destination by the replace option, a block file or block source to its delta
        /// folder for the delta queue. The stored bytes are unzipped, and decrypted with the
        /// encryption password, as their flags say.
        /// </summary>
        private void vCopyItem(CopyItem oCopy)
        {
            RestoreFileInfoItem item = oCopy.RestoreItem;
            ulong nID = nItemID(item);
            RestoreFileInfoItem oListed = GetItemInRestoreListByID(nID);
            if (!string.IsNullOrEmpty(oListed.FilePath))
            {
                item = oListed;
            }
            string sSource = item.TempCacheLocation;
            if (oCopy.IsRanged)
            {
                bool bChunkOK = bCopyChunk(nID, item, oCopy);
                vRaiseCopyChunkComplete(oCopy.RangeOffsetId, bChunkOK, bChunkOK ? RestoreErrors.Success : RestoreErrors.FailedCopyChunk);
                if (!bChunkOK)
                {
                    vRaiseCopyComplete(nID, false, RestoreErrors.FailedCopyChunk);
                    return;
                }
                if (!bAllChunksDone(nID, item))
                {
                    return;
                }
                sSource = sAssemblyPath(item);
            }

            if (string.IsNullOrEmpty(sSource) || !File.Exists(sSource))
            {
                CoreStaticMembers.ologger.LogToFile("Downloaded file missing: " + sSource, LogActionStatus.Fail, LogActionType.RestoreFileInfo);
                vRaiseCopyComplete(nID, false, RestoreErrors.MissingFileInfo);
                return;
            }

            string sDestination;
            if (item.IsBlockFile || item.IsBlockSource)
            {
                sDestination = item.TempDeltaRepository;
            }
            else
            {
                if (string.IsNullOrEmpty(item.RestoreLocation))
                {
                    VerifyRestoreRequirements.BuildRestoreDestiantion(ref item, Options);
                    AddOrUpdateItemInRestoreList(nID, item, bIsColdStorageRestore);
                }
                sDestination = item.RestoreLocation;
                if (bKeepsExisting(item))
                {
                    CoreStaticMembers.ologger.LogToFile("Kept by the replace option: " + sDestination);
                    vDeleteCache(item, sSource);
                    vRaiseCopyComplete(nID, true, RestoreErrors.SuccessSkip);
                    return;
                }
            }
            if (string.IsNullOrEmpty(sDestination))
            {
                vRaiseCopyComplete(nID, false, RestoreErrors.DestinationInaccessible);
                return;
            }
            if (sDestination.Length >= CoreStaticMembers.MAX_PATH * 16)
            {
                vRaiseCopyComplete(nID, false, RestoreErrors.DestinationPathTooLong);
                return;
            }

            RestoreErrors enumError = enumDecodeTo(nID, item, sSource, sDestination);
            if (enumError == RestoreErrors.Success)
            {
                vDeleteCache(item, sSource);
            }
            vRaiseCopyComplete(nID, enumError == RestoreErrors.Success, enumError);
        }

        /// <summary>
        /// Unzips/decrypts (or copies) sSource to sDestination through a temporary file beside it,
        /// then gives it the backed-up date and attributes.
        /// </summary>
        private RestoreErrors enumDecodeTo(ulong nID, RestoreFileInfoItem item, string sSource, string sDestination)
        {
            string sTemp = sDestination + ".restoring";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sDestination)));
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Restore destination " + sDestination, ex);
                return RestoreErrors.DestinationInaccessible;
            }
            try
            {
                using (FileStream fsOut = new FileStream(sTemp, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferSize))
                using (ProgressStream oOut = new ProgressStream(fsOut, n => vRaiseCopyProgress(nID, item.FileSizeFlat, n)))
                {
                    if (item.IsCompressed)
                    {
                        // The backup writes its zips as a stream (one entry, sizes after the
                        // data), so they are read the same way.
                        using (FileStream fsZip = new FileStream(sSource, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize))
                        using (ZipInputStream oZip = new ZipInputStream(fsZip))
                        {
                            if (item.IsEncrypted)
                            {
                                oZip.Password = sEncryptionPassword();
                            }
                            if (oZip.GetNextEntry() == null)
                            {
                                throw new ZipException("No entry in " + sSource);
                            }
                            byte[] arrBuffer = new byte[CopyBufferSize];
                            int nRead;
                            while ((nRead = oZip.Read(arrBuffer, 0, arrBuffer.Length)) > 0)
                            {
                                if (_bAbort)
                                {
                                    break;
                                }
                                oOut.Write(arrBuffer, 0, nRead);
                            }
                        }
                    }
                    else
                    {
                        using (FileStream fsIn = new FileStream(sSource, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize))
                        {
                            byte[] arrBuffer = new byte[CopyBufferSize];
                            int nRead;
                            while ((nRead = fsIn.Read(arrBuffer, 0, arrBuffer.Length)) > 0)
                            {
                                if (_bAbort)
                                {
                                    break;
                                }
                                oOut.Write(arrBuffer, 0, nRead);
                            }
                        }
                    }
                }
                if (_bAbort)
                {
                    File.Delete(sTemp);
                    return RestoreErrors.FileAborted;
                }
                if (File.Exists(sDestination))
                {
                    File.SetAttributes(sDestination, FileAttributes.Normal);
                    File.Delete(sDestination);
                }
                File.Move(sTemp, sDestination);
            }
            catch (BadPasswordException ex)
            {
                CoreStaticMembers.ologger.LogToFile("Wrong encryption password for " + item.FilePath + ": " + ex.Message, LogActionStatus.Fail, LogActionType.RestoreFileInfo);
                vDeleteQuietly(sTemp);
                return RestoreErrors.FileCorrupted;
            }
            catch (ZipException ex)
            {
                CoreStaticMembers.ologger.LogToFile("Stored file unreadable " + item.FilePath + ": " + ex.Message, LogActionStatus.Fail, LogActionType.RestoreFileInfo);
                vDeleteQuietly(sTemp);
                return RestoreErrors.FileCorrupted;
            }
            catch (UnauthorizedAccessException ex)
            {
                CoreStaticMembers.ologger.LogException("Restore destination " + sDestination, ex);
                vDeleteQuietly(sTemp);
                return RestoreErrors.DestinationInaccessible;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Restore copy " + sDestination, ex);
                vDeleteQuietly(sTemp);
                return RestoreErrors.FailedCopy;
            }
            vSetFileInfo(item, sDestination);
            return RestoreErrors.Success;
        }

        private string sEncryptionPassword()
        {
            if (IsCustomEncrypted || !string.IsNullOrEmpty(EncryptionPassword))
            {
                return EncryptionPassword ?? "";
            }
            return Settings.GetInstance()._OnlineSettings.EncryptionPassword ?? "";
        }

        private static void vSetFileInfo(RestoreFileInfoItem item, string sPath)
        {
            try
            {
                if (item.ModDate > DateTime.MinValue)
                {
                    File.SetLastWriteTime(sPath, item.ModDate);
                }
                FileAttributes enumAttributes = (FileAttributes)item.FileAttributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);
                if (enumAttributes != 0)
                {
                    File.SetAttributes(sPath, enumAttributes);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Could not set date or attributes of " + sPath + ": " + ex.Message);
            }
        }

        private static void vDeleteCache(RestoreFileInfoItem item, string sSource)
        {
            if (item.DeleteAfterCopy)
            {
                vDeleteQuietly(sSource);
            }
        }

        private static void vDeleteQuietly(string sPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(sPath) && File.Exists(sPath))
                {
                    File.Delete(sPath);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Chunks

        private static string sAssemblyPath(RestoreFileInfoItem item)
        {
            return item.TempCacheLocation + ".chunks";
        }

        /// <summary>
        /// Writes a downloaded chunk at its offset in the item's assembly file.
        /// </summary>
        private bool bCopyChunk(ulong nID, RestoreFileInfoItem item, CopyItem oCopy)
        {
            try
            {
                string sAssembly = sAssemblyPath(item);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sAssembly)));
                lock (_dicChunksDone)
                {
                    using (FileStream fsOut = new FileStream(sAssembly, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                    using (FileStream fsIn = File.OpenRead(oCopy.ChunkLocation))
                    {
                        fsOut.Seek((long)oCopy.RangeStart, SeekOrigin.Begin);
                        fsIn.CopyTo(fsOut);
                    }
                    HashSet<ulong> setDone;
                    if (!_dicChunksDone.TryGetValue(nID, out setDone))
                    {
                        _dicChunksDone[nID] = setDone = new HashSet<ulong>();
                    }
                    setDone.Add(oCopy.RangeOffsetId);
                }
                vDeleteQuietly(oCopy.ChunkLocation);
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Restore chunk of " + item.FilePath, ex);
                return false;
            }
        }

        private bool bAllChunksDone(ulong nID, RestoreFileInfoItem item)
        {
            lock (_dicChunksDone)
            {
                HashSet<ulong> setDone;
                if (!_dicChunksDone.TryGetValue(nID, out setDone))
                {
                    return false;
                }
                foreach (ulong nOffset in item.GetChunkIds())
                {
                    if (item.GetChunkInfoFromId(nOffset).IsValid && !setDone.Contains(nOffset))
                    {
                        return false;
                    }
                }
                _dicChunksDone.Remove(nID);
                return true;
            }
        }

        /// <summary>
        /// Deletes the downloaded chunks and assembly files of the restore list.
        /// </summary>
        public void ClearChunkCache()
        {
            foreach (ulong nID in GetRestoreListKeys())
            {
                RestoreFileInfoItem item = GetItemInRestoreListByID(nID);
                foreach (ulong nOffset in item.GetChunkIds())
                {
                    vDeleteQuietly(item.GetChunkInfoFromId(nOffset).TempCacheLocation);
                }
                if (item.IsRangedFile && !string.IsNullOrEmpty(item.TempCacheLocation))
                {
                    vDeleteQuietly(sAssemblyPath(item));
                }
            }
            lock (_dicChunksDone)
            {
                _dicChunksDone.Clear();
            }
        }

        #endregion

        #region Delta

        /// <summary>
        /// Rebuilds a block-level file: its delta (xdelta3, or rdiff for rsync deltas) applied to
        /// its block source, written to the source's destination.
        /// </summary>
        private void vApplyDelta(DeltaItem oDelta)
        {
            ulong nSourceID = HashGenerator.uComputeHashForString(oDelta.BlockSourceItem.FilePath);
            RestoreFileInfoItem oSource = oDelta.BlockSourceItem;
            if (string.IsNullOrEmpty(oSource.RestoreLocation))
            {
                VerifyRestoreRequirements.BuildRestoreDestiantion(ref oSource, Options);
                oDelta.BlockSourceItem = oSource;
                AddOrUpdateItemInDeltaList(nSourceID, oDelta, bIsColdStorageRestore);
            }
            string sBase = oSource.TempDeltaRepository;
            string sPatch = oDelta.BLockItem.TempDeltaRepository;
            if (string.IsNullOrEmpty(sBase) || string.IsNullOrEmpty(sPatch) || !File.Exists(sBase) || !File.Exists(sPatch))
            {
                vRaiseXDeltaComplete(nSourceID, false, RestoreErrors.FailedBlockMerge);
                return;
            }
            if (bKeepsExisting(oSource))
            {
                vDeleteQuietly(sBase);
                vDeleteQuietly(sPatch);
                vRaiseXDeltaComplete(nSourceID, true, RestoreErrors.SuccessSkip);
                return;
            }
            string sTemp = oSource.RestoreLocation + ".restoring";
            bool bRsync = (oDelta.BLockItem.Flags & FileFlags.FlagsNumbers.RSyncDelta) == FileFlags.FlagsNumbers.RSyncDelta;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(oSource.RestoreLocation)));
                string sError;
                int nExit = bRsync
                    ? nRunProgram("rdiff", new[] { "patch", sBase, sPatch, sTemp }, out sError)
                    : nRunProgram("xdelta3", new[] { "-d", "-f", "-s", sBase, sPatch, sTemp }, out sError);
                if (nExit != 0)
                {
                    CoreStaticMembers.ologger.LogToFile("Delta rebuild failed for " + oSource.FilePath + ": " + sError, LogActionStatus.Fail, LogActionType.RestoreFileInfo);
                    vDeleteQuietly(sTemp);
                    vRaiseXDeltaComplete(nSourceID, false, RestoreErrors.FailedBlockMerge);
                    return;
                }
                if (File.Exists(oSource.RestoreLocation))
                {
                    File.SetAttributes(oSource.RestoreLocation, FileAttributes.Normal);
                    File.Delete(oSource.RestoreLocation);
                }
                File.Move(sTemp, oSource.RestoreLocation);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Delta rebuild " + oSource.FilePath, ex);
                vDeleteQuietly(sTemp);
                vRaiseXDeltaComplete(nSourceID, false, RestoreErrors.FailedBlockMerge);
                return;
            }
            RestoreFileInfoItem oResult = oDelta.BLockItem;
            vSetFileInfo(oResult.ModDate > DateTime.MinValue ? oResult : oSource, oSource.RestoreLocation);
            vDeleteQuietly(sBase);
            vDeleteQuietly(sPatch);
            vRaiseXDeltaComplete(nSourceID, true, RestoreErrors.Success);
        }

        private static int nRunProgram(string sProgram, string[] arrArguments, out string sError)
        {
            ProcessStartInfo oStart = new ProcessStartInfo(sProgram)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            List<string> lstQuoted = new List<string>();
            foreach (string sArgument in arrArguments)
            {
                lstQuoted.Add("\"" + sArgument.Replace("\"", "\\\"") + "\"");
            }
            oStart.Arguments = string.Join(" ", lstQuoted.ToArray());
            using (Process oProcess = Process.Start(oStart))
            {
                oProcess.StandardOutput.ReadToEnd();
                sError = oProcess.StandardError.ReadToEnd();
                oProcess.WaitForExit();
                return oProcess.ExitCode;
            }
        }

        #endregion

        #region Raising events

        private void vRaiseCopyComplete(ulong nID, bool bSuccess, RestoreErrors enumError)
        {
            WorkerCopyCompleteDelegate oHandler = eventWorkerCopyComplete;
            if (oHandler != null)
            {
                oHandler(nID, bSuccess, enumError);
            }
        }

        private void vRaiseCopyProgress(ulong nID, ulong nTotal, ulong nDone)
        {
            WorkerCopyProgressDelegate oHandler = eventWorkerCopyProgress;
            if (oHandler != null)
            {
                oHandler(nID, nTotal, nDone);
            }
        }

        private void vRaiseXDeltaComplete(ulong nID, bool bSuccess, RestoreErrors enumError)
        {
            WorkerXDeltaCompleteDelegate oHandler = eventWorkerXDeltaComplete;
            if (oHandler != null)
            {
                oHandler(nID, bSuccess, enumError);
            }
        }

        private void vRaiseCopyChunkComplete(ulong nOffsetID, bool bSuccess, RestoreErrors enumError)
        {
            WorkerCopyChunkCompleteDelegate oHandler = eventWorkerCopyChunkComplete;
            if (oHandler != null)
            {
                oHandler(nOffsetID, bSuccess, enumError);
            }
        }

        #endregion

        /// <summary>
        /// A write-only stream that reports the bytes written so far.
        /// </summary>
        private class ProgressStream : Stream
        {
            private readonly Stream _oInner;
            private readonly Action<ulong> _oReport;
            private ulong _nWritten;
            private DateTime _dtLastReport = DateTime.MinValue;

            public ProgressStream(Stream oInner, Action<ulong> oReport)
            {
                _oInner = oInner;
                _oReport = oReport;
            }

            public override void Write(byte[] arrBuffer, int nOffset, int nCount)
            {
                _oInner.Write(arrBuffer, nOffset, nCount);
                _nWritten += (ulong)nCount;
                if (DateTime.Now - _dtLastReport > TimeSpan.FromMilliseconds(200))
                {
                    _dtLastReport = DateTime.Now;
                    _oReport(_nWritten);
                }
            }

            protected override void Dispose(bool bDisposing)
            {
                if (bDisposing)
                {
                    _oReport(_nWritten);
                }
                base.Dispose(bDisposing);
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return (long)_nWritten; } }
            public override long Position { get { return (long)_nWritten; } set { throw new NotSupportedException(); } }
            public override void Flush() { _oInner.Flush(); }
            public override int Read(byte[] arrBuffer, int nOffset, int nCount) { throw new NotSupportedException(); }
            public override long Seek(long nOffset, SeekOrigin enumOrigin) { throw new NotSupportedException(); }
            public override void SetLength(long nLength) { throw new NotSupportedException(); }
        }
    }
}
