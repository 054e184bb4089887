/*
 * Downloads files from an XSP server piece by piece over HTTP and writes each piece into a local
 * file at its offset. GetNormalFilesThread walks a map of remote names to local paths. For each
 * file it sends one request per chunk, with credentials, a timestamp, the Base64 name and the
 * chunk offset in headers. It reads the body in buffer-sized pieces and writes the chunk at its
 * offset. The server's fileSize header, read on the first reply, sets how many chunks follow and
 * how big the last one is; results and failures leave through the *Inner callbacks, and retries
 * call the method again with tries raised by one. GetSmallFiles clears the shared abort flag and
 * then calls GetSmallFilesThread.
 */
using GenieLog;
using OnlineHandlerBase;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ionic.Zip;
using LanreNor;

namespace Timeline.Online
{
    public partial class XSPManager: XspHandler
    {
        #region Big Files

        /// <summary>
        /// Returns nothing; every outcome is reported through the *Inner callbacks. In files, each
        /// key is the name sent to the server and each value is the local path it is written to.
        /// offset is where the first file starts, chunkSize is the number of bytes asked for per
        /// request, bufferSize caps each single Read, and tries counts how many times this method
        /// has been called again after a failure. fileSizeFromManager, fileHash and the two size
        /// arguments are only passed on as request headers.
        /// </summary>
        private void GetNormalFilesThread(string serverPageName, string userName, string password, string machineName, string GUID, Dictionary<string, string> files, int chunkSize, long fileSizeFromManager, long offset, int bufferSize, string fileHash, long fileCompressedSize, long fileUnCompressedSize, int tries, string sUserID, string sMachineID)
        {
            _logger.LogToFile("     XspManager DownloadChunks", LogActionStatus.None, LogActionType.Order);
            _logger.LogToFile("     XspManager DownloadChunks URI: " + serverPageName, LogActionStatus.Success, LogActionType.Order);
            // ServicePointManager is process-wide, so this callback is added for every
            // HttpWebRequest in the process, including the ones made below. Each call to this
            // method adds the handler again.
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
            // fileSize starts at 0 and is only set from the server's reply, so the first pass
            // through the chunk loop depends on the enter flag.
            long fileSize = 0;
            // chunkOffSet tracks the same offset as position and is the base for the
            // remaining-bytes clamp. nRequestedChunkSize keeps the caller's chunk size so it can
            // be restored for the next file after the last chunk of a file has shrunk it.
            long chunkOffSet = offset;
            int nRequestedChunkSize = chunkSize;
            long currentOffset = 0;
            string timestamp;

            // Download the complete file. 
            foreach (KeyValuePair<string, string> file in files)
            {
                // position is declared outside the try so the outer WebException handler can pass
                // it as the resume offset when it retries.
                long position = 0;
                try
                {
                    string folder = System.IO.Path.GetDirectoryName(file.Value);
                    if (!System.IO.Directory.Exists(folder))
                    {
                        System.IO.Directory.CreateDirectory(folder);
                    }

                    // OpenOrCreate keeps any bytes already in the file, which lets a retry that
                    // resumes at a later offset write over only the chunks it still needs. The
                    // SetLength after the loop trims whatever is left past the real size.
                    using (FileStream fs = new FileStream(file.Value, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                    {
                        bool enter = true;
                        // enter forces one pass before fileSize is known. After that, the loop
                        // runs while position is below the size the server reported. position
                        // grows by chunkSize as it stands at the end of each pass, so the
                        // shortened last chunk ends the loop exactly at fileSize.
                        for (position = offset; position < fileSize || enter; position += chunkSize)
                        {
                            _logger.LogToFile("     XspManager DownloadChunks FIRST line in Loop --------------------------------------- ", LogActionStatus.Success, LogActionType.Order);
                            _logger.LogToFile("     XspManager DownloadChunks Chunk offset: " + position.ToString(), LogActionStatus.Success, LogActionType.Order);
                            // A fresh timestamp is taken for every chunk request. It is sent on
                            // its own and also goes into the passWord value, so each request
                            // carries its own signature.
                            timestamp = GetTimeStamp();


                            // preparing fileName to be a Base64
                            _logger.LogToFile("     XspManager DownloadChunks converting fileName to Base64 START " , LogActionStatus.Success, LogActionType.Order);
                            // The UTF-8 bytes of the key are Base64-encoded so that any characters
                            // in the name can be sent in an HTTP header.
                            byte[] bytes = Encoding.UTF8.GetBytes(file.Key);
                            string fileName = Convert.ToBase64String(bytes);
                            _logger.LogToFile("     XspManager DownloadChunks converting fileName to Base64 END " , LogActionStatus.Success, LogActionType.Order);
                            enter = false;

                            _logger.LogToFile("     XspManager DownloadChunks filling headers START", LogActionStatus.Success, LogActionType.Order);
                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverPageName);
                            request.Accept = "*/*";
                            request.Timeout = 3600 * 1000;  // 60 * 60 Seconds (1 hour)
                            request.Headers.Add("userName", userName);
                            // The header carries SH1's result over userName, password and this
                            // request's timestamp, not the password itself.
                            request.Headers.Add("passWord",SH1(userName, password, timestamp));

                            request.Headers.Add("machineName", machineName);
                            request.Headers.Add("GUID", GUID);
                            request.Headers.Add("FileHash", fileHash);
                            request.Headers.Add("fileCompressedSize", fileCompressedSize.ToString());
                            request.Headers.Add("fileUnCompressedSize", fileUnCompressedSize.ToString());
                            request.Headers.Add("BuildNumber", base._BuildNumber.ToString());
                            request.Headers.Add("Action", "GetChunkOfFile");
                            request.Headers.Add("timeStamp", timestamp);
                            request.Headers.Add("fileName", fileName);
                            // chunkOffset and chunkSize tell the server which byte range to
                            // return. The server's reply decides how many bytes are actually read.
                            request.Headers.Add("chunkOffset", position.ToString());
                            request.Headers.Add("chunkSize", chunkSize.ToString());
                            request.Headers.Add("fileSize", fileSizeFromManager.ToString());
                            request.Headers.Add("UserID", sUserID);
                            request.Headers.Add("MachineID", sMachineID);


                            // bufferIterator is the most bytes one Read may return. It is reset to
                            // bufferSize for each chunk and shrunk below so a Read never runs past
                            // the end of block.
                            int bufferIterator = bufferSize;
                            int readBytes = 0;
                            // This block only matters if no chunk data arrives. On success it is
                            // replaced by one sized to the clamped chunk, and every failure branch
                            // returns before the write.
                            byte[] block = new byte[chunkSize];
                            string sTimeDifference = string.Empty;
                            _logger.LogToFile("     XspManager DownloadChunks filling headers END", LogActionStatus.Success, LogActionType.Order);

                            _logger.LogToFile("     XspManager DownloadFullFiles Start waitting Response", LogActionStatus.None, LogActionType.Work);

                            // Start waitting 
                            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                            {
                                _logger.LogToFile("     XspManager DownloadFullFiles End waitting Response", LogActionStatus.None, LogActionType.Work);
                                using (Stream responseStream = response.GetResponseStream())
                                {
                                    WebHeaderCollection responseHeader = response.Headers;
                                    _logger.LogToFile("     XspManager DownloadChunks after getting ResponseHeaders", LogActionStatus.Success, LogActionType.Order);
                                    // The reply must carry an errorCode header. Without one, the
                                    // chunk is reported as an InternalException and the whole
                                    // method stops, leaving the file as written so far.
                                    if (responseHeader["errorCode"] != null)
                                    {
                                        long.Parse(responseHeader.Get("errorCode"));
                                    }
                                    else
                                    {
                                        ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, "Missing ErrorCode From XSP Server.");
                                        return;
                                    }
                                    _logger.LogToFile("     XspManager DownloadChunks ErrorCode From Server: " + (DalvoniaErrorCodes)Convert.ToInt32(responseHeader["errorCode"].ToString()), LogActionStatus.Success, LogActionType.Order);


                                    // Listeners are notified whenever the reply includes a
                                    // MachineStatus header. The header's value is not read here.
                                    if (responseHeader["MachineStatus"] != null)  // we have new Machine Status Info
                                    {
                                        MachineStatusInfoInner?.Invoke(default(MachineStatusInfo));
                                    }

                                    if (Convert.ToInt32(responseHeader["errorCode"].ToString()) == (int)DalvoniaErrorCodes.Success)   // error == 0
                                    {
                                        // The reply's fileSize header sets the size for this and
                                        // all later passes. If a reply lacks it, the value from
                                        // the previous reply stays.
                                        if (responseHeader.Get("fileSize") != null)
                                        {
                                            fileSize = long.Parse(responseHeader.Get("fileSize"));
                                        }

                                        int read = 0;
                                        // These steps clamp the chunk so it never asks for more
                                        // than is left. Example: fileSize 10000 and chunkSize 4096
                                        // give chunks at 0, 4096 and 8192. On the third, remaining
                                        // is 1808, so chunkSize becomes 1808 and position ends at
                                        // 10000. A fileSize of 0 makes chunkSize 0, so nothing is
                                        // read, an empty block is written and the loop ends.
                                        if (fileSize < chunkSize)
                                        {
                                            chunkSize = (int)fileSize;
                                        }

                                        long remaining = fileSize - chunkOffSet;
                                        if (remaining <= chunkSize)
                                        {
                                            chunkSize = (int)remaining;
                                        }

                                        // A chunk smaller than the buffer is read in one request
                                        // for its full length, so no Read asks past the block.
                                        if (chunkSize < bufferIterator)
                                        {
                                            bufferIterator = chunkSize;
                                        }

                                        long tempChunkSize = chunkSize;
                                        block = new byte[chunkSize];
                                        int byteRed = 0;
                                        

                                        DateTime dtLastReport = new DateTime(0);
                                        int sizeReadSinceLast = 0;
                                      
                                        // tempChunkSize counts down the bytes still due for this
                                        // chunk. The loop ends only when the whole chunk has
                                        // arrived, so block is always full before it is written.
                                        while (tempChunkSize != 0)
                                        {

                                            try
                                            {
                                                // Each Read fills block from readBytes on. Example:
                                                // chunk 1808 and buffer 1024 give a first Read of up
                                                // to 1024 bytes. After 1024 arrive, 784 remain, so
                                                // the next Read is capped at 784.
                                                read = responseStream.Read(block, readBytes, bufferIterator);
                                                // A zero-byte Read means the stream closed early.
                                                // Turning it into an IOException sends it through
                                                // the same cleanup as a broken connection.
                                                if (read == 0) throw new System.IO.IOException("The response ended before the whole chunk came");
                                            }
                                            catch (System.IO.IOException e)
                                            {
                                                // A broken stream during a chunk is not retried. The
                                                // file and request are closed, ConnectionError is
                                                // reported, and the bytes written by earlier chunks
                                                // stay on disk.
                                                fs.Close();
                                                if (request != null)
                                                {
                                                    request.Abort();
                                                }
                                                _logger.LogToFile("     XspManager Download Chunks IOException: " + e.Message, LogActionStatus.Failure, LogActionType.Exception);
                                                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, e.Message);
                                                return;
                                            }

                                            byteRed += read;
                                            readBytes += read;

                                            tempChunkSize -= read;
                                            if (tempChunkSize < bufferIterator)
                                            {
                                                bufferIterator = (int)tempChunkSize;
                                            }

                                            // currentOffset is the absolute file position reached
                                            // so far. It feeds progress reports, which show
                                            // whole-file progress rather than progress within the
                                            // chunk.
                                            currentOffset = chunkOffSet + byteRed;

                                            sizeReadSinceLast += read;
                                            // Progress is reported at most every 250 ms, plus once
                                            // when the chunk completes. dtLastReport starts at
                                            // DateTime(0), so the first Read always reports.
                                            // sizeReadSinceLast carries the bytes received since
                                            // the previous report.
                                            if (DateTime.Now - dtLastReport > new TimeSpan(0, 0, 0, 0, 250) || tempChunkSize == 0)
                                            {
                                                DownloadProgressInner?.Invoke(file.Value.ToString(), currentOffset, fileSize, 1, sizeReadSinceLast);
                                                dtLastReport = DateTime.Now;
                                                sizeReadSinceLast = 0;
                                            }

                                            // ThrottleInner runs after every Read, giving a
                                            // listener the chance to slow the transfer by blocking
                                            // here.
                                            ThrottleInner?.Invoke();

                                            // The abort flag is checked after every Read, so an
                                            // abort takes effect in the middle of a chunk. The
                                            // partly written file is kept and only
                                            // DownloadAbortedInner is raised.
                                            if (_abortSignal)
                                            {
                                                fs.Close();
                                                if (request != null)
                                                {
                                                    request.Abort();
                                                }
                                                _logger.LogToFile("     XspManager Download Chunks User Abort", LogActionStatus.Success, LogActionType.Order);
                                                DownloadAbortedInner?.Invoke(file.Value);
                                                return;
                                            }
                                        }

                                        // chunkOffSet moves past the chunk just read so the next
                                        // pass's remaining-bytes clamp uses the new base.
                                        chunkOffSet += chunkSize;
                                    }
                                    else
                                    {
                                        // Every non-success code closes the file first, so each
                                        // branch below can delete the file or report without the
                                        // stream still holding it.
                                        fs.Close();
                                        switch ((DalvoniaErrorCodes)Convert.ToInt32(responseHeader["errorCode"].ToString()))
                                        {
                                            case DalvoniaErrorCodes.InvalidTimeStamp:
                                                {
                                                    // The response stream is closed before the retry
                                                    // call, which runs while this response is still
                                                    // inside its using block.
                                                    responseStream.Close();
                                                    if (responseHeader.Get("TimeDifference") != null)
                                                    {
                                                        sTimeDifference = responseHeader.Get("TimeDifference").ToString();
                                                    }
                                                    _logger.LogToFile("     XspManager Download Chunks InvalidTimeStamp (Server Side)", LogActionStatus.Success, LogActionType.NormalOperation);

                                                    // FixTimeStamp gets the server's TimeDifference
                                                    // header value, or an empty string when the header
                                                    // is missing, before the request is signed again.
                                                    // The retry resumes at the current position with
                                                    // tries raised by one. Example: with _maxNumberToTry
                                                    // 3, a call where tries is 3 still retries, and one
                                                    // where tries is 4 reports InvalidTimeStamp.
                                                    FixTimeStamp(sTimeDifference, _TempFolder);
                                                    if (tries <= _maxNumberToTry) GetNormalFilesThread(serverPageName, userName, password, machineName, GUID, files, chunkSize, fileSizeFromManager, position, bufferSize, fileHash, fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);
                                                    else ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InvalidTimeStamp, "The clock stays off from the server's");
                                                    return;
                                                }
                                            case DalvoniaErrorCodes.IoError:
                                                {
                                                    File.Delete(file.Value);
                                                    _logger.LogToFile("     XspManager Download Chunks IoError (Server Side)", LogActionStatus.Success, LogActionType.NormalOperation);
                                                    // Unlike the other branches, this result is queued
                                                    // through the delegate's BeginInvoke, so the method
                                                    // returns without waiting for listeners.
                                                    ProgressDownloadSingleCompleteInner?.BeginInvoke(file.Value.ToString(), false, DalvoniaErrorCodes.IoError,0, null, null);
                                                    return;
                                                }
                                            case DalvoniaErrorCodes.InternalException:
                                                {
                                                    File.Delete(file.Value);
                                                    _logger.LogToFile("     XspManager Download Chunks Internal Exception (Server Side)", LogActionStatus.Success, LogActionType.NormalOperation);
                                                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, responseHeader["errorMessage"].ToString());
                                                    return;
                                                }
                                            case DalvoniaErrorCodes.MachineSuspended:
                                                {
                                                    File.Delete(file.Value);
                                                    _logger.LogToFile("     XspManager Download Chunks MachineSuspended (Server Side)", LogActionStatus.Success, LogActionType.NormalOperation);
                                                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.MachineSuspended, responseHeader["errorMessage"].ToString());
                                                    return;
                                                }
                                            case DalvoniaErrorCodes.AccountSuspended:
                                                {
                                                    File.Delete(file.Value);
                                                    _logger.LogToFile("     XspManager Download Chunks AccountSuspended (Server Side)", LogActionStatus.Success, LogActionType.NormalOperation);
                                                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AccountSuspended, responseHeader["errorMessage"].ToString());
                                                    return;
                                                }
                                            case DalvoniaErrorCodes.UserSuspended:
                                                {
                                                    File.Delete(file.Value);
                                                    _logger.LogToFile("     XspManager Download Chunks UserSuspended (Server Side)", LogActionStatus.Success, LogActionType.NormalOperation);
                                                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.UserSuspended, responseHeader["errorMessage"].ToString());
                                                    return;
                                                }
                                            // AccountExpired is the only server error here that
                                            // keeps the partly downloaded file instead of deleting
                                            // it.
                                            case DalvoniaErrorCodes.AccountExpired:
                                                {
                                                    _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.Success, LogActionType.NormalOperation);
                                                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AccountExpired, responseHeader["errorMessage"].ToString());
                                                    return;
                                                }
                                            // Any other code deletes the file and passes the
                                            // server's code and errorMessage through unchanged.
                                            default:
                                                {
                                                    File.Delete(file.Value);
                                                    _logger.LogToFile("     XspManager Download Chunks Default Case (Server Side): " + responseHeader["errorCode"].ToString(), LogActionStatus.Success, LogActionType.NormalOperation);
                                                    ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)Convert.ToInt32(responseHeader["errorCode"].ToString()), responseHeader["errorMessage"].ToString());
                                                    return;
                                                }
                                        }

                                    }
                                }
                                response.Close();
                            }
                            // [accessToMemory Start]

                            try
                            {
                                // The chunk goes to its own offset, so chunks written by an
                                // earlier call that resumed at a later position are not moved.
                                // Flush pushes each chunk to the file before the next request.
                                fs.Seek(position,SeekOrigin.Begin);
                                fs.Write(block, 0, block.Length);
                                fs.Flush();
                            }
                            catch (System.IO.IOException ex)
                            {
                                // A failed write is reported as IoError without deleting the file
                                // or retrying.
                                _logger.LogToFile("     XspManager Download Chunks :: " + ex.Message, LogActionStatus.Success, LogActionType.Exception);
                                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.IoError, ex.Message);
                                return;
                            }
                            catch (System.Net.WebException webex)
                            {
                                if (request != null)
                                {
                                    request.Abort();
                                }
                                _logger.LogToFile("     XspManager Download Chunks :: " + webex.Message, LogActionStatus.Success, LogActionType.Exception);
                                // A retry resumes at the failed chunk's position after a
                                // five-second pause and increments tries, so repeated failures end
                                // in ConnectionError once tries passes _maxNumberToTry.
                                if (tries <= _maxNumberToTry)
                                {
                                    _logger.LogToFile("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), LogActionStatus.Success, LogActionType.Exception);
                                    Thread.Sleep(5000);
                                    GetNormalFilesThread(serverPageName, userName, password, machineName, GUID, files, chunkSize, fileSizeFromManager, position, bufferSize, fileHash, fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);
                                }
                                else
                                {
                                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, webex.Message);
                                }
                                return;
                            }
                            catch (System.Exception ex)
                            {
                                _logger.LogToFile("     XspManager Download Chunks :: " + ex.Message, LogActionStatus.Success, LogActionType.Exception);
                                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, ex.Message);
                                return;
                            }

                            // [accessToMemory End]

                            if (_abortSignal)
                            {
                                fs.Close();
                                DownloadAbortedInner?.Invoke(file.Value);
                                return;
                            }


                        }
                        // SetLength trims any old bytes beyond the reported size that OpenOrCreate
                        // kept from an earlier, longer file. Success is reported with the final
                        // size.
                        fs.SetLength(fileSize);
                        fs.Close();
                        ProgressDownloadSingleCompleteInner?.Invoke(file.Value.ToString(), true, DalvoniaErrorCodes.Success, fileSize);
                        // Resetting the offsets and chunkSize means every file after the first
                        // starts at byte 0 and uses the caller's chunk size again.
                        chunkOffSet = offset = 0;
                        chunkSize = nRequestedChunkSize;
                    }
                }
                catch (System.Net.WebException webex)
                {
                    _logger.LogToFile("     XspManager Download Chunks WebException: " + webex.Message, LogActionStatus.Failure, LogActionType.Exception);
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogToFile("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), LogActionStatus.Success, LogActionType.Exception);
                        Thread.Sleep(5000);
                        GetNormalFilesThread(serverPageName, userName, password, machineName, GUID, files, chunkSize, fileSizeFromManager, position, bufferSize, fileHash, fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);
                    }
                    else
                    {
                        ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, webex.Message);
                    }
                    return;
                }
                catch (System.IO.IOException ex)
                {
                    // IOException from creating the folder or opening the local file ends the
                    // whole run with IoError. Later files in the map are not attempted.
                    _logger.LogToFile("     XspManager Download Chunks IoError: " + ex.Message, LogActionStatus.Failure, LogActionType.Exception);
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.IoError, ex.Message);
                    return;
                }
                catch (System.Exception ex)
                {
                    _logger.LogToFile("     XspManager Download Chunks Exception: " + ex.Message, LogActionStatus.Failure, LogActionType.Exception);
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, ex.Message);
                    return;
                }
            }
            _logger.LogToFile("     XspManager Download Chunks", LogActionStatus.Failure, LogActionType.Order);

        }
        #endregion

        #region SmallFiles

        public void GetSmallFiles(string serverName, string userName, string password, string machineName, string GUID, GSFile[] gsFiles,string sUserID , string sMachineID)
        {
            // Clearing the shared abort flag here means an abort raised before this call does not
            // stop the new transfer. The thread method runs synchronously on the caller's thread
            // with tries starting at 0.
            _abortSignal = false;
            GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, 0, sUserID, sMachineID);
        }
        #endregion
    }
}
