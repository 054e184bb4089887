// Stand-in for the online storage service: the files a machine backed up. Each machine folder
// holds index.xml (one File element per stored version) and blobs/ with the bytes as uploaded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace OnlineServer
{
    /// <summary>
    /// One stored version of a file.
    /// </summary>
    public class StoredFile
    {
        public string sPath;
        public string sHash;
        public long lSize;
        public long lCompressedSize;
        public uint nFlags;
        public long lModificationDate;
        public int nAttributes;
        public bool bDeleted;
        public int nVersion;
        public string sBlob;
    }

    public partial class Store
    {
        #region Machines

        public List<string> GetMachines(Account oAccount)
        {
            List<string> lstMachines = new List<string>();
            if (Directory.Exists(oAccount.sFolder))
            {
                foreach (string sDir in Directory.GetDirectories(oAccount.sFolder))
                {
                    lstMachines.Add(Path.GetFileName(sDir));
                }
            }
            return lstMachines;
        }

        public string GetMachineName(Account oAccount, string sMachineGUID)
        {
            string sFile = Path.Combine(sMachineFolder(oAccount, sMachineGUID), "name.txt");
            lock (oLock)
            {
                return File.Exists(sFile) ? File.ReadAllText(sFile) : sMachineGUID;
            }
        }

        public void SetMachineName(Account oAccount, string sMachineGUID, string sName)
        {
            if (!string.IsNullOrEmpty(sName))
            {
                // Requests run at once (a de-duplication check beside an upload).
                lock (oLock)
                {
                    File.WriteAllText(Path.Combine(sMachineFolder(oAccount, sMachineGUID), "name.txt"), sName);
                }
            }
        }

        #endregion

        #region Files

        /// <summary>
        /// Every stored version of every file of a machine, oldest first.
        /// </summary>
        public List<StoredFile> GetAllVersions(Account oAccount, string sMachineGUID)
        {
            lock (_lock)
            {
                List<StoredFile> lstFiles = new List<StoredFile>();
                string sIndex = Path.Combine(sMachineFolder(oAccount, sMachineGUID), "index.xml");
                if (!File.Exists(sIndex))
                {
                    return lstFiles;
                }
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(sIndex);
                foreach (XmlElement x in xDoc.SelectNodes("Files/File"))
                {
                    lstFiles.Add(new StoredFile
                    {
                        sPath = x.GetAttribute("Path"),
                        sHash = x.GetAttribute("Hash"),
                        lSize = long.Parse(x.GetAttribute("Size")),
                        lCompressedSize = long.Parse(x.GetAttribute("CompressedSize")),
                        nFlags = uint.Parse(x.GetAttribute("Flags")),
                        lModificationDate = long.Parse(x.GetAttribute("ModDate")),
                        nAttributes = int.Parse(x.GetAttribute("Attributes")),
                        bDeleted = x.GetAttribute("Deleted") == "1",
                        nVersion = int.Parse(x.GetAttribute("Version")),
                        sBlob = x.GetAttribute("Blob")
                    });
                }
                return lstFiles;
            }
        }

        /// <summary>
        /// A picture's thumbnail (flag 0x100 small, 0x200 large) is kept beside its file, not as a
        /// version of it.
        /// </summary>
        public static bool bIsThumbnail(StoredFile oFile)
        {
            return (oFile.nFlags & 0x300) != 0;
        }

        /// <summary>
        /// Every stored version of every file of a machine, oldest first, thumbnails left out.
        /// </summary>
        public List<StoredFile> GetFileVersions(Account oAccount, string sMachineGUID)
        {
            return GetAllVersions(oAccount, sMachineGUID).FindAll(f => !bIsThumbnail(f));
        }

        /// <summary>
        /// The newest version of each path, deleted ones included.
        /// </summary>
        public List<StoredFile> GetLatestFiles(Account oAccount, string sMachineGUID)
        {
            Dictionary<string, StoredFile> dicLatest = new Dictionary<string, StoredFile>();
            foreach (StoredFile oFile in GetFileVersions(oAccount, sMachineGUID))
            {
                dicLatest[oFile.sPath] = oFile;
            }
            return new List<StoredFile>(dicLatest.Values);
        }

        public List<StoredFile> GetVersions(Account oAccount, string sMachineGUID, string sPath)
        {
            return GetAllVersions(oAccount, sMachineGUID).FindAll(f => f.sPath == sPath);
        }

        /// <summary>
        /// Rewrites the index of a machine with the versions given.
        /// </summary>
        public void SaveAllVersions(Account oAccount, string sMachineGUID, List<StoredFile> lstFiles)
        {
            lock (_lock)
            {
                XmlDocument xDoc = new XmlDocument();
                XmlElement xRoot = xDoc.CreateElement("Files");
                xDoc.AppendChild(xRoot);
                foreach (StoredFile oFile in lstFiles)
                {
                    XmlElement x = xDoc.CreateElement("File");
                    x.SetAttribute("Path", oFile.sPath);
                    x.SetAttribute("Hash", oFile.sHash ?? "");
                    x.SetAttribute("Size", oFile.lSize.ToString(CultureInfo.InvariantCulture));
                    x.SetAttribute("CompressedSize", oFile.lCompressedSize.ToString(CultureInfo.InvariantCulture));
                    x.SetAttribute("Flags", oFile.nFlags.ToString(CultureInfo.InvariantCulture));
                    x.SetAttribute("ModDate", oFile.lModificationDate.ToString(CultureInfo.InvariantCulture));
                    x.SetAttribute("Attributes", oFile.nAttributes.ToString(CultureInfo.InvariantCulture));
                    x.SetAttribute("Deleted", oFile.bDeleted ? "1" : "0");
                    x.SetAttribute("Version", oFile.nVersion.ToString(CultureInfo.InvariantCulture));
                    x.SetAttribute("Blob", oFile.sBlob ?? "");
                    xRoot.AppendChild(x);
                }
                xDoc.Save(Path.Combine(sMachineFolder(oAccount, sMachineGUID), "index.xml"));
            }
        }

        /// <summary>
        /// Stores the bytes of a new version of a file (moved from sTempFile) and records it with
        /// the next version number of its path.
        /// </summary>
        public StoredFile AddVersion(Account oAccount, string sMachineGUID, StoredFile oFile, string sTempFile)
        {
            lock (_lock)
            {
                List<StoredFile> lstFiles = GetAllVersions(oAccount, sMachineGUID);
                oFile.nVersion = 1 + lstFiles.FindAll(f => f.sPath == oFile.sPath && bIsThumbnail(f) == bIsThumbnail(oFile)).Count;
                oFile.sBlob = "blobs/" + Guid.NewGuid().ToString("N");
                string sBlobPath = BlobPath(oAccount, sMachineGUID, oFile);
                Directory.CreateDirectory(Path.GetDirectoryName(sBlobPath));
                File.Move(sTempFile, sBlobPath);
                oFile.lCompressedSize = new FileInfo(sBlobPath).Length;
                lstFiles.Add(oFile);
                SaveAllVersions(oAccount, sMachineGUID, lstFiles);
                return oFile;
            }
        }

        public string BlobPath(Account oAccount, string sMachineGUID, StoredFile oFile)
        {
            return Path.Combine(sMachineFolder(oAccount, sMachineGUID), oFile.sBlob);
        }

        #endregion
    }
}
