// Stand-in for the online storage service: what the XSP and SOAP handlers need of the store
// (accounts by e-mail for signed requests, files by hash for de-duplication, blob use).
using System;
using System.Collections.Generic;
using System.IO;

namespace OnlineServer
{
    public partial class Store
    {
        /// <summary>
        /// The account of an e-mail (its password checks the request's signature); 2001 when
        /// accounts.txt has no such line.
        /// </summary>
        public Account FindAccount(string sEmail)
        {
            string sFile = Path.Combine(sRoot, "accounts.txt");
            if (File.Exists(sFile) && !string.IsNullOrEmpty(sEmail))
            {
                foreach (string sLine in File.ReadAllLines(sFile))
                {
                    string[] arrParts = sLine.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (arrParts.Length == 2 && arrParts[0].Equals(sEmail, StringComparison.OrdinalIgnoreCase))
                    {
                        return Authenticate(arrParts[0], arrParts[1]);
                    }
                }
            }
            throw new ServerException(2001, "Authentication error");
        }

        /// <summary>
        /// A stored version of the account with these bytes' hash, stored the same way, or null;
        /// sGUID is the machine that holds it. Plain bytes are shared with plain ones of any
        /// machine; encrypted ones (the password is the machine's) only within sMachineGUID.
        /// </summary>
        public StoredFile FindByHash(Account oAccount, string sHash, bool bEncrypted, string sMachineGUID, out string sGUID)
        {
            sGUID = null;
            if (string.IsNullOrEmpty(sHash))
            {
                return null;
            }
            foreach (string sMachine in bEncrypted ? new List<string> { sMachineGUID } : GetMachines(oAccount))
            {
                StoredFile oFile = GetAllVersions(oAccount, sMachine).Find(f => f.sHash == sHash && ((f.nFlags & Server.FlagEncrypted) != 0) == bEncrypted && File.Exists(BlobPath(oAccount, sMachine, f)));
                if (oFile != null)
                {
                    sGUID = sMachine;
                    return oFile;
                }
            }
            return null;
        }

        /// <summary>
        /// Records a new version of a file whose bytes the account already stores: it points at
        /// the existing blob (of this or another machine).
        /// </summary>
        public StoredFile AddVersionSharing(Account oAccount, string sMachineGUID, StoredFile oFile, string sOwnerGUID, StoredFile oExisting)
        {
            lock (_lock)
            {
                List<StoredFile> lstFiles = GetAllVersions(oAccount, sMachineGUID);
                oFile.nVersion = 1 + lstFiles.FindAll(f => f.sPath == oFile.sPath && bIsThumbnail(f) == bIsThumbnail(oFile)).Count;
                oFile.sBlob = sOwnerGUID == sMachineGUID ? oExisting.sBlob : "../" + sOwnerGUID + "/" + oExisting.sBlob;
                oFile.lCompressedSize = oExisting.lCompressedSize;
                lstFiles.Add(oFile);
                SaveAllVersions(oAccount, sMachineGUID, lstFiles);
                return oFile;
            }
        }

        /// <summary>
        /// Deletes the blob file unless another version of the account still points at it.
        /// </summary>
        public void DeleteBlobIfUnused(Account oAccount, string sBlobPath)
        {
            lock (_lock)
            {
                string sFull = Path.GetFullPath(sBlobPath);
                foreach (string sMachine in GetMachines(oAccount))
                {
                    foreach (StoredFile oFile in GetAllVersions(oAccount, sMachine))
                    {
                        if (Path.GetFullPath(BlobPath(oAccount, sMachine, oFile)) == sFull)
                        {
                            return;
                        }
                    }
                }
                File.Delete(sFull);
            }
        }

        /// <summary>
        /// Bytes the account's blobs take.
        /// </summary>
        public long lUsedSpace(Account oAccount)
        {
            long lUsed = 0;
            foreach (string sMachine in GetMachines(oAccount))
            {
                string sBlobs = Path.Combine(sMachineFolder(oAccount, sMachine), "blobs");
                if (Directory.Exists(sBlobs))
                {
                    foreach (string sFile in Directory.GetFiles(sBlobs))
                    {
                        lUsed += new FileInfo(sFile).Length;
                    }
                }
            }
            return lUsed;
        }
    }
}
