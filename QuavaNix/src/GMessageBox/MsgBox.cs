using System;
using System.Windows.Forms;

namespace GMessageBox
{
    /// <summary>
    /// The message box as some files name it: GHelper.GMessageBox.
    /// </summary>
    public static class MsgBox
    {
        public static DialogResult Show(string sText, string sCaption, MessageBoxButtons enumButtons, MessageBoxIcon enumIcon, MessageBoxDefaultButton enumDefault)
        {
            return Dalvonia.GHelper.GMessageBox(sText, sCaption, enumButtons, enumIcon, enumDefault);
        }
    }

    /// <summary>
    /// The system calls as some files name them: Dalvonia.Win32.
    /// </summary>
    public static class Win32
    {
        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            return Dalvonia.Win32.SetForegroundWindow(hWnd);
        }
    }
}
