// Stands in for NAT.INFRA.WindowsAccountManager, which looks up a Windows account's SID. Here an
// account is a local Linux user (/etc/passwd); its SID is the one Samba gives Unix users,
// S-1-22-1-<uid>. A "user@domain" name is looked up by its user: this machine is the only domain.
using System.IO;
using System.Security.Principal;

namespace NAT.INFRA
{
    public static class WindowsAccountManager
    {
        public static string GetAccountSid(string sAccount)
        {
            string sUser = sAccount.Split('@')[0];
            foreach (string sLine in File.ReadAllLines("/etc/passwd"))
            {
                string[] arrFields = sLine.Split(':');
                if (arrFields.Length > 2 && arrFields[0] == sUser)
                {
                    return "S-1-22-1-" + arrFields[2];
                }
            }
            throw new IdentityNotMappedException("No account named " + sAccount);
        }
    }
}
