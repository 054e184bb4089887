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
    /// The hash generator plugin: computes a file's content hash (MD5, lower-case hex) and writes
    /// its metadata file (.gsxml, OnlineApi/GSXml) that the dedup check and the upload read.
    /// Settings: Root/Settings/IsEncrypted ("True"/"False"), as for the compressor, so the flags
    /// say how the compressor will store the file (2 compressed, 4 encrypted).
    /// </summary>
    internal class HashGeneratorPlugin : IBackupPlugin
    {
        #region Members

        private readonly System.Threading.ManualResetEvent _mrePause = new System.Threading.ManualResetEvent(true);
        private readonly object _oLock = new object();
        private volatile string _sAbortFile;
        private bool _bIsEncrypted;
        private string _sHash = "";
        private FileInfo _oCurrentFile;
        private string _sCurrentOriginalPath;

        #endregion

        #region Events

        public event ReportSpeed ReportedSpeedEvent;
        public event ReportProgress ReportedProgressEvent;
        public event FileProcessingCompleted FileProcessingCompletedEvent;
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

        #endregion

        #region Properties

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
            XmlNode xNode = xdocSettings == null ? null : xdocSettings.SelectSingleNode("Root/Settings/IsEncrypted");
            _bIsEncrypted = xNode != null && string.Equals(xNode.InnerText, "True", StringComparison.OrdinalIgnoreCase);
            return true;
        }

        public string vProcessFile(FileSystemInfo fsiSourceFile, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return sHashFile(fsiSourceFile.FullName, fsiSourceFile.FullName, sDestinationPath, bGenerateMetaData, out bAborted);
        }

        public string vProcessFile(string sFileName, string sVolumePath, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return sHashFile(sFileName, string.IsNullOrEmpty(sVolumePath) ? sFileName : sVolumePath, sDestinationPath, bGenerateMetaData, out bAborted);
        }

        public string vProcessFile(CompressorFileInfo file, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return sHashFile(file.sOriginalFilePath, file.SourceFileInfo.FullName, sDestinationPath, bGenerateMetaData, out bAborted);
        }

        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return vProcessFile(sFileName, sVolumePath, sDestination, bGenerateMetaData, out bAborted, CSVal, bCopyOnly, sFileIDFromServer);
        }

        /// <summary>
        /// Hashes sReadPath (the file, or its snapshot) for the file sOriginalPath; the result is
        /// Hash, and FileProcessingCompletedEvent tells of it. With bGenerateMetaData the metadata
        /// goes to sDestinationPath.
        /// </summary>
        private string sHashFile(string sOriginalPath, string sReadPath, string sDestinationPath, bool bGenerateMetaData, out bool bAborted)
        {
            bAborted = false;
            DalvoniaErrorCodes enumResult = DalvoniaErrorCodes.Success;
            lock (_oLock)
            {
                _sAbortFile = null;
                try
                {
                    _mrePause.WaitOne();
                    using (FileStream fs = new FileStream(sReadPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        HashGenerator oHashGenerator = new HashGenerator(MD5.Create());
                        oHashGenerator.byteArrComputeHash(fs);
                        _sHash = oHashGenerator.ToString().ToLower();
                    }
                    if (_sAbortFile == sOriginalPath)
                    {
                        bAborted = true;
                        return string.Empty;
                    }
                    _oCurrentFile = new FileInfo(sReadPath);
                    _sCurrentOriginalPath = sOriginalPath;
                    if (bGenerateMetaData && !string.IsNullOrEmpty(sDestinationPath))
                    {
                        bGenerateMetaDataFile(sDestinationPath, false, "", false);
                    }
                    ReportProgress oProgress = ReportedProgressEvent;
                    if (oProgress != null)
                    {
                        oProgress(sOriginalPath, 100, 100);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("HashGeneratorPlugin: " + sOriginalPath, ex);
                    enumResult = DalvoniaErrorCodes.SERVERERROR_HASHCALCFAILED;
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
                oCompleted(sOriginalPath, enumResult);
            }
            return _sHash;
        }

        /// <summary>
        /// Writes the metadata of the file last hashed: OnlineApi/GSXml with SourcePath,
        /// DestinationPath, IsSystemFile, IsThumbnail, UploadSize, UncompressedSize,
        /// CompressedSize, Flags, FileHash, FileSize, FileModificationDate (UTC file time),
        /// FileAttributes, SmallThumbHash, LargeThumbHash and CallbackPath (the file's path).
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileInfo = null)
        {
            try
            {
                FileInfo oFile = _oCurrentFile;
                string sOriginalPath = ExtraFileInfo != null ? ExtraFileInfo.sOriginalFilePath : _sCurrentOriginalPath;
                FileFlags oFlags = new FileFlags();
                oFlags.IsCompressed = true;
                oFlags.IsEncrypted = _bIsEncrypted;
                oFlags.IsColdStorage = bIsColdStorage;
                if (ExtraFileInfo != null)
                {
                    oFlags.IsBlockLevel = ExtraFileInfo.bIsBlockLevel;
                    oFlags.IsRSync = ExtraFileInfo.bIsBlockLevelRSync;
                    oFlags.IsBlockSource = ExtraFileInfo.bIsBlockSource;
                }

                string[] arrValues =
                {
                    "SourcePath", oFile.FullName,
                    "DestinationPath", sOriginalPath,
                    "IsSystemFile", "False",
                    "IsThumbnail", bIsThumbnail ? "True" : "False",
                    "UploadSize", oFile.Length.ToString(),
                    "UncompressedSize", oFile.Length.ToString(),
                    "CompressedSize", oFile.Length.ToString(),
                    "Flags", oFlags.Flags.ToString(),
                    "FileHash", _sHash,
                    "FileSize", new FileInfo(sOriginalPath).Length.ToString(),
                    "FileModificationDate", new FileInfo(sOriginalPath).LastWriteTimeUtc.ToFileTimeUtc().ToString(),
                    "FileAttributes", ((int)oFile.Attributes).ToString(),
                    "SmallThumbHash", SmallThumbnailHash ?? "",
                    "LargeThumbHash", LargeThumbnailHash ?? "",
                    "CallbackPath", sOriginalPath
                };
                vSaveGSXml(sMetaDataFilePath, arrValues);
                SmallThumbnailHash = LargeThumbnailHash = null;
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("HashGeneratorPlugin metadata " + sMetaDataFilePath, ex);
                return false;
            }
        }

        /// <summary>
        /// Saves a metadata file: OnlineApi/GSXml with an element for each name and value pair of
        /// arrValues (the compressor's metadata is written by it too). The file is written whole
        /// under another name first and then moved in place: the dedup check and the upload list
        /// "*.gsxml" while files are being hashed, and must not read one that is half written.
        /// </summary>
        internal static void vSaveGSXml(string sMetaDataFilePath, string[] arrValues)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.AppendChild(xDoc.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement xGSXml = xDoc.CreateElement("GSXml");
            xDoc.AppendChild(xDoc.CreateElement("OnlineApi")).AppendChild(xGSXml);
            for (int i = 0; i < arrValues.Length; i += 2)
            {
                xGSXml.AppendChild(xDoc.CreateElement(arrValues[i])).InnerText = arrValues[i + 1];
            }
            string sPartPath = sMetaDataFilePath + ".part";
            Settings.SaveXml(xDoc, sPartPath);
            File.Delete(sMetaDataFilePath);
            File.Move(sPartPath, sMetaDataFilePath);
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
        /// Hashing runs on the caller's thread; there is no monitor thread to watch.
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
