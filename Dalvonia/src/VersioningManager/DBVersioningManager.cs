using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Dalvonia.CommonTypes;

namespace Dalvonia.VersioningManager
{
    /// <summary>
    /// The files backed up so far and the version of each that went up (modification date, size,
    /// flags), kept in SQLite (Versioning.db in the data folder) and cached in
    /// m_dicCachedDBRecords by path id (HashGenerator.sComputeHashForString of the path).
    /// </summary>
    public class DBVersioningManager
    {
        public Dictionary<ulong, VersioningInfo> m_dicCachedDBRecords = new Dictionary<ulong, VersioningInfo>();

        private readonly string _sDBPath;
        private SQLiteConnection _oConnection;
        private readonly object _oDBLock = new object();

        public DBVersioningManager(string sDBPath)
        {
            _sDBPath = sDBPath;
            lock (_oDBLock)
            {
                vConnect();
                using (SQLiteCommand oCommand = new SQLiteCommand("SELECT Path, ModDate, Size, Flags FROM Versions", _oConnection))
                using (SQLiteDataReader oReader = oCommand.ExecuteReader())
                {
                    while (oReader.Read())
                    {
                        VersioningInfo oInfo = new VersioningInfo();
                        oInfo.m_sItemFullPath = oReader.GetString(0);
                        oInfo.m_ModDate = DateTime.FromFileTimeUtc(oReader.GetInt64(1));
                        oInfo.m_llSize = oReader.GetInt64(2);
                        oInfo.m_flags = oReader.GetInt64(3);
                        m_dicCachedDBRecords[HashGenerator.sComputeHashForString(oInfo.m_sItemFullPath)] = oInfo;
                    }
                }
            }
        }

        #region Records

        /// <summary>
        /// Records the version of a file that is now on the online service.
        /// </summary>
        public void AddItem(string sPath, DateTime dtiModDate, long lSize, long lFlags)
        {
            VersioningInfo oInfo = new VersioningInfo { m_sItemFullPath = sPath, m_ModDate = dtiModDate.ToUniversalTime(), m_llSize = lSize, m_flags = lFlags };
            lock (m_dicCachedDBRecords)
            {
                m_dicCachedDBRecords[HashGenerator.sComputeHashForString(sPath)] = oInfo;
            }
            vExecute("INSERT OR REPLACE INTO Versions (Path, ModDate, Size, Flags) VALUES (@Path, @ModDate, @Size, @Flags)", sPath, oInfo.m_ModDate.ToFileTimeUtc(), lSize, lFlags);
        }

        /// <summary>
        /// True when the file has no recorded version, or differs from it in date or size.
        /// </summary>
        public bool IsBackupNeeded(string sPath)
        {
            VersioningInfo oInfo;
            lock (m_dicCachedDBRecords)
            {
                if (!m_dicCachedDBRecords.TryGetValue(HashGenerator.sComputeHashForString(sPath), out oInfo))
                {
                    return true;
                }
            }
            FileInfo oFile = new FileInfo(sPath);
            return !oFile.Exists || oFile.LastWriteTimeUtc.ToFileTimeUtc() != oInfo.m_ModDate.ToFileTimeUtc() || oFile.Length != oInfo.m_llSize;
        }

        /// <summary>
        /// Whether a file taken from the pending list is to be backed up now.
        /// </summary>
        public bool bBackupManuallyWatchedFile(FileInfo oFile)
        {
            return IsBackupNeeded(oFile.FullName);
        }

        /// <summary>
        /// Forgets the recorded version, so the file is backed up again when next found.
        /// </summary>
        public void ForceUpdateManualWatchEntry(string sPath)
        {
            RemoveMultiItems(new List<string> { sPath });
        }

        public void RemoveMultiItems(List<string> lstPaths)
        {
            foreach (string sPath in lstPaths)
            {
                lock (m_dicCachedDBRecords)
                {
                    m_dicCachedDBRecords.Remove(HashGenerator.sComputeHashForString(sPath));
                }
                vExecute("DELETE FROM Versions WHERE Path = @Path", sPath, 0, 0, 0);
            }
        }

        #endregion

        #region Deleted and renamed

        /// <summary>
        /// The recorded files that are gone from disk.
        /// </summary>
        public List<DeletedFile> GetDeletedItems()
        {
            List<DeletedFile> lstDeleted = new List<DeletedFile>();
            lock (m_dicCachedDBRecords)
            {
                foreach (VersioningInfo oInfo in m_dicCachedDBRecords.Values)
                {
                    if (!File.Exists(oInfo.m_sItemFullPath))
                    {
                        lstDeleted.Add(oDeletedFile(oInfo));
                    }
                }
            }
            return lstDeleted;
        }

