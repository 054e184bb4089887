// The online actions of the manager. Each comes as [settings document, action
// document] to vPrepareActions; the settings document is OnlineApi/Settings with ServerURL,
// AccountEmail, AccountPassword, MachineGUID, MachineName, TempFolder (as
// OnlineHandlerBase.xDocCreateSettingsXMLforOMCall builds it). Replies are OnlineApi/Response
// documents: <OnlineApi><Response><ErrorCode>0</ErrorCode><Message>...</Message></Response></OnlineApi>.
//
// RemoveFiles (the agent's RemoveFile handler builds it): drops the paths and their stored versions online
//   <OnlineApi><Action Name="RemoveFiles"><Path Path="C:\a\b.txt"/>...</Action></OnlineApi>
//   -> XSPManager.RemoveFiles (XSP action Remove)
//   -> MetaFunctionCompleteEvent(<OnlineApi><Response><ErrorCode>0</ErrorCode><Message><Files><File Path=".."/>...</Files></Message></Response></OnlineApi>)
//      or ErrorOccurred(code, message).
//
// CheckDeDuplication: asks the service which files it already holds (SOAP DeDuplicationCheck);
//   a file it holds is recorded there as a new version and needs no upload.
//   <OnlineApi><Action Name="CheckDeDuplication" ID="7"><File Source=".." Destination=".." Hash=".."
//     Size=".." CompressedSize=".." UnCompressedSize=".." Flags=".." ModificationDate=".." Attributes=".."/>...</Action></OnlineApi>
//   -> MetaFunctionCompleteEvent(<OnlineApi><Response><ErrorCode>0</ErrorCode><Message><DeDuplication>
//        <File Path="Source" ErrorCode="2020|2021" FileID=".."/>...</DeDuplication></Message></Response></OnlineApi>)
//      (2020 DedupExist: stored; 2021 DedupNotExist: upload it), then
//      MetaFunctionCompleteEvent(XmlTemplates.CheckDeDupQueueComplete); failures: ErrorOccurred.
//
// RemoteSync: hands the web's requests back to the service in batches of 100 (XSP action RemoteSync)
//   <OnlineApi><Action Name="RemoteSync" ID="7"><FromStart>1</FromStart><UpdateRun>0</UpdateRun>
//     <Requests><Request .../>...</Requests></Action></OnlineApi>
//   -> MetaFunctionCompleteEvent(XmlTemplates.RemoteSyncComplete).
//
// DownloadFromLink (restore): plain GETs of the files' links (Server.sBlobUrl), resumed by Range
//   <OnlineApi><Action Name="DownloadFromLink"><File URL="http://.." Destination="/tmp/x" FileID="12" Size="100"/>...</Action></OnlineApi>
//   -> DownloadFromLinkProgressEvent(destination, done, total, 1, 0, FileID) while it runs,
//      DownloadFromLinkCompleteEvent(destination, ok, code, FileID) per file, then
//      MetaFunctionCompleteEvent(<OnlineApi><Response><ErrorCode>0</ErrorCode><Message><DownloadFromLinkComplete Count="n"/></Message></Response></OnlineApi>).
//
// Upload actions (backup) are registered in DalvoniaOnlineManager.Backup.cs and call
// XSPManager.UploadSingleFile / UploadMultiFiles through oCreateXspManager(xSettings).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Xml;
using Dalvonia;
using Dalvonia.CommonTypes;
using LanreNor;
using OnlineHandlerBase;
using Timeline.Online;

namespace BririRo
{
    /// <summary>
    /// A file an online action works on.
    /// </summary>
    public class OnlineFile
    {
        public string FileSource;
        public string FileDestination;
        public string FileHash = string.Empty;
        public string ExifInfostringsAsXML = string.Empty;
        public long FileSize;
        public long FileUnCompressedSize;
        public long FileCompressedSize;
        public long FileCost;
        public long FileModifcationDate;
        public bool IsThumbnailFile;
        public uint FileFlags { get; set; }
        public string SmallThumbHash = string.Empty;
        public string LargeThumbHash = string.Empty;
        public int FilesAttributes;
        public ulong FiledID;
    }

    /// <summary>
    /// The replies the manager raises when a queued job ends.
    /// </summary>
    public static class XmlTemplates
    {
        /// <summary>
        /// {0} machine GUID, {1} action ID, {2} all requests taken, {3} FromStart, {4} UpdateRun.
        /// </summary>
        public const string RemoteSyncComplete = "<OnlineApi><Response><ErrorCode>0</ErrorCode><Message><RemoteSyncComplete GUID=\"{0}\" ID=\"{1}\" Success=\"{2}\" FromStart=\"{3}\" UpdateRun=\"{4}\"/></Message></Response></OnlineApi>";

