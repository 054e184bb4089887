using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Downloads a batch of stored files by their links into the download cache, through the
    /// online manager's DownloadFromLink action. Each file ends in eventDownloadComplete; a batch
    /// the manager cannot carry out ends in eventDownloadError.
    /// </summary>
    public class DownloadHandler : RestoreOnlineHandler
    {
        public delegate void DownloadCompleteDelegate(DalvoniaErrorCodes code, ulong fileID, RestoreErrors error, bool bNeedCopy);
        public delegate void DownloadProgressDelegate(string fileName, long transferred, long totalSize, int fileCount, long speed, ulong fileID);
        public delegate void DownloadErrorDelegate(DalvoniaErrorCodes code);

        public event DownloadCompleteDelegate eventDownloadComplete;
        public event DownloadProgressDelegate eventDownloadProgress;
        public event DownloadErrorDelegate eventDownloadError;

        private volatile bool _bAbort;
        private List<RestoreWorkers.DownloadFileInfo> _lstFiles = new List<RestoreWorkers.DownloadFileInfo>();
        private readonly Dictionary<ulong, RestoreWorkers.DownloadFileInfo> _dicFiles = new Dictionary<ulong, RestoreWorkers.DownloadFileInfo>();
        private DateTime _dtStart;
        private long _nDoneBefore;
        private long _nDoneCurrent;

        public void DoDownload(MachineInfo oMachineInfo, List<RestoreWorkers.DownloadFileInfo> lstFiles)
        {
            _lstFiles = lstFiles ?? new List<RestoreWorkers.DownloadFileInfo>();
            vSendOnlineHandlerRequest(oMachineInfo);
        }

        /// <summary>
        /// Stops the batch: the manager is told to abort, and no more events are raised.
        /// </summary>
        public void vDownloadAbort(bool bRetry)
        {
            _bAbort = true;
            vAbrot();
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            XmlDocument xAction = xmlDocBuildActionHeader("DownloadFromLink", 1, "");
            XmlElement xActionElement = (XmlElement)xAction.SelectSingleNode("OnlineApi/Action");
            _dicFiles.Clear();
            foreach (RestoreWorkers.DownloadFileInfo oFile in _lstFiles)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(oFile.sDownloadDestination)));
                XmlElement xFile = xAction.CreateElement("File");
                xFile.SetAttribute("URL", oFile.sURL);
                xFile.SetAttribute("Destination", oFile.sDownloadDestination);
                xFile.SetAttribute("FileID", unchecked((long)oFile.fileID).ToString());
                xFile.SetAttribute("Size", oFile.size.ToString());
                xActionElement.AppendChild(xFile);
                _dicFiles[oFile.fileID] = oFile;
            }
            if (_dicFiles.Count == 0)
            {
                return;
            }
            DalvoniaErrorCodes enumError = DalvoniaErrorCodes.Success;
            SharedEvents.ErrorDelegate oError = (c, s) => enumError = c;
            oBririRo.DownloadFromLinkProgressEvent += vProgress;
            oBririRo.DownloadFromLinkCompleteEvent += vComplete;
            oBririRo.ErrorOccurred += oError;
            _dtStart = DateTime.Now;
            _nDoneBefore = 0;
            try
            {
                oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(oHandlerSettings), xAction }, true);
            }
            finally
            {
                oBririRo.DownloadFromLinkProgressEvent -= vProgress;
                oBririRo.DownloadFromLinkCompleteEvent -= vComplete;
                oBririRo.ErrorOccurred -= oError;
            }
            if (enumError != DalvoniaErrorCodes.Success && !_bAbort && eventDownloadError != null)
            {
                eventDownloadError(enumError);
            }
        }

        private void vProgress(string sDestination, long lDownloaded, long lTotal, int nFilesCount, int nReserved, ulong lFileID)
        {
            if (_bAbort)
            {
                return;
            }
            _nDoneCurrent = lDownloaded;
            long nSpeed = (long)((_nDoneBefore + lDownloaded) / Math.Max((DateTime.Now - _dtStart).TotalSeconds, 0.001));
            vRaiseReportSpeed(nSpeed);
            if (eventDownloadProgress != null) eventDownloadProgress(Path.GetFileName(sDestination), lDownloaded, lTotal, nFilesCount, nSpeed, lFileID);
        }

        /// <summary>
        /// One file done: a successful download must have the stored size.
        /// </summary>
        private void vComplete(string sDestination, bool bSuccess, DalvoniaErrorCodes enumCode, ulong lFileID)
        {
            if (_bAbort)
            {
                return;
            }
            _nDoneBefore += _nDoneCurrent;
            _nDoneCurrent = 0;
            RestoreErrors enumError = bSuccess ? RestoreErrors.Success : RestoreErrors.FailedDownload;
            if (bSuccess)
            {
                RestoreWorkers.DownloadFileInfo oFile;
                long nLength = File.Exists(sDestination) ? new FileInfo(sDestination).Length : -1;
                if (_dicFiles.TryGetValue(lFileID, out oFile) && oFile.size > 0 && nLength != (long)oFile.size)
                {
                    CoreStaticMembers.ologger.LogToFile(string.Format("Downloaded size {0} of {1} is not the stored {2}", nLength, sDestination, oFile.size));
                    enumCode = DalvoniaErrorCodes.E_DALVONIA_DOWNLOAD_VERIFICATION_FAILED;
                    enumError = RestoreErrors.FileCorrupted;
                }
                else
                {
                    enumCode = DalvoniaErrorCodes.Success;
                }
            }
            else if (enumCode == DalvoniaErrorCodes.Success)
            {
                enumCode = DalvoniaErrorCodes.OperationFailed;
            }
            if (eventDownloadComplete != null) eventDownloadComplete(enumCode, lFileID, enumError, true);
        }
    }
}
