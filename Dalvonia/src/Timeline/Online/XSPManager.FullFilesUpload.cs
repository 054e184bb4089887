/*
 * Uploads a batch of whole files to the XSP server in one POST and turns the server's error codes
 * into callbacks. A helper maps the result of a single chunked upload in the same way.
 * UploadMultiFiles clears the abort flag and calls SendFullFilesThread. That method sizes each
 * file, writes an XML description followed by every file's bytes into one memory stream, streams
 * it out in bufferSize pieces and reads the per-file codes from the reply. Results reach callers
 * only through the UploadCompleteInner, UploadMultiFilesCompleteInner and ErrorOccurredInner
 * events, plus progress, throttle and user-flag events; the upload methods return nothing. The
 * shared _abortSignal is reset by each public entry point and polled while sending, and network
 * failures and clock errors restart the whole batch by recursion with a higher try count.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Text;

using System.Web;
using Dalvonia;
using LanreNor;
using GenieLog;
using System.Collections.Generic;
using System.Security.Cryptography;
using Ionic.Zip;


namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// parse the error returned from the xsp machine
        /// </summary>
        private bool bParseResult(XSPManager.ErrorInfo oErrorInfo, bool bisLastChunck, OntheflyZipStreamClass OntheflyZipStream, ComStreamWrapper fsSource)
        {
            OnlineHandlerBase.GSFile gsfFile = oErrorInfo.gsfFile;
            string sErrorMessage = oErrorInfo.sErrorMessage;
            DalvoniaErrorCodes enumErrorCode = oErrorInfo.enumErrorCode;

            // Returns true only for Success on a chunk that isn't the last; every other outcome, a
            // finished upload included, returns false. Per-file outcomes go to UploadCompleteInner
            // with the file's source path, while the remaining codes go to ErrorOccurredInner with
            // the server's message.
            switch (enumErrorCode)
            {
                case DalvoniaErrorCodes.Success:
                    _logger.LogToFile("     XspManager UploadChunks .... Sucess", LogActionStatus.STATUS_SUCCESS, LogActionType.ACTION_WRITE);
                    // On the final chunk the source stream is closed first, then success is
                    // reported, then the on-the-fly zip state files for this source path are
                    // deleted; apart from DedupExist, no other case here deletes them.
                    if (bisLastChunck)
                    {
                        //this is the last chunck and final response
                        fsSource.Close();
                        UploadCompleteInner?.Invoke(gsfFile.fileSource, true, DalvoniaErrorCodes.Success);
                        OntheflyZipStream.vDeleteStateFilesOnComplete(gsfFile.fileSource);
                        return false;
                    }
                    else
                    {
                        //sent the chunck and waiting for final response
                        return true;
                    }
                // A server-side IO error fails only this file, reported through
                // UploadCompleteInner with false and IoError.
                case DalvoniaErrorCodes.IoError:
                    _logger.LogToFile("     XspManager UploadChunks IO Error (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    UploadCompleteInner?.Invoke(gsfFile.fileSource, false, DalvoniaErrorCodes.IoError);
                    return false;
                // Account- and machine-level errors go to ErrorOccurredInner rather than the per-file
                // callback UploadCompleteInner, since they affect every file, not just this one.
                case DalvoniaErrorCodes.AuthenticationError:
                    _logger.LogToFile("     XspManager UploadChunks AuthenticationError (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AuthenticationError, sErrorMessage);
                    return false;
                // AccessDenied sits among the account-level codes but is reported per file through
                // UploadCompleteInner rather than ErrorOccurredInner.
                case DalvoniaErrorCodes.AccessDenied:
                    _logger.LogToFile("     XspManager UploadChunks Access Denied (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    UploadCompleteInner?.Invoke(gsfFile.fileSource, false, DalvoniaErrorCodes.AccessDenied);
                    return false;
                    
                case DalvoniaErrorCodes.InternalException:
                    _logger.LogToFile("     XspManager UploadChunks Internal Exception (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, sErrorMessage);
                    return false;
                case DalvoniaErrorCodes.MachineSuspended:
                    _logger.LogToFile("     XspManager UploadChunks MachineSuspended (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.MachineSuspended, sErrorMessage);
                    return false;
                case DalvoniaErrorCodes.AccountSuspended:
                    _logger.LogToFile("     XspManager UploadChunks AccountSuspended (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AccountSuspended, sErrorMessage);
                    return false;
                case DalvoniaErrorCodes.UserSuspended:
                    _logger.LogToFile("     XspManager UploadChunks UserSuspended (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.UserSuspended, sErrorMessage);
                    return false;
                case DalvoniaErrorCodes.AccountExpired:
                    _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AccountExpired, sErrorMessage);
                    return false;
                case DalvoniaErrorCodes.MachineQuotaExceeded:
                    _logger.LogToFile("     XspManager UploadChunks MachineQuotaExceeded (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.MachineQuotaExceeded, sErrorMessage);
                    return false;
                case DalvoniaErrorCodes.DeletedMachine:
                    _logger.LogToFile("     XspManager UploadChunks DeletedMachine (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.DeletedMachine, sErrorMessage);
                    return false;
                // The two quota cases pass enumErrorCode, which here equals the case label, so
                // listeners get the same code they would from an explicit constant.
                case DalvoniaErrorCodes.UserQuotaExceeded:
                    _logger.LogToFile("     XspManager UploadChunks UserQuotaExceeded (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    ErrorOccurredInner?.Invoke(enumErrorCode, sErrorMessage);
                    return false;
                case DalvoniaErrorCodes.AccountQuotaExceeded:
                    _logger.LogToFile("     XspManager UploadChunks AccountQuotaExceeded (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    ErrorOccurredInner?.Invoke(enumErrorCode, sErrorMessage);
                    return false;
                // DedupExist is reported to listeners as a successful upload and clears the state
                // files just like the final-chunk success, but fsSource is not closed in this
                // case.
                case DalvoniaErrorCodes.DedupExist:
                    _logger.LogToFile("     XspManager UploadChunks DedupExist (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    UploadCompleteInner?.Invoke(gsfFile.fileSource, true, DalvoniaErrorCodes.Success);
                    OntheflyZipStream.vDeleteStateFilesOnComplete(gsfFile.fileSource);
                    return false;
                // The failure event fires before the log line, so a listener that throws skips the
                // log entry.
                case DalvoniaErrorCodes.FileAborted:
                    UploadCompleteInner?.Invoke(gsfFile.fileSource, false, DalvoniaErrorCodes.FileAborted);
                    _logger.LogToFile("     XspManager UploadChunks FileAborted ... ", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    return false;
                case DalvoniaErrorCodes.UploadIDNotExists:
                    _logger.LogToFile("     XspManager UploadChunks UploadIDNotExists (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    UploadCompleteInner?.Invoke(gsfFile.fileSource, false, DalvoniaErrorCodes.UploadIDNotExists);
                    return false;
                // XSPTransactionNotExist ends the upload with no log entry and no event, so
                // listeners hear nothing about this file from this method.
                case DalvoniaErrorCodes.XSPTransactionNotExist:
                    return false;
                // A paused file is only logged; no event fires and the zip state files are kept.
                case DalvoniaErrorCodes.FilePaused:
                    _logger.LogToFile("     XspManager UploadChunks FilePaused ... ", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    return false;
                // Any code not listed above is passed unchanged to ErrorOccurredInner together
                // with the server's message.
                default:
                    _logger.LogToFile("     XspManager UploadChunks InternalException-Default case (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    ErrorOccurredInner?.Invoke(enumErrorCode, sErrorMessage);
                    return false;

            }
        }

        /// <summary>
        /// Clears _abortSignal so an abort left over from an earlier run doesn't stop this one,
        /// then runs the upload on the calling thread with the try count at zero; the method
        /// returns only after the batch, and any retries, have finished.
        /// </summary>
        public void UploadMultiFiles(string serverName, string userName, string password, string machineName, string GUID,
         int maxFilestoUpload, int bufferSize, OnlineHandlerBase.GSFile[] gsFiles, string sMachineID, string sUserID)
        {
            _abortSignal = false;
            SendFullFilesThread(serverName, userName, password, machineName, GUID,
            maxFilestoUpload, bufferSize, gsFiles, 0, sMachineID, sUserID);
        }

        /// <summary>
        /// Send the full size files.
        /// </summary>
        /// <param name="serverName">Server name.</param>
        /// <param name="userName">User name.</param>
        /// <param name="password">Password.</param>
        /// <param name="machineName">Machine name.</param>
        /// <param name="GUID">GUID.</param>
        private void SendFullFilesThread(string serverName, string userName, string password, string machineName, string GUID,
         int maxFilestoUpload, int bufferSize, OnlineHandlerBase.GSFile[] gsFiles, int tries, string sMachineID, string sUserID)
        {
            _logger.LogToFile("     XspManager Upload Full Files", LogActionStatus.STATUS_MESSAGE, LogActionType.ACTION_WRITE);
            _logger.LogToFile("     XspManager Upload Full Files # of files: " + gsFiles.Length.ToString(), LogActionStatus.STATUS_MESSAGE, LogActionType.ACTION_WRITE);
            _logger.LogToFile("     XspManager Upload Full Files URI: " + serverName, LogActionStatus.STATUS_WARNING, LogActionType.ACTION_OTHER);
            // Declared outside the try so the finally block can drop the buffer whichever path
            // leaves the method.
            byte[] memStreamAsByteArray = null;
            Stream dataStream = null;
            try
            {
                // The timestamp is taken once per attempt and goes both into the TimeStamp header
                // and into the SH1 value sent as Password, so the two headers always share one
                // value; each retry calls GetTimeStamp again.
                String timeStamp = GetTimeStamp();
                // Progress events report this single name for the whole batch; flgInitialize makes
                // it the first file's source path only.
                string sCurrentFileName = null;
                bool flgInitialize = true;
                // These arrays are indexed like gsFiles: slot i of sourceFiles, isSent and
                // errorCodes describes the i-th input file, and the server's per-file answers are
                // matched to them by that position.
                string[] sourceFiles = new string[gsFiles.Length];
                bool[] isSent = new bool[gsFiles.Length];
                DalvoniaErrorCodes[] errorCodes = new DalvoniaErrorCodes[gsFiles.Length];
                int[] MaxActualSizes = new int[gsFiles.Length];
                OnlineHandlerBase.GSFile[] newGSFiles = new OnlineHandlerBase.GSFile[gsFiles.Length];

                int j = 0;
                long offset = 0;
                foreach (OnlineHandlerBase.GSFile gsfileSourceInput in gsFiles)
                {
                    if (flgInitialize == true)
                    {
                        sCurrentFileName = gsfileSourceInput.fileSource;
                        flgInitialize = false;
                    }
                    // Each file is opened only to learn its current length; the handle is closed
                    // at the end of the iteration and the bytes are read later by ConvFileToByte.
                    // A missing file throws IOException here, which the outer catch reports as
                    // IoError without retrying.
                    FileStream fsSource = new FileStream(LinuxToWindows(gsfileSourceInput.fileSource), FileMode.Open, FileAccess.Read);
                    // The rebuilt entry carries an empty lastByte array, the running offset, a
                    // zero after it and three empty strings; the remaining fields come from the
                    // input, and the destination path goes through LinuxToWindows.
                    byte[] lastByte = new byte[0];
                    OnlineHandlerBase.GSFile gsfileSource = new OnlineHandlerBase.GSFile(gsfileSourceInput.fileSource,
                                       LinuxToWindows(gsfileSourceInput.fileDestination),
                                       fsSource.Length, lastByte, gsfileSourceInput.isSystemFile, offset, 0,
                                       gsfileSourceInput.fileHash, gsfileSourceInput.fileCost,
                                       gsfileSourceInput.fileUnCompressedSize,
                                       gsfileSourceInput.fileCompressedSize, gsfileSourceInput.lModificationDate,
                                       gsfileSourceInput.IsThumbnail, gsfileSourceInput.nFileFlags,
                                       gsfileSourceInput.smallThumbHash,
                                       gsfileSourceInput.exifDataAsXML, gsfileSourceInput.nFilesAttributes,
                                       gsfileSourceInput.largeThumbHash,
                                       string.Empty, string.Empty, string.Empty);
                    // j advances on this line, so sourceFiles[j - 1] below lands in the same slot
                    // as this newGSFiles entry.
                    newGSFiles[j++] = gsfileSource;
                    // Offsets are running byte positions of each file in the payload after the XML
                    // header. For files of 100, 250 and 40 bytes they come out as 0, 100 and 350.
                    offset += fsSource.Length;
                    sourceFiles[j - 1] = gsfileSourceInput.fileSource;
                    fsSource.Close();
                }
                // The XML describes the rebuilt newGSFiles, offsets and lengths included, not the
                // caller's gsFiles.
                string InfoSerialized = "<?xml version='1.0' encoding='utf-8'?>";
                _logger.LogToFile("     XspManager Upload Full Files ManualSerialization/StringBuilder Start", LogActionStatus.STATUS_MESSAGE, LogActionType.ACTION_OTHER);
                InfoSerialized += ManualSerialization(newGSFiles);
                _logger.LogToFile("     XspManager Upload Full Files ManualSerialization/StringBuilder End", LogActionStatus.STATUS_MESSAGE, LogActionType.ACTION_OTHER);
                _logger.LogToFile("     XspManager Upload Full Files filesToUpload/Serialized: " + InfoSerialized.ToString(), LogActionStatus.STATUS_MESSAGE, LogActionType.ACTION_OTHER);
                dataStream = new MemoryStream();
                // The byte count of the UTF-8 header, not its character count, goes into
                // FilesXMLLength below, so the server can split the XML from the file data even
                // when paths hold multi-byte characters.
                byte[] arrFilesXml = System.Text.Encoding.UTF8.GetBytes(InfoSerialized.ToString());
                dataStream.Write(arrFilesXml, 0, arrFilesXml.Length);
                // File bytes are appended in the same order as gsFiles, so each file starts at the
                // offset recorded for it, provided its length matches the one taken in the sizing
                // pass.
                foreach (OnlineHandlerBase.GSFile gsfileToSend in gsFiles)
                {
                    byte[] arrFileBytes = ConvFileToByte(LinuxToWindows(gsfileToSend.fileSource));
                    dataStream.Write(arrFileBytes, 0, arrFileBytes.Length);
                }


                Uri uri = new Uri(serverName);
                HttpWebRequest uploadrequest = (HttpWebRequest)WebRequest.Create(uri);
                uploadrequest.Method = "POST";
                // Timeout is in milliseconds, so the request may wait up to one hour.
                uploadrequest.Timeout = 3600000;
                uploadrequest.Headers.Add("Email", userName);
                // The Password header carries the SH1 result of the user name, password and the
                // timestamp taken above.
                uploadrequest.Headers.Add("Password", SH1(userName, password, timeStamp));
                uploadrequest.Headers.Add("FilesXMLLength", arrFilesXml.Length.ToString());
                uploadrequest.Headers.Add("machineName", machineName);
                uploadrequest.Headers.Add("MachineGUID", GUID);
                uploadrequest.Headers.Add("TimeStamp", timeStamp);

                // The whole batch is labelled from the first file: if gsFiles[0] is a thumbnail,
                // the action is UploadThumbs and only that file's EXIF XML is sent, base64-encoded
                // through sEncodeBase64. An empty gsFiles fails here at the latest with an
                // IndexOutOfRangeException, which the outer catch reports as InternalException.
                if (!gsFiles[0].IsThumbnail)
                {
                    uploadrequest.Headers.Add("Action", "PutFullFiles");

                }
                else
                {
                    uploadrequest.Headers.Add("Action", "UploadThumbs");
                    string sExifDataAsXml = gsFiles[0].exifDataAsXML;
                    if (!string.IsNullOrEmpty(sExifDataAsXml))
                    {
                        uploadrequest.Headers.Add("Exif64", sEncodeBase64(sExifDataAsXml));
                    }

                }
                uploadrequest.Headers.Add("UserID", sUserID);
                uploadrequest.Headers.Add("MachineID", sMachineID);
                uploadrequest.ContentType = "text/plain; charset=utf-8";
                uploadrequest.KeepAlive = true;
                uploadrequest.Accept = "*/*";
                uploadrequest.UserAgent = "User-Agent: Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1; Trident/4.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; InfoPath.2; Alexa Toolbar)";
                uploadrequest.KeepAlive = true;
                // The array is as long as the whole payload, but when the payload is larger than
                // bufferSize only its first bufferSize bytes serve as the send buffer.
                memStreamAsByteArray = new byte[dataStream.Length];

                try
                {
                    // Rewinds the stream, which the writes above left at its end.
                    dataStream.Position = 0;
                    int sentBytes = 0;
                    int totalSentBytes = 0;
                    int bytesToRead = bufferSize;
                    long totalSentBeforeCurrent = 0;
                    long totalSentNow;

                    // The first read takes at most bufferSize bytes. For a 2500-byte payload and a
                    // bufferSize of 1000 it reads 1000; with a bufferSize of 4000 it reads all
                    // 2500 at once.
                    if (bytesToRead > memStreamAsByteArray.Length)
                    {
                        sentBytes = dataStream.Read(memStreamAsByteArray, 0, memStreamAsByteArray.Length);
                    }
                    else
                    {
                        dataStream.Position = 0;
                        sentBytes = dataStream.Read(memStreamAsByteArray, 0, bytesToRead);
                    }


                    // lLength counts the bytes still to send, while lLengthSent keeps the total
                    // length for progress events.
                    long lLength = dataStream.Length;
                    long lLengthSent = dataStream.Length;
                    using (Stream stream = uploadrequest.GetRequestStream())
                    {
                        int nBytesReadAfterFirst = 0;
                        // Each pass writes the chunk read last, then reads the next one of the
                        // same size. Tracing 2500 bytes with a bufferSize of 1000: writes of 1000,
                        // 1000 and 500 bring lLength to 1500, 500 and 0, and the read after the
                        // last write returns 0.
                        while (lLength != 0)
                        {
                            stream.Write(memStreamAsByteArray, 0, sentBytes);
                            totalSentBytes = totalSentBytes + sentBytes;
                            lLength = lLength - sentBytes;
                            sentBytes = dataStream.Read(memStreamAsByteArray, 0, sentBytes);
                            totalSentNow = totalSentBeforeCurrent + totalSentBytes;
                            nBytesReadAfterFirst = nBytesReadAfterFirst + sentBytes;
                            if (sentBytes > 0)
                            {
                                // The event gets the bytes written so far against the whole
                                // payload length, plus the size of the chunk just read but not yet
                                // written; in the trace above it fires at 1000 and 2000 of 2500. A
                                // payload sent in one pass raises no progress event at all.
                                UploadProgressInner?.Invoke(sCurrentFileName, totalSentNow, lLengthSent, gsFiles.Length, sentBytes);
                            }
                            // Throttling runs synchronously after every chunk, so a slow handler
                            // slows the upload itself.
                            ThrottleInner?.Invoke();  //Throttle
                            // An abort leaves in the middle of the body: the using block disposes
                            // the request stream, no response is read, and no completion or error
                            // event fires, though the finally block still runs.
                            if (_abortSignal)
                            {
                                return;
                            }
                        }
                    }
                    dataStream.Close();
                    _logger.LogToFile("     XspManager UploadFullFiles Start waitting Response", LogActionStatus.STATUS_MESSAGE, LogActionType.ACTION_OTHER);
                    string responseContentsTxt = "";
                    WebHeaderCollection responseHeaders;
                    // GetResponse raises WebException for HTTP error statuses as well as for
                    // network failures, and both end in the retry path below.
                    using (HttpWebResponse response = (HttpWebResponse)uploadrequest.GetResponse())
                    {
                        _logger.LogToFile("     XspManager UploadFullFiles End waitting Response", LogActionStatus.STATUS_MESSAGE, LogActionType.ACTION_OTHER);
                        responseHeaders = response.Headers;
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            // Starting from null means a missing response stream is treated the
                            // same as an empty body.
                            responseContentsTxt = null;
                            if (responseStream != null)
                            {
                                using (StreamReader reader = new StreamReader(responseStream, System.Text.Encoding.UTF8))
                                {
                                    responseContentsTxt = reader.ReadToEnd();
                                    reader.Close();
                                }
                                responseStream.Close();
                            }
                        }
                        response.Close();
                    }

                    // Missing headers and an empty body are thrown as WebException, so the catch
                    // below retries them like a dropped connection, up to the same try limit.
                    if (responseHeaders == null)
                    {
                        throw new WebException("Failed fetching response headers");
                    }

                    if (string.IsNullOrEmpty(responseContentsTxt))
                    {
                        throw new WebException("Failed fetching response");
                    }


                    // A header the server doesn't send comes back as null. A non-numeric errorCode
                    // makes Convert.ToInt32 throw FormatException, which the general catch reports
                    // as InternalException.
                    string sErrorCode = responseHeaders["errorCode"];
                    string sErrorMessage = responseHeaders["errorMessage"];
                    System.Xml.XmlDocument xmldoc = new XmlDocument();
                    // The body is parsed only on success: the part before the first CRLF CRLF is
                    // loaded as XML and the rest is ignored. A parse failure is only logged and
                    // leaves xmldoc empty, so the File loop below finds nothing and every file is
                    // reported as not sent.
                    if (System.Convert.ToInt32(sErrorCode) == (int)DalvoniaErrorCodes.Success)
                    {
                        try
                        {
                            string[] separatingStrings = { "\r\n\r\n" };
                            string[] arrResponseParts = responseContentsTxt.Split(separatingStrings, System.StringSplitOptions.None);

                            xmldoc.LoadXml(arrResponseParts[0]);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogToFile("     XspManager UploadFullFiles Error while reading Deleted Files : " + ex.Message, LogActionStatus.STATUS_MESSAGE, LogActionType.ACTION_OTHER);
                        }

                    }
                    try
                    {
                        // UserFlags is parsed as an int and delivered through BeginInvoke, so
                        // listeners run asynchronously and this method doesn't wait for them; a
                        // malformed value or a failure starting the call is swallowed by the empty
                        // catch.
                        if (responseHeaders["UserFlags"] != null)
                        {
                            _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " + responseHeaders["UserFlags"].ToString(), LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                            UserFlagsEventInner?.BeginInvoke(int.Parse(responseHeaders["UserFlags"].ToString()), null, null);
                        }
                        else
                        {
                            _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);

                        }
                    }
                    catch
                    {
                    }

                    // TimeDifference is used only by the InvalidTimeStamp case, where FixTimeStamp
                    // receives it together with _TempFolder.
                    string timeDiff = string.Empty;
                    if (responseHeaders["TimeDifference"] != null)
                    {
                        timeDiff = responseHeaders["TimeDifference"];
                    }
                    // A failure in ParseMachineInfo is logged and doesn't stop the rest of the
                    // result handling.
                    try
                    { ParseMachineInfo(responseHeaders); }
                    catch (Exception ex)
                    {
                        _logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + ex.Message, LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                    }

                    // A missing errorCode header is reported through ErrorOccurredInner and ends the
                    // upload.
                    if (sErrorCode != null)
                    {
                        _logger.LogToFile("     XspManager Upload Full Files ReturedErrorCode: " + sErrorCode.ToString(), LogActionStatus.STATUS_WARNING, LogActionType.ACTION_OTHER);
                    }
                    else
                    {
                        _logger.LogToFile("     XspManager Upload Full Files Missing ErrorCode From XSP Server.", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_OTHER);
                        ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, "Missing ErrorCode From XSP Server.");
                        return;
                    }

                    // On success the n-th File element answers for the n-th file in the request,
                    // so the server has to list them in request order. Any code other than Success
                    // marks that file unsent and is kept as-is in errorCodes. Fewer elements leave
                    // the trailing files false with the enum's default code; more elements than
                    // files end in the InternalException catch.
                    if (System.Convert.ToInt32(sErrorCode) == (int)DalvoniaErrorCodes.Success)
                    {
                        int nFilesCount = xmldoc.GetElementsByTagName("File").Count;
                        for (int nFile = 0; nFile < nFilesCount; nFile++)
                        {
                            if (System.Convert.ToInt32(xmldoc.GetElementsByTagName("File")[nFile].InnerText.Trim()) == (int)DalvoniaErrorCodes.Success)
                            {
                                isSent[nFile] = true;
                            }
                            else
                            {
                                isSent[nFile] = false;
                            }
                            errorCodes[nFile] = (DalvoniaErrorCodes)System.Convert.ToInt32(xmldoc.GetElementsByTagName("File")[nFile].InnerText.Trim());
                        }
                        // The batch result goes out as one event carrying the four arrays, all
                        // indexed like gsFiles.
                        UploadMultiFilesCompleteInner?.Invoke(sourceFiles, isSent, errorCodes, MaxActualSizes);
                        return;
                    }
                    // Request-wide failure codes end the batch through ErrorOccurredInner with the
                    // server's message, so no file in the batch gets a result of its own.
                    switch (System.Convert.ToInt32(sErrorCode))
                    {
                        case (int)DalvoniaErrorCodes.InternalException:
                            _logger.LogToFile("     XspManager Upload Full Files Internal Exeption (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, sErrorMessage);
                            return;
                        case (int)DalvoniaErrorCodes.AuthenticationError:
                            _logger.LogToFile("     XspManager Upload Full Files AuthenticationError (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AuthenticationError, sErrorMessage);
                            return;
                        case (int)DalvoniaErrorCodes.MachineQuotaExceeded:
                            _logger.LogToFile("     XspManager Upload Full Files MachineQuotaExceeded (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.MachineQuotaExceeded, sErrorMessage);
                            return;
                        case (int)DalvoniaErrorCodes.MachineSuspended:
                            _logger.LogToFile("     XspManager Upload Full Files MachineSuspended (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.MachineSuspended, sErrorMessage);
                            return;
                        case (int)DalvoniaErrorCodes.AccountSuspended:
                            _logger.LogToFile("     XspManager Upload Full Files AccountSuspended (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AccountSuspended, sErrorMessage);
                            return;
                        case (int)DalvoniaErrorCodes.UserSuspended:
                            _logger.LogToFile("     XspManager Upload Full Files UserSuspended (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.UserSuspended, sErrorMessage);
                            return;
                        case (int)DalvoniaErrorCodes.AccountExpired:
                            _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AccountExpired, sErrorMessage);
                            return;
                        case (int)DalvoniaErrorCodes.UserQuotaExceeded:
                            _logger.LogToFile("     XspManager Upload Full Files UserQuotaExceeded (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.UserQuotaExceeded, sErrorMessage);
                            return;
                        case (int)DalvoniaErrorCodes.AccountQuotaExceeded:
                            _logger.LogToFile("     XspManager Upload Full Files AccountQuotaExceeded (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AccountQuotaExceeded, sErrorMessage);
                            return;
                        case (int)DalvoniaErrorCodes.DeletedMachine:
                            _logger.LogToFile("     XspManager Upload Full Files DeletedMachine (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.DeletedMachine, sErrorMessage);
                            return;
                        // The clock offset is corrected and the whole batch is sent again, counting
                        // the try like a network retry.
                        case (int)DalvoniaErrorCodes.InvalidTimeStamp:
                            _logger.LogToFile("     XspManager Upload Full Files InvalidTimeStamp (Server Side)", LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                            FixTimeStamp(timeDiff, _TempFolder);
                            // Retries go on while tries is at most _maxNumberToTry: with a limit
                            // of 3, attempts run with tries 0 to 4, five in all, before the error
                            // is reported. Unlike the WebException path there is no pause, and the
                            // retry takes a fresh GetTimeStamp value after FixTimeStamp.
                            if (tries <= _maxNumberToTry) SendFullFilesThread(serverName, userName, password, machineName, GUID,
                            maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID);
                            else ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InvalidTimeStamp, "The clock stays off from the server's");
                            return;
                        // Unknown codes are cast to DalvoniaErrorCodes unchanged, so listeners may
                        // receive values outside the named members.
                        default:
                            _logger.LogToFile("     XspManager Upload Full Files Default Case (Server Side): " + sErrorCode.ToString(), LogActionStatus.STATUS_WARNING, LogActionType.ACTION_READ);
                            ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)System.Convert.ToInt32(sErrorCode), sErrorMessage);
                            return;
                    }


                }
                catch (IOException ex)
                {
                    // An IOException while writing the body or reading the reply aborts the
                    // request and reports IoError, with no retry.
                    if (uploadrequest != null)
                    {
                        uploadrequest.Abort();
                    }
                    _logger.LogToFile("     XspManager Upload Full Files:" + ex.Message, LogActionStatus.STATUS_WARNING, LogActionType.ACTION_ERROR);
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.IoError, ex.Message.ToString());
                    return;
                }
                catch (WebException ex)
                {
                    // Abort cancels the pending request before the retry. The retry is a recursive
                    // call after a 5-second pause that rebuilds the payload from disk and computes
                    // the credentials hash again, under the same try limit as the InvalidTimeStamp
                    // case.
                    uploadrequest.Abort();

                    _logger.LogToFile("     XspManager Upload Full Files:" + ex.Message, LogActionStatus.STATUS_WARNING, LogActionType.ACTION_ERROR);
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogToFile("     XspManager Upload Full Files WebException Number of Tries: " + tries.ToString(), LogActionStatus.STATUS_WARNING, LogActionType.ACTION_ERROR);
                        System.Threading.Thread.Sleep(5000);
                        SendFullFilesThread(serverName, userName, password, machineName, GUID,
                        maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID);
                    }
                    else
                    {
                        ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, ex.Message.ToString());
                    }
                    return;
                }
                catch (Exception ex)
                {
                    // Anything else, such as an unparsable errorCode or File value, aborts the
                    // request and is reported as InternalException without a retry.
                    uploadrequest.Abort();

                    _logger.LogToFile("     XspManager Upload Full Files:" + ex.Message, LogActionStatus.STATUS_WARNING, LogActionType.ACTION_ERROR);
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, ex.Message.ToString());
                    return;
                }
            }
            catch (IOException ex)
            {
                // The outer catches cover failures before the request exists, mainly opening,
                // sizing or reading the files and building the XML, so no request needs aborting.
                _logger.LogToFile("     XspManager Upload Full Files:" + ex.Message, LogActionStatus.STATUS_WARNING, LogActionType.ACTION_ERROR);
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.IoError, ex.Message.ToString());
                return;
            }
            catch (WebException ex)
            {
                // A WebException at this level is retried with the same limit and pause as the
                // inner handler.
                _logger.LogToFile("     XspManager Upload Full Files:" + ex.Message, LogActionStatus.STATUS_WARNING, LogActionType.ACTION_ERROR);
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogToFile("     XspManager Upload Full Files WebException Number of Tries: " + tries.ToString(), LogActionStatus.STATUS_WARNING, LogActionType.ACTION_ERROR);
                    System.Threading.Thread.Sleep(5000);
                    SendFullFilesThread(serverName, userName, password, machineName, GUID,
                    maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID);
                }
                else
                {
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, ex.Message.ToString());
                }
                return;
            }
            catch (Exception ex)
            {
                _logger.LogToFile("     XspManager Upload Full Files:" + ex.Message, LogActionStatus.STATUS_WARNING, LogActionType.ACTION_ERROR);
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, ex.Message.ToString());
                return;
            }
            finally
            {
                // The finally block runs on every exit, aborts and retries included, dropping the
                // local reference to the payload-sized buffer and forcing a full collection; with
                // recursive retries, each outer frame runs its own block after the inner attempts
                // return.
                if (memStreamAsByteArray != null)
                {
                    memStreamAsByteArray = null;
                }
                GC.Collect();
            }
        }

        /// <summary>
        /// Gets the normal file from the server.
        /// </summary>
        /// <param name="serverPageName">Server page name.</param>
        /// <param name="userName">User name.</param>
        /// <param name="password">Password.</param>
        /// <param name="machineName">Machine name.</param>
        /// <param name="GUID">GUID.</param>
        /// <param name="files">Files.</param>
        /// <param name="chunkSize">Chunk size.</param>
        /// <param name="fileSize">File size.</param>
        /// <param name="offset">Offset.</param>
        /// <param name="bufferSize">Buffer size.</param>
        public void GetNormalFiles(string serverPageName, string userName, string password, string machineName, string GUID, Dictionary<string, string> files, int chunkSize,
                          long fileSize, long offset, int bufferSize, string fileHash,
                          long fileCompressedSize, long fileUnCompressedSize,
            string sUserID, string sMachineID)
        {
            // Clears _abortSignal for the new transfer, then passes everything to
            // GetNormalFilesThread with the try count at zero; this call puts sUserID before
            // sMachineID, the reverse of the order SendFullFilesThread takes.
            _abortSignal = false;
            GetNormalFilesThread(serverPageName, userName, password, machineName, GUID, files, chunkSize, fileSize,
                                  offset, bufferSize, fileHash, fileCompressedSize, fileUnCompressedSize,
                                  0, sUserID, sMachineID);
        }
    }
}