        /// <summary>
        /// {0} machine GUID, {1} action ID.
        /// </summary>
        public const string CheckDeDupQueueComplete = "<OnlineApi><Response><ErrorCode>0</ErrorCode><Message><CheckDeDupQueueComplete GUID=\"{0}\" ID=\"{1}\"/></Message></Response></OnlineApi>";
    }

    public partial class DalvoniaOnlineManager : SharedEvents
    {
        #region Online members

        public event DownloadFromLinkProgressDelegate DownloadFromLinkProgressEvent;
        public event DownloadFromLinkCompleteDelegate DownloadFromLinkCompleteEvent;

        private Settings oSettings = Settings.GetInstance();
        private bool bIsRemoteSyncRunnig;
        private bool bIsRemoteSyncAction;
        private bool bOnlineErrorOccured;
        private bool bIsDeDupAction;
        private bool bIsDownloadFromLinkAction;
        private bool bDownloadAbort;
        private bool bSetSettingCalled;
        private System.Timers.Timer oConnectionResumeTimer;
        private XspHandler onlineObjectRemotyeSync;
        private XspHandler onlineObjectCheckDup;
        private Dictionary<string, string> DicRemoteSyncRequests = new Dictionary<string, string>();
        private string sGUID = string.Empty;
        private int nID;
        private int iActionPending;
        private long actualDownloaded;
        private List<OnlineFile> lstFilesToBeCheckedForDeDuplication = new List<OnlineFile>();
        private List<OnlineFile> lstFilesToBeDownloiadedFromLink = new List<OnlineFile>();
        private Dictionary<string, OnlineFile> lstActionFiles = new Dictionary<string, OnlineFile>();
        private object oLockObject = new object();
        private Semaphore oDownLoadSemaphore = new Semaphore(1, 1);
        private EventWaitHandle oDownloadFromLinkComplete = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// How many files one de-duplication request carries.
        /// </summary>
        private int nDeDupChunkSize = 100;

        #endregion

        partial void vRegisterOnlineActions()
        {
            _dicActions["RemoveFiles"] = vProcessRemoveFilesAction;
            _dicActions["CheckDeDuplication"] = (xSettings, xAction) => vQueueAction(xSettings, xAction, vQueueDeDuplicationFiles);
            _dicActions["RemoteSync"] = (xSettings, xAction) => vQueueAction(xSettings, xAction, x => vProcessRemoteSyncAction(x.OwnerDocument));
            _dicActions["DownloadFromLink"] = vProcessDownloadFromLinkAction;
        }

        #region Plugin

        /// <summary>
        /// The storage plugin class sClassName of assembly sPluginName (this program's own for
        /// Timeline.Online.XSPManager), or null when it can't be made.
        /// </summary>
        private XspHandler CreateOnlineInstance(string sPluginName, string sClassName)
        {
            try
            {
                Assembly oAssembly = sPluginName == GetType().Assembly.GetName().Name ? GetType().Assembly : Assembly.Load(sPluginName);
                return (XspHandler)Activator.CreateInstance(oAssembly.GetType(sClassName, true), CoreStaticMembers.ologger, oSettings._DalvoniaPaths.OnlineTempPath);
            }
            catch (Exception ex)
            {
                if (ologger != null) ologger.LogException("CreateOnlineInstance " + sPluginName + " " + sClassName, ex);
                return null;
            }
        }

        /// <summary>
        /// The XSP client for one action: the plugin set to the action's settings document, its
        /// errors passed on as ErrorOccurred.
        /// </summary>
        protected XSPManager oCreateXspManager(XmlDocument xSettings)
        {
            XSPManager oXsp = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName) as XSPManager;
            if (oXsp == null)
            {
                throw new InvalidOperationException("No online plugin " + oSettings.ClassName);
            }
            oXsp.SetSettings(xSettings.OuterXml);
            oXsp.ErrorOccurred += onlineObject_ErrorOccurred;
            return oXsp;
        }

