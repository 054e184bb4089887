using System;
using System.IO;

namespace LanreNor
{
    /// <summary>
    /// What the backup agent reports to its user interface each second.
    /// </summary>
    public class BackupStatus
    {
        public bool bPendingCountLimitReached;
        public int nPendingFilesCount;
        public int nTotalFileBackedUp;
        public ProtectionLevel enumCurrentPLevel;
        public DateTime dtiNextBackupRun;
        public DateTime dtiLastBackupRun;
        public double dSpeedinBytes;
    }

    /// <summary>
    /// A file the watcher saw created, changed or renamed.
    /// </summary>
    public class FileChangeEvent
    {
        public EventChangeType Event;
        public FileInfo OldPath;
        public FileInfo NewPath;

        public FileChangeEvent(FileInfo oldPath, EventChangeType e)
        {
            OldPath = oldPath;
            Event = e;
        }

        public FileChangeEvent(FileInfo oldPath, FileInfo newPath)
        {
            OldPath = oldPath;
            NewPath = newPath;
            Event = EventChangeType.RENAMED;
        }
    }

    /// <summary>
    /// A file or folder the watcher saw deleted.
    /// </summary>
    public class DeleteChangeEvent
    {
        public FileSystemInfo Path;

        public DeleteChangeEvent(FileSystemInfo path)
        {
            Path = path;
        }
    }

    public static class StaticHelpers
    {
        /// <summary>
        /// True when the copy has the source's length and bytes.
        /// </summary>
        public static bool VerifyNormalCopyResult(string sSource, string sDestination)
        {
            FileInfo oSource = new FileInfo(sSource);
            FileInfo oDestination = new FileInfo(sDestination);
            if (!oSource.Exists || !oDestination.Exists || oSource.Length != oDestination.Length)
            {
                return false;
            }
            using (FileStream fsA = oSource.OpenRead())
            using (FileStream fsB = oDestination.OpenRead())
            {
                byte[] arrA = new byte[65536];
                byte[] arrB = new byte[65536];
                int nRead;
                while ((nRead = fsA.Read(arrA, 0, arrA.Length)) > 0)
                {
                    int nReadB = 0;
                    while (nReadB < nRead)
                    {
                        int n = fsB.Read(arrB, nReadB, nRead - nReadB);
                        if (n <= 0)
                        {
                            return false;
                        }
                        nReadB += n;
                    }
                    for (int i = 0; i < nRead; i++)
                    {
                        if (arrA[i] != arrB[i])
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
    }
}
