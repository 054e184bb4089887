/*
 * Holds preset sign-in values, an email and a password, plus a flag for restoring and continuing.
 */
using System.Windows.Forms;
using QuavaNix.BrowserManage;
using QuavaNix;
using System.Security.Cryptography;
using LanreNor;
namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        public class RestorePreset
        {
            public string Email;
            public string Password;
            public bool IsRestoreAndContinue;
        }
    }
}
