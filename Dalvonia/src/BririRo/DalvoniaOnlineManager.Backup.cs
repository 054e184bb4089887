// The backup actions of the manager. Each comes as [settings document, action
// document] to vPrepareActions, like the online actions (DalvoniaOnlineManager.Online.cs).
//
// UploadFiles: each file's stored copy (BackupSource, from the backup cache) goes up whole in
//   chunks (XSPManager.UploadSingleFile, XSP action PutChunkedFile) as a new version of
//   Destination (the original path).
//   <OnlineApi><Action Name="UploadFiles"><File Source=".." BackupSource=".." Destination=".." Hash=".."
//     Size=".." CompressedSize=".." UnCompressedSize=".." Flags=".." ModificationDate=".." Attributes=".."
//     SmallThumbHash=".." LargeThumbHash=".."/>...</Action></OnlineApi>
//   -> UploadProgressEvent(Source, done, total) while it runs, and per file
//      MetaFunctionCompleteEvent(<OnlineApi><Response><ErrorCode>0</ErrorCode><Message><Upload Source=".." Success="True|False" ErrorCode=".."/></Message></Response></OnlineApi>).
//
// UploadThumbs: thumbnails (File elements as above, Source is the thumbnail) in one request
//   (XSPManager.UploadMultiFiles, XSP action UploadThumbs)
//   -> MetaFunctionCompleteEvent(<OnlineApi><Response><ErrorCode>0</ErrorCode><Message><Thumbs><File Source=".." Success=".." ErrorCode=".."/>...</Thumbs></Message></Response></OnlineApi>).
//
// DeleteFiles: purges files deleted on this machine (XSPManager.DeleteFiles, XSP action Delete)
//   <OnlineApi><Action Name="DeleteFiles"><File Path=".." Hash=".." Cost=".." CompressedSize=".." UnCompressedSize=".."/>...</Action></OnlineApi>
//   -> MetaFunctionCompleteEvent(<OnlineApi><Response><ErrorCode>0</ErrorCode><Message><Files><File Path=".."/>...</Files></Message></Response></OnlineApi>).
//
// RenameFiles: moves files or folders renamed on this machine (XSPManager.RenameFiles, XSP action Rename)
//   <OnlineApi><Action Name="RenameFiles"><Path Path="old" NewPath="new"/>...</Action></OnlineApi>
//   -> MetaFunctionCompleteEvent(<OnlineApi><Response><ErrorCode>0</ErrorCode><Message><Files><File Path="old"/>...</Files></Message></Response></OnlineApi>).
//
// Failures of any of them: ErrorOccurred(code, message).
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;
using Timeline.Online;

namespace BririRo
{
    public partial class DalvoniaOnlineManager
    {
        public delegate void UploadProgressDelegate(string sFileName, long lDoneBytes, long lTotalBytes);

        /// <summary>
        /// Bytes of the file being uploaded that have gone up.
        /// </summary>
        public event UploadProgressDelegate UploadProgressEvent;

        private const int UploadChunkSize = 1024 * 1024;
        private const int UploadBufferSize = 64 * 1024;

        partial void vRegisterBackupActions()
        {
            _dicActions["UploadFiles"] = vProcessUploadFilesAction;
            _dicActions["UploadThumbs"] = vProcessUploadThumbsAction;
            _dicActions["DeleteFiles"] = vProcessDeleteFilesAction;
            _dicActions["RenameFiles"] = vProcessRenameFilesAction;
        }

        private static OnlineHandlerBase.GSFile oReadGSFile(XmlElement xFile)
        {
            OnlineHandlerBase.GSFile oFile = new OnlineHandlerBase.GSFile();
            oFile.fileSource = xFile.GetAttribute("Source");
            oFile.sBackupFileSource = xFile.GetAttribute("BackupSource");
            oFile.fileDestination = xFile.GetAttribute("Destination");
            oFile.fileHash = xFile.GetAttribute("Hash");
            oFile.fileSize = lAttribute(xFile, "Size");
            oFile.fileCompressedSize = lAttribute(xFile, "CompressedSize");
            oFile.fileUnCompressedSize = lAttribute(xFile, "UnCompressedSize");
            oFile.nFileFlags = (uint)lAttribute(xFile, "Flags");
            oFile.lModificationDate = lAttribute(xFile, "ModificationDate");
            oFile.nFilesAttributes = (int)lAttribute(xFile, "Attributes");
            oFile.smallThumbHash = xFile.GetAttribute("SmallThumbHash");
            oFile.largeThumbHash = xFile.GetAttribute("LargeThumbHash");
            oFile.IsThumbnail = xFile.GetAttribute("IsThumbnail") == "True";
            return oFile;
        }

