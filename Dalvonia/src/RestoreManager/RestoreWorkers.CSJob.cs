using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// The cold-storage restore job on disk, so that an interrupted job resumes: its lists in
    /// CSRestore.db and its options in RestoreInfo.xml, both under CSRestoreJobPath.
    /// </summary>
    public partial class RestoreWorkers
    {
        #region Members

        private const string CSRestoreDBName = "CSRestore.db";
        private const string CSRestoreInfoName = "RestoreInfo.xml";
        private const string ItemColumns = "FilePath, DownloadURL, RestoreLocation, TempCacheLocation, TempDeltaRepository, ModDate, Flags, Attributes, CSize, OSize, FillSize, IsRanged, IsSuccess, DeleteAfterCopy";

        private readonly object _lockDB = new object();
        private SQLiteConnection _oConnection;
        private SQLiteTransaction _oTransaction;

        public bool IsDBConnected
        {
            get { lock (_lockDB) return _oConnection != null; }
        }

        private static string sJobFolder
        {
            get { return Settings.GetInstance()._DalvoniaPaths.CSRestoreJobPath; }
        }

        #endregion

        #region Job

        /// <summary>
        /// Opens the job's database; bCreateNew starts a new job (an old one is dropped), otherwise
        /// (as when an interrupted job resumes) the existing database must be there.
        /// </summary>
        public bool InitCSRestoreJob(bool bCreateNew = false)
        {
            lock (_lockDB)
            {
                try
                {
                    vCloseDB();
                    string sDBPath = Path.Combine(sJobFolder, CSRestoreDBName);
                    if (bCreateNew)
                    {
                        if (File.Exists(sDBPath))
                        {
                            File.Delete(sDBPath);
                        }
                    }
                    else if (!File.Exists(sDBPath))
                    {
                        return false;
                    }
                    Directory.CreateDirectory(sJobFolder);
                    SQLiteConnectionStringBuilder oBuilder = new SQLiteConnectionStringBuilder();
                    oBuilder.Add("Data Source", sDBPath);
                    _oConnection = new SQLiteConnection(oBuilder.ConnectionString);
                    _oConnection.Open();
                    string sItem = "(id INTEGER PRIMARY KEY, FilePath TEXT, DownloadURL TEXT, RestoreLocation TEXT, TempCacheLocation TEXT, TempDeltaRepository TEXT, ModDate INTEGER, Flags INTEGER, Attributes INTEGER, CSize INTEGER, OSize INTEGER, FillSize INTEGER, IsRanged INTEGER, IsSuccess INTEGER, DeleteAfterCopy INTEGER)";
                    vExecute("CREATE TABLE IF NOT EXISTS RestoreList " + sItem);
                    vExecute("CREATE TABLE IF NOT EXISTS DeltaSource " + sItem);
                    vExecute("CREATE TABLE IF NOT EXISTS DeltaBlock " + sItem);
                    vExecute("CREATE TABLE IF NOT EXISTS DeltaList (id INTEGER PRIMARY KEY, HasBlockItem INTEGER, IsAnyItemFinished INTEGER, LinkedOK INTEGER)");
                    vExecute("CREATE TABLE IF NOT EXISTS Chunks (offset INTEGER PRIMARY KEY, fileid INTEGER, IsValid INTEGER, RangeStart INTEGER, RangeEnd INTEGER, TempCacheLocation TEXT, DownloadURL TEXT)");
                    vExecute("CREATE TABLE IF NOT EXISTS Finished (id INTEGER PRIMARY KEY, IsSuccess INTEGER, ItemPath TEXT, ErrorCode INTEGER)");
                    vExecute("CREATE TABLE IF NOT EXISTS Ready (id INTEGER PRIMARY KEY)");
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("InitCSRestoreJob", ex);
                    vCloseDB();
                    return false;
                }
            }
        }

        /// <summary>
        /// Starts the transaction the lists are written in; ForceCommitAllPendingTransactions
        /// commits it.
        /// </summary>
        public bool InitCSRestoreDBForWriting()
        {
            lock (_lockDB)
            {
                if (_oConnection == null)
                {
                    return false;
                }
                if (_oTransaction == null)
                {
                    _oTransaction = _oConnection.BeginTransaction();
                }
                return true;
            }
        }

        /// <summary>
        /// Commits what was written; bContinue starts the next transaction.
        /// </summary>
        public void ForceCommitAllPendingTransactions(bool bContinue)
        {
            lock (_lockDB)
            {
                try
                {
                    if (_oTransaction != null)
                    {
                        _oTransaction.Commit();
                        _oTransaction.Dispose();
                        _oTransaction = null;
                    }
                    if (bContinue && _oConnection != null)
                    {
                        _oTransaction = _oConnection.BeginTransaction();
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("ForceCommitAllPendingTransactions", ex);
                }
            }
        }

        /// <summary>
        /// Writes RestoreInfo.xml: the options, machine and filters of the job.
        /// </summary>
        public void CreateCSRestoreJobXml()
        {
            XmlDocument xDoc = new XmlDocument();
            XmlElement xRoot = xDoc.CreateElement("RestoreInfo");
            xDoc.AppendChild(xRoot);
            vAdd(xRoot, "JobID", sColdStorageJobID);
            vAdd(xRoot, "RL", ((int)Options.RL).ToString());
            vAdd(xRoot, "RO", ((int)Options.RO).ToString());
            vAdd(xRoot, "AlternativeLocation", Options.sAlternativeLocation);
            vAdd(xRoot, "CurrentViewParentPath", Options.sCurrentViewParentPath);
            vAdd(xRoot, "DownloadCacheFolder", Options.sDownloadCacheFolder);
            vAdd(xRoot, "AccountEmail", _oMachineInfo.AccountEmail);
            vAdd(xRoot, "AccountPassWord", _oMachineInfo.AccountPassWord);
            vAdd(xRoot, "MachineGUID", _oMachineInfo.MachineGUID);
            vAdd(xRoot, "MachineFlags", _oMachineInfo.Flags.ToString());
            vAdd(xRoot, "IsCustomEncrypted", IsCustomEncrypted ? "1" : "0");
            vAdd(xRoot, "EncryptionPassword", EncryptionPassword);
            vAdd(xRoot, "RestoreDeletedFiles", bRestoreDeletedFiles ? "1" : "0");
            vAdd(xRoot, "IsVersionRestore", IsVersionRestore ? "1" : "0");
            vAdd(xRoot, "FileVersion", FileVersion.ToString());
            vAdd(xRoot, "TotalCopySize", nTotalCopySize.ToString());
            vAdd(xRoot, "TotalDownloadSize", nTotalDownloadSize.ToString());
            foreach (KeyValuePair<RestoreOptions.MachinePaths, string> kv in Options.RestoreMachinePaths)
            {
                XmlElement xPath = vAdd(xRoot, "MachinePath", kv.Value);
                xPath.SetAttribute("Key", kv.Key.ToString());
            }
            Directory.CreateDirectory(sJobFolder);
            Settings.SaveXml(xDoc, Path.Combine(sJobFolder, CSRestoreInfoName));
        }

        /// <summary>
        /// Reads RestoreInfo.xml back into this worker; false when there is none or it is
        /// unreadable.
        /// </summary>
        public bool LoadCSReastoreInfoFromXml()
        {
            try
            {
                string sPath = Path.Combine(sJobFolder, CSRestoreInfoName);
                if (!File.Exists(sPath))
                {
                    return false;
                }
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(sPath);
                XmlElement xRoot = xDoc.DocumentElement;
                sColdStorageJobID = sGet(xRoot, "JobID");
                Options.RL = (RestoreOptions.RestoreLocation)int.Parse(sGet(xRoot, "RL"));
                Options.RO = (RestoreOptions.ReplaceOptions)int.Parse(sGet(xRoot, "RO"));
                Options.sAlternativeLocation = sGet(xRoot, "AlternativeLocation");
                Options.sCurrentViewParentPath = sGet(xRoot, "CurrentViewParentPath");
                Options.sDownloadCacheFolder = sGet(xRoot, "DownloadCacheFolder");
                _oMachineInfo = new MachineInfo
                {
                    AccountEmail = sGet(xRoot, "AccountEmail"),
                    AccountPassWord = sGet(xRoot, "AccountPassWord"),
                    MachineGUID = sGet(xRoot, "MachineGUID"),
                    Flags = int.Parse(sGet(xRoot, "MachineFlags"))
                };
                IsCustomEncrypted = sGet(xRoot, "IsCustomEncrypted") == "1";
                EncryptionPassword = sGet(xRoot, "EncryptionPassword");
                bRestoreDeletedFiles = sGet(xRoot, "RestoreDeletedFiles") == "1";
                IsVersionRestore = sGet(xRoot, "IsVersionRestore") == "1";
                FileVersion = int.Parse(sGet(xRoot, "FileVersion"));
                nTotalCopySize = ulong.Parse(sGet(xRoot, "TotalCopySize"));
                nTotalDownloadSize = ulong.Parse(sGet(xRoot, "TotalDownloadSize"));
                Options.RestoreMachinePaths.Clear();
                foreach (XmlElement xPath in xRoot.SelectNodes("MachinePath"))
                {
                    Options.RestoreMachinePaths[(RestoreOptions.MachinePaths)Enum.Parse(typeof(RestoreOptions.MachinePaths), xPath.GetAttribute("Key"))] = xPath.InnerText;
                }
                bIsColdStorageRestore = true;
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("LoadCSReastoreInfoFromXml", ex);
                return false;
            }
        }

        private static XmlElement vAdd(XmlElement xParent, string sName, string sValue)
        {
            XmlElement x = xParent.OwnerDocument.CreateElement(sName);
            x.InnerText = sValue ?? "";
            xParent.AppendChild(x);
            return x;
        }

        private static string sGet(XmlElement xParent, string sName)
        {
            XmlNode x = xParent.SelectSingleNode(sName);
            return x == null ? "" : x.InnerText;
        }

        /// <summary>
        /// Empties the lists and queues and closes the job's database.
        /// </summary>
        public void ClearWorker()
        {
            AbortWorker();
            lock (_lockLists)
            {
                _dicRestoreList.Clear();
                _dicDeltaList.Clear();
                _dicFinished.Clear();
                _dicOffsets.Clear();
            }
            PendingCSReadyIDs.Clear();
            nTotalCopySize = 0;
            nTotalDownloadSize = 0;
            lock (_lockDB)
            {
                vCloseDB();
            }
        }

        private void vCloseDB()
        {
            try
            {
                if (_oTransaction != null)
                {
                    _oTransaction.Commit();
                    _oTransaction.Dispose();
                }
                if (_oConnection != null)
                {
                    _oConnection.Close();
                    _oConnection.Dispose();
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("RestoreWorkers close DB", ex);
            }
            _oTransaction = null;
            _oConnection = null;
        }

        #endregion

        #region Writing

        private void vExecute(string sSQL, params object[] arrValues)
        {
            using (SQLiteCommand oCommand = new SQLiteCommand(sSQL, _oConnection))
            {
                oCommand.Transaction = _oTransaction;
                for (int i = 0; i < arrValues.Length; i++)
                {
                    oCommand.Parameters.AddWithValue("@p" + i, arrValues[i]);
                }
                oCommand.ExecuteNonQuery();
            }
        }

        private void vWriteToDB(string sSQL, params object[] arrValues)
        {
            lock (_lockDB)
            {
                if (_oConnection == null || !bIsColdStorageRestore)
                {
                    return;
                }
                try
                {
                    vExecute(sSQL, arrValues);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("RestoreWorkers DB write", ex);
                }
            }
        }

        private static object[] arrItemValues(ulong nID, RestoreFileInfoItem item)
        {
            return new object[]
            {
                unchecked((long)nID), item.FilePath, item.DownloadURL, item.RestoreLocation, item.TempCacheLocation, item.TempDeltaRepository,
                item.ModDate.Ticks, (long)item.Flags, item.FileAttributes, unchecked((long)item.FileSizeCompressed), unchecked((long)item.FileSizeFlat),
                unchecked((long)item.FillSize), item.IsRangedFile ? 1 : 0, item.IsRestoreSuccess ? 1 : 0, item.DeleteAfterCopy ? 1 : 0
            };
        }

        private const string ItemValues = "(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14)";

        private void vWriteItemToDB(ulong nID, RestoreFileInfoItem item)
        {
            vWriteToDB("INSERT OR REPLACE INTO RestoreList (id, " + ItemColumns + ") VALUES " + ItemValues, arrItemValues(nID, item));
            foreach (ulong nOffset in item.GetChunkIds())
            {
                RestoreChunkInfo oChunk = item.GetChunkInfoFromId(nOffset);
                vWriteToDB("INSERT OR REPLACE INTO Chunks (offset, fileid, IsValid, RangeStart, RangeEnd, TempCacheLocation, DownloadURL) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                    unchecked((long)nOffset), unchecked((long)nID), oChunk.IsValid ? 1 : 0, unchecked((long)oChunk.RangeStart), unchecked((long)oChunk.RangeEnd), oChunk.TempCacheLocation, oChunk.DownloadURL);
            }
        }

        private void vWriteDeltaToDB(ulong nID, DeltaItem oItem)
        {
            vWriteToDB("INSERT OR REPLACE INTO DeltaList (id, HasBlockItem, IsAnyItemFinished, LinkedOK) VALUES (@p0, @p1, @p2, @p3)",
                unchecked((long)nID), oItem.HasBlockItem ? 1 : 0, oItem.IsAnyItemFinished ? 1 : 0, oItem.bIsLinkedItemRestoredSuccessfully ? 1 : 0);
            vWriteToDB("INSERT OR REPLACE INTO DeltaSource (id, " + ItemColumns + ") VALUES " + ItemValues, arrItemValues(nID, oItem.BlockSourceItem));
            if (oItem.HasBlockItem)
            {
                vWriteToDB("INSERT OR REPLACE INTO DeltaBlock (id, " + ItemColumns + ") VALUES " + ItemValues, arrItemValues(nID, oItem.BLockItem));
            }
        }

        private void vWriteFinishedToDB(ulong nID, FinishedItems oItem)
        {
            vWriteToDB("INSERT OR REPLACE INTO Finished (id, IsSuccess, ItemPath, ErrorCode) VALUES (@p0, @p1, @p2, @p3)",
                unchecked((long)nID), oItem.IsSuccess ? 1 : 0, oItem.ItemPath, (int)oItem.ErrorCode);
        }

        /// <summary>
        /// Records a cold-storage id the service has made ready to download.
        /// </summary>
        public void InsertCSReadyItemInDB(ulong nID)
        {
            vWriteToDB("INSERT OR REPLACE INTO Ready (id) VALUES (@p0)", unchecked((long)nID));
        }

        public void RemoveReadyCSItemFromDB(ulong nID)
        {
            vWriteToDB("DELETE FROM Ready WHERE id = @p0", unchecked((long)nID));
        }

        #endregion

        #region Reading

        private bool bRead(string sSQL, Action<SQLiteDataReader> oRow)
        {
            lock (_lockDB)
            {
                if (_oConnection == null)
                {
                    return false;
                }
                try
                {
                    using (SQLiteCommand oCommand = new SQLiteCommand(sSQL, _oConnection))
                    {
                        oCommand.Transaction = _oTransaction;
                        using (SQLiteDataReader oReader = oCommand.ExecuteReader())
                        {
                            while (oReader.Read())
                            {
                                oRow(oReader);
                            }
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("RestoreWorkers DB read", ex);
                    return false;
                }
            }
        }

        private static string sColumn(SQLiteDataReader oReader, int n)
        {
            return oReader.IsDBNull(n) ? null : oReader.GetString(n);
        }

        private static RestoreFileInfoItem oItemFromRow(SQLiteDataReader r)
        {
            RestoreFileInfoItem item = new RestoreFileInfoItem(r.GetInt64(12) != 0);
            item.FilePath = sColumn(r, 1);
            item.DownloadURL = sColumn(r, 2);
            item.RestoreLocation = sColumn(r, 3);
            item.TempCacheLocation = sColumn(r, 4);
            item.TempDeltaRepository = sColumn(r, 5);
            item.ModDate = new DateTime(r.GetInt64(6));
            item.Flags = (FileFlags.FlagsNumbers)r.GetInt64(7);
            item.FileAttributes = (int)r.GetInt64(8);
            item.FileSizeCompressed = unchecked((ulong)r.GetInt64(9));
            item.FileSizeFlat = unchecked((ulong)r.GetInt64(10));
            item.FillSize = unchecked((ulong)r.GetInt64(11));
            item.IsRestoreSuccess = r.GetInt64(13) != 0;
            item.DeleteAfterCopy = r.GetInt64(14) != 0;
            return item;
        }

        public bool ReadFileInfoFromDB()
        {
            long nCount = 0;
            return bRead("SELECT id, " + ItemColumns + " FROM RestoreList", r =>
            {
                ulong nID = unchecked((ulong)r.GetInt64(0));
                lock (_lockLists)
                {
                    _dicRestoreList[nID] = oItemFromRow(r);
                }
                nCount++;
                if (nCount % 100 == 0 && DBFileInfoProgressCbk != null)
                {
                    DBFileInfoProgressCbk(nCount);
                }
            });
        }

        public bool ReadDeltaItemsFromDB()
        {
            Dictionary<ulong, DeltaItem> dicItems = new Dictionary<ulong, DeltaItem>();
            bool bOK = bRead("SELECT id, HasBlockItem, IsAnyItemFinished, LinkedOK FROM DeltaList", r =>
            {
                dicItems[unchecked((ulong)r.GetInt64(0))] = new DeltaItem
                {
                    HasBlockItem = r.GetInt64(1) != 0,
                    IsAnyItemFinished = r.GetInt64(2) != 0,
                    bIsLinkedItemRestoredSuccessfully = r.GetInt64(3) != 0
                };
            });
            bOK = bOK && bRead("SELECT id, " + ItemColumns + " FROM DeltaSource", r =>
            {
                DeltaItem oItem;
                if (dicItems.TryGetValue(unchecked((ulong)r.GetInt64(0)), out oItem)) oItem.BlockSourceItem = oItemFromRow(r);
            });
            bOK = bOK && bRead("SELECT id, " + ItemColumns + " FROM DeltaBlock", r =>
            {
                DeltaItem oItem;
                if (dicItems.TryGetValue(unchecked((ulong)r.GetInt64(0)), out oItem)) oItem.BLockItem = oItemFromRow(r);
            });
            if (bOK)
            {
                lock (_lockLists)
                {
                    foreach (KeyValuePair<ulong, DeltaItem> kv in dicItems)
                    {
                        _dicDeltaList[kv.Key] = kv.Value;
                    }
                }
            }
            return bOK;
        }

        /// <summary>
        /// Puts the chunks back on their items; a chunk of an item not in the list fails the read.
        /// </summary>
        public bool ReadChunksItemsFromDB()
        {
            bool bIntact = true;
            bool bOK = bRead("SELECT offset, fileid, IsValid, RangeStart, RangeEnd, TempCacheLocation, DownloadURL FROM Chunks", r =>
            {
                ulong nOffset = unchecked((ulong)r.GetInt64(0));
                ulong nID = unchecked((ulong)r.GetInt64(1));
                lock (_lockLists)
                {
                    RestoreFileInfoItem item;
                    if (!_dicRestoreList.TryGetValue(nID, out item))
                    {
                        bIntact = false;
                        return;
                    }
                    item.AddOrUpdateChunkInfo(nOffset, new RestoreChunkInfo
                    {
                        IsValid = r.GetInt64(2) != 0,
                        RangeStart = unchecked((ulong)r.GetInt64(3)),
                        RangeEnd = unchecked((ulong)r.GetInt64(4)),
                        TempCacheLocation = sColumn(r, 5),
                        DownloadURL = sColumn(r, 6)
                    });
                    _dicRestoreList[nID] = item;
                    _dicOffsets[nOffset] = nID;
                }
            });
            return bOK && bIntact;
        }

        public bool ReadFinishedItemsFromDB()
        {
            return bRead("SELECT id, IsSuccess, ItemPath, ErrorCode FROM Finished", r =>
            {
                ulong nID = unchecked((ulong)r.GetInt64(0));
                lock (_lockLists)
                {
                    _dicFinished[nID] = new FinishedItems { ItemPathHash = nID, IsSuccess = r.GetInt64(1) != 0, ItemPath = sColumn(r, 2), ErrorCode = (RestoreErrors)r.GetInt64(3) };
                }
            });
        }

        /// <summary>
        /// The ids the service had made ready and that were not restored yet, into
        /// PendingCSReadyIDs.
        /// </summary>
        public bool ReadLastReadyItems()
        {
            PendingCSReadyIDs.Clear();
            return bRead("SELECT id FROM Ready", r => PendingCSReadyIDs.Add(unchecked((ulong)r.GetInt64(0))));
        }

        #endregion
    }
}
