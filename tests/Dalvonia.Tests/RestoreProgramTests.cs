using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using DalvoniaListViewLib;
using LanreNor;
using OnlineServer;
using Xunit;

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
            // On the port of TestSettings.xml: the restore reads its settings anew from there.
            oServer = new Server(8781, sData);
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
            // A restore makes the shared settings anew (Settings.CreateNewInstance): both handles
            // are given one fresh instance again.
            CoreStaticMembers.oSettings = Settings.CreateNewInstance();
            Settings.GetInstance()._OnlineSettings.ServerURL = sOldServerURL;
            if (File.Exists(Path.Combine(sFolder, "MachineInfo.saved")))
            {
                File.Move(Path.Combine(sFolder, "MachineInfo.saved"), sMachineInfoPath);
            }
            Directory.Delete(sFolder, true);
        }

        /// <summary>
        /// Uploads random bytes as sOnlinePath; with sEncryption (flags 6) zipped with AES-256 as
        /// the backup compressor sends them. Returns the bytes.
        /// </summary>
        private byte[] vUpload(string sOnlinePath, int nSize, uint nFlags, string sEncryption = null)
        {
            byte[] arrBytes = new byte[nSize];
            new Random(nSize).NextBytes(arrBytes);
            vUploadThroughXsp(oServer.sUrl, sEmail, sPassword, sGUID, sFolder, sOnlinePath, arrBytes, nFlags, DateTime.Now, sEncryption);
            return arrBytes;
        }

        /// <summary>
        /// Shows the wizard and signs in on its sign-in page with the test's account.
        /// </summary>
        private static void vShowAndSignIn(RestoreForm oForm)
        {
            oForm.Show();
            Field<TextBox>(oForm, "txtUserName").Text = sEmail;
            Field<TextBox>(oForm, "txtPassword").Text = sPassword;
            Call(oForm, "btnLogin_Click", null, EventArgs.Empty);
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
        /// Pumps the form's messages until bDone holds or two minutes pass.
        /// </summary>
        private static bool bPumpUntil(Func<bool> bDone)
        {
            DateTime dtEnd = DateTime.Now.AddMinutes(2);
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
                vShowAndSignIn(oForm);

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

        [Fact]
        public void EncryptedMachineAsksItsPasswordRefusesAWrongOneAndRestoresWithTheRightOne()
        {
            byte[] arrSecret = vUpload("/home/rita/docs/secret.bin", 5000, 0x6, "Rita's key");
            File.WriteAllText(Path.Combine(sFolder, "server", sEmail, sGUID, "encpass.txt"), "Rita's key\n");
            string sRestored = Path.Combine(sFolder, "restored");
            Directory.CreateDirectory(sRestored);
            RestoreForm oForm = new RestoreForm(false);
            try
            {
                vShowAndSignIn(oForm);
                MyListView oList = Field<MyListView>(oForm, "myListView1");
                Assert.True(bPumpUntil(() => Field<RestoreForm.Pages>(oForm, "_CurrentPage") == RestoreForm.Pages.PageBrowse && oList.Items.Count > 0));
                ((MyListViewItem)oList.Items[0]).CheckState = CheckState.Checked;

                // The password dialog (modal) is answered from a timer: first a wrong password,
                // which leaves it open with its message, then the right one.
                string sAfterWrong = null;
                Timer oAnswer = new Timer { Interval = 200 };
                oAnswer.Tick += (o, e) =>
                {
                    Form oDialog = Application.OpenForms.OfType<PasswordCheck>().FirstOrDefault();
                    if (oDialog == null || !oDialog.Visible)
                    {
                        return;
                    }
                    oDialog.Controls.OfType<TextBox>().Single().Text = sAfterWrong == null ? "not Rita's key" : "Rita's key";
                    oDialog.AcceptButton.PerformClick();
                    if (sAfterWrong == null)
                    {
                        sAfterWrong = oDialog.Controls.OfType<Label>().Single().Text;
                    }
                };
                oAnswer.Start();
                Call(oForm, "btnRestoreViewNext_Click", null, EventArgs.Empty);
                oAnswer.Stop();
                Assert.Equal(GHelper.GetResourceString("IDS_ERR_WRONG_ENCRYPTION_PASSWORD", true), sAfterWrong);
                Assert.Equal(RestoreForm.Pages.PageOption, Field<RestoreForm.Pages>(oForm, "_CurrentPage"));

                Field<RadioButton>(oForm, "rbRestoreAlternateLocation").Checked = true;
                Field<TextBox>(oForm, "txtBoxAlteranteLoc").Text = sRestored;
                Call(oForm, "btnRestoreOptionsNext_Click", null, EventArgs.Empty);
                string sFile = Path.Combine(sRestored, "home", "rita", "docs", "secret.bin");
                Assert.True(bPumpUntil(() => Field<RestoreForm.Pages>(oForm, "_CurrentPage") == RestoreForm.Pages.PageFinish));
                Assert.Equal(arrSecret, File.ReadAllBytes(sFile));
            }
            finally
            {
                oForm.ForceCloseUI(true, true);
                oForm.Dispose();
            }
        }

        [Fact]
        public void RestoreAndContinueKeepsTheBrowsePageWhenColdStorageIsTickedWithOtherItems()
        {
            vUpload("/home/rita/docs/report.txt", 300, 0);
            vUpload("/home/rita/cold/a.bin", 300, 0x40000);
            RestoreForm oForm = new RestoreForm(false, new RestoreForm.RestorePreset { IsRestoreAndContinue = true });
            try
            {
                vShowAndSignIn(oForm);
                MyListView oList = Field<MyListView>(oForm, "myListView1");
                Assert.True(bPumpUntil(() => Field<RestoreForm.Pages>(oForm, "_CurrentPage") == RestoreForm.Pages.PageBrowse && oList.Items.Count == 2));
                oList.Items.Cast<MyListViewItem>().ToList().ForEach(i => i.CheckState = CheckState.Checked);

                // The Cold Storage notice is closed, and the migration dialog answered Yes.
                Timer oAnswer = new Timer { Interval = 200 };
                oAnswer.Tick += (o, e) =>
                {
                    Form oDialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && (f is QuavaNix.ColdStorageNotification || f is MigrationInfo));
                    if (oDialog != null)
                    {
                        oDialog.DialogResult = oDialog is MigrationInfo ? DialogResult.Yes : DialogResult.OK;
                    }
                };
                oAnswer.Start();
                Call(oForm, "btnRestoreViewNext_Click", null, EventArgs.Empty);
                oAnswer.Stop();
                Assert.Equal(RestoreForm.Pages.PageBrowse, Field<RestoreForm.Pages>(oForm, "_CurrentPage"));
            }
            finally
            {
                oForm.ForceCloseUI(true, true);
                oForm.Dispose();
            }
        }

        /// <summary>
        /// The second half of a cold-storage block pair is copied, but its destination can't be
        /// made and the user cancels: the pair fails, counts as finished and as one failed file.
        /// </summary>
        [Fact]
        public void ColdStorageBlockPairWithAnUnreachableDestinationFinishesWhenTheUserCancels()
        {
            string sNotAFolder = Path.Combine(sFolder, "plain.txt");
            File.WriteAllText(sNotAFolder, "");
            RestoreForm oForm = new RestoreForm(false);
            try
            {
                oForm.Show();
                RestoreWorkers oJob = new RestoreWorkers { bIsColdStorageRestore = true };
                RestoreFileInfoItem oSource = new RestoreFileInfoItem(false) { FilePath = "/home/rita/mail.db", Flags = BackupManager.FileFlags.FlagsNumbers.BlockSource, RestoreLocation = Path.Combine(sNotAFolder, "mail.db") };
                RestoreFileInfoItem oDelta = new RestoreFileInfoItem(false) { FilePath = oSource.FilePath, Flags = BackupManager.FileFlags.FlagsNumbers.BlockLevel };
                ulong nSourceID = HashGenerator.uComputeHashForString(oSource.FilePath);
                oJob.AddOrUpdateItemInRestoreList(nSourceID, oSource, false);
                oJob.AddOrUpdateItemInRestoreList(7, oDelta, false);
                oJob.AddOrUpdateItemInDeltaList(nSourceID, new RestoreWorkers.DeltaItem { BlockSourceItem = oSource, BLockItem = oDelta, HasBlockItem = true, IsAnyItemFinished = true, bIsLinkedItemRestoredSuccessfully = true }, false);
                typeof(RestoreForm).GetField("_restoreWorker", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(oForm, oJob);
                GCountdownEvent oFinish = new GCountdownEvent(1);
                typeof(RestoreForm).GetField("_restoreFinishEvent", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(oForm, oFinish);

                Timer oCancel = new Timer { Interval = 200 };
                oCancel.Tick += (o, e) => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(f => f.DialogResult = DialogResult.Cancel);
                oCancel.Start();
                Call(oForm, "CopyComplete", 7UL, true, RestoreErrors.Success);
                oCancel.Stop();
                Assert.Equal(0, oFinish.GetRemainCount());
                Assert.Equal(1UL, Field<ulong>(oForm, "_totalFailedCount"));
            }
            finally
            {
                oForm.ForceCloseUI(true, true);
                oForm.Dispose();
            }
        }

        [Fact]
        public void ColdStorageJobEndedAfterFilesWereReceivedResumesAndFetchesEachFileOnce()
        {
            Dictionary<string, byte[]> dicFiles = new Dictionary<string, byte[]>
            {
                { "/home/rita/cold/a.bin", vUpload("/home/rita/cold/a.bin", 400000, 0x40000) },
                { "/home/rita/cold/b.bin", vUpload("/home/rita/cold/b.bin", 3000, 0x40000) },
                { "/home/rita/cold/sub/c.bin", vUpload("/home/rita/cold/sub/c.bin", 5000, 0x40000) }
            };
            // The job as a run leaves it when it is ended after it had received a.bin and b.bin
            // from the service's list of ready files (in its ready list, not confirmed), not c.bin.
            string sRestored = Path.Combine(sFolder, "restored");
            Directory.CreateDirectory(sRestored);
            Settings.GetInstance().LoadOnlineSettings(sEmail, sPassword, sGUID);
            RestoreWorkers oJob = new RestoreWorkers { bIsColdStorageRestore = true };
            oJob.Options.RL = RestoreOptions.RestoreLocation.Alternate;
            oJob.Options.sAlternativeLocation = sRestored;
            oJob.Options.RO = RestoreOptions.ReplaceOptions.REPLACE_ALL;
            oJob.Options.sDownloadCacheFolder = PathHelper.AddBS(Path.Combine(sFolder, "cache"));
            Directory.CreateDirectory(oJob.Options.sDownloadCacheFolder);
            oJob.SetMachineInfo(new MachineInfo { AccountEmail = sEmail, AccountPassWord = sPassword, MachineGUID = sGUID });
            Assert.True(oJob.InitCSRestoreJob(true) && oJob.InitCSRestoreDBForWriting());
            Assert.Equal(DalvoniaErrorCodes.Success, enumListForRestore(oJob, oJob.GetMachineInfo(), new Dictionary<string, bool> { { "Cold Storage", true } }));
            ColdStorageListCompleteHandler oReady = new ColdStorageListCompleteHandler();
            oReady.SetSettings(Settings.GetInstance());
            oReady.SetWorker(oJob);
            oReady.vSendOnlineHandlerRequest(oJob.GetMachineInfo());
            List<ulong> lstReceived = oReady.GetSuccessKeys().FindAll(k => !oJob.GetItemInRestoreListByID(k).FilePath.EndsWith("c.bin"));
            Assert.Equal(2, lstReceived.Count);
            lstReceived.ForEach(oJob.InsertCSReadyItemInDB);
            oJob.CreateCSRestoreJobXml();
            oJob.ClearWorker();

            // Resumed (QuavaNix.exe -CR): the service lists all three again; each file is fetched
            // once and restored, none failed.
            long nLogStart = new FileInfo(CoreStaticMembers.ologger.LogFilePath).Length;
            RestoreForm oForm = new RestoreForm(true);
            try
            {
                oForm.Show();
                Assert.True(bPumpUntil(() => Field<RestoreForm.Pages>(oForm, "_CurrentPage") == RestoreForm.Pages.PageFinish));
                Assert.Equal(0UL, Field<ulong>(oForm, "_totalFailedCount"));
                byte[] arrLog = File.ReadAllBytes(CoreStaticMembers.ologger.LogFilePath);
                string sLog = System.Text.Encoding.UTF8.GetString(arrLog, (int)nLogStart, arrLog.Length - (int)nLogStart);
                foreach (KeyValuePair<string, byte[]> kv in dicFiles)
                {
                    Assert.Equal(kv.Value, File.ReadAllBytes(Directory.GetFiles(sRestored, Path.GetFileName(kv.Key), SearchOption.AllDirectories).Single()));
                    Assert.Single(sLog.Split('\n'), sLine => sLine.Contains("Downloading file: \"" + kv.Key + "\""));
                }
            }
            finally
            {
                // The feeder ends with one more listing on a thread of its own, which may arm the
                // 15-minute check; both post to the form, so they end and the check is stopped first.
                Func<string, bool> bAlive = sThread => Field<System.Threading.Thread>(oForm, sThread)?.IsAlive == true;
                bPumpUntil(() => !bAlive("_downloadFeederThread") && !bAlive("_csListCheckThread"));
                Call(oForm, "StopColdStorageListTimer");
                oForm.ForceCloseUI(true, true);
                oForm.Dispose();
            }
        }

        [Fact]
        public void DateRangeOfTodayRestoresAFileChangedEarlierToday()
        {
            vUpload("/home/rita/docs/today.txt", 400, 0);
            RestoreForm oForm = new RestoreForm(false);
            string sAlternate = Path.Combine(sFolder, "alt") + "/";
            Directory.CreateDirectory(sAlternate);
            try
            {
                vShowAndSignIn(oForm);
                Assert.True(bPumpUntil(() => Field<RestoreForm.Pages>(oForm, "_CurrentPage") == RestoreForm.Pages.PageBrowse));
                Call(oForm, "FetchViewFiles", "/home/rita/docs", false, false);
                MyListView oList = Field<MyListView>(oForm, "myListView1");
                Assert.True(bPumpUntil(() => oList.Items.Count > 0));
                oList.Items.Cast<MyListViewItem>().First().CheckState = CheckState.Checked;

                // From and To keep today's date as the pickers were made, after the file changed.
                Field<RadioButton>(oForm, "rbRestoreAlternateLocation").Checked = true;
                Field<TextBox>(oForm, "txtBoxAlteranteLoc").Text = sAlternate;
                Field<CheckBox>(oForm, "ckbEnableDateRange").Checked = true;
                Field<CheckBox>(oForm, "ckbRangeFrom").Checked = true;
                Field<CheckBox>(oForm, "ckbRangeTo").Checked = true;
                Call(oForm, "btnRestoreOptionsNext_Click", null, EventArgs.Empty);
                Assert.True(bPumpUntil(() => Field<RestoreForm.Pages>(oForm, "_CurrentPage") == RestoreForm.Pages.PageFinish));
                Assert.Single(Directory.GetFiles(sAlternate, "today.txt", SearchOption.AllDirectories));
            }
            finally
            {
                oForm.ForceCloseUI(true, true);
                oForm.Dispose();
            }
        }

        /// <summary>
        /// A resumed cold-storage job whose database is gone fails its integrity check: once the
        /// user agrees to abort, the population ends while the thread that made its window waits
        /// for it without handling messages, as the wizard's populating thread does.
        /// </summary>
        [Fact]
        public void AResumedJobWithoutItsDatabaseEndsItsPopulationOnceTheAbortIsAgreed()
        {
            string sJobPath = Settings.GetInstance()._DalvoniaPaths.CSRestoreJobPath;
            if (Directory.Exists(sJobPath))
            {
                Directory.Delete(sJobPath, true);
            }
            PopulateFiles oPopulate = new PopulateFiles(new RestoreWorkers { bIsColdStorageRestore = true, sColdStorageJobID = "7" }, true);
            bool bAnswering = true;
            // The prompt is shown on the population thread: it is answered Yes from another.
            System.Threading.Thread oAnswer = new System.Threading.Thread(() =>
            {
                while (bAnswering)
                {
                    try
                    {
                        Form oBox = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                        oBox?.BeginInvoke(new MethodInvoker(() => oBox.DialogResult = DialogResult.Yes));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    System.Threading.Thread.Sleep(200);
                }
            }) { IsBackground = true };
            try
            {
                oAnswer.Start();
                oPopulate.Show();
                oPopulate.Hide();
                oPopulate.StartPopulating();
                DateTime dtEnd = DateTime.Now.AddSeconds(30);
                while (oPopulate.IsRunning() && DateTime.Now < dtEnd)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.False(oPopulate.IsRunning());
                Assert.True(oPopulate.IsFailIntegrity());
                Assert.Equal(PopulateFiles.PopulationError.ErrAborted, oPopulate.GetExitCode().ExitError);
            }
            finally
            {
                bAnswering = false;
                bPumpUntil(() => !oPopulate.IsRunning());
                oPopulate.Dispose();
            }
        }

        /// <summary>
        /// With a PIN set, a command line handed over to the running tray by another start opens
        /// the wizard only after the PIN is typed, even when it carries -PCA.
        /// </summary>
        [Fact]
        public void AHandedOverCommandLineWithPCAOpensTheWizardOnlyAfterThePIN()
        {
            System.Xml.XmlDocument oXml = (System.Xml.XmlDocument)typeof(Settings).GetField("_xmlSettings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Settings.GetInstance());
            System.Xml.XmlNode oPIN = oXml.SelectSingleNode("Settings/AppConfig").AppendChild(oXml.CreateElement("ClientPIN"));
            oPIN.InnerText = "4321";
            QuavaNix.RestoreTray oTray = new QuavaNix.RestoreTray(new[] { "-PCA" });
            Func<RestoreForm> oMainUi = () => (RestoreForm)typeof(QuavaNix.RestoreTray).GetField("_mainUi", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(oTray);
            bool bAsked = false;
            Timer oAnswer = new Timer { Interval = 200 };
            oAnswer.Tick += (o, e) =>
            {
                Form oDialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.OfType<TextBox>().Any(t => t.UseSystemPasswordChar));
                if (oDialog != null && oDialog.Visible)
                {
                    bAsked = true;
                    oDialog.Controls.OfType<TextBox>().Single().Text = "4321";
                    oDialog.AcceptButton.PerformClick();
                }
            };
            try
            {
                oAnswer.Start();
                oTray.ExecuteAction("QuavaNix -PCA -Show");
                oAnswer.Stop();
                Assert.True(bAsked);
                Assert.NotNull(oMainUi());
            }
            finally
            {
                oPIN.ParentNode.RemoveChild(oPIN);
                typeof(Dalvonia.PIN.ClientAccess).GetField("_bGranted", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Dalvonia.PIN.ClientAccess.Instance(), false);
                typeof(QuavaNix.RestoreTray).GetMethod("RestoreTray_FormClosing", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(oTray, new object[] { null, new FormClosingEventArgs(CloseReason.ApplicationExitCall, false) });
                oMainUi()?.ForceCloseUI(true, true);
                oMainUi()?.Dispose();
                oTray.Dispose();
            }
        }

        /// <summary>
        /// While a restore runs the tray animates its icon, on the UI thread only (Mono paints the
        /// icon there): it stands still while that thread handles no messages. Its menu opens again
        /// after it was closed.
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

                // Its menu opens each time it is asked for, with the entries made anew.
                ContextMenuStrip oMenu = (ContextMenuStrip)oTrayField("_trayMenu");
                for (int i = 0; i < 3; i++)
                {
                    oMenu.Show(0, 0);
                    Assert.True(oMenu.Visible);
                    Assert.Equal(GHelper.GetResourceString("TRAY_MENU_EXIT"), oMenu.Items[oMenu.Items.Count - 1].Text);
                    oMenu.Close();
                }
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
