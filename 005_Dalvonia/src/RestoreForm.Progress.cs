using System.Windows.Forms;
using QuavaNix.BrowserManage;
using QuavaNix;
using Dalvonia.DetailedProgress;
using LogManager;
using System.Security.Cryptography;
using LanreNor;
using DalvoniaService;
using Dalvonia.Service.Common;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Sign-in details and a restore-and-continue flag supplied before the form opens.
        /// </summary>
        public class RestorePreset
        {
            public string Email;
            public string Password;
            public bool IsRestoreAndContinue;
        }
    }
}
