using System.Windows.Forms;

namespace DalvoniaListViewLib
{
    /// <summary>
    /// The browser's list: a ListView of MyListViewItem rows that tells when it scrolls.
    /// </summary>
    public class MyListView : ListView
    {
        private const int WM_HSCROLL = 0x0114;
        private const int WM_VSCROLL = 0x0115;
        private const int WM_MOUSEWHEEL = 0x020A;

        public event ScrollEventHandler Scroll;

        /// <summary>
        /// The first selected row, or null.
        /// </summary>
        public MyListViewItem SelectedItem
        {
            get { return SelectedItems.Count > 0 ? (MyListViewItem)SelectedItems[0] : null; }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (Scroll != null && (m.Msg == WM_VSCROLL || m.Msg == WM_HSCROLL || m.Msg == WM_MOUSEWHEEL))
            {
                ScrollEventType enumType = m.Msg == WM_MOUSEWHEEL ? ScrollEventType.EndScroll : (ScrollEventType)((long)m.WParam & 0xFFFF);
                Scroll(this, new ScrollEventArgs(enumType, 0, m.Msg == WM_HSCROLL ? ScrollOrientation.HorizontalScroll : ScrollOrientation.VerticalScroll));
            }
        }
    }

    /// <summary>
    /// A row of the browser: a file or folder at ItemPath, with a check state kept in step
    /// with Checked.
    /// </summary>
    public class MyListViewItem : ListViewItem
    {
        private bool _bIndeterminate;

        public bool IsFolder { get; set; }
        public bool IsSpecial { get; set; }
        public bool IsColdStorage { get; set; }
        public bool IsColdStorageRoot { get; set; }
        public string ItemPath { get; set; }

        public CheckState CheckState
        {
            get
            {
                if (Checked)
                {
                    return CheckState.Checked;
                }
                return _bIndeterminate ? CheckState.Indeterminate : CheckState.Unchecked;
            }
            set
            {
                _bIndeterminate = value == CheckState.Indeterminate;
                Checked = value == CheckState.Checked;
            }
        }
    }
}
