/*
 * Drives the sign-in page of the restore form. AuthenticateUser, reached from the login button or
 * from Enter on the sign-in page, checks the email and password, copies them into a reused
 * _UserInfo and locks the page before GetMachines runs. The back button's Tag picks its action: 0
 * returns to the browse page and any other value closes the form. btnSignInDiff_Click sets that
 * value from whether any machines are already listed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QuavaNix.BrowserManage;
using QuavaNix;
using LanreNor;
namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// The numeric order of these values is the page order: GotoPage slides a panel in from the
        /// right when the target value is larger than the current one, and from the left otherwise.
        /// </summary>
        public enum Pages : int
        {
            PageAuth, PageBrowse, PageOption, PageProgress, PageFinish
        }
        delegate void UpdateMachinesListDel(List<MachineItem> Machines);
        delegate void ListFilesErrorDelegate(DalvoniaErrorCodes code);
        delegate void LisMachinesErrorDelegate(DalvoniaErrorCodes code);
        delegate void VoidIntDelegate(int n);
        
        /// <summary>
        /// Locks every sign-in input and shows the loader while the credentials are in use;
        /// SetAuthIdleState reverses each setting, except that the back button stays black in both
        /// states.
        /// </summary>
        private void SetAuthWorkingState()
        {
            btnLogin.Enabled = false;
            btnLogin.BackColor = _ColorButtonDisabled;
            ImgLoaderAuth.Visible = true;
            btnAuthBack.Enabled = false;
            btnAuthBack.BackColor = _ColorButtonBlack;
            txtPassword.Enabled = false;
            txtUserName.Enabled = false;
        }
        private void SetAuthIdleState()
        {
            btnLogin.Enabled = true;
            btnLogin.BackColor = _ColorButtonBlue;
            ImgLoaderAuth.Visible = false;
            btnAuthBack.Enabled = true;
            btnAuthBack.BackColor = _ColorButtonBlack;
            txtPassword.Enabled = true;
            txtUserName.Enabled = true;
        }
        void AuthenticateUser()
        {
            string strUserName = txtUserName.Text;
            // An empty name and a malformed address both show the same invalid-email message and
            // put focus back in the name box, so nothing further runs.
            if (!string.IsNullOrEmpty(strUserName))
            {
                GHelper.EmailValidator validEmail = new GHelper.EmailValidator();
                if (!validEmail.IsValidEmail(strUserName))
                {
                    GHelper.GMessageBox(GHelper.GetResourceString("ERR_INVALID_EMAIL", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                    txtUserName.Focus();
                    return;
                }
            }
            else
            {
                GHelper.GMessageBox(GHelper.GetResourceString("ERR_INVALID_EMAIL", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                txtUserName.Focus();
                return;
            }
            string strPassword = txtPassword.Text;
            // Only an empty password is rejected; a password made of spaces passes this check.
            if (string.IsNullOrEmpty(strPassword))
            {
                GHelper.GMessageBox(GHelper.GetResourceString("ERR_INVALID_PASSWORD", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                txtPassword.Focus();
                return;
            }
            // One UserInfo object is reused across attempts and cleared before the new name and
            // password are stored.
            if (_UserInfo == null)
            {
                _UserInfo = new Dalvonia.GetFilesAndFolders.UserInfo();
            }
            _UserInfo.Clear();
            _UserInfo.UserName = strUserName;
            _UserInfo.Password = strPassword;

            // The page is locked before GetMachines is called; SetAuthIdleState, as called in
            // btnSignInDiff_Click, unlocks it again.
            SetAuthWorkingState();
            GetMachines();
        }

        private void btnLogin_Click(object sender, EventArgs e)
        {
            AuthenticateUser();
        }
        void InitializeAuthPanel()
        {
            lblRestoreTitleAuth.Text = GHelper.GetResourceString("RESTORE_TITLE", true);
            lblSignIn.Text = GHelper.GetResourceString("IDS_SIGNIN_TO_DALVONIA", true) + ":";
            lblUserName.Text = GHelper.GetResourceString("EMAIL", true) + ":";
            lblPassword.Text = GHelper.GetResourceString("PASSWORD", true) + ":";
            btnLogin.Text = GHelper.GetResourceString("SIGN_IN", true);
            ImgLoaderAuth.Image = (Image)GHelper.GetResourceObject("RESTORE_LOADER");

            btnAuthBack.Visible = true;
            RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("BTN_BACK", true));
            btnAuthBack.Tag = 0;
            btnAuthBack.Image = (Image)GHelper.GetResourceObject("IMG_BACK");
            btnAuthBack.Text = GHelper.GetResourceString("BTN_BACK", true);
        }

        private void btnAuthBack_Click(object sender, EventArgs e)
        {
            // The cast needs Tag to hold a boxed int, which InitializeAuthPanel and
            // btnSignInDiff_Click both set: 0 means Back, 1 means Later.
            if ((int)btnAuthBack.Tag == 0)
            {
                GotoPage(Pages.PageBrowse);
            }
            else
            {
                Close();
            }
        }

        private void btnSignInDiff_Click(object sender, EventArgs e)
        {
            SetAuthIdleState();
            // With machines already in the list, the button goes back to browsing them; with none,
            // it becomes Later and closes the form instead.
            if (MachinesCBox.Items.Count > 0)
            {
                btnAuthBack.Image = (Image)GHelper.GetResourceObject("IMG_BACK");
                btnAuthBack.Text = GHelper.GetResourceString("BTN_BACK", true);
                RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("BTN_BACK", true));
                btnAuthBack.Tag = 0;
            }
            else
            {
                btnAuthBack.Image = (Image)GHelper.GetResourceObject("CANCEL_UI_BUTTON");
                btnAuthBack.Text = GHelper.GetResourceString("ID_LATER", true);
                RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("ID_LATER", true));
                btnAuthBack.Tag = 1;
            }
            GotoPage(Pages.PageAuth);
        }

    }
}
