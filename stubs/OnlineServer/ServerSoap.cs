// Stand-in for the online storage service: the two SOAP operations of the online storage client
// (DeDuplication.cs, Delete.cs), SOAP 1.1 document/literal wrapped in namespace DorteDor. Each answers an array
// { code, text[, time difference] }.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace OnlineServer
{
    public partial class Server
    {
        private const string sSoapNamespace = "DorteDor";

        private void vSoap(Request oRequest)
        {
            string sSoapAction = (oRequest.Header("SOAPAction") ?? "").Trim('"');
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(Encoding.UTF8.GetString(oRequest.arrBody));
            XmlNamespaceManager oNames = new XmlNamespaceManager(xDoc.NameTable);
            oNames.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            oNames.AddNamespace("d", sSoapNamespace);
            string sOperation = sSoapAction.Substring(sSoapAction.LastIndexOf('/') + 1);
            XmlElement xCall = xDoc.SelectSingleNode("soap:Envelope/soap:Body/d:" + sOperation, oNames) as XmlElement;
            if (xCall == null)
            {
                throw new ServerException(2029, "Unknown SOAP operation " + sSoapAction);
            }
            object[] arrResult;
            try
            {
                int nTimeDifference;
                Account oAccount = oCheckSignature(sSoapText(xCall, "userName"), sSoapText(xCall, "password") ?? sSoapText(xCall, "passWord"), sSoapText(xCall, "timeStamp"), out nTimeDifference);
                string sGUID = sSoapText(xCall, "GUID");
                oStore.SetMachineName(oAccount, sGUID, sSoapText(xCall, "machineName"));
                arrResult = sOperation == "DeDuplicationCheck" ? arrDeDuplicationCheck(oAccount, sGUID, sSoapText(xCall, "filesToCheckXML")) : arrDeleteFile(oAccount, sGUID, xCall);
            }
            catch (ServerException ex)
            {
                arrResult = ex.nCode == 4027 ? new object[] { ex.nCode, ex.Message, nTimeDifferenceOf(sSoapText(xCall, "timeStamp")) } : new object[] { ex.nCode, ex.Message };
            }
            StringBuilder sbReply = new StringBuilder();
            sbReply.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>");
            sbReply.Append("<").Append(sOperation).Append("Response xmlns=\"").Append(sSoapNamespace).Append("\"><").Append(sOperation).Append("Result>");
            foreach (object oValue in arrResult)
            {
                sbReply.Append(oValue is int ? "<anyType xsi:type=\"xsd:int\">" : "<anyType xsi:type=\"xsd:string\">").Append(SecurityElementEscape(Convert.ToString(oValue, CultureInfo.InvariantCulture))).Append("</anyType>");
            }
            sbReply.Append("</").Append(sOperation).Append("Result></").Append(sOperation).Append("Response></soap:Body></soap:Envelope>");
            oRequest.oContext.Response.ContentType = "text/xml; charset=utf-8";
            vReply(oRequest.oContext, 0, "", Encoding.UTF8.GetBytes(sbReply.ToString()));
        }

        private static string sSoapText(XmlElement xCall, string sName)
        {
            foreach (XmlNode xChild in xCall.ChildNodes)
            {
                if (xChild.LocalName == sName)
                {
                    return xChild.InnerText;
                }
            }
            return null;
        }

        /// <summary>
        /// Each file of the list (XspHandler.ManualSerialization) whose hash the account stores
        /// becomes a new version on those bytes (2020, FileID = its version); the others are
        /// 2021, to be uploaded. Files deleted on the web (flag 0x20 on the newest version) are
        /// told once, as DeletedFromWeb entries, and then count as deleted.
        /// </summary>
        private object[] arrDeDuplicationCheck(Account oAccount, string sGUID, string sFilesXml)
        {
            XmlDocument xFiles = new XmlDocument();
            xFiles.LoadXml(sFilesXml);
            StringBuilder sbReply = new StringBuilder("<Files>");
            foreach (XmlElement xFile in xFiles.SelectNodes("Files/File"))
            {
                StoredFile oFile = oStoredFile(xFile);
                bool bStored = bAddIfStored(oAccount, sGUID, oFile);
                sbReply.AppendFormat(CultureInfo.InvariantCulture, "<File fileSource=\"{0}\" fileDestination=\"{1}\" errorCode=\"{2}\" FileID=\"{3}\"/>",
                    SecurityElementEscape(xFile.GetAttribute("fileSource")), SecurityElementEscape(oFile.sPath), bStored ? 2020 : 2021, bStored ? oFile.nVersion.ToString(CultureInfo.InvariantCulture) : "");
            }
            lock (oStore.oLock)
            {
                List<StoredFile> lstAll = oStore.GetAllVersions(oAccount, sGUID);
                foreach (StoredFile oWebDeleted in lstAll.FindAll(f => (f.nFlags & 0x20) != 0 && !f.bDeleted))
                {
                    sbReply.AppendFormat("<DeletedFromWeb path=\"{0}\"/>", SecurityElementEscape(oWebDeleted.sPath));
                    oWebDeleted.bDeleted = true;
                }
                oStore.SaveAllVersions(oAccount, sGUID, lstAll);
            }
            return new object[] { 0, sbReply.Append("</Files>").ToString() };
        }

        /// <summary>
        /// DeleteFile: as the XSP Delete, the newest version of each path is marked deleted.
        /// </summary>
        private object[] arrDeleteFile(Account oAccount, string sGUID, XmlElement xCall)
        {
            List<string> lstPaths = new List<string>();
            foreach (XmlNode xChild in xCall.ChildNodes)
            {
                if (xChild.LocalName == "fileName")
                {
                    foreach (XmlNode xName in xChild.ChildNodes)
                    {
                        lstPaths.Add(xName.InnerText);
                    }
                }
            }
            vMarkDeleted(oAccount, sGUID, lstPaths);
            return new object[] { 0, lstPaths.Count.ToString(CultureInfo.InvariantCulture) };
        }
    }
}
