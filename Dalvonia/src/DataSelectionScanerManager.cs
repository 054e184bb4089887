/*
 * Scans the user's data categories on background threads and reports each category's completion or
 * failure through events. The constructor loads the user filter rules and routes the shared
 * Scanner's completion and progress events to handlers that re-raise them from this class. Start
 * launches the DoScan methods. Each one gets its category's path set from DalvoniaDataManager or
 * from a caller-supplied list, and hands it to SearchDataDirectory, which walks every path through
 * the scanner with the settings' hidden-file, non-local-drive and global rules. _counter is raised
 * before threads start and lowered once per finished or failed scan, and Stop sets it to zero.
 * UpdateFilters and UpdateAutoExclude each add their own rules to one global list, tracking them
 * separately so each reload replaces only its own rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Xml;

namespace Dalvonia
{
    /// <summary>
    /// Runs one background thread per data category and counts running scans in _counter, which
    /// the threads change with Interlocked.
    /// </summary>
    public class DataSelectionScanerManager
    {
        /// <summary>
        /// The one Scanner used by every category thread, so all scans share its state and its
        /// cached DB records.
        /// </summary>
        Scanner dataSelectionScaner;

        /// <summary>
        /// One field per category. Starting the same category again overwrites the field with the
        /// new thread, so Stop can only abort the most recent thread for that category.
        /// </summary>
        Thread othreadDesktop;
        Thread othreadPhotos;
        Thread othreadMusic;
        Thread othreadVideos;
        Thread othreadFinancial;
        Thread othreadOffice;
        Thread othreadBooks;
        Thread othreadBookmarks;
        Thread othreadDocuments;
        Thread othreadMail;
        Thread othreadFilesFolders;
        Thread othreadColdStorage;

        /// <summary>
        /// Number of scans started but not yet finished. Start adds to it before any thread runs,
        /// and each scan lowers it once in SearchDataDirectory or in a null-list branch.
        /// </summary>
        private int _counter = 0;

        /// <summary>
        /// These events are raised on the scan threads, not on the caller's thread, and they are
        /// invoked without a null check, so a handler must be attached before a scan starts.
        /// </summary>
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event SharedEvents.ActionErrorDelegate _actionError;
        public event SharedEvents.ActionProgressDelegate _actionProgress;

        /// <summary>
        /// Supplies the XML rule file paths, the hidden-file and non-local-drive flags and the
        /// block-level extensions read below.
        /// </summary>
        private Settings _settingsObj = Settings.GetInstance();
        /// <summary>
        /// The combined rule list handed to every ScanOptions in SearchDataDirectory. It holds
        /// filter and auto-exclude rules side by side. Entries added from outside are in neither
        /// tracking list, so no reload removes them.
        /// </summary>
        public List<Scanner.GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<Scanner.GlobalRuleObj>();
        // The rules each reload put into _autoExcludeAndFiltersPaths, taken out again by the next reload.
        private List<Scanner.GlobalRuleObj> _lstAutoExcludeRules = new List<Scanner.GlobalRuleObj>();
        /// <summary>
        /// The rules the last UpdateFilters call added, matched with List.Contains and removed from
        /// the combined list at the next call.
        /// </summary>
        private List<Scanner.GlobalRuleObj> _lstFilterRules = new List<Scanner.GlobalRuleObj>();
        private Dictionary<string, long> _SizeFilter = new Dictionary<string, long>();
        /// <summary>
        /// Source of the fixed path sets for each standard category.
        /// </summary>
        private DalvoniaDataManager _dalvoniaDataMan = new DalvoniaDataManager();

        /// <summary>
        /// UpdateFilters runs before the scanner exists, so filter rules are in place before any
        /// scan. Auto-exclude rules are not loaded here and need a separate UpdateAutoExclude call.
        /// isSSColdStorage goes into a static on Scanner, so the most recently constructed manager
        /// sets it for every scanner.
        /// </summary>
        public DataSelectionScanerManager(bool isSSColdStorage)
        {
            UpdateFilters();
            dataSelectionScaner = new Scanner();
            // Extensions the settings force to block-level handling, copied once here. Later
            // settings changes are not seen unless a new manager is built.
            dataSelectionScaner.BLExts = this._settingsObj.GetForcedBlockLevelExts();
            Scanner.IsSSColdStorage = isSSColdStorage;

            // With a versioning manager present, the scanner shares its cached record dictionary.
            // Without one, the scanner keeps whatever it had until ForceSetDB attaches it.
            if (CoreStaticMembers.oVersioningManager != null)
            {
                dataSelectionScaner.m_dicCachedDBRecords = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords;
            }

            // Error events from the scanner go to a handler with an empty body. This class's own
            // error event comes only from SearchDataDirectory.
            dataSelectionScaner._actionError += new SharedEvents.ActionErrorDelegate(dataSelectionScaner__actionError);
            dataSelectionScaner._actionComplete += new SharedEvents.ActionCompeleteDelegate(dataSelectionScaner__actionComplete);
            dataSelectionScaner._actionProgress += new SharedEvents.ActionProgressDelegate(dataSelectionScaner__actionProgress);
        }

        /// <summary>
        /// True only at exactly zero. Because Stop writes zero before aborting, this reports true
        /// right after Stop even while aborted threads are still unwinding.
        /// </summary>
        public bool IsAllScanersCompleted()
        {
            if (_counter == 0)
                return true;

            return false;
        }

        // stop all threads
        public void Stop()
        {
            // The counter is zeroed before the aborts. An aborted scan's catch in
            // SearchDataDirectory sees ThreadAbortException and skips its own decrement, so the
            // aborts do not lower the count again.
            Interlocked.Exchange(ref _counter, 0);
            // Each null check skips a category whose thread was never created. A thread that has
            // already finished is still non-null here.
            if (othreadDesktop != null)
                othreadDesktop.Abort();
            if (othreadPhotos != null)
                othreadPhotos.Abort();
            if (othreadMusic != null)
                othreadMusic.Abort();
            if (othreadVideos != null)
                othreadVideos.Abort();
            if (othreadFinancial != null)
                othreadFinancial.Abort();
            if (othreadOffice != null)
                othreadOffice.Abort();
            if (othreadBooks != null)
                othreadBooks.Abort();
            if (othreadBookmarks != null)
                othreadBookmarks.Abort();
            if (othreadDocuments != null)
                othreadDocuments.Abort();
            if (othreadMail != null)
                othreadMail.Abort();
            if (othreadFilesFolders != null)
                othreadFilesFolders.Abort();
            if (othreadColdStorage != null)
                othreadColdStorage.Abort();
        }

        // stop only for datatype param
        public void Stop(DataSelectionType DataType)
        {
            Interlocked.Exchange(ref _counter, 0);
            // Each condition also tests the category, so at most one of these aborts runs for a
            // given DataType.
            if (othreadDesktop != null && DataType == DataSelectionType.Desktop)
                othreadDesktop.Abort();
            if (othreadPhotos != null && DataType == DataSelectionType.Photos)
                othreadPhotos.Abort();
            if (othreadMusic != null && DataType == DataSelectionType.Music)
                othreadMusic.Abort();
            if (othreadVideos != null && DataType == DataSelectionType.Videos)
                othreadVideos.Abort();
            if (othreadFinancial != null && DataType == DataSelectionType.Financial)
                othreadFinancial.Abort();
            if (othreadOffice != null && DataType == DataSelectionType.Office)
                othreadOffice.Abort();
            if (othreadBooks != null && DataType == DataSelectionType.Books)
                othreadBooks.Abort();
            if (othreadBookmarks != null && DataType == DataSelectionType.Bookmarks)
                othreadBookmarks.Abort();
            if (othreadDocuments != null && DataType == DataSelectionType.Documents)
                othreadDocuments.Abort();
            if (othreadMail != null && DataType == DataSelectionType.Mail)
                othreadMail.Abort();
            if (othreadFilesFolders != null && DataType == DataSelectionType.FilesFolders)
                othreadFilesFolders.Abort();
            if (othreadColdStorage != null && DataType == DataSelectionType.ColdStorage)
                othreadColdStorage.Abort();
        }

        /// <summary>
        /// Re-reads the versioning manager's cached records after construction, for when that
        /// manager did not exist yet or has replaced its dictionary. With no manager it leaves the
        /// scanner's current records as they are.
        /// </summary>
        public void ForceSetDB()
        {
            if (CoreStaticMembers.oVersioningManager != null)
            {
                dataSelectionScaner.m_dicCachedDBRecords = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords;
            }
        }

        // start all scanners
        public void Start()
        {
            // The shared file list is reset before the ten category threads are launched, and the
            // ten are counted. This overload does not start files/folders or cold-storage scans.
            Scanner.InitFilesList();
            // Raised before any thread starts, so a fast thread's decrement cannot reach the
            // counter first and make IsAllScanersCompleted read zero while others are still
            // queued.
            Interlocked.Add(ref _counter, 10);

            // One empty dictionary is shared by all ten threads. The category DoScan methods never
            // read their argument.
            Dictionary<string, string> _params = new Dictionary<string, string>();
            #region Thread Starts
            othreadDesktop = new Thread(new ParameterizedThreadStart(this.DoScanDesktop));
            othreadDesktop.Start(_params);
            othreadPhotos = new Thread(new ParameterizedThreadStart(this.DoScanPhotos));
            othreadPhotos.Start(_params);
            othreadMusic = new Thread(new ParameterizedThreadStart(this.DoScanMusic));
            othreadMusic.Start(_params);
            othreadVideos = new Thread(new ParameterizedThreadStart(this.DoScanVideos));
            othreadVideos.Start(_params);
            othreadFinancial = new Thread(new ParameterizedThreadStart(this.DoScanFinancial));
            othreadFinancial.Start(_params);
            othreadOffice = new Thread(new ParameterizedThreadStart(this.DoScanOffice));
            othreadOffice.Start(_params);
            othreadBooks = new Thread(new ParameterizedThreadStart(this.DoScanBooks));
            othreadBooks.Start(_params);
            othreadBookmarks = new Thread(new ParameterizedThreadStart(this.DoScanBookmarks));
            othreadBookmarks.Start(_params);
            othreadDocuments = new Thread(new ParameterizedThreadStart(this.DoScanDocuments));
            othreadDocuments.Start(_params);
            othreadMail = new Thread(new ParameterizedThreadStart(this.DoScanMail));
            othreadMail.Start(_params);
            #endregion
        }

        // start scanner for datatype
        public void Start(DataSelectionType DataType, List<string> FilesFoldersList = null)
        {
            // Incremented before the thread starts, for the same reason as the bulk Start. A
            // single scan adds one, which SearchDataDirectory or the null-list branch removes.
            Interlocked.Increment(ref _counter);
            // Values are objects so a list can travel to the thread. Only files/folders and cold
            // storage add an entry, each under its own key.
            Dictionary<string, object> _params = new Dictionary<string, object>();

            #region Thread Starts
            switch (DataType)
            {
                case DataSelectionType.Desktop:
                    othreadDesktop = new Thread(new ParameterizedThreadStart(this.DoScanDesktop));
                    othreadDesktop.Start(_params);
                    break;
                case DataSelectionType.Photos:
                    othreadPhotos = new Thread(new ParameterizedThreadStart(this.DoScanPhotos));
                    othreadPhotos.Start(_params);
                    break;
                case DataSelectionType.Music:
                    othreadMusic = new Thread(new ParameterizedThreadStart(this.DoScanMusic));
                    othreadMusic.Start(_params);
                    break;
                case DataSelectionType.Videos:
                    othreadVideos = new Thread(new ParameterizedThreadStart(this.DoScanVideos));
                    othreadVideos.Start(_params);
                    break;
                case DataSelectionType.Financial:
                    othreadFinancial = new Thread(new ParameterizedThreadStart(this.DoScanFinancial));
                    othreadFinancial.Start(_params);
                    break;
                case DataSelectionType.Office:
                    othreadOffice = new Thread(new ParameterizedThreadStart(this.DoScanOffice));
                    othreadOffice.Start(_params);
                    break;
                case DataSelectionType.Books:
                    othreadBooks = new Thread(new ParameterizedThreadStart(this.DoScanBooks));
                    othreadBooks.Start(_params);
                    break;
                case DataSelectionType.Bookmarks:
                    othreadBookmarks = new Thread(new ParameterizedThreadStart(this.DoScanBookmarks));
                    othreadBookmarks.Start(_params);
                    break;
                case DataSelectionType.Documents:
                    othreadDocuments = new Thread(new ParameterizedThreadStart(this.DoScanDocuments));
                    othreadDocuments.Start(_params);
                    break;
                case DataSelectionType.Mail:
                    othreadMail = new Thread(new ParameterizedThreadStart(this.DoScanMail));
                    othreadMail.Start(_params);
                    break;
                case DataSelectionType.FilesFolders:
                    othreadFilesFolders = new Thread(new ParameterizedThreadStart(this.DoScanFilesFolders));
                    // DoScanFilesFolders looks up this exact key. A null FilesFoldersList is
                    // stored as null and takes that method's immediate-completion branch.
                    _params.Add("FilesFoldersList", FilesFoldersList);
                    othreadFilesFolders.Start(_params);
                    break;
                case DataSelectionType.ColdStorage:
                    othreadColdStorage = new Thread(new ParameterizedThreadStart(this.DoScanColdStorage));
                    // Cold storage takes its paths from the same FilesFoldersList argument, under
                    // the key DoScanColdStorage reads.
                    _params.Add("ColdStorageList", FilesFoldersList);
                    othreadColdStorage.Start(_params);
                    break;
                default:
                    break;
            }
            #endregion
        }

        #region Methods

        /// <summary>
        /// Every fixed-category method has the same shape: fetch the category's path set, then scan
        /// it with fresh size totals. The counter and the events are handled inside
        /// SearchDataDirectory. This catch only logs, so an exception from GetDataObject raises no
        /// event for the category.
        /// </summary>
        private void DoScanDesktop(object _param)
        {
            try
            {
                // Byte totals the scanner adds to by reference as it goes. They start at zero for
                // each category run.
                long _size = 0;
                long _realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDObj;

                // A null list from here reaches SearchDataDirectory, which turns it into an error
                // event for Desktop.
                _zDObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Desktop, null);
                // Search Desktop
                SearchDataDirectory(_zDObj, DataSelectionType.Desktop, ref _size, ref _realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        private void DoScanPhotos(object _param)
        {
            try
            {
                long _size = 0;
                long _realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDObj;

                // Photos maps to DalvoniaData.Photo.
                _zDObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Photo, null);
                // Search Photos
                SearchDataDirectory(_zDObj, DataSelectionType.Photos, ref _size, ref _realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        private void DoScanMusic(object _param)
        {
            try
            {
                long _size = 0;
                long _realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDObj;

                // Music maps to DalvoniaData.Music.
                _zDObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Music, null);
                // Search Music
                SearchDataDirectory(_zDObj, DataSelectionType.Music, ref _size, ref _realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        private void DoScanVideos(object _param)
        {
            try
            {
                long _size = 0;
                long _realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDObj;

                // Videos maps to DalvoniaData.Videos.
                _zDObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Videos, null);
                // Search Videos
                SearchDataDirectory(_zDObj, DataSelectionType.Videos, ref _size, ref _realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        private void DoScanFinancial(object _param)
        {
            try
            {
                long _size = 0;
                long _realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDObj;

                // Financial maps to DalvoniaData.Financial.
                _zDObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Financial, null);
                // Search Financial Data
                SearchDataDirectory(_zDObj, DataSelectionType.Financial, ref _size, ref _realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        private void DoScanOffice(object _param)
        {
            try
            {
                long _size = 0;
                long _realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDObj;

                // Office maps to DalvoniaData.Office.
                _zDObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Office, null);
                // Search Office Files
                SearchDataDirectory(_zDObj, DataSelectionType.Office, ref _size, ref _realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        private void DoScanBooks(object _param)
        {
            try
            {
                long _size = 0;
                long _realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDObj;

                // Books maps to DalvoniaData.OfflineBook.
                _zDObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.OfflineBook, null);
                // Search Books
                SearchDataDirectory(_zDObj, DataSelectionType.Books, ref _size, ref _realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        private void DoScanBookmarks(object _param)
        {
            try
            {
                long _size = 0;
                long _realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDObj;

                // Bookmarks maps to DalvoniaData.Bookmark.
                _zDObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Bookmark, null);
                // Search Bookmarks
                SearchDataDirectory(_zDObj, DataSelectionType.Bookmarks, ref _size, ref _realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        private void DoScanDocuments(object _param)
        {
            try
            {
                long _size = 0;
                long _realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDObj;

                // Documents maps to DalvoniaData.Document.
                _zDObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Document, null);
                // Search Document
                SearchDataDirectory(_zDObj, DataSelectionType.Documents, ref _size, ref _realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        private void DoScanMail(object _param)
        {
            try
            {
                long _size = 0;
                long _realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDObj;

                // Mail maps to DalvoniaData.Mail.
                _zDObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Mail, null);
                // Search Mail
                SearchDataDirectory(_zDObj, DataSelectionType.Mail, ref _size, ref _realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Builds one data object from the caller's explicit paths instead of a stored category
        /// set. Each path is typed as a file or directory from its attributes on disk, and every
        /// path includes subfolders.
        /// </summary>
        private void DoScanFilesFolders(object _param)
        {
            try
            {
                List<string> _filesFoldersList = new List<string>();
                long _size = 0;
                long _realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDObj = new List<DalvoniaDataManager.ZDataObj>();
                // Expects the Dictionary<string, object> built by Start(DataType, ...). A missing
                // key or a different dictionary type throws, and the exception is only logged by
                // the catch below.
                Dictionary<string, object> dic = (Dictionary<string, object>)_param;
                DalvoniaDataManager.ZDataObj z = new DalvoniaDataManager.ZDataObj();
                List<DalvoniaDataManager.ZDataObj.ZPath> paths = new List<DalvoniaDataManager.ZDataObj.ZPath>();

                if (dic["FilesFoldersList"] != null)
                {
                    foreach (string s in (List<string>)dic["FilesFoldersList"])
                    {
                        DalvoniaDataManager.ZDataObj.ZPath p = new DalvoniaDataManager.ZDataObj.ZPath();

                        p.stPath = s;
                        
                        FileAttributes atts = new FileAttributes();
                        // A path whose attributes cannot be read, such as a missing file or a
                        // denied folder, is skipped without logging and never reaches the scanner.
                        try
                        {
                           atts = File.GetAttributes(s);
                        }
                        catch { continue; }

                        // Tests the Directory flag. For example, a folder path becomes DIRECTORY
                        // and a document file becomes File, which SearchDataDirectory sends to
                        // CheckFileInclusion.
                        if ((atts & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            p.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.DIRECTORY;
                        }
                        else
                        {
                            DirectoryInfo ds = new DirectoryInfo(s);
                            p.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.File;
                        }

                        // Every explicit path is searched to full depth, because
                        // SearchDataDirectory copies this flag into the scan options per path.
                        p.bIncludeSub = true;
                        paths.Add(p);
                    }

                    // All accepted paths go into a single data object whose Mask is not set here,
                    // so SearchDataDirectory uses whatever Mask a new ZDataObj carries.
                    z.DataPaths = paths;
                    _zDObj.Add(z);
                    // If every path was skipped, the list is empty, the path loop does nothing and
                    // the category completes with Success.
                    SearchDataDirectory(_zDObj, DataSelectionType.FilesFolders, ref _size, ref _realSize);
                }
                else
                {
                    // A null list completes at once with Success, so callers still get a
                    // completion event for this type and the counter stays balanced with the
                    // increment in Start.
                    Interlocked.Decrement(ref _counter);
                    Dictionary<string, string> diparam = new Dictionary<string, string>();
                    diparam["DataType"] = DataSelectionType.FilesFolders.ToString();
                    _actionComplete(DalvoniaErrorCodes.Success, diparam);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Same path building as files and folders, reading the ColdStorageList key and reporting
        /// as ColdStorage.
        /// </summary>
        private void DoScanColdStorage(object _param)
        {
            try
            {
                List<string> _filesFoldersList = new List<string>();
                long _size = 0;
                long _realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDObj = new List<DalvoniaDataManager.ZDataObj>();
                Dictionary<string, object> dic = (Dictionary<string, object>)_param;
                DalvoniaDataManager.ZDataObj z = new DalvoniaDataManager.ZDataObj();
                List<DalvoniaDataManager.ZDataObj.ZPath> paths = new List<DalvoniaDataManager.ZDataObj.ZPath>();

                // A present key with a null value takes the early completion below. An absent key
                // throws instead and is only logged.
                if (dic["ColdStorageList"] != null)
                {
                    foreach (string s in (List<string>)dic["ColdStorageList"])
                    {
                        DalvoniaDataManager.ZDataObj.ZPath p = new DalvoniaDataManager.ZDataObj.ZPath();

                        p.stPath = s;

                        FileAttributes atts = new FileAttributes();
                        try
                        {
                            atts = File.GetAttributes(s);
                        }
                        catch { continue; }
                        
                        if ((atts & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            p.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.DIRECTORY;
                        }
                        else
                        {
                            DirectoryInfo ds = new DirectoryInfo(s);
                            p.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.File;
                        }
                        
                        p.bIncludeSub = true;
                        paths.Add(p);
                    }

                    z.DataPaths = paths;
                    _zDObj.Add(z);
                    // Results and events carry the ColdStorage type name, so subscribers can tell
                    // this run apart from a files/folders run.
                    SearchDataDirectory(_zDObj, DataSelectionType.ColdStorage, ref _size, ref _realSize);
                }
                else
                {
                    // Same early completion as for files and folders: a null cold-storage list
                    // still decrements the counter and reports Success for ColdStorage.
                    Interlocked.Decrement(ref _counter);
                    Dictionary<string, string> diparam = new Dictionary<string, string>();
                    diparam["DataType"] = DataSelectionType.ColdStorage.ToString();
                    _actionComplete(DalvoniaErrorCodes.Success, diparam);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        private void dataSelectionScaner__actionProgress(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            // The incoming error code is dropped and progress is always re-raised as Success. This
            // throws if no one has subscribed to _actionProgress.
            this._actionProgress(DalvoniaErrorCodes.Success, param);
        }

        private void dataSelectionScaner__actionComplete(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            // Completion is always reported as Success, whatever code the scanner passed.
            this._actionComplete(DalvoniaErrorCodes.Success, param);
        }

        /// <summary>
        /// Scanner errors stop here and are not forwarded to this class's subscribers.
        /// </summary>
        private void dataSelectionScaner__actionError(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
        }

        /// <summary>
        /// Runs every path of every data object through the shared scanner and adds to size and
        /// realSize across all of them. Each call ends in exactly one completion or one error event
        /// for DataType, except when the thread is aborted.
        /// </summary>
        private void SearchDataDirectory(List<DalvoniaDataManager.ZDataObj> zDataobjs, DataSelectionType DataType, ref long size, ref long realSize)
        {
            bool bCounted = false;
            try
            {
                // Throwing here is caught below, which ends the count and raises the error event
                // for this type.
                if (zDataobjs == null)
                    throw new Exception("zDataObjs is null");

                foreach (DalvoniaDataManager.ZDataObj obj in zDataobjs)
                {
                    // A null entry is logged and skipped. The other objects are still scanned and
                    // the category can still complete with Success.
                    if (obj == null)
                    {
                        CoreStaticMembers.ologger.LogError("A data object was null for type: " + DataType.ToString());
                        continue;
                    }
                    Scanner.ScanOptions scanOption = new Scanner.ScanOptions();
                    // An INCLUDE mask goes in as the first argument of CreateFileFilters. Any
                    // other mask type goes in as the second.
                    if (obj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.INCLUDE)
                        scanOption.CreateFileFilters(obj.Mask.stMask, null);
                    else
                        scanOption.CreateFileFilters(null, obj.Mask.stMask);

                    // Hidden files are skipped unless the configuration allows them. Non-local
                    // drives are allowed only when the online settings say so.
                    scanOption.m_bSkipHidden = !_settingsObj._Configurations.AllowHiddenFiles;
                    scanOption.m_bAllowNonLocalDrives = _settingsObj._OnlineSettings.AllowNonLocalDrivesBackup;
                    // Filter and auto-exclude rules both apply to every data object. The list is
                    // read as it stands at this moment.
                    scanOption.AddGlobalRules(this._autoExcludeAndFiltersPaths);
                    // The error and first-chance counters reset for each data object and are
                    // shared by reference across that object's paths.
                    int _errorsCounter = 0;

                    int _firstChances = 0;

                    foreach (DalvoniaDataManager.ZDataObj.ZPath path in obj.DataPaths)
                    {
                        // Only File paths get the single-file check. Any other path type is
                        // treated as a directory.
                        if (path.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.File)
                        {
                            dataSelectionScaner.CheckFileInclusion(DataType, path.stPath, ref size, ref realSize, ref _errorsCounter, ref _firstChances, scanOption);
                        }
                        else
                        {
                            DirectoryInfo _directory = new DirectoryInfo(path.stPath);
                            // One ScanOptions serves all of an object's paths, so the subfolder
                            // flag is set for each path. Without this, the previous path's setting
                            // would carry over.
                            scanOption.m_bIncludeSub = path.bIncludeSub;
                            dataSelectionScaner.SearchDirectory(DataType, _directory, ref size, ref realSize, ref _errorsCounter, ref _firstChances, scanOption, 0, false);
                        }
                    }
                }
                // The counter is decremented only after every path has been searched. If any
                // exception is thrown above, the catch below decrements it instead and raises the
                // error event in place of the completion event.
                Interlocked.Decrement(ref _counter);
                // Marks the decrement as done, so if a completion handler throws, the catch below
                // does not decrement again or raise an error as well.
                bCounted = true;

                Dictionary<string, string> param = new Dictionary<string, string>();
                param["DataType"] = DataType.ToString();
                this._actionComplete(DalvoniaErrorCodes.Success, param);
            }
            catch (Exception ex)
            {
                // Every exception is logged, including the abort raised by Stop.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception while scanning data: " + DataType.ToString());
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                // An abort comes from Stop, which has already reset the counter.
                if (!bCounted && !(ex is ThreadAbortException))
                {
                    Interlocked.Decrement(ref _counter);
                    Dictionary<string, string> param = new Dictionary<string, string>();
                    param["DataType"] = DataType.ToString();
                    this._actionError(DalvoniaErrorCodes.InternalException, param);
                }
            }
        }

        /// <summary>
        /// Removes the auto-exclude rules added last time, then rebuilds them only when
        /// auto-exclude is enabled, so disabling it leaves no auto-exclude rules. Sources are the
        /// main XML file, an optional extra XML file, the hybrid backup folder and the cache
        /// folder. There is no catch here: a missing main file makes Load throw to the caller after
        /// the old rules are already gone.
        /// </summary>
        public void UpdateAutoExclude()
        {
            // The old rules must be removed before the tracking list is cleared, or they could no
            // longer be found in the combined list.
            this._autoExcludeAndFiltersPaths.RemoveAll(_lstAutoExcludeRules.Contains);
            _lstAutoExcludeRules.Clear();
            #region Skipped
            if (_settingsObj._Configurations.EnableAutoExclude)
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, DTDs and external entities referenced by the file are not
                // fetched.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(_settingsObj._DalvoniaPaths.AutoExcludeXMLPath);


                // Reads Item elements under a root Data element, each with path, type, includeSub
                // and an optional mask attribute.
                XmlNodeList itemList = xmlDoc.SelectNodes("Data/Item");
                foreach (XmlNode item in itemList)
                {
                    Scanner.GlobalRuleObj _rule = new Scanner.GlobalRuleObj();
                    // A missing path attribute throws. An empty one skips the item.
                    String _path = item.Attributes["path"].Value.ToString();
                    if (string.IsNullOrEmpty(_path))
                        continue;
                    _rule.Path = _path;
                    // Only type "1" honours includeSub. For example, type="1" with includeSub="1"
                    // excludes a folder and its subfolders, while any other type gets
                    // IncludeSubDir false.
                    if (item.Attributes["type"].Value.ToString() == "1")
                        _rule.IncludeSubDir = Convert.ToInt32(item.Attributes["includeSub"].Value.ToString()) == 1 ? true : false;
                    else
                        _rule.IncludeSubDir = false;
                    // Type 0 makes a FILE rule and any other number makes a DIRECTORY rule. So
                    // type="2" becomes a DIRECTORY rule without subfolders, since the line above
                    // gave it false.
                    _rule.RuleType = Convert.ToInt32(item.Attributes["type"].Value.ToString()) == 0 ? Scanner.ExcludeRule.FILE : Scanner.ExcludeRule.DIRECTORY;

                    try
                    {
                        // The mask is applied as a plain mask, not a regex. If UpdateMask throws,
                        // the rule is still added, just without a mask.
                        if (item.Attributes["mask"] != null  && !string.IsNullOrEmpty(item.Attributes["mask"].Value.ToString()))
                            _rule.UpdateMask(item.Attributes["mask"].Value.ToString(), false);
                    }
                    catch
                    {
                    }

                    // Added to both lists so the next reload can find and remove exactly these
                    // rules.
                    this._autoExcludeAndFiltersPaths.Add(_rule);
                    _lstAutoExcludeRules.Add(_rule);
                }

                // The second file is optional and has the same format. Its rules are appended
                // after the main file's.
                if (System.IO.File.Exists(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
                {
                    // Load replaces the previous document's content, so the same XmlDocument can
                    // be reused.
                    xmlDoc.Load(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);


                    XmlNodeList itemListEx = xmlDoc.SelectNodes("Data/Item");
                    foreach (XmlNode item in itemListEx)
                    {
                        Scanner.GlobalRuleObj _rule = new Scanner.GlobalRuleObj();
                        String _path = item.Attributes["path"].Value.ToString();
                        if (string.IsNullOrEmpty(_path))
                            continue;
                        _rule.Path = _path;
                        if (item.Attributes["type"].Value.ToString() == "1")
                            _rule.IncludeSubDir = Convert.ToInt32(item.Attributes["includeSub"].Value.ToString()) == 1 ? true : false;
                        else
                            _rule.IncludeSubDir = false;
                        _rule.RuleType = Convert.ToInt32(item.Attributes["type"].Value.ToString()) == 0 ? Scanner.ExcludeRule.FILE : Scanner.ExcludeRule.DIRECTORY;

                        try
                        {
                            if (item.Attributes["mask"] != null
                                && !string.IsNullOrEmpty(item.Attributes["mask"].Value.ToString()))
                                _rule.UpdateMask(item.Attributes["mask"].Value.ToString(), false);
                        }
                        catch
                        {
                        }

                        this._autoExcludeAndFiltersPaths.Add(_rule);
                        _lstAutoExcludeRules.Add(_rule);
                    }
                }

                #region BackupFolder of HBR
                // Excludes the hybrid backup folder and everything beneath it when hybrid backup
                // is enabled.
                if (this._settingsObj._Configurations.EnbaleHybridBackup)
                {
                    if (!string.IsNullOrEmpty(this._settingsObj._Configurations.HybridBackupFolder))//the folder might be empty if selected drive is empty
                    {
                        Scanner.GlobalRuleObj _rule = new Scanner.GlobalRuleObj();
                        string _path = this._settingsObj._Configurations.HybridBackupFolder;

                        _rule.Path = _path;
                        _rule.IncludeSubDir = true;
                        _rule.RuleType = Scanner.ExcludeRule.DIRECTORY;
                        this._autoExcludeAndFiltersPaths.Add(_rule);
                        _lstAutoExcludeRules.Add(_rule);
                    }
                }
                #endregion

                #region CacheFolder from online settings
                // Path.GetDirectoryName returns null for a root such as "D:\", so a cache folder
                // set to a drive root gives a rule with a null Path.
                if (!string.IsNullOrEmpty(this._settingsObj._Configurations.CacheFolder))
                {
                    Scanner.GlobalRuleObj _rule = new Scanner.GlobalRuleObj();
                    string _path = this._settingsObj._Configurations.CacheFolder;
                    _path = Path.GetDirectoryName(_path);
                    _rule.Path = _path;
                    // Strips the last path segment, so the exclusion covers the cache folder's
                    // parent, e.g. "D:\Data\Cache" becomes "D:\Data" (a trailing separator is the
                    // segment stripped, so "D:\Data\Cache\" excludes the cache folder itself).
                    _rule.IncludeSubDir = true;
                    _rule.RuleType = Scanner.ExcludeRule.DIRECTORY;
                    this._autoExcludeAndFiltersPaths.Add(_rule);
                    _lstAutoExcludeRules.Add(_rule);
                }
                #endregion
            }
            #endregion
        }

        /// <summary>
        /// Reloads the user filters: it removes the previous filter rules and, if the filter file
        /// exists, adds one rule per Filter element. With no file, the method only removes.
        /// </summary>
        public void UpdateFilters()
        {
            // filters comes from online settings

            // this method will be called again whenever filters have being updated
            //for example when the users configure filters from the filtering tab

            #region Users Filters
            this._autoExcludeAndFiltersPaths.RemoveAll(_lstFilterRules.Contains);
            _lstFilterRules.Clear();
            if (System.IO.File.Exists(_settingsObj._DalvoniaPaths.FiltersPath))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(_settingsObj._DalvoniaPaths.FiltersPath);


                // Reads Filter elements under a Filters root, with a required Path and optional
                // Mask, MaskType, isRegEx, Size and Date attributes.
                XmlNodeList itemList = xmlDoc.SelectNodes("Filters/Filter");
                foreach (XmlNode item in itemList)
                {
                    Scanner.GlobalRuleObj _rule = new Scanner.GlobalRuleObj();
                    string _mask = string.Empty;
                    string _maskType = string.Empty;
                    bool _isRegEx = false;
                    string _size = string.Empty;
                    DateTime _date = DateTime.MinValue;

                    // Read outside the try, so a Filter with no Path attribute throws out of the
                    // method after earlier rules were already added.
                    string _path = item.Attributes["Path"].Value.ToString();
                    // The first attribute that fails to parse stops reading the rest, but keeps
                    // the values already read. For example, a bad Date leaves Mask and Size set
                    // and _date at MinValue.
                    try
                    {
                        if (item.Attributes["Mask"] != null)
                            _mask = item.Attributes["Mask"].Value.ToString();

                        if (item.Attributes["MaskType"] != null)
                            _maskType = item.Attributes["MaskType"].Value.ToString();

                        // Any isRegEx value other than "0" makes the mask a regular expression.
                        if (item.Attributes["isRegEx"] != null)
                            _isRegEx = item.Attributes["isRegEx"].Value.ToString() != "0";

                        // A Size of "0" means no size rule, because _size stays empty.
                        if (item.Attributes["Size"] != null && item.Attributes["Size"].Value != "0")
                            _size = item.Attributes["Size"].Value.ToString();
                        
                        // Date holds a Windows file time, which FromFileTime converts to local
                        // time. "0" means no date rule.
                        if (item.Attributes["Date"] != null && item.Attributes["Date"].Value != "0")
                            _date = DateTime.FromFileTime(long.Parse(item.Attributes["Date"].Value.ToString()));
                    }
                    catch { }

                    if (string.IsNullOrEmpty(_path))
                        continue;

                        // Every filter becomes a DIRECTORY rule that covers subfolders, whatever
                        // the path points to.
                        _rule.Path = _path;
                        _rule.IncludeSubDir = true;
                        _rule.RuleType = Scanner.ExcludeRule.DIRECTORY;//filter scenario

                        if (!string.IsNullOrEmpty(_mask))
                            _rule.UpdateMask(_mask, _isRegEx);

                        // MaskType "0" gives IncludeOnly and any other non-empty value gives
                        // ExcludeOnly. With no MaskType, the rule keeps its default.
                        if (!string.IsNullOrEmpty(_maskType))
                            _rule.maskType = _maskType == "0" ? Scanner.MaskType.IncludeOnly : Scanner.MaskType.ExcludeOnly;

                        // This parse is outside the try above, so a non-numeric Size such as
                        // "10MB" throws out of the method.
                        if (!string.IsNullOrEmpty(_size))
                            _rule.SizeRule = long.Parse(_size);

                        // DateTime.MinValue marks that no date was given, so no time rule is set.
                        if (_date > DateTime.MinValue)
                            _rule.TimeRule = _date;

                        // Added to both lists so the next UpdateFilters call removes exactly these
                        // rules.
                        this._autoExcludeAndFiltersPaths.Add(_rule);
                        _lstFilterRules.Add(_rule);
                }
            }
            #endregion
        }

        /// <summary>
        /// Converts a size in the named unit to bytes. For example, 3 with "MB" gives 3 * 1024 *
        /// 1024 = 3145728. An unknown unit returns the size unchanged. The multiplication is done
        /// in long, so in an unchecked context a "GB" value above about 8.59 billion wraps around.
        /// </summary>
        private long GetSizeinBytes(long size, string sizeType)
        {
            switch (sizeType)
            {
                case "Byte":
                    return size;
                case "KB":
                    return size * 1024;
                case "MB":
                    return size * 1024 * 1024;
                case "GB":
                    return size * 1024 * 1024 * 1024;
                default:
                    return size;
            }
        }


        #endregion
    }
}
