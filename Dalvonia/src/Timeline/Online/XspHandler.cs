using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using LanreNor;
using OnlineHandlerBase;

namespace Timeline.Online
{
    /// <summary>
    /// Base of the online storage plugins (Timeline.Online.XSPManager): the request signature and
    /// clock, the file-list XML of the XSP protocol, and the plugin API the online manager uses
    /// (SetSettings, DeDuplicationCheck, RemoteSyncRequest and their events).
    /// </summary>
    public abstract class XspHandler
    {
        #region Members

        /// <summary>
        /// How many times a request is sent again after a network failure or a clock correction.
        /// </summary>
        public static int _maxNumberToTry = 3;

        /// <summary>
        /// Set with the abort signal when a transfer stops for a pause rather than an abort.
        /// </summary>
        public static volatile bool _bPause = false;

        /// <summary>
        /// Seconds added to this machine's clock in the requests' time stamps (FixTimeStamp).
        /// </summary>
        protected static double _dTimeDifference = 0;

        protected int _BuildNumber = typeof(XspHandler).Assembly.GetName().Version.Build;

        protected string _sServerURL = string.Empty;
        protected string _sUserName = string.Empty;
        protected string _sPassword = string.Empty;
        protected string _sMachineName = string.Empty;
        protected string _sMachineGUID = string.Empty;

        #endregion

        #region Plugin events

        public event ErrorDelegate ErrorOccurred;
        public event MachineStatusInfoDelegate GetMachineInfoEvent;
        public event UserFlagsDelegate UserFlagsEvent;
        public event DeDuplicationCheckDelegate FilesDeDuplicationCheck;
        public event DeletedFilesFromWebDelegate DeletedfilesFromWebEvent;

        protected XspHandler()
        {
            vJoinPluginEvents();
        }

        /// <summary>
        /// A plugin passes its own events on to the plugin events here.
        /// </summary>
        protected virtual void vJoinPluginEvents()
        {
        }

        protected void vRaiseErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            ErrorDelegate oHandler = ErrorOccurred;
            if (oHandler != null)
            {
                oHandler(errorCode, errorMessage);
            }
        }

        protected void vRaiseGetMachineInfo(MachineStatusInfo oInfo)
        {
            MachineStatusInfoDelegate oHandler = GetMachineInfoEvent;
            if (oHandler != null)
            {
                oHandler(oInfo);
            }
        }

        protected void vRaiseUserFlags(int nUserFlags)
        {
            UserFlagsDelegate oHandler = UserFlagsEvent;
            if (oHandler != null)
            {
                oHandler(nUserFlags);
            }
        }

        protected void vRaiseFilesDeDuplicationCheck(string[] filesName, DalvoniaErrorCodes[] errorCodes, string[] sFilesGUIDz, string[] sFilesIDzFromServer)
        {
            DeDuplicationCheckDelegate oHandler = FilesDeDuplicationCheck;
            if (oHandler != null)
            {
                oHandler(filesName, errorCodes, sFilesGUIDz, sFilesIDzFromServer);
            }
        }

        protected void vRaiseDeletedFilesFromWeb(List<string> lstDeletedFiles)
        {
            DeletedFilesFromWebDelegate oHandler = DeletedfilesFromWebEvent;
            if (oHandler != null)
            {
                oHandler(lstDeletedFiles);
            }
        }

        #endregion

        #region Plugin API

