using System;
using System.IO;
using System.Text.RegularExpressions;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Checks on where a restore writes, and the destination of each restored file.
    /// </summary>
    public class VerifyRestoreRequirements
    {
        /// <summary>
        /// True when files can be written at the location: a folder (bIsFolder) or the folder of a
        /// file path. A missing folder is made.
        /// </summary>
        public bool IsLocationAccessible(string sLocation, bool bIsFolder)
        {
            if (string.IsNullOrEmpty(sLocation))
            {
                return false;
            }
            try
            {
                string sFolder = bIsFolder ? sLocation : Path.GetDirectoryName(sLocation);
                if (string.IsNullOrEmpty(sFolder))
                {
                    return false;
                }
                Directory.CreateDirectory(sFolder);
                string sProbe = Path.Combine(sFolder, "." + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(sProbe, new byte[0]);
                File.Delete(sProbe);
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Restore location not accessible: " + sLocation + " " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The path of this machine a browsed path stands for: "C/Users/x" (the service's form,
        /// without the drive colon) is C:\Users\x, "NETWORK/server/share" is \\server\share, and an
        /// absolute path stays as it is.
        /// </summary>
        public static string GetLocalPathFromRemotePath(string sRemotePath)
        {
            if (string.IsNullOrEmpty(sRemotePath))
            {
                return string.Empty;
            }
            string sPath = sRemotePath.Replace('\\', '/');
            if (sPath.StartsWith("NETWORK/"))
            {
                return @"\\" + sPath.Substring("NETWORK/".Length).Replace('/', '\\');
            }
            if (Regex.IsMatch(sPath, "^[A-Za-z](/|$)"))
            {
                return sPath.Substring(0, 1) + ":\\" + sPath.Substring(1).TrimStart('/').Replace('/', '\\');
            }
            if (Regex.IsMatch(sPath, "^[A-Za-z]:"))
            {
                return sPath.Replace('/', '\\');
            }
            return sPath.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// True for a rooted path on this machine, false for a network path.
        /// </summary>
        public static bool IsLocalDrive(string sPath)
        {
            return !string.IsNullOrEmpty(sPath) && !Win32.PathIsUNC(sPath) && (Path.IsPathRooted(sPath) || Regex.IsMatch(sPath, "^[A-Za-z]:"));
        }

        /// <summary>
        /// Whether a mapped folder can be reached; there are no drive mappings to restore here.
        /// </summary>
        public static bool TryReconnectDrive(string sFolder)
        {
            return !string.IsNullOrEmpty(sFolder) && Directory.Exists(sFolder);
        }

        /// <summary>
        /// Sets item.RestoreLocation: under the alternate location, the item's path relative to the
        /// folder that was shown; at the original location, its own path, with the backed-up
        /// machine's special folders put in place of this machine's.
        /// </summary>
        public static void BuildRestoreDestiantion(ref RestoreFileInfoItem item, RestoreOptions options)
        {
            string sKey = sServicePath(item.FilePath);
            if (options.RL == RestoreOptions.RestoreLocation.Alternate)
            {
                string sParent = sServicePath(options.sCurrentViewParentPath).TrimEnd('/');
                string sRelative = sKey;
                if (!string.IsNullOrEmpty(sParent) && sKey.StartsWith(sParent + "/", StringComparison.OrdinalIgnoreCase))
                {
                    sRelative = sKey.Substring(sParent.Length + 1);
                }
                sRelative = sRelative.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                item.RestoreLocation = Path.Combine(options.sAlternativeLocation, sRelative);
                return;
            }
            string sLocal = GetLocalPathFromRemotePath(item.FilePath);
            foreach (var kv in options.RestoreMachinePaths)
            {
                string sCurrent;
                if (!string.IsNullOrEmpty(kv.Value) && options.CurrentMachinePaths.TryGetValue(kv.Key, out sCurrent) && !string.IsNullOrEmpty(sCurrent)
                    && sLocal.StartsWith(kv.Value, StringComparison.OrdinalIgnoreCase))
                {
                    sLocal = sCurrent + sLocal.Substring(kv.Value.Length);
                    break;
                }
            }
            item.RestoreLocation = sLocal;
        }

        /// <summary>
        /// A path as the service keys it: '/' separators and no drive colon.
        /// </summary>
        public static string sServicePath(string sPath)
        {
            return (sPath ?? "").Replace('\\', '/').Replace(":", "");
        }
    }
}
