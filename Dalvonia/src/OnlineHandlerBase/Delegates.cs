using System.Collections.Generic;
using LanreNor;

namespace OnlineHandlerBase
{
    public delegate void FileProgressDelegate(string sFileName, long lDoneBytes, long lTotalBytes, int nFilesCount, long lBytesSinceLast);

    public delegate void ProgressCompleteDelegate(string sFileName, bool bSuccess, DalvoniaErrorCodes errorCode);

    public delegate void ProgressDownloadSingleCompleteDelegate(string sFileName, bool bSuccess, DalvoniaErrorCodes errorCode, long lFileSize);

    public delegate void MultiFilesCompleteDelegate(string[] filesName, bool[] isSuccess, DalvoniaErrorCodes[] errorCodes, int[] sizes);

    public delegate void FilesOperationsCompleteDelegate(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesName);

    public delegate void ListFilesCompleteDelegate(DalvoniaErrorCodes errorCode, string sFilesXML);

    public delegate void DownloadAbortedDelegate(string sFileName);

    public delegate void ErrorDelegate(DalvoniaErrorCodes errorCode, string errorMessage);

    public delegate void userInfoCompleteDelegate(DalvoniaErrorCodes errorCode, string sUserInfoXML);

    public delegate void DeDuplicationCheckDelegate(string[] filesName, DalvoniaErrorCodes[] errorCodes, string[] sFilesGUIDz, string[] sFilesIDzFromServer);

    public delegate void MachineStatusInfoDelegate(MachineStatusInfo oMachineStatusInfo);

    public delegate void UserFlagsDelegate(int nUserFlags);

    public delegate void ThrottleDelegate();

    public delegate void DeletedFilesFromWebDelegate(List<string> lstDeletedFiles);
}
