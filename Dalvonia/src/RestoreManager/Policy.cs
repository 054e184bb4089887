using System;
using System.IO;
using Dalvonia.CommonTypes;
using Dalvonia.Stubs;

namespace Dalvonia
{
    /// <summary>
    /// Machine-wide entries the restore program keeps.
    /// </summary>
    public static class Policy
    {
        /// <summary>
        /// Name of the restore program's entry in the run key.
        /// </summary>
        private const string RestoreRunValueName = "QuavaNixContinueRestore";

        /// <summary>
        /// Writes the run-key entry that starts the restore program at the next sign-in to go on
        /// with a cold-storage restore (-CR), or removes it when bRemove.
        /// </summary>
        public static void WriteRestoreRunCommandInRegistry(bool bRemove)
        {
            try
            {
                if (bRemove)
                {
                    RunKey.DeleteValue(RestoreRunValueName);
                }
                else
                {
                    string sExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.GetInstance().QuavaNixAppName + ".exe");
                    RunKey.SetValue(RestoreRunValueName, "\"" + sExe + "\" -CR");
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Policy WriteRestoreRunCommandInRegistry", ex);
            }
        }
    }
}
