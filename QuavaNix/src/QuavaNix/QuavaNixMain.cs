using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.MessageHelper;
using GenieLog;

namespace QuavaNix
{
    /// <summary>
    /// Start of QuavaNix.exe, the restore program: one tray per user. A second start hands its
    /// command line to the running tray as WM_COPYDATA would on Windows: here through a loopback
    /// socket whose port the running tray keeps in QuavaNix.port in the data folder.
    /// </summary>
    public static class QuavaNixMain
    {
        #region Members

        private const string HANDSHAKE = "QuavaNix";

        private static RestoreTray _oTray;
        private static TcpListener _oListener;
        private static bool _bClosing;

        private static string sPortFilePath
        {
            get { return Path.Combine(Settings.GetInstance()._DalvoniaPaths.DataFolderPath, "QuavaNix.port"); }
        }

        #endregion

        [STAThread]
        static int Main(string[] args)
        {
            Settings oSettings = Settings.GetInstance();
            CoreStaticMembers.ologger = new Logger("QuavaNix.log", 400, CoreStaticMembers.logDirectory, CoreStaticMembers.sLogFolderName);
            CoreStaticMembers.ologger.LogToFile("QuavaNix started with: " + string.Join(" ", args));
            GHelper.GetResourceString("IDS_RESTORE_APP_TITLE");
            LinkBuilder.GetInstance().LoadLinkIdsFromFile(oSettings.GetBrandOptionsPath());

            if (bHandToRunningInstance(args))
            {
                CoreStaticMembers.ologger.LogToFile("QuavaNix already runs: command line handed over");
                return 0;
            }

            Application.EnableVisualStyles();
            _oTray = new RestoreTray(args);
            // The tray's window hides itself in OnLoad, which X11 ignores: it is kept off screen.
            _oTray.StartPosition = FormStartPosition.Manual;
            _oTray.Location = new System.Drawing.Point(-32000, -32000);
            _oTray.ShowInTaskbar = false;
            StartListening();
            Application.Run(_oTray);
            StopListening();
            CoreStaticMembers.ologger.LogToFile("QuavaNix ended");
            return 0;
        }

        /// <summary>
        /// The wizard was closed while a restore runs: the tray tells that it goes on.
        /// </summary>
        public static void UIClosing()
        {
            if (_oTray != null)
            {
                _oTray.CloseUIEvent();
            }
        }

        /// <summary>
        /// The wizard has stopped its work: the program ends.
        /// </summary>
        public static void CloseApp()
        {
            if (_oTray == null || _bClosing)
            {
                return;
            }
            _bClosing = true;
            try
            {
                _oTray.BeginInvoke(new MethodInvoker(() => _oTray.ExitApp()));
            }
            catch (InvalidOperationException)
            {
            }
        }

        #region Single instance

        /// <summary>
        /// Sends the command line to a running QuavaNix; false when none answers.
        /// </summary>
        private static bool bHandToRunningInstance(string[] args)
        {
            int nPort;
            if (!File.Exists(sPortFilePath) || !int.TryParse(File.ReadAllText(sPortFilePath).Trim(), out nPort))
            {
                return false;
            }
            try
            {
                using (TcpClient oClient = new TcpClient())
                {
                    oClient.Connect(IPAddress.Loopback, nPort);
                    NetworkStream oStream = oClient.GetStream();
                    oStream.ReadTimeout = 5000;
                    byte[] arrHello = new byte[HANDSHAKE.Length];
                    int nRead = 0, n;
                    while (nRead < arrHello.Length && (n = oStream.Read(arrHello, nRead, arrHello.Length - nRead)) > 0)
                    {
                        nRead += n;
                    }
                    if (Encoding.ASCII.GetString(arrHello, 0, nRead) != HANDSHAKE)
                    {
                        return false;
                    }
                    StringBuilder sbCommand = new StringBuilder(HANDSHAKE);
                    foreach (string sArg in args)
                    {
                        sbCommand.Append(sArg.IndexOf(' ') >= 0 ? " \"" + sArg + "\"" : " " + sArg);
                    }
                    byte[] arrCommand = Encoding.UTF8.GetBytes(sbCommand.ToString());
                    oStream.Write(arrCommand, 0, arrCommand.Length);
                    oClient.Client.Shutdown(SocketShutdown.Send);
                    oStream.Read(arrHello, 0, 1);
                }
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("No running QuavaNix answers: " + ex.Message);
                return false;
            }
        }

        private static void StartListening()
        {
            try
            {
                _oListener = new TcpListener(IPAddress.Loopback, 0);
                _oListener.Start();
                Directory.CreateDirectory(Path.GetDirectoryName(sPortFilePath));
                File.WriteAllText(sPortFilePath, ((IPEndPoint)_oListener.LocalEndpoint).Port.ToString());
                Thread oThread = new Thread(Listen);
                oThread.IsBackground = true;
                oThread.Start();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Cannot take command lines from other starts", ex);
            }
        }

        private static void StopListening()
        {
            if (_oListener == null)
            {
                return;
            }
            _oListener.Stop();
            try
            {
                File.Delete(sPortFilePath);
            }
            catch (Exception)
            {
            }
        }

        private static void Listen()
        {
            while (true)
            {
                string sCommand;
                try
                {
                    using (TcpClient oClient = _oListener.AcceptTcpClient())
                    {
                        NetworkStream oStream = oClient.GetStream();
                        oStream.ReadTimeout = 5000;
                        oStream.Write(Encoding.ASCII.GetBytes(HANDSHAKE), 0, HANDSHAKE.Length);
                        using (MemoryStream oBuffer = new MemoryStream())
                        {
                            oStream.CopyTo(oBuffer);
                            sCommand = Encoding.UTF8.GetString(oBuffer.ToArray());
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    return;
                }
                catch (IOException)
                {
                    continue;
                }
                SendCopyData(sCommand);
            }
        }

        /// <summary>
        /// Runs the tray's WndProc with a WM_COPYDATA message that carries sCommand, on its thread.
        /// </summary>
        private static void SendCopyData(string sCommand)
        {
            while (!_oTray.IsHandleCreated && !_oTray.IsDisposed)
            {
                Thread.Sleep(50);
            }
            COPYDATASTRUCT oData = new COPYDATASTRUCT { dwData = IntPtr.Zero, cbData = sCommand.Length + 1, lpData = sCommand };
            IntPtr pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(COPYDATASTRUCT)));
            Marshal.StructureToPtr(oData, pData, false);
            MethodInfo oWndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(Message).MakeByRefType() }, null);
            try
            {
                _oTray.Invoke(new MethodInvoker(() =>
                {
                    Message oMessage = Message.Create(_oTray.Handle, (int)MessageHelper.Message.WM_COPYDATA, IntPtr.Zero, pData);
                    oWndProc.Invoke(_oTray, new object[] { oMessage });
                }));
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Handing a command line to the tray failed", ex);
            }
            finally
            {
                Marshal.DestroyStructure(pData, typeof(COPYDATASTRUCT));
                Marshal.FreeHGlobal(pData);
            }
        }

        #endregion
    }
}
