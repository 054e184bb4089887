using System;
using System.Runtime.InteropServices;

namespace Dalvonia.MessageHelper
{
    /// <summary>
    /// Window messages a running QuavaNix is sent by a second start.
    /// </summary>
    public class MessageHelper
    {
        public enum Message
        {
            WM_COPYDATA = 0x004A
        }
    }

    /// <summary>
    /// The data of a WM_COPYDATA message: here a command line.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        [MarshalAs(UnmanagedType.LPStr)]
        public string lpData;
    }
}
