/*
 * Initializes each page panel in turn, then fits the form to the working area and shows scroll
 * bars when that sizing adjusted either dimension.
 */
using System.Windows.Forms;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        void InitializeViewPanels()
        {
            InitializeAuthPanel();
            IntializeRestoreOptionsPanel();
            InitializeBrowserViewPanel();
            InitializeRestoreProgressPanel();
            InitializeRestoreFinishPanel();

            SizeFormToWorkingArea();

            if (_FormHeightAdjusted || _FormWidthAdjusted)
            {
                ShowScrollBars();
            }
        }
    }
}
