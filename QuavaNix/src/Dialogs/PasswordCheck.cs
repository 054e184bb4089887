using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dalvonia
{
    /// <summary>
    /// Asks for the encryption password of an encrypted machine and checks it against the hash
    /// the service keeps for it (the path hash of the password, as hex or as a number).
    /// </summary>
    public class PasswordCheck : Form
    {
        private readonly string _sPasswordHash;
        private readonly TextBox _txtPassword;
        private readonly Label _lblText;
        private bool _bVerified;

        public PasswordCheck(string sPasswordHash)
        {
            _sPasswordHash = sPasswordHash ?? "";
            Button btnOk = DialogLayout.Button("IDS_OK", DialogResult.None);
            Button btnCancel = DialogLayout.Button("ID_CANCEL", DialogResult.Cancel);
            _lblText = DialogLayout.Build(this, GHelper.GetResourceString("IDS_ENTER_ENCRYPTION_PASSWORD", true), btnOk, btnCancel);
            _lblText.Height = 40;
            _txtPassword = new TextBox { UseSystemPasswordChar = true, Location = new Point(15, 60), Width = 390 };
            Controls.Add(_txtPassword);
            CancelButton = btnCancel;
            btnOk.Click += OnOkClick;
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            ulong nHash = HashGenerator.uComputeHashForString(_txtPassword.Text);
            _bVerified = string.Equals(_sPasswordHash, nHash.ToString(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(_sPasswordHash, nHash.ToString("x"), StringComparison.OrdinalIgnoreCase);
            if (!_bVerified)
            {
                _lblText.Text = GHelper.GetResourceString("IDS_ERR_WRONG_ENCRYPTION_PASSWORD", true);
                _txtPassword.SelectAll();
                return;
            }
            DialogResult = DialogResult.OK;
        }

        public bool IsPasswordVerified()
        {
            return _bVerified;
        }

        public string GetPassword()
        {
            return _txtPassword.Text;
        }
    }
}
