using System.Drawing;
using System.Windows.Forms;

namespace Dalvonia.PIN
{
    /// <summary>
    /// The PIN gate of the restore program: when a PIN is set (setting AppConfig:ClientPIN),
    /// the program opens only after it is typed in; with no PIN everybody may open it.
    /// </summary>
    public class ClientAccess
    {
        private static ClientAccess _oInstance;
        private static readonly object _lock = new object();
        private bool _bGranted;

        public static ClientAccess Instance()
        {
            lock (_lock)
            {
                if (_oInstance == null)
                {
                    _oInstance = new ClientAccess();
                }
                return _oInstance;
            }
        }

        /// <summary>
        /// True when no PIN is set, or the PIN was given already, or (with bAskUser) the user types it now.
        /// </summary>
        public bool AllowAccess(bool bAskUser)
        {
            string sPIN = Settings.GetInstance().GetValue("AppConfig:ClientPIN");
            if (string.IsNullOrEmpty(sPIN) || _bGranted)
            {
                return true;
            }
            if (!bAskUser)
            {
                return false;
            }
            using (Form oForm = new Form())
            {
                Button btnOk = DialogLayout.Button("IDS_OK", DialogResult.OK);
                Label lblText = DialogLayout.Build(oForm, GHelper.GetResourceString("IDS_ENTER_PIN", true), btnOk, DialogLayout.Button("ID_CANCEL", DialogResult.Cancel));
                lblText.Height = 40;
                TextBox txtPIN = new TextBox { UseSystemPasswordChar = true, Location = new Point(15, 60), Width = 390 };
                oForm.Controls.Add(txtPIN);
                oForm.StartPosition = FormStartPosition.CenterScreen;
                _bGranted = oForm.ShowDialog() == DialogResult.OK && txtPIN.Text == sPIN;
            }
            return _bGranted;
        }
    }
}
