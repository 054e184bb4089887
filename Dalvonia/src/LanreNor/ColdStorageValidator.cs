using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace LanreNor
{
    /// <summary>
    /// The cold-storage rules of the data selection: Data XML items (Data/Item) whose dataType is
    /// "ColdStorage"; a file under such a folder, or that file itself, goes to cold storage.
    /// </summary>
    public class ColdStorageValidator
    {
        private readonly List<string> _lstColdStoragePaths = new List<string>();

        public ColdStorageValidator(string sDataXMLPath)
        {
            try
            {
                if (!File.Exists(sDataXMLPath))
                {
                    return;
                }
                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.Load(sDataXMLPath);
                foreach (XmlElement xItem in xDoc.SelectNodes("Data/Item"))
                {
                    if (xItem.GetAttribute("dataType") == DataSelectionType.ColdStorage.ToString() && xItem.GetAttribute("path").Length > 0)
                    {
                        _lstColdStoragePaths.Add(xItem.GetAttribute("path").TrimEnd('/', '\\'));
                    }
                }
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("ColdStorageValidator", ex);
            }
        }

        public bool IsColdStorageFile(string sFilePath)
        {
            foreach (string sPath in _lstColdStoragePaths)
            {
                if (sFilePath == sPath || sFilePath.StartsWith(sPath + Path.DirectorySeparatorChar))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
