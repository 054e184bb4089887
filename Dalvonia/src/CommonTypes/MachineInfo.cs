using System;
using System.IO;
using System.Xml;

namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// The account and machine this installation backs up to, as kept in
    /// Settings._DalvoniaPaths.MachineInfoPath (an XML file with root MachineInfo).
    /// </summary>
    public class MachineInfo
    {
        public string AccountEmail { get; set; }
        public string AccountPassWord { get; set; }
        public string MachineGUID { get; set; }
        public string MachineName { get; set; }
        public string SystemAccount { get; set; }
        public string EncryptionPassWord { get; set; }
        public int Flags { get; set; }

        public MachineInfo()
        {
            AccountEmail = "";
            AccountPassWord = "";
            MachineGUID = "";
            MachineName = Environment.MachineName;
            SystemAccount = Environment.UserName;
            EncryptionPassWord = "";
        }

        /// <summary>
        /// Fills this object from the machine-info file; false when there is none or it is unreadable.
        /// </summary>
        public bool bloadMachineInfoFromDisk()
        {
            try
            {
                string sPath = Settings.GetInstance()._DalvoniaPaths.MachineInfoPath;
                XmlDocument xDoc = new XmlDocument();
                lock (Settings._machineInfoLock)
                {
                    if (!File.Exists(sPath))
                    {
                        return false;
                    }
                    xDoc.Load(sPath);
                }
                XmlNode oRoot = xDoc.SelectSingleNode("MachineInfo");
                if (oRoot == null)
                {
                    return false;
                }
                AccountEmail = sReadNode(oRoot, "AccountEmail");
                AccountPassWord = sReadNode(oRoot, "AccountPassWord");
                MachineGUID = sReadNode(oRoot, "MachineGUID");
                MachineName = sReadNode(oRoot, "MachineName") ?? MachineName;
                SystemAccount = sReadNode(oRoot, "SystemAccount") ?? SystemAccount;
                EncryptionPassWord = sReadNode(oRoot, "EncryptionPassWord") ?? "";
                int nFlags;
                int.TryParse(sReadNode(oRoot, "Flags"), out nFlags);
                Flags = nFlags;
                return !string.IsNullOrEmpty(AccountEmail);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("bloadMachineInfoFromDisk", ex);
                return false;
            }
        }

        private static string sReadNode(XmlNode oRoot, string sName)
        {
            XmlNode oNode = oRoot.SelectSingleNode(sName);
            return oNode == null ? null : oNode.InnerText;
        }
    }
}
