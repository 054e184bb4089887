/*
 * Handles mouse-driven behaviour of the restore form. Hovering an edge strip scrolls the
 * breadcrumb panel, a left-button press on the main panel starts a system window drag, and
 * check-box and key events are adjusted. Scrolling runs on a worker thread that shares
 * _breadCrumbSpeed and _breadCrumbThread with the hover handlers and moves the panel through
 * Invoke. Dragging records the starting window and mouse Y under YLock, and RestoreForm_ResizeEnd
 * uses them once the move ends.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        private void pnlBreadCrumbLeft_MouseEnter(object sender, EventArgs e)
        {
            int x = panelNavServer.Location.X;
            int width = panelNavServer.Width;
            // Left scrolling starts only while the panel's left edge is below 20, the bound
            // MoveBreadCrumb moves it back to at +5 per step.
            if (x < 20)
            {
                _breadCrumbThread = null;
                _breadCrumbSpeed = 5;
                // Each hover starts a worker thread. The thread stops once mouse-leave or a bound
                // sets _breadCrumbSpeed to 0, or once a later hover has started another.
                new Thread(() =>
                {
                    MoveBreadCrumb(x, width);
                }).Start();
            }
        }

        private void pnlBreadCrumbLeft_MouseLeave(object sender, EventArgs e)
        {
            _breadCrumbSpeed = 0;
        }

        private void pnlBreadCrumbRight_MouseEnter(object sender, EventArgs e)
        {
            int x = panelNavServer.Location.X;
            int width = panelNavServer.Width;
            // 820 is the right bound: for a 900-wide panel, right scrolling starts while x is
            // above -80 and moves the panel toward -80 at -5 per step.
            if (x > 820 - width)
            {
                _breadCrumbThread = null;
                _breadCrumbSpeed = -5;
                new Thread(() =>
                {
                    MoveBreadCrumb(x, width);
                }).Start();
            }
        }

        private void pnlBreadCrumbRight_MouseLeave(object sender, EventArgs e)
        {
            _breadCrumbSpeed = 0;
        }

        private void MoveBreadCrumb(int xLocation, int pnlWidth)
        {
            _breadCrumbThread = Thread.CurrentThread;
            while (_breadCrumbSpeed != 0 && _breadCrumbThread == Thread.CurrentThread)
            {
                // A step that would pass a bound clamps to that bound and sets the speed to 0,
                // which ends the loop: from x = 8 at +5 the steps are 13, 18, then 20.
                if (xLocation + _breadCrumbSpeed > 20)
                {
                    xLocation = 20;
                    _breadCrumbSpeed = 0;
                }
                else if (xLocation + _breadCrumbSpeed < 820 - pnlWidth)
                {
                    xLocation = 820 - pnlWidth;
                    _breadCrumbSpeed = 0;
                }
                else
                {
                    xLocation += _breadCrumbSpeed;
                }

                // Invoke blocks until the UI thread has moved the panel, and the 30 ms sleep paces
                // the scroll at 5 pixels per step.
                panelNavServer.Invoke(new VoidIntDelegate(SetBreadCrumbLocation), xLocation);
                Thread.Sleep(30);
            }
        }
        private void SetBreadCrumbLocation(int xLocation)
        {
            panelNavServer.Location = new Point(xLocation, panelNavServer.Location.Y);
            // At a bound, the strip that scrolls toward that bound is hidden because nothing is
            // left to scroll that way; between the bounds both strips show.
            if (xLocation == 20)
            {
                pnlLeft.Visible = false;
                pnlRight.Visible = true;
            }
            else if (xLocation == 820 - panelNavServer.Width)
            {
                pnlRight.Visible = false;
                pnlLeft.Visible = true;
            }
            else
                pnlLeft.Visible = pnlRight.Visible = true;
        }
                   
        private void btnBrowserClose_Click(object sender, EventArgs e)
        {
            _bFormClosing = true;
            Close();
        }

        #region Dragging
        public void DragMe()
        {
            _beginTrace = true;
            // A non-client left-button-down on the caption makes Windows run its own move loop, as
            // if the title bar were being dragged.
            SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
        }

        private void OnMainPanelMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;
            lock (YLock)
            {
                this.nFirstY = this.Location.Y;
                this.nFirstMouseY = MousePosition.Y;
            }
            Control target = sender as Control;
            ReleaseCapture(target.Handle);
            DragMe();
        }

        private void RestoreForm_ResizeEnd(object sender, EventArgs e)
        {
            if (!_beginTrace)
                return;

            int nCurrentMouseY = MousePosition.Y;
            // The new Y is the start Y shifted by the mouse's vertical travel: from Y 10, with the
            // mouse moving from 100 to 50, it is 10 - 50 = -40.
            int nDeltaMouseY = nFirstMouseY - nCurrentMouseY;
            int nNewY = nFirstY - nDeltaMouseY;
            // The location is set again only when that Y is negative; _beginTrace is cleared
            // either way, so later resize ends are ignored until the next drag.
            if (nNewY < 0)
            {
                lock (YLock)
                {
                    this.Location = new Point(this.Location.X, nNewY);
                }
            }
            _beginTrace = false;
        
        }
        #endregion

        void myListView1_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            //dev net bug
            if (e.NewValue == CheckState.Indeterminate)
            {
                switch (e.CurrentValue)
                {
                    case CheckState.Checked:
                        e.NewValue = CheckState.Unchecked;
                        break;
                    case CheckState.Unchecked:
                        e.NewValue = CheckState.Checked;
                        break;
                    default:
                        break;
                }
            }
        }

        private void Credentials_KeyDown(Object sender, KeyEventArgs e)
        {
            
            // Enter submits the credentials only while the sign-in page is shown; other keys and
            // other pages are ignored.
            switch (_CurrentPage)
            {
                case Pages.PageAuth:
                    if (e.KeyCode == Keys.Return)
                    {
                        AuthenticateUser();
                    }
                    break;
            }
            return;
        }
    }
}
