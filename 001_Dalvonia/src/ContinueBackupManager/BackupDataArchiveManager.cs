using System;
using System.IO;
using Dalvonia.CommonTypes;
using Ionic.Zip;

namespace Dalvonia.ContinueBackupManager
{
    /// <summary>
    /// Keeps a copy of the agent's settings data (the XML and database files of the data folder:
    /// data selection, versioning records, settings) as BackupDataArchive.zip in the data folder.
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
                oSettings.archiveConfig.lastArchiveUploadDate = DateTime.Now;
                oSettings.SaveArchiveConfig();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("ArchiveBackupData", ex);
            }
        }

        public void AbortArchive()
        {
            _bAbort = true;
        }
    }
}
