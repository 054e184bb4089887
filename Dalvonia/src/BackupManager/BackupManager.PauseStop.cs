/*
 * Pauses, resumes and stops a running backup by passing each control call to the parts of the
 * pipeline: the file populator, the shared pause events, the compressor and hash plugins, the
 * online handlers, the delta managers and the VSS snapshot. Pause and a soft Stop reset the pause
 * events and set the paused or soft-aborted flags, and Resume sets the events again. A hard Stop
 * saves and then drops the backup list, stops the timers and the watcher, aborts the handlers and
 * closes the dedup semaphore, so a later run must rebuild that state. vAbrotFile takes single
 * files out of every stage and cache, AddQueueItems starts scans for new paths, and the worker
 * callbacks run DoBackup and record that it finished.
 */
using GenieLog;
using Ionic.Zip;
using Microsoft.Win32;
using static Dalvonia.Scanner;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Dalvonia.CommonTypes;
using Dalvonia.ContinueBackupManager;
using Dalvonia.DataXMlHandler;
using Dalvonia.DeltaManagers;
using Dalvonia.HybridBackup;
using Dalvonia.VersioningManager;
using LanreNor;
using DalvoniaWatcher;
namespace Dalvonia.BackupManager
{
	internal partial class BackupManager
	{
        /// <summary>
        /// Starts one SearchDir per key of addedItems, each against the shared m_backupList and
        /// each with its own new ScanOptions that carry the excluded-paths list, the global
        /// auto-exclude rules and the non-local-drive setting. The ItemType values are never read,
        /// and an empty dictionary does nothing.
        /// </summary>
        public void AddQueueItems(Dictionary<string, ItemType> addedItems)
        {
            foreach (string path in addedItems.Keys)
            {
                ScanOptions currentScanoption = new ScanOptions();
                currentScanoption.CreateExcludedPathsList();
                currentScanoption.AddGlobalRules(this._autoExcludeAndFiltersPaths);
                currentScanoption.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;

                SearchDir threadSearch = new SearchDir(path, m_backupList);
                threadSearch.oScanOption = currentScanoption;
                threadSearch.StartSearching(false);
                
            }
        }

		/// <summary>
		/// An existing watcher is stopped and reused, and a new one is created only when none
		/// exists. The watcher is started in either case. Handlers are changed only when the
		/// watcher setting is on; when it is off they are neither removed nor added, so a reused
		/// watcher keeps whatever handlers were attached before.
		/// </summary>
		public void RestartWatcher(bool bForceAddDrives = false)
		{
			if (oWatcher != null)
			{
				oWatcher.vStopWatcher();
			}
			else
			{
				oWatcher = new DalvoniaWatcher.DalvoniaWatcher();
			}

			if (Settings.GetInstance().EnableWatcher())
			{
				// Removed first, so a watcher that is reused holds each handler once.
				oWatcher.eventFileChanged -= new DalvoniaWatcher.DalvoniaWatcherEvents.FileChangeEventDelegate(oWatcher_eventFileChanged);
				oWatcher.eventFolderChanged -= new DalvoniaWatcherEvents.FolderChangeEventDelegate(oWatcher_eventFolderChanged);
				oWatcher.eventFileDeleted -= new DalvoniaWatcherEvents.FileDeletedEventDelegate(oWatcher_eventFileDeleted);
				oWatcher.eventDriveConected -= new DalvoniaWatcherEvents.DriveConnectedEventDelegate(oWatcher_eventDriveConected);
				oWatcher.eventFileChanged += new DalvoniaWatcher.DalvoniaWatcherEvents.FileChangeEventDelegate(oWatcher_eventFileChanged);
				oWatcher.eventFolderChanged += new DalvoniaWatcherEvents.FolderChangeEventDelegate(oWatcher_eventFolderChanged);
				oWatcher.eventFileDeleted += new DalvoniaWatcherEvents.FileDeletedEventDelegate(oWatcher_eventFileDeleted);
				oWatcher.eventDriveConected += new DalvoniaWatcherEvents.DriveConnectedEventDelegate(oWatcher_eventDriveConected);

			}

			// Runs even when EnableWatcher is false. The watcher gets the data XML path, the
			// auto-exclude XML path and bForceAddDrives as passed.
			oWatcher.vStartWatcher(CoreStaticMembers.oSettings.DataXMLFilePath, CoreStaticMembers.oSettings.AutoExcludeXMLFilePath, bForceAddDrives);
		}


