// Stand-in for the online storage service: the HTTP side. One URL; the operation is in the
// "Action" request header (XSP actions and MetaFunction), SOAP calls carry "SOAPAction", and a
// plain GET of /files/... serves a stored file with Range support for download links.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace OnlineServer
{
    /// <summary>
    /// A failure the service answers with its error code.
    /// </summary>
    public class ServerException : Exception
    {
        public int nCode;

        public ServerException(int nCode, string sMessage) : base(sMessage)
        {
            this.nCode = nCode;
        }
    }

    /// <summary>
    /// One request as the handlers see it.
    /// </summary>
    public class Request
    {
        public HttpListenerContext oContext;
        public byte[] arrBody;

        public string Header(string sName)
        {
            return oContext.Request.Headers[sName];
        }
    }

    public partial class Server
    {
        #region Members

        public delegate void ActionHandler(Request oRequest);

        /// <summary>
        /// A MetaFunction: given the request's Root/Settings element and its account, returns
        /// the inner XML of OnlineApi/Response/Message.
        /// </summary>
        public delegate string MetaHandler(XmlElement xSettings, Account oAccount);

        public readonly Store oStore;
        public readonly string sUrl;
        private readonly HttpListener _oListener = new HttpListener();
        private readonly Dictionary<string, ActionHandler> _dicActions = new Dictionary<string, ActionHandler>();
        private readonly Dictionary<string, MetaHandler> _dicMeta = new Dictionary<string, MetaHandler>();

        #endregion

        public Server(int nPort, string sDataFolder)
        {
            oStore = new Store(sDataFolder);
            sUrl = "http://127.0.0.1:" + nPort + "/";
            _oListener.Prefixes.Add(sUrl);
            _dicActions["MetaFunction"] = vMetaFunction;
            vRegisterHandlers();
        }

        /// <summary>
        /// Each part of the server adds its actions here (partial methods of its files).
        /// </summary>
        private void vRegisterHandlers()
        {
            vRegisterXspHandlers();
            vRegisterMetaHandlers();
            vRegisterRestoreHandlers();
            vRegisterBackupHandlers();
            vRegisterPolicyHandlers();
        }

        partial void vRegisterXspHandlers();
        partial void vRegisterMetaHandlers();
        partial void vRegisterRestoreHandlers();
        partial void vRegisterBackupHandlers();
        partial void vRegisterPolicyHandlers();

        public void AddAction(string sName, ActionHandler oHandler)
        {
            _dicActions[sName] = oHandler;
        }

        public void AddMeta(string sName, MetaHandler oHandler)
        {
            _dicMeta[sName] = oHandler;
        }

        #region Listening

        public void Start()
        {
            _oListener.Start();
            new Thread(vListen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _oListener.Stop();
        }

        private void vListen()
        {
            while (_oListener.IsListening)
            {
                HttpListenerContext oContext;
                try
                {
                    oContext = _oListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(o => vServe(oContext));
            }
        }

        private void vServe(HttpListenerContext oContext)
        {
            Request oRequest = new Request { oContext = oContext };
            try
            {
                using (MemoryStream oBody = new MemoryStream())
                {
                    oContext.Request.InputStream.CopyTo(oBody);
                    oRequest.arrBody = oBody.ToArray();
                }
                string sAction = oContext.Request.Headers["Action"];
                string sSoapAction = oContext.Request.Headers["SOAPAction"];
                ActionHandler oHandler;
                if (!string.IsNullOrEmpty(sAction) && _dicActions.TryGetValue(sAction, out oHandler))
                {
                    oHandler(oRequest);
                }
                else if (!string.IsNullOrEmpty(sSoapAction) && _dicActions.TryGetValue("SOAP", out oHandler))
                {
                    oHandler(oRequest);
                }
                else if (oContext.Request.HttpMethod == "GET" && _dicActions.TryGetValue("GET", out oHandler))
                {
                    oHandler(oRequest);
                }
                else
                {
                    throw new ServerException(2029, "Invalid action header: " + sAction);
                }
            }
            catch (ServerException ex)
            {
                vReply(oContext, ex.nCode, ex.Message, new byte[0]);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                vReply(oContext, 2017, ex.Message, new byte[0]);
            }
        }

        /// <summary>
        /// Answers with the errorCode/errorMessage headers every client reads, and a body.
        /// </summary>
        public static void vReply(HttpListenerContext oContext, int nCode, string sMessage, byte[] arrBody)
        {
            try
            {
                oContext.Response.Headers["errorCode"] = nCode.ToString();
                oContext.Response.Headers["errorMessage"] = Uri.EscapeDataString(sMessage ?? "");
                oContext.Response.ContentLength64 = arrBody.Length;
                oContext.Response.OutputStream.Write(arrBody, 0, arrBody.Length);
                oContext.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region MetaFunction

        /// <summary>
        /// Body: Root/Settings with Action and the account (AccountEmail/AccountPassWord or
        /// Username/Password). Reply: OnlineApi/Response/{ErrorCode, Message}.
        /// </summary>
        private void vMetaFunction(Request oRequest)
        {
            int nCode = 0;
            string sMessage = "";
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(Encoding.UTF8.GetString(oRequest.arrBody));
                XmlElement xSettings = (XmlElement)xDoc.SelectSingleNode("Root/Settings");
                if (xSettings == null)
                {
                    throw new ServerException(2033, "Missing Root/Settings");
                }
                string sAction = sText(xSettings, "Action");
                MetaHandler oHandler;
                if (!_dicMeta.TryGetValue(sAction, out oHandler))
                {
                    throw new ServerException(2029, "Unknown MetaFunction " + sAction);
                }
                string sEmail = sText(xSettings, "AccountEmail") ?? sText(xSettings, "Username");
                string sPassword = sText(xSettings, "AccountPassWord") ?? sText(xSettings, "Password");
                sMessage = oHandler(xSettings, oStore.Authenticate(sEmail, sPassword));
            }
            catch (ServerException ex)
            {
                nCode = ex.nCode;
                sMessage = SecurityElementEscape(ex.Message);
            }
            string sReply = "<OnlineApi><Response><ErrorCode>" + nCode + "</ErrorCode><Message>" + sMessage + "</Message></Response></OnlineApi>";
            vReply(oRequest.oContext, nCode, "", Encoding.UTF8.GetBytes(sReply));
        }

        public static string sText(XmlElement xParent, string sName)
        {
            XmlNode xNode = xParent.SelectSingleNode(sName);
            return xNode == null ? null : xNode.InnerText;
        }

        public static string SecurityElementEscape(string sText)
        {
            return System.Security.SecurityElement.Escape(sText ?? "");
        }

        #endregion
    }
}
