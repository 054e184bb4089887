using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Dalvonia.CommonTypes;
using LanreNor;
using Timeline.Online;
using Xunit;
using GSFile = global::OnlineHandlerBase.GSFile;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalvonia.Tests
{
    /// <summary>
    /// Points the programs' settings at TestSettings.xml before any test of a derived class runs.
    /// </summary>
    public abstract class TestBase
    {
        static TestBase()
        {
            Settings.sSettingsFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestSettings.xml");
            Settings.CreateNewInstance();
        }

        protected static string sNewTempFolder()
        {
            string sPath = Path.Combine(Path.GetTempPath(), "dalvonia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sPath);
            return sPath;
        }

        /// <summary>
        /// Uploads arrBytes as sOnlinePath of the machine sGUID ("rita-pc") through XSPManager, as
        /// the backup sends them: with sEncryption, zipped with AES-256 by that password (one entry
        /// named by the file name), as the backup compressor stores encrypted files.
        /// </summary>
        protected static void vUploadThroughXsp(string sUrl, string sEmail, string sPassword, string sGUID, string sWorkFolder, string sOnlinePath, byte[] arrBytes, uint nFlags, DateTime dtModified, string sEncryption)
        {
            string sLocal = Path.Combine(sWorkFolder, "local", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(sLocal));
            File.WriteAllBytes(sLocal, arrBytes);
            string sHash;
            using (MD5 oMd5 = MD5.Create())
            {
                sHash = BitConverter.ToString(oMd5.ComputeHash(arrBytes)).Replace("-", "");
            }
            string sBackupSource = sLocal;
            if (sEncryption != null)
            {
                sBackupSource = sLocal + ".zip";
                using (FileStream fsOut = File.Create(sBackupSource))
                using (Ionic.Zip.ZipOutputStream oZip = new Ionic.Zip.ZipOutputStream(fsOut))
                {
                    oZip.EnableZip64 = Ionic.Zip.Zip64Option.Always;
                    oZip.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256;
                    oZip.Password = sEncryption;
                    oZip.PutNextEntry(Path.GetFileName(sOnlinePath));
                    oZip.Write(arrBytes, 0, arrBytes.Length);
                }
            }
            GSFile oFile = new GSFile { fileSource = sLocal, sBackupFileSource = sBackupSource, fileDestination = sOnlinePath, fileHash = sHash, fileSize = new FileInfo(sBackupSource).Length, fileUnCompressedSize = arrBytes.Length, nFileFlags = nFlags, lModificationDate = dtModified.ToFileTime(), nFilesAttributes = 32 };
            XSPManager oXsp = new XSPManager(CoreStaticMembers.ologger, Path.Combine(sWorkFolder, "temp"));
            bool bDone = false;
            oXsp.UploadCompleteInner += (file, ok, code) => bDone = ok;
            oXsp.UploadSingleFile(sUrl, sEmail, sPassword, "rita-pc", sGUID, 4096, 1024, oFile, "1", "1");
            Assert.True(bDone, "upload of " + sOnlinePath);
        }

        /// <summary>
        /// ListFilesForDownload fills the worker with what lies under the paths; returns the
        /// error it ended with (Success when it completed).
        /// </summary>
        protected static DalvoniaErrorCodes enumListForRestore(RestoreWorkers oWorker, MachineInfo oMachine, Dictionary<string, bool> dicPaths, ListFilesForDownload oList = null)
        {
            oList = oList ?? new ListFilesForDownload();
            oList.SetSettings(Settings.GetInstance());
            DalvoniaErrorCodes? enumResult = null;
            oList.eventDownloadListFilesComplete += (code, worker) => enumResult = code;
            oList.eventDownloadListFilesError += code => enumResult = code;
            oList.eventDownloadListFilesProgress += n => { };
            oList.GetFilesList(oMachine, dicPaths, oWorker);
            Assert.True(enumResult.HasValue, "ListFilesForDownload ended without an event");
            return enumResult.Value;
        }

        /// <summary>
        /// Restores the worker's list as the wizard's feeder does: verify each file (one that fails
        /// it is SuccessSkip), copy a current file from its hybrid copy when bHybrid and the copy
        /// is of the file's date (listed in lstFromHybrid), download the rest with DownloadHandler
        /// and copy each download; a block-level file is rebuilt from its source and delta.
        /// Returns each file's result.
        /// </summary>
        protected static Dictionary<string, RestoreErrors> dicRestoreAsTheFeeder(RestoreWorkers oWorker, MachineInfo oMachine, bool bHybrid = false, List<string> lstFromHybrid = null)
        {
            Dictionary<string, RestoreErrors> dicResults = new Dictionary<string, RestoreErrors>();
            CountdownEvent oDone = new CountdownEvent(oWorker.GetRestoreListSize() - oWorker.GetDeltaListSize());
            oWorker.eventWorkerCopyComplete += (id, ok, err) =>
            {
                RestoreFileInfoItem oItem = oWorker.GetItemInRestoreListByID(id);
                if (oItem.IsBlockFile || oItem.IsBlockSource)
                {
                    // A block file and its source: the second copy starts the rebuild.
                    lock (dicResults)
                    {
                        RestoreWorkers.DeltaItem oDelta = oWorker.GetItemFromDeltaListByID(HashGenerator.uComputeHashForString(oItem.FilePath));
                        Assert.True(ok);
                        if (!oDelta.IsAnyItemFinished)
                        {
                            oDelta.IsAnyItemFinished = true;
                            return;
                        }
                        oWorker.AddItemToDeltaQueue(oDelta);
                    }
                    return;
                }
                lock (dicResults) dicResults[oItem.FilePath] = err;
                oDone.Signal();
            };
            oWorker.eventWorkerXDeltaComplete += (id, ok, err) =>
            {
                lock (dicResults) dicResults[oWorker.GetItemFromDeltaListByID(id).BlockSourceItem.FilePath] = err;
                oDone.Signal();
            };
            List<RestoreWorkers.DownloadFileInfo> lstDownloads = new List<RestoreWorkers.DownloadFileInfo>();
            List<RestoreFileInfoItem> lstHybrid = new List<RestoreFileInfoItem>();
            foreach (ulong nKey in oWorker.GetRestoreListKeys())
            {
                RestoreFileInfoItem item = oWorker.GetItemInRestoreListByID(nKey);
                if (oWorker.VerifyFileDownload(ref item) != RestoreWorkers.DownloadVerificationError.NO_ERROR)
                {
                    oWorker.AddOrUpdateItemInRestoreList(nKey, item, true);
                    lock (dicResults) dicResults[item.FilePath] = RestoreErrors.SuccessSkip;
                    oDone.Signal();
                    continue;
                }
                item.TempCacheLocation = oWorker.Options.sDownloadCacheFolder + nKey;
                string sHybrid = oWorker.GetHybridPath(item);
                bool bFromHybrid = bHybrid && File.Exists(sHybrid) && Math.Abs((File.GetLastWriteTime(sHybrid) - item.ModDate).TotalSeconds) <= 60;
                if (bFromHybrid)
                {
                    item.TempCacheLocation = sHybrid;
                    item.DeleteAfterCopy = false;
                }
                if (item.IsBlockFile || item.IsBlockSource)
                {
                    item.TempDeltaRepository = Path.Combine(oWorker.Options.sDownloadCacheFolder, "DeltaCache", nKey.ToString());
                    ulong nDeltaID = HashGenerator.uComputeHashForString(item.FilePath);
                    RestoreWorkers.DeltaItem oDelta = oWorker.GetItemFromDeltaListByID(nDeltaID);
                    if (item.IsBlockSource)
                    {
                        oDelta.BlockSourceItem.TempDeltaRepository = item.TempDeltaRepository;
                    }
                    else
                    {
                        oDelta.BLockItem.TempDeltaRepository = item.TempDeltaRepository;
                    }
                    oWorker.AddOrUpdateItemInDeltaList(nDeltaID, oDelta, true);
                }
                oWorker.AddOrUpdateItemInRestoreList(nKey, item, true);
                if (bFromHybrid)
                {
                    lstHybrid.Add(item);
                }
                else
                {
                    lstDownloads.Add(new RestoreWorkers.DownloadFileInfo { sURL = item.DownloadURL, fileID = nKey, size = item.FileSizeCompressed, sDownloadDestination = item.TempCacheLocation });
                }
            }
            foreach (RestoreFileInfoItem item in lstHybrid)
            {
                if (lstFromHybrid != null)
                {
                    lstFromHybrid.Add(item.FilePath);
                }
                oWorker.AddItemToCopyQueue(new RestoreWorkers.CopyItem { RestoreItem = item });
            }
            DownloadHandler oDownload = new DownloadHandler();
            oDownload.SetSettings(Settings.GetInstance());
            oDownload.eventDownloadComplete += (code, id, err, bNeedCopy) =>
            {
                Assert.Equal(DalvoniaErrorCodes.Success, code);
                oWorker.AddItemToCopyQueue(new RestoreWorkers.CopyItem { RestoreItem = oWorker.GetItemInRestoreListByID(id) });
            };
            if (lstDownloads.Count > 0)
            {
                oDownload.DoDownload(oMachine, lstDownloads);
            }
            Assert.True(oDone.Wait(300000), "the copies did not all end");
            for (int i = 0; i < 1200 && oWorker.IsProcessingFiles(); i++)
            {
                Thread.Sleep(50);
            }
            return dicResults;
        }
    }
}
