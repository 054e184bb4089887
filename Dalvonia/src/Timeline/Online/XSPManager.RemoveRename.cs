/*
 * Sends remove and rename requests for lists of files to a server over HTTP and reports each
 * outcome through the handler's events, not through return values. Each method builds an XML list
 * of converted paths and posts it with credential and timestamp headers. It then reads the
 * server's error code from the response headers and passes it to a completion event or to
 * ErrorOccurredInner. An InvalidTimeStamp answer, or a WebException caught while dispatching,
 * makes the method call itself again with tries raised by one, so retries nest and block the
 * calling thread. Both methods share _logger, _maxNumberToTry and _TempFolder with the rest of the
 * class.
 */
namespace Timeline.Online
{
    using GenieLog;

    #region Namespaces

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Web.Services.Protocols;
    using System.Xml;

    using OnlineHandlerBase;

    using LanreNor;

    #endregion

	/// <summary>
	/// XspManager
	/// </summary>
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// XspManager.RemoveFiles(string userName, string password, string serverName, string machineName, string GUID, string[] fileName, string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize, int tries)
        /// </summary>
        /// <param name=""></param>
        public void RemoveFiles(string userName, string password, string serverName, string machineName, string GUID, string[] fileName, string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize, int tries)
        {

            // Only fileName goes into the request; the other arrays are passed unchanged to
            // retries. Success is reported through RemoveMultiFilesCompleteInner with the caller's
            // paths, and every failure through ErrorOccurredInner.
            _logger.LogToFile("     XspManager Remove", LogActionStatus.out_unset, LogActionType.ERR);
            // serverName is the full request URI given to WebRequest.Create below, not just a host
            // name; a string it cannot parse throws UriFormatException, which only the final catch
            // handles, as InternalException.
            _logger.LogToFile("     XspManager Remove URI: " + serverName, LogActionStatus.out_svr_unhandled, LogActionType.MSG);

            // A failure anywhere below ends in ErrorOccurredInner from one of these catches,
            // including a null fileName or a missing errorCode header. The catch for Exception has
            // to stay last.
            try
            {
                //create timestamp
                string time_stamp = GetTimeStamp();

                //string timeDifference
                string timeDifference = String.Empty;

                _logger.LogToFile("     XspManager Remove Convert Pahts from Linux to Windows Format Start ", LogActionStatus.out_svr_unhandled, LogActionType.MSG);
                //convert linux path to windows
                XmlDocument doc = new XmlDocument();
                // Files becomes the document element, and no XML declaration is created, so the
                // posted body is just this element and its children.
                XmlNode rootNode = doc.CreateElement("Files");               

                doc.AppendChild(rootNode);

                // Adds one File element per array entry, in array order; for example two names
                // give <Files><File>…</File><File>…</File></Files>, and an empty array posts
                // <Files />.
                for (int i = 0; i < fileName.Length; i++)
                {
                    XmlNode fileNameNode = doc.CreateElement("File");
                    // A new element's InnerText starts empty, so += only sets it; the path is
                    // stored as text, and OuterXml escapes characters such as & and < when the
                    // body is serialized.
                    fileNameNode.InnerText += LinuxToWindows(fileName[i]);
                    rootNode.AppendChild(fileNameNode);
                }
                _logger.LogToFile("     XspManager Remove Convert Pahts from Linux to Windows Format End ", LogActionStatus.out_svr_unhandled, LogActionType.MSG);
                
                
                // create a handled web request
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverName);

                // The cast just above holds only for http and https URIs; any other scheme gives a
                // different WebRequest type, the cast throws InvalidCastException, and that is
                // reported as InternalException.
                request.Accept = "*/*";
                // HttpWebRequest.Timeout is in milliseconds, so 3600000 lets GetResponse wait up
                // to one hour for the server.
                request.Timeout = 3600000;
                // The same GUID argument is sent twice, under GUID and under MachineGUID.
                request.Headers.Add("GUID", GUID);
                request.Headers.Add("timeStamp", time_stamp);
                request.Headers.Add("Action", "Remove");
                request.Headers.Add("Email", userName);
                // The Password header is SH1's result over userName, password and the same
                // time_stamp sent in the timeStamp header, so both must come from the single
                // GetTimeStamp call above.
                request.Headers.Add("Password", SH1(userName, password, time_stamp));
                request.Headers.Add("machineName", machineName);
                request.Headers.Add("MachineGUID", GUID);
               
               
                // ContentLength comes from the UTF-8 byte count, not the character count; a path
                // containing é adds two bytes for that one character.
                byte[] postBytes = Encoding.UTF8.GetBytes(doc.OuterXml.ToString());
                request.Method = "POST";
                // ContentLength and every header must be set before GetRequestStream; changing
                // them after the stream is opened throws InvalidOperationException, which ends as
                // InternalException.
                request.ContentLength = postBytes.Length;
                request.ContentType = "text/xml";
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1; .NET CLR 2.0.50727; .NET CLR 3.0.04506.648; .NET CLR 3.5.21022)";
                request.Headers.Add("Accept-Language", "en-us");

