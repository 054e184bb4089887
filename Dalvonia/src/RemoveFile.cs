/*
 * Builds and sends a remove-files request for a list of paths. vSendOnlineHandlerRequest forwards
 * oBririRo's completion and error events to this handler's own events. It then hands oBririRo a
 * settings document followed by a RemoveFiles action document, which holds one Path element per
 * stored path.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// implements vsOnlineapi remove-file request
    /// </summary>
    internal class RemoveFile : OnlineHandlerBase
    {
        #region Fields

        private List<string> _lstRemovedFiles;

        #endregion

        #region Constructor

        public RemoveFile(List<string> lstRemovedFiles)
        {
            // Only the reference is stored, and the list is read when the request XML is built, so
            // caller changes made before sending are included.
            _lstRemovedFiles = lstRemovedFiles;
        }

        #endregion

        #region Implements

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;

            // The settings document comes first, then the action document. An empty list still
            // yields a RemoveFiles action, just with no Path children.
            oBririRo.vPrepareActions(new XmlDocument[]
                {
                    xDocCreateSettingsXMLforOMCall(null),
                    xDocCreateSkipFileXML(oMachineInfo),
                });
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
        /// Returns false while a file exists at sLockFilePath and true otherwise.
        /// </summary>
        public override bool bCheckStatus(string sLockFilePath)
        {
            if (File.Exists(sLockFilePath))
                return false;

            return true;
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        #endregion

        #region Helps
        XmlDocument xDocCreateSkipFileXML(MachineInfo oMachineInfo)
        {
            var onlinePurgeFolderPath = CoreStaticMembers.oSettings.OnlinePurgeFolderPath;

            var xDoc = xmlDocBuildActionHeader("RemoveFiles");

            XmlElement xEleActionRoot = xDoc.SelectSingleNode("OnlineApi/Action") as XmlElement;

            XmlElement xElePath;
            XmlAttribute xAttrPath;
            // Two paths, for example, produce two sibling Path elements under OnlineApi/Action, in
            // list order, each holding its path in a Path attribute.
            foreach (var sPath in _lstRemovedFiles)
            {
                // <Path Path = "xxxx"/>
                xElePath = xDoc.CreateElement("Path");
                xEleActionRoot.AppendChild(xElePath);

                xAttrPath = xDoc.CreateAttribute("Path");
                xAttrPath.Value = sPath;
                xElePath.Attributes.Append(xAttrPath);
            }
            return xDoc;
        }

        #endregion
    }
}
