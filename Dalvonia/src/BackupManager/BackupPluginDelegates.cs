/*
 * Delegate signatures a backup plugin uses to report speed, per-file and overall progress
 * percentages, per-file completion results, and errors.
 */
using LanreNor;

namespace Dalvonia.BackupManager
{
    internal delegate void ReportSpeed(double dSpeed);

    internal delegate void ReportProgress(string sFileName, double dPercentage, double dWholePercentage);

    internal delegate void FileProcessingCompleted(string sFileName, DalvoniaErrorCodes enumResultErrorCode, bool bIsBlockLevelFile = false);

    internal delegate void BakupPluginErrorOcurred(DalvoniaErrorCodes enumErrorCode, string sErrorMessage);
}
