/*
 * Frees space in the hybrid backup folder so that an incoming file of a given byte size can be
 * stored there, and maps source paths to their location in that folder. PurgeHybridBackup runs
 * under PurgeLock and skips the work if the last purge falls within the configured minimum
 * interval. Otherwise it opens the static HybridDBManager, reads the file records, and deletes
 * files in ascending order of their DateTime keys, removing each record and subtracting its size.
 * It stops once the size limit or the drive's free space leaves room for the file and the minimum
 * purge amount has been freed, or when a backup or reindex is aborted or paused. GetHybridPath
 * gives the on-disk path of each record, and a successful purge, or one that empties the store,
 * stores the purge time in the hybrid config.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using GenieLog;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.HybridBackup;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Collections.Concurrent;



namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        public delegate void BackupManagerUserFlagsUpdated(int nFlags);

        public delegate void BackupManagerErrorOcurred(DalvoniaErrorCodes enumErroCode, string sErrorMessage);

        public delegate void BackupManagerProgress(BackupProgressInfo oProgreesInfo);

        public delegate void BackupManagerComplete();

        public delegate void BackupManagerSendUIStatus(BackupStatus oBackupStatus);

        public delegate void DeletedFilesFromWebRecieved(List<string> lstWebDeletedfiles);

        public delegate void HybridReindexProgressDelegate(int Precentage, long totalCount, long totalSize);

        public enum VSSError
        {
            DoNotUseVSS,

            ForceVSS,

            SkipFile
        }

        public delegate void ScannerCompleted();

        public enum AccessMode
        {
            Read,
            Write,
            ReadWrite
        }

        private static int nMaxEntriesSize = 2000;
        private static DateTime lastReIndexProgressSent = DateTime.MinValue;
        /// <summary>
        /// Static, so every BackupManager instance shares it; it is created on the first purge that
        /// finds it null and reused afterwards, which fixes the DB path at that first call.
        /// </summary>
        private static HybridDBManager _hybridDB = null;

        /// <summary>
        /// Returns true when enough space was freed for a file of currentFileSize bytes, and also
        /// when the DB file is missing, has no records or reports a total size of zero. It returns
        /// false when the time gate blocks, drive space cannot be read, the file cannot fit even
        /// after deleting everything, the DB read fails, or the loop ends without meeting its stop
        /// condition.
        /// </summary>
        private Boolean PurgeHybridBackup(ulong currentFileSize)
        {
            // PurgeLock serializes purges, so two callers never delete from the same store or
            // update the same records at once.
            lock (PurgeLock)
            {
                CoreStaticMembers.ologger.LogToFile("Starting Purge Check (--Enter--)");
                bool bSucceeded = false;

                Settings mainSetting = Settings.GetInstance();
                mainSetting.LoadHybridConfig();

                // DateTime.MinValue means no purge has been recorded yet, so the time gate is
                // skipped entirely.
                if (mainSetting.hybridConfig.lastPurgeDate != DateTime.MinValue)
                {
                    CoreStaticMembers.ologger.LogToFile("Last Purge Time: " + mainSetting.hybridConfig.lastPurgeDate.ToShortDateString() + " " + mainSetting.hybridConfig.lastPurgeDate.ToShortTimeString());
                    int nHybridMinimumHoursBetweenPurges = 0;
                    try
                    {
                        // If reading or converting the setting fails, the interval stays 0, the
                        // next purge date equals the last one, and the gate never blocks.
                        nHybridMinimumHoursBetweenPurges = Convert.ToInt32(mainSetting.GetValue("Hybrid:MinimumHoursBetweenPurges", Settings.SettingsType.INT));
                    }
                    catch (Exception)
                    {
                    }

                    // Example: last purge at 10:00 with a 6-hour minimum gives 16:00, so a call at
                    // 14:00 returns false without touching any file.
                    DateTime nextPurgeDate = mainSetting.hybridConfig.lastPurgeDate.AddHours(nHybridMinimumHoursBetweenPurges);

                    CoreStaticMembers.ologger.LogToFile("Next Time to Purge: " + nextPurgeDate.ToShortDateString() + " " + nextPurgeDate.ToShortTimeString());

                    if (DateTime.Now < nextPurgeDate)
                    {
                        CoreStaticMembers.ologger.LogToFile("Purge has already taken place within the time limit, no purge will be done and the file will be skipped");
                        return bSucceeded;
                    }
                }

                CoreStaticMembers.ologger.LogToFile("Loading Hybrid DB");
                if (_hybridDB == null)
                {
                    //Start DB
                   CoreStaticMembers.ologger.LogToFile("Creating new DB Manager instance");
                    // Only the instance is created here; the connection is opened further down,
                    // after the file existence check.
                    _hybridDB = new HybridDBManager(mainSetting._DalvoniaPaths.HybridDBPath);
                }

                if (!File.Exists(mainSetting._DalvoniaPaths.HybridDBPath))
                {
                    CoreStaticMembers.ologger.LogError("Could not find the hybrid backup DB at the specified path: " + mainSetting._DalvoniaPaths.HybridDBPath);
                    // A missing DB file is treated like an empty store: true is returned and the
                    // last purge date is left unchanged.
                    return true;
                }

                 // The connection and writers must be ready before the commit, read and deletes
                 // that follow.
                 _hybridDB.ConnectDB();
                 _hybridDB.CheckInitWriters();

               ulong ulCurrentHybridSize = 0;
               ulong purgedSize = 0;
                // Pending transactions are committed first so ReadFileInfo sees the latest
                // records.
                _hybridDB.ForceCommitTransactions(true);
                SortedDictionary<DateTime, HybridDBManager.HybridFileInfo> fileDic;
                // The SortedDictionary is enumerated in ascending key order, so the smallest
                // DateTime keys are deleted first; ulCurrentHybridSize is treated as the sum of
                // record sizes, because each deletion subtracts that file's size from it.
                if (_hybridDB.ReadFileInfo(out fileDic, out ulCurrentHybridSize))
                {
                    if (fileDic == null || fileDic.Count == 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("No records were found in hybrid DB, NOTHING TO PURGE");
                        return true;
                    }

                    if (ulCurrentHybridSize == 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("Total hybrid backup size = 0, NOTHING TO PURGE");
                        return true;
                    }

                    CoreStaticMembers.ologger.LogToFile("Checking drive space");

                    ulong ulHybridDriveSpace =0;

                    // The root is computed for both branches because it feeds DriveInfo and every
                    // drive-space error message.
                    String strBackupDrive = Directory.GetDirectoryRoot(mainSetting._Configurations.HybridBackupFolder);

                    // DriveInfo does not accept network share paths, so UNC folders get their free
                    // space through the Win32 helper instead.
                    if(Win32.PathIsUNC(mainSetting._Configurations.HybridBackupFolder))
                    {
                        CoreStaticMembers.ologger.LogToFile("Hybrid path is UNC");
                        try
                        {
                            ulHybridDriveSpace = Win32.GetFreeSpaceFromPath(mainSetting._Configurations.HybridBackupFolder);
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");

                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", strBackupDrive, e.Message), e);
                            return bSucceeded;
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogToFile("Hybrid path is not UNC");
                        if (String.IsNullOrEmpty(strBackupDrive))
                        {
                            CoreStaticMembers.ologger.LogError("Could not determine hybrid drive root");
                            return bSucceeded;
                        }

                        CoreStaticMembers.ologger.LogToFile("Checking available space for drive: " + strBackupDrive);

                        try
                        {

                            DriveInfo driveinfo = new DriveInfo(strBackupDrive);

                            ulHybridDriveSpace = (ulong)driveinfo.AvailableFreeSpace;
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");

                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", strBackupDrive, e.Message), e);
                            return bSucceeded;
                        }
                    }


                    CoreStaticMembers.ologger.LogToFile("End Checking drive space");

                    // Early rejection: deleting every record can at most add the stored size to
                    // the free space. Example: 4 GB stored plus 1 GB free cannot hold a 6 GB file,
                    // so false is returned before anything is deleted.
                    if (ulCurrentHybridSize + ulHybridDriveSpace < currentFileSize)
                    {
                        CoreStaticMembers.ologger.LogError("The file will not fit the hybrid size even if we deleted all files");
                        return bSucceeded;
                    }


                    // Stays 0 when the size is not limited; it is only read in the limited branch
                    // of the loop.
                    ulong ulHybridSizeLimitBytes = 0;

                    if (mainSetting._Configurations.LimitHybridBackupSize)
                    {
                        //hybrid is limited and was already checked so no else needed
                        ulHybridSizeLimitBytes = (ulong)mainSetting._Configurations.HybridSizeinGB * (1024 * 1024 * 1024);
                    }



                    // An empty value leaves the minimum at 0, so the first deletion that makes
                    // room ends the purge; a value of 2 becomes 2,147,483,648 bytes after the
                    // conversion below.
                    String sHybridMinPurgeSize = mainSetting.GetValue("Hybrid:MinimumSizeToPurgeGB", Settings.SettingsType.INT);

                    ulong hybridMinimumPurgeSize = 0;
                    if (!String.IsNullOrEmpty(sHybridMinPurgeSize))
                    {
                        hybridMinimumPurgeSize = Convert.ToUInt64(sHybridMinPurgeSize);
                    }

                    //to bytes
                    hybridMinimumPurgeSize *= 1024 * 1024 * 1024;

                    CoreStaticMembers.ologger.LogToFile("Min purge size: " + sHybridMinPurgeSize + " GB");

                    bool bPurgeSucceeded = false;


                    CoreStaticMembers.ologger.LogToFile("Begin Purging files");

                    // Each iteration deletes at most one file, then decides whether enough room
                    // exists to stop.
                    foreach (KeyValuePair<DateTime, HybridDBManager.HybridFileInfo> file in fileDic)
                    {
                        //in case we are reindexing we will try to stop the reindex and continue with backup
                        if ((_bHybridReIndexStarted && IsHybridReindexingAborted()) || ((bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted))
                        {
                            // While reindexing, only the reindex abort ends the purge; otherwise
                            // an abort or pause of the backup manager does. Both leave the result
                            // false and skip saving the purge date unless the store is already
                            // empty.
                            bPurgeSucceeded = false;
                            break;
                        }

                        CoreStaticMembers.ologger.LogToFile("Getting Hybrid path for: " + file.Value.Path);

                        HybridDBManager.HybridFileInfo info = file.Value;

                        // The record's flags decide the .zxd and .zip suffixes, so the deleted
                        // path matches the name under which the file was stored.
                        String sInHybridPath = GetHybridPath(info.Path, info.Flags);

                        // An empty path skips the record entirely: neither the disk nor the DB is
                        // touched and no size is subtracted.
                        if (!String.IsNullOrEmpty(sInHybridPath))
                        {
                            CoreStaticMembers.ologger.LogToFile("Hybrid Path: " + sInHybridPath);
                            bool bDeletedOperationSucceeded = true;
                            int nDeletedRepititions = 0;


                            CoreStaticMembers.ologger.LogToFile("Deleting file: " + sInHybridPath);
                            //delete file
                            bool bFileExists = false;
                            // When the file is already gone from disk, bDeletedOperationSucceeded
                            // stays true, so its record is still removed, but the sizes are not
                            // reduced because bFileExists is false.
                            if (File.Exists(sInHybridPath))
                            {
                                bFileExists = true;
                                // Up to five attempts are made; exceptions are ignored and success
                                // is judged only by the file being absent afterwards.
                                do
                                {
                                    try
                                    {
                                        File.Delete(sInHybridPath);
                                    }
                                    catch (System.Exception) { }

                                    bDeletedOperationSucceeded = !File.Exists(sInHybridPath);

                                    nDeletedRepititions++;
                                }
                                while (!bDeletedOperationSucceeded && nDeletedRepititions < 5);
                                     }

                            if (bDeletedOperationSucceeded)
                            {
                                //remove file info from db and update size
                                CoreStaticMembers.ologger.LogToFile("removing entry from DB: " + file.Value.Path);
                                // The record is removed only after the file is gone; if all five
                                // attempts fail, the record stays and the loop moves on to the
                                // next file.
                                _hybridDB.DeleteFile(file.Value.FileID);
                                if (bFileExists)
                                {
                                    ulCurrentHybridSize -= info.FileSize;
                                    purgedSize += info.FileSize;
                                }

                                //check if we have enough space in hybrid to copy the file that failed
                                if (mainSetting._Configurations.LimitHybridBackupSize)
                                {
                                    // The size check runs first, so the subtraction after it
                                    // cannot wrap below zero. Deletion continues while the
                                    // headroom is smaller than the file, or while less than the
                                    // minimum purge size has been freed and files remain. Example:
                                    // a 10 GB limit with 8 GB stored leaves 2 GB, which is less
                                    // than a 3 GB file. This branch compares against the drive
                                    // space read before the loop plus what has been freed since.
                                    if (ulCurrentHybridSize >= ulHybridSizeLimitBytes || ulHybridSizeLimitBytes - ulCurrentHybridSize < currentFileSize || ulHybridDriveSpace + purgedSize <= currentFileSize || (purgedSize < hybridMinimumPurgeSize && ulCurrentHybridSize != 0))
                                    {
                                        //no space in hybrid, continue to delete files
                                        continue;
                                    }
                                    else
                                    {
                                        CoreStaticMembers.ologger.LogToFile("We have enough space, file will be taken to backup");
                                        //we can go back and copy the file, we have space again.
                                        bPurgeSucceeded = true;
                                        break;

                                    }
                                }
                                else
                                {
                                    //hybrid is limited to the size of this hybrid drive
                                    //check drive space only
                                    ulong ulHybridDriveCurrentFreeSpace = 0;

                                    // Unlike the limited branch, free space is read from the drive
                                    // again after every deletion instead of being estimated from
                                    // purgedSize.
                                    if (Win32.PathIsUNC(mainSetting._Configurations.HybridBackupFolder))
                                    {
                                        try
                                        {
                                            ulHybridDriveCurrentFreeSpace = Win32.GetFreeSpaceFromPath(mainSetting._Configurations.HybridBackupFolder);
                                        }
                                        catch (Exception e)
                                        {
                                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");

                                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", strBackupDrive, e.Message), e);
                                            // Returning here skips the final commit and the purge
                                            // date update, although earlier deletions have already
                                            // been applied to the DB.
                                            return bSucceeded;
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {

                                            DriveInfo driveinfo = new DriveInfo(strBackupDrive);

                                            ulHybridDriveCurrentFreeSpace = (ulong)driveinfo.AvailableFreeSpace;
                                        }

                                        catch (Exception e)
                                        {
                                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");

                                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", strBackupDrive, e.Message), e);
                                            return bSucceeded;
                                        }
                                    }
                                    // Both conditions are needed. Example: with a 2 GB minimum and
                                    // 1 GB freed, enough free space is not sufficient and deletion
                                    // continues, unless the store has just become empty.
                                    if (ulHybridDriveCurrentFreeSpace >= currentFileSize)
                                    {
                                        if (purgedSize >= hybridMinimumPurgeSize || ulCurrentHybridSize == 0)
                                        {
                                            //we got space back, let's go back and copy the file
                                            bPurgeSucceeded = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile("Purge Ended, Result: " + (bPurgeSucceeded ? "Success":"Failed"));
                    // Commits the record deletions made during the loop, whatever its outcome.
                    _hybridDB.ForceCommitTransactions(true);

                    // An emptied store also counts, so the time gate then blocks further purges
                    // even if the file still did not fit.
                    if (bPurgeSucceeded || ulCurrentHybridSize == 0)
                    {
                        mainSetting.hybridConfig.lastPurgeDate = DateTime.Now;
                        mainSetting.SaveHybridConfig();
                    }

                    return bPurgeSucceeded;
                }
                else
                {
                    // The read failure falls through to return bSucceeded, which is still false.
                    CoreStaticMembers.ologger.LogError("Failed while purging files, could not read Files records");
                }
                return bSucceeded;
            }
        }

        /// <summary>
        /// Maps a source path into the hybrid folder. The colon is removed, doubled backslashes are
        /// collapsed, and leading backslashes and slashes are trimmed. The trim matters because Path.Combine
        /// returns a rooted second argument unchanged. Examples: C:\Docs\a.txt becomes
        /// &lt;HybridBackupFolder&gt;\C\Docs\a.txt, and \\server\share\f becomes
        /// &lt;HybridBackupFolder&gt;\server\share\f.
        /// </summary>
        public String GetHybridPath(String filePath, int Flags)
        {
            String sIndexedFilePath = filePath.Replace(@":", "");
            sIndexedFilePath = sIndexedFilePath.Replace(@"\\", @"\");
            sIndexedFilePath = sIndexedFilePath.TrimStart('\\', '/');
            String sPathInHybrid = Path.Combine(Settings.GetInstance()._Configurations.HybridBackupFolder, sIndexedFilePath);


            // .zxd is added only when BlockLevel is set and BlockSource is not; a BlockSource file
            // keeps its plain name.
            if ((Flags & (int)FileFlags.FlagsNumbers.BlockLevel) ==  (int)FileFlags.FlagsNumbers.BlockLevel && ((Flags & (int)FileFlags.FlagsNumbers.BlockSource) != (int)FileFlags.FlagsNumbers.BlockSource))
            {
                sPathInHybrid += ".zxd";
            }

            // .zip is appended after any .zxd, so a block-level compressed file becomes
            // name.ext.zxd.zip.
            if (((int)FileFlags.FlagsNumbers.Compressed & Flags) ==  (int)FileFlags.FlagsNumbers.Compressed)
            {
                sPathInHybrid += ".zip";
            }

            return sPathInHybrid;
        }
    }
}
