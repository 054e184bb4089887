using System.Drawing;
using System.Windows.Forms;

namespace Dalvonia
{
    /// <summary>
    /// Lays out the restore program's small dialogs: a text on top and a row of buttons below.
    /// </summary>
    internal static class DialogLayout
    {
        /// <summary>
        /// Sizes the form, adds the label with sText and the buttons (right to left from the last),
        /// each closing the dialog with its result unless it has a Click of its own.
        /// </summary>
        public static Label Build(Form oForm, string sText, params Button[] arrButtons)
        {
            oForm.Text = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true);
            oForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            oForm.MaximizeBox = false;
            oForm.MinimizeBox = false;
            oForm.ClientSize = new Size(420, 150);
            oForm.Font = new Font(GHelper.GetFont(), 9F);
            Label lblText = new Label { Text = sText, Location = new Point(15, 15), Size = new Size(390, 80) };
            oForm.Controls.Add(lblText);
            int nLeft = oForm.ClientSize.Width - 15;
            for (int i = arrButtons.Length - 1; i >= 0; i--)
            {
                arrButtons[i].Size = new Size(90, 28);
                nLeft -= arrButtons[i].Width;
                arrButtons[i].Location = new Point(nLeft, oForm.ClientSize.Height - 43);
                arrButtons[i].Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                nLeft -= 10;
                oForm.Controls.Add(arrButtons[i]);
            }
            if (arrButtons.Length > 0)
            {
                oForm.AcceptButton = arrButtons[0];
            }
            return lblText;
        }

        public static Button Button(string sTextId, DialogResult enumResult)
        {
            return new Button { Text = GHelper.GetResourceString(sTextId, true), DialogResult = enumResult };
        }
    }
}
