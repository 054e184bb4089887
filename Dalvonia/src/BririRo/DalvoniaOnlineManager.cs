/*
 * Runs three long actions for the online manager. A remote sync cuts an XML list of requests into
 * batches of up to 100 and sends each one through a plugin object. A de-duplication check passes
 * file descriptors to another plugin object in chunks, and link downloads fetch HTTP files with
 * retries and byte-range resume. Each action waits on ResumeSignal between units of work, so a
 * pause holds it in place, and each creates the shared oConnectionResumeTimer if it is missing.
 * Results go back as pipe messages or through DownloadFromLinkCompleteEvent; downloads flow from
 * vProcessDownloadFromLink to vDownloadFromLink to vSendCompleteForDownloadFromLink.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using LanreNor;
using System.Xml;
using Dalvonia.BackupManager;
using System.Reflection;

namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        #region Remote Sync
        /// <summary>
        /// Takes the request document as object and casts it to XmlDocument. The flag guard lets
        /// only one remote sync run at a time. The finally block clears the request dictionary and
        /// the flag on every exit from the try, including the early return when the plugin object
        /// cannot be created.
        /// </summary>
        private void vProcessRemoteSyncAction(object xmlDocRemoteSyncAction)
        {
            // A call that arrives while a sync is running returns at once: no reply is piped back
            // and iActionPending is not touched.
            if (!bIsRemoteSyncRunnig)
            {
                bIsRemoteSyncRunnig = true;
                // Holds the two action tags joined as 'FromStart|UpdateRun'; it is reused as every
                // dictionary value and for both tag fields of the completion reply.
                String strToStartFrom = String.Empty;
                XmlDocument oXmlReqests = (XmlDocument)xmlDocRemoteSyncAction;
                try
                {
                    // Marks the manager as busy with a remote sync; nothing in this method sets it
                    // back to false.
                    bIsRemoteSyncAction=true;

                    //Start Online Connection Resume Timer
                    if (oConnectionResumeTimer == null)
                    {
                        // The timer is only created and wired here, not started. Whichever of the
                        // three actions runs first creates it and the others reuse it, so the
                        // Elapsed handler is attached once.
                        oConnectionResumeTimer = new System.Timers.Timer();
                        oConnectionResumeTimer.Interval = 60000; //1min
                        oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
                    }

                    // The plugin object is cached in a field across calls, so handlers are
                    // attached and SetSettings runs only on the call that creates it; later syncs
                    // reuse the object with the settings it got then.
                    if (onlineObjectRemotyeSync == null)
                    {
                        onlineObjectRemotyeSync = CreateOnlineInstance(oSettings.PluginName,
                            oSettings.ClassName);
                        if (onlineObjectRemotyeSync != null)
                        {
                            onlineObjectRemotyeSync.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);
                            onlineObjectRemotyeSync.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);

                        }

                        if (onlineObjectRemotyeSync == null)
                        {
                            if (ologger != null) ologger.LogToFile("Cannot Create Online Object For Remote Sync Action", GenieLog.LogActionStatus.op, GenieLog.LogActionType.outputResult);
                            // Returning here still runs the finally block, which resets the
                            // running flag, but no completion reply is sent and iActionPending is
                            // left unchanged.
                            return;
                        }

                        onlineObjectRemotyeSync.SetSettings(oSettings.PluginSettings);
                    }

                    // Missing tags contribute empty text, so FromStart 'true' with no UpdateRun
                    // gives 'true|'. The separator is always present, so the string is never empty
                    // after this line and Split('|') yields at least two parts for the indexing in
                    // the log lines and the reply.
                    strToStartFrom = (oXmlReqests.SelectSingleNode("OnlineApi/Action/FromStart") == null ? string.Empty : oXmlReqests.SelectSingleNode("OnlineApi/Action/FromStart").InnerText)
                        + "|" + (oXmlReqests.SelectSingleNode("OnlineApi/Action/UpdateRun") == null ? string.Empty : oXmlReqests.SelectSingleNode("OnlineApi/Action/UpdateRun").InnerText);

                    if (ologger != null)
                    {
                        ologger.LogToFile("Readinfg FromStart Tag from RemoteSync Request XM ::: value :::" + (strToStartFrom != string.Empty ? strToStartFrom.Split('|')[0] : "  "), GenieLog.LogActionStatus.op, GenieLog.LogActionType.comment);
                        ologger.LogToFile("Readinfg UpdateRun Tag from RemoteSync Request XM ::: value :::" + (strToStartFrom != string.Empty ? strToStartFrom.Split('|')[1] : "  "), GenieLog.LogActionStatus.op, GenieLog.LogActionType.comment);
                    }
                    // Upper bound on requests per batch; each dictionary key holds at most this
                    // many Request elements.
                    int nFilesCountPerXML = 100;

                    // With no Request elements the count is zero and the single-batch branch below
                    // runs.
                    XmlNodeList oRequestlstFiles = oXmlReqests.SelectNodes("OnlineApi/Action/Requests/Request");

                    if(ologger!=null)
                    ologger.LogToFile("DUMPING Remote Sync to DISK :::: " + oRequestlstFiles.Count, GenieLog.LogActionStatus.none, GenieLog.LogActionType.comment);
                    // With up to 100 requests, the whole Requests element, as serialized, becomes
                    // a single dictionary key. Keys are batch XML text, so an identical batch is
                    // stored only once, and every value is the same strToStartFrom.
                    if (oRequestlstFiles.Count <= nFilesCountPerXML)
                    {
                        string sRequestsXml = oXmlReqests.SelectSingleNode("OnlineApi/Action/Requests").OuterXml;
                        if (!DicRemoteSyncRequests.ContainsKey(sRequestsXml))
                            DicRemoteSyncRequests.Add(sRequestsXml, strToStartFrom);
                    }
                    else
                    {
                        // Size of the final partial batch: 250 requests give 50, and 300 give 0.
                        int nNUmberLest = oRequestlstFiles.Count % nFilesCountPerXML; ;
                        System.Text.StringBuilder sbBatch = new System.Text.StringBuilder();
                        int nNumberOfGroup = 0;
                        // Each time i reaches a multiple of 100 past zero, the 100 nodes before it
                        // are serialized into one batch. For 250 requests, i=100 emits nodes 0-99
                        // and i=200 emits 100-199, leaving nNumberOfGroup at 2; the tail block
                        // below emits the rest.
                        for (int i = 0; i < oRequestlstFiles.Count; i++)
                        {
                            // Blocks on every node while the operation is paused, so batching
                            // stops mid-list until ResumeSignal is set again.
                            this.ResumeSignal.WaitOne();
                            if (i % nFilesCountPerXML == 0 && i != 0)
                            {
                                int nRequestsInBatch = 0;
                                for (int n = nNumberOfGroup * nFilesCountPerXML; n < i; n++)
                                {
                                    sbBatch.Append(oRequestlstFiles[n].OuterXml);
                                    nRequestsInBatch++;
                                }
                                // The batch is rewrapped in a bare Requests element, so attributes
                                // on the original element are carried only in the single-batch
                                // case, not into split batches.
                                if (!DicRemoteSyncRequests.ContainsKey("<Requests>" + sbBatch.ToString() + "</Requests>"))
                                    DicRemoteSyncRequests.Add("<Requests>" + sbBatch.ToString() + "</Requests>", strToStartFrom);

                                nNumberOfGroup++;
                                // A fresh builder keeps the next batch from carrying the previous
                                // nodes.
                                sbBatch = new System.Text.StringBuilder();
                            }

                        }

                        // A remainder from % on a non-negative count is never negative, so this
                        // block runs every time and emits the last batch, from nNumberOfGroup*100
                        // to the end. For 250 requests that is nodes 200-249. For 300 it is
                        // 200-299 as a full batch, because the loop never reaches i=300.
                        if (nNUmberLest >= 0)
                        {
                            int nRequestsInBatch = 0;
                            for (int n = nNumberOfGroup * nFilesCountPerXML; n < oRequestlstFiles.Count; n++)
                            {
                                sbBatch.Append(oRequestlstFiles[n].OuterXml);
                                nRequestsInBatch++;
                            }
                            nNumberOfGroup++;

                            if (!DicRemoteSyncRequests.ContainsKey("<Requests>" + sbBatch.ToString() + "</Requests>"))
                                DicRemoteSyncRequests.Add("<Requests>" + sbBatch.ToString() + "</Requests>", strToStartFrom);
                            sbBatch = new System.Text.StringBuilder();

                        }

                    }

                    if (ologger != null)
                        ologger.LogToFile("END DUMPING Remote Sync to DISK :::: " + oRequestlstFiles.Count, GenieLog.LogActionStatus.end, GenieLog.LogActionType.comment);

                    if (ologger != null) ologger.LogToFile("Total Number of Files for Remote Sync :::: " + oRequestlstFiles.Count, GenieLog.LogActionStatus.op, GenieLog.LogActionType.comment);
                    
                    // Waits for a paused operation to resume before any request goes to the
                    // server.
                    this.ResumeSignal.WaitOne();
                    // Incremented before each send, so the first key is sent with 1, the second
                    // with 2, and so on across the whole sync.
                    int nRetryConnect = 0;
                    // The keys are copied so the dictionary can change while requests are sent.
                    // The Count check after the loop treats every key still present as a request
                    // that failed the first pass.
                    string[] arrKeys = new string[DicRemoteSyncRequests.Keys.Count];
                    DicRemoteSyncRequests.Keys.CopyTo(arrKeys, 0);

                    
                    foreach (string strRequest in arrKeys)
                    {
                        nRetryConnect++;
                        // strToStartFrom is passed with each batch as well as being stored as its
                        // dictionary value.
                        vSendRemoteSyncRequest(strRequest, onlineObjectRemotyeSync, nRetryConnect, strToStartFrom);
                    }

                    if (ologger != null) ologger.LogToFile("Checking the faild Request with  .... Count ::: " + DicRemoteSyncRequests.Count, GenieLog.LogActionStatus.op, GenieLog.LogActionType.comment);
                    // Second and last pass: each remaining key is sent once more straight through
                    // RemoteSyncRequest, after waiting on ResumeSignal, and is removed only when
                    // the call reports success.
                    if(DicRemoteSyncRequests.Count>0)
                    {
                        arrKeys = new string[DicRemoteSyncRequests.Keys.Count];
                        DicRemoteSyncRequests.Keys.CopyTo(arrKeys, 0);
                        foreach (string strRequest in arrKeys)
                        {
                            this.ResumeSignal.WaitOne();
            
                         string strResultXml = String.Empty;
                         DalvoniaErrorCodes theErrorCode;
                         // The error code and result XML are only logged; the boolean alone
                         // decides whether the key is removed.
                         bool bSucceded = onlineObjectRemotyeSync.RemoteSyncRequest(strRequest, out theErrorCode, out strResultXml);

                         if (ologger != null) ologger.LogToFile("Recieving Remote Sync Result from Component (After Retry )  Operation Result ::: " + bSucceded + "  Error Code :::  " + theErrorCode + "  Result XML :::  " + strResultXml, GenieLog.LogActionStatus.op, GenieLog.LogActionType.comment);
                         if (bSucceded)
                             DicRemoteSyncRequests.Remove(strRequest);

                        }
                    }

                    string resultXml = string.Empty;
                    // The reply reports success only when every batch has left the dictionary, so
                    // one batch failing both passes makes the whole sync report false. The
                    // template fields are sGUID, nID, the flag, then FromStart and UpdateRun.
                    if (DicRemoteSyncRequests.Count == 0)
                    {
                        resultXml = String.Format(XmlTemplates.RemoteSyncComplete, sGUID, nID, true, strToStartFrom.Split('|')[0], strToStartFrom.Split('|')[1]);
                    }
                    else
                    {
                        resultXml = String.Format(XmlTemplates.RemoteSyncComplete, sGUID, nID, false, strToStartFrom.Split('|')[0], strToStartFrom.Split('|')[1]);

                    }

                    //Send Sync complete message to client
                    vSendPipeMessage(resultXml, true);
                    if (ologger != null) ologger.LogToFile("Sending RemoteSync Complete Response to the Service ::::   " + resultXml, GenieLog.LogActionStatus.op, GenieLog.LogActionType.comment);
                    arrKeys = null;
                    // After an exception the catch below sends the reply (not taken) and decrements.
                    Interlocked.Decrement(ref iActionPending);

                }
                catch (Exception ex)
                {
                    // Any exception in the try, including one from the plugin call or the pipe
                    // send, ends the sync with a failure reply.
                    if (ologger != null) ologger.LogToFile("REMOTE SYNC ECXEPION " + ex.Message, GenieLog.LogActionStatus.op, GenieLog.LogActionType.comment);
                    // strToStartFrom is still empty when the exception came before it was read.
                    string[] arrFromStart = (strToStartFrom + "|").Split('|');
                    // Sends the same template as the normal path with the success flag false.
                    vSendPipeMessage(String.Format(XmlTemplates.RemoteSyncComplete, sGUID, nID, false, arrFromStart[0], arrFromStart[1]), true);
                    Interlocked.Decrement(ref iActionPending);
                }
                finally
                {
                    xmlDocRemoteSyncAction= null; oXmlReqests=null;
                    // Requests that failed both passes are not kept for a later sync; the next
                    // call starts with an empty dictionary.
                    DicRemoteSyncRequests.Clear();

                    // Forces a full garbage collection after each sync, including early returns
                    // and failures.
                    GC.Collect();
                    // Cleared last, after the dictionary is emptied, so a new sync admitted by the
                    // guard starts with no leftovers from this one.
                    bIsRemoteSyncRunnig = false;
                }

            }

        }

        #endregion
        
        #region Check De-Duplication
        /// <summary>
        /// Sends the files queued in lstFilesToBeCheckedForDeDuplication to the plugin's
        /// DeDuplicationCheck in chunks; results arrive through the events attached when the plugin
        /// object is built. The outer loop repeats the whole send while bOperationPaused is still
        /// set after the wait at its end. Abort and plugin errors return early with no completion
        /// reply.
        /// </summary>
        private void vProcessCheckDeDuplicationAction()
        {
            // Cleared at the start and tested after every DeDuplicationCheck call. Once it is set,
            // the method returns at once without the completion reply or any decrement of
            // iActionPending.
            bOnlineErrorOccured = false;
            // Marks the manager as running a de-duplication check; this method never clears it.
            bIsDeDupAction = true;

            //Start Online Connection Resume Timer
            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 60000; //1min
                oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }
            
            // With no network interface up, the client is sent a ConnectionError and the thread
            // waits on ResumeSignal, so it stays put only while the operation is paused. It then
            // goes on to the check whether or not the network came back.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                vSendErrorMessage(DalvoniaErrorCodes.ConnectionError, "No Network Connection Availiable on Client Machine !!! ");
                this.ResumeSignal.WaitOne();
            }

            bool bNoFilesToCheck = false;
            while (true)
            {

                // Created once and kept in a field, so the five event handlers are attached only
                // when the object is built, and later calls do not stack duplicate handlers.
                if (onlineObjectCheckDup == null)
                {
                    onlineObjectCheckDup = CreateOnlineInstance(oSettings.PluginName,
                        oSettings.ClassName);
                    if (onlineObjectCheckDup != null)
                    {
                        onlineObjectCheckDup.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);
                        onlineObjectCheckDup.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                        onlineObjectCheckDup.UserFlagsEvent += new OnlineHandlerBase.UserFlagsDelegate(onlineObject_UserFlagsEvent);
                    }

                    if (onlineObjectCheckDup == null)
                    {
                        if (ologger != null) ologger.LogToFile("Cannot Create Online Object For Check De-Debuplication Action", GenieLog.LogActionStatus.op,
                         GenieLog.LogActionType.outputResult);
                        // Returns without a reply or a decrement when the plugin object cannot be
                        // built; a later call tries to build it again, since the field stays null.
                        return;
                    }
                    onlineObjectCheckDup.FilesDeDuplicationCheck += new OnlineHandlerBase.DeDuplicationCheckDelegate(onlineObject_CheckDeDuplicationComplete);
                    onlineObjectCheckDup.DeletedfilesFromWebEvent += new OnlineHandlerBase.DeletedFilesFromWebDelegate(onlineObject_DeletedfilesFromWebEvent);
                    onlineObjectCheckDup.SetSettings(oSettings.PluginSettings);

                }

                // A null or empty list ends the loop with bNoFilesToCheck set; that skips the
                // first decrement, but the completion reply is still sent.
                if (lstFilesToBeCheckedForDeDuplication != null && lstFilesToBeCheckedForDeDuplication.Count > 0)
                {
                    // The array is sized from Count read here and filled from a ToArray snapshot
                    // taken on the next line, one GSFile per queued OnlineFile in list order.
                    OnlineHandlerBase.GSFile[] arrInfo = new OnlineHandlerBase.GSFile[lstFilesToBeCheckedForDeDuplication.Count];
                    int cnt = 0;
                    foreach (OnlineFile oFiles in lstFilesToBeCheckedForDeDuplication.ToArray())
                    {
                        OnlineHandlerBase.GSFile file = new OnlineHandlerBase.GSFile();
                        // The '|DeDup' marker is stripped from the source path before it goes to
                        // the plugin; the queued entry keeps it.
                        file.fileSource = oFiles.FileSource.Replace("|DeDup", "");
                        file.fileDestination = oFiles.FileDestination;
                        file.fileSize = oFiles.FileSize;
                        file.fileUnCompressedSize = oFiles.FileUnCompressedSize;
                        file.fileCompressedSize = oFiles.FileCompressedSize;
                        file.fileCost = oFiles.FileCost;
                        file.fileHash = oFiles.FileHash;
                        file.lModificationDate = oFiles.FileModifcationDate;
                        file.IsThumbnail = oFiles.IsThumbnailFile;

                        // Thumbnails skip the cold-storage step and keep their flags as they are.
                        if (!file.IsThumbnail)
                        {
                            // ValidateColdStorageitem receives whether the ColdStorage bit is set
                            // now, and its result decides the bit: true sets it and false clears
                            // it. The change is written to the queued OnlineFile itself, then
                            // copied into the GSFile.
                            if (Dalvonia.Settings.ValidateColdStorageitem((oFiles.FileFlags & (uint)FileFlags.FlagsNumbers.ColdStorage) == (uint)FileFlags.FlagsNumbers.ColdStorage))
                                oFiles.FileFlags = oFiles.FileFlags | (uint)FileFlags.FlagsNumbers.ColdStorage;
                            else
                                oFiles.FileFlags = oFiles.FileFlags & ~(uint)FileFlags.FlagsNumbers.ColdStorage; 
                        }
                        file.nFileFlags = oFiles.FileFlags;
                        file.smallThumbHash = oFiles.SmallThumbHash;
                        file.exifDataAsXML = oFiles.ExifInfostringsAsXML;
                        file.nFilesAttributes = oFiles.FilesAttributes;
                        file.largeThumbHash = oFiles.LargeThumbHash;
                        arrInfo[cnt] = file; cnt++;
                    }

                    // Chunk size comes from nDeDupChunkSize; a list smaller than the
                    // limit goes in one call, while a list of exactly the limit goes through the
                    // chunk loop as one full chunk.
                    int nMaxChunkCount = nDeDupChunkSize;
                    // With nDeDupChunkSize 100, for example, 60 files go in one call here, while
                    // 100 or more go through the chunk branch.
                    if (nMaxChunkCount > arrInfo.Length)
                    {
#region Last Chunk - Simeple
                       
                        onlineObjectCheckDup.DeDuplicationCheck(arrInfo);

                        if (bOnlineErrorOccured)
                        { return; }
#endregion
                    }
                    else
                    {
#region Chunking
                        // With 250 files and a chunk size of 100 there are 2 full cycles, covering
                        // files 0-99 and 100-199, plus a 50-file remainder; with 200 files there
                        // are 2 cycles and no remainder.
                        int nNumberOfCycles = (arrInfo.Length / nMaxChunkCount);
                        bool bLastChunkVariance = ((arrInfo.Length % nMaxChunkCount == 0) ? false : true);
                        // c is declared outside the loop so that, after the loop ends, it equals
                        // the number of full chunks, which is the offset multiplier for the last
                        // partial chunk.
                        int c = 0;

                        for ( c= 0; c < nNumberOfCycles; c++)
                        {
                            // Abort is checked before each chunk; returning here skips the
                            // completion reply and both decrements.
                            if (bAbort)
                                return;
                            
                            // A pause holds the thread between chunks, never during a
                            // DeDuplicationCheck call.
                            this.ResumeSignal.WaitOne();

                            // Each chunk is a new array of exactly nMaxChunkCount entries copied
                            // from position c*nMaxChunkCount, so chunk 1 with size 100 copies
                            // files 100-199.
                            OnlineHandlerBase.GSFile[] arrInfoActualPerChunk = new OnlineHandlerBase.GSFile[nMaxChunkCount];
                            for (int n = 0; n < nMaxChunkCount; n++)
                            {
                                arrInfoActualPerChunk[n] = arrInfo[n + c * nMaxChunkCount];
                            }
                            
                            onlineObjectCheckDup.DeDuplicationCheck(arrInfoActualPerChunk);
                            
                            if (bOnlineErrorOccured)
                            {
                                return;
                            }
                        }
                        
                        // Sends the leftover files after the full chunks: for 250 files with chunk
                        // size 100, c is 2 here and files 200-249 go out as a 50-entry chunk.
                        if (bLastChunkVariance)
                        {
                            if (bAbort)
                                return;

                            this.ResumeSignal.WaitOne();
                            
                            OnlineHandlerBase.GSFile[] arrInfoActualPerChunk = new OnlineHandlerBase.GSFile[arrInfo.Length % nMaxChunkCount];
                            for (int n = 0; n < arrInfo.Length % nMaxChunkCount; n++)
                            {
                                arrInfoActualPerChunk[n] = arrInfo[nMaxChunkCount * c + n];
                            }
                            
                            onlineObjectCheckDup.DeDuplicationCheck(arrInfoActualPerChunk);

                            if (bOnlineErrorOccured)
                            {
                           
                                return;
                            }
                       }
#endregion
                    }

                }
                else
                {
                    bNoFilesToCheck = true;
                    break;
                }

                // After a full pass the thread waits out any pause, then stops on abort. If
                // bOperationPaused is still set, the loop logs and runs again, rebuilding the
                // array from whatever the list holds then and sending all of it, not only the
                // chunks that were left.
                this.ResumeSignal.WaitOne();
                if (bAbort)
                    return;

                 if(!bOperationPaused)
                    break;
                if (ologger != null) ologger.LogToFile("Not Completed 'Check DeDup encounterd ...'", GenieLog.LogActionStatus.op, GenieLog.LogActionType.comment);

            }

            // When files were sent, iActionPending is decremented here and once more after the
            // reply below; with an empty list only the later decrement runs.
            if (!bNoFilesToCheck)
                Interlocked.Decrement(ref iActionPending);

       
            //Sleep To Ensure that the last Chunck completes
            Thread.Sleep(3000);

            if (ologger != null) ologger.LogToFile("Sending Check DeDup Queue Complete Response to the Service :: ", GenieLog.LogActionStatus.none, GenieLog.LogActionType.info);
            
                // The completion reply carries only sGUID and nID; per-file results are not part
                // of it.
                string resultXml = String.Format(XmlTemplates.CheckDeDupQueueComplete,
                    sGUID, nID);

                // Sent on every path that reaches this point, including the empty-list case.
                vSendPipeMessage(resultXml, true);
                Interlocked.Decrement(ref iActionPending);
        }
       #endregion
        
        #region Download From Link
        /// <summary>
        /// Downloads every queued link file one at a time on this thread, then calls itself again
        /// while lstFilesToBeDownloiadedFromLink still has entries. Entries leave that list only
        /// through vSendCompleteForDownloadFromLink with a code other than FileAborted, so each
        /// recursive pass works on a fresh snapshot of the entries still left.
        /// </summary>
        private void vProcessDownloadFromLink()
        {
            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 60000; //1min
                oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }
            // Marks the manager as running a download-from-link action; nothing here clears it.
            bIsDownloadFromLinkAction = true;
            if (ologger != null) ologger.LogToFile("Enter ProcessDownloadFromLink Function", GenieLog.LogActionStatus.none, GenieLog.LogActionType.comment);


            // Iterates a snapshot, because completed entries are removed from the live list during
            // each download.
            foreach (OnlineFile oFile in lstFilesToBeDownloiadedFromLink.ToArray())
            {
                this.ResumeSignal.WaitOne();

                // File ID 0 and bSmallFile false are passed for every file. Each completion
                // therefore releases one oDownLoadSemaphore slot, progress events carry ID 0, and
                // the completion event reports the ID found in lstActionFiles.
                vDownloadFromLink(oFile.FileSource, oFile.FileDestination, 0, false);
            }


                // Each recursive call runs its own snapshot loop and its own while check, so this
                // while re-tests Count only after the nested call returns.
                while (lstFilesToBeDownloiadedFromLink.Count > 0)
                {
                    if (ologger != null) ologger.LogToFile("Not Completed 'Download From Link files encounterd ...'", GenieLog.LogActionStatus.none, GenieLog.LogActionType.comment);
                    vProcessDownloadFromLink();

                }

            if (ologger != null) ologger.LogToFile("Exit ProcessDownloadFromLink Function", GenieLog.LogActionStatus.none, GenieLog.LogActionType.comment);

        }

        /// <summary>
        /// Sets the Range header through WebHeaderCollection's non-public SetAddVerified method,
        /// found by reflection, because HttpWebRequest rejects Range as an ordinary header string.
        /// Start 1048576 and end 5000000 give 'bytes=1048576-5000000'. When the method is not
        /// found, no header is added.
        /// </summary>
        private static void AddRangeHeaderHack(WebHeaderCollection headers, long start, long end)
        {
            var type = headers.GetType();
            var method = type.GetMethod("SetAddVerified", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
            string value = String.Format("bytes={0}-{1}", start, end);
            if (ologger != null) ologger.LogToFile("Range Header Value: " + value);
            if (method != null)
            {
                method.Invoke(headers, new[]
                                      {
                                          "Range",
                                          value
                                      });
            }

        }

        /// <summary>
        /// Makes a plain GET to the link and reads Content-Length from the response. An unknown
        /// length (-1) or zero yields 0, and any exception is logged and also yields 0; the caller
        /// treats 0 as no resume by range.
        /// </summary>
        private ulong GetRemoteFileSize(string URI)
        {
            ulong fileSize = 0;
            HttpWebRequest webRequest = null;
            try
            {
                webRequest = (HttpWebRequest)WebRequest.Create(URI);
                using (var webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    fileSize = webResponse.ContentLength > 0 ? (ulong)webResponse.ContentLength : 0;
                    webResponse.Close();
                }
            }
            catch (Exception ex)
            {
                if (ologger != null) ologger.LogException("Failed getting file size for: " + URI + "\nExceptionMessage: " + ex.Message);
            }

            if (webRequest != null)
            {
                // It is actually not released with "webRequest.Abort(); webRequest = null;"
                // To really release all resources, it needs to be GetResponse() first, 
                // then Abort(). This is confusing in c# and vb
                try
                {
                    webRequest.Abort();
                    webRequest = null;
                }
                catch (Exception) { }
            }

            return fileSize;
        }

        /// <summary>
        /// Maps a retry count to a wait in milliseconds, cycling every five retries: 1 gives 30 s,
        /// 2 gives 60 s, 3 gives 3 min, 4 gives 5 min, 5 gives 10 s, and 6 starts over at 30 s. A
        /// negative count leaves a negative remainder and falls to the 10 s default.
        /// </summary>
        private int GetWaitTime(int retryCount)
        {
            int mod = retryCount % 5;
            switch (mod)
            {
                case 0:
                    return 10000;
                case 1:
                    return 30000;
                case 2:
                    return 60000;
                case 3:
                    return 180000;
                case 4:
                    return 300000;
                default:
                    return 10000;
            }
        }

        /// <summary>
        /// Downloads sSource to sDestination, resuming by byte range when the server reports a size
        /// and accepts byte ranges, and retrying failures with waits from GetWaitTime. Both
        /// do-while loops repeat on bRetry: the inner one handles network and disk exceptions per
        /// attempt, and the outer one catches anything else. Every ending except the bare catch
        /// reports through vSendCompleteForDownloadFromLink.
        /// </summary>
        private void vDownloadFromLink(string sSource, string sDestination, ulong lFileID, bool bSmallFile)
        {
            // Counts failed attempts over the whole download and is never reset; the loops stop
            // only on success, abort, or an error that is not retried.
            int nRetryCount = 0;
            DateTime dtLastProgressEventFired = DateTime.Now;
            // Bytes written to the destination so far; it survives retries and is the resume point
            // while range requests are allowed.
            ulong currentOffset = 0;
            bool bRetry = false;
            bool bRangeHeaderResumesSupported = false;

            // Resume is allowed only when the size probe returns a positive length; the
            // Accept-Ranges check on each response can later turn it off but never back on.
            ulong fileSize = GetRemoteFileSize(sSource);
            if (fileSize > 0)
            {
                bRangeHeaderResumesSupported = true;
            }
            if (ologger != null) ologger.LogToFile("File Size: " + fileSize);
            if (ologger != null) ologger.LogToFile("Is File Resumable: " + bRangeHeaderResumesSupported);
            do
            {
                HttpWebRequest request = null;

                try
                {
                    // Set bRetry = false to skip the download request process.
                    bRetry = false;
                    do
                    {
                        try
                        {
                            // Each attempt is the last one unless it fails and sets bRetry again.
                            bRetry = false;
                            // Check AbortSignal
                            if (bDownloadAbort) 
                            {
                                // On abort before a request, the aborted handler runs, a
                                // FileAborted completion is sent (which leaves the list entries in
                                // place), and the method returns; the outer finally still sets
                                // oDownloadFromLinkComplete because bRetry is false.
                                onlineObject_DownloadAborted(sDestination);
                                vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.FileAborted, false, 0, bSmallFile);
                                return;
                            }

                            if (ologger != null) ologger.LogToFile("Start Download From Link for the file  :::" + sSource + "nRetryCount ::: " + nRetryCount, GenieLog.LogActionStatus.none, GenieLog.LogActionType.comment);

                            request = (HttpWebRequest)WebRequest.Create(sSource);
                            // Timeout is in milliseconds: 3600000 is one hour for obtaining the
                            // response.
                            request.Timeout = 3600000; //1hr

                            request.Method = "GET";
                            // Without range support a retry fetches the whole file again, over the
                            // partial one.
                            if (!bRangeHeaderResumesSupported)
                                currentOffset = 0;
                            if (ologger != null) ologger.LogToFile("Current offset: " + currentOffset);
                            // A positive offset exists only on a retry after some bytes were
                            // stored while range support was still on.
                            if (currentOffset > 0)
                            {
                                // All bytes are already stored, so success is reported without
                                // another request; the break leaves the inner loop with bRetry
                                // false, which also ends the outer loop.
                                if (currentOffset == fileSize)
                                {
                                    //send sucesss
                                    vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.Success, true, (long)fileSize, bSmallFile);
                                    bRetry = false;
                                    break; //return
                                }

                                if (ologger != null) ologger.LogToFile("Start reading stream from offset: " + currentOffset);

                                // Asks for the rest of the file: an offset of 2097152 in an
                                // 8388608-byte file gives 'bytes=2097152-8388608'.
                                AddRangeHeaderHack(request.Headers, (long)currentOffset, (long)fileSize);

                                try
                                {
                                    if (ologger != null) ologger.LogToFile("File Range: " + request.Headers["Range"]);
                                }
                                catch (Exception) { }
                            }

                            // Error status codes make GetResponse throw WebException, which is
                            // handled by the catch that checks the status.
                            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                            try
                            {
                                // Case-insensitive match on the Accept-Ranges header; a missing
                                // header compares as not equal, so it counts as no range support.
                                bool isRangeResumeSupported = (String.Compare(response.Headers["Accept-Ranges"], "bytes", true) == 0)  ? true : false;
                                if (ologger != null) ologger.LogToFile("Stream Accepts Ranges: " + isRangeResumeSupported);
                                // Can only keep or clear support: once a response lacks 'bytes',
                                // every later retry restarts from offset 0.
                                bRangeHeaderResumesSupported = (!bRangeHeaderResumesSupported) ? false : isRangeResumeSupported;


                                try
                                {
                                    if (ologger != null) ologger.LogToFile(string.Format("File: \"{0}\" has Content Length= {1} bytes ### will be downloaded to \"{2}\"", sSource, fileSize, sDestination));
                                }
                                catch (Exception) { }


                                Stream stream = response.GetResponseStream();
                                try
                                {
                                    if (stream != null)
                                    {
                                        // Append keeps the bytes from earlier attempts; Create
                                        // truncates on the first attempt (and on a retry without
                                        // range support) so an existing file is overwritten.
                                        FileStream fileStream = new FileStream(sDestination, currentOffset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                                        try
                                        {
                                            int bytesRead = 0;
                                            // Copies the response in 1 MiB reads.
                                            byte[] buffer = new byte[1024 * 1024];

                                            //Check for the first time the no bytes where read from remote stream. Because if, after several retries, this is 
                                            //the case so force the while loop to stop by setting the file size = current bytes
                                            bool isFirstRead = true;

                                            //set offset
                                            if (currentOffset > 0)
                                            {
                                                if (ologger != null) ologger.LogToFile("Start writing stream from offset: " + currentOffset);
                                                fileStream.Position = (long)currentOffset;
                                            }

                                            if (ologger != null) ologger.LogToFile("Begin reading response");

                                            // The loop continues past a zero-byte read while the
                                            // destination exists and fewer than fileSize bytes are
                                            // stored; the first such read is tolerated, a second
                                            // one in a row triggers a retry from currentOffset.
                                            while (((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0) || ((File.Exists(sDestination)) && (currentOffset < fileSize)))
                                            {
                                                //This goes the case if no bytes are read but fewer than fileSize bytes are stored; the retry resumes with a range HTTP header request where it can.
                                                //The flag will be rest after the first byte was read for the first time.
                                                if (isFirstRead && bytesRead == 0) 
                                                {
                                                    isFirstRead = false;
                                                } 
                                                // This check runs on the same pass as the one above,
                                                // so the zero-byte read that just cleared
                                                // isFirstRead meets it too and starts a retry at
                                                // once. isFirstRead never goes back to true, and
                                                // reads with data leave it unchanged.
                                                if (!isFirstRead && bytesRead == 0)
                                                {
                                                    // A retry keeps currentOffset, closes both streams,
                                                    // aborts the request, waits per GetWaitTime, then
                                                    // breaks out of the read loop; bRetry set here makes
                                                    // the inner do-while send a new request.
                                                    nRetryCount++;
                                                    if (ologger != null) ologger.LogError("Last bytes read = 0, retrying reading from url. Current Retry count: " + nRetryCount);
                                                    bRetry = true;

                                                    if (stream != null)
                                                    {
                                                        stream.Close();
                                                    }

                                                    if (fileStream != null) //not in finally block
                                                    {
                                                        fileStream.Close();
                                                    }

                                                    if (request != null) //not in finally block
                                                    {
                                                        request.Abort();
                                                    }
                                                    if (ologger != null) ologger.LogToFile("Current offset: " + currentOffset);
                                                    try
                                                    {
                                                        if (ologger != null) ologger.LogToFile("Downloaded File Size: " + (new FileInfo(sDestination)).Length);
                                                    }
                                                    catch (Exception) { }
                                                    // The count is raised before the wait, so the first
                                                    // retry from here waits 30 s.
                                                    Thread.Sleep(GetWaitTime(nRetryCount));

                                                    break;
                                                }

                                                // A pause holds the download between 1 MiB writes
                                                // while the response stays open.
                                                ResumeSignal.WaitOne();

                                                 //Check AbortSignal
                                                if (bDownloadAbort) 
                                                {
                                                    // On abort during the read, the file is closed, the
                                                    // aborted handler runs, and a FileAborted completion
                                                    // reports the expected size; the finally blocks
                                                    // still dispose the streams and the response.
                                                    try
                                                    {
                                                        fileStream.Close();
                                                    }
                                                    catch
                                                    {}
                                                    onlineObject_DownloadAborted(sDestination);
                                                    vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.FileAborted, false, (long)fileSize, bSmallFile);
                                                    return;
                                                }

                                                try
                                                {
                                                    // currentOffset advances only after the write
                                                    // succeeds, so a later resume starts right after the
                                                    // last byte actually stored.
                                                    fileStream.Write(buffer, 0, bytesRead);
                                                    currentOffset += (ulong)bytesRead;
                                                }
                                                catch (IOException theIoExc)
                                                {
                                                    // Any IOException while writing locally is reported
                                                    // as DiskFullError and ends the download without a
                                                    // retry.
                                                    if (ologger != null) ologger.LogToFile("Downloading file from link ... IO EXeption while writing to local file Exc Message :::" + theIoExc.Message + "file ::: " + sDestination, GenieLog.LogActionStatus.none, GenieLog.LogActionType.comment);
                                                    if (stream != null)
                                                    {
                                                        stream.Close();
                                                    }

                                                    if (fileStream != null) //not in finally block
                                                    {
                                                        fileStream.Close();
                                                    }

                                                    if (request != null) //not in finally block
                                                    {
                                                        request.Abort();
                                                    }
                                                    vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.DiskFullError, false, 0, bSmallFile);
                                                    return;
                                                }

                                                // actualDownloaded is a field added to atomically;
                                                // it sums bytes over every download rather than per
                                                // file.
                                                Interlocked.Add(ref actualDownloaded, bytesRead);

                                                // Progress is raised under a lock on the delegate,
                                                // and BeginInvoke raises it asynchronously with the
                                                // bytes now in the file, the expected total and
                                                // lFileID.
                                                if (DownloadFromLinkProgressEvent != null)
                                                {
                                                    //if the event registered by other object then raise the event typed by it
                                                    lock (DownloadFromLinkProgressEvent)
                                                    {
                                                        DateTime dtNow = DateTime.Now;

                                                        // Fires only if at least 1000 ms have passed since
                                                        // the last event: after one at 5.2 s, a write at 5.9
                                                        // s is skipped and one at 6.3 s fires.
                                                        if (dtNow >= dtLastProgressEventFired.Add(new TimeSpan(0, 0, 0, 0, 1000)))
                                                        {
                                                            DownloadFromLinkProgressEvent.BeginInvoke(sDestination, fileStream.Length, (long)fileSize, 1, 0, lFileID, null, null);
                                                            dtLastProgressEventFired = dtNow;
                                                        }
                                                    }
                                                }
                                            }

                                            // This cleanup runs after both a normal end of the
                                            // stream and the retry break; Close on a stream that
                                            // is already closed does not throw, so the repeated
                                            // calls pass.
                                            if (stream != null)
                                            {
                                                stream.Close();
                                            }
                                            if (fileStream != null) //not in finally block
                                            {
                                                try
                                                {
                                                    fileStream.Close();
                                                }
                                                catch { }
                                            }
                                            if (request != null) //not in finally block
                                            {
                                                request.Abort();
                                            }
                                            fileStream.Close();

                                            // Only logs; success itself is reported after the
                                            // streams are disposed.
                                            if (!bRetry)
                                            {
                                                if (ologger != null) ologger.LogToFile(" Download Complete for the file  :::" + sDestination, GenieLog.LogActionStatus.none, GenieLog.LogActionType.comment);
                                                try
                                                {
                                                    var fileInfo = new FileInfo(sDestination);
                                                    if (ologger != null) ologger.LogToFile(string.Format("File download finished: \"{0}\" ### actual download size: {1} bytes", sDestination, fileInfo.Length));
                                                }
                                                catch (Exception) { }
                                            }
                                        }
                                        finally
                                        {
                                            if (fileStream != null)
                                                fileStream.Dispose();
                                        }
                                        stream.Close();
                                    }
                                }
                                finally
                                {
                                    if (stream != null)
                                        stream.Dispose();
                                }
                                // Success is reported with the size from the probe, which is 0
                                // when the server gave no Content-Length.
                                if (!bRetry)
                                {
                                    //send succes
                                    vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.Success, true, (long)fileSize, bSmallFile);
                                }

                                response.Close();
                            }
                            finally
                            {
                                if (response != null)
                                    response.Dispose();
                            }
                            // Leaves the inner loop on success. With bRetry set, the do-while
                            // sends a new request, including the range header while resume is
                            // still on.
                            if (!bRetry)
                            {
                                break; //return
                            }
                        }
                        catch (IOException ex1)
                        {
                            // Network read failures land here and are retried. The count is raised
                            // before the wait, so the first IOException waits 30 s, while the
                            // WebException path waits before raising it and so starts at 10 s.
                            if (ologger != null) ologger.LogToFile("IOException ::: Connection Error Downloading file from link  Exc Message :::" + ex1.Message + " fileName ::: " + sDestination, GenieLog.LogActionStatus.none, GenieLog.LogActionType.comment);
                            if (request != null) //not in finally block
                            {
                                request.Abort();
                            }
                            nRetryCount++;
                            Thread.Sleep(GetWaitTime(nRetryCount));
                            bRetry = true;
                        }
                        catch (UnauthorizedAccessException ex2)
                        {
                            // Lack of write access to the destination is reported as
                            // DiskFullError; bRetry is already false, so both loops end.
                            if (ologger != null) ologger.LogToFile("Downloading file from link ... IO Exception while writing to local file Exc Message :::" + ex2.Message + "fileName ::: " + sDestination, GenieLog.LogActionStatus.none, GenieLog.LogActionType.comment);
                            if (request != null) //not in finally block
                            {
                                request.Abort();
                            }
                            vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.DiskFullError, false, 0, bSmallFile);
                            break; //exit while
                        }
                        catch (WebException ex3)
                        {
                            if (ologger != null) ologger.LogToFile(" WebException ::: Connection Error Downloading file from link  Exc Message :::" + ex3.Message + "fileName ::: " + sDestination, GenieLog.LogActionStatus.none, GenieLog.LogActionType.comment);
                            if (request != null) //not in finally block
                            {
                                request.Abort();
                            }
                            // A server answer below 500 (a 4xx or 3xx status) is reported as
                            // NotFound and not retried. 5xx statuses and failures with no
                            // response, such as timeouts or name-resolution errors, are retried.
                            if (ex3.Response != null && (int)((HttpWebResponse)ex3.Response).StatusCode < 500)
                            {
                                vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.NotFound, false, 0, bSmallFile);
                                break;
                            }
                            Thread.Sleep(GetWaitTime(nRetryCount));
                            nRetryCount++;
                            bRetry = true;
                        }
                    } while (bRetry);
                }
                catch (Exception ex)
                {
                    // Any other exception is reported as EncryptionError, both as an error message
                    // and as the completion code, and ends the download.
                    if (ologger != null) ologger.LogToFile(" General Exception while Downloading file from link   Exc Message :::" + ex.Message, GenieLog.LogActionStatus.none, GenieLog.LogActionType.comment);
                    vSendErrorMessage(DalvoniaErrorCodes.EncryptionError, ex.Message);
                    vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.EncryptionError, false, 0, bSmallFile);
                    break;
                }
                catch
                {
                    // Catches exceptions that do not derive from Exception; no completion is sent
                    // on this path, so the list entries and the semaphore slot stay as they are.
                    if (ologger != null) ologger.LogToFile("Native Exception while Downloading file from link ", GenieLog.LogActionStatus.none, GenieLog.LogActionType.comment);
                    break;
                }
                finally
                {
                    // Set after each cycle that leaves no retry pending;
                    // vSendCompleteForDownloadFromLink sets it too, so it can be set twice for one
                    // file.
                    if(!bRetry)
                        oDownloadFromLinkComplete.Set();

                }
            } while (bRetry);

        }//end func

        /// <summary>
        /// Reports the end of a link download. Unless the code is FileAborted, it removes the file
        /// from lstActionFiles and from the pending link list, then raises
        /// DownloadFromLinkCompleteEvent with the ID found there, or 0 when the destination is
        /// absent. The finally sets oDownloadFromLinkComplete on every call and, for non-small
        /// files, releases one oDownLoadSemaphore slot, including on the aborted branch.
        /// </summary>
        private void vSendCompleteForDownloadFromLink(string sDestination,DalvoniaErrorCodes erroCode, bool Suceess, long nFileSize, bool bSmallFile)
        {
            try
            {
                // Aborted files stay in both collections and raise no completion event, so they
                // remain queued for the next pass of vProcessDownloadFromLink.
                if (erroCode != DalvoniaErrorCodes.FileAborted)
                {
                    //operation completed so we can remove from datastructure
                    bool bGetResult; OnlineFile oFile; ulong lFleId = 0;

                    // lstActionFiles is keyed by destination path, so this lookup ties the
                    // download back to its queued OnlineFile.
                    bGetResult = lstActionFiles.TryGetValue(sDestination, out oFile);
                    if (bGetResult)
                    {
                        lock (oLockObject)
                        {
                            lstActionFiles.Remove(sDestination);
                            lFleId = oFile.FiledID;
                            // Removing the entry from the pending link list is what lets the while
                            // loop in vProcessDownloadFromLink end.
                            if (lstFilesToBeDownloiadedFromLink.IndexOf(oFile) != -1)
                            {
                                lock (lstFilesToBeDownloiadedFromLink)
                                    lstFilesToBeDownloiadedFromLink.Remove(oFile);
                            }
                        }
                    }
                    object oLock;
                    // Works like a lock block: handlers run while this thread holds oLockObject,
                    // so other threads that lock it wait until every handler returns.
                    Monitor.Enter(oLock = oLockObject);
                    try
                    {
                        // Does nothing when no handler is attached.
                        DownloadFromLinkCompleteEvent?.Invoke(sDestination, Suceess, erroCode, lFleId);
                    }
                    finally
                    {
                        Monitor.Exit(oLock);
                    }
                }

            }
            catch (Exception ex)
            {
                // Exceptions, including ones from event handlers, are logged and swallowed, so the
                // finally still frees the slot and signals.
                if (ologger != null) ologger.LogToFile("Error creating the Download complete message! Continuing to next file.... EX ::::" + ex.Message, GenieLog.LogActionStatus.op, GenieLog.LogActionType.outputResult);

            }
            finally {
                ////////////////////////release Semaphore for the enroll avaiablity////////////////////
                if (!bSmallFile)
                {
                    // Small-file downloads do not release the semaphore here.
                    try
                    {
                        // A release beyond the semaphore's maximum throws SemaphoreFullException,
                        // which is ignored, so an extra completion does not fail.
                        this.oDownLoadSemaphore.Release();
                    }
                    catch (SemaphoreFullException exSemeaphroe) { }
                }
                // Wakes any thread waiting on oDownloadFromLinkComplete.
                oDownloadFromLinkComplete.Set();
            }

        }
        #endregion



        #region SetSettings
        /// <summary>
        /// Set Plugin Settings
        /// </summary>
        public void ForceSettings()
        {
            // Only clears bSetSettingCalled; it applies no settings itself.
            bSetSettingCalled = false;
        }
        #endregion
    }
}
