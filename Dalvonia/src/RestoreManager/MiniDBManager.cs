/*
 * Keeps a SQLite table of backed-up items, one row per hash, holding a modification time, size,
 * path and flag bits. CreateDB opens its own short-lived connection only to make sure the table
 * exists, while the other methods share the one long-lived connection in _connection. The expected
 * order is ConnectDB, optionally BeginTransaction, InitInsert once, InsertInDB per item,
 * DeInitInsert, EndTransaction and DisconnectDB. InsertInDB reuses the command and the five
 * parameter fields that InitInsert builds. Most methods report failure by returning false instead
 * of throwing.
 */
#region usings

using System;
using System.Data.SQLite;
using Dalvonia.CommonTypes;

#endregion

namespace Dalvonia.RestoreManager
{
    class MiniDBManager
    {
        #region Members

        //Path to db
        private readonly string _dbPath;

        //Is started
        private bool _bStarted;

        /// <summary>
        /// Opened by ConnectDB and used by every later method until DisconnectDB; before ConnectDB
        /// runs it is null, and the methods that catch exceptions then return false.
        /// </summary>
        private SQLiteConnection _connection;

        /// <summary>
        /// Parameter objects are kept between calls so InsertInDB only rewrites their values and
        /// reruns _insertCommand, instead of building a new command for each row.
        /// </summary>
        private SQLiteParameter _idParam;
        private SQLiteParameter _dateParam;
        private SQLiteParameter _sizeParam;
        private SQLiteParameter _flagsParam;
        private SQLiteParameter _pathParam;

        /// <summary>
        /// Built by InitInsert and released by DeInitInsert; its VALUES list names no columns, so
        /// its order must follow the table's column order: hash, moddate, size, ItemPath, flags.
        /// </summary>
        private SQLiteCommand _insertCommand;

        #endregion

        //Constructor
        public MiniDBManager(string dbPath)
        {
            // The path is only stored here; no file is touched until CreateDB or ConnectDB runs.
            _dbPath = dbPath;
        }

        //Create database
        public bool CreateDB()
        {
            // A null or empty path fails before any connection is attempted.
            if (String.IsNullOrEmpty(_dbPath))
                return false;

            // Records whether Open succeeded, so the fallback after the catch closes the
            // connection only if it was actually opened.
            bool bConnectSucceeded = false;

            SQLiteConnectionStringBuilder connectionStringBuilder = new SQLiteConnectionStringBuilder();
            // Data Source names the database file, and SQLite creates that file on open if it does
            // not exist.
            connectionStringBuilder.Add("Data Source",_dbPath);

            var connection = new SQLiteConnection(connectionStringBuilder.ConnectionString);

            try
            {
                //Open connection to new DB
                connection.Open();

                bConnectSucceeded = true;

                // IF NOT EXISTS makes repeated calls harmless; hash is the primary key, so a later
                // insert with the same hash replaces the row instead of adding a second one.
                var command = new SQLiteCommand(connection)
                {
                    CommandText =
                        "CREATE TABLE IF NOT EXISTS BackupSnapshot (hash TEXT PRIMARY KEY , moddate TEXT, size INTEGER ,ItemPath TEXT, flags INTEGER)"
                };

                //Create table

                command.ExecuteNonQuery();
                connection.Close();

                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.WRITE_READ);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.WRITE_READ);
            }

            // Reached only after an exception; if Open had succeeded, the connection is closed
            // here because the Close inside the try block was skipped.
            if (bConnectSucceeded)
            {
                connection.Close();
            }

            return false;
        }

        //Connect to DB
        public bool ConnectDB()
        {
            try
            {
                SQLiteConnectionStringBuilder connectionStringBuilder = new SQLiteConnectionStringBuilder();
                connectionStringBuilder.Add("Data Source", _dbPath);
                _connection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                // The connection stays open after return, and every later method runs against it
                // until DisconnectDB.
                _connection.Open();

                // Set only after Open succeeds and cleared by DisconnectDB.
                _bStarted = true;
            }
            catch
            {
                // Any failure in building or opening the connection is reported only as false,
                // with nothing logged.
                return false;
            }

            return true;
        }

        //Disconnect from DB
        public bool DisconnectDB()
        {
            try
            {
                // Cleared before Close, so it reads false even if Close throws; if ConnectDB never
                // ran, _connection is null and the call returns false.
                _bStarted = false;
                _connection.Close();
            }
            catch
            {
                return false;
            }

            return true;
        }

        //Begin Transaction
        public bool BeginTransaction()
        {
            try
            {
                // BEGIN opens a transaction, so the inserts that follow are committed together at
                // END instead of one by one.
                SQLiteCommand command = new SQLiteCommand("BEGIN", _connection);
                command.ExecuteNonQuery();
                command.Dispose();
            }
            catch
            {
                return false;
            }

            return true;
        }

        //End Transaction
        public bool EndTransaction()
        {
            try
            {
                // END is SQLite's synonym for COMMIT, so every insert since BEGIN is written at
                // once.
                SQLiteCommand command = new SQLiteCommand("END", _connection);
                command.ExecuteNonQuery();
                command.Dispose();
            }
            catch
            {
                return false;
            }

            return true;
        }

        //Initiate insertion to DB
        public bool InitInsert()
        {
            // With insert or replace and hash as the primary key, a second item with the same hash
            // overwrites the first row.
            _insertCommand = new SQLiteCommand("insert or replace into BackupSnapshot values(@hash,@moddate,@size ,@ItemPath, @flags)", _connection);

            _idParam = _insertCommand.CreateParameter();
            _idParam.ParameterName = "@hash";
            _insertCommand.Parameters.Add(_idParam);

            _dateParam = _insertCommand.CreateParameter();
            _dateParam.ParameterName = "@moddate";
            _insertCommand.Parameters.Add(_dateParam);

            _sizeParam = _insertCommand.CreateParameter();
            _sizeParam.ParameterName = "@size";
            _insertCommand.Parameters.Add(_sizeParam);

            _pathParam = _insertCommand.CreateParameter();
            _pathParam.ParameterName = "@ItemPath";
            _insertCommand.Parameters.Add(_pathParam);

            _flagsParam = _insertCommand.CreateParameter();

            _flagsParam.ParameterName = "@flags";
            _insertCommand.Parameters.Add(_flagsParam);

            return true;
        }

        //Cleanup insertion resources
        public void DeInitInsert()
        {
            // Any failure here is ignored, including a call made without InitInsert.
            try
            {
                _insertCommand.Dispose();
            }
            catch { }
        }

        //Insert item to DB
        public bool InsertInDB(DBItem item)
        {
            try
            {
                // Values are written into the shared parameters in place, so calls must not
                // overlap; without an earlier InitInsert these fields are null, and the call logs
                // the failure and returns false.
                _idParam.Value = item.Hash;
                // ToFileTimeUtc turns the date into a Windows file-time count of 100-nanosecond
                // ticks in UTC, so moddate holds that number and not a formatted date.
                _dateParam.Value = item.ModDate.ToFileTimeUtc();
                _sizeParam.Value = item.Size;
                _pathParam.Value = item.Path;
                _flagsParam.Value = item.Flags;

                //Execute the insert command
                _insertCommand.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.WRITE_READ);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.WRITE_READ);
            }

            return false;
        }

        /// <summary>
        /// Holds one row's data; InsertInDB maps Hash, ModDate, Size, Path and Flags onto the hash,
        /// moddate, size, ItemPath and flags columns.
        /// </summary>
        public struct DBItem
        {
            public string Hash;
            public DateTime ModDate;
            public ulong Size;
            public string Path;
            public long Flags;

        }
    }
}
