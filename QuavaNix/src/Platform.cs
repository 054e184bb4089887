using System;

namespace Dalvonia
{
    /// <summary>
    /// Which system the program runs on.
    /// </summary>
    public static class Platform
    {
        /// <summary>
        /// True on Windows 8 and 8.1 (NT 6.2 and 6.3).
        /// </summary>
        public static bool IsWin8()
        {
            OperatingSystem oSystem = Environment.OSVersion;
            return oSystem.Platform == PlatformID.Win32NT && oSystem.Version.Major == 6 && oSystem.Version.Minor >= 2;
        }
    }
}
