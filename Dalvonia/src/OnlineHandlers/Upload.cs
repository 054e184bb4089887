using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// The upload handler. The backup one runs until aborted: each stored file in the backup
    /// cache with its metadata ("&lt;file&gt;.gsxml") goes up through the online manager
    /// (UploadFiles), is reported by UploadFilesCompleteEvent and then leaves the cache. The
    /// thumbnails one (Upload(true, ..)) sends the thumbnails of the thumbnail cache once.
    /// </summary>
    internal class Upload : OnlineHandlerBase
    {
        #region Members

        private readonly bool _bIsThumbnails;
        private volatile bool _bAborted;
        private volatile bool _bSpeedAborted;
        private readonly List<string> _lstAbortedFiles = new List<string>();
        private readonly AutoResetEvent _eventActionDone = new AutoResetEvent(false);
        private string _sLastResponse;
        private DateTime _dtiSpeedStart = DateTime.Now;
        private long _lSpeedBytes;
        private long _lLastDone;

        /// <summary>
        /// When bytes last went up (or the handler started).
        /// </summary>
        public DateTime LastProgressUpdate = DateTime.Now;

        /// <summary>
        /// Seconds between looks into an empty backup cache.
        /// </summary>
        public static int nIdleSeconds = 2;

        #endregion

        #region Constructors

        public Upload()
        {
        }

        public Upload(bool bIsThumbnails, bool bForceUpload, string sFilePath)
        {
            _bIsThumbnails = bIsThumbnails;
        }

        #endregion

        #region Events

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        #endregion

        #region Request

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            oBririRo.UploadProgressEvent += oBririRo_UploadProgressEvent;
            if (_bIsThumbnails)
            {
                vUploadThumbnails();
                return;
            }
            string sCacheFolder = CoreStaticMembers.oSettings.BackupCacheFolderPath;
            while (!_bAborted)
            {
                string[] arrMetadata = Directory.Exists(sCacheFolder) ? Directory.GetFiles(sCacheFolder, "*.gsxml") : new string[0];
                Array.Sort(arrMetadata, StringComparer.Ordinal);
                int nSent = 0;
                foreach (string sMetadata in arrMetadata)
                {
                    if (_bAborted)
                    {
                        break;
                    }
                    if (Path.GetExtension(sMetadata) == ".gsxml" && File.Exists(sMetadata))
                    {
                        vUploadFile(sMetadata);
                        nSent++;
                    }
                }
                if (nSent == 0)
                {
                    for (int i = 0; i < nIdleSeconds * 10 && !_bAborted; i++)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one stored file; reports it, then removes it and its metadata from the cache.
        /// </summary>
        private void vUploadFile(string sMetadata)
        {
            string sStored = sMetadata.Substring(0, sMetadata.Length - ".gsxml".Length);
            XmlDocument xMetadata = new XmlDocument();
            xMetadata.XmlResolver = null;
            try
            {
                xMetadata.Load(sMetadata);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Upload: unreadable metadata " + sMetadata, ex);
                vDelete(sMetadata);
                return;
            }
            string sOriginal = sMeta(xMetadata, "CallbackPath");
            lock (_lstAbortedFiles)
            {
                if (_lstAbortedFiles.Remove(sOriginal))
                {
                    vDelete(sStored);
                    vDelete(sMetadata);
                    return;
                }
            }
            UploadedFileInfo oInfo = new UploadedFileInfo
            {
                sFileName = sEncodeTo64(sOriginal),
                sFileGUID = sEncodeTo64(sStored),
                sCachePath = sStored,
                lModificationDate = lMeta(xMetadata, "FileModificationDate"),
                lFileSize = lMeta(xMetadata, "FileSize"),
                nFileFlags = lMeta(xMetadata, "Flags")
            };
            DalvoniaErrorCodes enumResult = DalvoniaErrorCodes.NotFound;
            if (File.Exists(sStored))
            {
                long lStoredSize = new FileInfo(sStored).Length;
                XmlDocument xAction = xmlDocBuildActionHeader("UploadFiles");
                XmlElement xFile = xAction.CreateElement("File");
                string[] arrValues =
                {
                    "Source", sStored, "BackupSource", sStored, "Destination", sOriginal, "Hash", sMeta(xMetadata, "FileHash"),
                    "Size", lStoredSize.ToString(), "CompressedSize", lStoredSize.ToString(), "UnCompressedSize", sMeta(xMetadata, "UncompressedSize"),
                    "Flags", sMeta(xMetadata, "Flags"), "ModificationDate", sMeta(xMetadata, "FileModificationDate"), "Attributes", sMeta(xMetadata, "FileAttributes"),
                    "SmallThumbHash", sMeta(xMetadata, "SmallThumbHash"), "LargeThumbHash", sMeta(xMetadata, "LargeThumbHash")
                };
                vSetAttributes(xFile, arrValues);
                xAction.DocumentElement.FirstChild.AppendChild(xFile);
                _lLastDone = 0;
                enumResult = enumSendAndWait(xAction, "Upload");
            }
            vRaiseUploadFilesComplete(new UploadedFileInfo[] { oInfo }, new DalvoniaErrorCodes[] { enumResult });
            vDelete(sStored);
            vDelete(sMetadata);
        }

        /// <summary>
        /// The thumbnails ("*.?gsthumb" with their ".gsxml") in one request; each sent one leaves the cache.
        /// </summary>
        private void vUploadThumbnails()
        {
            string sFolder = CoreStaticMembers.oSettings.ThumbnailsCacheFolder;
            if (!Directory.Exists(sFolder))
            {
                return;
            }
            XmlDocument xAction = xmlDocBuildActionHeader("UploadThumbs");
            List<UploadedFileInfo> lstInfos = new List<UploadedFileInfo>();
            foreach (string sMetadata in Directory.GetFiles(sFolder, "*.gsxml"))
            {
                string sThumb = sMetadata.Substring(0, sMetadata.Length - ".gsxml".Length);
                XmlDocument xMetadata = new XmlDocument();
                xMetadata.XmlResolver = null;
                try
                {
                    xMetadata.Load(sMetadata);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Upload: unreadable thumbnail metadata " + sMetadata, ex);
                    continue;
                }
                if (!File.Exists(sThumb))
                {
                    vDelete(sMetadata);
                    continue;
                }
                XmlElement xFile = xAction.CreateElement("File");
                xFile.SetAttribute("Source", sThumb);
                xFile.SetAttribute("BackupSource", sThumb);
                xFile.SetAttribute("Destination", sMeta(xMetadata, "DestinationPath"));
                xFile.SetAttribute("Hash", sMeta(xMetadata, "FileHash"));
                xFile.SetAttribute("Size", new FileInfo(sThumb).Length.ToString());
                xFile.SetAttribute("Flags", sMeta(xMetadata, "Flags"));
                xFile.SetAttribute("IsThumbnail", "True");
                xAction.DocumentElement.FirstChild.AppendChild(xFile);
                lstInfos.Add(new UploadedFileInfo { sFileName = sEncodeTo64(sThumb), sFileGUID = sEncodeTo64(sThumb), sCachePath = sThumb, lFileSize = new FileInfo(sThumb).Length, nFileFlags = lMeta(xMetadata, "Flags") });
            }
            if (lstInfos.Count == 0)
            {
                return;
            }
            DalvoniaErrorCodes enumResult = enumSendAndWait(xAction, "Thumbs");
            DalvoniaErrorCodes[] arrCodes = new DalvoniaErrorCodes[lstInfos.Count];
            for (int i = 0; i < arrCodes.Length; i++)
            {
                arrCodes[i] = enumResult;
                if (enumResult == DalvoniaErrorCodes.Success)
                {
                    vDelete(lstInfos[i].sCachePath);
                    vDelete(lstInfos[i].sCachePath + ".gsxml");
                }
            }
            vRaiseUploadFilesComplete(lstInfos.ToArray(), arrCodes);
        }

        /// <summary>
        /// Runs the action on this thread and gives the code of its reply (the sElement element of
        /// the response: its ErrorCode attribute, or that of its first File), or of the error.
        /// </summary>
        private DalvoniaErrorCodes enumSendAndWait(XmlDocument xAction, string sElement)
        {
            _sLastResponse = null;
            _eventActionDone.Reset();
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null), xAction }, true);
            string sResponse = _sLastResponse;
            if (sResponse == null)
            {
                return DalvoniaErrorCodes.ConnectionError;
            }
            if (sResponse.StartsWith("#"))
            {
                return (DalvoniaErrorCodes)int.Parse(sResponse.Substring(1));
            }
            XmlDocument xResponse = new XmlDocument();
            xResponse.LoadXml(sResponse);
            XmlElement xResult = xResponse.SelectSingleNode("OnlineApi/Response/Message/" + sElement) as XmlElement;
            if (xResult != null && xResult.GetAttribute("ErrorCode") == "" && xResult.SelectSingleNode("File") != null)
            {
                xResult = (XmlElement)xResult.SelectSingleNode("File");
            }
            if (xResult == null)
            {
                return DalvoniaErrorCodes.InternalException;
            }
            DalvoniaErrorCodes enumCode = (DalvoniaErrorCodes)int.Parse(xResult.GetAttribute("ErrorCode"));
            return xResult.GetAttribute("Success") == "True" || enumCode == DalvoniaErrorCodes.DedupExist ? DalvoniaErrorCodes.Success : enumCode;
        }

        #endregion

        #region Manager events

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            _sLastResponse = sMetaActionResult;
            OnlineHandlerActionComplete oHandler = OnlineHandlerActionCompleteEvent;
            if (oHandler != null)
            {
                oHandler(sMetaActionResult);
            }
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            _sLastResponse = "#" + (int)errorCode;
            OnlineHandlerError oHandler = OnlineHandlerErrorEvent;
            if (oHandler != null)
            {
                oHandler(errorCode, errorMessage);
            }
        }

        void oBririRo_UploadProgressEvent(string sFileName, long lDoneBytes, long lTotalBytes)
        {
            LastProgressUpdate = DateTime.Now;
            if (_bSpeedAborted)
            {
                _bSpeedAborted = false;
                _dtiSpeedStart = DateTime.Now;
                _lSpeedBytes = 0;
            }
            _lSpeedBytes += Math.Max(0, lDoneBytes - _lLastDone);
            _lLastDone = lDoneBytes;
            double dSeconds = (DateTime.Now - _dtiSpeedStart).TotalSeconds;
            if (dSeconds > 0)
            {
                vRaiseReportSpeed(_lSpeedBytes / dSeconds);
            }
            OnlineHandlerActionProgress oHandler = OnlineHandlerActionProgressEvent;
            if (oHandler != null)
            {
                BackupProgressInfo oInfo = new BackupProgressInfo();
                oInfo.sFullFileName = sFileName;
                oInfo.sFileName = Path.GetFileName(sFileName);
                oInfo.enumProgressState = BackupProgressState.Uploading;
                oInfo.dFileProgressPercentage = lTotalBytes > 0 ? lDoneBytes * 100.0 / lTotalBytes : 100;
                oInfo.nFilesCount = 1;
                oHandler(oInfo);
            }
        }

        #endregion

        #region Control

        public override void vAbrot()
        {
            _bAborted = true;
            base.vAbrot();
        }

        /// <summary>
        /// Files no longer to be sent: their stored copies are dropped when their turn comes.
        /// </summary>
        public override void vAbortFile(List<string> lstFilePath)
        {
            lock (_lstAbortedFiles)
            {
                _lstAbortedFiles.AddRange(lstFilePath);
            }
        }

        /// <summary>
        /// The speed is measured anew from the next bytes sent.
        /// </summary>
        public override void AbortSpeed()
        {
            _bSpeedAborted = true;
        }

        #endregion

        #region Helpers

        internal static string sMeta(XmlDocument xMetadata, string sName)
        {
            XmlNode xNode = xMetadata.SelectSingleNode("OnlineApi/GSXml/" + sName);
            return xNode == null ? "" : xNode.InnerText;
        }

        /// <summary>
        /// Sets on xElement an attribute for each name and value pair of arrValues.
        /// </summary>
        internal static void vSetAttributes(XmlElement xElement, string[] arrValues)
        {
            for (int i = 0; i < arrValues.Length; i += 2)
            {
                xElement.SetAttribute(arrValues[i], arrValues[i + 1]);
            }
        }

        internal static long lMeta(XmlDocument xMetadata, string sName)
        {
            long lValue;
            long.TryParse(sMeta(xMetadata, sName), out lValue);
            return lValue;
        }

        internal static string sEncodeTo64(string sText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sText));
        }

        private static void vDelete(string sPath)
        {
            try
            {
                File.Delete(sPath);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Upload: cannot delete " + sPath, ex);
            }
        }

        #endregion
    }
}
