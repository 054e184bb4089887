using System.Collections.Generic;
using Dalvonia.CommonTypes;
using GenieLog;

namespace LanreNor
{
    /// <summary>
    /// Delegates and events shared by the online manager and the parts that listen to it.
    /// </summary>
    public class SharedEvents
    {
        public delegate void MetaFunctionsCompleteDelegate(string sMetaActionResult);

        public delegate void ErrorDelegate(DalvoniaErrorCodes errorCode, string errorMessage);

        public delegate void ActionCompeleteDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> dicResult);

        public delegate void ActionErrorDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> dicResult);

        public delegate void ActionProgressDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> dicResult);

        /// <summary>
        /// Progress of a download from a link: bytes written so far of the total, for the file of
        /// that id.
        /// </summary>
        public delegate void DownloadFromLinkProgressDelegate(string sDestination, long lDownloaded, long lTotal, int nFilesCount, int nReserved, ulong lFileID);

        /// <summary>
        /// End of a download from a link, with its outcome.
        /// </summary>
        public delegate void DownloadFromLinkCompleteDelegate(string sDestination, bool bSuccess, DalvoniaErrorCodes errorCode, ulong lFileID);

        /// <summary>
        /// Raised with the server's reply (OnlineApi/Response) to an action.
        /// </summary>
        public event MetaFunctionsCompleteDelegate MetaFunctionCompleteEvent;

        /// <summary>
        /// Raised when an action could not be carried out.
        /// </summary>
        public event ErrorDelegate ErrorOccurred;

        protected static Logger ologger = CoreStaticMembers.ologger;

        protected void vRaiseMetaFunctionComplete(string sMetaActionResult)
        {
            MetaFunctionsCompleteDelegate oHandler = MetaFunctionCompleteEvent;
            if (oHandler != null)
            {
                oHandler(sMetaActionResult);
            }
        }

        protected void vRaiseError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            ErrorDelegate oHandler = ErrorOccurred;
            if (oHandler != null)
            {
                oHandler(errorCode, errorMessage);
            }
        }
    }
}
