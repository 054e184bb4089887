using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Dalvonia.CommonTypes;
using LanreNor;
using OnlineServer;
using QuavaNix.BrowserManage;
using Timeline.Online;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The backup agent's jobs (block-level deltas, hybrid copies, deletions and
    /// renames, thumbnails, pause and status) through BackupAgent and BackupManager, against the
    /// service stand-in in this process; what went up is read back with the restore engine.
    /// </summary>
    public class BackupJobsTests : TestBase, IDisposable
    {
        private const string sEmail = "bea@example.com";
        private const string sPassword = "pw-bea";
        private const string sGUID = "bea-pc-guid";
        private static int nNextPort = 8880;

        private readonly string sFolder = sNewTempFolder();
        private readonly string sSource;
        private readonly string sOldSettingsPath = Settings.sSettingsFilePath;
        private readonly Server oServer;
        private readonly Account oAccount;
        private BackupAgent oAgent;

        public BackupJobsTests()
        {
            string sData = Path.Combine(sFolder, "server");
            Directory.CreateDirectory(sData);
            File.WriteAllText(Path.Combine(sData, "accounts.txt"), sEmail + " " + sPassword + "\n");
            oServer = new Server(8880 + (nNextPort++ - 8880) % 20, sData);
            oServer.Start();
            oAccount = oServer.oStore.Authenticate(sEmail, sPassword);
            sSource = Path.Combine(sFolder, "home", "bea", "docs");
            Directory.CreateDirectory(sSource);
        }

        public void Dispose()
        {
            if (oAgent != null)
            {
                oAgent.vStop();
            }
            if (CoreStaticMembers.oVersioningManager != null)
            {
                CoreStaticMembers.oVersioningManager.vTerminateDBVersioningManager();
                CoreStaticMembers.oVersioningManager = null;
            }
            oServer.Stop();
            Settings.sSettingsFilePath = sOldSettingsPath;
            CoreStaticMembers.oSettings = Settings.CreateNewInstance();
            Directory.Delete(sFolder, true);
        }

        #region Helpers

        /// <summary>
        /// Settings of the agent under test: its data folder in the temp folder, the stand-in's
        /// URL, and the Configurations keys given; the account and the data selection (sSource).
        /// </summary>
        private void vSettings(string sConfigurations)
        {
            string sData = Path.Combine(sFolder, "data");
            Directory.CreateDirectory(sData);
            string sSettings = Path.Combine(sFolder, "Dalvonia.settings.xml");
            File.WriteAllText(sSettings, "<Settings><AppConfig><DataFolder>" + sData + "</DataFolder><MaxCacheCount>10000</MaxCacheCount><ArchiveUploadCheckMins>60</ArchiveUploadCheckMins><ArchiveSpanInDays>7</ArchiveSpanInDays></AppConfig>"
                + "<Online><ServerURL>" + oServer.sUrl + "</ServerURL></Online><Branding><ProductName>Dalvonia</ProductName></Branding>"
                + "<Configurations><EnableStream>1</EnableStream><AllowHiddenFiles>1</AllowHiddenFiles><BackupIntervalMinutes>600</BackupIntervalMinutes>" + sConfigurations + "</Configurations>"
                + "<Hybrid><MinFileSizeCheck>0</MinFileSizeCheck><MinSizeCheckSecs>0</MinSizeCheckSecs><MinimumHoursBetweenPurges>0</MinimumHoursBetweenPurges><MinimumSizeToPurgeGB>0</MinimumSizeToPurgeGB></Hybrid></Settings>");
            Settings.sSettingsFilePath = sSettings;
            CoreStaticMembers.oSettings = Settings.CreateNewInstance();
            File.WriteAllText(Path.Combine(sData, "MachineInfo.xml"), "<MachineInfo><AccountEmail>" + sEmail + "</AccountEmail><AccountPassWord>" + sPassword
                + "</AccountPassWord><MachineGUID>" + sGUID + "</MachineGUID><MachineName>bea-pc</MachineName></MachineInfo>");
            File.WriteAllText(Path.Combine(sData, "Data.xml"), "<Data><Item type=\"1\" path=\"" + sSource + "\"/></Data>");
        }

        private void vStartAgent()
        {
            oAgent = new BackupAgent();
            // Without the test's synchronization context: xunit would wait for the manager's
            // BackgroundWorker, which runs until the agent stops.
            SynchronizationContext oContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                Assert.True(oAgent.bStart());
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(oContext);
            }
        }

        /// <summary>
        /// Waits (up to 5 minutes, for a loaded machine) until bDone holds.
        /// </summary>
        private static void vWaitFor(Func<bool> bDone, string sWhat)
        {
            for (int i = 0; i < 3000 && !bDone(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(bDone(), sWhat);
        }

        private List<StoredFile> lstVersions(string sPath)
        {
            return oServer.oStore.GetVersions(oAccount, sGUID, sPath);
        }

        /// <summary>
        /// Whether the agent's versioning records hold the file.
        /// </summary>
        private static bool bRecorded(string sPath)
        {
            lock (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
            {
                return CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(HashGenerator.sComputeHashForString(sPath));
            }
        }

        private static string sMd5(byte[] arrBytes)
        {
            using (System.Security.Cryptography.MD5 oMd5 = System.Security.Cryptography.MD5.Create())
            {
                return BitConverter.ToString(oMd5.ComputeHash(arrBytes));
            }
        }

        private static MachineInfo oMachine()
        {
            return new MachineInfo { AccountEmail = sEmail, AccountPassWord = sPassword, MachineGUID = sGUID };
        }

        /// <summary>
        /// The restore engine lists what the stand-in holds under sSource and restores it to
        /// sAlternate (the files under "docs"), as the wizard's feeder does: a file with a hybrid
        /// copy is copied from the copy (when bHybrid), the others downloaded; a block-level file
        /// is rebuilt from its source and delta. Returns each file's result.
        /// </summary>
        private Dictionary<string, RestoreErrors> dicRestore(string sAlternate, bool bHybrid, List<string> lstFromHybrid = null)
        {
            RestoreWorkers oWorker = new RestoreWorkers();
            oWorker.Options.RL = RestoreOptions.RestoreLocation.Alternate;
            oWorker.Options.sAlternativeLocation = sAlternate;
            oWorker.Options.sCurrentViewParentPath = VerifyRestoreRequirements.sServicePath(Path.GetDirectoryName(sSource));
            oWorker.Options.RO = RestoreOptions.ReplaceOptions.REPLACE_ALL;
            oWorker.Options.sDownloadCacheFolder = PathHelper.AddBS(Path.Combine(sFolder, "restorecache"));
            Directory.CreateDirectory(oWorker.Options.sDownloadCacheFolder);
            oWorker.SetMachineInfo(oMachine());
            Assert.Equal(DalvoniaErrorCodes.Success, enumListForRestore(oWorker, oMachine(), new Dictionary<string, bool> { { VerifyRestoreRequirements.sServicePath(sSource), true } }));

            Dictionary<string, RestoreErrors> dicResults = dicRestoreAsTheFeeder(oWorker, oMachine(), bHybrid, lstFromHybrid);
            Assert.DoesNotContain(RestoreErrors.SuccessSkip, dicResults.Values);
            oWorker.ClearWorker();
            return dicResults;
        }

        #endregion

        #region Block level

        /// <summary>
        /// xdelta3 against the kept base copy, or (RsyncBlockLevelExts) rdiff against the kept
        /// signature: either way the second version is a delta the restore engine rebuilds, from
        /// the hybrid copies of both versions when they are kept.
        /// </summary>
        [Theory]
        [InlineData(".db", false, false)]
        [InlineData(".pst", true, false)]
        [InlineData(".db", false, true)]
        public void ALargeFileChangedBetweenPassesGoesUpAsADelta(string sExtension, bool bRsync, bool bHybrid)
        {
            string sHybrid = Path.Combine(sFolder, "hybrid");
            vSettings("<ForcedBlockLevelExts>.db;.pst</ForcedBlockLevelExts><RsyncBlockLevelExts>.pst</RsyncBlockLevelExts>"
                + (bHybrid ? "<EnbaleHybridBackup>1</EnbaleHybridBackup><HybridBackupFolder>" + sHybrid + "</HybridBackupFolder>" : ""));
            string sFile = Path.Combine(sSource, "mail" + sExtension);
            byte[] arrFirst = new byte[6 * 1024 * 1024];
            new Random(3).NextBytes(arrFirst);
            File.WriteAllBytes(sFile, arrFirst);
            vStartAgent();
            vWaitFor(() => lstVersions(sFile).Count == 1, "the first pass sent the file");
            // The agent has taken the upload in (list and records) before the file changes.
            vWaitFor(() => bRecorded(sFile), "the first version was recorded");
            // A hybrid copy is dated as its file once made (the file is no longer read then).
            string sCopy = Path.Combine(sHybrid, sFile.TrimStart('/'));
            Func<string, bool> bCopyDone = sPath => Math.Abs((File.GetLastWriteTime(sPath) - File.GetLastWriteTime(sFile)).TotalSeconds) < 1;
            vWaitFor(() => !bHybrid || bCopyDone(sCopy + ".zip"), "the first version's hybrid copy was made");

            byte[] arrSecond = (byte[])arrFirst.Clone();
            for (int i = 100000; i < 120000; i++)
            {
                arrSecond[i] = (byte)(i % 253);
            }
            File.WriteAllBytes(sFile, arrSecond);
            File.SetLastWriteTimeUtc(sFile, DateTime.UtcNow.AddMinutes(1));
            oAgent.vRunPass();
            vWaitFor(() => lstVersions(sFile).Count == 2, "the second pass sent the delta");
            List<StoredFile> lstAll = lstVersions(sFile);
            uint nRsync = bRsync ? 0x800000u : 0;
            Assert.Equal(new uint[] { 0x440 | nRsync, 0x40 | nRsync }, lstAll.Select(f => f.nFlags & 0x800440).ToArray());
            Assert.True(lstAll[1].lCompressedSize < arrSecond.Length / 10, "a delta, not the file");

            vWaitFor(() => !bHybrid || bCopyDone(sCopy + ".zxd.zip"), "the delta's hybrid copy was made");

            string sAlternate = Path.Combine(sFolder, "restored");
            List<string> lstFromHybrid = new List<string>();
            Assert.Equal(RestoreErrors.Success, dicRestore(sAlternate, bHybrid, lstFromHybrid)[VerifyRestoreRequirements.sServicePath(sFile)]);
            Assert.Equal(bHybrid ? 2 : 0, lstFromHybrid.Count);
            Assert.Equal(sMd5(arrSecond), sMd5(File.ReadAllBytes(Path.Combine(sAlternate, "docs", "mail" + sExtension))));
        }

        #endregion

        #region Deletions and renames

        [Fact]
        public void AfterAScanDeletedFilesArePurgedAndMovedFilesMovedOnTheService()
        {
            vSettings("");
            string sGone = Path.Combine(sSource, "gone.txt");
            string sOld = Path.Combine(sSource, "moved.txt");
            string sNew = Path.Combine(sSource, "sub", "moved.txt");
            File.WriteAllText(sGone, "to be deleted");
            File.WriteAllText(sOld, "to be moved");
            vStartAgent();
            vWaitFor(() => lstVersions(sGone).Count == 1 && lstVersions(sOld).Count == 1, "both files went up");
            vWaitFor(() => bRecorded(sGone) && bRecorded(sOld), "both versions were recorded");

            File.Delete(sGone);
            Directory.CreateDirectory(Path.GetDirectoryName(sNew));
            File.Move(sOld, sNew);
            oAgent.vRunPass();
            vWaitFor(() => lstVersions(sGone).Last().bDeleted, "the deleted file was purged");
            vWaitFor(() => lstVersions(sNew).Count == 1 && lstVersions(sOld).Count == 0, "the moved file was moved");
        }

        [Fact]
        public void AFolderMovedBetweenPassesHasItsFilesMovedOnTheService()
        {
            vSettings("");
            string sOld = Path.Combine(sSource, "fold");
            string sNew = Path.Combine(sSource, "fold_moved");
            Directory.CreateDirectory(sOld);
            File.WriteAllText(Path.Combine(sOld, "f1.txt"), "one");
            File.WriteAllText(Path.Combine(sOld, "f2.txt"), "two");
            vStartAgent();
            vWaitFor(() => bRecorded(Path.Combine(sOld, "f1.txt")) && bRecorded(Path.Combine(sOld, "f2.txt")), "both files went up");

            System.Diagnostics.Process.Start("mv", sOld + " " + sNew).WaitForExit();
            oAgent.vRunPass();
            vWaitFor(() => new[] { "f1.txt", "f2.txt" }.All(f => lstVersions(Path.Combine(sNew, f)).Count == 1 && lstVersions(Path.Combine(sOld, f)).Count == 0), "the files are under the new folder only");
        }

        [Fact]
        public void TheWatcherSendsRenamesAndDeletionsBetweenPasses()
        {
            vSettings("<EnableWatcher>1</EnableWatcher>");
            string sGone = Path.Combine(sSource, "gone.txt");
            string sOld = Path.Combine(sSource, "old.txt");
            string sNew = Path.Combine(sSource, "new.txt");
            // A folder moved out of the selection, and a sibling whose name starts with its name.
            string sMovedOut = Path.Combine(sSource, "gone", "g1.txt");
            string sSibling = Path.Combine(sSource, "gone2", "h1.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(sMovedOut));
            Directory.CreateDirectory(Path.GetDirectoryName(sSibling));
            File.WriteAllText(sGone, "to be deleted");
            File.WriteAllText(sOld, "to be renamed");
            File.WriteAllText(sMovedOut, "moved out");
            File.WriteAllText(sSibling, "stays");
            vStartAgent();
            vWaitFor(() => new[] { sGone, sOld, sMovedOut, sSibling }.All(f => lstVersions(f).Count == 1 && bRecorded(f)), "the files went up and were recorded");

            // Mono's watcher tells a move out of the tree when the next change comes: the deletion.
            System.Diagnostics.Process.Start("mv", Path.GetDirectoryName(sMovedOut) + " " + Path.Combine(sFolder, "elsewhere")).WaitForExit();
            Thread.Sleep(1000);
            File.Delete(sGone);
            vWaitFor(() => lstVersions(sGone).Last().bDeleted, "the deleted file was purged");
            vWaitFor(() => !bRecorded(sMovedOut) && lstVersions(sMovedOut).Last().bDeleted, "the moved out folder's file was purged");
            Assert.True(bRecorded(sSibling));
            Assert.False(lstVersions(sSibling).Last().bDeleted);
            // A rename as a file manager makes it (rename(2)); Mono's File.Move links and unlinks.
            System.Diagnostics.Process.Start("mv", sOld + " " + sNew).WaitForExit();
            vWaitFor(() => lstVersions(sNew).Count == 1 && lstVersions(sOld).Count == 0, "the renamed file was renamed");
        }

        [Fact]
        public void ARestartedWatcherHoldsEachHandlerOnce()
        {
            vSettings("<EnableWatcher>1</EnableWatcher>");
            vStartAgent();
            oAgent.oBackupManager.RestartWatcher();
            object oWatcher = typeof(Dalvonia.BackupManager.BackupManager).GetField("oWatcher", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(oAgent.oBackupManager);
            Delegate oHandlers = (Delegate)typeof(DalvoniaWatcher.DalvoniaWatcher).GetField("eventFileDeleted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(oWatcher);
            Assert.Single(oHandlers.GetInvocationList());
        }

        [Fact]
        public void ARemovedFileLeavesTheListTheRecordsAndTheService()
        {
            vSettings("<EnableWatcher>1</EnableWatcher>");
            string sKept = Path.Combine(sSource, "kept.txt");
            string sRemoved = Path.Combine(sSource, "removed.txt");
            File.WriteAllText(sKept, "stays");
            File.WriteAllText(sRemoved, "goes");
            vStartAgent();
            vWaitFor(() => lstVersions(sKept).Count == 1 && lstVersions(sRemoved).Count == 1, "both files went up");

            List<string> lstRemoved = new List<string> { sRemoved };
            oAgent.oBackupManager.vAbrotFile(lstRemoved, true);
            oAgent.oBackupManager.vStartOnlineManagerRemoveThread(lstRemoved);
            vWaitFor(() => lstVersions(sRemoved).Count == 0, "the file was removed from the service");
            Assert.False(bRecorded(sRemoved));
            Assert.True(bRecorded(sKept));
            // Excluded from the watcher: a change to it is no longer backed up.
            File.AppendAllText(sRemoved, " again");
            Thread.Sleep(6000);
            Assert.Empty(lstVersions(sRemoved));
            Assert.Single(lstVersions(sKept));
        }

        [Fact]
        public void FilesDeletedOnTheWebAreQueuedAsExcluded()
        {
            vSettings("");
            string sWebDeleted = Path.Combine(sSource, "web.txt");
            File.WriteAllText(sWebDeleted, "deleted on the web");
            vStartAgent();
            List<List<string>> lstReceived = new List<List<string>>();
            oAgent.oBackupManager.WebDeletedfilesRecievedEvent += lst => { lock (lstReceived) lstReceived.Add(lst); };
            vWaitFor(() => lstVersions(sWebDeleted).Count == 1, "the file went up");
            // The web site deletes it: the newest version gets flag 0x20.
            lock (oServer.oStore.oLock)
            {
                List<StoredFile> lstAll = oServer.oStore.GetAllVersions(oAccount, sGUID);
                lstAll.Single(f => f.sPath == sWebDeleted).nFlags |= 0x20;
                oServer.oStore.SaveAllVersions(oAccount, sGUID, lstAll);
            }

            // The next de-duplication check (any file) brings the news.
            File.WriteAllText(Path.Combine(sSource, "other.txt"), "another file");
            oAgent.vRunPass();
            vWaitFor(() => { lock (lstReceived) return lstReceived.Count == 1; }, "the web deletion was received");
            Assert.Equal(new[] { sWebDeleted }, lstReceived[0]);
            foreach (string sQueue in new[] { "Queue.xml", "QueueGUI.xml" })
            {
                System.Xml.XmlDocument xQueue = new System.Xml.XmlDocument();
                xQueue.Load(Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, sQueue));
                System.Xml.XmlElement xItem = (System.Xml.XmlElement)xQueue.SelectSingleNode("Data/Item");
                Assert.Equal(sWebDeleted, xItem.GetAttribute("path"));
                Assert.Equal("1", xItem.GetAttribute("exclude"));
            }
        }

        #endregion

        #region Thumbnails

        [Fact]
        public void APicturesThumbnailsGoUpWithIt()
        {
            vSettings("");
            File.WriteAllText(Path.Combine(sFolder, "data", "Data.xml"), "<Data><Item type=\"1\" path=\"" + sSource + "\"/><Extensions type=\"Photoes\" thumbnail=\"1\">.jpg</Extensions></Data>");
            string sPicture = Path.Combine(sSource, "beach.jpg");
            using (System.Drawing.Bitmap oPicture = new System.Drawing.Bitmap(640, 480))
            {
                using (System.Drawing.Graphics oGraphics = System.Drawing.Graphics.FromImage(oPicture))
                {
                    oGraphics.Clear(System.Drawing.Color.SkyBlue);
                    oGraphics.FillRectangle(System.Drawing.Brushes.SandyBrown, 0, 300, 640, 180);
                }
                oPicture.Save(sPicture, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            vStartAgent();
            vWaitFor(() => lstVersions(sPicture).Count(f => (f.nFlags & 0x300) == 0) == 1, "the picture went up");
            List<StoredFile> lstThumbs = null;
            vWaitFor(() => (lstThumbs = lstVersions(sPicture).Where(f => (f.nFlags & 0x300) != 0).ToList()).Count == 2, "both thumbnails went up with it");
            Assert.Equal(new uint[] { 0x100, 0x200 }, lstThumbs.Select(f => f.nFlags & 0x300).OrderBy(n => n).ToArray());
            foreach (StoredFile oThumb in lstThumbs)
            {
                using (System.Drawing.Image oImage = System.Drawing.Image.FromFile(oServer.oStore.BlobPath(oAccount, sGUID, oThumb)))
                {
                    Assert.True(oImage.Width <= 640 && oImage.Height <= 480);
                }
            }
        }

        #endregion

        #region Pause and status

        [Fact]
        public void PauseHoldsUploadsUntilResumeAndTheStatusAndProgressAreReported()
        {
            vSettings("");
            string sFirst = Path.Combine(sSource, "first.txt");
            string sSecond = Path.Combine(sSource, "second.txt");
            File.WriteAllText(sFirst, "before the pause");
            vStartAgent();
            List<BackupStatus> lstStatus = new List<BackupStatus>();
            List<string> lstProgress = new List<string>();
            oAgent.oBackupManager.BackupManagerSendUIStatusEvent += oStatus => { lock (lstStatus) lstStatus.Add(oStatus); };
            oAgent.oBackupManager.BackupManagerProgressEvent += oInfo => { lock (lstProgress) lstProgress.Add(oInfo.enumProgressState + " " + oInfo.sFullFileName); };
            vWaitFor(() => lstVersions(sFirst).Count == 1, "the first file went up");

            oAgent.oBackupManager.Pause();
            File.WriteAllText(sSecond, "during the pause");
            // The pass's scan waits at the pause like the rest of the manager.
            Thread oPass = new Thread(oAgent.vRunPass);
            oPass.Start();
            Thread.Sleep(4000);
            Assert.Empty(lstVersions(sSecond));

            oAgent.oBackupManager.Resume(false);
            Assert.True(oPass.Join(10000));
            vWaitFor(() => lstVersions(sSecond).Count == 1, "the second file went up after the resume");
            lock (lstStatus)
            {
                Assert.NotEmpty(lstStatus);
                Assert.Contains(lstStatus, s => s.dtiNextBackupRun > DateTime.Now);
            }
            lock (lstProgress)
            {
                Assert.Contains(lstProgress, p => p.EndsWith(sSecond));
            }
        }

        [Fact]
        public void ASoftStopWithCESPutsTheCachedFilesBackInTheList()
        {
            vSettings("");
            vStartAgent();
            vWaitFor(() => oAgent.oBackupManager.bBackupManagerWaiting, "the agent waits for its next pass");
            string sFile = Path.Combine(sSource, "cached.txt");
            File.WriteAllText(sFile, "in the cache");
            Dalvonia.BackupManager.BackupList oList = (Dalvonia.BackupManager.BackupList)typeof(Dalvonia.BackupManager.BackupManager).GetField("m_backupList", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(oAgent.oBackupManager);
            oList.AddEntry(new FileInfo(sFile));
            oList.GetEntry(sFile).enumFileStatus = Dalvonia.BackupManager.BackupItemStatus.Processed;
            string sMetadata = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, "cached.txt.gsxml");
            File.WriteAllText(sMetadata, "<OnlineApi><GSXml><CallbackPath>" + sFile + "</CallbackPath></GSXml></OnlineApi>");

            CoreStaticMembers.oSettings._DalvoniaCESConfig.CESEnabled = true;
            oAgent.oBackupManager.Stop(true);
            Assert.False(File.Exists(sMetadata));
            Assert.Equal(Dalvonia.BackupManager.BackupItemStatus.NotProcessed, oList.GetEntry(sFile).enumFileStatus);
        }

        [Fact]
        public void AStopWhilePausedWithAPassDueEndsTheAgent()
        {
            vSettings("");
            File.WriteAllText(Path.Combine(sSource, "first.txt"), "before the pause");
            vStartAgent();
            vWaitFor(() => lstVersions(Path.Combine(sSource, "first.txt")).Count == 1, "the file went up");

            oAgent.oBackupManager.Pause();
            Thread oPass = new Thread(oAgent.vRunPass);
            oPass.Start();
            Thread.Sleep(1000);
            Thread oStop = new Thread(oAgent.vStop);
            oStop.Start();
            bool bStopped = oStop.Join(60000);
            if (!bStopped)
            {
                oAgent.oBackupManager.Resume(false);
            }
            Assert.True(bStopped, "the stop returned while paused");
            Assert.True(oPass.Join(60000), "the pass ended");
        }

        #endregion

        #region Scan and flags

        [Fact]
        public void AReconnectedDriveHasItsSelectedFoldersSearchedAgain()
        {
            vSettings("");
            string sFirst = Path.Combine(sSource, "first.txt");
            string sLater = Path.Combine(sSource, "later.txt");
            File.WriteAllText(sFirst, "there before");
            vStartAgent();
            vWaitFor(() => lstVersions(sFirst).Count == 1, "the first file went up");
            File.WriteAllText(sLater, "came with the drive");

            // The watcher's drive-connected event, for the drive (root) of the selected folder.
            typeof(Dalvonia.BackupManager.BackupManager).GetMethod("oWatcher_eventDriveConected", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(oAgent.oBackupManager, new object[] { new FolderChangeEvent(new DirectoryInfo(Path.GetPathRoot(sSource)), EventChangeType.CREATED) });
            oAgent.oBackupManager.eventRunBackupNow.Set();
            vWaitFor(() => lstVersions(sLater).Count == 1, "the file found by the new search went up");
        }

        [Fact]
        public void FlagsReadFromANumberKeepTheDeletedAndHybridBits()
        {
            Dalvonia.BackupManager.FileFlags oFlags = new Dalvonia.BackupManager.FileFlags((int)(Dalvonia.BackupManager.FileFlags.FlagsNumbers.Deleted | Dalvonia.BackupManager.FileFlags.FlagsNumbers.HybridEnabled | Dalvonia.BackupManager.FileFlags.FlagsNumbers.Compressed));
            Assert.True(oFlags.IsDeleted);
            Assert.True(oFlags.IsHybrid);
            Assert.True(oFlags.IsCompressed);
            Assert.False(new Dalvonia.BackupManager.FileFlags((int)Dalvonia.BackupManager.FileFlags.FlagsNumbers.Compressed).IsDeleted);
        }

        #endregion

        #region Settings archive

        [Fact]
        public void TheSettingsArchiveGoesUpAndItsDateIsKept()
        {
            vSettings("");
            File.WriteAllText(Path.Combine(sSource, "a.txt"), "a");
            vStartAgent();
            vWaitFor(() => lstVersions(Path.Combine(sSource, "a.txt")).Count == 1, "the file went up");
            DateTime dtiBefore = DateTime.Now;

            new Dalvonia.ContinueBackupManager.BackupDataArchiveManager().ArchiveBackupData();
            string sArchive = Path.Combine(Settings.GetInstance()._DalvoniaPaths.DataFolderPath, "BackupDataArchive.zip");
            StoredFile oStored = lstVersions(sArchive).Single();
            using (Ionic.Zip.ZipFile oZip = Ionic.Zip.ZipFile.Read(sArchive))
            {
                Assert.Contains(oZip.Entries, e => e.FileName == "Data.xml");
                Assert.Contains(oZip.Entries, e => e.FileName == "MachineInfo.xml");
            }
            Assert.Equal(new FileInfo(sArchive).Length, oStored.lSize);
            Settings.GetInstance().LoadArchiveConfig();
            Assert.True(Settings.GetInstance().archiveConfig.lastArchiveUploadDate >= dtiBefore.AddSeconds(-1));
        }

        #endregion

        #region Hybrid

        /// <summary>
        /// Starts the agent with hybrid copies in sHybrid and one file, notes.txt; returns the file
        /// once the hybrid index records its copy (dicCopies).
        /// </summary>
        private string sStartWithAHybridCopy(string sHybrid, out SortedDictionary<DateTime, Dalvonia.HybridBackup.HybridDBManager.HybridFileInfo> dicCopies)
        {
            vSettings("<EnbaleHybridBackup>1</EnbaleHybridBackup><HybridBackupFolder>" + sHybrid + "</HybridBackupFolder>");
            string sFile = Path.Combine(sSource, "notes.txt");
            File.WriteAllText(sFile, "kept here and there");
            // The hybrid index is static, opened by an earlier test on its own (deleted) data folder.
            typeof(BackupManager.BackupManager).GetField("_hybridDB", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            vStartAgent();
            Dalvonia.HybridBackup.HybridDBManager oIndex = new Dalvonia.HybridBackup.HybridDBManager(Settings.GetInstance()._DalvoniaPaths.HybridDBPath);
            SortedDictionary<DateTime, Dalvonia.HybridBackup.HybridDBManager.HybridFileInfo> dicRead = null;
            ulong uTotal;
            vWaitFor(() => oIndex.ReadFileInfo(out dicRead, out uTotal) && dicRead.Count == 1, "the copy was recorded");
            oIndex.DisconnectDB();
            dicCopies = dicRead;
            return sFile;
        }

        [Fact]
        public void AHybridCopyIsKeptInTheHybridFolderAndRestoredFromThere()
        {
            string sHybrid = Path.Combine(sFolder, "hybrid");
            SortedDictionary<DateTime, Dalvonia.HybridBackup.HybridDBManager.HybridFileInfo> dicCopies;
            string sFile = sStartWithAHybridCopy(sHybrid, out dicCopies);
            vWaitFor(() => lstVersions(sFile).Count == 1, "the file went up");
            string sCopy = Path.Combine(sHybrid, sFile.TrimStart('/')) + ".zip";
            vWaitFor(() => File.Exists(sCopy), "the hybrid copy was made");
            // A rooted Linux path maps under the hybrid folder, never onto the file itself.
            Assert.Equal(Path.Combine(sHybrid, sFile.TrimStart('/')), oAgent.oBackupManager.GetHybridPath(sFile, 0));
            Assert.Equal("kept here and there", File.ReadAllText(sFile));
            Assert.Equal(sFile, dicCopies.Values.Single().Path);
            oServer.oStore.SaveAllVersions(oAccount, sGUID, new List<StoredFile>(oServer.oStore.GetAllVersions(oAccount, sGUID).Select(f => { File.Delete(oServer.oStore.BlobPath(oAccount, sGUID, f)); return f; })));

            string sAlternate = Path.Combine(sFolder, "restored");
            List<string> lstFromHybrid = new List<string>();
            Assert.Equal(RestoreErrors.Success, dicRestore(sAlternate, true, lstFromHybrid)[VerifyRestoreRequirements.sServicePath(sFile)]);
            Assert.Equal(new[] { VerifyRestoreRequirements.sServicePath(sFile) }, lstFromHybrid);
            Assert.Equal("kept here and there", File.ReadAllText(Path.Combine(sAlternate, "docs", "notes.txt")));
        }

        /// <summary>
        /// A large file is checked against the hybrid limit each time, a copy that can't be deleted
        /// fails the purge (it doesn't throw out of it), and a short re-index reports its end.
        /// </summary>
        [Fact]
        public void HybridChecksPurgeAndReindexTellWhatTheyDid()
        {
            string sHybrid = Path.Combine(sFolder, "hybrid");
            SortedDictionary<DateTime, Dalvonia.HybridBackup.HybridDBManager.HybridFileInfo> dicCopies;
            string sFile = sStartWithAHybridCopy(sHybrid, out dicCopies);
            string sCopy = Path.Combine(sHybrid, sFile.TrimStart('/')) + ".zip";
            BackupManager.BackupManager oManager = oAgent.oBackupManager;
            BindingFlags nFlags = BindingFlags.NonPublic | BindingFlags.Instance;
            Func<string, object[], object> oCall = (sName, arrArgs) => typeof(BackupManager.BackupManager).GetMethod(sName, nFlags).Invoke(oManager, arrArgs);

            // At or above Hybrid/MinFileSizeCheck a file is checked, not given the last result.
            System.Xml.XmlDocument xmlSettings = (System.Xml.XmlDocument)typeof(Settings).GetField("_xmlSettings", nFlags).GetValue(Settings.GetInstance());
            xmlSettings.SelectSingleNode("Settings/Hybrid/MinFileSizeCheck").InnerText = "1000";
            xmlSettings.SelectSingleNode("Settings/Hybrid/MinSizeCheckSecs").InnerText = "3600";
            Settings.GetInstance()._Configurations.LimitHybridBackupSize = true;
            Settings.GetInstance()._Configurations.HybridSizeinGB = 1;
            Assert.False((bool)oCall("AllowFileHybridBackup", new object[] { 2UL << 30, false }));
            Settings.GetInstance()._Configurations.LimitHybridBackupSize = false;
            xmlSettings.SelectSingleNode("Settings/Hybrid/MinSizeCheckSecs").InnerText = "0";

            // Immutable, the copy can't be deleted (as a locked file on Windows).
            System.Diagnostics.Process.Start("chattr", "+i \"" + sCopy + "\"").WaitForExit();
            try
            {
                Assert.False((bool)oCall("PurgeHybridBackup", new object[] { 1UL }));
            }
            finally
            {
                System.Diagnostics.Process.Start("chattr", "-i \"" + sCopy + "\"").WaitForExit();
            }

            File.Delete(sCopy);
            List<int> lstPercentages = new List<int>();
            oManager.HybridReindexProgressEvent += (nPercentage, nFiles, nSize) => { lock (lstPercentages) lstPercentages.Add(nPercentage); };
            oManager.StartHybridReIndex();
            vWaitFor(() => { lock (lstPercentages) return lstPercentages.Contains(100); }, "the re-index reported its end");
            Assert.True(File.Exists(sCopy));
        }

        #endregion
    }
}
