using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// A file stored on the CES drive (a local external drive that takes the backup copies when
    /// _DalvoniaCESConfig.CESEnabled), with the online record it stands for.
    /// </summary>
    public class CSEFile
    {
        public string sOriginalFilePath;
        public BririRo.OnlineFile OnlineFile;
    }

    /// <summary>
    /// The CES drive's copies: HDGUID names this machine's folder there; the metadata file beside
    /// each copy ("&lt;copy&gt;.gsxml", OnlineApi/GSXml) tells what it is.
    /// </summary>
    public class CSHandler
    {
        public string HDGUID = "";
        public string FilesEncryptionPWD { private get; set; }

        private readonly Dictionary<string, string> _dicFileIDsFromServer = new Dictionary<string, string>();

        /// <summary>
        /// The online record of a copy made on the CES drive, read from its metadata; null when it has none.
        /// </summary>
        public CSEFile oGetOnlineInfoForCSEFile(string sCopyPath)
        {
            string sMetadata = sCopyPath + ".gsxml";
            if (!File.Exists(sMetadata))
            {
                return null;
            }
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.Load(sMetadata);
            CSEFile oFile = new CSEFile();
            oFile.sOriginalFilePath = sRead(xDoc, "CallbackPath");
            oFile.OnlineFile = new BririRo.OnlineFile();
            oFile.OnlineFile.FileHash = sRead(xDoc, "FileHash");
            oFile.OnlineFile.FileModifcationDate = long.Parse(sRead(xDoc, "FileModificationDate"));
            oFile.OnlineFile.FileSize = long.Parse(sRead(xDoc, "FileSize"));
            oFile.OnlineFile.FileFlags = uint.Parse(sRead(xDoc, "Flags"));
            return oFile;
        }

        public void vUpdateFileIDFromServer(string sFileID, string sFilePath)
        {
            lock (_dicFileIDsFromServer)
            {
                _dicFileIDsFromServer[sFilePath] = sFileID;
            }
        }

        private static string sRead(XmlDocument xDoc, string sName)
        {
            XmlNode xNode = xDoc.SelectSingleNode("OnlineApi/GSXml/" + sName);
            return xNode == null ? "0" : xNode.InnerText;
        }
    }
}
