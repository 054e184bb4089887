using System.Windows.Forms;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        
    }
}
