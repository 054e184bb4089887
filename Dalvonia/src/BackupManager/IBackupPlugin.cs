/*
 * Declares the contract for a backup plugin. Files go through one of the vProcessFile overloads or
 * the VSS variant, and each returns a string and reports an abort through an out flag. Callers set
 * behaviour with bSetSettings and the streaming-rule extension map. Speed, progress, per-file
 * completion and errors come back through the four events, and vPause, vResume and vAbortFile
 * steer work in progress.
 */
using System.IO;
using System.Xml;
using System.Collections.Generic;

using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;

namespace Dalvonia.BackupManager
{
    internal interface IBackupPlugin
    {
        string vProcessFile(FileSystemInfo fsiSourceFile, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);
        string vProcessFile(string sFileName, string sVolumePath, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);
        string vProcessFile(CompressorFileInfo file, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);
        string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);
        bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileInfo = null);
        bool bSetSettings(XmlDocument xdocSettings);
        void vPause();
        void vResume();
        void ThMonitor();
        void vAbortFile(string sFilePath);

        //delegate required to rise events and notify the caller of the reman plugin regarding state of the current active process
        event ReportSpeed ReportedSpeedEvent;

        event ReportProgress ReportedProgressEvent;

        event FileProcessingCompleted FileProcessingCompletedEvent;

        event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

        /// <summary>
        /// Hash is read-only to callers, while both thumbnail hashes can also be assigned from
        /// outside.
        /// </summary>
        string Hash { get; }
        string SmallThumbnailHash { get; set; }
        string LargeThumbnailHash { get; set; }

        /// <summary>
        /// This is write-only, so callers supply the extension map but cannot read it back through
        /// this interface.
        /// </summary>
        Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamingRulesExtensionsTypes { set; }
    }
}
