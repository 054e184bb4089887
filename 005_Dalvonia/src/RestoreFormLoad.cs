using System.Windows.Forms;
using LogManager;
using LanreNor;
using Dalvonia;
using QuavaNix.BrowserManage;
using QuavaNix;
using Dalvonia.GetFilesAndFolders;
using Dalvonia.Service.Common;
using ExceptionReporter.WinForms;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
    }
}