		/// <summary>
		/// Resetting the two ManualResetEvents blocks any thread that next waits on them until
		/// Resume sets them. The plugins and the upload, dedup and thumbs handlers are paused. The
		/// delta operations are aborted rather than paused, and the VSS snapshot is signalled and
		/// disposed. The rename, purge and remove handlers are not paused here, although
		/// vResumeOnlineHandlers resumes them.
		/// </summary>
		public void Pause()
		{
			try
			{
				if (oFilesPopulator != null && oFilesPopulator.MrePauseEvent != null)
				{
					oFilesPopulator.MrePauseEvent.Reset();
				}

                if (mrePauseEvent != null)
                    mrePauseEvent.Reset();

                if (_ICompressorBackupPlugin != null)
                    _ICompressorBackupPlugin.vPause();
                if (_IHashGeneratorPlugin != null)
                    _IHashGeneratorPlugin.vPause();
                
                if (oUploadOnlineHandler != null)
                oUploadOnlineHandler.vPause();

                if (oCheckDeDupOnlineHandler != null)
                    oCheckDeDupOnlineHandler.vPause();

                if (this.oThumbsUploadOnlineHandler != null)
                    this.oThumbsUploadOnlineHandler.vPause();

				CoreStaticMembers.ologger.LogToFile("BackupManager :::  Pause.... BEGIN Abort XDelta Objects ", LogActionStatus.SUCCESS, LogActionType.NONE);

				if (this._BlManager != null)
				{
					this._BlManager.AbortXDeltaOPs();
				}
				if (this._rsManager != null)
				{
					this._rsManager.AbortRSyncOPs();
				}
               
                // AbortVSS signals the named abort event outside the lock. The snapshot is then
                // disposed under VssInstanceLock, the same lock that Stop takes for this step.
                AbortVSS();
                lock (VssInstanceLock)
                {
                    if (_VSSManager != null)
                    {
                        _VSSManager.DisposeSnapshot();
                    }
                }
                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Pause.... END Abort XDelta Objects ", LogActionStatus.SUCCESS, LogActionType.NONE);
                // The flags are set last, so if any earlier call throws, the catch only logs and
                // both flags keep their old values.
                bBackupManagerPaused = true;
				bBackupManagerResumed = false;
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException("Could not pause backup", ex);
			}

		}

		
		/// <summary>
		/// Clears the soft-aborted flag. bBackupManagerResumed is set only when CES is off. The
		/// populator's event is set before the network check, so file population carries on even
		/// when that check ends the call early.
		/// </summary>
		public void Resume(bool bCheckNetworkConfig = true, bool bResumeFromCSE = false)
		{
			CoreStaticMembers.ologger.LogToFile("BackupManager :::  Resume ... BEGIN ", LogActionStatus.SUCCESS, LogActionType.NONE);
			try
			{
                bool bCSEEnabled = oSettings._DalvoniaCESConfig.CESEnabled;
                bBackupManagerSoftAbortedStatus = false;               

				if (!bCSEEnabled)
					bBackupManagerResumed = true;

				if (this.oFilesPopulator != null && this.oFilesPopulator.MrePauseEvent != null)
				{
					this.oFilesPopulator.MrePauseEvent.Set();
				}
				#region network changed

				// When the network handler returns true, only the paused flag is cleared.
				// mrePauseEvent stays reset, and the handlers, the plugins and the cache counters
				// are left as they are.
				if (bCheckNetworkConfig && bHandleNetworkConnection(true))
				{
					bBackupManagerPaused = false;
					return;
				}
				#endregion

				if (this.mrePauseEvent != null)
				{
					this.mrePauseEvent.Set();
				}

				vResumeOnlineHandlers(bResumeFromCSE);

				CoreStaticMembers.ologger.LogToFile("BackupManager :::  Resume ... bCSEEnabled value :" + bCSEEnabled, LogActionStatus.SUCCESS, LogActionType.NONE);

				// With CES on, and the call not coming from CES, every list entry is put back to
				// not processed.
				if (bCSEEnabled && !bResumeFromCSE)
				{
					if (m_backupList != null)
					{
						m_backupList.vUpdateListToNotProcessedState();
					}
				}

                // Errors from the plugin resume calls are swallowed, so the state reset below
                // still runs.
                try
                {
                    if (_ICompressorBackupPlugin != null)
                        _ICompressorBackupPlugin.vResume();
                    if (_IHashGeneratorPlugin != null)
                        _IHashGeneratorPlugin.vResume();
                }
                catch
                {
                }


				bBackupManagerPaused = false;
				bDedupQueCompleteRecieved = true;
				nLastCheckTime = DateTime.Now;
				// The cache size and file count are zeroed, and vGetChachCountAndSize then fills
				// them in again. nLastCheckTime restarts from now.
				lBackupCacheSize = 0;
				nBackupCacheFilesCount = 0;
				vGetChachCountAndSize();
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException("Could not resume backup", ex);
			}
		}

		
		/// <summary>
		/// The upload handler is touched only when CES is off. With bResumeFromCSE it is not
		/// resumed; a new upload thread is started instead. The other handlers are resumed whenever
		/// they exist, whatever the CES state.
		/// </summary>
		public void vResumeOnlineHandlers(bool bResumeFromCSE = false)
		{
			CoreStaticMembers.ologger.LogToFile("BackupManager :::  vResumeOnlineHandlers ... BEGIN ", LogActionStatus.SUCCESS, LogActionType.NONE);
			bool bCSEEnabled = oSettings._DalvoniaCESConfig.CESEnabled;
			if (this.oUploadOnlineHandler != null && !bCSEEnabled)
			{
				if (!bResumeFromCSE)
				{
					this.oUploadOnlineHandler.vResume();
				}
				else
				{
					CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE ...... vResumeOnlineHandlers", LogActionStatus.SUCCESS, LogActionType.ERROR);
					vStartOnlineManagerUploadThread();
				}
				
			}
			if (this.oCheckDeDupOnlineHandler != null)
			{
				this.oCheckDeDupOnlineHandler.vResume();
			}
			if (this.oRenameOnlineHandler != null)
			{
				this.oRenameOnlineHandler.vResume();
			}
			if (this.oPurgeOnlineHandler != null)
			{
				this.oPurgeOnlineHandler.vResume();
			}
			if (this.oRemoveOnlineHandler != null)
			{
				this.oRemoveOnlineHandler.vResume();
			}
			if (this.oThumbsUploadOnlineHandler != null)
			{
				this.oThumbsUploadOnlineHandler.vResume();
			}
			CoreStaticMembers.ologger.LogToFile("BackupManager :::  vResumeOnlineHandlers ... END ", LogActionStatus.SUCCESS, LogActionType.NONE);
		}

