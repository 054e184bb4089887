using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Policy Manager class
    /// </summary>
    public class PolicyManager
    {
        private OnlineHandlerBase GetPolicyObj;
        private MachineInfo machineInfo;
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event SharedEvents.ActionErrorDelegate _actionError;
        private Settings _settingsObj = Settings.GetInstance();

        /// <summary>
        /// Ishas policy
        /// </summary>
        public bool IshasPolicy()
        {
            XmlDocument xDoc = new XmlDocument();
            // The machine info file is preferred; when it is absent, the temporary credentials
            // file is read instead. Both are decrypted with _MK under _machineInfoLock.
            if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                string str = string.Empty;
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.MachineInfoPath, _settingsObj._MK, ref str);
                }
                // An empty result is treated as a failed load and raised as an exception.
                if (string.IsNullOrEmpty(str))
                    throw new Exception("Failed to load temp credential file");

                xDoc.LoadXml(str);
            }
            else
            {
                string str = string.Empty;
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, ref str);
                }
                if (string.IsNullOrEmpty(str))
                    throw new Exception("Failed to load temp credential file");

                xDoc.LoadXml(str);
            }

            // Only the exact text "1" counts as having a policy. A missing IsHasPolicy node throws
            // instead of returning false.
            return (xDoc.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText == "1");
        }

        /// <summary>
        /// requests the policy of this machine from the server.
        /// </summary>
        public void GetPolicy()
        {
            // Each call creates a fresh handler and subscribes to its events.
            GetPolicyObj = new GetPolicy();
            GetPolicyObj.OnlineHandlerActionCompleteEvent += GetPolicyObj_OnlineHandlerActionCompleteEvent;
            GetPolicyObj.OnlineHandlerErrorEvent += GetPolicyObj_OnlineHandlerErrorEvent;
            GetPolicyObj.OnlineHandlerActionProgressEvent += GetPolicyObj_OnlineHandlerActionProgressEvent;

            machineInfo = new MachineInfo();
            // Machine info is loaded from disk before online settings, since the settings take
            // their account and machine values from it.
            machineInfo.bloadMachineInfoFromDisk();
            _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord);
            GetPolicyObj.vSendOnlineHandlerRequest(machineInfo);
        }

        void GetPolicyObj_OnlineHandlerActionProgressEvent(LanreNor.BackupProgressInfo oProgressInfo)
        {
        }

        void GetPolicyObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            _actionError(enumErrorCode, new Dictionary<string, string> { { "Message", sXMLResponse } });
        }

        /// <summary>
        /// this method occur after server response.
        /// if the response error code is no error, the policy xml is passed on
        /// </summary>
        /// <param name="sXMLResponse"></param>
        void GetPolicyObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sXMLResponse);
                // A reply without an error code, or a success without a Policy node, is reported
                // as an internal error below.
                int nErrCode = Convert.ToInt32(xDoc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
                DalvoniaErrorCodes err = (DalvoniaErrorCodes)nErrCode;

                // A success code raises _actionComplete, with the Policy element's outer XML
                // under the key "PolicyXML"; any other code raises _actionError with the reply.
                if (err == DalvoniaErrorCodes.Success)
                {
                    string sPolicy = xDoc.SelectSingleNode("OnlineApi/Response/Message/Policy").OuterXml;
                    Dictionary<string, string> dicPolicy = new Dictionary<string, string>();
                    dicPolicy.Add("PolicyXML", sPolicy);
                    _actionComplete(DalvoniaErrorCodes.Success, dicPolicy);

                }
                else
                {
                    _actionError(err, new Dictionary<string, string> { { "Message", sXMLResponse } });
                }

            }
            catch (Exception ex)
            {
                _actionError(DalvoniaErrorCodes.InternalException, new Dictionary<string, string> { { "Message", ex.Message } });
            }
        }

    }
}
