using System;
using System.Security;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Base of the restore's online handlers: one MetaFunction request
    /// (Root/Settings/{Action, account, GUID, ...}) through the online manager, answered with the
    /// reply's ErrorCode and Message.
    /// </summary>
    public abstract class RestoreOnlineHandler : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Sends the action and waits for its reply. Returns OnlineApi/Response/Message, or null
        /// with the error in enumCode.
        /// </summary>
        protected XmlElement xSendMetaFunction(string sAction, MachineInfo oInfo, string sSettingsXml, out DalvoniaErrorCodes enumCode)
        {
            DalvoniaErrorCodes enumResult = DalvoniaErrorCodes.Success;
            XmlElement xMessage = null;
            string sReply = null;
            SharedEvents.MetaFunctionsCompleteDelegate oComplete = s => sReply = s;
            SharedEvents.ErrorDelegate oError = (c, s) => enumResult = c;
            oBririRo.MetaFunctionCompleteEvent += oComplete;
            oBririRo.ErrorOccurred += oError;
            try
            {
                XmlDocument xAction = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xClientXml = xAction.CreateElement("ClientXml");
                StringBuilder sb = new StringBuilder("<Root><Settings>");
                sb.Append(sElement("Action", sAction));
                sb.Append(sElement("AccountEmail", oInfo.AccountEmail));
                sb.Append(sElement("AccountPassWord", oInfo.AccountPassWord));
                sb.Append(sElement("GUID", oInfo.MachineGUID));
                sb.Append(sSettingsXml ?? "");
                sb.Append("</Settings></Root>");
                xClientXml.InnerXml = sb.ToString();
                xAction.SelectSingleNode("OnlineApi/Action").AppendChild(xClientXml);
                oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(oHandlerSettings), xAction }, true);
                if (enumResult == DalvoniaErrorCodes.Success && sReply != null)
                {
                    XmlDocument xReply = new XmlDocument();
                    xReply.LoadXml(sReply);
                    XmlNode xCode = xReply.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                    enumResult = xCode == null ? DalvoniaErrorCodes.Success : (DalvoniaErrorCodes)Convert.ToInt32(xCode.InnerText);
                    xMessage = xReply.SelectSingleNode("/OnlineApi/Response/Message") as XmlElement;
                }
                else if (enumResult == DalvoniaErrorCodes.Success)
                {
                    enumResult = DalvoniaErrorCodes.EC_UNEXPECTED;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Restore online action " + sAction, ex);
                enumResult = DalvoniaErrorCodes.EC_UNEXPECTED;
            }
            finally
            {
                oBririRo.MetaFunctionCompleteEvent -= oComplete;
                oBririRo.ErrorOccurred -= oError;
            }
            enumCode = enumResult;
            return enumResult == DalvoniaErrorCodes.Success ? xMessage : null;
        }

        protected static string sElement(string sName, string sValue)
        {
            return "<" + sName + ">" + SecurityElement.Escape(sValue ?? "") + "</" + sName + ">";
        }

        protected static string sAttribute(XmlNode xNode, string sName)
        {
            XmlNode xAttribute = xNode.Attributes == null ? null : xNode.Attributes.GetNamedItem(sName);
            return xAttribute == null ? "" : xAttribute.Value;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