		/// <summary>
		/// Holds timerLockObject, the lock ResetOnlineThreads also takes, so the two resets never
		/// run at the same time.
		/// </summary>
		public void ResetDedupThread()
		{
			CoreStaticMembers.ologger.LogToFile("Entering reset lock");
			lock (timerLockObject)
			{
				CoreStaticMembers.ologger.LogToFile(" ENTER LOCKED ResetDedupThread ", LogActionStatus.SUCCESS, LogActionType.NONE);
				CoreStaticMembers.ologger.LogToFile("STARTING CheckDeDup INSTANCE .... ResetOnlineThreads", LogActionStatus.SUCCESS, LogActionType.NONE);
				vStartOnlineManagerCheckDeDupThread();
				CoreStaticMembers.ologger.LogToFile(" END LOCKED ResetDedupThread ", LogActionStatus.SUCCESS, LogActionType.NONE);
			}
		}

		/// <summary>
		/// Sets bRunCheckDeDupNow even when there is no upload handler. With a handler, the handler
		/// is aborted first, then its thread is aborted, with any exception swallowed, and then a
		/// new upload thread is started.
		/// </summary>
		public void ResetOnlineThreads()
		{
			CoreStaticMembers.ologger.LogToFile("Entering reset lock");
			lock (timerLockObject)
			{
				CoreStaticMembers.ologger.LogToFile(" ENTER LOCKED ResetOnlineThreads ", LogActionStatus.SUCCESS, LogActionType.NONE);

				bRunCheckDeDupNow = true;
				if (this.oUploadOnlineHandler != null)
				{
					// This fixed 500 ms wait happens while timerLockObject is held, so a
					// concurrent ResetDedupThread waits behind it as well.
					Thread.Sleep(500);
					CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() BEGIN .... ResetOnlineThreads", LogActionStatus.SUCCESS, LogActionType.NONE);
					this.oUploadOnlineHandler.vAbrot();
					CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() ENED .... ResetOnlineThreads", LogActionStatus.SUCCESS, LogActionType.NONE);

					if (this.oUploadThread != null)
					{
						try
						{
							this.oUploadThread.Abort();
						}
						catch (Exception)
						{
						}
					}
					CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE .... ResetOnlineThreads", LogActionStatus.SUCCESS, LogActionType.NONE);
					vStartOnlineManagerUploadThread();
				}
			}
			CoreStaticMembers.ologger.LogToFile(" END LOCKED ResetOnlineThreads ", LogActionStatus.SUCCESS, LogActionType.NONE);
		}

