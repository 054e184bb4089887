using System;
using System.Collections.Generic;
using System.IO;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using LanreNor;

namespace DalvoniaWatcher
{
    public class DalvoniaWatcherEvents
    {
        public delegate void FileChangeEventDelegate(FileChangeEvent oChangeEvent);

        public delegate void FolderChangeEventDelegate(FolderChangeEvent oChangeEvent);

        public delegate void FileDeletedEventDelegate(DeleteChangeEvent oDeleteEvent);

        public delegate void DriveConnectedEventDelegate(FolderChangeEvent oChangeEvent);
    }

    /// <summary>
    /// Watches the folders of the data selection (FileSystemWatcher) and tells of files created,
    /// changed, renamed and deleted, and of folders created and renamed.
    /// </summary>
    public class DalvoniaWatcher
    {
        public event DalvoniaWatcherEvents.FileChangeEventDelegate eventFileChanged;
        public event DalvoniaWatcherEvents.FolderChangeEventDelegate eventFolderChanged;
        public event DalvoniaWatcherEvents.FileDeletedEventDelegate eventFileDeleted;
        public event DalvoniaWatcherEvents.DriveConnectedEventDelegate eventDriveConected;

        private readonly List<FileSystemWatcher> _lstWatchers = new List<FileSystemWatcher>();
        private readonly HashSet<string> _setExcludedFiles = new HashSet<string>();
        private List<string> _lstExcludedPaths = new List<string>();

        public void vStartWatcher(string sDataXMLPath, string sAutoExcludeXMLPath, bool bForceAddDrives)
        {
            vStopWatcher();
            DataXMLHandler oData = new DataXMLHandler(sDataXMLPath, null);
            _lstExcludedPaths = new List<string>(oData.lstExcludedPaths);
            _lstExcludedPaths.AddRange(new DataXMLHandler(sAutoExcludeXMLPath, null).lstIncludedPaths);
            foreach (string sPath in oData.lstIncludedPaths)
            {
                if (!Directory.Exists(sPath))
                {
                    continue;
                }
                try
                {
                    FileSystemWatcher oWatcher = new FileSystemWatcher(sPath);
                    oWatcher.IncludeSubdirectories = true;
                    oWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
                    oWatcher.Created += OnCreatedOrChanged;
                    oWatcher.Changed += OnCreatedOrChanged;
                    oWatcher.Deleted += OnDeleted;
                    oWatcher.Renamed += OnRenamed;
                    oWatcher.EnableRaisingEvents = true;
                    lock (_lstWatchers)
                    {
                        _lstWatchers.Add(oWatcher);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("DalvoniaWatcher cannot watch " + sPath, ex);
                }
            }
        }

        public void vStopWatcher()
        {
            lock (_lstWatchers)
            {
                foreach (FileSystemWatcher oWatcher in _lstWatchers)
                {
                    oWatcher.EnableRaisingEvents = false;
                    oWatcher.Dispose();
                }
                _lstWatchers.Clear();
            }
        }

        /// <summary>
        /// Window messages of drive arrival do not come on this system; mounts are not followed.
        /// </summary>
        public void vHandleDriveChange(ref System.Windows.Forms.Message m)
        {
        }

        public void vAddExcludeFileFilter(List<string> lstFilePaths)
        {
            lock (_setExcludedFiles)
            {
                foreach (string sPath in lstFilePaths)
                {
                    _setExcludedFiles.Add(sPath);
                }
            }
        }

        private bool bIsExcluded(string sPath)
        {
            lock (_setExcludedFiles)
            {
                if (_setExcludedFiles.Contains(sPath))
                {
                    return true;
                }
            }
            foreach (string sExcluded in _lstExcludedPaths)
            {
                if (sPath == sExcluded || sPath.StartsWith(sExcluded.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                {
                    return true;
                }
            }
            return false;
        }

        private void OnCreatedOrChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (bIsExcluded(e.FullPath))
                {
                    return;
                }
                EventChangeType enumType = e.ChangeType == WatcherChangeTypes.Created ? EventChangeType.CREATED : EventChangeType.MODIFIED;
                if (Directory.Exists(e.FullPath))
                {
                    if (enumType == EventChangeType.CREATED && eventFolderChanged != null)
                    {
                        eventFolderChanged(new FolderChangeEvent(new DirectoryInfo(e.FullPath), enumType));
                    }
                }
                else if (File.Exists(e.FullPath) && eventFileChanged != null)
                {
                    eventFileChanged(new FileChangeEvent(new FileInfo(e.FullPath), enumType));
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("DalvoniaWatcher " + e.FullPath, ex);
            }
        }

        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (!bIsExcluded(e.FullPath) && eventFileDeleted != null)
                {
                    eventFileDeleted(new DeleteChangeEvent(new FileInfo(e.FullPath)));
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("DalvoniaWatcher " + e.FullPath, ex);
            }
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            try
            {
                if (bIsExcluded(e.FullPath))
                {
                    return;
                }
                if (Directory.Exists(e.FullPath))
                {
                    if (eventFolderChanged != null)
                    {
                        eventFolderChanged(new FolderChangeEvent(new DirectoryInfo(e.OldFullPath), new DirectoryInfo(e.FullPath)));
                    }
                }
                else if (eventFileChanged != null)
                {
                    eventFileChanged(new FileChangeEvent(new FileInfo(e.OldFullPath), new FileInfo(e.FullPath)));
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("DalvoniaWatcher " + e.FullPath, ex);
            }
        }
    }
}
