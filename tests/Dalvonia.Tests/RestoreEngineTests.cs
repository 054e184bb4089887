using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Dalvonia.CommonTypes;
using LanreNor;
using OnlineServer;
using QuavaNix.BrowserManage;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The restore engine (ListFilesForDownload, RestoreWorkers, DownloadHandler, BrowserManage)
    /// against the service stand-in in this process, with files uploaded through the online layer.
    /// </summary>
    public class RestoreEngineTests : TestBase, IDisposable
    {
        private const string sEmail = "rita@example.com";
        private const string sPassword = "pw-rita";
        private const string sGUID = "rita-pc-guid";
        private const string sEncryption = "Rita's key";
        private static int nNextPort = 8820;

        private readonly string sFolder = sNewTempFolder();
        private readonly Server oServer;
        private readonly string sOldServerURL = Settings.GetInstance()._OnlineSettings.ServerURL;
        private readonly string sOldEncryption = Settings.GetInstance()._OnlineSettings.EncryptionPassword;
        private readonly Dictionary<string, byte[]> dicUploaded = new Dictionary<string, byte[]>();

        public RestoreEngineTests()
        {
            string sData = Path.Combine(sFolder, "server");
            Directory.CreateDirectory(sData);
            File.WriteAllText(Path.Combine(sData, "accounts.txt"), sEmail + " " + sPassword + "\n");
            oServer = new Server(8820 + (nNextPort++ - 8820) % 20, sData);
            oServer.Start();
            Settings.GetInstance().LoadOnlineSettings(sEmail, sPassword, sGUID, "rita-pc");
            Settings.GetInstance()._OnlineSettings.ServerURL = oServer.sUrl;
            Settings.GetInstance()._OnlineSettings.EncryptionPassword = sEncryption;
        }

        public void Dispose()
        {
            oServer.Stop();
            Settings.GetInstance()._OnlineSettings.ServerURL = sOldServerURL;
            Settings.GetInstance()._OnlineSettings.EncryptionPassword = sOldEncryption;
            Directory.Delete(sFolder, true);
            string sJob = Settings.GetInstance()._DalvoniaPaths.CSRestoreJobPath;
            if (Directory.Exists(sJob))
            {
                Directory.Delete(sJob, true);
            }
        }

        #region Helpers

        /// <summary>
        /// Uploads random bytes as sOnlinePath through XSPManager, with the flags given
        /// (2 compressed, 4 encrypted) and a modification date (FILETIME).
        /// </summary>
        private void vUpload(string sOnlinePath, int nSize, uint nFlags, DateTime dtModified)
        {
            byte[] arrBytes = new byte[nSize];
            new Random(sOnlinePath.Length * 31 + nSize).NextBytes(arrBytes);
            vUploadBytes(sOnlinePath, arrBytes, nFlags, dtModified);
        }

        private void vUploadBytes(string sOnlinePath, byte[] arrBytes, uint nFlags, DateTime dtModified)
        {
            vUploadThroughXsp(oServer.sUrl, sEmail, sPassword, sGUID, sFolder, sOnlinePath, arrBytes, nFlags, dtModified, (nFlags & 4) != 0 ? sEncryption : null);
            dicUploaded[sOnlinePath] = arrBytes;
        }

        private static MachineInfo oMachine()
        {
            return new MachineInfo { AccountEmail = sEmail, AccountPassWord = sPassword, MachineGUID = sGUID };
        }

        private RestoreWorkers oNewWorker(string sAlternate, RestoreOptions.ReplaceOptions enumReplace)
        {
            RestoreWorkers oWorker = new RestoreWorkers();
            oWorker.Options.RL = RestoreOptions.RestoreLocation.Alternate;
            oWorker.Options.sAlternativeLocation = sAlternate;
            oWorker.Options.sCurrentViewParentPath = "/home/rita";
            oWorker.Options.RO = enumReplace;
            oWorker.Options.sDownloadCacheFolder = PathHelper.AddBS(Path.Combine(sFolder, "cache"));
            Directory.CreateDirectory(oWorker.Options.sDownloadCacheFolder);
            oWorker.SetMachineInfo(oMachine());
            return oWorker;
        }

        private static DalvoniaErrorCodes enumPopulate(RestoreWorkers oWorker, Dictionary<string, bool> dicPaths, ListFilesForDownload oList = null)
        {
            return enumListForRestore(oWorker, oMachine(), dicPaths, oList);
        }

        private static Dictionary<string, RestoreErrors> dicRestore(RestoreWorkers oWorker)
        {
            return dicRestoreAsTheFeeder(oWorker, oMachine());
        }

        private void vAssertRestored(string sAlternate, string sOnlinePath, string sRelative)
        {
            Assert.Equal(dicUploaded[sOnlinePath], File.ReadAllBytes(Path.Combine(sAlternate, sRelative)));
        }

        #endregion

        [Fact]
        public void UploadedFilesAreListedAndRestoredToAnotherFolder()
        {
            DateTime dtModified = new DateTime(2026, 3, 1, 10, 0, 0);
            vUpload("/home/rita/docs/plain.txt", 3000, 0, dtModified);
            vUpload("/home/rita/docs/sub/zipped.bin", 70000, 0x2, dtModified);
            vUpload("/home/rita/docs/secret.bin", 5000, 0x6, dtModified);
            vUpload("/home/rita/music/song.mp3", 100, 0, dtModified);

            GetFilesAndFolders.UserInfo oUser = new GetFilesAndFolders.UserInfo { UserName = sEmail, Password = sPassword };
            BrowserManage oBrowser = new BrowserManage();
            List<MachineItem> lstMachines = null;
            ArrayList lstEntries = null;
            oBrowser.eventListMachineComplete += m => lstMachines = m;
            oBrowser.eventListFilesComplete += (files, path, cold) => lstEntries = files;
            oBrowser.GetMachinesList(oUser);
            Assert.Equal(new[] { sGUID }, lstMachines.Select(m => m.MachineGUID));
            Assert.Equal("rita-pc", lstMachines[0].MachineName);
            oUser.GUID = sGUID;
            oBrowser.GetFilesToView(oUser, "/home/rita", false);
            Assert.Equal(new[] { "/home/rita/docs", "/home/rita/music" }, lstEntries.Cast<Files>().Select(f => f.FilePath));
            Assert.False(lstEntries.Cast<Files>().Any(f => f.IsFile));

            string sAlternate = Path.Combine(sFolder, "restored");
            RestoreWorkers oWorker = oNewWorker(sAlternate, RestoreOptions.ReplaceOptions.NEW_ONLY);
            Assert.Equal(DalvoniaErrorCodes.Success, enumPopulate(oWorker, new Dictionary<string, bool> { { "/home/rita/docs", true } }));
            Assert.Equal(3, oWorker.GetRestoreListSize());
            Assert.Equal(78000UL, oWorker.nTotalCopySize);

            Dictionary<string, RestoreErrors> dicResults = dicRestore(oWorker);
            Assert.All(dicResults.Values, e => Assert.Equal(RestoreErrors.Success, e));
            vAssertRestored(sAlternate, "/home/rita/docs/plain.txt", "docs/plain.txt");
            vAssertRestored(sAlternate, "/home/rita/docs/sub/zipped.bin", "docs/sub/zipped.bin");
            vAssertRestored(sAlternate, "/home/rita/docs/secret.bin", "docs/secret.bin");
            Assert.False(File.Exists(Path.Combine(sAlternate, "music/song.mp3")));
            Assert.Equal(dtModified, File.GetLastWriteTime(Path.Combine(sAlternate, "docs/plain.txt")));
            Assert.Empty(Directory.GetFiles(oWorker.Options.sDownloadCacheFolder));
            oWorker.ClearWorker();

            DalvoniaErrorCodes? enumReported = null;
            StatusReportOnlineHandler oStatus = new StatusReportOnlineHandler(Settings.GetInstance());
            oStatus.eventStatusReportComplete += code => enumReported = code;
            oStatus.SetStatus(new StatusReport { Type = StatusReport.ReportType.STATUS_RESTORE_SUCC, ReportDateUTC = DateTime.UtcNow, JobRunCount = 3, JobRunSize = 78000 });
            oStatus.vSendOnlineHandlerRequest(oMachine());
            Assert.Equal(DalvoniaErrorCodes.Success, enumReported);
        }

        [Fact]
        public void ChosenVersionOfAFileIsRestored()
        {
            vUpload("/home/rita/docs/draft.txt", 800, 0, new DateTime(2026, 3, 1));
            byte[] arrFirst = dicUploaded["/home/rita/docs/draft.txt"];
            vUpload("/home/rita/docs/draft.txt", 900, 0x2, new DateTime(2026, 3, 5));
            GetFilesAndFolders.UserInfo oUser = new GetFilesAndFolders.UserInfo { UserName = sEmail, Password = sPassword, GUID = sGUID };
            DalvoniaErrorCodes enumCode;
            List<QuavaNix.Restore.ViewInfo> lstVersions = new BrowserManage().GetFileVersions(oUser, "/home/rita/docs/draft.txt", false, out enumCode);
            Assert.Equal(new[] { 2, 1 }, lstVersions.Select(v => v.OriginalVnum));
            Assert.Equal(new ulong[] { 900, 800 }, lstVersions.Select(v => v.FileSize));

            string sAlternate = Path.Combine(sFolder, "restored");
            RestoreWorkers oWorker = oNewWorker(sAlternate, RestoreOptions.ReplaceOptions.REPLACE_ALL);
            oWorker.IsVersionRestore = true;
            oWorker.FileVersion = lstVersions[1].OriginalVnum;
            Assert.Equal(DalvoniaErrorCodes.Success, enumPopulate(oWorker, new Dictionary<string, bool> { { "/home/rita/docs/draft.txt", false } }));
            Assert.Equal(RestoreErrors.Success, dicRestore(oWorker)["/home/rita/docs/draft.txt"]);
            Assert.Equal(arrFirst, File.ReadAllBytes(Path.Combine(sAlternate, "docs", "draft.txt")));
            oWorker.ClearWorker();
        }

        [Fact]
        public void DateRangeAndReplaceOptionDecideWhatIsWritten()
        {
            vUpload("/home/rita/docs/january.txt", 1000, 0, new DateTime(2026, 1, 10));
            vUpload("/home/rita/docs/march.txt", 2000, 0x2, new DateTime(2026, 3, 10));
            string sAlternate = Path.Combine(sFolder, "restored");
            string sMarch = Path.Combine(sAlternate, "docs", "march.txt");
            Dictionary<string, bool> dicDocs = new Dictionary<string, bool> { { "/home/rita/docs", true } };

            // Only files modified within the range are listed.
            RestoreWorkers oWorker = oNewWorker(sAlternate, RestoreOptions.ReplaceOptions.REPLACE_ALL);
            oWorker.EnableDateRange = true;
            oWorker.DateRangeStart = new DateTime(2026, 3, 1);
            oWorker.DateRangeEnd = new DateTime(2026, 4, 1);
            Assert.Equal(DalvoniaErrorCodes.Success, enumPopulate(oWorker, dicDocs));
            Assert.Equal(new[] { "/home/rita/docs/march.txt" }, oWorker.GetRestoreListKeys().Select(k => oWorker.GetItemInRestoreListByID(k).FilePath));
            Assert.Equal(2000UL, oWorker.nTotalCopySize);

            // A file at the destination: kept or replaced as the option says.
            byte[] arrLocal = { 1, 2, 3 };
            Action<RestoreOptions.ReplaceOptions, DateTime, bool> vCase = (enumReplace, dtLocal, bReplaced) =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sMarch));
                File.WriteAllBytes(sMarch, arrLocal);
                File.SetLastWriteTime(sMarch, dtLocal);
                RestoreWorkers oCase = oNewWorker(sAlternate, enumReplace);
                Assert.Equal(DalvoniaErrorCodes.Success, enumPopulate(oCase, dicDocs));
                Dictionary<string, RestoreErrors> dicResults = dicRestore(oCase);
                Assert.Equal(bReplaced ? RestoreErrors.Success : RestoreErrors.SuccessSkip, dicResults["/home/rita/docs/march.txt"]);
                Assert.Equal(bReplaced ? dicUploaded["/home/rita/docs/march.txt"] : arrLocal, File.ReadAllBytes(sMarch));
                oCase.ClearWorker();
            };
            vCase(RestoreOptions.ReplaceOptions.DONT_REPLACE, new DateTime(2026, 2, 1), false);
            vCase(RestoreOptions.ReplaceOptions.NEW_ONLY, new DateTime(2026, 5, 1), false);
            vCase(RestoreOptions.ReplaceOptions.NEW_ONLY, new DateTime(2026, 2, 1), true);
            vCase(RestoreOptions.ReplaceOptions.REPLACE_ALL, new DateTime(2026, 5, 1), true);
            Assert.Equal(new DateTime(2026, 3, 10), File.GetLastWriteTime(sMarch));
        }

        [Fact]
        public void WrongEncryptionPasswordEndsTheFileAsCorrupted()
        {
            vUpload("/home/rita/docs/secret.bin", 4000, 0x6, new DateTime(2026, 3, 1));
            string sAlternate = Path.Combine(sFolder, "restored");
            RestoreWorkers oWorker = oNewWorker(sAlternate, RestoreOptions.ReplaceOptions.REPLACE_ALL);
            oWorker.IsCustomEncrypted = true;
            oWorker.EncryptionPassword = "not Rita's key";
            Assert.Equal(DalvoniaErrorCodes.Success, enumPopulate(oWorker, new Dictionary<string, bool> { { "/home/rita/docs/secret.bin", false } }));
            bool? bSuccess = null;
            oWorker.eventWorkerCopyComplete += (id, ok, err) => bSuccess = ok;

            Dictionary<string, RestoreErrors> dicResults = dicRestore(oWorker);
            Assert.Equal(RestoreErrors.FileCorrupted, dicResults["/home/rita/docs/secret.bin"]);
            Assert.False(bSuccess);
            Assert.False(Directory.Exists(Path.Combine(sAlternate, "docs")) && Directory.GetFiles(Path.Combine(sAlternate, "docs")).Length > 0);
            oWorker.ClearWorker();
        }

        [Fact]
        public void ListingEndsInItsEventsOnBadInputAndRetries()
        {
            vUpload("/home/rita/docs/a.txt", 1000, 0, new DateTime(2026, 3, 1));
            vUpload("/home/rita/docs/b.txt", 500, 0, new DateTime(2026, 3, 1));
            string sAlternate = Path.Combine(sFolder, "restored");
            RestoreWorkers oWorker = oNewWorker(sAlternate, RestoreOptions.ReplaceOptions.REPLACE_ALL);
            Dictionary<string, bool> dicDocs = new Dictionary<string, bool> { { "/home/rita/docs", true } };
            Dictionary<string, bool> dicFile = new Dictionary<string, bool> { { "/home/rita/docs/a.txt", false } };

            // One lister throughout, with pages of one file.
            ListFilesForDownload oList = new ListFilesForDownload();
            typeof(ListFilesForDownload).GetField("_Limit", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(oList, 1L);

            // Nothing selected: the error event, not a wait without end.
            Assert.Equal(DalvoniaErrorCodes.InvalidArguments, enumPopulate(oWorker, new Dictionary<string, bool>(), oList));

            // Neither that failure nor an abort carries over to the next listing.
            Assert.Equal(DalvoniaErrorCodes.Success, enumPopulate(oWorker, dicFile, oList));
            oList.AbortPopulation();

            // Another attempt on the same worker (totals reset as PopulateFiles does) counts
            // every file again.
            Assert.Equal(DalvoniaErrorCodes.Success, enumPopulate(oWorker, dicDocs, oList));
            oWorker.nTotalCopySize = 0;
            oWorker.nTotalDownloadSize = 0;
            Assert.Equal(DalvoniaErrorCodes.Success, enumPopulate(oWorker, dicDocs, oList));
            Assert.Equal(1500UL, oWorker.nTotalCopySize);
            Assert.Equal(2, oWorker.GetRestoreListSize());

            // Each reply is handled once: a progress for the file and one for its page.
            int nProgress = 0;
            oList.eventDownloadListFilesProgress += n => nProgress++;
            Assert.Equal(DalvoniaErrorCodes.Success, enumPopulate(oWorker, dicFile, oList));
            Assert.Equal(2, nProgress);

        }

        [Fact]
        public void ColdStorageJobIsKeptOnDiskAndResumes()
        {
            vUpload("/home/rita/archive/old.bin", 6000, 0x40000, new DateTime(2025, 6, 1));
            GetFilesAndFolders.UserInfo oUser = new GetFilesAndFolders.UserInfo { UserName = sEmail, Password = sPassword, GUID = sGUID };
            BrowserManage oBrowser = new BrowserManage();
            ArrayList lstEntries = null;
            oBrowser.eventListFilesComplete += (files, path, cold) => lstEntries = files;
            oBrowser.GetFilesToView(oUser, "", false);
            Files oCold = lstEntries.Cast<Files>().Single();
            Assert.True(oCold.IsColdStorage && !oCold.IsFile);
            oBrowser.GetFilesToView(oUser, oCold.FilePath, true);
            string sColdFolder = lstEntries.Cast<Files>().Single().FilePath;
            Dictionary<string, bool> dicCold = new Dictionary<string, bool> { { sColdFolder, true } };

            string sAlternate = Path.Combine(sFolder, "restored");
            RestoreWorkers oFirst = oNewWorker(sAlternate, RestoreOptions.ReplaceOptions.REPLACE_ALL);
            oFirst.bIsColdStorageRestore = true;
            Assert.Equal(DalvoniaErrorCodes.Success, enumPopulate(oFirst, dicCold));
            Assert.Equal("1", oFirst.sColdStorageJobID);

            // A second job while the first is open: refused, unless asked to drop the earlier one.
            RestoreWorkers oSecond = oNewWorker(sAlternate, RestoreOptions.ReplaceOptions.REPLACE_ALL);
            oSecond.bIsColdStorageRestore = true;
            Assert.True(oSecond.InitCSRestoreJob(true));
            Assert.True(oSecond.InitCSRestoreDBForWriting());
            Assert.Equal(DalvoniaErrorCodes.HasRestoreJobsBefore, enumPopulate(oSecond, dicCold));
            Assert.Equal(DalvoniaErrorCodes.Success, enumPopulate(oSecond, dicCold, new ListFilesForDownload { ForceResetCSJobs = true }));
            Assert.Equal("2", oSecond.sColdStorageJobID);
            oSecond.CreateCSRestoreJobXml();
            oSecond.ClearWorker();

            // The job comes back from CSRestore.db and RestoreInfo.xml, and is restored when the
            // service has the files ready.
            RestoreWorkers oResumed = new RestoreWorkers();
            Assert.True(oResumed.LoadCSReastoreInfoFromXml());
            Assert.True(oResumed.InitCSRestoreJob(false));
            Assert.True(oResumed.ReadFileInfoFromDB() && oResumed.ReadDeltaItemsFromDB() && oResumed.ReadChunksItemsFromDB() && oResumed.ReadFinishedItemsFromDB() && oResumed.ReadLastReadyItems());
            Assert.Equal("2", oResumed.sColdStorageJobID);
            Assert.Equal(sEmail, oResumed.GetMachineInfo().AccountEmail);
            Assert.Equal(1, oResumed.GetRestoreListSize());
            Assert.Equal(6000UL, oResumed.nTotalCopySize);

            ColdStorageListCompleteHandler oReady = new ColdStorageListCompleteHandler();
            oReady.SetSettings(Settings.GetInstance());
            oReady.SetWorker(oResumed);
            oReady.vSendOnlineHandlerRequest(oResumed.GetMachineInfo());
            Assert.Equal(DalvoniaErrorCodes.Success, oReady.GetLastError());
            Assert.Equal(oResumed.GetRestoreListKeys(), oReady.GetSuccessKeys());
            Assert.All(dicRestore(oResumed).Values, e => Assert.Equal(RestoreErrors.Success, e));
            vAssertRestored(sAlternate, "/home/rita/archive/old.bin", "archive/old.bin");

            oReady.SetLastReceivedIDs(oReady.GetLastCSIDs());
            oReady.vSendOnlineHandlerRequest(oResumed.GetMachineInfo());
            Assert.Empty(oReady.GetSuccessKeys());
            Assert.False(oReady.IsThereMore());
            oResumed.ClearWorker();
        }

        [Fact]
        public void BlockLevelFileIsRebuiltFromItsSourceAndDelta()
        {
            byte[] arrBase = new byte[30000];
            new Random(7).NextBytes(arrBase);
            byte[] arrNew = (byte[])arrBase.Clone();
            for (int i = 10000; i < 10500; i++)
            {
                arrNew[i] = (byte)(i % 251);
            }
            string sBase = Path.Combine(sFolder, "base.db");
            string sNew = Path.Combine(sFolder, "new.db");
            string sDelta = Path.Combine(sFolder, "delta.xd3");
            File.WriteAllBytes(sBase, arrBase);
            File.WriteAllBytes(sNew, arrNew);
            System.Diagnostics.Process oXdelta = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdelta3", "-e -s \"" + sBase + "\" \"" + sNew + "\" \"" + sDelta + "\"") { UseShellExecute = false });
            oXdelta.WaitForExit();
            Assert.Equal(0, oXdelta.ExitCode);

            vUploadBytes("/home/rita/docs/mail.db", arrBase, 0x400, new DateTime(2026, 3, 1));
            vUploadBytes("/home/rita/docs/mail.db", File.ReadAllBytes(sDelta), 0x40, new DateTime(2026, 3, 2));

            string sAlternate = Path.Combine(sFolder, "restored");
            RestoreWorkers oWorker = oNewWorker(sAlternate, RestoreOptions.ReplaceOptions.REPLACE_ALL);
            Assert.Equal(DalvoniaErrorCodes.Success, enumPopulate(oWorker, new Dictionary<string, bool> { { "/home/rita/docs", true } }));
            Assert.Equal(2, oWorker.GetRestoreListSize());
            Assert.Equal(1, oWorker.GetDeltaListSize());

            Assert.Equal(RestoreErrors.Success, dicRestore(oWorker)["/home/rita/docs/mail.db"]);
            Assert.Equal(arrNew, File.ReadAllBytes(Path.Combine(sAlternate, "docs", "mail.db")));
            Assert.Equal(new DateTime(2026, 3, 2), File.GetLastWriteTime(Path.Combine(sAlternate, "docs", "mail.db")));
            oWorker.ClearWorker();

            // A chosen version of it comes with its source and is rebuilt the same way.
            string sVersionFolder = Path.Combine(sFolder, "version");
            RestoreWorkers oVersion = oNewWorker(sVersionFolder, RestoreOptions.ReplaceOptions.REPLACE_ALL);
            oVersion.IsVersionRestore = true;
            oVersion.FileVersion = 2;
            Assert.Equal(DalvoniaErrorCodes.Success, enumPopulate(oVersion, new Dictionary<string, bool> { { "/home/rita/docs/mail.db", false } }));
            Assert.Equal(RestoreErrors.Success, dicRestore(oVersion)["/home/rita/docs/mail.db"]);
            Assert.Equal(arrNew, File.ReadAllBytes(Path.Combine(sVersionFolder, "docs", "mail.db")));
            oVersion.ClearWorker();
        }
    }
}
