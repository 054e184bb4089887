using System.Collections.Generic;
using System.Text;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Tells the service to stop bringing back cold-storage files of the worker's job
    /// (MetaFunction "AbortCSFiles"); with no files given, the whole job.
    /// </summary>
    public class AbortCSFilesHandler : RestoreOnlineHandler
    {
        public enum AbortFilesResult
        {
            SUCCESSFULL,
            FAILED,
            INVALID_ARGUMENTS
        }

        private RestoreWorkers _oWorker;
        private List<ulong> _lstFiles = new List<ulong>();
        private AbortFilesResult _enumResult = AbortFilesResult.FAILED;

        public void SetWorker(RestoreWorkers oWorker)
        {
            _oWorker = oWorker;
        }

        public void SetFiles(List<ulong> lstFiles)
        {
            _lstFiles = lstFiles ?? new List<ulong>();
        }

        public AbortFilesResult GetAbortResult()
        {
            return _enumResult;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (_oWorker == null || oMachineInfo == null || string.IsNullOrEmpty(_oWorker.sColdStorageJobID))
            {
                _enumResult = AbortFilesResult.INVALID_ARGUMENTS;
                return;
            }
            StringBuilder sb = new StringBuilder(sElement("JobID", _oWorker.sColdStorageJobID));
            sb.Append("<Files>");
            foreach (ulong nID in _lstFiles)
            {
                sb.Append(sElement("File", nID.ToString()));
            }
            sb.Append("</Files>");
            DalvoniaErrorCodes enumCode;
            xSendMetaFunction("AbortCSFiles", oMachineInfo, sb.ToString(), out enumCode);
            _enumResult = enumCode == DalvoniaErrorCodes.Success ? AbortFilesResult.SUCCESSFULL : AbortFilesResult.FAILED;
        }
    }
}