		/// <summary>
		/// The setting gives the name of a system-wide event. If no event of that name exists,
		/// OpenExisting throws WaitHandleCannotBeOpenedException, which is swallowed, so the call
		/// does nothing. An empty or missing setting skips the attempt.
		/// </summary>
		public void AbortVSS()
		{
			string strValue = Settings.GetInstance().GetValue("mutexs:GUID_VSS_ABORT_MUTEX", Settings.SettingsType.CONSTANT);

			if (!string.IsNullOrEmpty(strValue))
			{
				try
				{
					EventWaitHandle abortEvent = System.Threading.EventWaitHandle.OpenExisting(strValue);
					abortEvent.Set();

				}
				catch (System.Exception)
				{
				}
			}
		}

		/// <summary>
		/// Does nothing when the list is null. A failed dump is only logged, and the method returns
		/// normally.
		/// </summary>
		public void DumpPendingFiles()
		{
			if (this.m_backupList != null)
			{
				if (!this.m_backupList.DumpToDisk())
                {
                    CoreStaticMembers.ologger.LogError("Failed dumping backup list to disk");
                }
			}
		}

		/// <summary>
		/// Two modes. A soft abort works like Pause but also sets the soft-aborted flag, and it
		/// keeps the backup list and timers. A hard stop saves the list to disk, stops the timers
		/// and workers, closes the versioning database and then drops the list; Start begins anew.
		/// </summary>
		public void Stop(bool bSoftAbort = false, bool bStopFromCSE = false)
		{
		    CoreStaticMembers.ologger.LogToFile("Stop Backup");
		    // Logs the caller's full stack on each call, so the log shows which path asked for the
		    // stop.
		    CoreStaticMembers.ologger.LogToFile("Trace: " + Environment.StackTrace);
		    CoreStaticMembers.ologger.LogToFile("Soft Abort: " + bSoftAbort);
            if (bSoftAbort)
			{
                // Both branches clear bProcessingStarted.
                bProcessingStarted = false;
				if (this.mrePauseEvent != null)
				{
					this.mrePauseEvent.Reset();
				}

				bBackupManagerSoftAbortedStatus = true;

                bool bCSEEnabled = oSettings._DalvoniaCESConfig.CESEnabled;
                CoreStaticMembers.ologger.LogToFile("OnlineHandlerSet: " + (this.oUploadOnlineHandler != null));
				if (this.oUploadOnlineHandler != null)
				{
                    
					// With CES on, the upload handler and its thread are aborted, unless the stop
					// came from CES, in which case the handler is left running. With CES off it is
					// only paused.
					if (bCSEEnabled)
					{
                        if (!bStopFromCSE)
						{
							CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() BEGIN .... BackupManager Stop", LogActionStatus.SUCCESS, LogActionType.NONE);
							this.oUploadOnlineHandler.vAbrot();
							CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() ENED .... BackupManager Stop", LogActionStatus.SUCCESS, LogActionType.NONE);

							if (this.oUploadThread != null)
							{
								try
								{
									this.oUploadThread.Abort();
								}
								catch (Exception)
								{

								}
							}
						}
					}
					else
					{
                        CoreStaticMembers.ologger.LogToFile("Pausing online handler");
						this.oUploadOnlineHandler.vPause();
					}
				}

				// Unlike Pause, a soft stop also pauses the purge and rename handlers, but it
				// leaves the populator's pause event set.
				if (this.oCheckDeDupOnlineHandler != null)
				{
                    CoreStaticMembers.ologger.LogToFile("Pausing dedup handler");
                    this.oCheckDeDupOnlineHandler.vPause();
				}


				if (this.oPurgeOnlineHandler != null)
				{
				    CoreStaticMembers.ologger.LogToFile("Pausing purge handler");
                    this.oPurgeOnlineHandler.vPause();
				}

				if (this.oThumbsUploadOnlineHandler != null)
				{
				    CoreStaticMembers.ologger.LogToFile("Pausing thumbs handler");
                    this.oThumbsUploadOnlineHandler.vPause();
				}

				if (this.oRenameOnlineHandler != null)
				{
				    CoreStaticMembers.ologger.LogToFile("Pausing rename handler");
                    this.oRenameOnlineHandler.vPause();
				}

                if (_ICompressorBackupPlugin != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Pausing compressor handler");
                    _ICompressorBackupPlugin.vPause();
                }
                if (_IHashGeneratorPlugin != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Pausing Hash generator handler");
                    _IHashGeneratorPlugin.vPause();
                }

				CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... BEGIN Abort XDelta Objects ", LogActionStatus.SUCCESS, LogActionType.NONE);
				if (this._BlManager != null)
				{
					this._BlManager.AbortXDeltaOPs();
				}

				if (this._rsManager != null)
				{
					this._rsManager.AbortRSyncOPs();
				}
           
                AbortVSS();   
				lock (VssInstanceLock)
				{
                    if (_VSSManager != null)
					{
						_VSSManager.DisposeSnapshot();
					} 
				}	                    

				// The reference is dropped only when the disconnect succeeds. On an exception the
				// field keeps the old object, so a later Stop tries to disconnect it again.
				if (_hybridDB != null)
				{
					try
					{
						_hybridDB.DisconnectDB();
						_hybridDB = null;
                        
					}
					catch (Exception ex)
					{
						CoreStaticMembers.ologger.LogException("Excpetion disconnecting Hybrid DB", ex);
					}
                }

                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... END Abort XDelta Objects ", LogActionStatus.SUCCESS, LogActionType.NONE);

				// Every file in the cache directory is deleted. For each one whose extension is
				// exactly ".gsxml", the original path is read first and its list entry is marked
				// NotProcessed. For example, "x.gsxml" is read and then deleted, while "x.GSXML"
				// fails the ordinal comparison and is only deleted.
				if (bCSEEnabled && !bStopFromCSE)
				{
					if (!string.IsNullOrEmpty(oSettings._DalvoniaPaths.BackupCacheDirectory))
					{
						string[] arrCacheFiles = Directory.GetFiles(oSettings._DalvoniaPaths.BackupCacheDirectory);

                        foreach (string strFilepath in arrCacheFiles)
                        {
							try
                            {
								if (Path.GetExtension(strFilepath) == ".gsxml")
								{
									string strOriginalFilePath = string.Empty;

									strOriginalFilePath = sGetFilePathFromGSXMl(strFilepath);

									if (strOriginalFilePath != string.Empty)
									{
										this.m_backupList.GetEntry(strOriginalFilePath).enumFileStatus = BackupItemStatus.NotProcessed;
									}
								}
							}
							catch (Exception)
							{
								// Any failure while reading the descriptor or marking the entry
								// lands here, and the finally block still deletes the file.
								CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... Exception while deleting file from backupcache : File Name " + strFilepath, LogActionStatus.SUCCESS, LogActionType.NONE);
							}
							finally
							{
								// Deleted after its descriptor has been read.
								try
								{
									System.IO.File.Delete(strFilepath);
								}
								catch
								{

								}
							}
						}
					}
				}
			}
			else
			{
                // The hard stop saves the pending list first, while m_backupList still exists; the
                // list is terminated and set to null near the end of this branch.
                bProcessingStarted = false;
                DumpPendingFiles();

				// Setting this event releases any thread waiting for cache space. The aborted
				// flags are only set further down.
				if (eventCahcelimitReached != null)
				{
					eventCahcelimitReached.Set();
				}

				// The UI status timer is stopped and dropped. The other timers are only stopped
				// and keep their objects.
				if (this.oSendUIStatus != null)
				{
					this.oSendUIStatus.Stop();
					this.oSendUIStatus = null;
				}
				if (this.oOnlineDeleteTimer != null)
				{
					this.oOnlineDeleteTimer.Stop();
				}
				if (this.oOnlineRenameTimer != null)
				{
					this.oOnlineRenameTimer.Stop();
				}
				if (this.oFilesPopulator != null)
				{
					this.oFilesPopulator.Cancel();
				}
				if (this.oGlobalDeDupTimer != null)
				{
					this.oGlobalDeDupTimer.Stop();
				}

                if (this.CheckUploadArchiveTimer != null)
                {
                    this.CheckUploadArchiveTimer.Stop();
                }
                if (_backupArchiveManager != null)
                {
                    _backupArchiveManager.AbortArchive();
                }   

				

				// Releases a thread waiting for the run-now signal.
				if (this.eventRunBackupNow != null)
				{
					this.eventRunBackupNow.Set();
				}
				// Sets the aborted flags and clears the soft-aborted flag, so a soft stop followed
				// by a hard stop ends as a hard stop.
				bBackupManagerAbortedStatus = true;
				bBackupManagerSoftAbortedStatus = false;
				bBackupManagerAborted = true;

				// oUploadThread is not null-checked here, so a NullReferenceException is caught by
				// the empty catch.
				if (this.oUploadOnlineHandler != null)
				{
					this.oUploadOnlineHandler.vAbrot();
					try
					{
						this.oUploadThread.Abort();
					}
					catch (Exception)
					{

					}
				}

				if (this.oCheckDeDupOnlineHandler != null)
				{
					this.oCheckDeDupOnlineHandler.vAbrot();
				}

				if (this.oPurgeOnlineHandler != null)
				{
					this.oPurgeOnlineHandler.vAbrot();
				}

				if (this.oRenameOnlineHandler != null)
				{
					this.oRenameOnlineHandler.vAbrot();
				}

                // On a hard stop the plugins are paused, not aborted.
                if (_ICompressorBackupPlugin != null)
                    _ICompressorBackupPlugin.vPause();
                if (_IHashGeneratorPlugin != null)
                    _IHashGeneratorPlugin.vPause(); 

                if (this.oWatcher != null)
				{
					this.oWatcher.vStopWatcher();
				}

				// Terminate Backup Manager Versioning
				if (CoreStaticMembers.oVersioningManager != null)
				{
					CoreStaticMembers.oVersioningManager.vTerminateDBVersioningManager();
				}
				// Resets the populated count so the next run counts from zero.
				if (this.oFilesPopulator != null)
				{
					this.oFilesPopulator.nPopulatedCount = 0;
				}

				// After Close, any later Wait or Release on this semaphore throws
				// ObjectDisposedException; Start makes a new one.
				this.oDeDupTempLimitSemaphore.Close();
				// Repeats the delta abort and the VSS dispose from the soft path, with the same
				// lock order.
				CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... BEGIN Abort XDelta Objects ", LogActionStatus.SUCCESS, LogActionType.NONE);
				if (this._BlManager != null)
				{
					this._BlManager.AbortXDeltaOPs();
				}
				if (this._rsManager != null)
				{
					this._rsManager.AbortRSyncOPs();
				}

                AbortVSS();
                lock (VssInstanceLock)
				{
                    if (_VSSManager != null)
					{
						_VSSManager.DisposeSnapshot();
					}
				}	
                
                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... END Abort XDelta Objects ", LogActionStatus.SUCCESS, LogActionType.NONE);
				// Set after the earlier Cancel, releasing any populator thread blocked on its
				// pause event. A null event throws here and is swallowed.
				try
				{
					if (this.oFilesPopulator != null)
					{
						this.oFilesPopulator.MrePauseEvent.Set();
					}
				}
				catch
				{
				}
				// After this, Resume and DumpPendingFiles see a null list and skip it.
				if (this.m_backupList != null)
				{
					this.m_backupList.Terminate();
					this.m_backupList = null;
				}

				// The manager's pause event is set last, releasing its waiters once everything
				// above has been torn down.
				if (this.mrePauseEvent != null)
				{
					this.mrePauseEvent.Set();
				}
			}
		}


