// Stand-in for the online storage service: its store. Accounts come from accounts.txt in the
// data folder ("email password" a line); each machine of an account has a folder
// <data>/<email>/<machine GUID>/.
using System;
using System.IO;

namespace OnlineServer
{
    public class Account
    {
        public string sEmail;
        public string sPassword;
        public string sFolder;
    }

    public partial class Store
    {
        public readonly string sRoot;
        private readonly object _lock = new object();

        public Store(string sDataFolder)
        {
            sRoot = Path.GetFullPath(sDataFolder);
            Directory.CreateDirectory(sRoot);
        }

        public object oLock
        {
            get { return _lock; }
        }

        /// <summary>
        /// The account of an e-mail and password; 2001 (authentication error) when they don't match
        /// a line of accounts.txt.
        /// </summary>
        public Account Authenticate(string sEmail, string sPassword)
        {
            string sFile = Path.Combine(sRoot, "accounts.txt");
            if (File.Exists(sFile) && !string.IsNullOrEmpty(sEmail))
            {
                foreach (string sLine in File.ReadAllLines(sFile))
                {
                    string[] arrParts = sLine.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (arrParts.Length == 2 && arrParts[0].Equals(sEmail, StringComparison.OrdinalIgnoreCase) && arrParts[1] == sPassword)
                    {
                        return new Account { sEmail = arrParts[0], sPassword = sPassword, sFolder = Path.Combine(sRoot, arrParts[0].ToLowerInvariant()) };
                    }
                }
            }
            throw new ServerException(2001, "Authentication error");
        }

        /// <summary>
        /// The folder of one machine of an account, made when first used.
        /// </summary>
        public string sMachineFolder(Account oAccount, string sMachineGUID)
        {
            if (string.IsNullOrEmpty(sMachineGUID) || sMachineGUID.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || sMachineGUID.StartsWith("."))
            {
                throw new ServerException(2013, "Machine GUID not sent");
            }
            string sFolder = Path.Combine(oAccount.sFolder, sMachineGUID);
            Directory.CreateDirectory(sFolder);
            return sFolder;
        }
    }
}
