using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using LanreNor;

namespace BririRo
{
    /// <summary>
    /// The entry of the online manager: the handlers hand it [settings document, action
    /// document], and it carries the action out against the online service named in the settings.
    /// </summary>
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        #region Members

        private ManualResetEvent ResumeSignal = new ManualResetEvent(true);
        private bool bAbort;
        private bool bOperationPaused;

        /// <summary>
        /// What each action name does, given the settings document and the OnlineApi/Action element.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Action<XmlDocument, XmlElement>> _dicActions = new System.Collections.Generic.Dictionary<string, Action<XmlDocument, XmlElement>>();

        #endregion

        public DalvoniaOnlineManager()
        {
            _dicActions["MetaFunction"] = vProcessMetaFunction;
            vRegisterOnlineActions();
            vRegisterBackupActions();
            vRegisterRestoreActions();
        }

        partial void vRegisterOnlineActions();
        partial void vRegisterBackupActions();
        partial void vRegisterRestoreActions();

        #region Actions

        /// <summary>
        /// Carries out the action of xmlDocs[1] (OnlineApi/Action/@Name) with the settings of
        /// xmlDocs[0] (OnlineApi/Settings). With bWaitForCompletion the calling thread does the
        /// work; otherwise a new thread does. Results come as MetaFunctionCompleteEvent or
        /// ErrorOccurred.
        /// </summary>
        public void vPrepareActions(XmlDocument[] xmlDocs, bool bWaitForCompletion = false)
        {
            XmlDocument xSettings = xmlDocs[0];
            XmlDocument xAction = xmlDocs[1];
            ThreadStart oWork = () => vProcessAction(xSettings, xAction);
            if (bWaitForCompletion)
            {
                oWork();
            }
            else
            {
                new Thread(oWork) { IsBackground = true }.Start();
            }
        }

        private void vProcessAction(XmlDocument xSettings, XmlDocument xAction)
        {
            try
            {
                XmlElement xActionElement = xAction == null ? null : xAction.SelectSingleNode("OnlineApi/Action") as XmlElement;
                string sName = xActionElement == null ? "" : xActionElement.GetAttribute("Name");
                ResumeSignal.WaitOne();
                Action<XmlDocument, XmlElement> oAction;
                if (_dicActions.TryGetValue(sName, out oAction))
                {
                    oAction(xSettings, xActionElement);
                }
                else
                {
                    vRaiseError(DalvoniaErrorCodes.InvalidActionHeader, "Unknown online action: " + sName);
                }
            }
            catch (Exception ex)
            {
                if (ologger != null) ologger.LogException("DalvoniaOnlineManager vProcessAction", ex);
                vRaiseError(DalvoniaErrorCodes.InternalException, ex.Message);
            }
        }

        /// <summary>
        /// Sends the action's ClientXml to the service (header Action: MetaFunction) and raises
        /// MetaFunctionCompleteEvent with its reply, an OnlineApi/Response document.
        /// </summary>
        private void vProcessMetaFunction(XmlDocument xSettings, XmlElement xActionElement)
        {
            XmlNode xClientXml = xActionElement.SelectSingleNode("ClientXml");
            string sReply;
            try
            {
                sReply = sPostToServer(sGetSetting(xSettings, "ServerURL"), "MetaFunction", xClientXml == null ? "" : xClientXml.InnerXml);
            }
            catch (WebException ex)
            {
                if (ologger != null) ologger.LogException("DalvoniaOnlineManager MetaFunction", ex);
                vRaiseError(DalvoniaErrorCodes.ConnectionError, ex.Message);
                return;
            }
            vRaiseMetaFunctionComplete(sReply);
        }

        /// <summary>
        /// POSTs a UTF-8 body with the operation in the Action header and returns the reply's text.
        /// </summary>
        protected static string sPostToServer(string sServerURL, string sAction, string sBody)
        {
            HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(sServerURL);
            oRequest.Method = "POST";
            oRequest.ContentType = "text/xml; charset=utf-8";
            oRequest.Headers.Add("Action", sAction);
            byte[] arrBody = Encoding.UTF8.GetBytes(sBody);
            oRequest.ContentLength = arrBody.Length;
            using (Stream oStream = oRequest.GetRequestStream())
            {
                oStream.Write(arrBody, 0, arrBody.Length);
            }
            using (HttpWebResponse oResponse = (HttpWebResponse)oRequest.GetResponse())
            using (StreamReader oReader = new StreamReader(oResponse.GetResponseStream(), Encoding.UTF8))
            {
                return oReader.ReadToEnd();
            }
        }

        protected static string sGetSetting(XmlDocument xSettings, string sName)
        {
            XmlNode xNode = xSettings == null ? null : xSettings.SelectSingleNode("OnlineApi/Settings/" + sName);
            return xNode == null ? "" : xNode.InnerText;
        }

        #endregion

        #region Control

        public void vPause()
        {
            bOperationPaused = true;
            ResumeSignal.Reset();
        }

        public void vResume()
        {
            bOperationPaused = false;
            ResumeSignal.Set();
        }

        public void vAbort()
        {
            bAbort = true;
            ResumeSignal.Set();
        }

        #endregion
    }
}