		/// <summary>
		/// Takes each path out of every stage. With bExcludeFromWatcher, the versioning DB entries
		/// are removed up front, the overlay status is deleted and the watcher is told to exclude
		/// the files; otherwise the manual watch entry is forced to update. An error on one file is
		/// logged, and the loop moves on to the next file.
		/// </summary>
		public void vAbrotFile(List<string> lstFilePath, bool bExcludeFromWatcher)
		{
			CoreStaticMembers.ologger.LogToFile("BackupManager :::  vAbrotFile.... BEGIN REMOVE FILES ", LogActionStatus.SUCCESS, LogActionType.NONE);
			
			// Remove from DB, if it will be added to watcher again manual watch will be populated
			if (bExcludeFromWatcher)
			{
				CoreStaticMembers.oVersioningManager.RemoveMultiItems(lstFilePath);
			}

			foreach (string sFilePath in lstFilePath)
			{
				try
				{
					// The plugins are not null-checked. An exception here skips the remaining
					// steps for this file only.
					this._IHashGeneratorPlugin.vAbortFile(sFilePath);
					this._ICompressorBackupPlugin.vAbortFile(sFilePath);

					// Delete the _GSXML file
					try
					{
						// The name is the dedup temp folder, then the path hash, the extension and
						// "._GSxml" (as the dedup check names it; names differ by case here). For
						// example, "C:\a\b.doc" gives "<hash>.doc._GSxml".
						System.IO.File.Delete(this.oSettings._DalvoniaPaths.DeDupTempFolderPath + HashGenerator.sComputeHashForString(sFilePath) + Path.GetExtension(sFilePath) + "._GSxml");
					}
					catch (Exception)
					{

						CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the _GSXML for the file  :  " + sFilePath, LogActionStatus.SUCCESS, LogActionType.NONE);
					}

					if (bExcludeFromWatcher)
					{
						#region Icon Overlay
						if (CoreStaticMembers.oIconOverlayhandler != null)
						{
							CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(sFilePath);
						}
						#endregion
					}
					else
					{
						CoreStaticMembers.oVersioningManager.ForceUpdateManualWatchEntry(sFilePath);
					}

					// Entries in DicSkippedFiles are keyed by the lowercased path, and each change
					// is made under a lock on the dictionary itself.
					lock (this.DicSkippedFiles)
					{
						if (this.DicSkippedFiles.ContainsKey(sFilePath.ToLower()))
						{
							this.DicSkippedFiles.Remove(sFilePath.ToLower());
						}
					}
					try
					{
						// The size is lowered by the file length only when an encryption password
						// is set. For example, a size of 1000 minus a file of 1500 gives -500,
						// which is set to 0. If the file no longer exists, FileInfo.Length throws
						// and the count is not decremented either.
						if (!string.IsNullOrEmpty(Settings.GetInstance()._OnlineSettings.EncryptionPassword))
						{
							Interlocked.Add(ref this.lBackupCacheSize, new FileInfo(sFilePath).Length * -1);
						}
						if (this.lBackupCacheSize < 0)
						{
							Interlocked.Exchange(ref this.lBackupCacheSize, 0);
						}
						Interlocked.Decrement(ref this.nBackupCacheFilesCount);
					}
					catch
					{
					}
					// When the cache is under its limit after this removal, the event is set so
					// threads waiting on it can go on.
					if (!bBackupCachelimitReached(false))
					{
						this.eventCahcelimitReached.Set();
					}
				}
				catch (Exception ex)
				{
					CoreStaticMembers.ologger.LogToFile(" ---  Remove File : Exception  :  " + sFilePath + " Exc Message :::  " + ex.Message, LogActionStatus.SUCCESS, LogActionType.NONE);
				}
			}
			CoreStaticMembers.ologger.LogToFile("BackupManager :::  vAbrotFile.... END REMOVE FILES ", LogActionStatus.SUCCESS, LogActionType.NONE);
			try
			{
				// The dedup handler stays paused while the upload handler drops the files and the
				// cache files are deleted. The resume at the end runs even if these steps throw.
				if (this.oCheckDeDupOnlineHandler != null)
				{
					CoreStaticMembers.ologger.LogToFile("Pausing dedup handler");
                    this.oCheckDeDupOnlineHandler.vPause();
				}
				if (this.oUploadOnlineHandler != null)
				{
					this.oUploadOnlineHandler.vAbortFile(lstFilePath);
				}

				if (bExcludeFromWatcher)
				{
					if (this.oWatcher != null)
					{
						CoreStaticMembers.ologger.LogToFile("DalvoniaWatcher :::  vAddExcludeFileFilter.... BEGIN REMOVE FILES ", LogActionStatus.SUCCESS, LogActionType.NONE);
						this.oWatcher.vAddExcludeFileFilter(lstFilePath);
						CoreStaticMembers.ologger.LogToFile("DalvoniaWatcher :::  vAddExcludeFileFilter.... END REMOVE FILES ", LogActionStatus.SUCCESS, LogActionType.NONE);
					}
				}
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogToFile(" ---  Remove File : Exception  :    Exc Message :::  " + ex.Message, LogActionStatus.SUCCESS, LogActionType.NONE);
			}

			try
			{
				foreach (string strPath in lstFilePath)
				{
					try
					{
						// The cache copy's metadata uses the hash, the extension and ".gsxml". The
						// dedup temp copy below has no suffix.
						System.IO.File.Delete(oSettings._DalvoniaPaths.BackupCacheDirectory + HashGenerator.sComputeHashForString(strPath) + Path.GetExtension(strPath) + ".gsxml");
					}
					catch (Exception)
					{

						CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the GSXML for the file  :  " + strPath, LogActionStatus.SUCCESS, LogActionType.NONE);
					}

					try
					{
						// Deletes the dedup temp copy itself. Its name is the hash plus the
						// original extension, with no metadata suffix.
						System.IO.File.Delete(oSettings._DalvoniaPaths.DeDupTempFolderPath + HashGenerator.sComputeHashForString(strPath) + Path.GetExtension(strPath));
					}
					catch (Exception)
					{

						CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the file  from cache:  " + strPath, LogActionStatus.SUCCESS, LogActionType.NONE);
					}
				}
			}
			catch (Exception)
			{

			}

			if (this.oCheckDeDupOnlineHandler != null)
			{
				oCheckDeDupOnlineHandler.vResume();
			}
		}

		/// <summary>
		/// Runs on the BackgroundWorker thread. An exception thrown by DoBackup reaches
		/// OnBackupManager_Completed as e.Error.
		/// </summary>
		private void OnBackupManager_DoWork(object sender, DoWorkEventArgs e)
		{
			DoBackup();
		}

		/// <summary>
		/// Errors are logged and reported through BackupManagerErrorOcurredEvent. The completed flag is set whether the run
		/// failed or not.
		/// </summary>
		private void OnBackupManager_Completed(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				// The message and stack trace come from the outer error. The inner exception, or a
				// placeholder when there is none, is passed as the logged exception.
				CoreStaticMembers.ologger.LogException("Error running backup: " + e.Error.Message + "\n" + e.Error.StackTrace, e.Error.InnerException ?? new Exception("No Exception found"));
				BackupManagerErrorOcurredEvent(LanreNor.DalvoniaErrorCodes.BACKUP_MANAGER_ERROR, e.Error.Message);
			}

			bBackupManagerCompleted = true;
			// Logs how many files were consumed during the run.
			CoreStaticMembers.ologger.LogToFile("**************** Consumed   **************** ::: " + nConsumedFilesCount, LogActionStatus.SUCCESS, LogActionType.NONE);
		}
	}
}
