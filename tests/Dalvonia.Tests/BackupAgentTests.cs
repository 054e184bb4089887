using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Ionic.Zip;
using LanreNor;
using OnlineServer;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The backup agent (Dalvonia.exe's BackupAgent with BackupManager, its plugins, the online
    /// handlers, the online manager and XSPManager) against the online-service stand-in, hosted
    /// here on ports 8842-8849.
    /// </summary>
    public class BackupAgentTests : TestBase, IDisposable
    {
        private const string Email = "agent@example.com";
        private const string Password = "secret";
        private const string MachineGUID = "6a1d2f00-0000-4000-8000-000000000006";

        private readonly string _sRoot = sNewTempFolder();
        private readonly string _sDocs;
        private Server _oServer;
        private BackupAgent _oAgent;
        private readonly List<string> _lstCompressed = new List<string>();

        public BackupAgentTests()
        {
            _sDocs = Path.Combine(_sRoot, "docs");
            Directory.CreateDirectory(Path.Combine(_sDocs, "sub"));
        }

        public void Dispose()
        {
            if (_oAgent != null)
            {
                _oAgent.vStop();
            }
            if (_oServer != null)
            {
                _oServer.Stop();
            }
            if (CoreStaticMembers.oVersioningManager != null)
            {
                CoreStaticMembers.oVersioningManager.vTerminateDBVersioningManager();
                CoreStaticMembers.oVersioningManager = null;
            }
            Thread.Sleep(300);
            Settings.sSettingsFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestSettings.xml");
            CoreStaticMembers.oSettings = Settings.CreateNewInstance();
            try
            {
                Directory.Delete(_sRoot, true);
            }
            catch (IOException)
            {
            }
        }

        #region Set-up

        /// <summary>
        /// Settings with the data folder under the test's folder and the stand-in on nPort, the
        /// account (with sEncryptionPassword) and a data selection of the docs folder; then the
        /// stand-in and the agent.
        /// </summary>
        private void vStartAgent(int nPort, string sEncryptionPassword = "")
        {
            string sData = Path.Combine(_sRoot, "data");
            Directory.CreateDirectory(sData);
            string sSettings = Path.Combine(_sRoot, "Dalvonia.settings.xml");
            File.WriteAllText(sSettings, "<Settings><AppConfig><DataFolder>" + sData + "</DataFolder><ArchiveUploadCheckMins>60</ArchiveUploadCheckMins><ArchiveSpanInDays>7</ArchiveSpanInDays></AppConfig>" +
                "<Online><ServerURL>http://127.0.0.1:" + nPort + "/</ServerURL><PluginName>Dalvonia</PluginName><ClassName>Timeline.Online.XSPManager</ClassName></Online>" +
                "<Configurations><BackupIntervalMinutes>60</BackupIntervalMinutes><EnableBackupInterval>1</EnableBackupInterval><AllowHiddenFiles>1</AllowHiddenFiles></Configurations></Settings>");
            Settings.sSettingsFilePath = sSettings;
            CoreStaticMembers.oSettings = Settings.CreateNewInstance();
            File.WriteAllText(Path.Combine(sData, "MachineInfo.xml"), "<MachineInfo><AccountEmail>" + Email + "</AccountEmail><AccountPassWord>" + Password +
                "</AccountPassWord><MachineGUID>" + MachineGUID + "</MachineGUID><MachineName>agentbox</MachineName><EncryptionPassWord>" + sEncryptionPassword + "</EncryptionPassWord></MachineInfo>");
            File.WriteAllText(Path.Combine(sData, "Data.xml"), "<Data><Item type=\"1\" path=\"" + _sDocs + "\" includeSub=\"1\"/></Data>");

            string sStore = Path.Combine(_sRoot, "store");
            Directory.CreateDirectory(sStore);
            File.WriteAllText(Path.Combine(sStore, "accounts.txt"), Email + " " + Password + "\n");
            _oServer = new Server(nPort, sStore);
            _oServer.Start();

            _oAgent = new BackupAgent();
            bool bStarted = false;
            vOnPlainThread(() => bStarted = _oAgent.bStart());
            Assert.True(bStarted);
            _oAgent.oBackupManager.CompressorBackupPlugin.FileProcessingCompletedEvent += (sFileName, enumResult, bIsBlockLevel) =>
            {
                lock (_lstCompressed)
                {
                    _lstCompressed.Add(sFileName);
                }
            };
        }

        /// <summary>
        /// Runs oAction on a thread of its own: the backup manager's worker must not take the
        /// test runner's synchronization context, as it does not in Dalvonia.exe.
        /// </summary>
        private static void vOnPlainThread(Action oAction)
        {
            Thread oThread = new Thread(() => oAction());
            oThread.Start();
            oThread.Join();
        }

        private List<StoredFile> lstStored()
        {
            Account oAccount = _oServer.oStore.Authenticate(Email, Password);
            return _oServer.oStore.GetAllVersions(oAccount, MachineGUID);
        }

        /// <summary>
        /// Waits (up to 5 minutes) until the service holds nVersions versions and the agent waits for its next pass.
        /// </summary>
        private List<StoredFile> lstWaitForVersions(int nVersions)
        {
            DateTime dtiEnd = DateTime.Now.AddMinutes(5);
            while (DateTime.Now < dtiEnd)
            {
                List<StoredFile> lstFiles = lstStored();
                if (lstFiles.Count >= nVersions && _oAgent.oBackupManager.bBackupManagerWaiting)
                {
                    return lstFiles;
                }
                Thread.Sleep(250);
            }
            return lstStored();
        }

        private string sWrite(string sRelative, string sText)
        {
            string sPath = Path.Combine(_sDocs, sRelative);
            File.WriteAllText(sPath, sText);
            return sPath;
        }

        #endregion

        [Fact]
        public void Pass_UploadsEachFileOfTheFolderOnce_AndAChangedFileAgain()
        {
            string sA = sWrite("a.txt", "alpha");
            string sB = sWrite(Path.Combine("sub", "b.txt"), "bravo");
            string sC = sWrite("C.txt", "charlie");
            vStartAgent(8842);

            List<StoredFile> lstFiles = lstWaitForVersions(3);
            List<string> lstPaths = lstFiles.ConvertAll(f => f.sPath);
            lstPaths.Sort(StringComparer.Ordinal);
            List<string> lstExpected = new List<string> { sA, sB, sC };
            lstExpected.Sort(StringComparer.Ordinal);
            Assert.Equal(lstExpected, lstPaths);
            Assert.All(lstFiles, f => Assert.Equal(2u, f.nFlags & 6u));

            // An unchanged folder sends nothing; a changed file goes up as its second version.
            _oAgent.vRunPass();
            File.WriteAllText(sA, "alpha, changed");
            File.SetLastWriteTimeUtc(sA, DateTime.UtcNow.AddMinutes(1));
            _oAgent.vRunPass();
            lstFiles = lstWaitForVersions(4);
            Assert.Equal(4, lstFiles.Count);
            Assert.Equal(2, lstFiles.FindAll(f => f.sPath == sA).Count);
            using (ZipFile oZip = ZipFile.Read(_oServer.oStore.BlobPath(_oServer.oStore.Authenticate(Email, Password), MachineGUID, lstFiles.FindLast(f => f.sPath == sA))))
            using (MemoryStream ms = new MemoryStream())
            {
                oZip[0].Extract(ms);
                Assert.Equal("alpha, changed", System.Text.Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        [Fact]
        public void FileTheServiceHolds_IsNotUploadedAgain()
        {
            string sA = sWrite("a.txt", "the same bytes");
            vStartAgent(8843);
            lstWaitForVersions(1);

            string sCopy = sWrite(Path.Combine("sub", "copy.txt"), "the same bytes");
            _oAgent.vRunPass();
            List<StoredFile> lstFiles = lstWaitForVersions(2);

            StoredFile oCopy = lstFiles.Find(f => f.sPath == sCopy);
            Assert.NotNull(oCopy);
            Assert.Equal(lstFiles.Find(f => f.sPath == sA).sBlob, oCopy.sBlob);
            lock (_lstCompressed)
            {
                Assert.Equal(new[] { sA }, _lstCompressed.ToArray());
            }
        }

        [Fact]
        public void EncryptedPass_StoresFilesThatOpenWithThePassword()
        {
            string sA = sWrite("secret.txt", "only with the password");
            vStartAgent(8844, "pw-6");

            List<StoredFile> lstFiles = lstWaitForVersions(1);
            StoredFile oFile = Assert.Single(lstFiles);
            Assert.Equal(6u, oFile.nFlags & 6u);
            string sBlob = _oServer.oStore.BlobPath(_oServer.oStore.Authenticate(Email, Password), MachineGUID, oFile);
            using (ZipFile oZip = ZipFile.Read(sBlob))
            using (MemoryStream ms = new MemoryStream())
            {
                ZipEntry oEntry = Assert.Single(oZip.Entries);
                Assert.Equal(EncryptionAlgorithm.WinZipAes256, oEntry.Encryption);
                oEntry.ExtractWithPassword(ms, "pw-6");
                Assert.Equal("only with the password", System.Text.Encoding.UTF8.GetString(ms.ToArray()));
            }
            using (ZipFile oZip = ZipFile.Read(sBlob))
            {
                Assert.Throws<BadPasswordException>(() => oZip[0].ExtractWithPassword(new MemoryStream(), "wrong"));
            }
        }

        [Fact]
        public void StartAfterHardStop_BacksUpAgain()
        {
            sWrite("first.txt", "one");
            vStartAgent(8845);
            lstWaitForVersions(1);

            // Start, straight after the Stop, waits for the stopped run to end.
            string sSecond = sWrite("second.txt", "two");
            _oAgent.oBackupManager.Stop(false, false);
            vOnPlainThread(() => _oAgent.oBackupManager.Start(ScanType.Continue));
            _oAgent.oBackupManager.eventRunBackupNow.Set();

            List<StoredFile> lstFiles = lstWaitForVersions(2);
            Assert.Equal(2, lstFiles.Count);
            Assert.Single(lstFiles, f => f.sPath == sSecond);

            // A Start while the run goes on can't start the worker, and tells its caller so.
            List<DalvoniaErrorCodes> lstErrors = new List<DalvoniaErrorCodes>();
            _oAgent.oBackupManager.BackupManagerErrorOcurredEvent += (enumCode, sMessage) => lstErrors.Add(enumCode);
            vOnPlainThread(() => _oAgent.oBackupManager.Start(ScanType.Continue));
            Assert.Contains(DalvoniaErrorCodes.BACKUP_MANAGER_ERROR, lstErrors);
        }

        [Fact]
        public void DedupCheck_ARebuiltHandlerStopsTheOldTimer_AndAFailedEntryFreesItsSlot()
        {
            sWrite("a.txt", "alpha");
            vStartAgent(8846);
            lstWaitForVersions(1);
            BackupManager.BackupManager oManager = _oAgent.oBackupManager;
            BindingFlags nFlags = BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo fiTimer = typeof(BackupManager.BackupManager).GetField("oGlobalDeDupTimer", nFlags);
            System.Timers.Timer oFirst = (System.Timers.Timer)fiTimer.GetValue(oManager);

            // A failed request sets the flag back: the next check builds a new handler and timer.
            typeof(BackupManager.BackupManager).GetField("bShouldStartOMForCheckDeDup", nFlags).SetValue(oManager, true);
            typeof(BackupManager.BackupManager).GetMethod("vStartOnlineManagerCheckDeDupThread", nFlags).Invoke(oManager, null);
            for (int i = 0; i < 600 && fiTimer.GetValue(oManager) == oFirst; i++)
            {
                Thread.Sleep(100);
            }
            Assert.NotSame(oFirst, fiTimer.GetValue(oManager));
            Assert.False(oFirst.Enabled);

            // An entry that fails (its thumbnail is gone from the temp folder) frees its DeDupTemp slot.
            Semaphore oSlots = (Semaphore)typeof(BackupManager.BackupManager).GetField("oDeDupTempLimitSemaphore", nFlags).GetValue(oManager);
            while (oSlots.WaitOne(0))
            {
            }
            string sThumb = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("gone.sgsthumb"));
            typeof(BackupManager.BackupManager).GetMethod("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent", nFlags).Invoke(oManager,
                new object[] { new[] { sThumb }, new[] { DalvoniaErrorCodes.FileNotFoundOnlineAndShouldBeReProcessed }, new[] { sThumb }, new[] { "" }, false });
            Assert.True(oSlots.WaitOne(0));
        }

        [Fact]
        public void BackupList_KeepsPathsThatDifferInCase_AndGetAtReadsTheEntryAtTheCursor()
        {
            vStartAgentSettingsOnly();
            string[] arrPaths = { sWrite("name.txt", "lower"), sWrite("NAME.txt", "upper"), sWrite("c.txt", "c"), sWrite("d.txt", "d"), sWrite("e.txt", "e") };
            BackupList oList = new BackupList();
            try
            {
                foreach (string sPath in arrPaths)
                {
                    Assert.True(oList.AddEntry(new FileInfo(sPath)));
                }
                Assert.Equal(5, oList.GetCount());
                Assert.Equal(arrPaths[1], oList.GetEntry(arrPaths[1]).fsiFile.FullName);
                Assert.Equal(arrPaths[0], oList.GetEntry(arrPaths[0]).fsiFile.FullName);

                // Index keys 2, 3, 4 are left; the fetch from the gap returns key 2 once, and after
                // two fetches the cursor is on key 4, past the count.
                oList.RemoveEntry(new FileInfo(arrPaths[0]));
                oList.RemoveEntry(new FileInfo(arrPaths[1]));
                Assert.Equal(arrPaths[2], oList.FetchNext().fsiFile.FullName);
                Assert.Equal(arrPaths[3], oList.FetchNext().fsiFile.FullName);
                Assert.Equal(4, oList.nCurrentIndex);
                Assert.Equal(arrPaths[4], oList.GetAt(oList.nCurrentIndex).fsiFile.FullName);

                // A copy taken while another thread holds the list (adding an entry) waits for it.
                string[] arrCopy = null;
                Thread oCopy = new Thread(() => arrCopy = oList.lstGetCopyOfList());
                lock (oList)
                {
                    oCopy.Start();
                    Thread.Sleep(300);
                    oList.AddEntry(new FileInfo(arrPaths[0]));
                }
                oCopy.Join();
                Assert.Contains(arrPaths[0], arrCopy);

                // A bulk removal that fails on a path lets later additions in.
                Assert.ThrowsAny<ArgumentException>(() => oList.vBulkRemove(new List<string> { arrPaths[2], "" }));
                Assert.True(oList.eventWaitForBulkProcessing.WaitOne(0));
            }
            finally
            {
                oList.Terminate();
            }
        }

        /// <summary>
        /// Entries added after the list was fetched and emptied (as a pass uploads and removes
        /// them) are each fetched by the next pass, from the first one on.
        /// </summary>
        [Fact]
        public void BackupList_FetchesEachEntryAddedAfterItWasEmptied()
        {
            vStartAgentSettingsOnly();
            string[] arrFirst = { sWrite("a.txt", "a"), sWrite("b.txt", "b"), sWrite("c.txt", "c") };
            string[] arrNext = { sWrite("renamed.txt", "r"), sWrite("new1.txt", "1"), sWrite("new2.txt", "2"), sWrite("new3.txt", "3") };
            BackupList oList = new BackupList();
            try
            {
                foreach (string sPath in arrFirst)
                {
                    oList.AddEntry(new FileInfo(sPath));
                }
                foreach (string sPath in arrFirst)
                {
                    oList.RemoveEntry(oList.FetchNext().fsiFile);
                }
                Assert.Equal(0, oList.GetCount());

                foreach (string sPath in arrNext)
                {
                    Assert.True(oList.AddEntry(new FileInfo(sPath)));
                }
                foreach (string sPath in arrNext)
                {
                    Assert.Equal(sPath, oList.FetchNext().fsiFile.FullName);
                }
            }
            finally
            {
                oList.Terminate();
            }
        }

        /// <summary>
        /// A corrupt pending list that can't be deleted (immutable, as a locked file on Windows)
        /// loads as an empty list instead of ending the process.
        /// </summary>
        [Fact]
        public void BackupList_LoadsEmptyFromACorruptPendingListItCannotDelete()
        {
            vStartAgentSettingsOnly();
            string sPending = Path.Combine(Settings.GetInstance()._DalvoniaPaths.DataFolderPath, "pending.db");
            File.WriteAllText(sPending, "not a database");
            System.Diagnostics.Process.Start("chattr", "+i \"" + sPending + "\"").WaitForExit();
            BackupList oList = new BackupList();
            try
            {
                oList.LoadFromDisk();
                Thread.Sleep(1000);
                lock (oList)
                {
                    Assert.Equal(0, oList.GetCount());
                }
            }
            finally
            {
                System.Diagnostics.Process.Start("chattr", "-i \"" + sPending + "\"").WaitForExit();
                oList.Terminate();
            }
        }

        private void vStartAgentSettingsOnly()
        {
            string sData = Path.Combine(_sRoot, "data");
            Directory.CreateDirectory(sData);
            string sSettings = Path.Combine(_sRoot, "Dalvonia.settings.xml");
            File.WriteAllText(sSettings, "<Settings><AppConfig><DataFolder>" + sData + "</DataFolder></AppConfig></Settings>");
            Settings.sSettingsFilePath = sSettings;
            CoreStaticMembers.oSettings = Settings.CreateNewInstance();
        }
    }
}
