using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;

namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// Reads a data-selection or policy XML (root Data or Policy):
    ///   Item path="..." type="1|0" [includeSub="1"] [exclude="1"]: folders (type 1) and files (type 0) to back up or leave out;
    ///   Extensions type="Photoes|..." thumbnail="1": ".jpg;.png" - the streaming rules by file type;
    ///   SharingViolation/Extension and SharingViolation/Path: files that are read through a snapshot when locked.
    /// </summary>
    public class DataXMLHandler
    {
        private readonly string _sXMLPath;
        private readonly BackupList _oBackupList;

        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamRulesExtensions = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
        public List<string> DicSharingViolationExtensions = new List<string>();
        public List<string> SharingViolationPaths = new List<string>();

        /// <summary>
        /// The paths the data selection includes, and those it leaves out.
        /// </summary>
        public List<string> lstIncludedPaths = new List<string>();
        public List<string> lstExcludedPaths = new List<string>();

        public DataXMLHandler(string sXMLPath, BackupList oBackupList)
        {
            _sXMLPath = sXMLPath;
            _oBackupList = oBackupList;
            XmlDocument xDoc = xLoad();
            if (xDoc == null)
            {
                return;
            }
            foreach (XmlElement xItem in xDoc.SelectNodes("/*/Item"))
            {
                string sPath = xItem.GetAttribute("path");
                if (string.IsNullOrEmpty(sPath))
                {
                    continue;
                }
                (xItem.GetAttribute("exclude") == "1" ? lstExcludedPaths : lstIncludedPaths).Add(sPath);
            }
            foreach (XmlElement xExtensions in xDoc.SelectNodes("/*/Extensions"))
            {
                FilesExtensionsTypes enumType;
                if (!Enum.TryParse(xExtensions.GetAttribute("type"), out enumType))
                {
                    continue;
                }
                FilesExtensions oExtensions = new FilesExtensions();
                oExtensions.bGenerateThumbnail = xExtensions.GetAttribute("thumbnail") == "1";
                foreach (string sExt in xExtensions.InnerText.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    oExtensions.lstExtensions.Add(sExt.ToLower());
                }
                DicStreamRulesExtensions[enumType] = oExtensions;
            }
            LoadSharingViolationRules();
        }

        public void LoadSharingViolationRules()
        {
            XmlDocument xDoc = xLoad();
            List<string> lstExtensions = new List<string>();
            List<string> lstPaths = new List<string>();
            if (xDoc != null)
            {
                foreach (XmlNode xNode in xDoc.SelectNodes("/*/SharingViolation/Extension"))
                {
                    lstExtensions.Add(xNode.InnerText.Trim().ToLower());
                }
                foreach (XmlNode xNode in xDoc.SelectNodes("/*/SharingViolation/Path"))
                {
                    lstPaths.Add(xNode.InnerText.Trim());
                }
            }
            DicSharingViolationExtensions = lstExtensions;
            SharingViolationPaths = lstPaths;
        }

        private XmlDocument xLoad()
        {
            try
            {
                if (string.IsNullOrEmpty(_sXMLPath) || !File.Exists(_sXMLPath))
                {
                    return null;
                }
                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.Load(_sXMLPath);
                return xDoc;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("DataXMLHandler: cannot read " + _sXMLPath, ex);
                return null;
            }
        }
    }

    /// <summary>
    /// The file extensions of one file type and what the agent does with them.
    /// </summary>
    public class FilesExtensions
    {
        public List<string> lstExtensions = new List<string>();
        public bool bGenerateThumbnail;

        /// <summary>
        /// The type whose list holds the extension (".jpg"), or null.
        /// </summary>
        public static FilesExtensions oSearchForExtensionOnFilesLists(string sExtension, Dictionary<FilesExtensionsTypes, FilesExtensions> dicExtensions)
        {
            if (dicExtensions == null || string.IsNullOrEmpty(sExtension))
            {
                return null;
            }
            foreach (FilesExtensions oExtensions in dicExtensions.Values)
            {
                if (oExtensions.lstExtensions.Contains(sExtension.ToLower()))
                {
                    return oExtensions;
                }
            }
            return null;
        }
    }
}
