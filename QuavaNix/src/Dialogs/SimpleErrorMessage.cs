using System.Windows.Forms;

namespace Dalvonia
{
    /// <summary>
    /// An error window with a text, an optional help link (a LinkBuilder link id) and Retry and
    /// Cancel buttons that raise RetryEvent and CancelEvent. NonBlock windows are shown modeless.
    /// </summary>
    public class SimpleErrorMessage : Form
    {
        public enum SimpleError
        {
            UserSpecifiedError
        }

        public enum BlockMode
        {
            Block,
            NonBlock
        }

        public enum MessageButtons
        {
            ButtonsOk,
            ButtonsRetryCancel
        }

        public delegate void Delegate();

        public event Delegate RetryEvent;
        public event Delegate CancelEvent;

        private readonly Label _lblMessage;
        private readonly LinkLabel _lnkHelp;
        private string _sLastMessage;
        private int _nLinkId = -1;

        public SimpleErrorMessage(SimpleError enumError, string sMessage, BlockMode enumMode, MessageButtons enumButtons)
        {
            Button btnRetry = new Button { Text = GHelper.GetResourceString("IDS_RETRY", true) };
            Button btnCancel = new Button { Text = GHelper.GetResourceString("ID_CANCEL", true) };
            btnRetry.Visible = enumButtons == MessageButtons.ButtonsRetryCancel;
            _lblMessage = DialogLayout.Build(this, sMessage, btnRetry, btnCancel);
            _lnkHelp = new LinkLabel { Location = new System.Drawing.Point(15, 95), AutoSize = true };
            _lnkHelp.LinkClicked += OnHelpLinkClicked;
            Controls.Add(_lnkHelp);
            btnRetry.Click += (oSender, oArgs) =>
            {
                if (RetryEvent != null)
                {
                    RetryEvent();
                }
            };
            btnCancel.Click += (oSender, oArgs) =>
            {
                if (CancelEvent != null)
                {
                    CancelEvent();
                }
                else
                {
                    Hide();
                }
            };
            // Closing the window is a Cancel; the window is only hidden so that it can be shown again.
            FormClosing += (oSender, oArgs) =>
            {
                if (oArgs.CloseReason == CloseReason.UserClosing)
                {
                    oArgs.Cancel = true;
                    btnCancel.PerformClick();
                }
            };
            SetData(sMessage, -1, "");
        }

        public void SetData(string sMessage, int nLinkId, string sLinkText)
        {
            _sLastMessage = sMessage;
            _nLinkId = nLinkId;
            _lblMessage.Text = sMessage;
            _lnkHelp.Text = sLinkText ?? "";
            _lnkHelp.Visible = !string.IsNullOrEmpty(sLinkText);
        }

        public string GetLastData()
        {
            return _sLastMessage;
        }

        private void OnHelpLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            LinkBuilder.GetInstance().GoLinkId(_nLinkId, "");
        }
    }
}
