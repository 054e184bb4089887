using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// The dedup check: the metadata files waiting in DeDupTemp ("&lt;id&gt;&lt;ext&gt;.gsxml") are
    /// marked as under check ("._GSxml") and asked about through the online manager
    /// (CheckDeDuplication), in batches until none waits. A file the service holds already
    /// (2020) is reported by UploadFilesCompleteEvent and its marker removed; one it lacks by
    /// DeDuplicationFailedEvent (FileNotFoundOnlineAndShouldBeReProcessed, with the marker's path
    /// without "._GSxml" as its GUID) to be stored and uploaded.
    /// </summary>
    internal class GlobalDeDup : OnlineHandlerBase
    {
        private const int BatchSize = 100;
        private const string MarkerExtension = "._GSxml";
        private readonly List<XmlDocument> _lstResponses = new List<XmlDocument>();
        private bool _bSubscribed;
        private volatile bool _bAborted;
        private DalvoniaErrorCodes _enumError;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (!_bSubscribed)
            {
                _bSubscribed = true;
                oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
                oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            }
            string sFolder = CoreStaticMembers.oSettings.DeDupTempFolderPath;
            while (!_bAborted && Directory.Exists(sFolder))
            {
                List<string> lstBatch = new List<string>();
                foreach (string sMetadata in Directory.GetFiles(sFolder, "*.gsxml"))
                {
                    if (Path.GetExtension(sMetadata) == ".gsxml" && lstBatch.Count < BatchSize)
                    {
                        lstBatch.Add(sMetadata);
                    }
                }
                if (lstBatch.Count == 0)
                {
                    break;
                }
                if (!bCheckBatch(lstBatch))
                {
                    break;
                }
            }
            OnlineHandlerActionComplete oHandler = OnlineHandlerActionCompleteEvent;
            if (oHandler != null)
            {
                oHandler("");
            }
        }

        /// <summary>
        /// Checks one batch; false when the check failed.
        /// </summary>
        private bool bCheckBatch(List<string> lstMetadata)
        {
            Dictionary<string, XmlDocument> dicMarkers = new Dictionary<string, XmlDocument>();
            XmlDocument xAction = xmlDocBuildActionHeader("CheckDeDuplication");
            XmlElement xActionElement = (XmlElement)xAction.DocumentElement.FirstChild;
            foreach (string sMetadata in lstMetadata)
            {
                string sMarker = sMetadata.Substring(0, sMetadata.Length - ".gsxml".Length) + MarkerExtension;
                XmlDocument xMetadata = new XmlDocument();
                xMetadata.XmlResolver = null;
                try
                {
                    File.Delete(sMarker);
                    File.Move(sMetadata, sMarker);
                    xMetadata.Load(sMarker);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("GlobalDeDup: " + sMetadata, ex);
                    continue;
                }
                dicMarkers[sMarker] = xMetadata;
                XmlElement xFile = xAction.CreateElement("File");
                string[] arrValues =
                {
                    "Source", sMarker, "Destination", Upload.sMeta(xMetadata, "CallbackPath"), "Hash", Upload.sMeta(xMetadata, "FileHash"),
                    "Size", Upload.sMeta(xMetadata, "FileSize"), "CompressedSize", Upload.sMeta(xMetadata, "CompressedSize"),
                    "UnCompressedSize", Upload.sMeta(xMetadata, "UncompressedSize"), "Flags", Upload.sMeta(xMetadata, "Flags"),
                    "ModificationDate", Upload.sMeta(xMetadata, "FileModificationDate"), "Attributes", Upload.sMeta(xMetadata, "FileAttributes")
                };
                Upload.vSetAttributes(xFile, arrValues);
                xActionElement.AppendChild(xFile);
            }
            if (dicMarkers.Count == 0)
            {
                return true;
            }
            lock (_lstResponses)
            {
                _lstResponses.Clear();
            }
            _enumError = DalvoniaErrorCodes.Success;
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null), xAction }, true);

            Dictionary<string, XmlElement> dicResults = new Dictionary<string, XmlElement>();
            lock (_lstResponses)
            {
                foreach (XmlDocument xResponse in _lstResponses)
                {
                    foreach (XmlElement xFile in xResponse.SelectNodes("OnlineApi/Response/Message/DeDuplication/File"))
                    {
                        dicResults[xFile.GetAttribute("Path")] = xFile;
                    }
                }
            }

            List<UploadedFileInfo> lstStored = new List<UploadedFileInfo>();
            List<string> lstMissingNames = new List<string>();
            List<string> lstMissingGUIDz = new List<string>();
            List<string> lstMissingIDz = new List<string>();
            foreach (KeyValuePair<string, XmlDocument> oMarker in dicMarkers)
            {
                XmlElement xResult;
                string sBase = oMarker.Key.Substring(0, oMarker.Key.Length - MarkerExtension.Length);
                if (!dicResults.TryGetValue(oMarker.Key, out xResult))
                {
                    // No answer for it (the check failed): it waits for the next check.
                    vMove(oMarker.Key, sBase + ".gsxml");
                    continue;
                }
                string sOriginal = Upload.sMeta(oMarker.Value, "CallbackPath");
                if ((DalvoniaErrorCodes)int.Parse(xResult.GetAttribute("ErrorCode")) == DalvoniaErrorCodes.DedupExist)
                {
                    lstStored.Add(new UploadedFileInfo
                    {
                        sFileName = Upload.sEncodeTo64(sOriginal),
                        sFileGUID = Upload.sEncodeTo64(sBase),
                        sCachePath = sBase,
                        lModificationDate = Upload.lMeta(oMarker.Value, "FileModificationDate"),
                        lFileSize = Upload.lMeta(oMarker.Value, "FileSize"),
                        nFileFlags = Upload.lMeta(oMarker.Value, "Flags")
                    });
                    vDelete(oMarker.Key);
                }
                else
                {
                    lstMissingNames.Add(Upload.sEncodeTo64(sOriginal));
                    lstMissingGUIDz.Add(Upload.sEncodeTo64(sBase));
                    lstMissingIDz.Add(xResult.GetAttribute("FileID"));
                }
            }
            if (lstStored.Count > 0)
            {
                DalvoniaErrorCodes[] arrCodes = new DalvoniaErrorCodes[lstStored.Count];
                vRaiseUploadFilesComplete(lstStored.ToArray(), arrCodes);
            }
            if (lstMissingNames.Count > 0)
            {
                DalvoniaErrorCodes[] arrCodes = new DalvoniaErrorCodes[lstMissingNames.Count];
                for (int i = 0; i < arrCodes.Length; i++)
                {
                    arrCodes[i] = DalvoniaErrorCodes.FileNotFoundOnlineAndShouldBeReProcessed;
                }
                vRaiseDeDuplicationFailed(lstMissingNames.ToArray(), arrCodes, lstMissingGUIDz.ToArray(), lstMissingIDz.ToArray(), false);
            }
            return _enumError == DalvoniaErrorCodes.Success;
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xResponse = new XmlDocument();
                xResponse.LoadXml(sMetaActionResult);
                List<string> lstDeletedFromWeb = new List<string>();
                foreach (XmlElement xFile in xResponse.SelectNodes("OnlineApi/Response/Message/DeletedFromWeb/File"))
                {
                    lstDeletedFromWeb.Add(xFile.GetAttribute("Path"));
                }
                if (lstDeletedFromWeb.Count > 0)
                {
                    vRaiseWebDeletedFilesComplete(lstDeletedFromWeb);
                }
                lock (_lstResponses)
                {
                    _lstResponses.Add(xResponse);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("GlobalDeDup: unreadable reply", ex);
            }
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            _enumError = errorCode;
            OnlineHandlerError oHandler = OnlineHandlerErrorEvent;
            if (oHandler != null)
            {
                oHandler(errorCode, errorMessage);
            }
        }

        public override void vAbrot()
        {
            _bAborted = true;
            base.vAbrot();
        }

        private static void vMove(string sFrom, string sTo)
        {
            try
            {
                File.Move(sFrom, sTo);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("GlobalDeDup: cannot move " + sFrom, ex);
            }
        }

        private static void vDelete(string sPath)
        {
            try
            {
                File.Delete(sPath);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("GlobalDeDup: cannot delete " + sPath, ex);
            }
        }
    }
}
