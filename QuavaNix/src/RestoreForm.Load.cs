using System.Windows.Forms;
using Dalvonia;
using QuavaNix.BrowserManage;
using QuavaNix;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
    }
}