        /// <summary>
        /// The account and service the plugin calls act for: an OnlineApi/Settings document
        /// (ServerURL, AccountEmail, AccountPassword, MachineGUID, MachineName).
        /// </summary>
        public void SetSettings(string sPluginSettings)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(sPluginSettings);
            _sServerURL = sSettingValue(xDoc, "ServerURL");
            _sUserName = sSettingValue(xDoc, "AccountEmail");
            _sPassword = sSettingValue(xDoc, "AccountPassword");
            _sMachineGUID = sSettingValue(xDoc, "MachineGUID");
            _sMachineName = sSettingValue(xDoc, "MachineName");
        }

        private static string sSettingValue(XmlDocument xDoc, string sName)
        {
            XmlNode xNode = xDoc.SelectSingleNode("OnlineApi/Settings/" + sName);
            return xNode == null ? string.Empty : xNode.InnerText;
        }

        /// <summary>
        /// Asks the service (SOAP DeDuplicationCheck) which of the files it already stores; a file
        /// it holds is recorded as a new version there (2020, DedupExist). The answer comes as
        /// FilesDeDuplicationCheck, a failure as ErrorOccurred.
        /// </summary>
        public void DeDuplicationCheck(GSFile[] gsFiles)
        {
            for (int nTry = 0; nTry <= _maxNumberToTry; nTry++)
            {
                string sTimeStamp = GetTimeStamp();
                object[] arrResult = new DeDuplication(_sServerURL).DeDuplicationCheck(_sUserName, SH1(_sUserName, _sPassword, sTimeStamp), _sMachineName,
                    _sMachineGUID, sTimeStamp, ManualSerialization(gsFiles), _BuildNumber, string.Empty, string.Empty);
                if (arrResult == null || arrResult.Length < 2)
                {
                    vRaiseErrorOccurred(DalvoniaErrorCodes.InternalException, "No answer to the de-duplication check");
                    return;
                }
                DalvoniaErrorCodes enumCode = (DalvoniaErrorCodes)Convert.ToInt32(arrResult[0]);
                if (enumCode == DalvoniaErrorCodes.InvalidTimeStamp && nTry < _maxNumberToTry)
                {
                    FixTimeStamp(Convert.ToString(arrResult[2 < arrResult.Length ? 2 : 1]), null);
                    continue;
                }
                if (enumCode != DalvoniaErrorCodes.Success)
                {
                    vRaiseErrorOccurred((int)enumCode == -1 ? DalvoniaErrorCodes.ConnectionError : enumCode, Convert.ToString(arrResult[1]));
                    return;
                }
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(Convert.ToString(arrResult[1]));
                XmlNodeList xFiles = xDoc.SelectNodes("Files/File");
                string[] arrNames = new string[xFiles.Count];
                DalvoniaErrorCodes[] arrCodes = new DalvoniaErrorCodes[xFiles.Count];
                string[] arrGUIDz = new string[xFiles.Count];
                string[] arrIDz = new string[xFiles.Count];
                for (int i = 0; i < xFiles.Count; i++)
                {
                    XmlElement xFile = (XmlElement)xFiles[i];
                    arrNames[i] = xFile.GetAttribute("fileSource");
                    arrCodes[i] = (DalvoniaErrorCodes)int.Parse(xFile.GetAttribute("errorCode"));
                    arrGUIDz[i] = xFile.GetAttribute("fileDestination");
                    arrIDz[i] = xFile.GetAttribute("FileID");
                }
                vRaiseFilesDeDuplicationCheck(arrNames, arrCodes, arrGUIDz, arrIDz);
                List<string> lstDeletedFromWeb = new List<string>();
                foreach (XmlElement xDeleted in xDoc.SelectNodes("Files/DeletedFromWeb"))
                {
                    lstDeletedFromWeb.Add(xDeleted.GetAttribute("path"));
                }
                if (lstDeletedFromWeb.Count > 0)
                {
                    vRaiseDeletedFilesFromWeb(lstDeletedFromWeb);
                }
                return;
            }
        }

        /// <summary>
        /// Hands a batch of remote-sync requests (a Requests element) to the service (XSP action
        /// RemoteSync); true when it took them.
        /// </summary>
        public bool RemoteSyncRequest(string sRequests, out DalvoniaErrorCodes errorCode, out string sResultXml)
        {
            sResultXml = string.Empty;
            try
            {
                string sTimeStamp = GetTimeStamp();
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(_sServerURL);
                oRequest.Method = "POST";
                oRequest.ContentType = "text/xml; charset=utf-8";
                oRequest.Headers.Add("Action", "RemoteSync");
                oRequest.Headers.Add("Email", _sUserName);
                oRequest.Headers.Add("Password", SH1(_sUserName, _sPassword, sTimeStamp));
                oRequest.Headers.Add("TimeStamp", sTimeStamp);
                oRequest.Headers.Add("machineName", _sMachineName);
                oRequest.Headers.Add("MachineGUID", _sMachineGUID);
                byte[] arrBody = Encoding.UTF8.GetBytes(sRequests);
                oRequest.ContentLength = arrBody.Length;
                using (Stream oStream = oRequest.GetRequestStream())
                {
                    oStream.Write(arrBody, 0, arrBody.Length);
                }
                using (HttpWebResponse oResponse = (HttpWebResponse)oRequest.GetResponse())
                using (StreamReader oReader = new StreamReader(oResponse.GetResponseStream(), Encoding.UTF8))
                {
                    sResultXml = oReader.ReadToEnd();
                    string sCode = oResponse.Headers["errorCode"];
                    errorCode = sCode == null ? DalvoniaErrorCodes.InternalException : (DalvoniaErrorCodes)Convert.ToInt32(sCode);
                    if (errorCode == DalvoniaErrorCodes.InvalidTimeStamp)
                    {
                        FixTimeStamp(oResponse.Headers["TimeDifference"], null);
                    }
                }
            }
            catch (WebException ex)
            {
                errorCode = DalvoniaErrorCodes.ConnectionError;
                sResultXml = ex.Message;
            }
            return errorCode == DalvoniaErrorCodes.Success;
        }

        #endregion

        #region Request signature and clock

        /// <summary>
        /// The credential a request carries instead of the password: hex SHA-1 of
        /// "lower-case e-mail:password:time stamp".
        /// </summary>
        public string SH1(string userName, string password, string timeStamp)
        {
            using (SHA1 oSha = SHA1.Create())
            {
                byte[] arrHash = oSha.ComputeHash(Encoding.UTF8.GetBytes((userName ?? "").ToLowerInvariant() + ":" + password + ":" + timeStamp));
                StringBuilder sbHex = new StringBuilder();
                foreach (byte b in arrHash)
                {
                    sbHex.Append(b.ToString("x2"));
                }
                return sbHex.ToString();
            }
        }

        /// <summary>
        /// UTC now, corrected by the service's last TimeDifference, as yyyyMMddHHmmss.
        /// </summary>
        public string GetTimeStamp()
        {
            return DateTime.UtcNow.AddSeconds(_dTimeDifference).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes the service's TimeDifference (seconds its clock is ahead of the time stamp sent)
        /// into the next time stamps, and notes it in the temp folder.
        /// </summary>
        public void FixTimeStamp(string timeDiff, string tempFolder)
        {
            double dDifference;
            if (!double.TryParse(timeDiff, NumberStyles.Float, CultureInfo.InvariantCulture, out dDifference))
            {
                return;
            }
            _dTimeDifference += dDifference;
            if (!string.IsNullOrEmpty(tempFolder))
            {
                try
                {
                    Directory.CreateDirectory(tempFolder);
                    File.WriteAllText(Path.Combine(tempFolder, "TimeDifference.txt"), _dTimeDifference.ToString(CultureInfo.InvariantCulture));
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// The account's used space and quota, when the reply carries them (UsedSpace, Quota).
        /// </summary>
        public void ParseMachineInfo(WebHeaderCollection headers)
        {
            if (headers["UsedSpace"] == null)
            {
                return;
            }
            MachineStatusInfo oInfo = new MachineStatusInfo();
            oInfo.lUsedSpace = long.Parse(headers["UsedSpace"], CultureInfo.InvariantCulture);
            long.TryParse(headers["Quota"], NumberStyles.Integer, CultureInfo.InvariantCulture, out oInfo.lQuota);
            vRaiseGetMachineInfo(oInfo);
        }

        public bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        #endregion

        #region Paths and file lists

        /// <summary>
        /// A local path in this system's form: forward slashes become backslashes on Windows; on
        /// Linux the path is left as it is.
        /// </summary>
        public string LinuxToWindows(string sPath)
        {
            if (sPath == null || Path.DirectorySeparatorChar == '/')
            {
                return sPath;
            }
            return sPath.Replace('/', Path.DirectorySeparatorChar);
        }

        public byte[] ConvFileToByte(string sFilePath)
        {
            return File.ReadAllBytes(sFilePath);
        }

        public string sEncodeBase64(string sText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sText ?? string.Empty));
        }

        /// <summary>
        /// The file list of the XSP protocol: Files/File, one attribute per member.
        /// </summary>
        public string ManualSerialization(GSFile[] gsFiles)
        {
            StringBuilder sbXml = new StringBuilder("<Files>");
            foreach (GSFile oFile in gsFiles)
            {
                sbXml.Append("<File");
                vAppendAttribute(sbXml, "fileSource", oFile.fileSource);
                vAppendAttribute(sbXml, "fileDestination", oFile.fileDestination);
                vAppendAttribute(sbXml, "fileSize", oFile.fileSize.ToString(CultureInfo.InvariantCulture));
                vAppendAttribute(sbXml, "offset", oFile.offset.ToString(CultureInfo.InvariantCulture));
                vAppendAttribute(sbXml, "fileHash", oFile.fileHash);
                vAppendAttribute(sbXml, "fileCost", oFile.fileCost.ToString(CultureInfo.InvariantCulture));
                vAppendAttribute(sbXml, "fileCompressedSize", oFile.fileCompressedSize.ToString(CultureInfo.InvariantCulture));
                vAppendAttribute(sbXml, "fileUnCompressedSize", oFile.fileUnCompressedSize.ToString(CultureInfo.InvariantCulture));
                vAppendAttribute(sbXml, "lModificationDate", oFile.lModificationDate.ToString(CultureInfo.InvariantCulture));
                vAppendAttribute(sbXml, "nFileFlags", oFile.nFileFlags.ToString(CultureInfo.InvariantCulture));
                vAppendAttribute(sbXml, "nFilesAttributes", oFile.nFilesAttributes.ToString(CultureInfo.InvariantCulture));
                vAppendAttribute(sbXml, "IsThumbnail", oFile.IsThumbnail ? "1" : "0");
                vAppendAttribute(sbXml, "isSystemFile", oFile.isSystemFile ? "1" : "0");
                vAppendAttribute(sbXml, "smallThumbHash", oFile.smallThumbHash);
                vAppendAttribute(sbXml, "largeThumbHash", oFile.largeThumbHash);
                vAppendAttribute(sbXml, "errorCode", oFile.errorCode.ToString(CultureInfo.InvariantCulture));
                sbXml.Append("/>");
            }
            return sbXml.Append("</Files>").ToString();
        }

        private static void vAppendAttribute(StringBuilder sbXml, string sName, string sValue)
        {
            sbXml.Append(' ').Append(sName).Append("=\"").Append(System.Security.SecurityElement.Escape(sValue ?? string.Empty)).Append('"');
        }

        /// <summary>
        /// The files of a Files/File list as ManualSerialization writes it.
        /// </summary>
        public GSFile[] DeserializeGSFiles(string sXml)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(sXml);
            List<GSFile> lstFiles = new List<GSFile>();
            foreach (XmlElement x in xDoc.SelectNodes("Files/File"))
            {
                GSFile oFile = new GSFile();
                oFile.fileSource = x.GetAttribute("fileSource");
                oFile.fileDestination = x.GetAttribute("fileDestination");
                oFile.fileSize = lAttribute(x, "fileSize");
                oFile.offset = lAttribute(x, "offset");
                oFile.fileHash = x.GetAttribute("fileHash");
                oFile.fileCost = lAttribute(x, "fileCost");
                oFile.fileCompressedSize = lAttribute(x, "fileCompressedSize");
                oFile.fileUnCompressedSize = lAttribute(x, "fileUnCompressedSize");
                oFile.lModificationDate = lAttribute(x, "lModificationDate");
                oFile.nFileFlags = (uint)lAttribute(x, "nFileFlags");
                oFile.nFilesAttributes = (int)lAttribute(x, "nFilesAttributes");
                oFile.IsThumbnail = x.GetAttribute("IsThumbnail") == "1";
                oFile.isSystemFile = x.GetAttribute("isSystemFile") == "1";
                oFile.smallThumbHash = x.GetAttribute("smallThumbHash");
                oFile.largeThumbHash = x.GetAttribute("largeThumbHash");
                oFile.errorCode = (int)lAttribute(x, "errorCode");
                lstFiles.Add(oFile);
            }
            return lstFiles.ToArray();
        }

        private static long lAttribute(XmlElement x, string sName)
        {
            long lValue;
            long.TryParse(x.GetAttribute(sName), NumberStyles.Integer, CultureInfo.InvariantCulture, out lValue);
            return lValue;
        }

        #endregion
    }
}
