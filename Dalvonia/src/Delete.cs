/*
 * Client proxy for the DeleteFile SOAP call. It sends credentials and machine identity with a
 * batch of files described by parallel arrays of names, hashes, costs and sizes, and returns the
 * service reply as an object array.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.ComponentModel;


[System.Web.Services.WebServiceBindingAttribute(Name="DeleteFile", Namespace="DorteDor")]
public class Delete : System.Web.Services.Protocols.SoapHttpClientProtocol {
    
    public Delete(string uri) {
        this.Url = uri;
        // Timeout is in milliseconds, so each call may wait up to ten minutes before failing.
        this.Timeout = 600000;
    }

    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("DorteDor/DeleteFile", RequestNamespace="DorteDor", ResponseNamespace="DorteDor", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public object[] DeleteFile(string userName, string passWord, string machineName, string GUID, string timeStamp, string[] fileName, int buildNumber, string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize, string MAC, string IPAddress) {
        object[] results = new object[0];
        try
        {
            results = this.Invoke("DeleteFile", new object[] {
                    userName,
                    passWord,
                    machineName,
                    GUID,
                    timeStamp,
                    fileName,
                    buildNumber,
                    fileHash,
                    fileCost,
                    fileCompressedSize,
                    fileUnCompressedSize,
                    MAC,
                    IPAddress});
            // The first element of the SOAP response is the method's result, returned to the
            // caller as an object array.
            return ((object[])(results[0]));
        }
        catch (System.Net.WebException ex)
        {
            // A WebException yields {-1, message} and any other exception yields null, so callers
            // must check for both shapes.
            return new object[] { -1, ex.Message };
        }
        catch (Exception)
        {
            return null;
        }
    }
}
