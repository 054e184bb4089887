/*
 * Starts uploads and exposes events for file transfers, listing, deletion, renaming and account
 * status, on top of the XspHandler base. Each instance keeps the logger and temp folder given to
 * its constructor and the shared Dalvonia.Settings instance. UploadSingleFile clears the shared
 * abort flag, then hands all of its arguments to SendChunkes, passing 0 after the file.
 */
using System;
using System.Threading;
using OnlineHandlerBase;
using Dalvonia;
using GenieLog;
using System.Xml.Serialization;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        string _TempFolder = string.Empty;
        Logger _logger;
        /// <summary>
        /// Field initializers run before the constructor body, so every instance fetches the
        /// settings object when it is created.
        /// </summary>
        Dalvonia.Settings _settingsobj = Dalvonia.Settings.GetInstance();

        public XSPManager(Logger ologger, string _tempFolder)
        {
            _logger = ologger;
            this._TempFolder = _tempFolder;
        }

        /// <summary>
        /// Static, so one flag is shared by every XSPManager; volatile so a write on one thread is
        /// seen by readers on other threads without a lock.
        /// </summary>
        public static volatile bool _abortSignal = false;
        /// <summary>
        /// Starts unsignaled; each Set releases one waiting thread and then resets itself.
        /// </summary>
        private readonly AutoResetEvent failedUploadSignal = new AutoResetEvent(false);

        public event FileProgressDelegate UploadProgressInner;
        public event ProgressCompleteDelegate UploadCompleteInner;

        public event FileProgressDelegate DownloadProgressInner;
        public event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleCompleteInner;
        public event ProgressCompleteDelegate DownloadCompleteInner;

        public event MultiFilesCompleteDelegate MultiFilesCompleteInner;
        public event MultiFilesCompleteDelegate UploadMultiFilesCompleteInner;

        public event FilesOperationsCompleteDelegate DeleteMultiFilesCompleteInner;
        public event FilesOperationsCompleteDelegate RemoveMultiFilesCompleteInner;
        public event FilesOperationsCompleteDelegate RenameMultiFilesCompleteInner;

        public event ListFilesCompleteDelegate ListFilesCompleteInner;

        public event DownloadAbortedDelegate DownloadAbortedInner;
        public event ErrorDelegate ErrorOccurredInner;
        public event userInfoCompleteDelegate userInfoCompleteInner;
        public event DeDuplicationCheckDelegate FilesDeDuplicationCheckInner;
        public event MachineStatusInfoDelegate MachineStatusInfoInner;
        public event UserFlagsDelegate UserFlagsEventInner;
        public event ThrottleDelegate ThrottleInner;
        public event DeletedFilesFromWebDelegate DeletedFilesFromWebEventsInner;

        private object lockObj = new Object();

        public void UploadSingleFile(String serverName, String userName, String password, String machineName, string GUID, int chunkSize, int bufferSize, GSFile gsFile, String sMachineID, string sUserID)
        {
            // Cleared before sending so an earlier abort does not stop this upload; because the
            // flag is static, this also clears it for every other instance.
            _abortSignal = false;
            SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, 0, sMachineID, sUserID);
        }
    }
}
