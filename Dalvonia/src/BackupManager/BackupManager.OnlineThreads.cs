/*
 * Starts the online manager work for backups on background threads and handles the events those
 * handlers raise. Each start method returns early once bBackupManagerAborted is set. It then
 * builds a handler for one job (upload, remove, purge, rename or deduplication check), subscribes
 * methods of this class to its events and sends a request carrying a new MachineInfo. The
 * bShouldStartOMFor flags are cleared while a handler is being started and set again when starting
 * fails. Event callbacks store speeds, log results and mark web-deleted paths as excluded in
 * Queue.xml and QueueGUI.xml. After deduplicated uploads they update the backup list, versioning
 * and overall progress.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Xml;
using GenieLog;
using LanreNor;
using Ionic.Zip;
using Dalvonia.CommonTypes;
using Dalvonia.Versioning;
using System.Windows;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        /// <summary>
        /// Stops the speed measurement of the upload handler. The field is only assigned on the
        /// upload thread, so it stays null until vStartOnlineManagerUploadThread has got that far,
        /// and the call is skipped in that case.
        /// </summary>
        private void AbortSpeedCalculation()
        {
            if (oUploadOnlineHandler != null)
            {
                oUploadOnlineHandler.AbortSpeed();
            }
        }

        #region - Online Manager Threads Declarations-
        /// <summary>
        /// Starts the upload handler on a new thread, kept in oUploadThread. Nothing starts after
        /// an abort or while CES is enabled. bShouldStartOMForUpload is cleared on the caller's
        /// thread before the new thread starts. It is set again only if building the handler or
        /// sending its request throws, so the flag is true again after a failed start.
        /// </summary>
        private void vStartOnlineManagerUploadThread()
        {
            if (bBackupManagerAborted)
                return;

            if (oSettings._DalvoniaCESConfig.CESEnabled)
            {
                // If CES is enabled, do not start Online Upload.
                return;
            }

            bShouldStartOMForUpload = false;

            oUploadThread = new Thread(() =>
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("Enter vStartOnlineManagerUploadThread ", LogActionStatus.Success, LogActionType.FileOperationUpload);
                    // The handler is stored in the shared field before its events are wired, so
                    // AbortSpeedCalculation can reach it from another thread from this point on.
                    oUploadOnlineHandler = new Upload();
                    oUploadOnlineHandler.OnlineHandlerActionCompleteEvent +=                    new OnlineHandlerBase.OnlineHandlerActionComplete(oUploadOnlineHandler_OnlineHandlerActionComplete);
                    oUploadOnlineHandler.OnlineHandlerErrorEvent +=                             new OnlineHandlerBase.OnlineHandlerError(oUploadOnlineHandler_OnlineHandlerError);
                    oUploadOnlineHandler.OnlineHandlerActionProgressEvent +=                    new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
                    oUploadOnlineHandler.UploadFilesCompleteEvent +=                            new OnlineHandlerBase.UploadFilesCompleteDelegate(oUploadOnlineHandler_UploadFilesCompleteEvent);
                    oUploadOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent +=           new OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate(OnlineHandler_WebDeletedFilesCompleteEvent);
                    oUploadOnlineHandler.ReportSpeedEvent +=                                    new OnlineHandlerBase.ReportSpeedDelegate(oUploadOnlineHandler_ReportSpeedEvent);
                    oUploadOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent +=                  new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);
                    // All events are subscribed before the request is sent, so reports raised
                    // while the request runs already reach these methods.
                    oUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and sets bShouldStartOMForUpload back to true. A
                    // ThreadAbortException is caught above without logging and leaves the flag
                    // cleared.
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Upload instance ... Ex.Message " + ex.Message, LogActionStatus.Success, LogActionType.FileOperationUpload);
                    bShouldStartOMForUpload = true;
                }
            });
            oUploadThread.Start();
        }

        /// <summary>
        /// Stores the latest upload speed in bytes reported by the upload handler. It is kept apart
        /// from dCurrentSpeed, which the compression plugin sets.
        /// </summary>
        void oUploadOnlineHandler_ReportSpeedEvent(double dSpeedinBytes)
        {
            dCalculatedUploadSpeed = dSpeedinBytes;
        }

        /// <summary>
        /// Sends a removal request for the given paths on a new thread. Unlike upload, purge and
        /// rename, this start has no flag: each call builds a new RemoveFile handler, replaces
        /// oRemoveOnlineHandler, and a failure is only logged.
        /// </summary>
        public void vStartOnlineManagerRemoveThread(List<string> lstRemovedFiles)
        {
            if (bBackupManagerAborted)
                return;

            new Thread(() => {
            try
            {
                oRemoveOnlineHandler = new RemoveFile(lstRemovedFiles);
                oRemoveOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oRemoveHandler_OnlineHandlerActionCompleteEvent);
                oRemoveOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oRemoveHandler_OnlineHandlerErrorEvent);
                oRemoveOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Remove instance ... Ex.Message " + ex.Message, LogActionStatus.Success, LogActionType.FileOperationUpload);
            }
            }).Start();
        }

        /// <summary>
        /// Only logs the response of a successful removal; nothing local changes.
        /// </summary>
        void oRemoveHandler_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerActionCompleteEvent --- Sucess Remove From Server  " + sXMLResponse, LogActionStatus.Success, LogActionType.FileOperationUpload);
        }

        /// <summary>
        /// Logs the error code and response of a failed removal; no retry is started here.
        /// </summary>
        void oRemoveHandler_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Remove ErrorCode : "+enumErrorCode + "Error Message : " + sXMLResponse, LogActionStatus.Success, LogActionType.FileOperationUpload);
        }

        /// <summary>
        /// Handles the list of paths reported as deleted on the web, which both the upload and the
        /// dedup handlers raise. The paths are written as excluded entries into QueueGUI.xml and
        /// then Queue.xml before WebDeletedfilesRecievedEvent is raised, so both queue files are
        /// written before any subscriber runs.
        /// </summary>
        public void OnlineHandler_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            CoreStaticMembers.ologger.LogToFile("OnlineHandler_WebDeletedFilesCompleteEvent .... BEGIN REMOVE FILES ", LogActionStatus.Success, LogActionType.OnlineManager);
            
            bAddtoQueGUIXML(lstWebDeletedFiles);
            AddToQueueXML(lstWebDeletedFiles);
            WebDeletedfilesRecievedEvent(lstWebDeletedFiles);
           
            CoreStaticMembers.ologger.LogToFile("OnlineHandler_WebDeletedFilesCompleteEvent .... END REMOVE FILES ", LogActionStatus.Success, LogActionType.OnlineManager);
        }

        /// <summary>
        /// Writes every given path as an excluded Item under a new Data root and saves the result
        /// as Queue.xml in the job folder. The document is built fresh on each call, so it holds
        /// only this call's paths, unlike bAddtoQueGUIXML, which merges into an existing file. A
        /// failing item is logged and skipped. A failure outside the loop, including the save,
        /// returns false.
        /// </summary>
        private bool AddToQueueXML(List<string> lstPaths)
        {
            string sQueuePath = Path.Combine(oSettings._DalvoniaPaths.JobFolder, "Queue.xml");

            XmlDocument oXmlDocument = new XmlDocument();
            try
            {
                XmlElement xmlData = oXmlDocument.CreateElement("Data");

                foreach (string path in lstPaths)
                {
                    // The path from the handler is converted to a local path first;
                    // sConvertFilePathFromRelative holds the drive and UNC rules.
                    string sLocalPath = sConvertFilePathFromRelative(path);
                    try
                    {
                        XmlElement xmlItem = oXmlDocument.CreateElement("Item");
                        XmlAttribute xmlAtrbType = oXmlDocument.CreateAttribute("type");
                        // A trailing backslash marks a directory. For example, C:\Data\ gives type
                        // 1 and path C:\Data, while C:\Data\a.txt gives type 0 and keeps its path
                        // unchanged.
                        xmlAtrbType.InnerText = sLocalPath.EndsWith(@"\") ? "1" : "0";
                        xmlItem.Attributes.Append(xmlAtrbType);
                        XmlAttribute xmlAtrbPath = oXmlDocument.CreateAttribute("path");
                        xmlAtrbPath.InnerText = sLocalPath.TrimEnd(new char[] { '\\' });
                        xmlItem.Attributes.Append(xmlAtrbPath);
                        XmlAttribute xmlAtrbExclude = oXmlDocument.CreateAttribute("exclude");
                        // exclude is set to 1 on every item this method writes.
                        xmlAtrbExclude.InnerText = "1";
                        xmlItem.Attributes.Append(xmlAtrbExclude);
                        xmlData.AppendChild(xmlItem);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + sLocalPath + "   Ex.Message ::: " + ex.Message, LogActionStatus.Success, LogActionType.OnlineManager);
                    }
                }

                oXmlDocument.AppendChild(xmlData);
                // The Data root is attached only after the loop, so items that failed to build are
                // simply absent from the saved file.
                Settings.SaveXml(oXmlDocument, sQueuePath);
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + ex.Message, LogActionStatus.Success, LogActionType.OnlineManager);
                return false;
            }
        }

        /// <summary>
        /// Marks each path as excluded in QueueGUI.xml. If the file exists it is loaded and updated
        /// in place: an Item whose path matches gets exclude set to 1, and any other path is
        /// appended as a new Item under Data. If the file is missing, a new document is built the
        /// same way AddToQueueXML builds one. Returns false when loading, building or saving fails
        /// as a whole.
        /// </summary>
        private bool bAddtoQueGUIXML(List<string> lstPaths)
        {
            string sQueuePathGUI = Path.Combine(oSettings._DalvoniaPaths.JobFolder, "QueueGUI.xml");
            if (File.Exists(sQueuePathGUI))
            {
                XmlDocument oXmlDocument = new XmlDocument();
                try
                {
                    oXmlDocument.Load(sQueuePathGUI);
                    foreach (string path in lstPaths)
                    {
                        string sPath = sConvertFilePathFromRelative(path);
                        // The path is trimmed of trailing backslashes to match how path attributes
                        // are stored. It is then passed through Settings.XPathLiteral to form the
                        // literal compared against @path in the query below.
                        string sPathLiteral = Settings.XPathLiteral(sPath.TrimEnd(new char[] { '\\' }));
                        try
                        {
                            // Only the first Item whose path matches is updated.
                            if (oXmlDocument.SelectSingleNode("Data/Item[@path=" + sPathLiteral + "]") != null)
                            {
                                XmlNode xmlEntryItem = oXmlDocument.SelectSingleNode("Data/Item[@path=" + sPathLiteral + "]");
                                XmlAttribute xmlAtrbExclude = oXmlDocument.CreateAttribute("exclude");
                                xmlAtrbExclude.InnerText = "1";
                                // Appending an attribute named exclude replaces any exclude
                                // attribute already on the node, so the entry becomes 1 without a
                                // second attribute. Its type attribute is left as it was.
                                xmlEntryItem.Attributes.Append(xmlAtrbExclude);
                            }
                            else
                            {
                                // New entries go under the existing Data root, and their type
                                // follows the same trailing-backslash rule as in AddToQueueXML.
                                XmlNode xmlData = oXmlDocument.SelectSingleNode("Data");
                                XmlElement xmlItem = oXmlDocument.CreateElement("Item");
                                XmlAttribute xmlAtrbType = oXmlDocument.CreateAttribute("type");
                                xmlAtrbType.InnerText = sPath.EndsWith(@"\") ? "1" : "0";
                                xmlItem.Attributes.Append(xmlAtrbType);
                                XmlAttribute xmlAtrbPath = oXmlDocument.CreateAttribute("path");
                                xmlAtrbPath.InnerText = sPath.TrimEnd(new char[] { '\\' });
                                xmlItem.Attributes.Append(xmlAtrbPath);
                                XmlAttribute xmlAtrbExclude = oXmlDocument.CreateAttribute("exclude");
                                xmlAtrbExclude.InnerText = "1";
                                xmlItem.Attributes.Append(xmlAtrbExclude);
                                xmlData.AppendChild(xmlItem);
                            }
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + sPath + "   Ex.Message ::: " + ex.Message, LogActionStatus.Success, LogActionType.OnlineManager);
                        }
                    }
                    // The loaded document is saved back even if some paths failed and were only
                    // logged.
                    Settings.SaveXml(oXmlDocument, sQueuePathGUI);
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + ex.Message, LogActionStatus.Success, LogActionType.OnlineManager);
                    return false;
                }
            }
            else
            {
                // With no QueueGUI.xml yet, a fresh Data document is built from this list alone,
                // the same way Queue.xml is.
                XmlDocument oXmlDocument = new XmlDocument();
                try
                {
                    XmlElement xmlData = oXmlDocument.CreateElement("Data");

                    foreach (string path in lstPaths)
                    {
                        string sLocalPath = sConvertFilePathFromRelative(path);
                        try
                        {
                            XmlElement xmlItem = oXmlDocument.CreateElement("Item");
                            XmlAttribute xmlAtrbType = oXmlDocument.CreateAttribute("type");
                            xmlAtrbType.InnerText = sLocalPath.EndsWith(@"\") ? "1" : "0";
                            xmlItem.Attributes.Append(xmlAtrbType);
                            XmlAttribute xmlAtrbPath = oXmlDocument.CreateAttribute("path");
                            xmlAtrbPath.InnerText = sLocalPath.TrimEnd(new char[] { '\\' });
                            xmlItem.Attributes.Append(xmlAtrbPath);
                            XmlAttribute xmlAtrbExclude = oXmlDocument.CreateAttribute("exclude");
                            xmlAtrbExclude.InnerText = "1";
                            xmlItem.Attributes.Append(xmlAtrbExclude);
                            xmlData.AppendChild(xmlItem);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + sLocalPath + "   Ex.Message ::: " + ex.Message, LogActionStatus.Success, LogActionType.OnlineManager);
                        }
                    }

                    oXmlDocument.AppendChild(xmlData);
                    Settings.SaveXml(oXmlDocument, sQueuePathGUI);
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + ex.Message, LogActionStatus.Success, LogActionType.OnlineManager);
                    return false;
                }
            }
        }

        /// <summary>
        /// Visits every directory below sDirectory and reports each one as deleted to the icon
        /// overlay and shell notification handlers; sDirectory itself is not reported here. The
        /// explicit stack keeps deep trees off the call stack. Each failure is logged at the level
        /// where it happens, so the walk goes on with the remaining directories.
        /// </summary>
        void UpdateRemovedDirectoriesOverlay(string sDirectory)
        {
            //Perform an iterative depth first search for directories and update their status to deleted.
            //We need to update their status as deleted to Overlay Handler and Shell Handler explicitly because unzipping
            //zip folder fires Deletion only for files.
            try
            {
                // 20 is only the starting capacity of the stack; it grows as needed.
                Stack<string> dirs = new Stack<string>(20);
                dirs.Push(sDirectory);

                while (dirs.Count > 0)
                {
                    // Popping the most recently pushed directory makes the walk depth first: the
                    // last subdirectory found is enumerated next.
                    string currentDir = dirs.Pop();
                    string[] subDirs;
                    try
                    {
                        subDirs = System.IO.Directory.GetDirectories(currentDir);
                    }
                    // An UnauthorizedAccessException exception will be thrown if we do not have
                    // discovery permission on a folder or file. A DirectoryNotFound exception
                    // will be raised if currentDir has been deleted meanwhile.
                    catch (UnauthorizedAccessException)
                    {
                        continue;
                    }
                    catch (System.IO.DirectoryNotFoundException)
                    {
                        continue;
                    }

                    foreach (string directoryPath in subDirs)
                    {
                        try
                        {
                            System.IO.DirectoryInfo oSubDir = new System.IO.DirectoryInfo(directoryPath);
                            // A reparse point such as a junction is reported under its target path
                            // when the target can be read. If reading the target throws, the
                            // link's own path is reported.
                            if ((oSubDir.Attributes & System.IO.FileAttributes.ReparsePoint) ==
                                System.IO.FileAttributes.ReparsePoint)
                            {
                                try
                                {
                                    // An inaccessible reparse point is skipped entirely: the
                                    // continue also skips the push, so nothing below it is
                                    // visited.
                                    if (JunctionPoint.IsReparsePointAccessible(directoryPath))
                                    {
                                        string sTarget = JunctionPoint.GetTarget(directoryPath, true);
                                        if (!string.IsNullOrEmpty(sTarget))
                                        {
                                            // Only the object used for reporting changes. The link
                                            // path in directoryPath is still what gets pushed and
                                            // enumerated later.
                                            oSubDir = new System.IO.DirectoryInfo(sTarget);
                                        }
                                    }
                                    else
                                        continue;
                                }
                                catch (Exception Ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + oSubDir.FullName, LogActionStatus.Success, LogActionType.FileOperationUpload);
                                    CoreStaticMembers.ologger.LogToFile("Exception: " + Ex.Message, LogActionStatus.Success, LogActionType.FileOperationUpload);
                                }
                            }

                            // The overlay and shell updates run together, gated only on the
                            // overlay handler being set.
                            if (CoreStaticMembers.oIconOverlayhandler != null)
                            {
                              CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(oSubDir.FullName);
                              CoreStaticMembers.oShellNotifyHandler.vRemoveItem(oSubDir.FullName, false);
                            }
                        }
                        catch (Exception Ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + directoryPath, LogActionStatus.Success, LogActionType.FileOperationUpload);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + Ex.Message, LogActionStatus.Success, LogActionType.FileOperationUpload);
                        }
                        
                        // The subdirectory is pushed even when its status update threw, so its
                        // children are still visited.
                        dirs.Push(directoryPath);
                    }
                }
            }
            catch (Exception Ex1)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sDirectory, LogActionStatus.Success, LogActionType.FileOperationUpload);
                CoreStaticMembers.ologger.LogToFile("Exception: " + Ex1.Message, LogActionStatus.Success, LogActionType.FileOperationUpload);
            }
        }

        /// <summary>
        /// Turns a slash-separated path from the online handler into a local path. Leading
        /// separators are stripped first. A separator at index 1 then means a drive letter, and a
        /// colon is inserted; otherwise the first segment is taken as a server and given a UNC
        /// prefix. For example, C/Users/a.txt becomes C:\Users\a.txt, /C/x becomes C:\x, and
        /// srv/share/f becomes \\srv\share\f.
        /// </summary>
        private string sConvertFilePathFromRelative(string sFilePath)
        {
            string sText = sFilePath;
            // On Linux the service keeps the local path itself ('/'-rooted, no drive).
            if (Path.DirectorySeparatorChar == '/' && sText.StartsWith("/")) return sText;
            sText = sText.Replace('/', Path.DirectorySeparatorChar);
            int nSeparatorIndex = -1;

            // The loop finds the first separator again after each removal, so any number of
            // leading separators is dropped. It ends once the first separator is not at index 0. A
            // path made only of separators ends up empty, which is logged and returns an empty
            // string.
            do
            {
                nSeparatorIndex = sText.IndexOf(Path.DirectorySeparatorChar);
                if (nSeparatorIndex == 0)
                {
                    sText = sText.Remove(0, 1);
                    if (string.IsNullOrEmpty(sText))
                    {
                        CoreStaticMembers.ologger.LogToFile("File path specified is invalid" + sFilePath, LogActionStatus.Success, LogActionType.BackupCESExclusions);
                        return string.Empty;
                    }
                }
            } while (nSeparatorIndex == 0);

            // A bare name such as a.txt has no drive or share part, so it is logged and the empty
            // string is returned.
            if (nSeparatorIndex == -1)
            {
                CoreStaticMembers.ologger.LogToFile("Invalid path specified for file" + sFilePath, LogActionStatus.Success, LogActionType.BackupCESExclusions);
                return string.Empty;
            }
            if (nSeparatorIndex == 1)
            {
                sText = sText.Insert(nSeparatorIndex, @":");
            }
            else
            {
                // Any first segment longer than one character is taken as a server name, so two
                // backslashes are prefixed to form a UNC path.
                sText = sText.Insert(0, "\\\\");
            }

            return sText;
        }

        /// <summary>
        /// Sends a purge request for the given deleted files on a new thread.
        /// bShouldStartOMForPurge is false only while the handler is built and its request sent. It
        /// is set back to true both when the send returns and when it throws.
        /// </summary>
        void vStartOnlineManagerPurgeThread(List<DeletedFile> lstDeletedFiles)
        {
            if (bBackupManagerAborted)
                return;

            new Thread(() =>
            {

                try
                {
                    bShouldStartOMForPurge = false;
                    oPurgeOnlineHandler = new Delete(lstDeletedFiles);
                    oPurgeOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent);
                    oPurgeOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oPurgeOnlineHandler_OnlineHandlerErrorEvent);
                    oPurgeOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                    bShouldStartOMForPurge = true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Purge instance ... Ex.Message " + ex.Message, LogActionStatus.Success, LogActionType.FileOperationUpload);
                    bShouldStartOMForPurge = true;
                }

            }).Start();
        }

        /// <summary>
        /// Runs vCallOnlineRename on a new thread so the caller does not wait for the request;
        /// after an abort nothing is started.
        /// </summary>
        void vStartOnlineManagerRenameThread(List<RenamedPath> lstRenamedFiles)
        {
            if (bBackupManagerAborted)
                return;

            new Thread(() =>
            {
                vCallOnlineRename(lstRenamedFiles);
            }).Start();
        }

        /// <summary>
        /// Builds a Rename handler for the renamed paths and sends its request on the calling
        /// thread. Its completion and delete-files events go to the purge callbacks, which do
        /// nothing, so errors are the only reports acted on, by logging. bShouldStartOMForRename is
        /// false while the request is being started and true afterwards, whether the start
        /// succeeded or threw.
        /// </summary>
        void vCallOnlineRename(List<RenamedPath> lstRenamedFiles)
        {
            try
            {
                bShouldStartOMForRename = false;
                oRenameOnlineHandler = new Rename(lstRenamedFiles);
                oRenameOnlineHandler.OnlineHandlerActionCompleteEvent +=                new OnlineHandlerBase.OnlineHandlerActionComplete(oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent);
                oRenameOnlineHandler.OnlineHandlerErrorEvent +=                         new OnlineHandlerBase.OnlineHandlerError(oRenameOnlineHandler_OnlineHandlerErrorEvent);
                oRenameOnlineHandler.OnlineHandleDeleteFilesCompleteEvent +=            new OnlineHandlerBase.OnlineHandleDeleteFilesCompleteDelegate(oPurgeOnlineHandler_OnlineHandleDeleteFilesCompleteEvent);
                oRenameOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                bShouldStartOMForRename = true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Rename instance ... Ex.Message " + ex.Message, LogActionStatus.Success, LogActionType.FileOperationUpload);
                bShouldStartOMForRename = true;
            }
        }

        #endregion

        #region - Online Manager Events -
        /// <summary>
        /// Logs a failed purge with its error code and response; nothing is retried here.
        /// </summary>
        void oPurgeOnlineHandler_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Remove ErrorCode : " + enumErrorCode + "Error Message : " + sXMLResponse, LogActionStatus.Success, LogActionType.FileOperationUpload);
        }

        /// <summary>
        /// Logs a failed rename with its error code and response; nothing is retried here.
        /// </summary>
        void oRenameOnlineHandler_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Rename ErrorCode : " + enumErrorCode + "Error Message : " + sXMLResponse, LogActionStatus.Success, LogActionType.FileOperationUpload);
        }

        /// <summary>
        /// Completion of purge and rename requests arrives here, and no action is taken on the
        /// response.
        /// </summary>
        void oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
        }

        /// <summary>
        /// Receives the dictionary reported when a rename's delete-files step completes, and takes
        /// no action on it.
        /// </summary>
        void oPurgeOnlineHandler_OnlineHandleDeleteFilesCompleteEvent(Dictionary<string, bool> filesStates)
        {
        }
        #endregion

        #region - Check Dedup Threads -
        /// <summary>
        /// Creates the OnlineManager instance to check against dedup
        /// </summary>
        void vStartOnlineManagerCheckDeDupThread()
        {
            // Starts or reuses the dedup handler on a new thread and sends a check request. This
            // entry is logged before the abort check, so a call made after an abort still appears
            // in the log.
            CoreStaticMembers.ologger.LogToFile("BEGIN  vStartOnlineManagerCheckDeDupThread .... ", LogActionStatus.Success, LogActionType.OnlineManager);

            if (bBackupManagerAborted)
                return;

            new Thread(() =>
            {
                try
                {
                    // The handler and its timer are built only while this flag is set. Later calls
                    // reuse the existing handler and only send a new request. A failure sets the
                    // flag back so the next call rebuilds the handler. The lock keeps a call made
                    // meanwhile from sending before the handler is built, or building a second.
                    lock (ODeDupLockObject)
                    {
                        if (bShouldStartOMForCheckDeDup)
                        {
                            CoreStaticMembers.ologger.LogToFile("Create CheckDeDup OnlinHandler Object ", LogActionStatus.Success, LogActionType.OnlineManager);
                            bShouldStartOMForCheckDeDup = false;

                            oCheckDeDupOnlineHandler = new GlobalDeDup();
                            oCheckDeDupOnlineHandler.OnlineHandlerActionCompleteEvent +=            new OnlineHandlerBase.OnlineHandlerActionComplete(oCheckDeDupOnlineHandler_OnlineHandlerActionComplete);
                            oCheckDeDupOnlineHandler.OnlineHandlerErrorEvent +=                     new OnlineHandlerBase.OnlineHandlerError(oCheckDeDupOnlineHandler_OnlineHandlerError);
                            oCheckDeDupOnlineHandler.OnlineHandlerActionProgressEvent +=            new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
                            oCheckDeDupOnlineHandler.DeDuplicationFailedEvent +=                    new OnlineHandlerBase.DeDuplicationCheckFailedDelegate(oCheckDeDupOnlineHandler_DeDuplicationFailedEvent);
                            oCheckDeDupOnlineHandler.UploadFilesCompleteEvent +=                    new OnlineHandlerBase.UploadFilesCompleteDelegate(oCheckDeDupOnlineHandler_UploadFilesCompleteEvent);
                            oCheckDeDupOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent +=   new OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate(OnlineHandler_WebDeletedFilesCompleteEvent);
                            oCheckDeDupOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent +=          new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);

                            // The timer of a handler built before (a failed request sets the flag
                            // back) is disposed, so only one timer ticks.
                            if (oGlobalDeDupTimer != null)
                            {
                                oGlobalDeDupTimer.Dispose();
                            }
                            oGlobalDeDupTimer = new System.Timers.Timer();
                            // 1000 ms times 15 gives 15 seconds. System.Timers.Timer repeats by
                            // default, so oGlobalDeDupTimer_Elapsed runs every 15 seconds until
                            // the timer is disposed or disabled.
                            oGlobalDeDupTimer.Interval = 1000 * 15;
                            oGlobalDeDupTimer.Elapsed +=new System.Timers.ElapsedEventHandler(oGlobalDeDupTimer_Elapsed);
                            oGlobalDeDupTimer.Enabled = true;
                        }
                    }
                    
                    CoreStaticMembers.ologger.LogToFile("WAITING BIGIN  vStartOnlineManagerCheckDeDupThread .... ", LogActionStatus.Success, LogActionType.OnlineManager);
                    // The second lock makes sends take turns: a request waits until any concurrent
                    // build or send has finished. The abort check sits under the same lock, so no
                    // request is sent from here once an abort has been seen.
                    lock (ODeDupLockObject)
                    {
                        if (bBackupManagerAborted)
                            return;

                        CoreStaticMembers.ologger.LogToFile("WAITING END  vStartOnlineManagerCheckDeDupThread .... ", LogActionStatus.Success, LogActionType.OnlineManager);
                        CoreStaticMembers.ologger.LogToFile("Send CheckDeDup Request to OM ", LogActionStatus.Success, LogActionType.OnlineManager);
                        oCheckDeDupOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                    }
                   
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM CheckDeDup instance ... Ex.Message " + ex.Message, LogActionStatus.Success, LogActionType.FileOperationUpload);
                    // A failed build or send sets the flag back, so the next call builds a fresh
                    // handler and timer. A ThreadAbortException leaves the flag as it is.
                    bShouldStartOMForCheckDeDup = true;
                }
            }).Start();
        }

        /// <summary>
        /// Forwards user flags reported by the upload or dedup handler to subscribers of
        /// BackupManagerUserFlagsUpdatedEvent. With no subscriber the flags are dropped.
        /// </summary>
        void oCheckDeDupOnlineHandler_UserFlagsUpdateEvent(int nFlags)
        {
            if (BackupManagerUserFlagsUpdatedEvent != null)
            {
                BackupManagerUserFlagsUpdatedEvent(nFlags);
            }
        }

        /// <summary>
        /// Processes a batch of files the dedup handler reports as uploaded. filesName and
        /// errorCode are read at the same index, so errorCode must be at least as long. Each file
        /// is removed from the backup list. Then either its temporary thumbnail is deleted, or a
        /// version is recorded and one dedup slot is released. Successful files also go through
        /// hybrid backup when it is enabled, and afterwards the overall progress is recomputed.
        /// </summary>
        void oCheckDeDupOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile("Begin  oCheckDeDupOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, LogActionStatus.Success, LogActionType.OnlineManager);

            for (int i = 0; i < filesName.Length; i++)
            {
                // An abort stops the batch part-way and returns before the uploaded count and the
                // progress are updated.
                if (bBackupManagerAborted)
                    return;

                string sFileName = sDecodeFrom64(filesName[i].sFileName);
                // Waits on the backup list's eventWaitForBulkProcessing handle before each
                // removal. If the handle is never signalled, this callback blocks here.
                m_backupList.eventWaitForBulkProcessing.WaitOne();
                m_backupList.RemoveEntry(new FileInfo(sFileName));

                // A GUID with the .sgsthumb extension marks a thumbnail. The file named after the
                // decoded GUID is deleted from the temp folder, and no version is recorded and no
                // semaphore slot released for it.
                if (Path.GetExtension(filesName[i].sFileGUID) == ".sgsthumb")
                {
                    File.Delete(Path.Combine(CoreStaticMembers.oSettings.TempFolderPath, Path.GetFileName(sDecodeFrom64(filesName[i].sFileGUID))));
                }
                else if (CoreStaticMembers.oVersioningManager != null)
                {
                    // lModificationDate is a Windows FILETIME value and is converted as UTC for
                    // the version entry.
                    CoreStaticMembers.oVersioningManager.AddItem(sFileName, DateTime.FromFileTimeUtc(filesName[i].lModificationDate), filesName[i].lFileSize, filesName[i].nFileFlags);
                    try
                    {
                        // Each versioned file frees one slot of oDeDupTempLimitSemaphore. If the
                        // semaphore is already at its maximum count, Release throws
                        // SemaphoreFullException, which is ignored.
                        oDeDupTempLimitSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    {
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");
                }

                // Hybrid backup runs only for files whose code is Success and only when
                // EnbaleHybridBackup is on. Any exception from it is swallowed so the rest of the
                // batch continues.
                if (errorCode[i] == DalvoniaErrorCodes.Success)
                {
                    try
                    {
                        Settings oCurrentSettings = Settings.GetInstance();
                        if (oCurrentSettings._Configurations.EnbaleHybridBackup)
                        {
                            ApplyHybridBackup(filesName[i], sFileName, false, false, true, "");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // With 120 populated files, batches totalling 30 give 25 percent. When the count
            // reaches exactly 120 the result is 100, and both counters are reset for the next run.
            // With nPopulatedCount at 0 the progress is left unchanged, avoiding a division by
            // zero.
            nUploadedCountPerBackupRun = nUploadedCountPerBackupRun + filesName.Length;

            if (oFilesPopulator.nPopulatedCount > 0)
            {
                dTotalProgress = ((double)nUploadedCountPerBackupRun / (double)oFilesPopulator.nPopulatedCount) * 100;
                if (dTotalProgress == 100)
                {
                    nUploadedCountPerBackupRun = 0;
                    oFilesPopulator.nPopulatedCount = 0;
                }
            }

            CoreStaticMembers.ologger.LogToFile("End  oCheckDeDupOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, LogActionStatus.Success, LogActionType.OnlineManager);
        }
        #endregion

        #region Compression Plugin Events

        /// <summary>
        /// Stores the speed reported by the compression plugin in dCurrentSpeed, apart from
        /// dCalculatedUploadSpeed, which the upload handler sets.
        /// </summary>
        void _ICompressorBackupPlugin_ReportedSpeedEvent(double dSpeed)
        {
            dCurrentSpeed = dSpeed;
        }

        /// <summary>
        /// Same as the compression progress report except for the Hybrid state. Each
        /// report describes a single file.
        /// </summary>
        private void HybridProgress(string sFileName, double dPercentage, double dWholePercentage)
        {
             BackupProgressInfo oBackupInfo = new BackupProgressInfo();
             oBackupInfo.sFullFileName = sFileName;
             // Only the file name part is shown; for example, C:\Docs\a.txt gives a.txt, while the
             // full path stays in sFullFileName.
             oBackupInfo.sFileName = Path.GetFileName(oBackupInfo.sFullFileName);
             oBackupInfo.enumProgressState = BackupProgressState.Hybrid;
             oBackupInfo.dFileProgressPercentage = dPercentage;
             oBackupInfo.nFilesCount = 1;
             BackupManagerProgressEvent(oBackupInfo);
        }

        /// <summary>
        /// Forwards a compression plugin progress report as a one-file progress event. It is built
        /// the same way as in HybridProgress but carries the Uploading state.
        /// </summary>
        private void _ICompressorBackupPlugin_ReportedProgressEvent(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo oBackupInfo = new BackupProgressInfo();
            oBackupInfo.sFullFileName = sFileName;
            oBackupInfo.sFileName = Path.GetFileName(oBackupInfo.sFullFileName);
            oBackupInfo.enumProgressState = BackupProgressState.Uploading;
            oBackupInfo.dFileProgressPercentage = dPercentage;
            oBackupInfo.nFilesCount = 1;
            BackupManagerProgressEvent(oBackupInfo);
        }

        #endregion
    }
}
