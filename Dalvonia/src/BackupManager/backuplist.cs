/*
 * Keeps an in-memory queue of file paths waiting for backup and mirrors each addition and removal
 * into a SQLite-backed pending database through PendingDBManager. Entries live in two
 * dictionaries: ascending integer keys give queue order, and each path maps to its item. Paths
 * loaded from disk are stored with a null item until a fetch builds it. LoadFromDisk rebuilds both
 * dictionaries on a background thread. Consumers walk the queue with FetchFirst and FetchNext. The
 * instance lock guards the dictionaries and the static DBLock guards the database; every method
 * that holds both takes the instance lock first.
 */
using System;
using System.IO;
using System.Configuration;
using System.Data.SQLite;
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using System.Threading;
using GenieLog;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Every method that adds, removes or fetches entries runs under lock(this); GetCount alone
    /// reads without it.
    /// </summary>
    public class BackupList
    {
        /// <summary>
        /// Read only by the constructor to size both dictionaries; field initializers run before
        /// the constructor body, so the value here is the one used.
        /// </summary>
        public int InitialCapacity = 10000;
        /// <summary>
        /// Default limit, replaced in the constructor by the MaxBackuplistEntriesSize app setting
        /// when that setting exists.
        /// </summary>
        public int nMaxEntriesSize = 90000;
        public bool bBackupListLimitReached;

        /// <summary>
        /// Keys grow by one per new entry but are not contiguous, because removals leave gaps;
        /// sorting the keys gives queue order.
        /// </summary>
        Dictionary<int, string> m_dicIndexToItemPath;
        /// <summary>
        /// Path to item. A null value means the path was loaded from disk but its item
        /// has not been built yet; the fetch methods build it on first access.
        /// </summary>
        Dictionary<string, BackupItem> m_dicItemPathToInfo;
        /// <summary>
        /// Set to the smallest key by FetchFirst, advanced by FetchNext and reset to 0 by AddEntry
        /// when the list is empty.
        /// </summary>
        int m_nCurrentIndex = 0;

        /// <summary>
        /// The index key of the entry FetchNext looks at next.
        /// </summary>
        public int nCurrentIndex { get { return m_nCurrentIndex; } }
        /// <summary>
        /// Combined with the data folder in the constructor to give _pendingDBPath.
        /// </summary>
        private const string pendingDBname = "pending.db";

        ulong m_BackupSize = 0;
        /// <summary>
        /// Static, so every BackupList instance shares one lock over the pending database manager
        /// and its file.
        /// </summary>
        private static object DBLock = new object();

        /// <summary>
        /// Created lazily by the load thread or the first database add or remove; set back to null
        /// by Terminate and by a failed integrity check.
        /// </summary>
        private PendingDBManager _dbManager;

        private string _pendingDBPath = "";

        // event to abort db operations
        private ManualResetEvent _abortDBOperations = new ManualResetEvent(false);

        /// <summary>
        /// Starts signaled; vBulkRemove resets it for the length of a bulk removal, and AddEntry
        /// waits on it before taking the instance lock.
        /// </summary>
        public readonly ManualResetEvent eventWaitForBulkProcessing = new ManualResetEvent(true);
        /// <summary>
        /// Reads configuration and fixes the database path but opens nothing; the database is
        /// touched only when a load, add or remove runs.
        /// </summary>
        public BackupList()
        {
            if (ConfigurationManager.AppSettings["MaxBackuplistEntriesSize"] != null)
            {
                // A non-numeric setting makes Convert.ToInt32 throw out of the constructor.
                nMaxEntriesSize = Convert.ToInt32(ConfigurationManager.AppSettings["MaxBackuplistEntriesSize"].ToString());
            }
            m_dicIndexToItemPath = new Dictionary<int, string>(InitialCapacity);
            m_dicItemPathToInfo = new Dictionary<string, BackupItem>(InitialCapacity);
            m_nCurrentIndex = 0;

            // initialize DB location
            Settings o_setting = Settings.GetInstance();
            _pendingDBPath = Path.Combine(o_setting._DalvoniaPaths.DataFolderPath, pendingDBname);
        }

        /// <summary>
        /// Takes no lock; DeleteDumpData calls it while holding DBLock. The abort event is set
        /// before the null check, so even with no manager every later AddItemToDB and
        /// RemoveItemFromDB returns false.
        /// </summary>
        public void Terminate()
        {
            // tell the db manager to terminate active transactions            
            CoreStaticMembers.ologger.LogToFile("Terminating Pending DB connection");
            // notify all manager that we are terminating the applicatoin
            _abortDBOperations.Set();


            if (_dbManager == null)
            {
                return;
            }
            _dbManager._bTerminated = true;
            _dbManager.Abort();

            // disconnect db
            _dbManager.DisconnectDB();
            // With the field null, the next database add, remove or load builds a fresh manager;
            // adds and removes then still stop at the abort event.
            _dbManager = null;
            CoreStaticMembers.ologger.LogToFile("Pending DB connection terminated");
        }

        // commits pending transactions of the backuplist db to disk
        public bool DumpToDisk()
        {
            // take this lock to prevent race condition when deleting dump file. db will not be connected here until we release the lock.
            lock (DBLock)
            {
                // Runs under DBLock, so no insert or delete can interleave with the commit. With
                // no manager there is nothing to commit and the method still returns true.
                if (_dbManager != null)
                {
                    // commit any transactions
                    _dbManager.ForceCommitTransactions(false);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true as soon as the thread starts; the outcome of the load is only logged. The
        /// new thread is a foreground thread, so it keeps the process alive until the load ends.
        /// </summary>
        public bool LoadFromDisk()
        {
            Thread t = new Thread(LoadListThread);
            t.Start();
            return true;
        }

        /// <summary>
        /// Handler for the manager's ReadEvent. The indexer form overwrites an existing index or
        /// path instead of throwing on duplicates, and any exception is swallowed.
        /// </summary>
        public void OnReadEvent(string path, int index)
        {
            lock (this)
            {
                // save to the backup list
                try
                {
                    m_dicIndexToItemPath[index] = path;
                    // A null item marks the path as loaded but not built; the fetch methods and
                    // GetEntry build it as NotProcessed on first access.
                    m_dicItemPathToInfo[path] = null;

                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Holds the instance lock for the whole load, so adds, removes and fetches on other
        /// threads wait until the list is rebuilt.
        /// </summary>
        private void LoadListThread()
        {
            lock (this)
            {
                // Taken after the instance lock, the same order AddEntry, UpateEntryPath and
                // vRemoveFromList use when they reach AddItemToDB or RemoveItemFromDB.
                lock (DBLock)
                {
                    m_dicIndexToItemPath.Clear();
                    m_dicItemPathToInfo.Clear();
                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }

                    // verify db integrity before loading pending list
                    // we want to start with a brand new pending list if db is malformed
                    if (!_dbManager.VerifyDB())
                    {
                        _dbManager.Abort();
                        _dbManager.DisconnectDB();
                        _dbManager = null;

                        // Post-increment: the test passes for numTries 0 through 9, so there are
                        // at most 10 delete attempts, with no pause between them.
                        int numTries = 0;
                        // Stops after 10 attempts. A File.Delete failure is logged, as an exception
                        // thrown out of this thread would end the process.
                        while (File.Exists(_pendingDBPath) && numTries++ < 10)
                        {
                            try
                            {
                                File.Delete(_pendingDBPath);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogException("failed deleting pending DB", ex);
                            }
                        }

                        // Built whether or not the malformed file was removed.
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }


                    // Removing before adding keeps exactly one subscription when LoadFromDisk runs
                    // again with the same manager.
                    _dbManager.ReadEvent -= OnReadEvent;
                    // subscripe to read entry events in pendingDBmanager
                    _dbManager.ReadEvent += OnReadEvent;

                    // for logging only
                    DateTime start = DateTime.Now;
                    // load backup list from disk
                    if (!_dbManager.ReadFileInfo(out m_dicIndexToItemPath, out m_dicItemPathToInfo, this))
                    {
                        // The out arguments replace the dictionary fields themselves, so a failed
                        // read leaves the list empty instead of half loaded.
                        m_dicIndexToItemPath.Clear();
                        m_dicItemPathToInfo.Clear();
                    }

                    TimeSpan endSpan = DateTime.Now - start;

                    CoreStaticMembers.ologger.LogToFile("Time elapsed reading pending DB: " + endSpan.TotalSeconds);
                }
            }
        }

        /// <summary>
        /// Holding DBLock means no add, remove or commit can reopen the file while it is being
        /// deleted.
        /// </summary>
        public void DeleteDumpData()
        {
            int numTries;
            // take this lock to prevent race condition when deleting dump file. db will not be connected here until we release the lock.
            lock (DBLock)
            {
                // Terminate runs only when a manager exists, so with no manager the abort event
                // stays unset and later database writes still go through.
                if (_dbManager != null)
                {
                    // terminate db 
                    Terminate();
                }

                numTries = 0;
                // The do-while always makes one attempt. numTries grows only when File.Delete
                // throws, and each failure waits one second, so the loop ends after five failed
                // attempts or once the file is gone.
                do
                {
                    try
                    {
                        // delete db file from disk
                        File.Delete(_pendingDBPath);
                    }
                    catch (Exception ex)
                    {
                        // failed to delete pending DB
                        CoreStaticMembers.ologger.LogException("failed deleting pending DB", ex);
                        Thread.Sleep(1000);
                        numTries++;
                    }
                }
                while (File.Exists(_pendingDBPath) && numTries < 5);

            }

        }

        /// <summary>
        /// Paths are compared as written, and every index that holds the old path is given the
        /// new one while keeping its place in the queue. The item is rebuilt as NotProcessed only
        /// if the old path was already a key.
        /// </summary>
        public bool UpateEntryPath(string sNewFilePath, string sOldFilePath)
        {
            try
            {
                lock (this)
                {
                    int[] arrKeys;

                    // The keys are copied first because a Dictionary cannot be changed while its
                    // Keys collection is being enumerated.
                    arrKeys = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(arrKeys, 0);

                    //sort
                    Array.Sort(arrKeys);

                    List<int> lstItemsToDelete = new List<int>();

                    for (int i = 0; i < arrKeys.Length; ++i)
                    {
                        // The == comparison is ordinal and case-sensitive, so a path differing
                        // only in letter case is left as it is.
                        if (m_dicIndexToItemPath[arrKeys[i]] == sOldFilePath)
                        {
                            m_dicIndexToItemPath.Remove(arrKeys[i]);
                            m_dicIndexToItemPath.Add(arrKeys[i], sNewFilePath);
                        }
                    }

                    // If sNewFilePath is already a key, Add throws and the catch returns false,
                    // after the index entries have already been rewritten.
                    if (m_dicItemPathToInfo.ContainsKey(sOldFilePath))
                    {
                        m_dicItemPathToInfo.Remove(sOldFilePath);
                        m_dicItemPathToInfo.Add(sNewFilePath, new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(sNewFilePath)), BackupItemStatus.NotProcessed));
                    }

                    // The database calls return false on failure, and those results are ignored;
                    // the method still returns true.
                    RemoveItemFromDB(sOldFilePath);
                    AddItemToDB(sNewFilePath);

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false, without logging, if the abort event is set or any step throws, for
        /// example a failed connect or insert.
        /// </summary>
        private bool AddItemToDB(string path)
        {
            try
            {
                lock (DBLock)
                {
                    // WaitOne(0) only tests the event without blocking.
                    if (_abortDBOperations.WaitOne(0))
                    {
                        return false;
                    }
                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }

                    // Creates the database file on the first add after a delete or on a fresh
                    // install; ConnectDB and CheckInitWriters then run before every single insert.
                    if (!File.Exists(_pendingDBPath))
                    {
                        _dbManager.CreateDB();
                    }

                    _dbManager.ConnectDB();
                    _dbManager.CheckInitWriters();
                    _dbManager.InsertFile(path);
                }
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirrors AddItemToDB, except that a missing database file counts as success and no file
        /// is created.
        /// </summary>
        private bool RemoveItemFromDB(string path)
        {
            try
            {
                lock (DBLock)
                {
                    if (_abortDBOperations.WaitOne(0))
                    {
                        return false;
                    }
                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }

                    if (!File.Exists(_pendingDBPath))
                    {
                        // db is missing. no need to delete item.
                        return true;
                    }
                    _dbManager.ConnectDB();
                    _dbManager.CheckInitWriters();

                    _dbManager.DeleteFile(path);
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only for a path that was not yet a key. A repeated path returns false even
        /// when bForceNotProcessed resets its status.
        /// </summary>
        public bool AddEntry(FileSystemInfo fsi, bool bForceNotProcessed = false)
        {
            bool bToReturn = false;
            // Blocks while vBulkRemove runs. The wait happens before the lock is taken, so a
            // waiting add does not keep fetches out.
            eventWaitForBulkProcessing.WaitOne();
            lock (this)
            {
                string sKey = fsi.FullName;
                try
                {
                    // The path must match exactly as written, since Dictionary<string, …> uses the
                    // default case-sensitive string comparison.
                    if (!m_dicItemPathToInfo.ContainsKey(sKey))
                    {
                        int nIndex = 0;

                        if (m_dicIndexToItemPath.Keys.Count > 0)
                        {
                            int[] arrKeys = new int[m_dicIndexToItemPath.Keys.Count];
                            m_dicIndexToItemPath.Keys.CopyTo(arrKeys, 0);

                            //sort
                            Array.Sort(arrKeys);
                            // The new key is one past the largest key, not past the count. With
                            // keys {0, 1, 5} the new entry gets 6.
                            nIndex = arrKeys[arrKeys.GetUpperBound(0)] + 1;
                        }
                        else
                        {
                            // An empty list numbers its entries from 0 again, and FetchNext starts there.
                            m_nCurrentIndex = 0;
                        }
                        m_dicIndexToItemPath.Add(nIndex, sKey);
                        m_dicItemPathToInfo.Add(sKey, new BackupItem(fsi, BackupItemStatus.NotProcessed));

                        bToReturn = true;
                    }
                    else
                    {
                        // For an entry not yet built, the comparison uses a fresh FileInfo of the
                        // path as it now is on disk. A DirectoryInfo passed in fails the cast
                        // below and the catch returns false.
                        FileInfo fiInPending = (m_dicItemPathToInfo[sKey] == null) ? new FileInfo(sKey) : (FileInfo)m_dicItemPathToInfo[sKey].fsiFile;
                        FileInfo fiNew = (FileInfo)fsi;
                        // Equal time and size count as the same file. A changed file is only
                        // logged, and its stored item and status are kept.
                        if ((fiNew.LastWriteTime == fiInPending.LastWriteTime) && (fiNew.Length == fiInPending.Length))
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupList---Skipping AddEntry : Try to Add Same File Added to BackUpList " + sKey, LogActionStatus.StatusNote, LogActionType.Backup);
                            // Lets a caller queue an unchanged file for processing again without
                            // adding a second index for it.
                            if (bForceNotProcessed)
                            {
                                if (m_dicItemPathToInfo[sKey] == null)
                                {
                                    m_dicItemPathToInfo[sKey] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(sKey)), BackupItemStatus.NotProcessed);
                                }
                                else
                                {
                                    m_dicItemPathToInfo[sKey].enumFileStatus = BackupItemStatus.NotProcessed;
                                }
                            }
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupList---AddEntry : Try to Add Same File with Different MDate or Size  to BackUpList " + sKey, LogActionStatus.StatusNote, LogActionType.Backup);
                        }
                        bToReturn = false;
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---AddEntry Exc: " + ex.Message, LogActionStatus.StatusNote, LogActionType.Error); 
                    return false;
                }

                // add item to pending DB
                if (bToReturn)
                {
                    // Still under the instance lock, so the database sees additions in the same
                    // order as the index keys. The result is ignored: the entry stays in memory
                    // even if the insert fails.
                    AddItemToDB(fsi.FullName);
                }

            }

            if (bToReturn)
                return true;

            return false;
        }

        /// <summary>
        /// Only collects: each path whose start matches sDirectoryPath, ignoring case, is appended
        /// to DeletedFiles in queue order, and both dictionaries keep their entries.
        /// </summary>
        public void RemoveDirectoryListing(string sDirectoryPath, ref List<string> DeletedFiles)
        {
            lock (this)
            {
                try
                {
                    int[] arrKeys;

                    arrKeys = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(arrKeys, 0);

                    //sort
                    Array.Sort(arrKeys);

                    List<int> lstItemsToDelete = new List<int>();
                    List<string> lstfileToDelete = new List<string>();

                    for (int i = 0; i < arrKeys.Length; ++i)
                    {
                        // A plain prefix test: with sDirectoryPath "C:\Data", the path
                        // "C:\Database\x.txt" matches as well.
                        if (String.Compare(m_dicIndexToItemPath[arrKeys[i]], 0, sDirectoryPath, 0, sDirectoryPath.Length, true) == 0)
                        {
                            if (DeletedFiles != null)
                                DeletedFiles.Add(m_dicIndexToItemPath[arrKeys[i]]);
                        }
                    }

                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// vRemoveFromList takes the same lock again; Monitor locks are reentrant, so the nested
        /// lock does not block.
        /// </summary>
        public void RemoveEntry(FileSystemInfo fsi)
        {
            lock (this)
            {
                vRemoveFromList(fsi);
            }
        }

        /// <summary>
        /// Holds no lock across the whole batch: each removal locks on its own, so fetches can run
        /// between removals, while new adds stay blocked.
        /// </summary>
        public void vBulkRemove(List<string> lstFilesPaths)
        {
            CoreStaticMembers.ologger.LogToFile("BackupList :::  vBulkRemove.... BEGIN REMOVE FILES ", LogActionStatus.StatusNote, LogActionType.Backup);
            // From here on, AddEntry callers wait, so no new path can be appended while the batch
            // is being removed.
            eventWaitForBulkProcessing.Reset();
            try
            {
                foreach (string sfilePath in lstFilesPaths)
                {
                    vRemoveFromList(new FileInfo(sfilePath));
                }
            }
            finally
            {
                // In finally so the adders are released even if a path is invalid and new FileInfo
                // throws out of the loop.
                eventWaitForBulkProcessing.Set();
            }
            CoreStaticMembers.ologger.LogToFile("BackupList :::  vBulkRemove .... END REMOVE FILES ", LogActionStatus.StatusNote, LogActionType.Backup);
        }

        /// <summary>
        /// Removes every index holding the path, then the path key, then the database row. All
        /// exceptions are swallowed, so a caller cannot tell whether anything was removed.
        /// </summary>
        private void vRemoveFromList(FileSystemInfo fsi)
        {
            lock (this)
            {
                try
                {

                    CoreStaticMembers.ologger.LogToFile("BackupList--- BEGIN RemoveEntry for the file : " + fsi.FullName, LogActionStatus.StatusNote, LogActionType.Error);
                    int[] arrKeys;

                    // Copied to an array so that keys can be removed inside the loop without
                    // changing the collection being enumerated.
                    arrKeys = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(arrKeys, 0);

                    //sort
                    Array.Sort(arrKeys);
                    string sFilePath = fsi.FullName;

                    for (int i = 0; i < arrKeys.Length; ++i)
                    {
                        // The false argument makes the comparison case-sensitive, matching the
                        // dictionary key lookup below.
                        if (string.Compare(m_dicIndexToItemPath[arrKeys[i]], sFilePath, false) == 0)
                        {
                            m_dicIndexToItemPath.Remove(arrKeys[i]);
                        }
                    }

                    // Remove on a missing key just returns false, so a path that was never queued
                    // changes nothing here.
                    m_dicItemPathToInfo.Remove((fsi.FullName));

                }
                catch (Exception ex)
                {
                }
                finally
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- END RemoveEntry for the file : " + fsi.FullName, LogActionStatus.StatusNote, LogActionType.Error);
                    try
                    {
                        // Sits in finally, so the row is deleted even if the in-memory removal
                        // threw.
                        RemoveItemFromDB(fsi.FullName);
                    }
                    catch (Exception ex)
                    {
                    }

                }
            }

        }

        /// <summary>
        /// Changing a field on an item does not modify the dictionary, so the foreach can run
        /// without copying the keys.
        /// </summary>
        public void vUpdateListToNotProcessedState()
        {
            try
            {
                lock (this)
                {
                    foreach (KeyValuePair<string, BackupItem> itr in m_dicItemPathToInfo)
                    {
                        // Unbuilt entries are skipped; they are created as NotProcessed whenever a
                        // fetch builds them.
                        if (itr.Value != null)
                        {
                            itr.Value.enumFileStatus = BackupItemStatus.NotProcessed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupList---vUpdateListToNotProcessedState Exc: " + ex.Message, LogActionStatus.StatusNote, LogActionType.Error); 
            }
        }

        /// <summary>
        /// Counts distinct paths, including entries not yet built. It reads without the lock, so
        /// the value can be stale while other threads change the list.
        /// </summary>
        public int GetCount()
        {
                return m_dicItemPathToInfo.Count;
        }

        /// <summary>
        /// Returns null both for an empty list and for a first entry whose status is not
        /// NotProcessed, so a null result does not mean the list is empty.
        /// </summary>
        public BackupItem FetchFirst()
        {
            lock (this)
            {
                try
                {
                    // The test is on the path map while the keys come from the index map; the
                    // Length check below covers the case where the two differ.
                    if (m_dicItemPathToInfo.Count == 0)
                    {
                        return null;
                    }

                    int[] arrKeys;

                    arrKeys = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(arrKeys, 0);

                    //sort
                    Array.Sort(arrKeys);

                    if (arrKeys.Length > 0)
                    {
                        // GetLowerBound(0) is 0 for this array, so this is the smallest key. The
                        // cursor stays on that key, so a following FetchNext returns the same
                        // entry again. With keys {3, 4}, FetchFirst gives 3 and leaves the cursor
                        // at 3.
                        m_nCurrentIndex = arrKeys[arrKeys.GetLowerBound(0)];

                        string s = m_dicIndexToItemPath[m_nCurrentIndex];
                        if (m_dicItemPathToInfo[s] == null)
                        {
                            m_dicItemPathToInfo[s] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(s)), BackupItemStatus.NotProcessed);
                        }

                        // The entry is built even when null is returned, so after this call its
                        // path maps to a real item.
                        return (m_dicItemPathToInfo[s].enumFileStatus == BackupItemStatus.NotProcessed) ? m_dicItemPathToInfo[s] : null;
                    }
                    else
                        return null;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---FetchFirst Exc: " + ex.Message, LogActionStatus.StatusNote, LogActionType.Error);
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns items whatever their status, unlike FetchFirst and GetAt. A null result ends one
        /// pass and rewinds the cursor, so the call after it starts again from the smallest key.
        /// </summary>
        public BackupItem FetchNext()
        {
            lock (this)
            {
                try
                {
                    if (m_dicIndexToItemPath.Keys.Count > 0)
                    {
                        int[] arrKeys = new int[m_dicIndexToItemPath.Keys.Count];
                        m_dicIndexToItemPath.Keys.CopyTo(arrKeys, 0);
                        Array.Sort(arrKeys);
                        // The cursor is one past the largest key once that key has been returned.
                        // With keys {0, 1, 5} and cursor 6, 5 >= 5 holds, so the cursor goes back
                        // to 0 and null ends the pass.
                        if (m_nCurrentIndex - 1 >= arrKeys[arrKeys.GetUpperBound(0)])
                        {
                            m_nCurrentIndex = arrKeys[arrKeys.GetLowerBound(0)];
                            return null;
                        }
                    }

                    // An exact hit returns that key and moves the cursor to key + 1.
                    if (m_dicIndexToItemPath.ContainsKey(m_nCurrentIndex))
                    {
                        string s = m_dicIndexToItemPath[m_nCurrentIndex];
                        // The cursor moves before the item is built, so an exception in the build
                        // still skips this key on the next call.
                        m_nCurrentIndex += 1;
                        if (m_dicItemPathToInfo[s] == null)
                        {
                            m_dicItemPathToInfo[s] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(s)), BackupItemStatus.NotProcessed);
                        }
                        return m_dicItemPathToInfo[s];
                    }

                    int[] lstKeys = new int[m_dicIndexToItemPath.Keys.Count];

                    m_dicIndexToItemPath.Keys.CopyTo(lstKeys, 0);
                    //sort
                    Array.Sort(lstKeys);

                    // For a cursor that fell into a gap, the next larger key is used. With keys
                    // {0, 1, 5} and cursor 2, key 5 is returned and the cursor becomes 6.
                    for (int i = 0; i < lstKeys.Length; ++i)
                    {
                        if (m_nCurrentIndex < lstKeys[i])
                        {
                            // As above, the cursor moves past the key it returns.
                            m_nCurrentIndex = lstKeys[i] + 1;
                            string s = m_dicIndexToItemPath[lstKeys[i]];
                            if (m_dicItemPathToInfo[s] == null)
                            {
                                m_dicItemPathToInfo[s] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(s)), BackupItemStatus.NotProcessed);
                            }
                            return m_dicItemPathToInfo[s];
                        }
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---FetchNext Exc: " + ex.Message, LogActionStatus.StatusNote, LogActionType.Error); 
                    return null;
                }
            }
        }

        /// <summary>
        /// Does not move the cursor, and returns null for an entry whose status is not NotProcessed
        /// as well as for a missing key.
        /// </summary>
        public BackupItem GetAt(int n)
        {
            lock (this)
            {
                try
                {
                    // n is an index key (as nCurrentIndex); a gap left by a removal gives null.
                    if (!m_dicIndexToItemPath.ContainsKey(n))
                    {
                        return null;
                    }

                    // Reentrant, as the outer lock is already held.
                    lock (this)
                    {
                        string s = m_dicIndexToItemPath[n];
                        if (m_dicItemPathToInfo[s] == null)
                        {
                            m_dicItemPathToInfo[s] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(s)), BackupItemStatus.NotProcessed);
                        }
                        // The entry is built even when null is returned, as in FetchFirst.
                        return (m_dicItemPathToInfo[s].enumFileStatus == BackupItemStatus.NotProcessed) ? m_dicItemPathToInfo[s] : null;
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---GetAt Exc: " + ex.Message, LogActionStatus.StatusNote, LogActionType.Error); 
                    return null;
                }
            }

        }

        /// <summary>
        /// A path that is not a key makes the indexer throw KeyNotFoundException, which is logged
        /// and turned into null. Any status is returned.
        /// </summary>
        public BackupItem GetEntry(string sFilePath)
        {
            lock (this)
            {
                try
                {
                    // Builds the item the first time it is asked for, the same way as the fetch
                    // methods.
                    if (m_dicItemPathToInfo[sFilePath] == null)
                    {
                        m_dicItemPathToInfo[sFilePath] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath((sFilePath))), BackupItemStatus.NotProcessed);
                    }
                    return m_dicItemPathToInfo[sFilePath];
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---GetEntry Exc: " + ex.Message, LogActionStatus.StatusNote, LogActionType.Error);
                    return null;
                }
            }
        }

        /// <summary>
        /// A snapshot array of paths that later changes to the list do not affect. Its order is the
        /// dictionary's enumeration order, not queue order.
        /// </summary>
        public string[] lstGetCopyOfList()
        {
            string[] lstToReturn;

            int i;
            // The instance lock, which the methods that add, remove or load entries take.
            lock (this)
            {
                lstToReturn = new string[m_dicItemPathToInfo.Keys.Count];
                i = 0;
                foreach (KeyValuePair<string, BackupItem> p in m_dicItemPathToInfo)
                {
                    // Unbuilt entries are mapped through GetWindowsPhysicalPath for the copy
                    // without building their items, so the map keeps its null markers.
                    lstToReturn[i] = (p.Value == null) ? new FileInfo(PathHelper.GetWindowsPhysicalPath(p.Key)).FullName : p.Value.fsiFile.FullName;
                    ++i;
                }
            }

            return lstToReturn;
        }
    }

    /// <summary>
    /// Pairs a file with its processing status. Both fields are public and mutable, and BackupList
    /// changes the status in place on the same object that callers hold.
    /// </summary>
    public class BackupItem
    {
        public BackupItem(FileSystemInfo fsiFile, BackupItemStatus enumFileStatus)
        {
            this.fsiFile = fsiFile;
            this.enumFileStatus = enumFileStatus;
        }
        /// <summary>
        /// Can hold any FileSystemInfo, but AddEntry casts it to FileInfo when a path is added a
        /// second time.
        /// </summary>
        public FileSystemInfo fsiFile;
        public BackupItemStatus enumFileStatus;
    }

}
