using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Dalvonia.CommonTypes;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// The pending backup list on disk (pending.db, SQLite): one row per path, in the order added.
    /// Writes go in a transaction that ForceCommitTransactions commits.
    /// </summary>
    public class PendingDBManager
    {
        public delegate void ReadDelegate(string sPath, int nIndex);

        public event ReadDelegate ReadEvent;

        public bool _bTerminated;

        private readonly string _sDBPath;
        private SQLiteConnection _oConnection;
        private SQLiteTransaction _oTransaction;
        private int _nPendingWrites;
        private const int MaxWritesPerTransaction = 1000;

        public PendingDBManager(string sDBPath)
        {
            _sDBPath = sDBPath;
        }

        public void Abort()
        {
            _bTerminated = true;
        }

        /// <summary>
        /// ConnectDB makes the table when it opens the file.
        /// </summary>
        public void CreateDB()
        {
            ConnectDB();
        }

        public void ConnectDB()
        {
            if (_oConnection != null)
            {
                return;
            }
            string sDir = Path.GetDirectoryName(_sDBPath);
            if (!string.IsNullOrEmpty(sDir))
            {
                Directory.CreateDirectory(sDir);
            }
            _oConnection = new SQLiteConnection("Data Source=" + _sDBPath);
            _oConnection.Open();
            using (SQLiteCommand oCommand = new SQLiteCommand("CREATE TABLE IF NOT EXISTS PendingFiles (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT NOT NULL UNIQUE)", _oConnection))
            {
                oCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Opens the write transaction when none is open.
        /// </summary>
        public void CheckInitWriters()
        {
            if (_oTransaction == null && _oConnection != null)
            {
                _oTransaction = _oConnection.BeginTransaction();
            }
        }

        public void DisconnectDB()
        {
            ForceCommitTransactions(false);
            if (_oConnection != null)
            {
                _oConnection.Close();
                _oConnection.Dispose();
                _oConnection = null;
            }
        }

        /// <summary>
        /// Commits what was written; with bReopen a new write transaction is opened.
        /// </summary>
        public void ForceCommitTransactions(bool bReopen)
        {
            if (_oTransaction != null)
            {
                _oTransaction.Commit();
                _oTransaction.Dispose();
                _oTransaction = null;
                _nPendingWrites = 0;
            }
            if (bReopen)
            {
                CheckInitWriters();
            }
        }

        /// <summary>
        /// True when the file is missing or is a readable pending list.
        /// </summary>
        public bool VerifyDB()
        {
            if (!File.Exists(_sDBPath))
            {
                return true;
            }
            try
            {
                ConnectDB();
                using (SQLiteCommand oCommand = new SQLiteCommand("PRAGMA integrity_check", _oConnection))
                {
                    return "ok".Equals(oCommand.ExecuteScalar() as string, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("PendingDBManager VerifyDB", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the list in its order; each path goes through ReadEvent when it has listeners,
        /// else straight into the dictionaries.
        /// </summary>
        public bool ReadFileInfo(out Dictionary<int, string> dicIndexToPath, out Dictionary<string, BackupItem> dicPathToInfo, BackupList oBackupList)
        {
            dicIndexToPath = new Dictionary<int, string>();
            dicPathToInfo = new Dictionary<string, BackupItem>();
            try
            {
                if (!File.Exists(_sDBPath))
                {
                    return true;
                }
                ConnectDB();
                ForceCommitTransactions(false);
                using (SQLiteCommand oCommand = new SQLiteCommand("SELECT Path FROM PendingFiles ORDER BY Id", _oConnection))
                using (SQLiteDataReader oReader = oCommand.ExecuteReader())
                {
                    int nIndex = 0;
                    while (oReader.Read() && !_bTerminated)
                    {
                        string sPath = oReader.GetString(0);
                        ReadDelegate oHandler = ReadEvent;
                        if (oHandler != null)
                        {
                            oHandler(sPath, nIndex);
                        }
                        else
                        {
                            dicIndexToPath[nIndex] = sPath;
                            dicPathToInfo[sPath] = null;
                        }
                        nIndex++;
                    }
                }
                return !_bTerminated;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("PendingDBManager ReadFileInfo", ex);
                return false;
            }
        }

        public void InsertFile(string sPath)
        {
            vExecute("INSERT OR IGNORE INTO PendingFiles (Path) VALUES (@Path)", sPath);
        }

        public void DeleteFile(string sPath)
        {
            vExecute("DELETE FROM PendingFiles WHERE Path = @Path", sPath);
        }

        private void vExecute(string sSQL, string sPath)
        {
            if (_bTerminated)
            {
                return;
            }
            ConnectDB();
            CheckInitWriters();
            using (SQLiteCommand oCommand = new SQLiteCommand(sSQL, _oConnection, _oTransaction))
            {
                oCommand.Parameters.AddWithValue("@Path", sPath);
                oCommand.ExecuteNonQuery();
            }
            if (++_nPendingWrites >= MaxWritesPerTransaction)
            {
                ForceCommitTransactions(true);
            }
        }
    }
}