        private void vProcessUploadFilesAction(XmlDocument xSettings, XmlElement xAction)
        {
            XSPManager oXsp = oCreateXspManager(xSettings);
            oXsp.UploadProgressInner += (sFileName, lDoneBytes, lTotalBytes, nFilesCount, lBytesSinceLast) =>
            {
                UploadProgressDelegate oHandler = UploadProgressEvent;
                if (oHandler != null)
                {
                    oHandler(sFileName, lDoneBytes, lTotalBytes);
                }
            };
            oXsp.UploadCompleteInner += (sFileName, bSuccess, errorCode) =>
            {
                vRaiseMetaFunctionComplete(sResponse("<Upload Source=\"" + SecurityElement.Escape(sFileName) + "\" Success=\"" + bSuccess + "\" ErrorCode=\"" + (int)errorCode + "\"/>"));
            };
            foreach (XmlElement xFile in xAction.SelectNodes("File"))
            {
                ResumeSignal.WaitOne();
                if (bAbort)
                {
                    return;
                }
                oXsp.UploadSingleFile(sGetSetting(xSettings, "ServerURL"), sGetSetting(xSettings, "AccountEmail"), sGetSetting(xSettings, "AccountPassword"),
                    sGetSetting(xSettings, "MachineName"), sGetSetting(xSettings, "MachineGUID"), UploadChunkSize, UploadBufferSize, oReadGSFile(xFile), "", "");
            }
        }

        private void vProcessUploadThumbsAction(XmlDocument xSettings, XmlElement xAction)
        {
            List<OnlineHandlerBase.GSFile> lstFiles = new List<OnlineHandlerBase.GSFile>();
            foreach (XmlElement xFile in xAction.SelectNodes("File"))
            {
                OnlineHandlerBase.GSFile oFile = oReadGSFile(xFile);
                oFile.IsThumbnail = true;
                lstFiles.Add(oFile);
            }
            if (lstFiles.Count == 0)
            {
                return;
            }
            XSPManager oXsp = oCreateXspManager(xSettings);
            oXsp.UploadMultiFilesCompleteInner += (filesName, isSuccess, errorCodes, sizes) =>
            {
                StringBuilder sbFiles = new StringBuilder();
                for (int i = 0; i < filesName.Length; i++)
                {
                    sbFiles.Append("<File Source=\"").Append(SecurityElement.Escape(filesName[i])).Append("\" Success=\"").Append(isSuccess[i])
                        .Append("\" ErrorCode=\"").Append((int)errorCodes[i]).Append("\"/>");
                }
                vRaiseMetaFunctionComplete(sResponse("<Thumbs>" + sbFiles + "</Thumbs>"));
            };
            oXsp.UploadMultiFiles(sGetSetting(xSettings, "ServerURL"), sGetSetting(xSettings, "AccountEmail"), sGetSetting(xSettings, "AccountPassword"),
                sGetSetting(xSettings, "MachineName"), sGetSetting(xSettings, "MachineGUID"), lstFiles.Count, UploadBufferSize, lstFiles.ToArray(), "", "");
        }

        private void vProcessDeleteFilesAction(XmlDocument xSettings, XmlElement xAction)
        {
            XmlNodeList xFiles = xAction.SelectNodes("File");
            string[] arrPaths = new string[xFiles.Count];
            string[] arrHashes = new string[xFiles.Count];
            long[] arrCosts = new long[xFiles.Count];
            long[] arrCompressed = new long[xFiles.Count];
            long[] arrUnCompressed = new long[xFiles.Count];
            for (int i = 0; i < xFiles.Count; i++)
            {
                XmlElement xFile = (XmlElement)xFiles[i];
                arrPaths[i] = xFile.GetAttribute("Path");
                arrHashes[i] = xFile.GetAttribute("Hash");
                arrCosts[i] = lAttribute(xFile, "Cost");
                arrCompressed[i] = lAttribute(xFile, "CompressedSize");
                arrUnCompressed[i] = lAttribute(xFile, "UnCompressedSize");
            }
            if (arrPaths.Length == 0)
            {
                return;
            }
            XSPManager oXsp = oCreateXspManager(xSettings);
            oXsp.DeleteMultiFilesCompleteInner += (errorCode, errorMessage, filesName) => vRaiseMetaFunctionComplete(sFilesResponse(filesName));
            oXsp.DeleteFiles(sGetSetting(xSettings, "AccountEmail"), sGetSetting(xSettings, "AccountPassword"), sGetSetting(xSettings, "ServerURL"),
                sGetSetting(xSettings, "MachineName"), sGetSetting(xSettings, "MachineGUID"), arrPaths, arrHashes, arrCosts, arrCompressed, arrUnCompressed, 0);
        }

        private void vProcessRenameFilesAction(XmlDocument xSettings, XmlElement xAction)
        {
            Dictionary<string, string> dicPaths = new Dictionary<string, string>();
            foreach (XmlElement xPath in xAction.SelectNodes("Path"))
            {
                dicPaths[xPath.GetAttribute("Path")] = xPath.GetAttribute("NewPath");
            }
            if (dicPaths.Count == 0)
            {
                return;
            }
            XSPManager oXsp = oCreateXspManager(xSettings);
            oXsp.RenameMultiFilesCompleteInner += (errorCode, errorMessage, filesName) => vRaiseMetaFunctionComplete(sFilesResponse(filesName));
            oXsp.RenameFiles(sGetSetting(xSettings, "AccountEmail"), sGetSetting(xSettings, "AccountPassword"), sGetSetting(xSettings, "ServerURL"),
                sGetSetting(xSettings, "MachineName"), sGetSetting(xSettings, "MachineGUID"), dicPaths, 0);
        }

        private static string sFilesResponse(string[] arrPaths)
        {
            StringBuilder sbFiles = new StringBuilder();
            foreach (string sPath in arrPaths ?? new string[0])
            {
                sbFiles.Append("<File Path=\"").Append(SecurityElement.Escape(sPath)).Append("\"/>");
            }
            return sResponse("<Files>" + sbFiles + "</Files>");
        }
    }
}
