/*
 * Sends a machine-statistics request through an online handler. vSendOnlineHandlerRequest
 * subscribes to oBririRo's completion and error events, then hands it two XML documents, one for
 * settings and one for the action, through vPrepareActions. Completion and error callbacks are
 * passed on unchanged to this handler's own events. The action document carries a ClientXml
 * element holding the account credentials and the machine GUID.
 */
using System;
using System.Text;
using LanreNor;
using System.Xml;
using GenieLog;
using Dalvonia.CommonTypes;
using System.Security.Cryptography;

namespace Dalvonia
{
    internal class SendMachineStatistics : OnlineHandlerBase
    {
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Handlers are added on every call with +=, so calling this twice on the same oBririRo
            // passes each result on twice.
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            // The subscriptions come first so that a completion or error raised by vPrepareActions
            // reaches the handlers; the settings document precedes the action document in the
            // array.
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null , false , false),
                                                              xdocCreateSendMachineStatisticsActionXML(oMachineInfo)                                               
                                                              }, true);
        }

        #region Online Handler Events
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        #endregion

        #region Functions
        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            this.OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            this.OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        /// <summary>
        /// If anything throws, the error is logged and the document is returned as far as it was
        /// built, or null if the header was never created.
        /// </summary>
        private XmlDocument xdocCreateSendMachineStatisticsActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xdocAction = null;
            
            try
            {
                String sActionID = System.Guid.NewGuid().ToString();

                xdocAction = xmlDocBuildActionHeader("MetaFunction", 1, "");
                // The ClientXml element is appended under OnlineApi/Action, the node the header
                // builder is expected to provide.
                XmlElement xeActionElement = (XmlElement)xdocAction.SelectSingleNode("OnlineApi/Action");

                XmlElement xeaDalvoniaActionElementClientXML = xdocAction.CreateElement("ClientXml");

                StringBuilder sbClientXML = new StringBuilder();

                sbClientXML.Append("<Root><Settings>");
                sbClientXML.Append("<Action>SendMachineStatistics</Action>");
                // The values are wrapped in CDATA so characters such as < and & are not parsed as
                // markup when InnerXml is assigned.
                sbClientXML.Append("<Username><![CDATA[" + oMachineInfo.AccountEmail + "]]></Username>");
                sbClientXML.Append("<Password><![CDATA[" + oMachineInfo.AccountPassWord + "]]></Password>");
                sbClientXML.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbClientXML.Append("<EnableStreaming>1</EnableStreaming>");
                sbClientXML.Append("<CustomEnc>0</CustomEnc>");
                sbClientXML.Append("</Settings></Root>");

                // Assigning InnerXml parses the string, so an ill-formed value throws here and
                // ends in the catch block.
                xeaDalvoniaActionElementClientXML.InnerXml = sbClientXML.ToString();

                xeActionElement.AppendChild(xeaDalvoniaActionElementClientXML);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Getolicy --- sCreateSendMachineStatisticsActionXML Exception ::: " + e.Message, LogActionStatus.ERROR, LogActionType.XML);
            }
            return xdocAction;
        }

        #endregion
    }
}
