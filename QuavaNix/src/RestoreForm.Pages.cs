/*
 * Switches the restore wizard between its five page panels. GotoPage picks the outgoing and
 * incoming panels through GetPanel. It either slides them with a 300 ms linear Transition, with
 * later pages entering from the right and earlier ones from the left, or, in netbook mode or when
 * the form was resized to fit, places them at once and relies on scroll bars. It then records the
 * new page and focuses that page's main control.
 */
using System;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;
using Transitions;
using QuavaNix;
using QuavaNix.BrowserManage;
using LanreNor;
namespace Dalvonia
{
    public partial class RestoreForm : System.Windows.Forms.Form
    {
        delegate void t_TransitionCompletedEventDelegate(object sender, Transition.Args e);

        private void GotoPage(Pages page)
        {
            // Without this check the outgoing and incoming panel would be the same one, and it
            // would be moved off-screen.
            if (_CurrentPage == page)
                return; 

            Panel panelHide = GetPanel(_CurrentPage);
            Panel panelShow = GetPanel(page);

            if (panelShow == panelBrowse)
            {
                IsVersionRestore = false;
            }
            Transition t = new Transition(new TransitionType_Linear(300));
            t.TransitionCompletedEvent += new System.EventHandler<Transition.Args>(TransitionComplete);
            bool bAnimate = true;
            // Sliding is skipped in netbook mode or when the form was resized; the panels are then
            // placed directly, and the branch after the move sets up scrolling.
            if (_bIsNetBookMode || _FormHeightAdjusted || _FormWidthAdjusted)
            {
                ShowScrollBars();
                bAnimate = false;
            }
            bool bMoveForward = IsMovePanelForward(_CurrentPage, page);

            // The incoming panel starts one client width to the right, and the outgoing one ends
            // one width to the left; the backward branch mirrors this.
            if (bMoveForward)
            {
                panelShow.Left = this.ClientRectangle.Width;
                panelShow.Top = this.ClientRectangle.Top;
                
                panelHide.Visible = true;
                panelShow.Visible = true;
                if (!bAnimate)
                {
                    // Without animation, the incoming panel takes the outgoing panel's position at
                    // once.
                    panelShow.Left = panelHide.Left;
                    panelHide.Left = this.ClientRectangle.Width * -1;
                    panelHide.Visible = false;
                }
                else
                {
                    t.add(panelHide, "Left", this.ClientRectangle.Width * -1);
                    t.add(panelShow, "Left", 0);
                }
            }
            else
            {
                panelShow.Top = this.ClientRectangle.Top;
                panelShow.Left = this.ClientRectangle.Width * -1;
                
                panelHide.Visible = true;
                panelShow.Visible = true;
                if (!bAnimate)
                {
                    panelShow.Left = panelHide.Left;
                    panelHide.Left = this.ClientRectangle.Width;
                    panelHide.Visible = false;
                }
                else
                {
                    t.add(panelHide, "Left", this.ClientRectangle.Width);
                    t.add(panelShow, "Left", 0);
                }
            }

            if (bAnimate)
            {
                t.TransitionCompletedEvent += new EventHandler<Transition.Args>(t_TransitionCompletedEvent);
                t.run();

            }
            else if (_bIsNetBookMode || _FormHeightAdjusted || _FormWidthAdjusted)
            {
                
                // This runs exactly when bAnimate is false, because it tests the same conditions
                // that turned animation off.
                SetPanelSizeAndDefProps(panelShow, false, true, false);
                ShowScrollBars();

                panelShow.Top = 0;
                panelShow.Left = 0;

                // The margin is set to how far panelBrowse exceeds the client area whenever the
                // current margin is smaller in either direction: a 900x600 panel in an 800x500
                // client gives 100x100.
                int width = panelBrowse.Width - this.ClientRectangle.Width;
                int height = panelBrowse.Height - this.ClientRectangle.Height;
                Size size = panelShow.AutoScrollMargin;
                if ((size.Width < width) || (panelShow.AutoScrollMargin.Height < height))
                {
                    panelShow.SetAutoScrollMargin(width, height);
                }
            }

            Refresh();
            _CurrentPage = page;
            switch (_CurrentPage)
            {
                case Pages.PageAuth:
                    txtUserName.Focus();
                    break;
                case Pages.PageBrowse:
                    MachinesCBox.Focus();
                    break;
                case Pages.PageOption:
                    rbRestoreOriginal.Focus();
                    break;
                case Pages.PageProgress:
                    lblFileNameStatus.Focus();
                    break;
                case Pages.PageFinish:
                    btnShowLog.Focus();
                    break;
            }
        }

        /// <summary>
        /// Transition events can arrive off the UI thread; the handler re-invokes itself there,
        /// where InvokeRequired is false and the call ends.
        /// </summary>
        private void t_TransitionCompletedEvent(object sender, Transition.Args e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new t_TransitionCompletedEventDelegate(t_TransitionCompletedEvent), new object[] { sender, e });
            }
        }

        private bool IsMovePanelForward(Pages Currentpage, Pages NextPage)
        {
            // Relies on the declaration order of Pages, from PageAuth lowest to PageFinish
            // highest.
            return ((int)NextPage > (int)Currentpage);
        }
        private Panel GetPanel(Pages page)
        {
            // panelAuth is also returned for any value outside the five pages.
            Panel panel = panelAuth;
            switch (page)
            {
                case Pages.PageAuth:
                    panel = panelAuth;
                    break;
                case Pages.PageBrowse:
                    panel = panelBrowse;
                    break;
                case Pages.PageOption:
                    panel = panelOptions;
                    break;
                case Pages.PageProgress:
                    panel = panelRestoreProgress;
                    break;
                case Pages.PageFinish:
                    panel = panelRestoreFinished;
                    break;

            }
            return panel;
        }

        private void SetPanelSizeAndDefProps(Panel panel, bool bSetVisibility = false,
            bool bVisible = true, bool bSetLocation = false)
        {
            // A null panel returns at once; _FormSize is filled from _FormWidth and _FormHeight
            // only while both of its sides are still 0.
            if (panel == null)
                return;

            if (_FormSize.Height == _FormSize.Width && _FormSize.Height == 0)
                _FormSize = new Size(_FormWidth, _FormHeight);

            // AutoSize is always turned off so the panel keeps its set size, while location and
            // visibility change only when asked for.
            panel.AutoSize = false;
            if (bSetLocation)
            {   
                panel.Location = this.ClientRectangle.Location; 
            }
            if (bSetVisibility)
                panel.Visible = bVisible;
        }
    }
}
