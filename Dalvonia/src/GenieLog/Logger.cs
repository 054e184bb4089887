using System;
using System.IO;

namespace GenieLog
{
    #region Enums

    /// <summary>
    /// Status of a logged action. The parts name the same states in their own words, so every
    /// name they use is here; the values only label the line.
    /// </summary>
    public enum LogActionStatus
    {
        None, Normal, Start, Complete, Completed, Success, Successful, SUCCESS, Allow, Debug, StatusNote,
        Error, ERROR, Fail, Failed, Failure, ProcessError,
        STATUS_MESSAGE, STATUS_SUCCESS, STATUS_WARNING,
        LOG_INFO, LOG_SUCCESS, LOG_ERROR,
        out_unset, out_svr_unhandled,
        op, none, end
    }

    /// <summary>
    /// Kind of a logged action, with every name the parts use.
    /// </summary>
    public enum LogActionType
    {
        NONE, Information, Error, ERROR, Exception, ExceptionRaised, ExceptionLogFile, Critical, Block, Trace,
        Misc, Process, ProcessHandling, Backup, BackupManager, BackupCESExclusions, OnlineManager,
        FileOnly, FileAccess, FileOperationUpload, LogServerConnection, NotApplicable, RestoreFileInfo,
        DebugFormat, WRITE_READ, READ, WriteFile, DeleteFile, UNKNOWN, XML,
        ACTIONTYPE_MISC, ACTIONTYPE_UPLOADING,
        ACTION_WRITE, ACTION_READ, ACTION_OTHER, ACTION_ERROR,
        Order, Work, NormalOperation,
        LOG_OTHER, LOG_FILE, LOG_GENERIC, LOG_SOCKET,
        ERR, MSG, webErr,
        comment, info, outputResult
    }

    #endregion

    /// <summary>
    /// Where and how a Logger writes.
    /// </summary>
    public class LogSettings
    {
        public bool bEnabled;
        public LogActionType enumMinType;
        public string sLogFilePath;
        public bool bAppend;
        public bool bTimeStamp;
        public bool bFlush;

        public LogSettings(bool bEnabled, LogActionType enumMinType, string sLogFilePath, bool bAppend, bool bTimeStamp, bool bFlush)
        {
            this.bEnabled = bEnabled;
            this.enumMinType = enumMinType;
            this.sLogFilePath = sLogFilePath;
            this.bAppend = bAppend;
            this.bTimeStamp = bTimeStamp;
            this.bFlush = bFlush;
        }
    }

    /// <summary>
    /// Writes log lines to one text file, one line per call, safe across threads.
    /// </summary>
    public class Logger
    {
        #region Members

        private readonly object _lock = new object();
        private readonly string _sName;
        private readonly LogSettings _oSettings;

        #endregion

        #region Constructors

        public Logger(string sName, LogSettings oSettings)
        {
            _sName = sName;
            _oSettings = oSettings;
            if (!oSettings.bAppend && File.Exists(oSettings.sLogFilePath))
            {
                File.Delete(oSettings.sLogFilePath);
            }
        }

        /// <summary>
        /// Logs to sFileName inside sDirectory\sFolderName.
        /// </summary>
        public Logger(string sFileName, int nMaxSizeInKB, string sDirectory, string sFolderName)
            : this(Path.GetFileNameWithoutExtension(sFileName),
                   new LogSettings(true, LogActionType.NONE, Path.Combine(Path.Combine(sDirectory ?? "", sFolderName ?? ""), sFileName), true, true, true))
        {
        }

        #endregion

        #region Logging

        public string LogFilePath
        {
            get { return _oSettings.sLogFilePath; }
        }

        public void LogToFile(string sMessage)
        {
            LogToFile(sMessage, LogActionStatus.Normal, LogActionType.Information);
        }

        public void LogToFile(string sMessage, LogActionStatus enumStatus, LogActionType enumType)
        {
            if (!_oSettings.bEnabled || string.IsNullOrEmpty(_oSettings.sLogFilePath))
            {
                return;
            }
            string sLine = string.Format("{0} [{1}] {2}/{3}: {4}", _oSettings.bTimeStamp ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") : "", _sName, enumStatus, enumType, sMessage);
            lock (_lock)
            {
                try
                {
                    string sDir = Path.GetDirectoryName(_oSettings.sLogFilePath);
                    if (!string.IsNullOrEmpty(sDir) && !Directory.Exists(sDir))
                    {
                        Directory.CreateDirectory(sDir);
                    }
                    // Written in a finally block, where a Thread.Abort waits (the restore aborts its
                    // download threads): an abort can't leave the file open, refusing every later line.
                    try
                    {
                    }
                    finally
                    {
                        File.AppendAllText(_oSettings.sLogFilePath, sLine + Environment.NewLine);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public void LogError(string sMessage)
        {
            LogToFile(sMessage, LogActionStatus.Error, LogActionType.Error);
        }

        public void LogException(string sMessage)
        {
            LogToFile(sMessage, LogActionStatus.Error, LogActionType.Exception);
        }

        public void LogException(string sMessage, Exception ex)
        {
            LogToFile(sMessage + " " + (ex == null ? "" : ex.ToString()), LogActionStatus.Error, LogActionType.Exception);
        }

        #endregion
    }
}
