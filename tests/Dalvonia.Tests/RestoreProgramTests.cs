using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using DalvoniaListViewLib;
using OnlineServer;
using Timeline.Online;
using Xunit;
using GSFile = global::OnlineHandlerBase.GSFile;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The restore program's wizard (RestoreForm) driven under Xvfb against the service stand-in
    /// in this process, with files uploaded through the online layer.
    /// </summary>
    public class RestoreProgramTests : TestBase, IDisposable
    {
        private const string sEmail = "rita@example.com";
        private const string sPassword = "pw-rita";
        private const string sGUID = "0123456789abcdef0123456789abcdef";

        private readonly string sFolder = sNewTempFolder();
        private readonly Server oServer;
        private readonly string sOldServerURL = Settings.GetInstance()._OnlineSettings.ServerURL;

        public RestoreProgramTests()
        {
            string sData = Path.Combine(sFolder, "server");
            Directory.CreateDirectory(sData);
            File.WriteAllText(Path.Combine(sData, "accounts.txt"), sEmail + " " + sPassword + "\n");
            oServer = new Server(8860, sData);
            oServer.Start();
            Settings.GetInstance()._OnlineSettings.ServerURL = oServer.sUrl;
            // Saved credentials would make the wizard sign in by itself: they are put aside.
            if (File.Exists(sMachineInfoPath))
            {
                File.Move(sMachineInfoPath, Path.Combine(sFolder, "MachineInfo.saved"));
            }
        }

        private static string sMachineInfoPath
        {
            get { return Settings.GetInstance()._DalvoniaPaths.MachineInfoPath; }
        }

        public void Dispose()
        {
            oServer.Stop();
            Settings.GetInstance()._OnlineSettings.ServerURL = sOldServerURL;
            if (File.Exists(Path.Combine(sFolder, "MachineInfo.saved")))
            {
                File.Move(Path.Combine(sFolder, "MachineInfo.saved"), sMachineInfoPath);
            }
            Directory.Delete(sFolder, true);
        }

        private void vUpload(string sOnlinePath, int nSize, uint nFlags)
        {
            byte[] arrBytes = new byte[nSize];
            new Random(nSize).NextBytes(arrBytes);
            string sLocal = Path.Combine(sFolder, Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(sLocal, arrBytes);
            string sHash;
            using (MD5 oMd5 = MD5.Create())
            {
                sHash = BitConverter.ToString(oMd5.ComputeHash(arrBytes)).Replace("-", "");
            }
            GSFile oFile = new GSFile { fileSource = sLocal, sBackupFileSource = sLocal, fileDestination = sOnlinePath, fileHash = sHash, fileSize = nSize, fileUnCompressedSize = nSize, nFileFlags = nFlags, lModificationDate = DateTime.Now.ToFileTime(), nFilesAttributes = 32 };
            XSPManager oXsp = new XSPManager(CoreStaticMembers.ologger, Path.Combine(sFolder, "temp"));
            bool bDone = false;
            oXsp.UploadCompleteInner += (file, ok, code) => bDone = ok;
            oXsp.UploadSingleFile(oServer.sUrl, sEmail, sPassword, "rita-pc", sGUID, 4096, 1024, oFile, "1", "1");
            Assert.True(bDone, "upload of " + sOnlinePath);
        }

        private static T Field<T>(object oForm, string sName)
        {
            return (T)typeof(RestoreForm).GetField(sName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(oForm);
        }

        private static void Call(object oForm, string sName, params object[] arrArgs)
        {
            typeof(RestoreForm).GetMethod(sName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(oForm, arrArgs);
        }

        /// <summary>
        /// Pumps the form's messages until bDone holds or 20 seconds pass.
        /// </summary>
        private static bool bPumpUntil(Func<bool> bDone)
        {
            DateTime dtEnd = DateTime.Now.AddSeconds(20);
            while (!bDone() && DateTime.Now < dtEnd)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return bDone();
        }

        [Fact]
        public void SignInListsTheMachineAndOpensItsFoldersWithDeletedFilesOnRequest()
        {
            vUpload("/home/rita/docs/report.txt", 300, 0);
            vUpload("/home/rita/docs/old.txt", 200, 0x8);
            RestoreForm oForm = new RestoreForm(false);
            try
            {
                oForm.Show();
                Field<TextBox>(oForm, "txtUserName").Text = sEmail;
                Field<TextBox>(oForm, "txtPassword").Text = sPassword;
                Call(oForm, "btnLogin_Click", null, EventArgs.Empty);

                // Sign-in leaves the sign-in page for the machine's top folder.
                MyListView oList = Field<MyListView>(oForm, "myListView1");
                Assert.True(bPumpUntil(() => Field<RestoreForm.Pages>(oForm, "_CurrentPage") == RestoreForm.Pages.PageBrowse && oList.Items.Count > 0));
                Assert.Equal("rita-pc", Field<ComboBox>(oForm, "MachinesCBox").Text);

                Call(oForm, "FetchViewFiles", "/home/rita/docs", false, false);
                Assert.True(bPumpUntil(() => oList.Items.Cast<MyListViewItem>().Any(i => i.ItemPath.EndsWith("report.txt"))));
                Assert.DoesNotContain(oList.Items.Cast<MyListViewItem>(), i => i.ItemPath.EndsWith("old.txt"));

                Field<CheckBox>(oForm, "ckbShowDeleted").Checked = true;
                Assert.True(bPumpUntil(() => oList.Items.Cast<MyListViewItem>().Any(i => i.ItemPath.EndsWith("old.txt"))));
            }
            finally
            {
                oForm.ForceCloseUI(true, true);
                oForm.Dispose();
            }
        }

        /// <summary>
        /// While a restore runs the tray animates its icon, on the UI thread only (Mono paints the
        /// icon there): it stands still while that thread handles no messages.
        /// </summary>
        [Fact]
        public void TheTrayAnimatesItsIconOnTheUIThreadWhileARestoreRuns()
        {
            QuavaNix.RestoreTray oTray = new QuavaNix.RestoreTray(new string[0]);
            Func<string, object> oTrayField = sName => typeof(QuavaNix.RestoreTray).GetField(sName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(oTray);
            try
            {
                // As QuavaNixMain runs it: off screen. Loading, the tray opens the wizard, whose
                // restore runs while it shows the progress page.
                oTray.StartPosition = FormStartPosition.Manual;
                oTray.Location = new System.Drawing.Point(-32000, -32000);
                oTray.ShowInTaskbar = false;
                oTray.Show();
                RestoreForm oForm = (RestoreForm)oTrayField("_mainUi");
                typeof(RestoreForm).GetField("_CurrentPage", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(oForm, RestoreForm.Pages.PageProgress);
                NotifyIcon oIcon = (NotifyIcon)oTrayField("_trayIcon");
                Assert.True(bPumpUntil(() => (object)oIcon.Icon != oTrayField("_NormalIcon")));

                System.Drawing.Icon oShown = oIcon.Icon;
                System.Threading.Thread.Sleep(1000);
                Assert.Same(oShown, oIcon.Icon);
                Assert.True(bPumpUntil(() => oIcon.Icon != oShown));
            }
            finally
            {
                typeof(QuavaNix.RestoreTray).GetMethod("RestoreTray_FormClosing", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(oTray, new object[] { null, new FormClosingEventArgs(CloseReason.ApplicationExitCall, false) });
                (typeof(QuavaNix.RestoreTray).GetField("_AnimationTimer", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null) as System.Timers.Timer)?.Stop();
                ((RestoreForm)oTrayField("_mainUi")).ForceCloseUI(true, true);
                ((RestoreForm)oTrayField("_mainUi")).Dispose();
                oTray.Dispose();
            }
        }
    }
}
