using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using LanreNor;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// The compressor plugin: stores a file in the backup cache. When the settings say encrypted,
    /// as a zip of one entry (the file's name; Zip64, default level) encrypted with WinZipAes256
    /// and the encryption password, which the upload sends as it is (flags 2 and 4); otherwise
    /// as a copy, which the upload zips on the fly (XSPManager, flag 2 without 4). Either way the
    /// service keeps a zip. Settings: Root/Settings/DestinationFolderPath, IsEncrypted
    /// ("True"/"False"), EncryptionPassWord.
    /// The stored file is the destination (within DestinationFolderPath when not rooted) with the
    /// file's extension, or the custom extension of a CompressorFileInfo, added unless it ends so.
    /// With bGenerateMetaData its metadata is written as "&lt;stored&gt;._GSxml" and renamed to
    /// "&lt;stored&gt;.gsxml" once the file is complete. bCopyOnly stores a plain copy.
    /// </summary>
    internal class CompressorPlugin : IBackupPlugin
    {
        #region Members

        private const int CopyBufferSize = 1024 * 1024;
        private readonly System.Threading.ManualResetEvent _mrePause = new System.Threading.ManualResetEvent(true);
        private readonly object _oLock = new object();
        private volatile string _sAbortFile;
        private string _sDestinationFolder = "";
        private bool _bIsEncrypted;
        private string _sPassword = "";
        private string _sHash = "";

        #endregion

        #region Events

        public event ReportSpeed ReportedSpeedEvent;
        public event ReportProgress ReportedProgressEvent;
        public event FileProcessingCompleted FileProcessingCompletedEvent;
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

        #endregion

        #region Properties

        /// <summary>
        /// The MD5 (lower-case hex) of the bytes last stored.
        /// </summary>
        public string Hash
        {
            get { return _sHash; }
        }

        public string SmallThumbnailHash { get; set; }
        public string LargeThumbnailHash { get; set; }

        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamingRulesExtensionsTypes { set; private get; }

        #endregion

        #region Processing

        public bool bSetSettings(XmlDocument xdocSettings)
        {
            if (xdocSettings == null)
            {
                return false;
            }
            _sDestinationFolder = sRead(xdocSettings, "DestinationFolderPath");
            _bIsEncrypted = string.Equals(sRead(xdocSettings, "IsEncrypted"), "True", StringComparison.OrdinalIgnoreCase);
            _sPassword = sRead(xdocSettings, "EncryptionPassWord");
            return true;
        }

        public string vProcessFile(FileSystemInfo fsiSourceFile, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return sStore(fsiSourceFile.FullName, fsiSourceFile.FullName, null, sDestinationPath, bGenerateMetaData, out bAborted, CSVal, bCopyOnly);
        }

        public string vProcessFile(string sFileName, string sVolumePath, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return sStore(sFileName, string.IsNullOrEmpty(sVolumePath) ? sFileName : sVolumePath, null, sDestinationPath, bGenerateMetaData, out bAborted, CSVal, bCopyOnly);
        }

        public string vProcessFile(CompressorFileInfo file, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return sStore(file.sOriginalFilePath, string.IsNullOrEmpty(file.sVolumeSource) ? file.SourceFileInfo.FullName : file.sVolumeSource, file, sDestinationPath, bGenerateMetaData, out bAborted, CSVal, bCopyOnly);
        }

        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return vProcessFile(sFileName, sVolumePath, sDestination, bGenerateMetaData, out bAborted, CSVal, bCopyOnly, sFileIDFromServer);
        }

        private string sStore(string sOriginalPath, string sReadPath, CompressorFileInfo oExtra, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal, bool bCopyOnly)
        {
            bAborted = false;
            DalvoniaErrorCodes enumResult = DalvoniaErrorCodes.Success;
            string sExtension = oExtra != null && !string.IsNullOrEmpty(oExtra.sCustomExtension) ? oExtra.sCustomExtension : Path.GetExtension(sOriginalPath);
            string sOutput = Path.IsPathRooted(sDestinationPath) ? sDestinationPath : Path.Combine(_sDestinationFolder, sDestinationPath);
            if (!sOutput.EndsWith(sExtension, StringComparison.OrdinalIgnoreCase))
            {
                sOutput += sExtension;
            }
            lock (_oLock)
            {
                _sAbortFile = null;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(sOutput));
                    bAborted = !bWriteFile(sOriginalPath, sReadPath, sOutput, bCopyOnly);
                    if (bAborted)
                    {
                        File.Delete(sOutput);
                        return string.Empty;
                    }
                    if (bGenerateMetaData)
                    {
                        bool bIsColdStorage = CSVal != null && Settings.ValidateColdStorageitem(CSVal.IsColdStorageFile(sOriginalPath));
                        CompressorFileInfo oInfo = oExtra ?? new CompressorFileInfo { sOriginalFilePath = sOriginalPath };
                        bGenerateMetaDataFile(sOutput + "._GSxml", false, "", bIsColdStorage, oInfo);
                        File.Delete(sOutput + ".gsxml");
                        File.Move(sOutput + "._GSxml", sOutput + ".gsxml");
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("CompressorPlugin: " + sOriginalPath, ex);
                    enumResult = DalvoniaErrorCodes.IoError;
                    bAborted = true;
                    BakupPluginErrorOcurred oError = BakupPluginErrorOcurredEvent;
                    if (oError != null)
                    {
                        oError(enumResult, ex.Message);
                    }
                }
            }
            FileProcessingCompleted oCompleted = FileProcessingCompletedEvent;
            if (oCompleted != null)
            {
                oCompleted(sOriginalPath, enumResult, oExtra != null && oExtra.bIsBlockLevel);
            }
            return bAborted ? string.Empty : sOutput;
        }

        /// <summary>
        /// Zips with encryption (or, bCopyOnly or not encrypted, copies) sReadPath into sOutput;
        /// false when aborted.
        /// </summary>
        private bool bWriteFile(string sOriginalPath, string sReadPath, string sOutput, bool bCopyOnly)
        {
            byte[] arrBuffer = new byte[CopyBufferSize];
            DateTime dtiStart = DateTime.Now;
            using (MD5 oMd5 = MD5.Create())
            using (FileStream fsIn = new FileStream(sReadPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (FileStream fsOut = new FileStream(sOutput, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, CopyBufferSize))
            {
                Ionic.Zip.ZipOutputStream oZip = null;
                if (!bCopyOnly && _bIsEncrypted)
                {
                    oZip = new Ionic.Zip.ZipOutputStream(fsOut);
                    oZip.EnableZip64 = Ionic.Zip.Zip64Option.Always;
                    oZip.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;
                    oZip.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256;
                    oZip.Password = _sPassword;
                    oZip.PutNextEntry(Path.GetFileName(sOriginalPath));
                }
                Stream oTarget = oZip ?? (Stream)fsOut;
                long lDone = 0;
                int nRead;
                while ((nRead = fsIn.Read(arrBuffer, 0, arrBuffer.Length)) > 0)
                {
                    _mrePause.WaitOne();
                    if (_sAbortFile == sOriginalPath)
                    {
                        if (oZip != null)
                        {
                            oZip.Dispose();
                        }
                        return false;
                    }
                    oMd5.TransformBlock(arrBuffer, 0, nRead, null, 0);
                    oTarget.Write(arrBuffer, 0, nRead);
                    lDone += nRead;
                    vReportProgress(sOriginalPath, lDone, fsIn.Length, dtiStart);
                }
                oMd5.TransformFinalBlock(arrBuffer, 0, 0);
                _sHash = BitConverter.ToString(oMd5.Hash).Replace("-", "").ToLower();
                if (oZip != null)
                {
                    oZip.Dispose();
                }
            }
            return true;
        }

        private void vReportProgress(string sFileName, long lDone, long lTotal, DateTime dtiStart)
        {
            ReportProgress oProgress = ReportedProgressEvent;
            if (oProgress != null)
            {
                double dPercentage = lTotal > 0 ? lDone * 100.0 / lTotal : 100;
                oProgress(sFileName, dPercentage, dPercentage);
            }
            ReportSpeed oSpeed = ReportedSpeedEvent;
            double dSeconds = (DateTime.Now - dtiStart).TotalSeconds;
            if (oSpeed != null && dSeconds > 0)
            {
                oSpeed(lDone / dSeconds);
            }
        }

        /// <summary>
        /// The metadata of a stored file (OnlineApi/GSXml, as the hash generator writes it):
        /// SourcePath is the stored file, CallbackPath the original.
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileInfo = null)
        {
            try
            {
                string sStored = sMetaDataFilePath.Substring(0, sMetaDataFilePath.Length - Path.GetExtension(sMetaDataFilePath).Length);
                string sOriginalPath = ExtraFileInfo.sOriginalFilePath;
                FileInfo oOriginal = new FileInfo(sOriginalPath);
                FileFlags oFlags = new FileFlags();
                oFlags.IsCompressed = true;
                oFlags.IsEncrypted = _bIsEncrypted;
                oFlags.IsColdStorage = bIsColdStorage;
                oFlags.IsBlockLevel = ExtraFileInfo.bIsBlockLevel;
                oFlags.IsRSync = ExtraFileInfo.bIsBlockLevelRSync;
                oFlags.IsBlockSource = ExtraFileInfo.bIsBlockSource;
                long lStoredSize = new FileInfo(sStored).Length;

                string[] arrValues =
                {
                    "SourcePath", sStored,
                    "DestinationPath", sOriginalPath,
                    "IsSystemFile", "False",
                    "IsThumbnail", bIsThumbnail ? "True" : "False",
                    "UploadSize", lStoredSize.ToString(),
                    "UncompressedSize", (ExtraFileInfo.bUseThisFileCost ? ExtraFileInfo.nFileCost : oOriginal.Length).ToString(),
                    "CompressedSize", lStoredSize.ToString(),
                    "Flags", oFlags.Flags.ToString(),
                    "FileHash", _sHash,
                    "FileSize", oOriginal.Length.ToString(),
                    "FileModificationDate", oOriginal.LastWriteTimeUtc.ToFileTimeUtc().ToString(),
                    "FileAttributes", ((int)oOriginal.Attributes).ToString(),
                    "SmallThumbHash", SmallThumbnailHash ?? "",
                    "LargeThumbHash", LargeThumbnailHash ?? "",
                    "CallbackPath", sOriginalPath
                };
                HashGeneratorPlugin.vSaveGSXml(sMetaDataFilePath, arrValues);
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("CompressorPlugin metadata " + sMetaDataFilePath, ex);
                return false;
            }
        }

        private static string sRead(XmlDocument xDoc, string sName)
        {
            XmlNode xNode = xDoc.SelectSingleNode("Root/Settings/" + sName);
            return xNode == null ? "" : xNode.InnerText;
        }

        #endregion

        #region Control

        public void vPause()
        {
            _mrePause.Reset();
        }

        public void vResume()
        {
            _mrePause.Set();
        }

        /// <summary>
        /// Storing runs on the caller's thread; there is no monitor thread to watch.
        /// </summary>
        public void ThMonitor()
        {
        }

        public void vAbortFile(string sFilePath)
        {
            _sAbortFile = sFilePath;
        }

        #endregion
    }
}
