using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Downloads a batch of stored files by their links (plain GET) into the download cache. Each
    /// file ends in eventDownloadComplete; a lost connection ends the batch in eventDownloadError.
    /// </summary>
    public class DownloadHandler : RestoreOnlineHandler
    {
        public delegate void DownloadCompleteDelegate(DalvoniaErrorCodes code, ulong fileID, RestoreErrors error, bool bNeedCopy);
        public delegate void DownloadProgressDelegate(string fileName, long transferred, long totalSize, int fileCount, long speed, ulong fileID);
        public delegate void DownloadErrorDelegate(DalvoniaErrorCodes code);

        public event DownloadCompleteDelegate eventDownloadComplete;
        public event DownloadProgressDelegate eventDownloadProgress;
        public event DownloadErrorDelegate eventDownloadError;

        private const int BufferSize = 65536;

        private volatile bool _bAbort;
        private HttpWebRequest _oRequest;
        private List<RestoreWorkers.DownloadFileInfo> _lstFiles = new List<RestoreWorkers.DownloadFileInfo>();

        public void DoDownload(MachineInfo oMachineInfo, List<RestoreWorkers.DownloadFileInfo> lstFiles)
        {
            _lstFiles = lstFiles ?? new List<RestoreWorkers.DownloadFileInfo>();
            vSendOnlineHandlerRequest(oMachineInfo);
        }

        /// <summary>
        /// Stops the batch: the file in transfer is cut off and the rest are not started.
        /// </summary>
        public void vDownloadAbort(bool bRetry)
        {
            _bAbort = true;
            HttpWebRequest oRequest = _oRequest;
            if (oRequest != null)
            {
                try
                {
                    oRequest.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            int nCount = 0;
            foreach (RestoreWorkers.DownloadFileInfo oFile in new List<RestoreWorkers.DownloadFileInfo>(_lstFiles))
            {
                if (_bAbort)
                {
                    return;
                }
                nCount++;
                DalvoniaErrorCodes enumCode;
                RestoreErrors enumError;
                try
                {
                    vDownloadFile(oFile, nCount, out enumCode, out enumError);
                }
                catch (WebException ex)
                {
                    if (_bAbort)
                    {
                        return;
                    }
                    HttpWebResponse oResponse = ex.Response as HttpWebResponse;
                    if (oResponse == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Download connection lost: " + ex.Message);
                        if (eventDownloadError != null) eventDownloadError(DalvoniaErrorCodes.ConnectionError);
                        return;
                    }
                    CoreStaticMembers.ologger.LogToFile("Download failed " + oFile.sURL + ": " + ex.Message);
                    enumCode = oResponse.StatusCode == HttpStatusCode.NotFound ? DalvoniaErrorCodes.NotFound : DalvoniaErrorCodes.WebException;
                    enumError = RestoreErrors.FailedDownload;
                }
                catch (IOException ex)
                {
                    if (_bAbort)
                    {
                        return;
                    }
                    CoreStaticMembers.ologger.LogException("Download to " + oFile.sDownloadDestination, ex);
                    enumCode = DalvoniaErrorCodes.IoError;
                    enumError = RestoreErrors.FailedDownload;
                }
                if (_bAbort)
                {
                    return;
                }
                if (eventDownloadComplete != null) eventDownloadComplete(enumCode, oFile.fileID, enumError, true);
            }
        }

        /// <summary>
        /// GETs one file; a partial file in the cache is resumed with a Range request.
        /// </summary>
        private void vDownloadFile(RestoreWorkers.DownloadFileInfo oFile, int nCount, out DalvoniaErrorCodes enumCode, out RestoreErrors enumError)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(oFile.sDownloadDestination)));
            long nHave = File.Exists(oFile.sDownloadDestination) ? new FileInfo(oFile.sDownloadDestination).Length : 0;
            if (oFile.size > 0 && (ulong)nHave >= oFile.size)
            {
                nHave = 0;
            }
            HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(oFile.sURL);
            oRequest.Method = "GET";
            if (nHave > 0)
            {
                oRequest.AddRange(nHave);
            }
            _oRequest = oRequest;
            DateTime dtStart = DateTime.Now;
            long nTransferred = 0;
            using (HttpWebResponse oResponse = (HttpWebResponse)oRequest.GetResponse())
            using (Stream oIn = oResponse.GetResponseStream())
            using (FileStream oOut = new FileStream(oFile.sDownloadDestination, oResponse.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create, FileAccess.Write))
            {
                if (oResponse.StatusCode == HttpStatusCode.PartialContent)
                {
                    nTransferred = nHave;
                }
                byte[] arrBuffer = new byte[BufferSize];
                int nRead;
                while ((nRead = oIn.Read(arrBuffer, 0, arrBuffer.Length)) > 0)
                {
                    if (_bAbort)
                    {
                        break;
                    }
                    oOut.Write(arrBuffer, 0, nRead);
                    nTransferred += nRead;
                    double dSeconds = Math.Max((DateTime.Now - dtStart).TotalSeconds, 0.001);
                    long nSpeed = (long)(nTransferred / dSeconds);
                    vRaiseReportSpeed(nSpeed);
                    if (eventDownloadProgress != null) eventDownloadProgress(Path.GetFileName(oFile.sDownloadDestination), nTransferred, (long)oFile.size, nCount, nSpeed, oFile.fileID);
                }
            }
            _oRequest = null;
            long nLength = new FileInfo(oFile.sDownloadDestination).Length;
            if (oFile.size > 0 && (ulong)nLength != oFile.size)
            {
                CoreStaticMembers.ologger.LogToFile(string.Format("Downloaded size {0} of {1} is not the stored {2}", nLength, oFile.sURL, oFile.size));
                enumCode = DalvoniaErrorCodes.E_DALVONIA_DOWNLOAD_VERIFICATION_FAILED;
                enumError = RestoreErrors.RESTORE_FAILED_VERIFICATION;
                return;
            }
            enumCode = DalvoniaErrorCodes.Success;
            enumError = RestoreErrors.Success;
        }
    }
}