                // Disposing the request stream finishes the body before GetResponse starts waiting
                // for the reply.
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                }
                

                _logger.LogToFile("     XspManager Remove Start waitting Response", LogActionStatus.out_unset, LogActionType.MSG);


                // GetResponse throws WebException on a timeout or a non-success HTTP status. That
                // goes to the outer catch, which reports ConnectionError without retrying.
                using (WebResponse response = request.GetResponse())
                {
                    _logger.LogToFile("     XspManager Remove End waitting Response", LogActionStatus.out_unset, LogActionType.MSG);
                    
                    // Only headers decide the result; the body is read further down but never
                    // used.
                    WebHeaderCollection headers = response.Headers;
                    // The server's verdict comes from headers, not the body. A missing errorCode
                    // or errorMessage header throws NullReferenceException, and a non-numeric code
                    // throws FormatException. Both end in ErrorOccurredInner with InternalException.
                    int errorCode = Convert.ToInt32(headers["errorCode"].ToString());
                    string moreInfo = headers["errorMessage"].ToString();
                    // errorCodeString is the parsed number printed again, so a header of "007"
                    // becomes "7"; the switch below parses this string back and always gets the
                    // same value as errorCode.
                    string errorCodeString = errorCode.ToString();
                    String strLength = headers["Content-Length"];
                    int lenght = Convert.ToInt32(strLength);
                    using (Stream stream = response.GetResponseStream())
                    {                        
                        if (stream != null)
                        {
                            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                // The body is read to the end and discarded, which drains the
                                // response before it is closed.
                                reader.ReadToEnd();

                                try
                                {
                                    // Only the presence of a MachineStatus header is checked; its
                                    // value is not read, and the event always gets a newly
                                    // constructed MachineStatusInfo.
                                    if (headers["MachineStatus"] != null)
                                    {
                                        MachineStatusInfoInner?.Invoke(new MachineStatusInfo());
                                    }

                                    _logger.LogToFile("     XspManager Remove ErrorCode: " + errorCodeString, LogActionStatus.out_svr_unhandled, LogActionType.MSG);

                                    // Codes that match no case, including numbers outside
                                    // DalvoniaErrorCodes, fall to default.
                                    switch ((DalvoniaErrorCodes)Convert.ToInt32(errorCodeString))
                                    {
                                        case DalvoniaErrorCodes.Success:
                                            // fileName is the caller's own array, holding the
                                            // paths as they were before LinuxToWindows.
                                            RemoveMultiFilesCompleteInner?.Invoke(DalvoniaErrorCodes.Success, moreInfo, fileName);
                                            break;

                                        case DalvoniaErrorCodes.IoError:
                                            _logger.LogToFile("     XspManager Remove IO Error (Server Side)", LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.IoError, moreInfo);
                                            break;

                                        case DalvoniaErrorCodes.InvalidTimeStamp:
                                            _logger.LogToFile("     XspManager Remove InvalidTimeStamp (Server Side)", LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                                            _logger.LogToFile("     XspManager Remove InvalidTimeStamp (Server Side) TimeDifference: " + headers["TimeDifference"], LogActionStatus.out_svr_unhandled, LogActionType.ERR);

                                            // Without a TimeDifference header, FixTimeStamp
                                            // receives String.Empty.
                                            if (headers["TimeDifference"] != null)
                                            {
                                                timeDifference = headers["TimeDifference"].ToString();
                                            }

                                            // FixTimeStamp runs before the resend, and the nested
                                            // call gets a fresh timestamp from GetTimeStamp.
                                            FixTimeStamp(timeDifference, _TempFolder);
                                            // This branch re-sends, counting the try. The nested
                                            // call reports its own outcome, and it runs after this
                                            // response is closed, which frees its connection.
                                            response.Close();
                                            // This branch and the WebException catch raise the
                                            // same tries counter, so timestamp and connection
                                            // retries together stay within one limit.
                                            if (tries <= _maxNumberToTry) RemoveFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, tries + 1);
                                            else ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InvalidTimeStamp, "The clock stays off from the server's");

                                            break;

                                        case DalvoniaErrorCodes.SettingsError:
                                            _logger.LogToFile("     XspManager Remove Settings Error (Server Side)", LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.SettingsError, moreInfo);
                                            break;

                                        case DalvoniaErrorCodes.InternalException:
                                            _logger.LogToFile("     XspManager Remove Internal Exception (Server Side)", LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, moreInfo);
                                            break;

                                        case DalvoniaErrorCodes.AuthenticationError:
                                            _logger.LogToFile("     XspManager Remove Authentication Error (Server Side)", LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AuthenticationError, moreInfo);
                                            break;

                                        default:
                                            _logger.LogToFile("     XspManager Remove (Server Side) : " + errorCodeString, LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                                            // The raw number is cast and passed on even when it
                                            // names no member; for example a code of 999 reaches
                                            // listeners as (DalvoniaErrorCodes)999.
                                            ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)Convert.ToInt32(errorCodeString), moreInfo);
                                            break;
                                    }
                                }
                                catch (WebException)
                                {
                                    _logger.LogToFile("     XspManager Remove Web Exception", LogActionStatus.out_unset, LogActionType.MSG);

                                    // Calls with tries from 0 through _maxNumberToTry each retry.
                                    // A first call at 0 with _maxNumberToTry of 3 can therefore
                                    // retry four times before ConnectionError.
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogToFile("     XspManager Remove WebException Number of Tries: " + tries.ToString(), LogActionStatus.out_svr_unhandled, LogActionType.webErr);
                                        // Waits five seconds on the calling thread before each
                                        // resend; every nested level adds its own wait.
                                        Thread.Sleep(5000);
                                        RemoveFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, tries + 1);
                                    }
                                    else
                                    {
                                        // moreInfo is the errorMessage header from this response,
                                        // not the exception's message.
                                        ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, moreInfo);
                                    }
                                }
                            }
                        }

                        stream.Close();
                    }

                    // The response is also disposed when the using block ends.
                    response.Close();
                }
            }
            catch (IOException ex)
            {
                _logger.LogToFile("     XspManager Remove: " + ex.Message, LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.IoError, ex.Message);
            }
            catch (WebException ex)
            {
                _logger.LogToFile("     XspManager Remove Web Exception", LogActionStatus.out_unset, LogActionType.MSG);

                _logger.LogToFile("     XspManager Remove WebException " , LogActionStatus.out_svr_unhandled, LogActionType.webErr);
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogToFile("     XspManager Remove: " + ex.Message, LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, ex.Message);
            }
        }

        /// <summary>
        /// XspManager.RenameFiles(string userName, string password, string serverName, string machineName, string GUID, Dictionary<string, string> Paths, int tries)
        /// </summary>
        /// <param name=""></param>
        public void RenameFiles(string userName, string password, string serverName, string machineName, string GUID, Dictionary<string, string> Paths, int tries)
        {

            // Posts source and target pairs as Path and NewPath attributes. Success goes through
            // RenameMultiFilesCompleteInner with the source paths, and failures through
            // ErrorOccurredInner.
            _logger.LogToFile("     XspManager Rename", LogActionStatus.out_unset, LogActionType.ERR);
            // serverName must be a full http or https URI, for the same reasons as in RemoveFiles.
            _logger.LogToFile("     XspManager Rename URI: " + serverName, LogActionStatus.out_svr_unhandled, LogActionType.MSG);

            try
            {
                // FileNames gets the unconverted keys in the same enumeration order as the File
                // elements, so entry i matches the i-th element. A null Paths throws here and is
                // reported as InternalException.
                string[] FileNames = new string[Paths.Count];
                // index is the next free slot in FileNames and ends equal to Paths.Count.
                int index = 0;

                //create timestamp
                string time_stamp = GetTimeStamp();

                //string timeDifference
                string timeDifference = String.Empty;

                _logger.LogToFile("     XspManager Rename Convert Pahts from Linux to Windows Format Start ", LogActionStatus.out_svr_unhandled, LogActionType.MSG);
                //convert linux path to windows
                XmlDocument doc = new XmlDocument();
                XmlNode rootNode = doc.CreateElement("Files");               

                doc.AppendChild(rootNode);

                // Each pair becomes one element, for example {"/a/x": "/a/y"} gives <File Path="…"
                // NewPath="…" /> holding both converted paths; an empty dictionary posts <Files
                // />.
                foreach (KeyValuePair<string, string> item in Paths)
                {
                    XmlNode pathNode = doc.CreateElement("File");
                    XmlAttribute pathAttr = doc.CreateAttribute("Path");
                    // Attribute values are escaped by OuterXml, including quotes, so a path cannot
                    // end the attribute early.
                    pathAttr.Value = LinuxToWindows(item.Key);
                    pathNode.Attributes.Append(pathAttr);

                    XmlAttribute NewPathAttr = doc.CreateAttribute("NewPath");
                    NewPathAttr.Value = LinuxToWindows(item.Value);
                    pathNode.Attributes.Append(NewPathAttr);
                    rootNode.AppendChild(pathNode);
                    // The key is stored before LinuxToWindows, so listeners get the source paths
                    // in the caller's form.
                    FileNames[index] = item.Key;
                    index++;
                }
                _logger.LogToFile("     XspManager Rename Convert Paths from Linux to Windows Format End ", LogActionStatus.out_svr_unhandled, LogActionType.MSG);


                // create a handled web request
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverName);

                request.Accept = "*/*";
                request.Timeout = 3600000;
                // Unlike RemoveFiles, there is no GUID header; the GUID argument is sent only as
                // MachineGUID, and a BuildNumber header is added.
                request.Headers.Add("BuildNumber", _BuildNumber.ToString());
                request.Headers.Add("timeStamp", time_stamp);
                request.Headers.Add("Email", userName);
                // Hashes with the same time_stamp sent in the timeStamp header, so both come from
                // one GetTimeStamp call.
                request.Headers.Add("Password", SH1(userName, password, time_stamp));
                request.Headers.Add("machineName", machineName);
                request.Headers.Add("MachineGUID", GUID);
                request.Headers.Add("Action", "Rename");

                // The length is counted in UTF-8 bytes, so non-ASCII characters in paths count
                // more than once.
                byte[] postBytes = Encoding.UTF8.GetBytes(doc.OuterXml.ToString());
                request.Method = "POST";
                request.ContentLength = postBytes.Length;
                request.ContentType = "text/xml";
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1; .NET CLR 2.0.50727; .NET CLR 3.0.04506.648; .NET CLR 3.5.21022)";
                request.Headers.Add("Accept-Language", "en-us");

                // Headers and ContentLength are fixed once this stream is opened; closing it
                // finishes the body before the wait for the response.
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                }

                _logger.LogToFile("     XspManager Rename Start waitting Response", LogActionStatus.out_unset, LogActionType.MSG);

                // A timeout or a non-success HTTP status throws WebException here. It is reported
                // as ConnectionError by the outer catch, without a retry.
                using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    _logger.LogToFile("     XspManager Rename End waitting Response", LogActionStatus.out_unset, LogActionType.MSG);

                    // As in RemoveFiles, only the headers decide the outcome.
                    WebHeaderCollection headers = httpResponse.Headers;
                    // A missing errorCode or errorMessage header, or a non-numeric code, throws
                    // here and ends in ErrorOccurredInner with InternalException.
                    int errorCode = Convert.ToInt32(headers["errorCode"].ToString());
                    string moreInfo = headers["errorMessage"].ToString();
                    string errorCodeString = errorCode.ToString();
                    String strLength = headers["Content-Length"];
                    int lenght = Convert.ToInt32(strLength);

                    using (Stream responseStream = httpResponse.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
                            {
                                // The body is drained and ignored.
                                reader.ReadToEnd();

                                try
                                {
                                    // Header presence alone fires the event, with a newly
                                    // constructed MachineStatusInfo.
                                    if (headers["MachineStatus"] != null)
                                    {
                                        MachineStatusInfoInner?.Invoke(new MachineStatusInfo());
                                    }

                                    _logger.LogToFile("     XspManager Rename ErrorCode: " + errorCodeString, LogActionStatus.out_svr_unhandled, LogActionType.MSG);

                                    // Parsing the reprinted string gives the same value as
                                    // errorCode; unmatched values fall to default.
                                    switch ((DalvoniaErrorCodes)Convert.ToInt32(errorCodeString))
                                    {
                                        case DalvoniaErrorCodes.Success:
                                            // FileNames holds the source keys, with no new paths
                                            // and no converted forms.
                                            RenameMultiFilesCompleteInner?.Invoke(DalvoniaErrorCodes.Success, moreInfo, FileNames); ;
                                            break;

                                        case DalvoniaErrorCodes.IoError:
                                            _logger.LogToFile("     XspManager Rename IO Error (Server Side)", LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.IoError, moreInfo);
                                            break;

                                        case DalvoniaErrorCodes.InvalidTimeStamp:
                                            _logger.LogToFile("     XspManager Rename InvalidTimeStamp (Server Side)", LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                                            _logger.LogToFile("     XspManager Rename InvalidTimeStamp (Server Side) TimeDifference: " + headers["TimeDifference"], LogActionStatus.out_svr_unhandled, LogActionType.ERR);

                                            // If the header is absent, FixTimeStamp gets
                                            // String.Empty.
                                            if (headers["TimeDifference"] != null)
                                            {
                                                timeDifference = headers["TimeDifference"].ToString();
                                            }

                                            // This must run before the resend, which calls
                                            // GetTimeStamp again for its own header.
                                            FixTimeStamp(timeDifference, _TempFolder);
                                            // This re-sends, counting the try. The nested call
                                            // reports its own outcome after this response is closed.
                                            httpResponse.Close();
                                            // The same Paths dictionary is reposted, and tries is
                                            // shared with the WebException retries below.
                                            if (tries <= _maxNumberToTry) RenameFiles(userName, password, serverName, machineName, GUID, Paths, tries + 1);
                                            else ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InvalidTimeStamp, "The clock stays off from the server's");

                                            break;

                                        case DalvoniaErrorCodes.SettingsError:
                                            _logger.LogToFile("     XspManager Rename Settings Error (Server Side)", LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.SettingsError, moreInfo);
                                            break;

                                        case DalvoniaErrorCodes.InternalException:
                                            _logger.LogToFile("     XspManager Rename Internal Exception (Server Side)", LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, moreInfo);
                                            break;

                                        case DalvoniaErrorCodes.AuthenticationError:
                                            _logger.LogToFile("     XspManager Rename Authentication Error (Server Side)", LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                                            ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AuthenticationError, moreInfo);
                                            break;

                                        default:
                                            _logger.LogToFile("     XspManager Rename (Server Side) : " + errorCodeString, LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                                            // Undefined numbers are cast and passed through
                                            // unchanged.
                                            ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)Convert.ToInt32(errorCodeString), moreInfo);
                                            break;
                                    }
                                }
                                catch (WebException)
                                {
                                    _logger.LogToFile("     XspManager Rename Web Exception", LogActionStatus.out_unset, LogActionType.MSG);

                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogToFile("     XspManager Rename WebException Number of Tries: " + tries.ToString(), LogActionStatus.out_svr_unhandled, LogActionType.webErr);
                                        // Blocks the calling thread for five seconds per retry
                                        // level.
                                        Thread.Sleep(5000);
                                        RenameFiles(userName, password, serverName, machineName, GUID, Paths, tries + 1);
                                    }
                                    else
                                    {
                                        // Reports the server's errorMessage from this response
                                        // together with ConnectionError.
                                        ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, moreInfo);
                                    }
                                }
                            }
                        }

                        responseStream.Close();
                    }

                    httpResponse.Close();
                }
            }
            catch (IOException ex)
            {
                // Covers failures while writing the body or reading the response stream.
                _logger.LogToFile("     XspManager Rename: " + ex.Message, LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.IoError, ex.Message);
            }
            catch (WebException ex)
            {
                _logger.LogToFile("     XspManager Rename Web Exception", LogActionStatus.out_unset, LogActionType.MSG);

                // Reports the exception text, since the failure came before any headers were read.
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, ex.Message);
            }
            catch (Exception ex)
            {
                // This catch also covers a null Paths, a missing or non-numeric errorCode header
                // and a bad serverName.
                _logger.LogToFile("     XspManager Rename: " + ex.Message, LogActionStatus.out_svr_unhandled, LogActionType.ERR);
                ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, ex.Message);
            }
        }

    }

}
