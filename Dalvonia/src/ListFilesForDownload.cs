/*
 * Lists the files chosen for a restore, page by page, and loads each response page into a
 * RestoreWorkers instance. GetFilesList splits the selection into directories and files. It sends
 * the directories in batches of 20, then sends all files in one request. After each send it polls
 * every 500 ms until _batchCompleteEvent is set or an abort is signalled. Responses arrive on
 * oBririRo_MetaFunctionCompleteEvent, which filters entries into the worker's restore and delta
 * lists and, while the service reports more, raises _Index and requests the next page of the same
 * batch asynchronously. Both callbacks leave the outcome in _lastErrorCode and
 * _bLastResultSuccess, which the waiting loop reads once the batch event is set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;

using LanreNor;
using GenieLog;


using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;

namespace Dalvonia
{
    /// <summary>
    /// The fields below hold the state of the current listing. GetFilesList resets most of them at
    /// its start, while _settingsDoc stays cached for the life of the instance.
    /// </summary>
    public class ListFilesForDownload:OnlineHandlerBase
    {
        #region private members
        /// <summary>
        /// Page number within the current batch, sent as Index. It is 0 for a batch's first page,
        /// goes up by one for each follow-up page, and is set back to 0 before the next batch.
        /// </summary>
        private long _Index = 0;

        /// <summary>
        /// Number of entries asked for per page in a normal restore.
        /// </summary>
        private long _Limit = 2000;

        /// <summary>
        /// Page size used in place of _Limit when the worker is a cold-storage restore.
        /// </summary>
        private long _LimitCS = 2000;

        /// <summary>
        /// Machine kept from GetFilesList so the callback can send follow-up page requests; while
        /// it is null, paging stops after the current page.
        /// </summary>
        private MachineInfo _info = null;
        /// <summary>
        /// Entries of the batch being requested, mapping a path to its directory flag. Every page
        /// request of that batch is built from it.
        /// </summary>
        private Dictionary<string, bool> _ListfilesRequest;

        /// <summary>
        /// MinValue makes the first counted file of a listing always raise a progress event.
        /// </summary>
        private DateTime _LastSentProgressDate = DateTime.MinValue;

        private List<RestoreFileInfoItem> _Files = new List<RestoreFileInfoItem>();


        /// <summary>
        /// Minimum gap of 100 milliseconds between per-file progress events.
        /// </summary>
        private TimeSpan _ProgressSpan = new TimeSpan(0, 0, 0, 0, 100);

        /// <summary>
        /// Entries added to the worker in this listing, across all batches and pages. Skipped
        /// entries are not counted.
        /// </summary>
        private long _nTotalFilesProcessed = 0;

        /// <summary>
        /// Receives the listed items and is also read while building each request (cold storage,
        /// version, job ID), so it must be set before any request is built.
        /// </summary>
        private RestoreWorkers _RestoreWorker = null;
        
        /// <summary>
        /// Set by AbortPopulation and reset when a listing starts. The waiting loops poll it, and
        /// the callback checks it after each page.
        /// </summary>
        private ManualResetEvent _abortEvent = null;
        /// <summary>
        /// Manual-reset, so it stays set until the next batch resets it. The callbacks set it when
        /// a batch ends by its last page, an error, an abort or a parse failure.
        /// </summary>
        private ManualResetEvent _batchCompleteEvent = null;

        /// <summary>
        /// Must be supplied through SetSettings before any request, or vSendOnlineHandlerRequest
        /// throws.
        /// </summary>
        private Settings thisSettings = null;

        /// <summary>
        /// Built on the first send and reused for every later request of this instance. A later
        /// SetSettings call does not rebuild it.
        /// </summary>
        private XmlDocument _settingsDoc = null;
        /// <summary>
        /// Request documents handed over together: the settings document first, then the action
        /// document.
        /// </summary>
        private XmlDocument[] _ActionsDocs = null;

        /// <summary>
        /// Code of the latest page result or error. The callbacks write it, and GetFilesList reads
        /// it after the batch event is set.
        /// </summary>
        private DalvoniaErrorCodes _lastErrorCode;
        /// <summary>
        /// Starts true and is set true again at the start of each listing.
        /// </summary>
        private bool _bLastResultSuccess = true;

        /// <summary>
        /// Read each time a request is built, so every page of a cold-storage listing carries the
        /// reset element while this is true.
        /// </summary>
        public bool ForceResetCSJobs=false;

        /// <summary>
        /// Restore-list keys met in this listing. A key already in the worker but not met here is
        /// left from an earlier, failed attempt: it is counted again.
        /// </summary>
        private HashSet<ulong> _ListedIDs = new HashSet<ulong>();
        #endregion

        #region public 
        
        /// <summary>
        /// Has to be called before the first request. After that, the cached settings document
        /// keeps the values it was first built from.
        /// </summary>
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        /// <summary>
        /// Only signals. GetFilesList notices within one 500 ms poll or before its next batch, and
        /// then returns without raising the complete or error event.
        /// </summary>
        public void AbortPopulation()
        {
            if (_abortEvent != null)
                _abortEvent.Set();
        }
        #endregion

        #region constructor, events

        /// <summary>
        /// Both events start unsignalled.
        /// </summary>
        public ListFilesForDownload()
        {
            _abortEvent = new ManualResetEvent(false);           
            _batchCompleteEvent = new ManualResetEvent(false);
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Raised once, after every batch has finished without error, with the filled worker.
        /// </summary>
        public event ListDownloadFilesCompleteDelegate eventDownloadListFilesComplete;
        /// <summary>
        /// Raised with the running count, at most once per _ProgressSpan while a page is parsed,
        /// and once more at the end of each page.
        /// </summary>
        public event ListDownloadFilesProgressDelegate eventDownloadListFilesProgress;
        /// <summary>
        /// Raised for invalid arguments or when a batch ends in failure. An abort does not raise
        /// it.
        /// </summary>
        public event ListDownloadFilesErrorDelegate eventDownloadListFilesError;

        #endregion

        #region send request
        /// <summary>
        /// The action document is rebuilt on every call so that it carries the current _Index,
        /// batch entries and cold-storage job ID. The callback calls this again for each follow-up
        /// page.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {

            if (thisSettings == null)
                throw new Exception("Invalid settings");

            if (_settingsDoc == null)
            {
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            }

            if (_ActionsDocs != null)
            {
                _ActionsDocs = null;
            }

            // Order matters: settings first, then the action built from the current batch.
            _ActionsDocs = new XmlDocument[2] { _settingsDoc, xDocCreateListFilesDownloadActionXML(oMachineInfo) };

            oBririRo.vPrepareActions(_ActionsDocs, true);
        }

        #endregion

        #region get files
        /////////////// Main method //////////////
        public void GetFilesList(MachineInfo Info, Dictionary<string, bool> files, RestoreWorkers worker)
        {
            // An empty selection or a missing worker or machine is reported through the error
            // event, not thrown.
            if (files == null || files.Count == 0 || worker == null || Info==null)
            {
                // Calling the error callback directly sets _bLastResultSuccess to false and sets
                // the batch event. A later call clears the flag again before it sends anything.
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.InvalidArguments, "Invalid argument specified to download");
                if (eventDownloadListFilesError != null)
                    eventDownloadListFilesError(DalvoniaErrorCodes.InvalidArguments);
                return;
            }
            _Files.Clear();
            _ListedIDs.Clear();
            _info = Info;

            // Each listing starts at page 0, with a zero count, and its first counted file raises
            // progress at once.
            _Index = 0;
            _nTotalFilesProcessed = 0;
            _LastSentProgressDate = DateTime.MinValue;
            // A failure or an abort of an earlier listing on this instance does not carry over.
            _bLastResultSuccess = true;
            // Clears an abort left from an earlier listing so it does not stop this one at once.
            _abortEvent.Reset();
            _RestoreWorker = worker;

            _ListfilesRequest = new Dictionary<string, bool>();

            // Results arrive on these callbacks. The loops below only wait for
            // _batchCompleteEvent. Each is subscribed once, however often the instance lists.
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;

            // The callback invokes this delegate to request the next page. Removing before adding
            // keeps a single subscription.
            _delSendReq -= vSendOnlineHandlerRequest;
            _delSendReq += vSendOnlineHandlerRequest;
            
            // A true value marks a directory and false marks a file. For example, {"C:\Docs":
            // true, "C:\a.txt": false} yields one entry in each dictionary.
            Dictionary<string, bool> dirs = new Dictionary<string, bool>();
            Dictionary<string, bool> filesList = new Dictionary<string, bool>();

            // split dirs and filestosend list
            foreach (KeyValuePair<string, bool> entry in files)
            {
                if(entry.Value)
                    dirs.Add(entry.Key, entry.Value);
                else
                    filesList.Add(entry.Key, entry.Value);
            }

            // Counts directories queued so far, to cut them into batches.
            int index = 0;
            foreach (KeyValuePair<string, bool> entry in dirs)//entries
            {
                // Between directories, an abort ends the listing quietly.
                if (_abortEvent.WaitOne(0))
                {
                    CoreStaticMembers.ologger.LogToFile("Population Aborted");
                    return;
                }

                index++;

                _ListfilesRequest.Add(entry.Key, entry.Value);               

                
                // Sends every 20th directory and after the last one. With 45 directories, requests
                // go out after 20, 40 and 45, so there are three batches.
                if (index % 20 == 0 || index == dirs.Keys.Count)
                {                    
                    // Reset before sending, so that a set left by the previous batch cannot end
                    // this wait at once.
                    _batchCompleteEvent.Reset();

                    vSendOnlineHandlerRequest(Info);

                    // The batch may span several pages, each requested from the callback, so the
                    // wait lasts until the callback sees no more pages.
                    while (!_batchCompleteEvent.WaitOne(0))
                    {
                        if (_abortEvent.WaitOne(0))
                        {
                            CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }
                           
                        Thread.Sleep(500);
                    }

                    // A failed batch ends the listing, and the remaining directories and files are
                    // never requested.
                    if (!_bLastResultSuccess)
                    {
                        eventDownloadListFilesError(_lastErrorCode);
                        return;
                    }

                    // Starts the next batch with an empty request at page 0.
                    _ListfilesRequest.Clear();
                    _Index = 0;
                }
            }


        /// send files
            if (_bLastResultSuccess)
            {
                // All file entries go in one batch.
                _ListfilesRequest = filesList;                
                // With no files, no request is sent and the listing goes straight to completion.
                if (_ListfilesRequest.Count > 0)
                {
                    _batchCompleteEvent.Reset();
                   
                    vSendOnlineHandlerRequest(Info);                    

                    while (!_batchCompleteEvent.WaitOne(0))
                    {
                        if (_abortEvent.WaitOne(0))
                        {
                            CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }
                        Thread.Sleep(500);
                    }
                }

                if (!_bLastResultSuccess)
                {
                    eventDownloadListFilesError(_lastErrorCode);
                    return;
                }
            }

            // Also reached when there were no files. The code passed is the one left by the last
            // batch.
            eventDownloadListFilesComplete(_lastErrorCode, _RestoreWorker);
        }
        #endregion
       

        #region Callback
        /// <summary>
        /// Records the failure and releases the waiting loop. GetFilesList also calls it directly
        /// for invalid arguments.
        /// </summary>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            _bLastResultSuccess = false;
            _lastErrorCode = errorCode;
            _batchCompleteEvent.Set();
        }
        /// <summary>
        /// Handles one response page: checks the error code and cold-storage job ID, filters each
        /// File entry into the worker, then requests the next page or ends the batch.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {              
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sMetaActionResult);

                // A response with no ErrorCode node is treated as success.
                DalvoniaErrorCodes errorCode = 0;

                XmlNode errorNode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errorNode != null)
                {
                    // Text that is not a number throws here, and the catch below ends the batch as
                    // EC_UNEXPECTED.
                    errorCode = (DalvoniaErrorCodes)Convert.ToInt32(errorNode.InnerText);
                    if (errorCode != DalvoniaErrorCodes.Success)
                    {
                        _lastErrorCode = errorCode;
                        _bLastResultSuccess = false;
                        _batchCompleteEvent.Set();
                        return;
                    }
                }

                // A cold-storage response must carry a JobID. It is kept on the worker, so the
                // following page requests send it instead of -1.
                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    XmlNode myXmlNode = xDoc.SelectSingleNode("/OnlineApi/Response/Message/JobID");
                    if (myXmlNode == null || string.IsNullOrEmpty(myXmlNode.InnerText))
                    {
                        CoreStaticMembers.ologger.LogError("Failed to get JobID for cold storage restore, the ID was not found in the response");
                        _lastErrorCode = DalvoniaErrorCodes.EC_UNEXPECTED;
                        _bLastResultSuccess = false;
                        _batchCompleteEvent.Set();
                        return;                        
                    }

                    _RestoreWorker.sColdStorageJobID = myXmlNode.InnerText;
                }
                // If the Files node or its IsThereMore attribute is missing, reading it throws
                // into the catch. Convert.ToBoolean accepts only "true" or "false", in any case.
                XmlNode fileNode = xDoc.SelectSingleNode("/OnlineApi/Response/Message/Files");

                bool bMore = false;

                bMore = Convert.ToBoolean(fileNode.Attributes.GetNamedItem("IsThereMore").Value);

                XmlNodeList fileNodes = fileNode.SelectNodes("File");

                string filepath, fileURL;

                RestoreFileInfoItem item;

                
                // Each entry is checked for path, URL, date range, deleted flag and duplication,
                // in that order. An entry that is skipped adds nothing to the totals or the count.
                foreach (XmlNode node in fileNodes)
                {
                    // A missing attribute makes Value throw. The catch then fails the batch, but
                    // entries already added from this page stay on the worker.
                    filepath = node.Attributes.GetNamedItem("Path").Value;
                    if (string.IsNullOrEmpty(filepath))
                    {
                        CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + filepath, LogActionStatus.Fail, LogActionType.RestoreFileInfo);
                        CoreStaticMembers.ologger.LogToFile("Skipping file: " + filepath, LogActionStatus.Fail, LogActionType.RestoreFileInfo);
                        continue;
                    }
                                          

                    // Cold-storage entries keep an empty URL, since the response has none for
                    // them.
                    fileURL = string.Empty;

                    //no download url for Cold Storage
                    if (!_RestoreWorker.bIsColdStorageRestore)
                    {
                        fileURL = node.Attributes.GetNamedItem("URL").Value;
                        if (string.IsNullOrEmpty(fileURL))
                        {
                            CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + filepath, LogActionStatus.Fail, LogActionType.RestoreFileInfo);
                            CoreStaticMembers.ologger.LogToFile("Skipping file: " + filepath, LogActionStatus.Fail, LogActionType.RestoreFileInfo);
                            continue;
                        }                       
                    }

                    item = new RestoreFileInfoItem(false);

                    // hack to avoid buggy server file path
                    filepath = filepath.Replace("//", "/");

                    // The stored path has each "//" collapsed to "/", and this stored path is what
                    // gets hashed into the key. A single pass turns "a///b" into "a//b".
                    item.FilePath = filepath;
                    item.DownloadURL = fileURL;

                    // M_date is read as a Windows file time and converted to local time. A zero or
                    // negative value leaves ModDate unset and skips the date-range filter, so the
                    // date range never excludes such a file.
                    long ModDate = Convert.ToInt64(node.Attributes.GetNamedItem("M_date").Value); 

                    if (ModDate > 0)
                    {
                        item.ModDate = DateTime.FromFileTime(ModDate);
                        
                        if (_RestoreWorker.EnableDateRange)
                        {                       
                            // Both ends of the range are inclusive: only dates after the end or
                            // before the start are skipped.
                            if (item.ModDate > _RestoreWorker.DateRangeEnd ||
                                item.ModDate < _RestoreWorker.DateRangeStart)
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" will not be restored", filepath));
                                CoreStaticMembers.ologger.LogToFile(string.Format("The file's modification date does not fall within the specified range: {0}", item.ModDate.ToShortDateString()));
                                continue;
                            }
                        }
                    }

                    item.Flags = (FileFlags.FlagsNumbers)Convert.ToInt64(node.Attributes.GetNamedItem("Flag").Value);

                    // Deleted entries are kept only when the worker restores deleted files or
                    // restores a version.
                    if (((item.Flags & FileFlags.FlagsNumbers.Deleted) == FileFlags.FlagsNumbers.Deleted))
                    {
                        if (!_RestoreWorker.bRestoreDeletedFiles && !_RestoreWorker.IsVersionRestore)
                            continue;
                    } 

                    item.FileAttributes = Convert.ToInt32(node.Attributes.GetNamedItem("Att").Value);
                    item.FileSizeCompressed = Convert.ToUInt64(node.Attributes.GetNamedItem("C_Size").Value);
                    item.FileSizeFlat = Convert.ToUInt64(node.Attributes.GetNamedItem("O_Size").Value);
                    // An empty file has its compressed size forced to 0, so it adds nothing to the
                    // download total.
                    if (item.FileSizeFlat == 0)
                        item.FileSizeCompressed = 0;

                    // The restore-list key is the hash of the normalized path. A path already met in
                    // this listing is skipped, so each file is counted only once.
                    ulong fItemID = HashGenerator.uComputeHashForString(item.FilePath);

                    #region Version 4 Specific

                    // A block source is keyed by fItemID. A block file is keyed by the hash of
                    // fItemID's decimal text, so for fItemID 42 it is the hash of "42". Both can
                    // therefore sit in the restore list, and both share one delta entry under
                    // fItemID.
                    if (item.IsBlockFile || item.IsBlockSource)
                    {
                        try
                        {

							if (item.IsBlockSource)
							{
                                // Skipped only when the key was already met in this listing and
                                // the worker's entry has a path. An entry with an empty path is
                                // overwritten.
                                if (!_ListedIDs.Add(fItemID) && !string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(fItemID).FilePath))
                                    continue;
                                
                                _RestoreWorker.AddOrUpdateItemInRestoreList(fItemID, item, true);
							}
							else
							{
                                ulong fBlockItemID = HashGenerator.uComputeHashForString(fItemID.ToString());
								if (!_ListedIDs.Add(fBlockItemID) && !string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(fBlockItemID).FilePath))
                                    continue;
								
								_RestoreWorker.AddOrUpdateItemInRestoreList(fBlockItemID, item, true);
							}
							
                            // An existing delta entry is reused, so a source and its block can be
                            // combined even when they arrive on different pages.
                            RestoreWorkers.DeltaItem dItem = _RestoreWorker.GetItemFromDeltaListByID(fItemID);

                            if (dItem == null)
                                dItem = new RestoreWorkers.DeltaItem();

							if (item.IsBlockSource)
							{
                                dItem.BlockSourceItem = item;
							}
							else
							{							
                                dItem.BLockItem = item;
								dItem.HasBlockItem = true;
							}
								
                            _RestoreWorker.AddOrUpdateItemInDeltaList(fItemID, dItem, true);

                        }
                        catch (Exception ex)
                        {
                            // The failure is only logged, so this item is still added to the
                            // totals and the count below.
                            CoreStaticMembers.ologger.LogToFile("Failed to add item to restore list: " + item.FilePath, LogActionStatus.Fail, LogActionType.DebugFormat);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Fail, LogActionType.DebugFormat );
                        }
                    }
                    else
                    {
                        // In a cold-storage restore the duplicate test is skipped and the key is
                        // not recorded, so a repeated path is added and counted again.
                        if (!_RestoreWorker.bIsColdStorageRestore && !_ListedIDs.Add(fItemID) && !string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(fItemID).FilePath))
                            continue;

                        // add item to restore list
                        _RestoreWorker.AddOrUpdateItemInRestoreList(fItemID, item, true);
                    }
                   
                    #endregion //Version4
                   
                    // Totals build up on the worker across pages and batches; nothing in this
                    // class resets them.
                    _RestoreWorker.nTotalCopySize += item.FileSizeFlat;
                    _RestoreWorker.nTotalDownloadSize += item.FileSizeCompressed;
                    _nTotalFilesProcessed++;

                    // Throttles progress to one event per _ProgressSpan. The first file after
                    // MinValue always passes.
                    if (DateTime.Now >= _LastSentProgressDate.Add(_ProgressSpan))
                    {
                        _LastSentProgressDate = DateTime.Now;
                        eventDownloadListFilesProgress(_nTotalFilesProcessed);
                    }
                }
                // Reports the final count of the page even if the throttle held the last event
                // back.
                eventDownloadListFilesProgress(_nTotalFilesProcessed);

                
                //if cancel was asked
                if (_abortEvent.WaitOne(0))
                {
                    CoreStaticMembers.ologger.LogToFile("Population Aborted");
                    _batchCompleteEvent.Set();
                    return;
                }                

                // The batch event stays unset, so GetFilesList keeps waiting. BeginInvoke runs the
                // next request asynchronously, and this callback returns before that page is
                // requested.
                if (bMore && _info != null)
                {
                    _Index = _Index + 1;
                    _delSendReq.BeginInvoke(_info, null, null);
                }
                else
                {
                    // The last page marks the batch successful.
                    _lastErrorCode = DalvoniaErrorCodes.Success;
                    _bLastResultSuccess = true;
                    _batchCompleteEvent.Set();
                }

            }
            catch(Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", LogActionStatus.Fail, LogActionType.DebugFormat);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, LogActionStatus.Fail, LogActionType.DebugFormat);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + Ex.Message);
                _lastErrorCode = DalvoniaErrorCodes.EC_UNEXPECTED;
                _bLastResultSuccess = false;
                _batchCompleteEvent.Set();
            }
        }


        #endregion
       

        #region Create Web Requests
        /// <summary>
        /// Builds the action document: a MetaFunction header whose Action gets a ClientXml element
        /// with the root, the settings and the hashed file list. On an exception it logs and
        /// returns the document as far as it was built, or null if the header failed.
        /// </summary>
        private XmlDocument xDocCreateListFilesDownloadActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xResultXML = null;

            try
            {                      
                string sRequestID = Guid.NewGuid().ToString();

                xResultXML = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement oActionElem = (XmlElement)xResultXML.SelectSingleNode("OnlineApi/Action");
                XmlElement oClientXmlElem = xResultXML.CreateElement("ClientXml");

                StringBuilder stb = new StringBuilder();
                stb.Append("<Root><Settings>");

                // Cold-storage and normal restores use different action names on the same request
                // shape.
                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    stb.Append("<Action>DownloadCold</Action>");                
                }
                else
                {
                    stb.Append("<Action>Download</Action>");
                }
               
                stb.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                stb.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                stb.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // Tells the service which page of the batch is wanted.
                stb.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                string limit = _RestoreWorker.bIsColdStorageRestore ? _LimitCS.ToString() : _Limit.ToString();
                stb.Append("<Limit><![CDATA[" + limit + "]]></Limit>");


                // Only a version restore sends the version number.
                if (_RestoreWorker.IsVersionRestore)
                {
                    stb.Append("<V_Number><![CDATA[" + _RestoreWorker.FileVersion.ToString() + "]]></V_Number>");
                }

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    // "-1" is sent until a response has given a job ID.
                    string jobID = "-1";
                    if (!string.IsNullOrEmpty(_RestoreWorker.sColdStorageJobID))
                        jobID = _RestoreWorker.sColdStorageJobID;

                    stb.Append("<JobID><![CDATA[" + jobID + "]]></JobID>");

                    // Asks the service to drop the account's earlier cold-storage jobs.
                    if (ForceResetCSJobs)
                        stb.Append("<ForceReset><![CDATA[1]]></ForceReset>");
                }
                
                // Entries are sent as hashes of normalized paths, not as paths.
                stb.Append("<Files IsHash=\"1\">");

                string filepath;
                bool bCheckForStorage;
                foreach (KeyValuePair<string, bool> item in _ListfilesRequest)
                {                    
                    // Empty keys are logged and left out of the request.
                    if (string.IsNullOrEmpty(item.Key))
                    {
                        CoreStaticMembers.ologger.LogToFile("Encountered empty string when trying to send files list.. skipping entry", LogActionStatus.Fail, LogActionType.RestoreFileInfo);
                        continue;
                    }

                    //check if file is from Cold Storage volume and we are restoring from backup storage
                    if (!_RestoreWorker.bIsColdStorageRestore &&
                        (item.Key.StartsWith("Cold Storage") || item.Key.StartsWith("Storage")))
                    {
                        // This StartsWith test is case-sensitive, unlike the equality test for
                        // volume roots below.
                        continue;
                    }

                    filepath = item.Key;
                    // File entries are sent only on page 0 of a batch, while directories are sent
                    // on every page.
                    if (!item.Value)
                    {
                        if (_Index == 0)
                        {
                            /*
                             * Fix for CR-728: client fails to get list of items when C is split in Data and System (<letter>:<path>) 
                             * in this fix the server requests are getting clean format (z:\folder1) (removed :)
                             * when calculating the hash we need the original format (z:folder1)
                             */
                            filepath = filepath.Replace('\\', '/');
                            // For example, "C:\Docs\a.txt" becomes "C/Docs/a.txt" before hashing.
                            filepath = filepath.Replace(":", "");
                            // In a cold-storage restore, "Cold Storage/Docs/a.txt" is hashed as
                            // "Docs/a.txt".
                            if (_RestoreWorker.bIsColdStorageRestore)
                            {
                                if (filepath.StartsWith("Cold Storage/"))
                                    filepath = filepath.Remove(0, "Cold Storage/".Length);
                            }
                            stb.Append("<File><![CDATA[" + HashGenerator.sComputeHashForString(filepath) + "]]></File>");
                        }
                    }
                    else
                    {
                        // Directories go through the same normalization as files.
                        bCheckForStorage = false;
                        filepath = filepath.Replace('\\', '/');
                        filepath = filepath.Replace(":", "");
                        if (_RestoreWorker.bIsColdStorageRestore)
                        {
                            if (filepath.StartsWith("Cold Storage/"))
                            {	                                
                                filepath = filepath.Remove(0, "Cold Storage/".Length);
                            }
                            else if (string.Compare("Cold Storage", filepath, true) == 0 ||
                                     string.Compare("Storage", filepath, true) == 0)
                            {
                                // A volume root named exactly "Cold Storage" or "Storage", in any
                                // case, is sent as 0 instead of a hash.
                                bCheckForStorage = true;
                            }
                        }
                        stb.Append("<File><![CDATA[" + (bCheckForStorage? 0UL : HashGenerator.sComputeHashForString(filepath)) + "]]></File>");
                    }
                }
                stb.Append("</Files>");
                stb.Append("</Settings></Root>");
                
                // Assigning InnerXml parses the built text, and malformed text throws into the
                // catch below.
                oClientXmlElem.InnerXml = stb.ToString();

                oActionElem.AppendChild(oClientXmlElem);
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + Ex.Message, LogActionStatus.Fail, LogActionType.DebugFormat);
            }

            // Callers receive this document even after a logged failure.
            return xResultXML;
        }

        /// <summary>
        /// Accepts any policy node.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        #endregion



        /// <summary>
        /// Signatures of the public completion, error and progress events.
        /// </summary>
        public delegate void ListDownloadFilesCompleteDelegate(DalvoniaErrorCodes code, RestoreWorkers worker);
        public delegate void ListDownloadFilesErrorDelegate(DalvoniaErrorCodes code);
        public delegate void ListDownloadFilesProgressDelegate(long nTotalFilesProcessed);

        private delegate void SendRequestDel(MachineInfo info);
        /// <summary>
        /// Holds vSendOnlineHandlerRequest once GetFilesList has run, so the callback can start the
        /// next page through BeginInvoke.
        /// </summary>
        private event SendRequestDel _delSendReq = null;
    }
}
