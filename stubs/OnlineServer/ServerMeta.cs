// Stand-in for the online storage service: the MetaFunctions of the agent's online handlers brought
// in by the online layer (OnlineApi requests, Root/Settings/Action), answered from the store.
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace OnlineServer
{
    public partial class Server
    {
        partial void vRegisterMetaHandlers()
        {
            AddMeta("SendMachineStatistics", sSendMachineStatistics);
        }

        /// <summary>
        /// MetaFunction SendMachineStatistics (the agent's SendMachineStatistics): what the machine GUID
        /// holds online.
        /// </summary>
        private string sSendMachineStatistics(XmlElement xSettings, Account oAccount)
        {
            string sGUID = sText(xSettings, "GUID");
            List<StoredFile> lstVersions = oStore.GetAllVersions(oAccount, sGUID);
            List<StoredFile> lstLatest = oStore.GetLatestFiles(oAccount, sGUID);
            long lSize = 0;
            int nDeleted = 0;
            foreach (StoredFile oFile in lstLatest)
            {
                lSize += oFile.bDeleted ? 0 : oFile.lSize;
                nDeleted += oFile.bDeleted ? 1 : 0;
            }
            return string.Format(CultureInfo.InvariantCulture, "<MachineStatistics GUID=\"{0}\" Name=\"{1}\" Files=\"{2}\" Versions=\"{3}\" Deleted=\"{4}\" Size=\"{5}\" UsedSpace=\"{6}\"/>",
                SecurityElementEscape(sGUID), SecurityElementEscape(oStore.GetMachineName(oAccount, sGUID)), lstLatest.Count - nDeleted, lstVersions.Count, nDeleted, lSize, oStore.lUsedSpace(oAccount));
        }
    }
}