        /// <summary>
        /// The recorded files that are gone from disk, no longer recorded.
        /// </summary>
        public List<DeletedFile> HandleDeletedItems()
        {
            List<DeletedFile> lstDeleted = GetDeletedItems();
            List<string> lstPaths = new List<string>();
            foreach (DeletedFile oFile in lstDeleted)
            {
                lstPaths.Add(oFile.sFileName);
            }
            RemoveMultiItems(lstPaths);
            return lstDeleted;
        }

        /// <summary>
        /// One file the watcher saw deleted: its record, dropped; null when it has none.
        /// </summary>
        public DeletedFile HandleDeletedItems(string sPath, bool bIsFolder)
        {
            VersioningInfo oInfo;
            lock (m_dicCachedDBRecords)
            {
                if (!m_dicCachedDBRecords.TryGetValue(HashGenerator.sComputeHashForString(sPath), out oInfo))
                {
                    return null;
                }
            }
            RemoveMultiItems(new List<string> { sPath });
            return oDeletedFile(oInfo);
        }

        public void HandleRenamedItems(List<RenamedPath> lstRenamed)
        {
            foreach (RenamedPath oPath in lstRenamed)
            {
                HandleRenamedItems(oPath.sOldFilePath, oPath.sNewFilePath, Directory.Exists(oPath.sNewFilePath));
            }
        }

        /// <summary>
        /// Moves the records of a file, or of everything under a folder, to the new path.
        /// </summary>
        public void HandleRenamedItems(string sOldPath, string sNewPath, bool bIsFolder)
        {
            List<VersioningInfo> lstMoved = new List<VersioningInfo>();
            lock (m_dicCachedDBRecords)
            {
                foreach (VersioningInfo oInfo in m_dicCachedDBRecords.Values)
                {
                    if (oInfo.m_sItemFullPath == sOldPath || (bIsFolder && oInfo.m_sItemFullPath.StartsWith(sOldPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)))
                    {
                        lstMoved.Add(oInfo);
                    }
                }
            }
            foreach (VersioningInfo oInfo in lstMoved)
            {
                string sOld = oInfo.m_sItemFullPath;
                RemoveMultiItems(new List<string> { sOld });
                AddItem(sNewPath + sOld.Substring(sOldPath.Length), oInfo.m_ModDate, oInfo.m_llSize, oInfo.m_flags);
            }
        }

        private static DeletedFile oDeletedFile(VersioningInfo oInfo)
        {
            return new DeletedFile(oInfo.m_sItemFullPath, HashGenerator.sComputeHashForString(oInfo.m_sItemFullPath).ToString(), oInfo.m_llSize, 0, "", oInfo.m_llSize, oInfo.m_ModDate.ToFileTimeUtc(), oInfo.m_flags);
        }

        #endregion

        #region Database

        public void vTerminateDBVersioningManager()
        {
            lock (_oDBLock)
            {
                if (_oConnection != null)
                {
                    _oConnection.Close();
                    _oConnection.Dispose();
                    _oConnection = null;
                }
            }
        }

        private void vConnect()
        {
            if (_oConnection != null)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_sDBPath));
            _oConnection = new SQLiteConnection("Data Source=" + _sDBPath);
            _oConnection.Open();
            using (SQLiteCommand oCommand = new SQLiteCommand("CREATE TABLE IF NOT EXISTS Versions (Path TEXT PRIMARY KEY, ModDate INTEGER, Size INTEGER, Flags INTEGER)", _oConnection))
            {
                oCommand.ExecuteNonQuery();
            }
        }

        private void vExecute(string sSQL, string sPath, long lModDate, long lSize, long lFlags)
        {
            lock (_oDBLock)
            {
                vConnect();
                using (SQLiteCommand oCommand = new SQLiteCommand(sSQL, _oConnection))
                {
                    oCommand.Parameters.AddWithValue("@Path", sPath);
                    oCommand.Parameters.AddWithValue("@ModDate", lModDate);
                    oCommand.Parameters.AddWithValue("@Size", lSize);
                    oCommand.Parameters.AddWithValue("@Flags", lFlags);
                    oCommand.ExecuteNonQuery();
                }
            }
        }

        #endregion
    }
}
