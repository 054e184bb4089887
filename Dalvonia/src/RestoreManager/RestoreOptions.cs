using System.Collections.Generic;

namespace Dalvonia
{
    /// <summary>
    /// Where and how a restore writes its files, as chosen on the options page.
    /// </summary>
    public class RestoreOptions
    {
        public enum RestoreLocation
        {
            Original,
            Alternate
        }

        public enum ReplaceOptions
        {
            NEW_ONLY,
            DONT_REPLACE,
            REPLACE_ALL
        }

        public enum MachinePaths
        {
            Desktop,
            MyDocuments,
            MyPictures,
            MyMusic,
            ApplicationData,
            ProgramFiles,
            ProgramsInstalled,
            System,
            Public
        }

        /// <summary>
        /// The folder shown when the restore started; an alternate location receives the selected
        /// items relative to it.
        /// </summary>
        public string sCurrentViewParentPath = "";
        public string sAlternativeLocation = "";
        public string sDownloadCacheFolder = "";
        public RestoreLocation RL = RestoreLocation.Original;
        public ReplaceOptions RO = ReplaceOptions.NEW_ONLY;

        /// <summary>
        /// The special folders of this machine, and those of the backed-up machine: an original
        /// location under one of the latter is written under the former.
        /// </summary>
        public Dictionary<MachinePaths, string> CurrentMachinePaths = new Dictionary<MachinePaths, string>();
        public Dictionary<MachinePaths, string> RestoreMachinePaths = new Dictionary<MachinePaths, string>();
    }
}
