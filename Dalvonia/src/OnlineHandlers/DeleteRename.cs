using System.Collections.Generic;
using System.Xml;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Purges from the online service the files deleted on this machine (DeleteFiles).
    /// </summary>
    internal class Delete : OnlineHandlerBase
    {
        private readonly List<DeletedFile> _lstDeletedFiles;

        public Delete(List<DeletedFile> lstDeletedFiles)
        {
            _lstDeletedFiles = lstDeletedFiles;
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (_lstDeletedFiles == null || _lstDeletedFiles.Count == 0)
            {
                return;
            }
            XmlDocument xAction = xmlDocBuildActionHeader("DeleteFiles");
            foreach (DeletedFile oFile in _lstDeletedFiles)
            {
                XmlElement xFile = xAction.CreateElement("File");
                xFile.SetAttribute("Path", oFile.sFileName);
                xFile.SetAttribute("Hash", oFile.sFileHash);
                xFile.SetAttribute("Cost", oFile.lFileCost.ToString());
                xFile.SetAttribute("CompressedSize", oFile.lFileCompressedSize.ToString());
                xFile.SetAttribute("UnCompressedSize", oFile.lFileUnCompressedSize.ToString());
                xAction.DocumentElement.FirstChild.AppendChild(xFile);
            }
            oBririRo.MetaFunctionCompleteEvent += sResult =>
            {
                OnlineHandlerActionComplete oHandler = OnlineHandlerActionCompleteEvent;
                if (oHandler != null)
                {
                    oHandler(sResult);
                }
            };
            oBririRo.ErrorOccurred += (errorCode, errorMessage) =>
            {
                OnlineHandlerError oHandler = OnlineHandlerErrorEvent;
                if (oHandler != null)
                {
                    oHandler(errorCode, errorMessage);
                }
            };
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null), xAction }, true);
        }
    }

    /// <summary>
    /// Moves on the online service the files and folders renamed on this machine (RenameFiles);
    /// the paths done come back by OnlineHandleDeleteFilesCompleteEvent.
    /// </summary>
    internal class Rename : OnlineHandlerBase
    {
        private readonly List<RenamedPath> _lstRenamedPaths;

        public Rename(List<RenamedPath> lstRenamedPaths)
        {
            _lstRenamedPaths = lstRenamedPaths;
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (_lstRenamedPaths == null || _lstRenamedPaths.Count == 0)
            {
                return;
            }
            XmlDocument xAction = xmlDocBuildActionHeader("RenameFiles");
            foreach (RenamedPath oPath in _lstRenamedPaths)
            {
                XmlElement xPath = xAction.CreateElement("Path");
                xPath.SetAttribute("Path", oPath.sOldFilePath);
                xPath.SetAttribute("NewPath", oPath.sNewFilePath);
                xAction.DocumentElement.FirstChild.AppendChild(xPath);
            }
            oBririRo.MetaFunctionCompleteEvent += sResult =>
            {
                Dictionary<string, bool> dicDone = new Dictionary<string, bool>();
                XmlDocument xResponse = new XmlDocument();
                xResponse.LoadXml(sResult);
                foreach (XmlElement xFile in xResponse.SelectNodes("OnlineApi/Response/Message/Files/File"))
                {
                    dicDone[xFile.GetAttribute("Path")] = true;
                }
                vRaiseDeleteFilesComplete(dicDone);
                OnlineHandlerActionComplete oHandler = OnlineHandlerActionCompleteEvent;
                if (oHandler != null)
                {
                    oHandler(sResult);
                }
            };
            oBririRo.ErrorOccurred += (errorCode, errorMessage) =>
            {
                OnlineHandlerError oHandler = OnlineHandlerErrorEvent;
                if (oHandler != null)
                {
                    oHandler(errorCode, errorMessage);
                }
            };
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null), xAction }, true);
        }
    }
}
