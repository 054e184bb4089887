// Stand-in for the Windows Explorer icon-overlay handler of the backup agent (the shell extension
// that draws "backed up" / "not backed up" marks on files). Here it only keeps each path's
// status, and saves them to OverlayState.txt in the data folder ("status<TAB>path" lines).
using System;
using System.Collections.Generic;
using System.IO;

namespace Dalvonia.CommonTypes
{
    public class IconOverlayHandler
    {
        private readonly Dictionary<string, IconOverLyStatus> _dicStatus = new Dictionary<string, IconOverLyStatus>();

        public bool bSetIconStatus(string sPath, IconOverLyStatus enumStatus)
        {
            lock (_dicStatus)
            {
                _dicStatus[sPath] = enumStatus;
            }
            return true;
        }

        public IconOverLyStatus enumGetFileStatus(string sPath)
        {
            lock (_dicStatus)
            {
                IconOverLyStatus enumStatus;
                return _dicStatus.TryGetValue(sPath, out enumStatus) ? enumStatus : IconOverLyStatus.NotFound;
            }
        }

        public bool bDeleteStatus(string sPath)
        {
            lock (_dicStatus)
            {
                return _dicStatus.Remove(sPath);
            }
        }

        /// <summary>
        /// The paths under sDirectory that have a status.
        /// </summary>
        public void UpdateRemovedDirectoriesOverlay(string sDirectory, ref List<string> lstChildPaths)
        {
            string sPrefix = sDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            lock (_dicStatus)
            {
                foreach (string sPath in _dicStatus.Keys)
                {
                    if (sPath.StartsWith(sPrefix))
                    {
                        lstChildPaths.Add(sPath);
                    }
                }
            }
        }

        public void vSaveOverLayStateToDisk()
        {
            List<string> lstLines = new List<string>();
            lock (_dicStatus)
            {
                foreach (KeyValuePair<string, IconOverLyStatus> oEntry in _dicStatus)
                {
                    lstLines.Add(oEntry.Value + "\t" + oEntry.Key);
                }
            }
            try
            {
                File.WriteAllLines(Path.Combine(Settings.GetInstance()._DalvoniaPaths.DataFolderPath, "OverlayState.txt"), lstLines);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("IconOverlayHandler", ex);
            }
        }
    }
}
