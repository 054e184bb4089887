using System.Collections.Generic;
using System.Xml;
using BririRo;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Base of the online handlers: each builds the XML of its action and hands it, after the
    /// settings document, to its own online manager (oBririRo), then passes the manager's replies
    /// on as its events.
    /// </summary>
    public abstract class OnlineHandlerBase
    {
        #region Delegates

        public delegate void OnlineHandlerActionComplete(string sXMLResponse);

        public delegate void OnlineHandlerError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse);

        public delegate void OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo);

        public delegate void UploadFilesCompleteDelegate(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode);

        public delegate void OnlineHandlerWebDeletedFilesCompleteDelegate(List<string> lstWebDeletedFiles);

        public delegate void ReportSpeedDelegate(double dSpeedinBytes);

        public delegate void OnlineHandlerUserFlagsUpdated(int nUserFlags);

        public delegate void DeDuplicationCheckFailedDelegate(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer, bool bIsRecovery);

        public delegate void OnlineHandleDeleteFilesCompleteDelegate(Dictionary<string, bool> dicDeletedFiles);

        #endregion

        #region Events

        public abstract event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public abstract event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public abstract event OnlineHandlerError OnlineHandlerErrorEvent;

        public event UploadFilesCompleteDelegate UploadFilesCompleteEvent;

        public event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;

        public event ReportSpeedDelegate ReportSpeedEvent;

        public event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;

        public event DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;

        public event OnlineHandleDeleteFilesCompleteDelegate OnlineHandleDeleteFilesCompleteEvent;

        #endregion

        #region Members

        /// <summary>
        /// This handler's online manager.
        /// </summary>
        protected DalvoniaOnlineManager oBririRo = new DalvoniaOnlineManager();

        /// <summary>
        /// The settings the requests are built from; Settings.GetInstance() until SetSettings.
        /// </summary>
        protected Settings oHandlerSettings;

        #endregion

        #region Request

        public abstract void vSendOnlineHandlerRequest(MachineInfo oMachineInfo);

        public virtual bool bCheckStatus(string sLockFilePath)
        {
            return true;
        }

        public virtual bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        public void SetSettings(Settings oSettings)
        {
            oHandlerSettings = oSettings;
        }

        /// <summary>
        /// The settings document that goes first to the online manager: where the service is and
        /// whom to act for (OnlineApi/Settings).
        /// </summary>
        protected XmlDocument xDocCreateSettingsXMLforOMCall(Settings oSettings, bool bIncludeEncryption = false, bool bForceNewConnection = false)
        {
            Settings oFrom = oSettings ?? oHandlerSettings ?? Settings.GetInstance();
            XmlDocument xDoc = new XmlDocument();
            XmlElement xRoot = xDoc.CreateElement("OnlineApi");
            xDoc.AppendChild(xRoot);
            XmlElement xSettings = xDoc.CreateElement("Settings");
            xRoot.AppendChild(xSettings);
            vAddElement(xSettings, "ServerURL", oFrom._OnlineSettings.ServerURL);
            vAddElement(xSettings, "AccountEmail", oFrom._OnlineSettings.AccountEmail);
            vAddElement(xSettings, "AccountPassword", oFrom._OnlineSettings.AccountPassword);
            vAddElement(xSettings, "MachineGUID", oFrom._OnlineSettings.MachineGUID);
            vAddElement(xSettings, "MachineName", oFrom._OnlineSettings.MachineName);
            vAddElement(xSettings, "TempFolder", oFrom._DalvoniaPaths.OnlineTempPath);
            if (bIncludeEncryption)
            {
                vAddElement(xSettings, "EncryptionPassword", oFrom._OnlineSettings.EncryptionPassword);
            }
            return xDoc;
        }

        /// <summary>
        /// An action document: OnlineApi/Action with the action's name, its priority and an
        /// optional id the reply is matched by.
        /// </summary>
        protected XmlDocument xmlDocBuildActionHeader(string sActionName, int nPriority = 1, string sActionID = "")
        {
            XmlDocument xDoc = new XmlDocument();
            XmlElement xRoot = xDoc.CreateElement("OnlineApi");
            xDoc.AppendChild(xRoot);
            XmlElement xAction = xDoc.CreateElement("Action");
            xAction.SetAttribute("Name", sActionName);
            xAction.SetAttribute("Priority", nPriority.ToString());
            xAction.SetAttribute("ID", sActionID ?? "");
            xRoot.AppendChild(xAction);
            return xDoc;
        }

        private static void vAddElement(XmlElement xParent, string sName, string sValue)
        {
            XmlElement xElement = xParent.OwnerDocument.CreateElement(sName);
            xElement.InnerText = sValue ?? "";
            xParent.AppendChild(xElement);
        }

        #endregion

        #region Control

        public virtual void vPause()
        {
            oBririRo.vPause();
        }

        public virtual void vResume()
        {
            oBririRo.vResume();
        }

        public virtual void vAbrot()
        {
            oBririRo.vAbort();
        }

        public virtual void vAbortFile(List<string> lstFilePath)
        {
        }

        public virtual void AbortSpeed()
        {
        }

        #endregion

        #region Raising the shared events

        protected void vRaiseUploadFilesComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            UploadFilesCompleteDelegate oHandler = UploadFilesCompleteEvent;
            if (oHandler != null)
            {
                oHandler(filesName, errorCode);
            }
        }

        protected void vRaiseWebDeletedFilesComplete(List<string> lstWebDeletedFiles)
        {
            OnlineHandlerWebDeletedFilesCompleteDelegate oHandler = OnlineHandlerWebDeletedFilesCompleteEvent;
            if (oHandler != null)
            {
                oHandler(lstWebDeletedFiles);
            }
        }

        protected void vRaiseReportSpeed(double dSpeedinBytes)
        {
            ReportSpeedDelegate oHandler = ReportSpeedEvent;
            if (oHandler != null)
            {
                oHandler(dSpeedinBytes);
            }
        }

        protected void vRaiseDeDuplicationFailed(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer, bool bIsRecovery)
        {
            DeDuplicationCheckFailedDelegate oHandler = DeDuplicationFailedEvent;
            if (oHandler != null)
            {
                oHandler(filesName, errorCode, sArrFilesGUIDz, sArrFilesIDzFromServer, bIsRecovery);
            }
        }

        protected void vRaiseDeleteFilesComplete(Dictionary<string, bool> dicDeletedFiles)
        {
            OnlineHandleDeleteFilesCompleteDelegate oHandler = OnlineHandleDeleteFilesCompleteEvent;
            if (oHandler != null)
            {
                oHandler(dicDeletedFiles);
            }
        }

        #endregion
    }
}
