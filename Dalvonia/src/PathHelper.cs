using System.IO;

namespace Dalvonia
{
    /// <summary>
    /// Path helpers shared by backup and restore.
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// The path with one trailing directory separator.
        /// </summary>
        public static string AddBS(string sPath)
        {
            if (string.IsNullOrEmpty(sPath) || sPath.EndsWith(Path.DirectorySeparatorChar.ToString()) || sPath.EndsWith("\\"))
            {
                return sPath;
            }
            return sPath + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Deletes everything inside a folder and keeps the folder.
        /// </summary>
        public static void EmptyDirectory(string sPath)
        {
            if (!Directory.Exists(sPath))
            {
                return;
            }
            foreach (string sFile in Directory.GetFiles(sPath))
            {
                File.SetAttributes(sFile, FileAttributes.Normal);
                File.Delete(sFile);
            }
            foreach (string sDir in Directory.GetDirectories(sPath))
            {
                Directory.Delete(sDir, true);
            }
        }

        /// <summary>
        /// The path as the file system spells it: each part whose case differs from the entry on
        /// disk takes the entry's case. Parts that do not exist stay as given.
        /// </summary>
        public static string GetWindowsPhysicalPath(string sPath)
        {
            if (string.IsNullOrEmpty(sPath) || File.Exists(sPath) || Directory.Exists(sPath))
            {
                return sPath;
            }
            string sParent = Path.GetDirectoryName(sPath);
            string sName = Path.GetFileName(sPath);
            if (string.IsNullOrEmpty(sParent) || string.IsNullOrEmpty(sName))
            {
                return sPath;
            }
            sParent = GetWindowsPhysicalPath(sParent);
            if (Directory.Exists(sParent))
            {
                foreach (string sEntry in Directory.GetFileSystemEntries(sParent))
                {
                    if (string.Equals(Path.GetFileName(sEntry), sName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return sEntry;
                    }
                }
            }
            return Path.Combine(sParent, sName);
        }
    }
}
