using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using SystemTimer = System.Timers.Timer;

namespace Dalvonia
{
    /// <summary>
    /// this class manage backedup and deleted files to report
    /// with user specified time interval
    /// </summary>
    class FilesReport
    {
        public enum FileState
        {
            Success,
            Fail_Locked,
            Fail_Copy,
            Fail_Upload,
        }

        public struct ReportFileInfo
        {
            public string FilePath { get; set; }
            public DateTime BackupDate { get; set; }
            public FileState State { get; set; }
        }

        /// <summary>
        /// Initial capacity of both queues and the number of entries taken per report batch.
        /// </summary>
        private const int QueueCount = 1000;
        private int _backedupFilesCount;
        private int _failedFilesCount;
        private readonly Queue<ReportFileInfo> _backedupFiles;
        private readonly Queue<ReportFileInfo> _failedFiles;
        private readonly SystemTimer _reportTimer;
        private List<ReportFileInfo> _tempBackedupList; 
        private List<ReportFileInfo> _tempFailedList; 

        /// <summary>
        /// constructor
        /// </summary>
        public FilesReport()
        {
            // The counters are totals kept apart from the queues, so clearing a queue does not by
            // itself lower them.
            _backedupFilesCount = _failedFilesCount = 0;
            _backedupFiles = new Queue<ReportFileInfo>(QueueCount);
            _failedFiles = new Queue<ReportFileInfo>(QueueCount);
            _tempBackedupList = new List<ReportFileInfo>();

            // Default interval in milliseconds: 15 * 60 * 1000 = 900000.
            int reportTime = 15 * 60 * 1000; // 15 min
            try
            {
                // The setting is in minutes; a missing or unparsable value leaves the default in
                // place. For example, 5 becomes 5 * 60 * 1000 = 300000.
                reportTime = int.Parse(Settings.GetInstance().GetValue("AppConfig:FilesReportTime"));
                reportTime = reportTime * 60 * 1000;
            }
            catch (Exception)
            {
            }

            _reportTimer = new SystemTimer
                               {
                                   Interval = reportTime
                               };
            _reportTimer.Elapsed += OnReportTimerElapsed;
            _reportTimer.Start();
        }

        /// <summary>
        /// Stops the timer so Elapsed no longer fires, then empties both queues while keeping the
        /// counters.
        /// </summary>
        ~FilesReport()
        {
            StopReportTimer();
            ClearSuccessFiles(false);
            ClearFailedFiles(false);
        }

        /// <summary>
        /// clear backedup files from queue, optionally reset counter
        /// </summary>
        private void ClearSuccessFiles(bool resetCount = false)
        {
            // Locks the same object as AddFile and the timer handler, so an enqueue cannot
            // interleave with the clear.
            lock (_backedupFiles)
            {
                _backedupFiles.Clear();
                if (resetCount)
                    Interlocked.Exchange(ref _backedupFilesCount, 0);
            }
        }

        /// <summary>
        /// clear failed files from queue, optionally reset counter
        /// </summary>
        private void ClearFailedFiles(bool resetCount = false)
        {
            lock (_failedFiles)
            {
                _failedFiles.Clear();
                if (resetCount)
                    Interlocked.Exchange(ref _failedFilesCount, 0);
            }
        }

        /// <summary>
        /// stop report timer
        /// </summary>
        private void StopReportTimer()
        {
            if (_reportTimer == null)
                return;

            _reportTimer.Stop();
        }

        /// <summary>
        /// every X minute queue current backedup files for send
        /// new added items will be store in main queue
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnReportTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The snapshot and the clear run under one lock so no file added in between is dropped
            // unreported.
            lock (_backedupFiles)
            {
                bool canSend = true;

                // if last send is pending, add again still report limit reach
                if (_tempBackedupList.Count > 0)
                    canSend = _backedupFiles.Count >= QueueCount;

                if (!canSend)
                    return;

                // Takes at most QueueCount entries in queue order, the oldest first; the rest stay
                // queued for the next batch. The counter is not reset, so GetBackedupCount keeps
                // counting across batches.
                ReportFileInfo[] sendList = new ReportFileInfo[Math.Min(QueueCount, _backedupFiles.Count)];
                for (int i = 0; i < sendList.Length; i++)
                    sendList[i] = _backedupFiles.Dequeue();
                _tempBackedupList.Clear();
                _tempBackedupList.AddRange(sendList);
            }
        }

        /// <summary>
        /// force stop timer and send report to server
        /// </summary>
        public void ForceSendReport()
        {
            StopReportTimer();
            // Runs the batch step synchronously on the caller's thread with null event args; the
            // timer is stopped first so the two cannot overlap.
            OnReportTimerElapsed(this, null);
        }

        /// <summary>
        /// add new file info to queue
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="state"></param>
        public void AddFile(string filePath, FileState state)
        {
            ReportFileInfo fileInfo = new ReportFileInfo
                                          {
                                              BackupDate = DateTime.UtcNow,
                                              FilePath = filePath,
                                              State = state
                                          };

            // Every state other than Success goes to the failed queue.
            if (state == FileState.Success)
            {
                lock (_backedupFiles)
                {
                    _backedupFiles.Enqueue(fileInfo);
                    // The counter is raised inside the lock, so it never falls behind the queue
                    // for another thread holding the same lock.
                    Interlocked.Increment(ref _backedupFilesCount);
                }
            }
            else
            {
                lock (_failedFiles)
                {
                    _failedFiles.Enqueue(fileInfo);
                    Interlocked.Increment(ref _failedFilesCount);
                }
            }
        }

        /// <summary>
        /// return backedup files count,
        /// optionally clear count
        /// </summary>
        public int GetBackedupCount(bool clearCount = false)
        {
            // Returns the running total since the last clear; pass true to read the total and reset
            // it to zero in one step.
            int retCount = _backedupFilesCount;
            if (clearCount)
                retCount = Interlocked.Exchange(ref _backedupFilesCount, 0);

            return retCount;
        }
    }
}
