using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Dalvonia
{
    /// <summary>
    /// System calls the parts share.
    /// </summary>
    public static class Win32
    {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// True for a network path (\\server\share or //server/share).
        /// </summary>
        public static bool PathIsUNC(string sPath)
        {
            return !string.IsNullOrEmpty(sPath) && sPath.Length > 2 && (sPath.StartsWith(@"\\") || sPath.StartsWith("//")) && sPath[2] != '?' && sPath[2] != '.';
        }

        /// <summary>
        /// Free bytes on the drive that holds the path.
        /// </summary>
        public static ulong GetFreeSpaceFromPath(string sPath)
        {
            string sFull = Path.GetFullPath(sPath);
            DriveInfo oBest = null;
            foreach (DriveInfo oDrive in DriveInfo.GetDrives())
            {
                string sRoot = oDrive.RootDirectory.FullName;
                if (sFull.StartsWith(sRoot) && (oBest == null || sRoot.Length > oBest.RootDirectory.FullName.Length))
                {
                    oBest = oDrive;
                }
            }
            return oBest == null ? 0 : (ulong)oBest.AvailableFreeSpace;
        }
    }
}
