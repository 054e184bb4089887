using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Dalvonia.CommonTypes;
using Ionic.Zip;

namespace Dalvonia.ContinueBackupManager
{
    /// <summary>
    /// Keeps a copy of the agent's settings data (the XML and database files of the data folder:
    /// data selection, versioning records, settings) as BackupDataArchive.zip in the data folder,
    /// and sends it to the online service (the online manager's UploadFiles, as a file at its
    /// own path, compressed on the way). archiveConfig.lastArchiveUploadDate is set once it is up.
    /// </summary>
    public class BackupDataArchiveManager
    {
        private volatile bool _bAbort;

        public void ArchiveBackupData()
        {
            Settings oSettings = Settings.GetInstance();
            string sArchive = Path.Combine(oSettings._DalvoniaPaths.DataFolderPath, "BackupDataArchive.zip");
            try
            {
                using (ZipFile oZip = new ZipFile())
                {
                    foreach (string sFile in Directory.GetFiles(oSettings._DalvoniaPaths.DataFolderPath))
                    {
                        if (_bAbort)
                        {
                            return;
                        }
                        string sExt = Path.GetExtension(sFile).ToLower();
                        if (sExt == ".xml" || sExt == ".db")
                        {
                            using (FileStream fs = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                MemoryStream ms = new MemoryStream();
                                fs.CopyTo(ms);
                                ms.Position = 0;
                                oZip.AddEntry(Path.GetFileName(sFile), ms);
                            }
                        }
                    }
                    oZip.Save(sArchive);
                }
                if (_bAbort || !bUploadArchive(oSettings, sArchive))
                {
                    return;
                }
                oSettings.archiveConfig.lastArchiveUploadDate = DateTime.Now;
                oSettings.SaveArchiveConfig();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("ArchiveBackupData", ex);
            }
        }

        /// <summary>
        /// Sends the archive; true when the service took it.
        /// </summary>
        private bool bUploadArchive(Settings oSettings, string sArchive)
        {
            FileInfo oArchive = new FileInfo(sArchive);
            string sHash;
            using (MD5 oMd5 = MD5.Create())
            using (FileStream fs = oArchive.OpenRead())
            {
                sHash = BitConverter.ToString(oMd5.ComputeHash(fs)).Replace("-", "").ToLower();
            }
            XmlDocument xSettings = new XmlDocument();
            xSettings.LoadXml(oSettings.PluginSettings);
            XmlDocument xAction = new XmlDocument();
            xAction.LoadXml("<OnlineApi><Action Name=\"UploadFiles\"><File/></Action></OnlineApi>");
            XmlElement xFile = (XmlElement)xAction.SelectSingleNode("OnlineApi/Action/File");
            string[] arrValues =
            {
                "Source", sArchive, "BackupSource", sArchive, "Destination", sArchive, "Hash", sHash,
                "Size", oArchive.Length.ToString(), "CompressedSize", oArchive.Length.ToString(), "UnCompressedSize", oArchive.Length.ToString(),
                "Flags", ((int)Dalvonia.BackupManager.FileFlags.FlagsNumbers.Compressed).ToString(), "ModificationDate", oArchive.LastWriteTimeUtc.ToFileTimeUtc().ToString(),
                "Attributes", ((int)oArchive.Attributes).ToString()
            };
            Upload.vSetAttributes(xFile, arrValues);
            bool bUploaded = false;
            BririRo.DalvoniaOnlineManager oOnlineManager = new BririRo.DalvoniaOnlineManager();
            oOnlineManager.MetaFunctionCompleteEvent += sResult =>
            {
                XmlDocument xResult = new XmlDocument();
                xResult.LoadXml(sResult);
                XmlElement xUpload = (XmlElement)xResult.SelectSingleNode("OnlineApi/Response/Message/Upload");
                bUploaded = xUpload != null && xUpload.GetAttribute("Success") == "True";
            };
            oOnlineManager.ErrorOccurred += (errorCode, errorMessage) => CoreStaticMembers.ologger.LogError("Backup data archive not uploaded: " + errorCode + " " + errorMessage);
            oOnlineManager.vPrepareActions(new XmlDocument[] { xSettings, xAction }, true);
            CoreStaticMembers.ologger.LogToFile("Backup data archive " + (bUploaded ? "uploaded: " : "not uploaded: ") + sArchive);
            return bUploaded;
        }

        public void AbortArchive()
        {
            _bAbort = true;
        }
    }
}
