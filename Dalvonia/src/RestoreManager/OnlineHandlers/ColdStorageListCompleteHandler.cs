using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Asks the service which files of the worker's cold-storage job are ready to download
    /// (MetaFunction "ColdStorageList"), confirming the ids of the previous answer. Ready files get
    /// their download URL in the worker's restore list.
    /// </summary>
    public class ColdStorageListCompleteHandler : RestoreOnlineHandler
    {
        private RestoreWorkers _oWorker;
        private List<int> _lstLastReceivedIDs = new List<int>();
        private readonly List<int> _lstReceivedIDs = new List<int>();
        private readonly List<ulong> _lstSuccessKeys = new List<ulong>();
        private readonly List<ulong> _lstFailedKeys = new List<ulong>();
        private ulong _nFailedCount;
        private bool _bIsThereMore;
        private DalvoniaErrorCodes _enumLastError = DalvoniaErrorCodes.Success;

        public void SetWorker(RestoreWorkers oWorker)
        {
            _oWorker = oWorker;
        }

        public void SetLastReceivedIDs(List<int> lstIDs)
        {
            _lstLastReceivedIDs = lstIDs ?? new List<int>();
        }

        public DalvoniaErrorCodes GetLastError() { return _enumLastError; }
        public List<ulong> GetSuccessKeys() { return new List<ulong>(_lstSuccessKeys); }
        public List<ulong> GetFailedKeys() { return new List<ulong>(_lstFailedKeys); }
        public ulong GetFailedCount() { return _nFailedCount; }
        public List<int> GetLastCSIDs() { return new List<int>(_lstReceivedIDs); }
        public bool IsThereMore() { return _bIsThereMore; }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            _lstReceivedIDs.Clear();
            _lstSuccessKeys.Clear();
            _lstFailedKeys.Clear();
            _nFailedCount = 0;
            _bIsThereMore = false;
            if (_oWorker == null || oMachineInfo == null)
            {
                _enumLastError = DalvoniaErrorCodes.InvalidArguments;
                return;
            }
            StringBuilder sb = new StringBuilder(sElement("JobID", _oWorker.sColdStorageJobID));
            sb.Append("<Received>");
            foreach (int nID in _lstLastReceivedIDs)
            {
                sb.Append(sElement("ID", nID.ToString()));
            }
            sb.Append("</Received>");
            XmlElement xMessage = xSendMetaFunction("ColdStorageList", oMachineInfo, sb.ToString(), out _enumLastError);
            if (xMessage == null)
            {
                return;
            }
            try
            {
                XmlNode xFiles = xMessage.SelectSingleNode("Files");
                _bIsThereMore = sAttribute(xFiles, "IsThereMore") == "1" || sAttribute(xFiles, "IsThereMore").ToLower() == "true";
                ulong.TryParse(sAttribute(xFiles, "FailedCount"), out _nFailedCount);
                foreach (XmlNode xFile in xFiles.SelectNodes("File"))
                {
                    _lstReceivedIDs.Add(int.Parse(sAttribute(xFile, "ID")));
                    ulong nKey = HashGenerator.uComputeHashForString(sAttribute(xFile, "Path").Replace("//", "/"));
                    if (sAttribute(xFile, "Failed") == "1")
                    {
                        _lstFailedKeys.Add(nKey);
                        continue;
                    }
                    RestoreFileInfoItem item = _oWorker.GetItemInRestoreListByID(nKey);
                    if (string.IsNullOrEmpty(item.FilePath))
                    {
                        _nFailedCount++;
                        continue;
                    }
                    item.DownloadURL = sAttribute(xFile, "URL");
                    _oWorker.AddOrUpdateItemInRestoreList(nKey, item, true);
                    _lstSuccessKeys.Add(nKey);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("ColdStorageList reply", ex);
                _enumLastError = DalvoniaErrorCodes.EC_UNEXPECTED;
            }
        }
    }
}
