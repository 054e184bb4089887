// Stand-in for the online storage service: the XSP actions XSPManager sends (operation in
// the "Action" header), signed as XspHandler signs them, and plain GET of download links with
// Range. Uploads become versions of the machine's files (Store/StoreFiles).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace OnlineServer
{
    public partial class Server
    {
        /// <summary>
        /// How far (seconds) a request's time stamp may be from this clock before 4027.
        /// </summary>
        public const int nTimeStampTolerance = 300;

        partial void vRegisterXspHandlers()
        {
            AddAction("PutChunkedFile", vPutChunk);
            AddAction("PutCSEFile", vPutChunk);
            AddAction("PutData", vPutChunk);
            AddAction("PutFullFiles", vPutFullFiles);
            AddAction("UploadThumbs", vPutFullFiles);
            AddAction("GetChunkOfFile", vGetChunkOfFile);
            AddAction("DownloadMultipleFile", vDownloadMultipleFile);
            AddAction("Delete", vDeleteFiles);
            AddAction("Remove", vRemoveFiles);
            AddAction("Rename", vRenameFiles);
            AddAction("RemoteSync", vRemoteSync);
            AddAction("GET", vGetLink);
            AddAction("SOAP", vSoap);
        }

        #region Signature

        /// <summary>
        /// What XspHandler.SH1 computes: hex SHA-1 of "lower-case e-mail:password:time stamp".
        /// </summary>
        public static string SH1(string sUserName, string sPassword, string sTimeStamp)
        {
            using (SHA1 oSha = SHA1.Create())
            {
                byte[] arrHash = oSha.ComputeHash(Encoding.UTF8.GetBytes((sUserName ?? "").ToLowerInvariant() + ":" + sPassword + ":" + sTimeStamp));
                StringBuilder sbHex = new StringBuilder();
                foreach (byte b in arrHash)
                {
                    sbHex.Append(b.ToString("x2"));
                }
                return sbHex.ToString();
            }
        }

        /// <summary>
        /// The account of a signed request: 2001 when the signature does not match its password,
        /// 4027 (with the TimeDifference the client adds) when its time stamp is off.
        /// </summary>
        public Account oCheckSignature(string sEmail, string sSignature, string sTimeStamp, out int nTimeDifference)
        {
            Account oAccount = oStore.FindAccount(sEmail);
            nTimeDifference = 0;
            if (SH1(sEmail, oAccount.sPassword, sTimeStamp) != sSignature)
            {
                throw new ServerException(2001, "Authentication error");
            }
            DateTime dtSent;
            if (!DateTime.TryParseExact(sTimeStamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dtSent))
            {
                throw new ServerException(4027, "Invalid time stamp");
            }
            double dDifference = (DateTime.UtcNow - dtSent).TotalSeconds;
            if (Math.Abs(dDifference) > nTimeStampTolerance)
            {
                nTimeDifference = (int)Math.Round(dDifference);
                throw new ServerException(4027, "Invalid time stamp");
            }
            return oAccount;
        }

        /// <summary>
        /// The account and machine of an XSP request (Email or userName, passWord, TimeStamp,
        /// MachineGUID or GUID); the machine takes the machineName header as its name.
        /// </summary>
        private Account oXspAccount(Request oRequest, out string sMachineGUID)
        {
            int nTimeDifference;
            Account oAccount;
            try
            {
                oAccount = oCheckSignature(oRequest.Header("Email") ?? oRequest.Header("userName"), oRequest.Header("passWord"), oRequest.Header("TimeStamp"), out nTimeDifference);
            }
            catch (ServerException ex)
            {
                if (ex.nCode == 4027)
                {
                    oRequest.oContext.Response.Headers["TimeDifference"] = nTimeDifferenceOf(oRequest.Header("TimeStamp")).ToString(CultureInfo.InvariantCulture);
                }
                throw;
            }
            sMachineGUID = oRequest.Header("MachineGUID") ?? oRequest.Header("GUID");
            oStore.SetMachineName(oAccount, sMachineGUID, oRequest.Header("machineName"));
            return oAccount;
        }

        private static int nTimeDifferenceOf(string sTimeStamp)
        {
            DateTime dtSent;
            if (!DateTime.TryParseExact(sTimeStamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dtSent))
            {
                return 0;
            }
            return (int)Math.Round((DateTime.UtcNow - dtSent).TotalSeconds);
        }

        private static long lHeader(Request oRequest, string sName)
        {
            long lValue;
            long.TryParse(oRequest.Header(sName), NumberStyles.Integer, CultureInfo.InvariantCulture, out lValue);
            return lValue;
        }

        private static long lAttribute(XmlElement x, string sName)
        {
            long lValue;
            long.TryParse(x.GetAttribute(sName), NumberStyles.Integer, CultureInfo.InvariantCulture, out lValue);
            return lValue;
        }

        /// <summary>
        /// The file a Files/File element of an upload or a de-duplication check describes.
        /// </summary>
        private static StoredFile oStoredFile(XmlElement xFile)
        {
            return new StoredFile
            {
                sPath = xFile.GetAttribute("fileDestination"),
                sHash = xFile.GetAttribute("fileHash"),
                lSize = lAttribute(xFile, "fileUnCompressedSize") > 0 ? lAttribute(xFile, "fileUnCompressedSize") : lAttribute(xFile, "fileSize"),
                nFlags = (uint)lAttribute(xFile, "nFileFlags"),
                lModificationDate = lAttribute(xFile, "lModificationDate"),
                nAttributes = (int)lAttribute(xFile, "nFilesAttributes")
            };
        }

        #endregion

        #region Uploads

        /// <summary>
        /// De-duplication: a file whose hash the account already stores becomes a new version on
        /// those bytes; true when it did.
        /// </summary>
        public bool bAddIfStored(Account oAccount, string sMachineGUID, StoredFile oFile)
        {
            string sOwnerGUID;
            StoredFile oExisting = oStore.FindByHash(oAccount, oFile.sHash, (oFile.nFlags & FlagEncrypted) != 0, sMachineGUID, out sOwnerGUID);
            if (oExisting == null)
            {
                return false;
            }
            oStore.AddVersionSharing(oAccount, sMachineGUID, oFile, sOwnerGUID, oExisting);
            return true;
        }

        /// <summary>
        /// One chunk of a file (PutChunkedFile, PutCSEFile, PutData): written at chunkOffset into
        /// the machine's part file of that path; isLast stores it as a new version.
        /// </summary>
        private void vPutChunk(Request oRequest)
        {
            string sGUID;
            Account oAccount = oXspAccount(oRequest, out sGUID);
            string sPath = Encoding.UTF8.GetString(Convert.FromBase64String(oRequest.Header("fileName") ?? ""));
            long lChunkOffset = lHeader(oRequest, "chunkOffset");
            if (oRequest.arrBody.Length != oRequest.oContext.Request.ContentLength64)
            {
                throw new ServerException(4003, "The chunk of " + sPath + " came incomplete");
            }
            StoredFile oFile = new StoredFile
            {
                sPath = sPath,
                sHash = oRequest.Header("FileHash") ?? "",
                lSize = lHeader(oRequest, "fileUnCompressedSize") > 0 ? lHeader(oRequest, "fileUnCompressedSize") : lHeader(oRequest, "fileSize"),
                nFlags = (uint)lHeader(oRequest, "FileFlags"),
                lModificationDate = lHeader(oRequest, "ModificationDate"),
                nAttributes = (int)lHeader(oRequest, "FileAttributes")
            };
            if (lChunkOffset == 0 && bAddIfStored(oAccount, sGUID, oFile))
            {
                vReply(oRequest.oContext, 2020, "File already stored", new byte[0]);
                return;
            }
            string sPart = Path.Combine(oStore.sMachineFolder(oAccount, sGUID), "uploads", SH1(sPath, "", "") + ".part");
            Directory.CreateDirectory(Path.GetDirectoryName(sPart));
            using (FileStream oPart = new FileStream(sPart, lChunkOffset == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write))
            {
                if (oPart.Length < lChunkOffset)
                {
                    throw new ServerException(2022, "Upload of " + sPath + " has no bytes before offset " + lChunkOffset);
                }
                oPart.SetLength(lChunkOffset);
                oPart.Seek(lChunkOffset, SeekOrigin.Begin);
                oPart.Write(oRequest.arrBody, 0, oRequest.arrBody.Length);
            }
            if (string.Equals(oRequest.Header("isLast"), "True", StringComparison.OrdinalIgnoreCase))
            {
                oStore.AddVersion(oAccount, sGUID, oFile, sPart);
                oRequest.oContext.Response.Headers["UsedSpace"] = oStore.lUsedSpace(oAccount).ToString(CultureInfo.InvariantCulture);
            }
            vReply(oRequest.oContext, 0, "", new byte[0]);
        }

        /// <summary>
        /// Many whole files in one body (PutFullFiles, UploadThumbs): the file list XML
        /// (FilesXMLLength bytes), then the files' bytes at their offsets. The reply has one
        /// File element per file with its code.
        /// </summary>
        private void vPutFullFiles(Request oRequest)
        {
            string sGUID;
            Account oAccount = oXspAccount(oRequest, out sGUID);
            int nXmlLength = (int)lHeader(oRequest, "FilesXMLLength");
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(Encoding.UTF8.GetString(oRequest.arrBody, 0, nXmlLength));
            StringBuilder sbReply = new StringBuilder("<Files>");
            foreach (XmlElement xFile in xDoc.SelectNodes("Files/File"))
            {
                StoredFile oFile = oStoredFile(xFile);
                int nCode = 0;
                if (bAddIfStored(oAccount, sGUID, oFile))
                {
                    nCode = 2020;
                }
                else
                {
                    long lStart = nXmlLength + lAttribute(xFile, "offset");
                    long lLength = lAttribute(xFile, "fileSize");
                    if (lStart + lLength > oRequest.arrBody.Length)
                    {
                        nCode = 4003;
                    }
                    else
                    {
                        string sTemp = Path.Combine(oStore.sMachineFolder(oAccount, sGUID), "uploads", Guid.NewGuid().ToString("N") + ".part");
                        Directory.CreateDirectory(Path.GetDirectoryName(sTemp));
                        using (FileStream oTemp = new FileStream(sTemp, FileMode.Create, FileAccess.Write))
                        {
                            oTemp.Write(oRequest.arrBody, (int)lStart, (int)lLength);
                        }
                        oStore.AddVersion(oAccount, sGUID, oFile, sTemp);
                    }
                }
                sbReply.Append("<File>").Append(nCode).Append("</File>");
            }
            sbReply.Append("</Files>");
            oRequest.oContext.Response.Headers["UsedSpace"] = oStore.lUsedSpace(oAccount).ToString(CultureInfo.InvariantCulture);
            vReply(oRequest.oContext, 0, "", Encoding.UTF8.GetBytes(sbReply.ToString()));
        }

        #endregion

        #region Downloads

        /// <summary>
        /// The version a download asks for: the one of that hash, else the newest not deleted.
        /// </summary>
        private StoredFile oFindVersion(Account oAccount, string sGUID, string sPath, string sHash)
        {
            List<StoredFile> lstVersions = oStore.GetVersions(oAccount, sGUID, sPath).FindAll(f => !Store.bIsThumbnail(f));
            StoredFile oFile = lstVersions.FindLast(f => !string.IsNullOrEmpty(sHash) && f.sHash == sHash) ?? lstVersions.FindLast(f => !f.bDeleted);
            if (oFile == null)
            {
                throw new ServerException(2026, "Not found: " + sPath);
            }
            return oFile;
        }

        /// <summary>
        /// GetChunkOfFile: header fileSize (whole stored file) and min(chunkSize, rest) bytes from
        /// chunkOffset.
        /// </summary>
        private void vGetChunkOfFile(Request oRequest)
        {
            string sGUID;
            Account oAccount = oXspAccount(oRequest, out sGUID);
            string sPath = Encoding.UTF8.GetString(Convert.FromBase64String(oRequest.Header("fileName") ?? ""));
            StoredFile oFile = oFindVersion(oAccount, sGUID, sPath, oRequest.Header("FileHash"));
            long lOffset = lHeader(oRequest, "chunkOffset");
            long lChunkSize = lHeader(oRequest, "chunkSize");
            using (FileStream oBlob = new FileStream(oStore.BlobPath(oAccount, sGUID, oFile), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long lCount = Math.Max(0, Math.Min(lChunkSize, oBlob.Length - lOffset));
                byte[] arrChunk = new byte[lCount];
                oBlob.Seek(Math.Min(lOffset, oBlob.Length), SeekOrigin.Begin);
                int nRead = 0;
                while (nRead < lCount)
                {
                    nRead += oBlob.Read(arrChunk, nRead, (int)lCount - nRead);
                }
                oRequest.oContext.Response.Headers["fileSize"] = oBlob.Length.ToString(CultureInfo.InvariantCulture);
                vReply(oRequest.oContext, 0, "", arrChunk);
            }
        }

        /// <summary>
        /// DownloadMultipleFile: the reply is the file list (Files/File with fileDestination,
        /// fileSize, offset, errorCode), "\n\n", then the found files' bytes.
        /// </summary>
        private void vDownloadMultipleFile(Request oRequest)
        {
            string sGUID;
            Account oAccount = oXspAccount(oRequest, out sGUID);
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(Encoding.UTF8.GetString(oRequest.arrBody));
            StringBuilder sbList = new StringBuilder("<Files>");
            MemoryStream oData = new MemoryStream();
            foreach (XmlElement xFile in xDoc.SelectNodes("Files/File"))
            {
                string sSource = XmlConvert.DecodeName(Server.sText(xFile, "Source") ?? "");
                string sDestination = XmlConvert.DecodeName(Server.sText(xFile, "Destination") ?? "");
                int nCode = 0;
                long lOffset = oData.Length;
                long lSize = 0;
                try
                {
                    StoredFile oFile = oFindVersion(oAccount, sGUID, sSource, XmlConvert.DecodeName(Server.sText(xFile, "FileHash") ?? ""));
                    byte[] arrBytes = File.ReadAllBytes(oStore.BlobPath(oAccount, sGUID, oFile));
                    oData.Write(arrBytes, 0, arrBytes.Length);
                    lSize = arrBytes.Length;
                }
                catch (ServerException ex)
                {
                    nCode = ex.nCode;
                }
                sbList.AppendFormat(CultureInfo.InvariantCulture, "<File fileSource=\"{0}\" fileDestination=\"{1}\" fileSize=\"{2}\" offset=\"{3}\" errorCode=\"{4}\"/>",
                    SecurityElementEscape(sSource), SecurityElementEscape(sDestination), lSize, lOffset, nCode);
            }
            sbList.Append("</Files>\n\n");
            MemoryStream oReply = new MemoryStream();
            byte[] arrList = Encoding.UTF8.GetBytes(sbList.ToString());
            oReply.Write(arrList, 0, arrList.Length);
            oData.WriteTo(oReply);
            vReply(oRequest.oContext, 0, "", oReply.ToArray());
        }

        /// <summary>
        /// The GET link of a stored version (restore downloads it with DownloadFromLink); signed
        /// with the account's password, so only who has the link reads it.
        /// </summary>
        public string sBlobUrl(Account oAccount, string sMachineGUID, StoredFile oFile)
        {
            string sBlobPath = oStore.BlobPath(oAccount, sMachineGUID, oFile);
            string sRelative = Path.GetFullPath(sBlobPath).Substring(Path.GetFullPath(oAccount.sFolder).Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
            return sUrl + "files/" + Uri.EscapeDataString(oAccount.sEmail) + "/" + sRelative + "?sig=" + SH1(oAccount.sEmail, oAccount.sPassword, sRelative);
        }

        /// <summary>
        /// GET files/{e-mail}/{machine}/blobs/{id}?sig=...: the blob, or with Range the part asked
        /// for (206, Content-Range).
        /// </summary>
        private void vGetLink(Request oRequest)
        {
            HttpListenerRequest oHttp = oRequest.oContext.Request;
            string[] arrSegments = oHttp.Url.AbsolutePath.TrimStart('/').Split(new[] { '/' }, 3);
            HttpListenerResponse oResponse = oRequest.oContext.Response;
            oResponse.StatusCode = 404;
            if (arrSegments.Length < 3 || arrSegments[0] != "files")
            {
                throw new ServerException(2026, "Not found");
            }
            Account oAccount = oStore.FindAccount(Uri.UnescapeDataString(arrSegments[1]));
            string sRelative = Uri.UnescapeDataString(arrSegments[2]);
            if (SH1(oAccount.sEmail, oAccount.sPassword, sRelative) != oHttp.QueryString["sig"] || sRelative.Contains(".."))
            {
                oResponse.StatusCode = 403;
                throw new ServerException(4022, "Access denied");
            }
            string sFile = Path.Combine(oAccount.sFolder, sRelative.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(sFile))
            {
                throw new ServerException(2026, "Not found");
            }
            byte[] arrAll = File.ReadAllBytes(sFile);
            long lStart = 0;
            long lEnd = arrAll.Length - 1;
            oResponse.StatusCode = 200;
            oResponse.Headers["Accept-Ranges"] = "bytes";
            string sRange = oHttp.Headers["Range"];
            if (!string.IsNullOrEmpty(sRange) && sRange.StartsWith("bytes="))
            {
                string[] arrRange = sRange.Substring(6).Split('-');
                lStart = long.Parse(arrRange[0], CultureInfo.InvariantCulture);
                if (arrRange.Length > 1 && arrRange[1].Length > 0)
                {
                    lEnd = Math.Min(lEnd, long.Parse(arrRange[1], CultureInfo.InvariantCulture));
                }
                if (lStart > lEnd)
                {
                    oResponse.StatusCode = 416;
                    oResponse.Headers["Content-Range"] = "bytes */" + arrAll.Length;
                    vReply(oRequest.oContext, 0, "", new byte[0]);
                    return;
                }
                oResponse.StatusCode = 206;
                oResponse.Headers["Content-Range"] = string.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", lStart, lEnd, arrAll.Length);
            }
            byte[] arrPart = new byte[lEnd - lStart + 1];
            Buffer.BlockCopy(arrAll, (int)lStart, arrPart, 0, arrPart.Length);
            vReply(oRequest.oContext, 0, "", arrPart);
        }

        #endregion

        #region Delete, remove, rename

        private List<string> lstFileTexts(Request oRequest)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(Encoding.UTF8.GetString(oRequest.arrBody));
            List<string> lstPaths = new List<string>();
            foreach (XmlElement xFile in xDoc.SelectNodes("Files/File"))
            {
                lstPaths.Add(xFile.InnerText);
            }
            return lstPaths;
        }

        /// <summary>
        /// Marks the newest version of each path deleted (a purge of a file deleted on the
        /// machine): restore can still show it.
        /// </summary>
        public void vMarkDeleted(Account oAccount, string sGUID, IEnumerable<string> lstPaths)
        {
            lock (oStore.oLock)
            {
                List<StoredFile> lstFiles = oStore.GetAllVersions(oAccount, sGUID);
                foreach (string sPath in lstPaths)
                {
                    IEnumerable<string> lstMarked = new[] { sPath };
                    ulong uFolderID;
                    if (!lstFiles.Exists(f => f.sPath == sPath && !Store.bIsThumbnail(f)) && ulong.TryParse(sPath, out uFolderID))
                    {
                        // A watched folder deleted on the machine comes as the id of its path:
                        // every file under it is marked.
                        lstMarked = new HashSet<string>(lstFiles.FindAll(f => bMatches(sPathKey(f.sPath), uFolderID)).ConvertAll(f => f.sPath));
                    }
                    foreach (string sMarked in lstMarked)
                    {
                        StoredFile oNewest = lstFiles.FindLast(f => f.sPath == sMarked && !Store.bIsThumbnail(f));
                        if (oNewest != null)
                        {
                            oNewest.bDeleted = true;
                        }
                    }
                }
                oStore.SaveAllVersions(oAccount, sGUID, lstFiles);
            }
        }

        private void vDeleteFiles(Request oRequest)
        {
            string sGUID;
            Account oAccount = oXspAccount(oRequest, out sGUID);
            vMarkDeleted(oAccount, sGUID, lstFileTexts(oRequest));
            vReply(oRequest.oContext, 0, "", new byte[0]);
        }

        /// <summary>
        /// Remove: the paths leave the index with all their versions, and their bytes unless
        /// another version shares them.
        /// </summary>
        private void vRemoveFiles(Request oRequest)
        {
            string sGUID;
            Account oAccount = oXspAccount(oRequest, out sGUID);
            List<string> lstPaths = lstFileTexts(oRequest);
            lock (oStore.oLock)
            {
                List<StoredFile> lstFiles = oStore.GetAllVersions(oAccount, sGUID);
                List<StoredFile> lstRemoved = lstFiles.FindAll(f => lstPaths.Contains(f.sPath));
                lstFiles.RemoveAll(f => lstPaths.Contains(f.sPath));
                oStore.SaveAllVersions(oAccount, sGUID, lstFiles);
                foreach (StoredFile oFile in lstRemoved)
                {
                    oStore.DeleteBlobIfUnused(oAccount, oStore.BlobPath(oAccount, sGUID, oFile));
                }
            }
            vReply(oRequest.oContext, 0, "", new byte[0]);
        }

        /// <summary>
        /// Rename: every version of Path, and of the files under Path when it is a folder, takes NewPath.
        /// </summary>
        private void vRenameFiles(Request oRequest)
        {
            string sGUID;
            Account oAccount = oXspAccount(oRequest, out sGUID);
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(Encoding.UTF8.GetString(oRequest.arrBody));
            lock (oStore.oLock)
            {
                List<StoredFile> lstFiles = oStore.GetAllVersions(oAccount, sGUID);
                foreach (XmlElement xFile in xDoc.SelectNodes("Files/File"))
                {
                    string sOld = xFile.GetAttribute("Path");
                    string sNew = xFile.GetAttribute("NewPath");
                    lstFiles.FindAll(f => f.sPath == sOld || f.sPath.StartsWith(sOld + "/") || f.sPath.StartsWith(sOld + "\\"))
                        .ForEach(f => f.sPath = sNew + f.sPath.Substring(sOld.Length));
                }
                oStore.SaveAllVersions(oAccount, sGUID, lstFiles);
            }
            vReply(oRequest.oContext, 0, "", new byte[0]);
        }

        /// <summary>
        /// RemoteSync: the machine's remote-sync requests are kept (remotesync.xml) and counted.
        /// </summary>
        private void vRemoteSync(Request oRequest)
        {
            string sGUID;
            Account oAccount = oXspAccount(oRequest, out sGUID);
            XmlDocument xRequests = new XmlDocument();
            xRequests.LoadXml(Encoding.UTF8.GetString(oRequest.arrBody));
            string sFile = Path.Combine(oStore.sMachineFolder(oAccount, sGUID), "remotesync.xml");
            lock (oStore.oLock)
            {
                XmlDocument xKept = new XmlDocument();
                if (File.Exists(sFile))
                {
                    xKept.Load(sFile);
                }
                else
                {
                    xKept.AppendChild(xKept.CreateElement("Requests"));
                }
                XmlNodeList xNew = xRequests.SelectNodes("Requests/Request");
                foreach (XmlNode xRequest in xNew)
                {
                    xKept.DocumentElement.AppendChild(xKept.ImportNode(xRequest, true));
                }
                xKept.Save(sFile);
                vReply(oRequest.oContext, 0, "", Encoding.UTF8.GetBytes("<RemoteSync Count=\"" + xNew.Count + "\"/>"));
            }
        }

        #endregion
    }
}
