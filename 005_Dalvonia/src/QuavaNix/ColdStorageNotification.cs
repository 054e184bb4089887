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
            DialogLayout.Build(this, GHelper.GetResourceString("RETORE_VIEW_CHECKED_WARNING", true), DialogLayout.Button("IDS_OK", DialogResult.OK));
        }
    }
}
