/*
 * Client proxy that sends a single SOAP call, DeDuplicationCheck, to the endpoint given at
 * construction. The call carries credentials, machine identity and an XML list of files, and the
 * service's reply comes back as an object array.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.ComponentModel;


[System.Web.Services.WebServiceBindingAttribute(Name="DeDuplication", Namespace="DorteDor")]
public class DeDuplication : System.Web.Services.Protocols.SoapHttpClientProtocol {

    public DeDuplication(string uri) {
        this.Url = uri;
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("DorteDor/DeDuplicationCheck", RequestNamespace="DorteDor", ResponseNamespace="DorteDor", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public object[] DeDuplicationCheck(string userName, string password, string machineName, string GUID, string timeStamp, string filesToCheckXML, int buildNumber, string MAC, string IPAddress) {
        object[] results = new object[0];
        try
        {
            results = this.Invoke("DeDuplicationCheck", new object[] {
               userName,
               password,
               machineName,
               GUID,
               timeStamp,
               filesToCheckXML,
               buildNumber,
               MAC,
               IPAddress});
            // Invoke returns the response values, and the first of them is the method's own
            // result, cast here to an object array.
            return ((object[])(results[0]));
        }
        catch (System.Net.WebException ex)
        {
            // Network and HTTP failures come back as {-1, message}, so callers can tell them apart
            // from any other failure, which yields null.
            return new object[] { -1, ex.Message };
        }
        catch (Exception)
        {
            return null;
        }
    }
}
