using System;
using System.Collections.Generic;
using System.IO;

namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// The drives of this machine that are local (fixed or removable): snapshots are only taken there.
    /// </summary>
    public static class LocalDrivesEnumHandler
    {
        private static readonly List<string> _lstLocalRoots = new List<string>();

        public static bool IsListLoaded { get; private set; }
        public static bool IsEnumerating { get; private set; }

        public static void LoadLocalDrivesList()
        {
            IsEnumerating = true;
            try
            {
                List<string> lstRoots = new List<string>();
                foreach (DriveInfo oDrive in DriveInfo.GetDrives())
                {
                    if (oDrive.DriveType == DriveType.Fixed || oDrive.DriveType == DriveType.Removable || oDrive.DriveType == DriveType.Ram)
                    {
                        lstRoots.Add(oDrive.RootDirectory.FullName);
                    }
                }
                lock (_lstLocalRoots)
                {
                    _lstLocalRoots.Clear();
                    _lstLocalRoots.AddRange(lstRoots);
                }
                IsListLoaded = true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("LoadLocalDrivesList", ex);
            }
            finally
            {
                IsEnumerating = false;
            }
        }

        /// <summary>
        /// True when the path lies on a local drive (the deepest mount point that holds it).
        /// </summary>
        public static bool IsDriveLocal(string sPath)
        {
            if (string.IsNullOrEmpty(sPath) || Win32.PathIsUNC(sPath))
            {
                return false;
            }
            if (!IsListLoaded)
            {
                LoadLocalDrivesList();
            }
            string sFull = Path.GetFullPath(sPath);
            string sBest = null;
            bool bLocal = false;
            foreach (DriveInfo oDrive in DriveInfo.GetDrives())
            {
                string sRoot = oDrive.RootDirectory.FullName;
                if (sFull.StartsWith(sRoot) && (sBest == null || sRoot.Length > sBest.Length))
                {
                    sBest = sRoot;
                    lock (_lstLocalRoots)
                    {
                        bLocal = _lstLocalRoots.Contains(sRoot);
                    }
                }
            }
            return bLocal;
        }
    }

    /// <summary>
    /// Links (junction points on Windows, symbolic links here).
    /// </summary>
    public static class JunctionPoint
    {
        public static bool IsReparsePointAccessible(string sPath)
        {
            try
            {
                DirectoryInfo oDir = new DirectoryInfo(sPath);
                return (oDir.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint && Directory.Exists(GetTarget(sPath, true));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Where the link points, made absolute when bFullPath.
        /// </summary>
        public static string GetTarget(string sPath, bool bFullPath)
        {
            byte[] arrBuffer = new byte[4096];
            int nLength = readlink(sPath.TrimEnd(Path.DirectorySeparatorChar), arrBuffer, arrBuffer.Length);
            if (nLength <= 0)
            {
                return null;
            }
            string sTarget = System.Text.Encoding.UTF8.GetString(arrBuffer, 0, nLength);
            if (bFullPath && !Path.IsPathRooted(sTarget))
            {
                sTarget = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sPath.TrimEnd(Path.DirectorySeparatorChar)), sTarget));
            }
            return sTarget;
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int readlink(string sPath, byte[] arrBuffer, int nSize);
    }

    /// <summary>
    /// Whether the network the machine is on now may be used for backup.
    /// </summary>
    public class ConnectionsType
    {
        /// <summary>
        /// No connection-type rules are set in this product's settings, so every connection is allowed.
        /// </summary>
        public bool bIsConnectionTypeAllowed()
        {
            return true;
        }
    }
}
