using GenieLog;

namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// The objects every part of a program shares: its logger and its settings.
    /// </summary>
    public static class CoreStaticMembers
    {
        public const int MAX_PATH = 260;

        public static string sLogFolderName = "Logs";
        public static string logDirectory = Settings.GetInstance()._DalvoniaPaths.DataFolderPath;
        public static string logFile = "Dalvonia.log";

        public static Settings oSettings = Settings.GetInstance();

        public static Logger ologger = new Logger(logFile, 400, logDirectory, sLogFolderName);

        #region Backup agent

        /// <summary>
        /// The backed-up files and their versions; created by the agent's Main.
        /// </summary>
        public static Dalvonia.VersioningManager.DBVersioningManager oVersioningManager;

        public static IconOverlayHandler oIconOverlayhandler = new IconOverlayHandler();

        public static DalvoniaMetadataHandler.ShellNotifyHandler oShellNotifyHandler;

        public static CSHandler oCSHandler = new CSHandler();

        #endregion
    }
}