        void onlineObject_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            bOnlineErrorOccured = true;
            if (ologger != null) ologger.LogToFile("Online plugin error " + errorCode + ": " + errorMessage, GenieLog.LogActionStatus.op, GenieLog.LogActionType.outputResult);
            vRaiseError(errorCode, errorMessage);
        }

        void onlineObject_GetMachineInfoEvent(MachineStatusInfo oMachineStatusInfo)
        {
            if (ologger != null) ologger.LogToFile("Used space online: " + oMachineStatusInfo.lUsedSpace, GenieLog.LogActionStatus.op, GenieLog.LogActionType.info);
        }

        void onlineObject_UserFlagsEvent(int nUserFlags)
        {
            if (ologger != null) ologger.LogToFile("User flags: " + nUserFlags, GenieLog.LogActionStatus.op, GenieLog.LogActionType.info);
        }

        void onlineObject_DeletedfilesFromWebEvent(List<string> lstDeletedFiles)
        {
            System.Text.StringBuilder sbFiles = new System.Text.StringBuilder();
            foreach (string sPath in lstDeletedFiles)
            {
                sbFiles.Append("<File Path=\"").Append(System.Security.SecurityElement.Escape(sPath)).Append("\"/>");
            }
            vSendPipeMessage(sResponse("<DeletedFromWeb>" + sbFiles + "</DeletedFromWeb>"), true);
        }

        /// <summary>
        /// The checked files leave the queue; their answers go out as one reply.
        /// </summary>
        void onlineObject_CheckDeDuplicationComplete(string[] filesName, DalvoniaErrorCodes[] errorCodes, string[] sFilesGUIDz, string[] sFilesIDzFromServer)
        {
            System.Text.StringBuilder sbFiles = new System.Text.StringBuilder();
            for (int i = 0; i < filesName.Length; i++)
            {
                sbFiles.Append("<File Path=\"").Append(System.Security.SecurityElement.Escape(filesName[i])).Append("\" ErrorCode=\"").Append((int)errorCodes[i])
                    .Append("\" FileID=\"").Append(System.Security.SecurityElement.Escape(sFilesIDzFromServer[i])).Append("\"/>");
                lock (lstFilesToBeCheckedForDeDuplication)
                {
                    lstFilesToBeCheckedForDeDuplication.RemoveAll(f => f.FileSource.Replace("|DeDup", "") == filesName[i]);
                }
            }
            vSendPipeMessage(sResponse("<DeDuplication>" + sbFiles + "</DeDuplication>"), true);
        }

        void onlineObject_DownloadAborted(string sDestination)
        {
            lock (oLockObject)
            {
                OnlineFile oFile;
                if (lstActionFiles.TryGetValue(sDestination, out oFile))
                {
                    lstActionFiles.Remove(sDestination);
                    lock (lstFilesToBeDownloiadedFromLink)
                        lstFilesToBeDownloiadedFromLink.Remove(oFile);
                }
            }
        }

        void oConnectionResumeTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            oConnectionResumeTimer.Stop();
            vResume();
        }

        #endregion

        #region Replies

        private static string sResponse(string sMessage)
        {
            return "<OnlineApi><Response><ErrorCode>0</ErrorCode><Message>" + sMessage + "</Message></Response></OnlineApi>";
        }

        /// <summary>
        /// A reply to the one who asked for the action: MetaFunctionCompleteEvent.
        /// </summary>
        private void vSendPipeMessage(string sMessage, bool bFlush)
        {
            vRaiseMetaFunctionComplete(sMessage);
        }

        private void vSendErrorMessage(DalvoniaErrorCodes errorCode, string sMessage)
        {
            vRaiseError(errorCode, sMessage);
        }

        #endregion

        #region Actions

        /// <summary>
        /// RemoveFiles: the Path children go to XSPManager.RemoveFiles.
        /// </summary>
        private void vProcessRemoveFilesAction(XmlDocument xSettings, XmlElement xAction)
        {
            List<string> lstPaths = new List<string>();
            foreach (XmlElement xPath in xAction.SelectNodes("Path"))
            {
                lstPaths.Add(xPath.GetAttribute("Path"));
            }
            XSPManager oXsp = oCreateXspManager(xSettings);
            oXsp.RemoveMultiFilesCompleteInner += (errorCode, errorMessage, filesName) =>
            {
                System.Text.StringBuilder sbFiles = new System.Text.StringBuilder();
                foreach (string sPath in filesName)
                {
                    sbFiles.Append("<File Path=\"").Append(System.Security.SecurityElement.Escape(sPath)).Append("\"/>");
                }
                vRaiseMetaFunctionComplete(sResponse("<Files>" + sbFiles + "</Files>"));
            };
            int nCount = lstPaths.Count;
            oXsp.RemoveFiles(sGetSetting(xSettings, "AccountEmail"), sGetSetting(xSettings, "AccountPassword"), sGetSetting(xSettings, "ServerURL"),
                sGetSetting(xSettings, "MachineName"), sGetSetting(xSettings, "MachineGUID"), lstPaths.ToArray(), new string[nCount], new long[nCount], new long[nCount], new long[nCount], 0);
        }

        /// <summary>
        /// The queued jobs (de-duplication, remote sync) answer with the action's machine and ID.
        /// </summary>
        private void vQueueAction(XmlDocument xSettings, XmlElement xAction, Action<XmlElement> oJob)
        {
            if (!bSetSettingCalled)
            {
                onlineObjectCheckDup = null;
                onlineObjectRemotyeSync = null;
                bSetSettingCalled = true;
            }
            sGUID = sGetSetting(xSettings, "MachineGUID");
            int.TryParse(xAction.GetAttribute("ID"), out nID);
            Interlocked.Increment(ref iActionPending);
            oJob(xAction);
        }

        private void vQueueDeDuplicationFiles(XmlElement xAction)
        {
            lock (lstFilesToBeCheckedForDeDuplication)
            {
                foreach (XmlElement xFile in xAction.SelectNodes("File"))
                {
                    OnlineFile oFile = new OnlineFile();
                    oFile.FileSource = xFile.GetAttribute("Source");
                    oFile.FileDestination = xFile.GetAttribute("Destination");
                    oFile.FileHash = xFile.GetAttribute("Hash");
                    oFile.FileSize = lAttribute(xFile, "Size");
                    oFile.FileCompressedSize = lAttribute(xFile, "CompressedSize");
                    oFile.FileUnCompressedSize = lAttribute(xFile, "UnCompressedSize");
                    oFile.FileFlags = (uint)lAttribute(xFile, "Flags");
                    oFile.FileModifcationDate = lAttribute(xFile, "ModificationDate");
                    oFile.FilesAttributes = (int)lAttribute(xFile, "Attributes");
                    lstFilesToBeCheckedForDeDuplication.Add(oFile);
                }
            }
            vProcessCheckDeDuplicationAction();
        }

        /// <summary>
        /// DownloadFromLink: one File child per link, fetched one after another.
        /// </summary>
        private void vProcessDownloadFromLinkAction(XmlDocument xSettings, XmlElement xAction)
        {
            bDownloadAbort = false;
            int nCount = 0;
            lock (oLockObject)
            {
                foreach (XmlElement xFile in xAction.SelectNodes("File"))
                {
                    OnlineFile oFile = new OnlineFile();
                    oFile.FileSource = xFile.GetAttribute("URL");
                    oFile.FileDestination = xFile.GetAttribute("Destination");
                    oFile.FileSize = lAttribute(xFile, "Size");
                    oFile.FiledID = (ulong)lAttribute(xFile, "FileID");
                    lstActionFiles[oFile.FileDestination] = oFile;
                    lock (lstFilesToBeDownloiadedFromLink)
                        lstFilesToBeDownloiadedFromLink.Add(oFile);
                    nCount++;
                }
            }
            vProcessDownloadFromLink();
            vSendPipeMessage(sResponse("<DownloadFromLinkComplete Count=\"" + nCount + "\"/>"), true);
        }

        private static long lAttribute(XmlElement xElement, string sName)
        {
            long lValue;
            long.TryParse(xElement.GetAttribute(sName), NumberStyles.Integer, CultureInfo.InvariantCulture, out lValue);
            return lValue;
        }

        /// <summary>
        /// One batch of remote-sync requests; it leaves DicRemoteSyncRequests when the service took it.
        /// </summary>
        private void vSendRemoteSyncRequest(string sRequest, XspHandler oPlugin, int nTry, string sFromStart)
        {
            this.ResumeSignal.WaitOne();
            DalvoniaErrorCodes enumErrorCode;
            string sResultXml;
            bool bSucceeded = oPlugin.RemoteSyncRequest(sRequest, out enumErrorCode, out sResultXml);
            if (ologger != null) ologger.LogToFile("Remote Sync request " + nTry + " result " + bSucceeded + " " + enumErrorCode, GenieLog.LogActionStatus.op, GenieLog.LogActionType.comment);
            if (bSucceeded)
            {
                DicRemoteSyncRequests.Remove(sRequest);
            }
        }

        #endregion
    }
}
