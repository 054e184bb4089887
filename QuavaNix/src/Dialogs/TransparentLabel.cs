using System.Drawing;
using System.Windows.Forms;

namespace Dalvonia
{
    /// <summary>
    /// A label drawn over the progress bar: its background lets the bar show through.
    /// </summary>
    public class TransparentLabel : Label
    {
        public TransparentLabel()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }
    }
}
