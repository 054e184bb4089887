/*
 * Downloads a batch of files from the XSP server in one POST, and asks the server to delete files.
 * Results are reported through the class's event callbacks rather than through return values.
 * GetSmallFilesThread sends an XML list of the wanted files and reads the whole response body into
 * memory. It splits that body at the first blank line into an XML manifest and a block of file
 * bytes, then writes each file the manifest marks as good to its requested local path. DeleteFiles
 * posts an XML list of paths and maps the server's errorCode header to a completion event or an
 * error event. Both methods sign each attempt with a fresh timestamp, and retry by calling
 * themselves with tries + 1 until tries exceeds _maxNumberToTry.
 */
using System;
using System.Text;
using System.Net;
using System.Threading;
using System.Xml;
using System.IO;
using LanreNor;
using GenieLog;
using OnlineHandlerBase;



namespace Timeline.Online
{
    /// <summary>
    /// Dalvonia XSP Server Handler
    /// </summary>
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Makes one download attempt, and starts the next attempt by recursion when the failure
        /// can be retried. Because the check is tries &lt;= _maxNumberToTry, tries starting at 1
        /// with _maxNumberToTry of 3 gives attempts 1, 2, 3 and 4 before ErrorOccurredInner fires.
        /// Outcomes reach the caller only as events: MultiFilesCompleteInner on success,
        /// DownloadAbortedInner on a user abort, ErrorOccurredInner otherwise.
        /// </summary>
        private void GetSmallFilesThread(string serverName, string userName, string password, string machineName, string GUID, GSFile[] gsFiles, int tries, string sUserID, string sMachineID)
        {
            _logger.LogToFile("     XspManager Download Full Files", LogActionStatus.LOG_INFO, LogActionType.LOG_OTHER);
            _logger.LogToFile("     XspManager Download Full Files URI: " + serverName, LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
            _logger.LogToFile("     XspManager Download Full Files # of Files: " + gsFiles.Length.ToString(), LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
            // Declared outside the try so the WebException handler at the end can abort the
            // request.
            HttpWebRequest httpWebRequest = null;
            try
            {
                // One timestamp per attempt. It goes both into the timeStamp header and into SH1,
                // so a retry signs with a new value.
                string timeStamp = GetTimeStamp();
                // fileSource and fileDestination follow gsFiles order. fileDestination is later
                // paired by index with the server's manifest entries.
                string[] fileSource = new string[gsFiles.Length];
                string[] fileDestination = new string[gsFiles.Length];
                // k and j always advance together, so both equal the loop index.
                int k = 0, j = 0;
                String serverFolder = null;
                string sFilesXml = string.Empty;

                foreach (GSFile gsFile in gsFiles)
                {
                    // serverFolder ends up as the first file's destination and identifies this
                    // batch in the progress and abort events.
                    if (serverFolder == null)
                        serverFolder = gsFile.fileDestination;

                    fileSource[k] = gsFile.fileSource;
                    fileDestination[j] = gsFile.fileDestination;
                    // Paths are converted with LinuxToWindows, and every value is passed through
                    // XmlConvert.EncodeLocalName, which replaces characters not allowed in an XML
                    // name with _xHHHH_ escapes. For example, a space in a path travels as
                    // _x0020_.
                    sFilesXml += "<File><Source>" + XmlConvert.EncodeLocalName(LinuxToWindows(gsFile.fileSource.ToString())) + "</Source><Destination>" + XmlConvert.EncodeLocalName(LinuxToWindows(gsFile.fileDestination.ToString())) + "</Destination><FileHash>" + XmlConvert.EncodeLocalName(gsFile.fileHash.ToString()) + "</FileHash><fileCompressedSize>" + XmlConvert.EncodeLocalName(gsFile.fileCompressedSize.ToString()) + "</fileCompressedSize><fileUnCompressedSize>" + XmlConvert.EncodeLocalName(gsFile.fileUnCompressedSize.ToString()) + "</fileUnCompressedSize></File>";
                    k++;
                    j++;
                }

                StringBuilder strXML = new StringBuilder();
                strXML.Append("<?xml version='1.0' encoding='utf-8'?>");
                strXML.Append("<Files>" + sFilesXml + "</Files>");

                _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                _logger.LogToFile("     XspManager Download Full Files XML Cliend to Server: " + strXML.ToString(), LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);

                // ContentLength must be the UTF-8 byte count, not the character count, because
                // non-ASCII characters in paths take more than one byte.
                byte[] bts = Encoding.UTF8.GetBytes(strXML.ToString());
                httpWebRequest = (HttpWebRequest)WebRequest.Create(serverName);
                httpWebRequest.Accept = "*/*";
                // One hour in milliseconds. It bounds GetRequestStream and GetResponse, not each
                // individual Read of the body.
                httpWebRequest.Timeout = 3600000;
                httpWebRequest.Headers.Add("userName", userName);
                // The raw password is never sent; the header carries SH1's result over the user
                // name, the password and this attempt's timestamp.
                httpWebRequest.Headers.Add("passWord", SH1(userName, password, timeStamp));
                httpWebRequest.Headers.Add("machineName", machineName);
                httpWebRequest.Headers.Add("GUID", GUID);
                httpWebRequest.Headers.Add("BuildNumber", _BuildNumber.ToString());
                httpWebRequest.Headers.Add("timeStamp", timeStamp);
                httpWebRequest.Headers.Add("UserID", sUserID);
                httpWebRequest.Headers.Add("MachineID", sMachineID);
                // Action names the operation for the server; DeleteFiles sends Delete on the same
                // kind of request.
                httpWebRequest.Headers.Add("Action", "DownloadMultipleFile");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentLength = bts.Length;
                httpWebRequest.Headers.Add("SOAPAction", "DorteDor/GetFiles");
                httpWebRequest.ContentType = "text/xml";
                httpWebRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1; .NET CLR 2.0.50727; .NET CLR 3.0.04506.648; .NET CLR 3.5.21022)";
                httpWebRequest.Headers.Add("Accept-Language", "en-us");

                // The inner try turns an IOException from writing the body or reading the response
                // into a retry. The read loop and the Success case have their own handlers and
                // return before this one is reached.
                try
                {
                    using (Stream stream = httpWebRequest.GetRequestStream())
                    {
                        stream.Write(bts, 0, bts.Length);
                    }

                    _logger.LogToFile("     XspManager DownloadFullFiles Start waitting Response", LogActionStatus.LOG_INFO, LogActionType.LOG_FILE);
                    using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        _logger.LogToFile("     XspManager DownloadFullFiles End waitting Response", LogActionStatus.LOG_INFO, LogActionType.LOG_FILE);

                        WebHeaderCollection headers = response.Headers;

                        // Convert.ToInt32 returns 0 for a null string. A missing Content-Length
                        // therefore gives an empty buffer and skips the read loop. If the
                        // errorCode is then Success, the missing blank line ends the attempt as
                        // InternalException.
                        string strctl = headers["Content-Length"];

                        int ictl = Convert.ToInt32(strctl);

                        Int32 BytesRead = 0;
                        Int32 totalRead = 0;
                        Int32 startIndex = 0;

                        Int32 intBuffer = 1024 * 4;

                        // The whole body is held in memory at the size the header announced; bytes
                        // past that length are never read.
                        byte[] bufferFinal = new byte[Convert.ToInt32(strctl)];

                        // Shrinks the chunk size so that a body shorter than 4 KB is read without
                        // asking for more bytes than the buffer holds.
                        if ((Convert.ToInt32(strctl)) < intBuffer)
                            intBuffer = Convert.ToInt32(strctl);

                        using (Stream responseStream = response.GetResponseStream())
                        {
                            //Read the Entire Response
                            while (ictl != 0)
                            {

                                try
                                {
                                    // Read may return fewer bytes than requested, which is why
                                    // startIndex advances by BytesRead rather than by intBuffer. A
                                    // return of 0 while bytes are still owed means the stream
                                    // ended early. That case is raised as an IOException so it
                                    // takes the same retry path as a broken connection.
                                    BytesRead = responseStream.Read(bufferFinal, startIndex, intBuffer);
                                    if (BytesRead == 0) throw new IOException("The response ended before its length");
                                }
                                catch (IOException e)
                                {
                                    // This attempt is torn down and, within the limit, a whole new
                                    // attempt starts after five seconds. The nested attempt runs
                                    // inside this response's using block, which disposes the
                                    // response only after the nested call returns.
                                    responseStream.Close();

                                    if (httpWebRequest != null)
                                        httpWebRequest.Abort();

                                    _logger.LogToFile("     XspManager Download Full Files IOException: " + e.Message, LogActionStatus.LOG_ERROR, LogActionType.LOG_GENERIC);
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogToFile("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), LogActionStatus.LOG_SUCCESS, LogActionType.LOG_GENERIC);
                                        Thread.Sleep(5000);
                                        GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, tries + 1, sUserID, sMachineID);
                                    }
                                    else
                                    {
                                        ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, e.Message);
                                    }

                                    return;
                                }
                                // Worked example with a length of 10000 and 4096-byte chunks: two
                                // full reads leave ictl at 1808, so the last request asks for
                                // exactly 1808. A short read of 1000 instead leaves 9000 owed, and
                                // the chunk size stays 4096.
                                totalRead += BytesRead;
                                startIndex += BytesRead;
                                ictl -= BytesRead;

                                if (ictl < intBuffer)
                                    intBuffer = ictl;

                                // Arguments are the batch key, bytes so far, total body length,
                                // number of requested files, and bytes in this chunk.
                                DownloadProgressInner?.Invoke(serverFolder, totalRead, Convert.ToInt32(strctl), fileSource.Length, BytesRead);

                                // Invoked once per chunk, between reads.
                                ThrottleInner?.Invoke();

                                //Abort
                                if (_abortSignal == true)
                                {
                                    responseStream.Close();
                                    _logger.LogToFile("     XspManager DownloadFullFiles User Abort", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                                    DownloadAbortedInner?.Invoke(serverFolder);
                                    return;
                                }

                            }

                            //Full response is complete
                            if (responseStream != null)
                                responseStream.Close();
                        }


                        // The errorCode header is examined only after the whole body has been
                        // read. When it is absent, InternalException is reported with no retry.
                        if (headers["errorCode"] == null)
                        {
                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, "Missing ErrorCode From XSP Server.");

                            return;
                        }

                        int nErrorCode = Convert.ToInt32(headers["errorCode"].ToString());

                        // Read without a null check. A missing errorMessage header throws
                        // NullReferenceException here, and the outer catch reports it as
                        // InternalException.
                        string errorMessage = headers["errorMessage"].ToString();

                        string errorCode = nErrorCode.ToString();

                        string strTimestampMisMatch = string.Empty;

                        // Kept for the InvalidTimeStamp case; it stays empty when the server sends
                        // no TimeDifference.
                        if (headers["TimeDifference"] != null)
                        {
                            strTimestampMisMatch = headers["TimeDifference"].ToString();
                        }
                        // Only the header's presence matters. Its value is not parsed, and
                        // subscribers receive the default MachineStatusInfo.
                        if (headers["MachineStatus"] != null)
                        {
                            MachineStatusInfoInner?.Invoke(default(MachineStatusInfo));
                        }

                        switch ((DalvoniaErrorCodes)Convert.ToInt32(errorCode))
                        {
                            case DalvoniaErrorCodes.Success:
                                // Expected body layout: a UTF-8 XML manifest, two LF bytes, then
                                // the file data section.
                                try
                                {

                                    int counter = 0;
                                    int loc = 0;
                                    // Scans for two consecutive LF (10) bytes. Stopping at length
                                    // - 1 keeps the loc + 1 lookahead inside the buffer.
                                    while (loc < Convert.ToInt32(strctl) - 1)
                                    {
                                        if (bufferFinal[loc] == 10)
                                        {
                                            _logger.LogToFile("     XspManager DownloadFullFiles Found the FIRST (\n)", LogActionStatus.LOG_INFO, LogActionType.LOG_FILE);
                                            if (bufferFinal[loc + 1] == 10)
                                            {
                                                _logger.LogToFile("     XspManager DownloadFullFiles Found the SECOND (\n)", LogActionStatus.LOG_INFO, LogActionType.LOG_FILE);
                                                counter = loc + 2;
                                                break;
                                            }
                                            else
                                            {
                                                // A lone LF: the byte after it was just checked and
                                                // is not an LF, so the scan steps past both bytes.
                                                loc += 2;
                                            }
                                        }
                                        else
                                        {
                                            loc++;
                                        }
                                    }
                                    // counter stays 0 only when no LF pair was found. The whole
                                    // body is logged as text and reported as InternalException
                                    // without a retry.
                                    if (counter == 0)//Last two lines after XML are missing i.e. \n\n if counter is 0 (Zero).
                                    {
                                        _logger.LogToFile("     XspManager DownloadFullFiles (\n\n) is Missing " + Encoding.UTF8.GetString(bufferFinal), LogActionStatus.LOG_INFO, LogActionType.LOG_FILE);
                                        ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, string.Empty);
                                        return;
                                    }
                                    MemoryStream xmlstream = new MemoryStream();
                                    // Example: a 120-byte manifest at bytes 0 to 119 with LFs at
                                    // 120 and 121 gives loc 120 and counter 122. The manifest is
                                    // then the first counter - 2 = 120 bytes.
                                    xmlstream.Write(bufferFinal, 0, counter - 2);
                                    string sResponseXml = Encoding.UTF8.GetString(xmlstream.ToArray());

                                    _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                                    _logger.LogToFile("     XspManager Download Full Files XML Server to Client: " + sResponseXml, LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                                    _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);


                                    // This document is loaded only so that malformed XML throws
                                    // and lands in catch (Exception) as InternalException. A null
                                    // XmlResolver stops the parser from fetching external
                                    // resources such as a referenced DTD.
                                    XmlDocument xResponse = new XmlDocument();
                                    xResponse.XmlResolver = null;
                                    xResponse.LoadXml(sResponseXml);

                                    // The same manifest text is parsed into entries that give each
                                    // file's errorCode, fileSize, offset and fileDestination.
                                    GSFile[] serverResponse = DeserializeGSFiles(sResponseXml);

                                    // Sums fileSize over every entry, including failed ones. If
                                    // counter + totalSize runs past the buffer, the Write below
                                    // throws ArgumentException, which is reported as
                                    // InternalException.
                                    long totalSize = 0;
                                    foreach (GSFile oFile in serverResponse)
                                    {
                                        totalSize += oFile.fileSize;
                                    }

                                    int sizeOfArray = serverResponse.Length;

                                    string[] _FilesPath;   // name of the files
                                    int[] _CompressedSize;      // Compressed  size of the files
                                    bool[] _IsSuccess;
                                    DalvoniaErrorCodes[] _ErrorCode; // Error value for the file


                                    _FilesPath = new string[sizeOfArray];
                                    _CompressedSize = new int[sizeOfArray];
                                    _IsSuccess = new bool[sizeOfArray];
                                    _ErrorCode = new DalvoniaErrorCodes[sizeOfArray];

                                    // Copies the data section so it can be sliced into per-file
                                    // arrays. Position is reset because Write leaves it at the
                                    // end.
                                    MemoryStream msAllFilesStream = new MemoryStream();
                                    msAllFilesStream.Write(bufferFinal, counter, (Int32)totalSize);
                                    msAllFilesStream.Position = 0;

                                    object[] arrFilesContent = new object[serverResponse.Length];

                                    // Good entries take the next fileSize bytes in sequence, and
                                    // failed entries get an empty array without consuming
                                    // anything. Example with sizes 100, a failed entry, then 50:
                                    // the good files take bytes 0 to 99 and 100 to 149 of the
                                    // section.
                                    for (int fileIndex = 0; fileIndex < serverResponse.Length; fileIndex++)
                                    {
                                        if (serverResponse[fileIndex].errorCode == 0)
                                        {
                                            byte[] arrFileBytes = new byte[(int)serverResponse[fileIndex].fileSize];
                                            // The count returned by Read is not checked; if fewer
                                            // bytes remain, the tail of arrFileBytes stays zero.
                                            msAllFilesStream.Read(arrFileBytes, 0, (int)serverResponse[fileIndex].fileSize);
                                            arrFilesContent[fileIndex] = arrFileBytes;
                                        }
                                        else
                                        {
                                            byte[] arrFileBytes = new byte[0];
                                            arrFilesContent[fileIndex] = arrFileBytes;
                                        }
                                    }

                                    int readerCounter = 0;

                                    _logger.LogToFile("     XspManager DownloadFullFiles START Writing on HD", LogActionStatus.LOG_INFO, LogActionType.LOG_OTHER);

                                    /*-- Start of writing on disk --*/
                                    for (int i = 0; i < arrFilesContent.Length; i++)
                                    {
                                        // Pairs the request's fileDestination[i] with the
                                        // manifest's serverResponse[i], so the manifest must list
                                        // entries in request order. An entry beyond gsFiles.Length
                                        // raises IndexOutOfRangeException, which becomes
                                        // InternalException.
                                        if (Convert.ToInt32(serverResponse[i].errorCode) == 0)
                                        {
                                            string fileDirectory = Path.GetDirectoryName(LinuxToWindows(fileDestination[i].ToString()));
                                            if (!Directory.Exists(fileDirectory))
                                            {
                                                Directory.CreateDirectory(fileDirectory);
                                            }

                                            // readerCounter advances in both branches, so it
                                            // always equals i. Here the array supplies only the
                                            // length to write.
                                            byte[] pFile = (byte[])arrFilesContent[readerCounter];

                                            // FileMode.Create replaces any existing file, and
                                            // FileShare.Read lets other readers open it during the
                                            // write.
                                            using (FileStream writter = new FileStream(LinuxToWindows(fileDestination[i].ToString()), FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                                            {
                                                // The bytes come directly from bufferFinal at the
                                                // entry's offset, measured from the start of the
                                                // data section. For example, offset 100 with counter
                                                // 122 starts at byte 222.
                                                writter.Write(bufferFinal
                                                            , (int)serverResponse[i].offset + counter
                                                            , pFile.Length);
                                                writter.Close();
                                            }

                                            readerCounter++;

                                            _IsSuccess[i] = true;
                                            ThrottleInner?.Invoke();
                                        }
                                        else
                                        {
                                            // For a failed entry, any file already at the local
                                            // destination is deleted, so no older copy stays
                                            // there.
                                            _logger.LogToFile("     XspManager DownloadFullFiles isSuccess FALSE: " + LinuxToWindows(fileDestination[i].ToString()), LogActionStatus.LOG_INFO, LogActionType.LOG_OTHER);
                                            readerCounter++;
                                            _IsSuccess[i] = false;
                                            File.Delete(LinuxToWindows(fileDestination[i].ToString()));
                                        }

                                        // The reported path comes from the server's manifest, not
                                        // from the request.
                                        _FilesPath[i] = LinuxToWindows(serverResponse[i].fileDestination.ToString());
                                        // fileSize is cast to int, so sizes above int.MaxValue
                                        // would not fit in this report.
                                        _CompressedSize[i] = (int)serverResponse[i].fileSize;
                                        _ErrorCode[i] = (DalvoniaErrorCodes)Convert.ToInt32(serverResponse[i].errorCode);

                                    }
                                    /*-- End of writing on disk --*/

                                    _logger.LogToFile("     XspManager DownloadFullFiles END Writing on HD", LogActionStatus.LOG_INFO, LogActionType.LOG_OTHER);

                                    // One event for the whole batch. All four arrays are indexed
                                    // like the manifest.
                                    MultiFilesCompleteInner?.Invoke(_FilesPath, _IsSuccess, _ErrorCode, _CompressedSize);

                                    return;
                                }
                                catch (IOException e)
                                {

                                    _logger.LogToFile("     XspManager Download Full Files : " + e.Message, LogActionStatus.LOG_SUCCESS, LogActionType.LOG_GENERIC);
                                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.IoError, string.Empty);
                                    return;
                                }
                                catch (Exception e)
                                {
                                    _logger.LogToFile("     XspManager Download Full Files : " + e.Message, LogActionStatus.LOG_SUCCESS, LogActionType.LOG_GENERIC);
                                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, string.Empty);
                                    return;
                                }
                            case DalvoniaErrorCodes.InvalidTimeStamp:
                                _logger.LogToFile("     XspManager Download Full Files InvalidTimeStamp (Server Side)", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_SOCKET);
                                // FixTimeStamp receives the server's TimeDifference (empty if
                                // absent) and _TempFolder. The retry then runs immediately without
                                // a pause, while this response is still open.
                                FixTimeStamp(strTimestampMisMatch, _TempFolder);
                                if (tries <= _maxNumberToTry) GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, tries + 1, sUserID, sMachineID);
                                else ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InvalidTimeStamp, "The clock stays off from the server's");
                                break;
                            case DalvoniaErrorCodes.InternalException:
                                _logger.LogToFile("     XspManager Download Full Files Internal Exception (Server Side)", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_SOCKET);
                                ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                break;
                            case DalvoniaErrorCodes.MachineSuspended:
                                _logger.LogToFile("     XspManager Download Full Files Machine Suspended (Server Side)", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_SOCKET);
                                ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                break;
                            case DalvoniaErrorCodes.AccountSuspended:
                                _logger.LogToFile("     XspManager Download Full Files AccountSuspended (Server Side)", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_SOCKET);
                                ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                break;
                            case DalvoniaErrorCodes.UserSuspended:
                                _logger.LogToFile("     XspManager Download Full Files UserSuspended (Server Side)", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_SOCKET);
                                ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                break;
                            case DalvoniaErrorCodes.AccountExpired:
                                _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_SOCKET);
                                ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                break;
                            // Codes not listed above, including AuthenticationError, are forwarded
                            // to subscribers as they are.
                            default:
                                _logger.LogToFile("     XspManager Download Full Files Default Case (Server Side) : " + errorCode.ToString(), LogActionStatus.LOG_SUCCESS, LogActionType.LOG_SOCKET);
                                ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                response.Close();
                                return;
                        }


                    }
                }
                catch (IOException e)
                {
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogToFile("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), LogActionStatus.LOG_SUCCESS, LogActionType.LOG_GENERIC);
                        Thread.Sleep(5000);
                        GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, tries + 1, sUserID, sMachineID);
                    }
                    else
                    {
                        ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, e.Message);
                    }

                    return;
                }

            }
            catch (WebException e)
            {
                if (httpWebRequest != null)
                    httpWebRequest.Abort();
                _logger.LogToFile("     XspManager Download Full Files WebException: " + e.Message, LogActionStatus.LOG_ERROR, LogActionType.LOG_GENERIC);

                if (tries <= _maxNumberToTry)
                {
                    _logger.LogToFile("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), LogActionStatus.LOG_SUCCESS, LogActionType.LOG_GENERIC);
                    Thread.Sleep(5000);
                    GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, tries + 1, sUserID, sMachineID);
                }
                else
                {
                    ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, e.Message);
                }

            }
            catch (IOException e)
            {
                _logger.LogToFile("     XspManager Download Full Files IO Error", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_GENERIC);
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.IoError, e.Message);
            }
            catch (Exception e)
            {
                _logger.LogToFile("     XspManager Download Full Files : " + e.Message, LogActionStatus.LOG_SUCCESS, LogActionType.LOG_GENERIC);
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, e.Message);
            }

        }

        /// <summary>
        /// Makes one delete attempt; only the fileName paths go into the request body. It retries
        /// itself on InvalidTimeStamp and on a WebException raised while the result is dispatched.
        /// A WebException from sending or waiting goes to the outer handler and is reported as
        /// ConnectionError at once.
        /// </summary>
        public void DeleteFiles(string userName, string password, string serverName, string machineName, string GUID, string[] fileName, string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize, int tries)
        {
            
            _logger.LogToFile("     XspManager Delete", LogActionStatus.LOG_INFO, LogActionType.LOG_OTHER);
            _logger.LogToFile("     XspManager Delete URI: " + serverName, LogActionStatus.LOG_SUCCESS, LogActionType.LOG_FILE);
            try
            {
                string timeStamp = GetTimeStamp();
                string strTimestampMisMatch = string.Empty;

                _logger.LogToFile("     XspManager Delete Convert Pahts from Linux to Windows Format Start ", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_FILE);
                // Builds the body as a Files element holding one File element per path. Setting
                // InnerText lets XmlDocument escape characters such as & and <. An empty fileName
                // array produces an empty Files element.
                XmlDocument xmlFilesName = new XmlDocument();
                XmlNode rootFilesName = xmlFilesName.CreateElement("Files");

                xmlFilesName.AppendChild(rootFilesName);

                for (int i = 0; i < fileName.Length; i++)
                {
                    XmlNode nodeSrc = xmlFilesName.CreateElement("File");
                    // Each path is converted to Windows form before it is sent.
                    nodeSrc.InnerText = LinuxToWindows(fileName[i]);
                    rootFilesName.AppendChild(nodeSrc);

                }
                _logger.LogToFile("     XspManager Delete Convert Pahts from Linux to Windows Format End ", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_FILE);



                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(serverName);
                httpWebRequest.Accept = "*/*";
                httpWebRequest.Timeout = 3600000;
                // The header names differ from the download request: Email, Password and
                // MachineGUID carry the user, the SH1 value and the machine id.
                httpWebRequest.Headers.Add("BuildNumber", _BuildNumber.ToString());
                httpWebRequest.Headers.Add("timeStamp", timeStamp);
                httpWebRequest.Headers.Add("Action", "Delete");
                httpWebRequest.Headers.Add("Email", userName);
                httpWebRequest.Headers.Add("Password", SH1(userName, password, timeStamp));
                httpWebRequest.Headers.Add("machineName", machineName);
                httpWebRequest.Headers.Add("MachineGUID", GUID);

                // The body is OuterXml with no XML declaration, encoded as UTF-8 so that
                // ContentLength counts bytes.
                byte[] bts = Encoding.UTF8.GetBytes(xmlFilesName.OuterXml.ToString());


                httpWebRequest.Method = "POST";
                httpWebRequest.ContentLength = bts.Length;
                httpWebRequest.ContentType = "text/xml";
                httpWebRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1; .NET CLR 2.0.50727; .NET CLR 3.0.04506.648; .NET CLR 3.5.21022)";
                httpWebRequest.Headers.Add("Accept-Language", "en-us");
                using (Stream stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(bts, 0, bts.Length);
                }
                _logger.LogToFile("     XspManager Delete Start waitting Response", LogActionStatus.LOG_INFO, LogActionType.LOG_FILE);
                using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    _logger.LogToFile("     XspManager Delete End waitting Response", LogActionStatus.LOG_INFO, LogActionType.LOG_FILE);
                    WebHeaderCollection headers = response.Headers;
                    // errorCode is read before the body. A missing header throws
                    // NullReferenceException, which the outer catch reports as InternalException.
                    int errorCode = Convert.ToInt32(headers["errorCode"].ToString());
                    string errorMessage = headers["errorMessage"].ToString();
                    string errorCodeString = errorCode.ToString();
                    string strctl = headers["Content-Length"];

                    Int32 ictl = Convert.ToInt32(strctl);

                    using (Stream responseStream = response.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                        
                            using (StreamReader readStream = new StreamReader(responseStream, Encoding.UTF8))
                            {
                                // The body is read to the end and discarded; the outcome is
                                // carried entirely by the response headers.
                                readStream.ReadToEnd();
                                readStream.Close();

                                try
                                {
                                    if (headers["MachineStatus"] != null)
                                    {
                                        // Only the header's presence is checked, and subscribers
                                        // receive the default MachineStatusInfo.
                                        MachineStatusInfoInner?.Invoke(default(MachineStatusInfo));
                                    }
                                    _logger.LogToFile("     XspManager Delete ErrorCode: " + errorCodeString, LogActionStatus.LOG_SUCCESS, LogActionType.LOG_FILE);
                                    switch ((DalvoniaErrorCodes)Convert.ToInt32(errorCodeString))
                                    {
                                        case DalvoniaErrorCodes.Success:
                                            {
                                                // Passes back the caller's original fileName array,
                                                // not the converted paths.
                                                DeleteMultiFilesCompleteInner?.Invoke(DalvoniaErrorCodes.Success, errorMessage, fileName);
                                                break;
                                            }
                                        case DalvoniaErrorCodes.AuthenticationError:
                                            {
                                                _logger.LogToFile("     XspManager Delete Authentication Error (Server Side)", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                                                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AuthenticationError, errorMessage);
                                                break;
                                            }
                                        case DalvoniaErrorCodes.IoError:
                                            {
                                                _logger.LogToFile("     XspManager Delete IO Error (Server Side)", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                                                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.IoError, errorMessage);
                                                break;
                                            }
                                        case DalvoniaErrorCodes.InvalidTimeStamp:
                                            {   //Time Difference
                                                _logger.LogToFile("     XspManager Delete InvalidTimeStamp (Server Side)", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                                                // TimeDifference is logged before its null check;
                                                // concatenating a null just logs an empty value.
                                                _logger.LogToFile("     XspManager Delete InvalidTimeStamp (Server Side) TimeDifference: " + headers["TimeDifference"], LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                                                if (headers["TimeDifference"] != null)
                                                {
                                                    strTimestampMisMatch = headers["TimeDifference"].ToString();
                                                }
                                                // Unlike the WebException retry, this retry runs at
                                                // once without a pause, after FixTimeStamp has been
                                                // given the server's offset.
                                                FixTimeStamp(strTimestampMisMatch, _TempFolder);
                                                if (tries <= _maxNumberToTry) DeleteFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, tries + 1);
                                                else ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InvalidTimeStamp, "The clock stays off from the server's");
                                                break;
                                            }
                                        case DalvoniaErrorCodes.SettingsError:
                                            {
                                                _logger.LogToFile("     XspManager Delete Settings Error (Server Side)", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                                                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.SettingsError, errorMessage);
                                                break;
                                            }
                                        case DalvoniaErrorCodes.InternalException:
                                            {
                                                _logger.LogToFile("     XspManager Delete Internal Exception (Server Side)", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                                                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, errorMessage);
                                                break;
                                            }
                                        // Unlisted codes are forwarded as they are, with the
                                        // server's message.
                                        default:
                                            {
                                                _logger.LogToFile("     XspManager Delete (Server Side) : " + errorCodeString, LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                                                ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)Convert.ToInt32(errorCodeString), errorMessage);
                                                break;
                                            }
                                    }

                                }
                                catch (WebException)
                                {
                                    _logger.LogToFile("     XspManager Delete Web Exception", LogActionStatus.LOG_INFO, LogActionType.LOG_FILE);
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogToFile("     XspManager Delete WebException Number of Tries: " + tries.ToString(), LogActionStatus.LOG_SUCCESS, LogActionType.LOG_GENERIC);
                                        Thread.Sleep(5000);
                                        DeleteFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, tries + 1);


                                    }
                                    else
                                    {
                                        ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, errorMessage);
                                    }
                                }
                            }
                        }
                        // Closes explicitly inside the using blocks, which dispose the same
                        // objects again on exit.
                        responseStream.Close();
                    }
                    response.Close();
                }
            }
            catch (IOException e)
            {
                _logger.LogToFile("     XspManager Delete: " + e.Message, LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.IoError, e.Message);
            }
            catch (WebException e)
            {
                _logger.LogToFile("     XspManager Delete Web Exception", LogActionStatus.LOG_INFO, LogActionType.LOG_FILE);
                _logger.LogToFile("     XspManager Delete WebException ", LogActionStatus.LOG_SUCCESS, LogActionType.LOG_GENERIC);
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, e.Message);
            }
            catch (Exception e)
            {
                _logger.LogToFile("     XspManager Delete: " + e.Message, LogActionStatus.LOG_SUCCESS, LogActionType.LOG_OTHER);
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, e.Message);
            }
        }
    }
}
