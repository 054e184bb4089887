/*
 * Copies source files into a hybrid repository, records them in a hybrid database and decides
 * whether a new file fits in that repository, purging it when needed. Both copy methods read in
 * CopyBufferSize chunks, check the abort and pause flags before each write, and report progress
 * through HybridProgress or, during reindexing, ReindexProgress. Each copy is checked for size
 * after the write; a failed or aborted copy is deleted, and a good one gets the source's UTC
 * modification time. AllowFileHybridBackup keeps its last answer in bLastCheckResult and the time
 * of its last full check in lastCheckTime, guarded by PurgeLock. _hybridDB is created on first use
 * by InsertHybridRecord (under DBLock) or by AllowFileHybridBackup (under PurgeLock), and
 * CheckCommitHybridTransactions commits its pending transactions.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using LanreNor;
using System.Threading;
using Dalvonia.CommonTypes;
using System.Data;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        #region interaction with other components

        /// <summary>
        /// Returns true when the current connection type is not allowed, after stopping the manager
        /// and raising InvalidConnectionType; returns false when it is allowed, resuming the
        /// manager only if bCallResume is set and bBackupManagerPaused is clear.
        /// </summary>
        public bool bHandleNetworkConnection(bool bCallResume = true)
        {
            ConnectionsType connectonType = new ConnectionsType();

            if (!connectonType.bIsConnectionTypeAllowed())
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ........  DisAllowed Connection Type  ", GenieLog.LogActionStatus.Allow, GenieLog.LogActionType.Misc);

                //DisAllowed Connection Type
                Stop(true, false);
                // Raised after Stop has already run, so the error event follows the stop on the
                // same thread.
                BackupManagerErrorOcurredEvent(DalvoniaErrorCodes.InvalidConnectionType, "InvalidConnectionType");
                return true;
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ........  Allowed Connection Type", GenieLog.LogActionStatus.Allow, GenieLog.LogActionType.Misc);

                // Allowed Connection Type
                if (bCallResume && !bBackupManagerPaused)
                {
                    // Runs only in the allowed branch; with bCallResume false the method only
                    // reports the check and changes nothing.
                    Resume(false, false);
                }
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Reverses sEncodeTo64: "YWJj" decodes to the bytes of "abc". Input that is not valid
        /// Base64 makes FromBase64String throw, and nothing here catches it.
        /// </summary>
        private string sDecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);

            return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
        }
        /// <summary>
        /// Encodes the UTF-8 bytes of the text, so "abc" becomes "YWJj"; characters outside ASCII
        /// take more than one byte before encoding.
        /// </summary>
        private string sEncodeTo64(string data)
        {
            byte[] encDataByte = System.Text.Encoding.UTF8.GetBytes(data);
            return System.Convert.ToBase64String(encDataByte);
        }

        /// <summary>
        /// Sends one progress event for an XDelta step on a single file, marked with
        /// bIsXDeltaProgress and the fixed percentage -99 instead of a computed value.
        /// </summary>
        private void vSendXDeltaOPorogress(string sFileName)
        {
            LanreNor.BackupProgressInfo progressInfo = new LanreNor.BackupProgressInfo();

            progressInfo.sFullFileName = sFileName;
            progressInfo.sFileName = Path.GetFileName(progressInfo.sFullFileName);
            progressInfo.enumProgressState = LanreNor.BackupProgressState.Uploading;
            progressInfo.dFileProgressPercentage = -99;
            progressInfo.nFilesCount = 1;
            progressInfo.bIsXDeltaProgress = true;

            BackupManagerProgressEvent(progressInfo);
        }

        /// <summary>
        /// Handler that reports snapshot creation as an Uploading progress event with the same
        /// fixed -99 percentage; nFilesCount is left at its default.
        /// </summary>
        private void _VSSManager_CreatingVssSnapshtEvent()
        {
            LanreNor.BackupProgressInfo progressInfo = new LanreNor.BackupProgressInfo();

            progressInfo.sFullFileName = "VSS snapshot";
            progressInfo.sFileName = "VSS snapshot";
            progressInfo.enumProgressState = LanreNor.BackupProgressState.Uploading;
            progressInfo.dFileProgressPercentage = -99;
            progressInfo.bIsVssProgress = true;

            BackupManagerProgressEvent(progressInfo);
        }

        /// <summary>
        /// Plain buffered copy into the hybrid store, with no snapshot, zip or encryption. Returns
        /// false if the destination has no directory part or the copy is aborted, fails or differs
        /// in size; such a copy is deleted.
        /// </summary>
        private bool CopyHybridFile( string source, string destination, string originalPath, DateTime modificationDateInUTC)
        {
            // A destination with no directory part, such as a bare "file.dat", gives an empty
            // result here and the method returns false before touching any file.
            string szDestinationDirectory = Path.GetDirectoryName(destination);
            if (string.IsNullOrEmpty(szDestinationDirectory))
            {
                return false;
            }

            // CreateDirectory also succeeds when the folder already exists, so this check only
            // fails if it still cannot be found afterwards.
            DirectoryInfo finfo = Directory.CreateDirectory(szDestinationDirectory);

            if (!finfo.Exists)
            {
                return false;
            }

            int retries;
            // An older copy is deleted first, up to five tries. An exception from File.Delete here
            // is not caught and leaves the method before any stream is opened.
            if (File.Exists(destination))
            {
                CoreStaticMembers.ologger.LogToFile("Deleting old version in hybrid repo");
                retries = 0;
                do
                {
                    File.Delete(destination);
                    retries++;
                } while (File.Exists(destination) && retries < 5);

                // A file that survives the retries is only logged; the copy still goes ahead over
                // it.
                if (File.Exists(destination))
                {
                    CoreStaticMembers.ologger.LogError(string.Format("Failed deleting \"{0}\"", destination));
                }
            }

            // The streams are opened outside the try block, so a missing source or a locked
            // destination throws to the caller instead of returning false.
            FileStream fsIn = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize, FileOptions.SequentialScan);
            // OpenOrCreate does not truncate. If an old file was left behind, bytes past the new
            // length remain, and the size check after the copy deletes such a file.
            FileStream fsOut = new FileStream(destination, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, CopyBufferSize);

            bool bAborted = false;
            FileInfo ffSource = null;
            byte[] Buffer = new byte[CopyBufferSize];
            int nBytesRead = 0;
            ulong nTotalBytesWritten = 0;

            try
            {
                ffSource = new FileInfo(source);
                while ((nBytesRead = fsIn.Read(Buffer, 0, Buffer.Length)) > 0)
                {
                    // During a hybrid reindex only IsHybridReindexingAborted counts. Otherwise the
                    // manager's abort or pause flag stops the copy, and the partial file is
                    // deleted below.
                    bool bAbortFile = (_bHybridReIndexStarted && IsHybridReindexingAborted()) || ((bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted);
                    if (bAbortFile)
                    {
                        bAborted = true;
                        break;
                    }

                    fsOut.Write(Buffer, 0, nBytesRead);
                    nTotalBytesWritten += (ulong)nBytesRead;

                    // Percentage of source bytes written so far, for example 2,500,000 of
                    // 10,000,000 bytes gives 25.0. An empty source never enters the loop, so this
                    // division never runs with a zero length.
                    double dProgress = ((double)nTotalBytesWritten / (double)ffSource.Length) * 100;
                    HybridProgress(originalPath, dProgress, 100.0);

                    Buffer = new byte[CopyBufferSize];
                }

            }
            catch (System.Exception exc)
            {
                // Any read or write error is logged and treated like an abort, so the partial
                // destination is deleted further down.
                CoreStaticMembers.ologger.LogException("Failed copying hybrid file: " + destination);
                CoreStaticMembers.ologger.LogException("Reason: ",exc);
                bAborted = true;
            }
            if (!bAborted)
            {
                // 100% is reported only for a copy that was not aborted, including an empty file
                // that never reported progress in the loop.
                HybridProgress(originalPath, 100.0, 100.0);
            }

            try
            {
                // Both streams are closed before the size check so the destination length on disk
                // includes every buffered byte. Errors while closing are ignored.
                fsIn.Close();
                fsIn.Dispose();
                fsOut.Close();
                fsOut.Dispose();
            }
            catch (System.Exception) { }

            if (!bAborted)
            {
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File done");
                bool bCopyValidated = true;
                try
                {
                    // If reading the destination's FileInfo throws, the exception is swallowed and
                    // bCopyValidated stays true, so the date is still set.
                    FileInfo fTargetInfo = new FileInfo(destination);

                    retries = 0;

                    // The source length taken during the copy is compared with the closed
                    // destination. A mismatch marks the copy failed and deletes it with up to five
                    // tries.
                    if ((ffSource == null) ||
                        (fTargetInfo.Length != ffSource.Length))
                    {
                        bCopyValidated = false;
                        bAborted = true;
                        CoreStaticMembers.ologger.LogError("Failed copying hybrid file, the destination file differs in size");
                        do
                        {
                            CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                            try
                            {
                                File.Delete(destination);
                            }
                            catch (System.Exception) { }
                            
                            retries++;

                        } while (File.Exists(destination) && retries < 5);
                    }
                }
                catch (System.Exception) { }
                if (bCopyValidated)
                {
                    // Setting the modification time is tried up to five times, 500 ms apart. If
                    // every try fails, only the log shows it; the method still returns true.
                    int dateSetRetries = 0;
                    bool res = false;
                    do
                    {
                        try
                        {
                            File.SetLastWriteTimeUtc(destination, modificationDateInUTC);
                            res = true;
                        }
                        catch (Exception exp)
                        {
                            CoreStaticMembers.ologger.LogException("Failed setting hybrid modification date for file: " +destination);
                            CoreStaticMembers.ologger.LogException("Exception: ",exp);
                            Thread.Sleep(500);
                            dateSetRetries++;
                        }
                        if(dateSetRetries >= 5){break;}
                    }while(!res);
                }                
            }
            else
            {
                // An aborted copy is deleted once; a failed delete is swallowed and the method
                // still returns false.
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File aborted");
                CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                try
                {
                    File.Delete(destination);
                }
                catch (System.Exception) { }
            }
            return !bAborted;
        }

        /// <summary>
        /// Hybrid backup file operation when snapshot functionality is enabled
        /// </summary>
        private bool CopyHybridFileEx(string source, 
            string destination, 
            string originalPath, 
            DateTime modificationDateInUTC,
            bool isCompressed,
            bool isEncrypted,
            string encryptionPassword
            )
        {
            // Same destination folder checks as CopyHybridFile: no directory part, or a folder
            // that cannot be created, returns false.
            string szDestinationDirectory = Path.GetDirectoryName(destination);
            if (string.IsNullOrEmpty(szDestinationDirectory))
            {
                return false;
            }

            DirectoryInfo finfo = Directory.CreateDirectory(szDestinationDirectory);

            if (!finfo.Exists)
            {
                return false;
            }

            bool bUseVss = true;
            String vssPath = "";
            FileInfo fInfo = null;

            //Initialize VSS if required
            try
            {
                fInfo = new FileInfo(source);
                bool forceVss = false;

                // EnableVSSForFile decides the read path. SkipFile returns false without copying,
                // ForceVSS reads from a snapshot, and any other result reads the live source file.
                VSSError vssCheckResult = EnableVSSForFile(source);
                if (vssCheckResult == VSSError.SkipFile)
                {
                    CoreStaticMembers.ologger.LogToFile("File is being written to by another process, skipping Hybrid backup: " + source);
                    return false;
                }

                forceVss = (vssCheckResult == VSSError.ForceVSS);

                if (forceVss)
                {
                    // VssInstanceLock makes the shared _VSSManager singleton get created and given
                    // the logger only once across threads, and also serialises the snapshot path
                    // lookups.
                    lock (VssInstanceLock)
                    {
                        if (_VSSManager == null)
                        {
                            _VSSManager = VSSManager.VSSSnapshotManager.GetInstance();
                            _VSSManager.SetLog(CoreStaticMembers.ologger);
                        }
                        _VSSManager.GetVssVolumePath(source, out vssPath);
                    }

                    // When no snapshot path comes back, the copy falls back to reading the live
                    // file and bUseVss is cleared, so no VSS log lines are written.
                    if (String.IsNullOrEmpty(vssPath))
                    {
                        bUseVss = false;
                        vssPath = source;
                    }

                }
                else
                {
                    bUseVss = false;
                    vssPath = source;
                }
            }
            catch (Exception e)
            {
                // Any failure while setting up the snapshot, including the FileInfo constructor,
                // ends the method with false before the destination is touched.
                CoreStaticMembers.ologger.LogException("Failed initializing Hybrid+ for file: " + source,e);
                return false;
            }

            if (string.IsNullOrEmpty(vssPath))
            {
                CoreStaticMembers.ologger.LogError("No source file specified to copy Hybrid+ from");
                return false;
            }

            int retries;
            if (File.Exists(destination))
            {
                CoreStaticMembers.ologger.LogToFile("Deleting old version in hybrid repo");
                retries = 0;
                do
                {
                    File.Delete(destination);
                    retries++;
                } while (File.Exists(destination) && retries < 5);

                if (File.Exists(destination))
                {
                    CoreStaticMembers.ologger.LogError(string.Format("Failed deleting \"{0}\"", destination));
                }
            }

            bool bAborted = false;
            byte[] Buffer = new byte[CopyBufferSize];
            int nBytesRead = 0;
            ulong nTotalBytesWritten = 0;

            // ffSource and fInfo both describe the live source path even when the bytes come from
            // the snapshot. ffSource gives the progress denominator and fInfo the expected size.
            FileInfo ffSource = new FileInfo(source);
            if (bUseVss)
            {
                CoreStaticMembers.ologger.LogToFile("Using VSS on Hybrid file: " + source);
                CoreStaticMembers.ologger.LogToFile("VSS Path: " + vssPath);
            }

            FileStream fsOut = null;
            ComStreamWrapper fsIn = null;
            System.Runtime.InteropServices.ComTypes.IStream vssstream = null;
            Ionic.Zip.ZipOutputStream compressedFileStream = null;
            try
            {
                // The input is an IStream opened through the shell with share-deny-write (flag
                // value noted inline), wrapped so it can be read with a Read call that looks like
                // a stream's.
                SharedWin32.SHCreateStreamOnFile(vssPath, 0x00000020/*STGM_SHARE_DENY_WRITE*/, ref vssstream);
                fsIn = new ComStreamWrapper(vssstream);

                // FileMode.Create truncates any leftover destination, unlike the OpenOrCreate used
                // by the plain copy.
                fsOut = new FileStream(destination, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, CopyBufferSize);

                if (isCompressed == true)
                {
                    // Compressed output is a zip archive with a single entry named after the
                    // source file, with Zip64 forced on. isEncrypted has effect only inside this
                    // branch, adding AES-256 with the given password; uncompressed output is plain
                    // bytes.
                    compressedFileStream = new Ionic.Zip.ZipOutputStream(fsOut);

                    compressedFileStream.EnableZip64 = Ionic.Zip.Zip64Option.Always;
                    compressedFileStream.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;

                    if (isEncrypted == true)
                    {
                        compressedFileStream.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256;
                        compressedFileStream.Password = encryptionPassword;
                    }
                    compressedFileStream.PutNextEntry(fInfo.Name);
                }
            }
            catch (Exception e)
            {
                // Setup failures close whichever plain streams exist and set bAborted, so the copy
                // loop is skipped and the destination is deleted below.
                CoreStaticMembers.ologger.LogException("Exception while Copying Hybrid File: " + source, e);

                if (fsOut != null)
                {
                    fsOut.Close();
                    fsOut.Dispose();
                }

                if (fsIn != null)
                {
                    fsIn.Close();
                    fsIn.Dispose();
                }

                bAborted = true;
            }

            //Copy
            if (!bAborted)
            {
                try
                {
                    while ((nBytesRead = fsIn.Read(Buffer, 0, Buffer.Length)) > 0)
                    {
                        bool bAbortFile = (_bHybridReIndexStarted && IsHybridReindexingAborted()) || ((bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted);
                        if (bAbortFile)
                        {
                            bAborted = true;
                            break;
                        }

                        // The count is of bytes read from the source, not bytes written to disk,
                        // so the later size check stays valid when the output is zipped.
                        nTotalBytesWritten += (ulong)nBytesRead;

                        if (isCompressed == true)
                        {
                            compressedFileStream.Write(Buffer, 0, nBytesRead);
                            compressedFileStream.Flush();
                        }
                        else
                        {
                            fsOut.Write(Buffer, 0, nBytesRead);
                        }

                        double dProgress = ((double)nTotalBytesWritten / (double)ffSource.Length) * 100;
                        // A normal backup reports this file's percentage. A reindex adds the chunk
                        // to the shared _totalReindexSizeProcessed and reports totals across all
                        // files instead.
                        if (!_bHybridReIndexStarted)
                        {
                            HybridProgress(originalPath, dProgress, 100.0);
                        }
                        else
                        {
                            _totalReindexSizeProcessed += nBytesRead;
                            ReindexProgress(_totalReindexCountProcessed, _totalReindexSizeProcessed, _totalReIndexCount, _totalReindexSize);
                        }

                        Buffer = new byte[CopyBufferSize];
                    }
                }
                catch (System.Exception exc)
                {
                    CoreStaticMembers.ologger.LogException("Exception copying Hybrid+ file: "+source, exc);
                    bAborted = true;
                }

                // Close It 
                try
                {
                    if (compressedFileStream != null)
                    {
                        // The zip stream is closed before fsOut so the archive's closing records
                        // are written through fsOut while it is still open.
                        compressedFileStream.Close();
                        compressedFileStream.Dispose();
                    }
                    fsOut.Close();
                    fsOut.Dispose();
                    fsIn.Close();
                    fsIn.Dispose();
                }
                catch (System.Exception) { }
            }

            // Only uncompressed copies go through VerifyNormalCopyResult, since a zip archive
            // differs from its source in size and content. A false result deletes the copy.
            if (!bAborted && !isCompressed)
            {
                if (LanreNor.StaticHelpers.VerifyNormalCopyResult(source, destination) == false)
                {
                    bAborted = true;
                }
            }

            // Set Status information
            if (!bAborted)
            {
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File done");
                // The final progress report goes to the same sink as the loop: per-file 100%
                // normally, or the current reindex totals.
                if (!_bHybridReIndexStarted)
                {
                    HybridProgress(originalPath, 100.0, 100.0);
                }
                else
                {
                    ReindexProgress(_totalReindexCountProcessed, _totalReindexSizeProcessed, _totalReIndexCount, _totalReindexSize);
                }
                // set last modification date

                bool bCopyValidated = true;
                try
                {
                    // The expected size comes from fInfo and is compared with the bytes read, not
                    // with the destination file, so this also covers compressed output.
                    retries = 0;

                    // Example: if 10,000 bytes were expected and 12,000 were read, the copy is
                    // deleted and the method reports failure.
                    if (fInfo.Length != (long)nTotalBytesWritten)
                    {
                        bCopyValidated = false;
                        bAborted = true;
                        CoreStaticMembers.ologger.LogError("Failed copying hybrid file, the destination file differs in size");
                        do
                        {
                            CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                            try
                            {
                                File.Delete(destination);
                            }
                            catch (System.Exception) { }
                            
                            retries++;

                        } while (File.Exists(destination) && retries < 5);
                    }
                }
                catch (System.Exception) { }
                if (bCopyValidated)
                {
                    // Same date retry as the plain copy: five tries, 500 ms apart, with no effect
                    // on the return value.
                    int dateSetRetries = 0;
                    bool res = false;
                    do
                    {
                        try
                        {
                            File.SetLastWriteTimeUtc(destination, modificationDateInUTC);
                            res = true;
                        }
                        catch (Exception exp)
                        {
                            CoreStaticMembers.ologger.LogException("Failed setting hybrid modification date for file: " + destination);
                            CoreStaticMembers.ologger.LogException("Exception: ", exp);
                            Thread.Sleep(500);
                            dateSetRetries++;
                        }
                        if(dateSetRetries >= 5){break;}
                    }while(!res);
                }                
            }
            else
            {
                // Setup errors, aborts, read errors, verification failures and size mismatches all
                // end here or in the size branch above, with the destination deleted and false
                // returned.
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File aborted");
                CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                try
                {
                    File.Delete(destination);
                }
                catch (System.Exception) { }
            }
            return !bAborted;
        }

        /// <summary>
        /// Inserts a hybrid file record
        /// </summary>
        private void InsertHybridRecord(ulong hash, string path, int Flags, ulong fileSize)
        {
            Settings settings;

            // multi-thread lock
            lock (DBLock)
            {
                // The whole sequence runs under DBLock. It creates _hybridDB on first use, creates
                // the database file if it is missing, then connects and prepares writers before
                // every insert. CreateDB must come before ConnectDB when the file is absent.
                settings = Settings.GetInstance();

                if (_hybridDB == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Creating new DB Manager instance");
                    _hybridDB = new Dalvonia.HybridBackup.HybridDBManager(settings._DalvoniaPaths.HybridDBPath);
                }
                if (!File.Exists(settings._DalvoniaPaths.HybridDBPath))
                {
                    _hybridDB.CreateDB();
                }

                _hybridDB.ConnectDB();

                _hybridDB.CheckInitWriters();

                _hybridDB.InsertFile(hash, path, fileSize, Flags);
            }
        }

        /// <summary>
        /// Checks to see if a hybrid purge is required with the new file
        /// </summary>
        private bool AllowFileHybridBackup(ulong currentFileSize, bool purgeWhenNecessary = true)
        {
            lock (PurgeLock)
            {
                // Time since the last full check. lastCheckTime starts at DateTime.MinValue, which
                // forces a full check on the first call.
                TimeSpan processDuration = DateTime.Now - lastCheckTime;
                Settings settings = Settings.GetInstance();

                string szMinSizeToCheck = settings.GetValue("Hybrid:MinFileSizeCheck", Settings.SettingsType.baseConfig);

                ulong nMinFileSizeToCheck = 0;

                if (!String.IsNullOrEmpty(szMinSizeToCheck))
                {
                    try
                    {
                        // MinFileSizeCheck is in bytes; unset or unparsable leaves it at 0, which
                        // turns off the size trigger below.
                        nMinFileSizeToCheck = Convert.ToUInt64(szMinSizeToCheck);
                    }
                    catch (Exception exp)
                    {

                        // An unparsable threshold falls back to 0, so files of any size are
                        // checked by the date rule alone.
                        CoreStaticMembers.ologger.LogException("Failed getting minimum file size to purge, will only check date rule",exp);
                        nMinFileSizeToCheck = 0;
                    }
                }

                int nExpirationSecs = 0;
                string szExpiration = settings.GetValue("Hybrid:MinSizeCheckSecs", Settings.SettingsType.baseConfig);
                if (!String.IsNullOrEmpty(szExpiration))
                {
                    try
                    {
                        // An unset or unparsable MinSizeCheckSecs gives 0, and then every call
                        // runs the full check.
                        nExpirationSecs = Convert.ToInt32(szExpiration);
                    }
                    catch (Exception)
                    {
                        nExpirationSecs = 0;
                    }
                }

                // A file at or above the minimum size is checked on every call; the others
                // once the interval has passed.
                if ((processDuration).TotalSeconds >= nExpirationSecs ||
                    lastCheckTime == DateTime.MinValue ||
                    (currentFileSize >= nMinFileSizeToCheck && nMinFileSizeToCheck != 0))
                {
                    // Example: with 60 seconds and a 1,048,576-byte minimum, a 500,000-byte file
                    // 20 seconds after the last check gets the cached bLastCheckResult, while a
                    // 2,000,000-byte file is always checked in full.
                    if (string.IsNullOrEmpty(settings._Configurations.HybridBackupFolder))
                    {
                        CoreStaticMembers.ologger.LogError("Could not determine hybrid drive path");
                        bLastCheckResult = false;
                        return false;
                    }

                    string szDriveRoot = Directory.GetDirectoryRoot(settings._Configurations.HybridBackupFolder);
                    if (string.IsNullOrEmpty(szDriveRoot))
                    {
                        CoreStaticMembers.ologger.LogError("Could not determine hybrid drive root");
                        bLastCheckResult = false;
                        return false;
                    }

                    ulong nHybridDriveFreeSpace = GetHybridDriveFreeSpace();
                    CoreStaticMembers.ologger.LogToFile("Available free space on disk: " + nHybridDriveFreeSpace.ToString() + " bytes");
                    CoreStaticMembers.ologger.LogToFile("File size: " + currentFileSize.ToString() + " bytes");
                    // The value is unsigned, so this only catches 0, which GetHybridDriveFreeSpace
                    // also returns when the query fails. This return leaves bLastCheckResult and
                    // lastCheckTime as they were.
                    if (nHybridDriveFreeSpace <= 0)
                    {
                        CoreStaticMembers.ologger.LogError("Drive seems to be full or no space is avaialable");
                        return false;
                    }

                    bool bCheckSizeLimit = false;
                    if (settings._Configurations.LimitHybridBackupSize)
                    {
                        // HybridSizeinGB is widened to ulong before multiplying, so 5 gives
                        // 5,368,709,120 bytes without int overflow.
                        ulong nCurrentLimitInBytes = (ulong)settings._Configurations.HybridSizeinGB * 1024 * 1024 * 1024; // Size in bytes
                        if (currentFileSize > nCurrentLimitInBytes)
                        {
                            // A file larger than the whole limit is rejected without a purge,
                            // since no purge could make room for it.
                            CoreStaticMembers.ologger.LogError("File size is larger than hybrid limit, file will be skipped");
                            bLastCheckResult = false;
                            return false;
                        }

                        if (_hybridDB == null)
                        {
                            CoreStaticMembers.ologger.LogToFile("Creating new DB Manager instance");
                            _hybridDB = new Dalvonia.HybridBackup.HybridDBManager(settings._DalvoniaPaths.HybridDBPath);
                        }
                        if (!File.Exists(settings._DalvoniaPaths.HybridDBPath))
                        {
                            _hybridDB.CreateDB();
                        }

                        // Purge is needed when the database total plus this file exceeds the
                        // limit, e.g. 5,200,000,000 + 300,000,000 = 5,500,000,000 > 5,368,709,120.
                        // GetTotalSize is called without ConnectDB here.
                        ulong totalHybridSize = 0;
                        _hybridDB.GetTotalSize(out totalHybridSize);
                        ulong expectedSize = currentFileSize + totalHybridSize;
                        bCheckSizeLimit = expectedSize > nCurrentLimitInBytes;
                    }


                    // Set only once a full check gets this far. The early returns above leave it
                    // unchanged, so the next call checks again.
                    lastCheckTime = DateTime.Now; // update last check Time

                    //Purging only if necessary
                    if ((nHybridDriveFreeSpace < currentFileSize) || bCheckSizeLimit)
                    {
                        if (purgeWhenNecessary)
                        {
                            // The purge outcome becomes the cached answer for later calls inside
                            // the interval.
                            bLastCheckResult = PurgeHybridBackup(currentFileSize);
                            CoreStaticMembers.ologger.LogToFile("Hybrid Purge result: " + (bLastCheckResult? "Success" : "Failed"));
                            return bLastCheckResult;
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogToFile("Purge is disabled");
                            // With purging disabled the file is allowed even though space is
                            // short, and bLastCheckResult keeps its previous value.
                            return true;
                        }

                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogToFile("No Purge required, file will be copied to hybrid repo");
                        bLastCheckResult = true;
                        return true;
                    }
                }
                else
                {
                    // Between full checks the previous answer is reused without reading the disk
                    // or the database.
                    return bLastCheckResult;
                }
            }
        }

        /// <summary>
        /// Adds up the sizes of all files under the hybrid folder, recursively. It returns 0 when
        /// hybrid backup is disabled, no folder is set or the folder does not exist. Errors while
        /// listing files are not caught.
        /// </summary>
        private UInt64 GetHybridFolderSize()
        {
            Settings settings = Settings.GetInstance();
            if (!settings._Configurations.EnbaleHybridBackup ||
                string.IsNullOrEmpty(settings._Configurations.HybridBackupFolder))
            {
                return 0;
            }

            if (!Directory.Exists(settings._Configurations.HybridBackupFolder))
                return 0;

            DirectoryInfo info = new DirectoryInfo(settings._Configurations.HybridBackupFolder);

            long curSize = 0;

            foreach (var file in info.GetFiles("*.*", SearchOption.AllDirectories))
            {
                curSize += file.Length;
            }

            return (UInt64)curSize;
        }

        /// <summary>
        /// Gets the available free space in the destination of the cold files repo
        /// </summary>
        private UInt64 GetHybridDriveFreeSpace()
        {
            Settings settings = Settings.GetInstance();
            // Callers are expected to have checked that HybridBackupFolder is not empty;
            // AllowFileHybridBackup does so before calling.
            string szDriveRoot = Directory.GetDirectoryRoot(settings._Configurations.HybridBackupFolder);
            if (string.IsNullOrEmpty(szDriveRoot))
            {
                CoreStaticMembers.ologger.LogError("Could not determine hybrid drive root");
                bLastCheckResult = false;
                return 0;
            }

            DriveInfo hybridDrive = null;
            UInt64 hybridDriveFreeSize = 0;
            //UNC Path
            if(Win32.PathIsUNC(settings._Configurations.HybridBackupFolder))
            {
                try
                {
                    hybridDriveFreeSize = Win32.GetFreeSpaceFromPath(settings._Configurations.HybridBackupFolder);
                }
                catch (Exception exp)
                {
                    CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                    CoreStaticMembers.ologger.LogException(string.Format("Drive Root: {0} | Exception: {1}",szDriveRoot, exp.Message), exp);
                    
                    // Every failure returns 0 and clears bLastCheckResult, which
                    // AllowFileHybridBackup reads as a full drive and rejects the file.
                    bLastCheckResult = false;
                    return 0;
                }
            }
            else
            {
                try
                {
                    hybridDrive = new System.IO.DriveInfo(szDriveRoot);
                    // TotalFreeSpace counts all free space on the volume, including space that
                    // per-user quotas may hold back from this account.
                    hybridDriveFreeSize = (ulong)hybridDrive.TotalFreeSpace;
                }
                catch (Exception exp)
                {
                    CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                    CoreStaticMembers.ologger.LogException(string.Format("Drive Root: {0} | Exception: {1}",szDriveRoot, exp.Message), exp);
                    bLastCheckResult = false;
                    return 0;
                }
            }
            return hybridDriveFreeSize;
        }

        private void CheckCommitHybridTransactions()
        {
            Settings settings = Settings.GetInstance();

            // Commits pending transactions only when hybrid backup is enabled and a database
            // manager already exists; it never creates one.
            if (settings._Configurations.EnbaleHybridBackup)
            {
                if (_hybridDB != null)
                    _hybridDB.ForceCommitTransactions(true);
            }
        }
    }
}
