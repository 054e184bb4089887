using System;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// A restore's report to the service: started, or finished with how many files and bytes.
    /// </summary>
    public class StatusReport
    {
        public enum ReportType
        {
            STATUS_RESTORE_START,
            STATUS_RESTORE_SUCC
        }

        public ReportType Type;
        public DateTime ReportDateUTC;
        public long JobRunCount;
        public long JobRunSize;
    }

    /// <summary>
    /// Sends one StatusReport (MetaFunction "StatusReport").
    /// </summary>
    public class StatusReportOnlineHandler : RestoreOnlineHandler
    {
        public delegate void StatusReportCompleteDelegate(DalvoniaErrorCodes code);
        public delegate void StatusReportErrorDelegate(DalvoniaErrorCodes code);

        public event StatusReportCompleteDelegate eventStatusReportComplete;
        public event StatusReportErrorDelegate eventStatusReportError;

        private StatusReport _oStatus;

        public StatusReportOnlineHandler(Settings oSettings)
        {
            SetSettings(oSettings);
        }

        public void SetStatus(StatusReport oStatus)
        {
            _oStatus = oStatus;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            DalvoniaErrorCodes enumCode = DalvoniaErrorCodes.InvalidArguments;
            if (_oStatus != null && oMachineInfo != null)
            {
                string sSettings = sElement("Type", _oStatus.Type.ToString())
                    + sElement("ReportDateUTC", _oStatus.ReportDateUTC.ToFileTimeUtc().ToString())
                    + sElement("JobRunCount", _oStatus.JobRunCount.ToString())
                    + sElement("JobRunSize", _oStatus.JobRunSize.ToString());
                xSendMetaFunction("StatusReport", oMachineInfo, sSettings, out enumCode);
            }
            if (enumCode == DalvoniaErrorCodes.Success)
            {
                if (eventStatusReportComplete != null) eventStatusReportComplete(enumCode);
            }
            else if (eventStatusReportError != null)
            {
                eventStatusReportError(enumCode);
            }
        }
    }
}
