// Stand-in for the online storage service: the policy of an account, kept in policy.xml (a
// Policy element) in the account's folder.
using System.IO;
using System.Xml;

namespace OnlineServer
{
    public partial class Server
    {
        partial void vRegisterPolicyHandlers()
        {
            AddMeta("GetPolicy", sGetPolicy);
        }

        /// <summary>
        /// The account's Policy element; 2027 (NotFound) when the account has none.
        /// </summary>
        private string sGetPolicy(XmlElement xSettings, Account oAccount)
        {
            string sFile = Path.Combine(oAccount.sFolder, "policy.xml");
            if (!File.Exists(sFile))
            {
                throw new ServerException(2027, "No policy for this account");
            }
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sFile);
            return xDoc.DocumentElement.OuterXml;
        }
    }
}
