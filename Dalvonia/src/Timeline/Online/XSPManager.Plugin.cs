using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Dalvonia;
using GenieLog;
using LanreNor;

namespace Timeline.Online
{
    /// <summary>
    /// The parts of XSPManager the other files call and no file held: the plugin events it
    /// passes on, and the upload of a file compressed on the fly (OntheflyZipStreamClass).
    /// </summary>
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// A chunk's answer, as bParseResult reads it.
        /// </summary>
        private class ErrorInfo
        {
            public OnlineHandlerBase.GSFile gsfFile;
            public string sErrorMessage;
            public DalvoniaErrorCodes enumErrorCode;
            public string sTimeDifference;
        }

        /// <summary>
        /// The events of this plugin that the online manager listens to under their plugin names.
        /// </summary>
        protected override void vJoinPluginEvents()
        {
            ErrorOccurredInner += vRaiseErrorOccurred;
            MachineStatusInfoInner += vRaiseGetMachineInfo;
            UserFlagsEventInner += vRaiseUserFlags;
            FilesDeDuplicationCheckInner += vRaiseFilesDeDuplicationCheck;
            DeletedFilesFromWebEventsInner += vRaiseDeletedFilesFromWeb;
        }

        /// <summary>
        /// Uploads a file compressed while it is read: the source goes through the zip stream
        /// and the compressed bytes are sent as chunks (PutChunkedFile) as they fill, the last one
        /// marked isLast after the zip is closed. A clock correction or network failure starts the
        /// file again, up to _maxNumberToTry times.
        /// </summary>
        private void UploadCompressdOntheFlyChunkes(string serverName, string userName, string password, string machineName, string GUID, int chunkSize, int bufferSize, OnlineHandlerBase.GSFile gsFile, int tries, string sMachineID, string sUserID)
        {
            gsFile.sBackupFileSource = gsFile.IsThumbnail ? gsFile.fileSource : gsFile.sBackupFileSource;
            _logger.LogToFile("     XspManager UploadCompressdOntheFlyChunkes fileName : " + gsFile.sBackupFileSource, LogActionStatus.STATUS_MESSAGE, LogActionType.ACTION_WRITE);
            ComStreamWrapper fsSource = null;
            try
            {
                System.Runtime.InteropServices.ComTypes.IStream streamPtr = null;
                SharedWin32.SHCreateStreamOnFile(gsFile.sBackupFileSource, 32u, ref streamPtr);
                fsSource = new ComStreamWrapper(streamPtr);
                long lSourceLength = fsSource.Length;
                OntheflyZipStreamClass oZipStream = new OntheflyZipStreamClass(Convert.ToBoolean(gsFile.nFileFlags & (uint)Dalvonia.BackupManager.FileFlags.FlagsNumbers.Encrypted));
                CompressedFileInfo oInfo = new CompressedFileInfo(gsFile.fileSource, 0, 0, 0, gsFile.fileHash);
                long lCompressedOffset = 0;
                byte[] arrBuffer = new byte[bufferSize];
                int nRead;
                while ((nRead = fsSource.Read(arrBuffer, 0, arrBuffer.Length)) > 0)
                {
                    if (_abortSignal)
                    {
                        fsSource.Close();
                        if (!_bPause)
                        {
                            UploadCompleteInner?.Invoke(gsFile.fileSource, false, DalvoniaErrorCodes.FileAborted);
                        }
                        return;
                    }
                    oZipStream.vCompress(arrBuffer, nRead);
                    if (oZipStream.oCompressedOutputStream.Position >= chunkSize)
                    {
                        MemoryStream oRemaining;
                        MemoryStream oChunk = oSplitCompressedStream(oZipStream.oCompressedOutputStream, out oRemaining, chunkSize);
                        oZipStream.vResetZipMemoryStream(0, oRemaining, oInfo);
                        ErrorInfo oResult = oSendCompressedChunk(serverName, userName, password, machineName, GUID, chunkSize, gsFile, oChunk.ToArray(), lCompressedOffset, false, lSourceLength, sMachineID, sUserID);
                        lCompressedOffset += oChunk.Length;
                        UploadProgressInner?.BeginInvoke(gsFile.fileSource, fsSource.Position, lSourceLength, 1, oChunk.Length, null, null);
                        ThrottleInner?.Invoke();
                        if (bRestartAfter(oResult, tries) || !bParseResult(oResult, false, oZipStream, fsSource))
                        {
                            vRestartOrStop(oResult, fsSource, serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID);
                            return;
                        }
                    }
                }
                oZipStream.vCloseCompressedStream();
                long lRest = oZipStream.oCompressedOutputStream.Position;
                byte[] arrRest = new byte[lRest];
                Buffer.BlockCopy(oZipStream.oCompressedOutputStream.GetBuffer(), 0, arrRest, 0, (int)lRest);
                oZipStream.vClear();
                for (long lPosition = 0; lPosition < lRest; )
                {
                    int nCount = (int)Math.Min(chunkSize, lRest - lPosition);
                    byte[] arrChunk = new byte[nCount];
                    Buffer.BlockCopy(arrRest, (int)lPosition, arrChunk, 0, nCount);
                    bool bLast = lPosition + nCount >= lRest;
                    ErrorInfo oResult = oSendCompressedChunk(serverName, userName, password, machineName, GUID, chunkSize, gsFile, arrChunk, lCompressedOffset, bLast, lSourceLength, sMachineID, sUserID);
                    lCompressedOffset += nCount;
                    lPosition += nCount;
                    if (bRestartAfter(oResult, tries) || !bParseResult(oResult, bLast, oZipStream, fsSource))
                    {
                        vRestartOrStop(oResult, fsSource, serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID);
                        return;
                    }
                }
            }
            catch (WebException ex)
            {
                _logger.LogToFile("     XspManager UploadCompressdOntheFlyChunkes WebException " + ex.Message, LogActionStatus.STATUS_WARNING, LogActionType.ACTION_ERROR);
                if (fsSource != null)
                {
                    fsSource.Close();
                }
                if (tries <= _maxNumberToTry)
                {
                    Thread.Sleep(5000);
                    UploadCompressdOntheFlyChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID);
                }
                else
                {
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, ex.Message);
                }
            }
            catch (IOException ex)
            {
                _logger.LogToFile("     XspManager UploadCompressdOntheFlyChunkes IO Error " + ex.Message, LogActionStatus.STATUS_WARNING, LogActionType.ACTION_ERROR);
                if (fsSource != null)
                {
                    fsSource.Close();
                }
                UploadCompleteInner?.Invoke(gsFile.fileSource, false, DalvoniaErrorCodes.IoError);
            }
            catch (Exception ex)
            {
                _logger.LogToFile("     XspManager UploadCompressdOntheFlyChunkes : " + ex.Message, LogActionStatus.STATUS_WARNING, LogActionType.ACTION_ERROR);
                if (fsSource != null)
                {
                    fsSource.Close();
                }
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, ex.Message);
            }
        }

        /// <summary>
        /// True when the service asks for the clock to be corrected and the file may be sent again.
        /// </summary>
        private bool bRestartAfter(ErrorInfo oResult, int tries)
        {
            return oResult.enumErrorCode == DalvoniaErrorCodes.InvalidTimeStamp && tries <= _maxNumberToTry;
        }

        private void vRestartOrStop(ErrorInfo oResult, ComStreamWrapper fsSource, string serverName, string userName, string password, string machineName, string GUID, int chunkSize, int bufferSize, OnlineHandlerBase.GSFile gsFile, int tries, string sMachineID, string sUserID)
        {
            fsSource.Close();
            if (bRestartAfter(oResult, tries))
            {
                FixTimeStamp(oResult.sTimeDifference, _TempFolder);
                UploadCompressdOntheFlyChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID);
            }
        }

        /// <summary>
        /// Sends one compressed chunk and gives the service's answer.
        /// </summary>
        private ErrorInfo oSendCompressedChunk(string serverName, string userName, string password, string machineName, string GUID, int chunkSize, OnlineHandlerBase.GSFile gsFile, byte[] arrChunk, long lChunkOffset, bool bLast, long lSourceLength, string sMachineID, string sUserID)
        {
            string timeStamp = GetTimeStamp();
            HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(serverName));
            oRequest.Method = "POST";
            oRequest.ContentType = "text/xml; charset=utf-8";
            oRequest.Timeout = 3600000;
            oRequest.Headers.Add("Email", userName);
            oRequest.Headers.Add("passWord", SH1(userName, password, timeStamp));
            oRequest.Headers.Add("machineName", machineName);
            oRequest.Headers.Add("MachineGUID", GUID);
            oRequest.Headers.Add("Action", "PutChunkedFile");
            oRequest.Headers.Add("TimeStamp", timeStamp);
            oRequest.Headers.Add("fileName", Convert.ToBase64String(Encoding.UTF8.GetBytes(gsFile.fileDestination)));
            oRequest.Headers.Add("fileSize", lSourceLength.ToString(CultureInfo.InvariantCulture));
            oRequest.Headers.Add("fileCompressedSize", (bLast ? lChunkOffset + arrChunk.Length : gsFile.fileCompressedSize).ToString(CultureInfo.InvariantCulture));
            oRequest.Headers.Add("fileUnCompressedSize", lSourceLength.ToString(CultureInfo.InvariantCulture));
            oRequest.Headers.Add("isSystemFile", gsFile.isSystemFile.ToString());
            oRequest.Headers.Add("chunkOffset", lChunkOffset.ToString(CultureInfo.InvariantCulture));
            oRequest.Headers.Add("isLast", bLast.ToString());
            oRequest.Headers.Add("FileFlags", gsFile.nFileFlags.ToString(CultureInfo.InvariantCulture));
            oRequest.Headers.Add("FileHash", gsFile.fileHash);
            oRequest.Headers.Add("IsThumbnail", gsFile.IsThumbnail.ToString());
            oRequest.Headers.Add("isAbort", "False");
            oRequest.Headers.Add("ChunkSize", chunkSize.ToString(CultureInfo.InvariantCulture));
            oRequest.Headers.Add("FileAttributes", gsFile.nFilesAttributes.ToString(CultureInfo.InvariantCulture));
            oRequest.Headers.Add("UserID", sUserID);
            oRequest.Headers.Add("MachineID", sMachineID);
            oRequest.Headers.Add("ModificationDate", gsFile.lModificationDate.ToString(CultureInfo.InvariantCulture));
            oRequest.ContentLength = arrChunk.Length;
            using (Stream oStream = oRequest.GetRequestStream())
            {
                oStream.Write(arrChunk, 0, arrChunk.Length);
            }
            using (HttpWebResponse oResponse = (HttpWebResponse)oRequest.GetResponse())
            {
                WebHeaderCollection headers = oResponse.Headers;
                ErrorInfo oResult = new ErrorInfo();
                oResult.gsfFile = gsFile;
                oResult.sErrorMessage = headers["errorMessage"];
                oResult.sTimeDifference = headers["TimeDifference"];
                oResult.enumErrorCode = headers["errorCode"] == null ? DalvoniaErrorCodes.InternalException : (DalvoniaErrorCodes)Convert.ToInt32(headers["errorCode"]);
                if (bLast)
                {
                    ParseMachineInfo(headers);
                }
                return oResult;
            }
        }
    }
}
