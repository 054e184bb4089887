using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Asks the online service for the policy of this machine (MetaFunction GetPolicy); the reply
    /// carries it as OnlineApi/Response/Message/Policy.
    /// </summary>
    internal class GetPolicy : OnlineHandlerBase
    {
        #region Online Handler Events
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        #endregion

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null), xDocCreateGetPolicyXML(oMachineInfo) }, true);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        /// <summary>
        /// OnlineApi/Action (MetaFunction) with ClientXml Root/Settings: Action GetPolicy, the account and the machine.
        /// </summary>
        private XmlDocument xDocCreateGetPolicyXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
            XmlElement xClientXml = xDoc.CreateElement("ClientXml");
            xDoc.SelectSingleNode("OnlineApi/Action").AppendChild(xClientXml);
            XmlElement xSettings = xDoc.CreateElement("Settings");
            xClientXml.AppendChild(xDoc.CreateElement("Root")).AppendChild(xSettings);
            xSettings.AppendChild(xDoc.CreateElement("Action")).InnerText = "GetPolicy";
            xSettings.AppendChild(xDoc.CreateElement("AccountEmail")).InnerText = oMachineInfo.AccountEmail;
            xSettings.AppendChild(xDoc.CreateElement("AccountPassWord")).InnerText = oMachineInfo.AccountPassWord;
            xSettings.AppendChild(xDoc.CreateElement("GUID")).InnerText = oMachineInfo.MachineGUID;
            return xDoc;
        }
    }
}
