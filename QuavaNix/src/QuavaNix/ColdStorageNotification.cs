using System.Windows.Forms;
using Dalvonia;

namespace QuavaNix
{
    /// <summary>
    /// Tells that Cold Storage restores on its own, not together with other items.
    /// </summary>
    public class ColdStorageNotification : Form
    {
        public ColdStorageNotification()
        {
            DialogLayout.Build(this, GHelper.GetResourceString("IDS_CS_RESTORE_ALONE", true), DialogLayout.Button("IDS_OK", DialogResult.OK));
        }
    }
}
