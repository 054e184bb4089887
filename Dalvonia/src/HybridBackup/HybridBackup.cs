using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Dalvonia.CommonTypes;

namespace Dalvonia.HybridBackup
{
    /// <summary>
    /// Which files also get a local (hybrid) copy: all but the extensions of
    /// Configurations/HybridExcludedExts.
    /// </summary>
    public class HybridFiltersManager
    {
        private List<string> _lstExcludedExtensions = new List<string>();

        public void Init()
        {
            _lstExcludedExtensions = new List<string>((Settings.GetInstance().GetValue("Configurations:HybridExcludedExts") ?? "").ToLower().Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public bool IsFileIncludedInHybrid(string sFilePath)
        {
            return !_lstExcludedExtensions.Contains(Path.GetExtension(sFilePath).ToLower());
        }
    }

    /// <summary>
    /// The index of the local (hybrid) copies, in SQLite: id, path, size, flags and when each was copied.
    /// Writes go in a transaction that ForceCommitTransactions commits. The backup thread and Stop
    /// call it at once, so each call holds the manager's lock.
    /// </summary>
    public class HybridDBManager
    {
        public class HybridFileInfo
        {
            public string Path;
            public int Flags;
            public long FileID;
            public ulong FileSize;
        }

        private const string CreateSQL = "CREATE TABLE IF NOT EXISTS HybridFiles (FileID INTEGER PRIMARY KEY, PathHash TEXT UNIQUE, Path TEXT, Size INTEGER, Flags INTEGER, Added INTEGER)";
        private readonly string _sDBPath;
        private SQLiteConnection _oConnection;
        private SQLiteTransaction _oTransaction;
        private readonly object _oLock = new object();

        public HybridDBManager(string sDBPath)
        {
            _sDBPath = sDBPath;
        }

        public void CreateDB()
        {
            ConnectDB();
        }

        public void ConnectDB()
        {
            lock (_oLock)
            {
                if (_oConnection != null)
                {
                    return;
                }
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_sDBPath));
                _oConnection = new SQLiteConnection("Data Source=" + _sDBPath);
                _oConnection.Open();
                using (SQLiteCommand oCommand = new SQLiteCommand(CreateSQL, _oConnection))
                {
                    oCommand.ExecuteNonQuery();
                }
            }
        }

        public void CheckInitWriters()
        {
            lock (_oLock)
            {
                if (_oTransaction == null && _oConnection != null)
                {
                    _oTransaction = _oConnection.BeginTransaction();
                }
            }
        }

        public void ForceCommitTransactions(bool bReopen)
        {
            lock (_oLock)
            {
                if (_oTransaction != null)
                {
                    _oTransaction.Commit();
                    _oTransaction.Dispose();
                    _oTransaction = null;
                }
                if (bReopen)
                {
                    CheckInitWriters();
                }
            }
        }

        /// <summary>
        /// Commits and closes. When the commit fails (from a finalizer at exit the connection may be
        /// finalized already, or its file gone) the transaction is dropped and the connection closed.
        /// </summary>
        public void DisconnectDB()
        {
            lock (_oLock)
            {
                try
                {
                    ForceCommitTransactions(false);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("HybridDBManager: commit on disconnect failed", ex);
                    _oTransaction = null;
                }
                if (_oConnection != null)
                {
                    try
                    {
                        _oConnection.Close();
                        _oConnection.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    _oConnection = null;
                }
            }
        }

        public void InsertFile(ulong uHash, string sPath, ulong uSize, int nFlags)
        {
            lock (_oLock)
            {
                ConnectDB();
                using (SQLiteCommand oCommand = new SQLiteCommand("INSERT OR REPLACE INTO HybridFiles (PathHash, Path, Size, Flags, Added) VALUES (@PathHash, @Path, @Size, @Flags, @Added)", _oConnection, _oTransaction))
                {
                    oCommand.Parameters.AddWithValue("@PathHash", uHash.ToString());
                    oCommand.Parameters.AddWithValue("@Path", sPath);
                    oCommand.Parameters.AddWithValue("@Size", (long)uSize);
                    oCommand.Parameters.AddWithValue("@Flags", nFlags);
                    oCommand.Parameters.AddWithValue("@Added", DateTime.UtcNow.Ticks);
                    oCommand.ExecuteNonQuery();
                }
            }
        }

        public void DeleteFile(long lFileID)
        {
            lock (_oLock)
            {
                ConnectDB();
                using (SQLiteCommand oCommand = new SQLiteCommand("DELETE FROM HybridFiles WHERE FileID = @FileID", _oConnection, _oTransaction))
                {
                    oCommand.Parameters.AddWithValue("@FileID", lFileID);
                    oCommand.ExecuteNonQuery();
                }
            }
        }

        public void GetTotalSize(out ulong uTotalSize)
        {
            lock (_oLock)
            {
                ConnectDB();
                using (SQLiteCommand oCommand = new SQLiteCommand("SELECT IFNULL(SUM(Size), 0) FROM HybridFiles", _oConnection, _oTransaction))
                {
                    uTotalSize = (ulong)Convert.ToInt64(oCommand.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// The copies oldest first, and their total size.
        /// </summary>
        public bool ReadFileInfo(out SortedDictionary<DateTime, HybridFileInfo> dicFiles, out ulong uTotalSize)
        {
            dicFiles = new SortedDictionary<DateTime, HybridFileInfo>();
            uTotalSize = 0;
            lock (_oLock)
            {
                ConnectDB();
                using (SQLiteCommand oCommand = new SQLiteCommand("SELECT FileID, Path, Size, Flags, Added FROM HybridFiles ORDER BY Added", _oConnection, _oTransaction))
                using (SQLiteDataReader oReader = oCommand.ExecuteReader())
                {
                    while (oReader.Read())
                    {
                        HybridFileInfo oInfo = new HybridFileInfo { FileID = oReader.GetInt64(0), Path = oReader.GetString(1), FileSize = (ulong)oReader.GetInt64(2), Flags = oReader.GetInt32(3) };
                        DateTime dtiAdded = new DateTime(oReader.GetInt64(4), DateTimeKind.Utc);
                        while (dicFiles.ContainsKey(dtiAdded))
                        {
                            dtiAdded = dtiAdded.AddTicks(1);
                        }
                        dicFiles[dtiAdded] = oInfo;
                        uTotalSize += oInfo.FileSize;
                    }
                }
            }
            return true;
        }
    }
}
