using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using BririRo;
using Dalvonia.CommonTypes;
using LanreNor;
using OnlineServer;
using Timeline.Online;
using Xunit;
using GSFile = global::OnlineHandlerBase.GSFile;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The online layer (XSPManager, DalvoniaOnlineManager, the agent's online handlers)
    /// against the service stand-in hosted in this process.
    /// </summary>
    public class OnlineTests : TestBase, IDisposable
    {
        private const string sEmail = "ann@example.com";
        private const string sPassword = "secret";
        private const string sGUID = "machine-1";
        private static int nNextPort = Environment.TickCount & 0xffff;

        private readonly string sFolder = sNewTempFolder();
        private Server oServer;
        private readonly Account oAccount;
        private readonly XSPManager oXsp;
        private readonly string sOldServerURL = Settings.GetInstance()._OnlineSettings.ServerURL;
        private readonly List<string> lstErrors = new List<string>();

        public OnlineTests()
        {
            string sData = Path.Combine(sFolder, "server");
            Directory.CreateDirectory(sData);
            File.WriteAllText(Path.Combine(sData, "accounts.txt"), sEmail + " " + sPassword + "\n");
            // Ports 8800-8819 in turn; one still held by an earlier run is skipped.
            for (int nTry = 0; oServer == null; nTry++)
            {
                try
                {
                    oServer = new Server(8800 + nNextPort++ % 20, sData);
                    oServer.Start();
                }
                catch (Exception) when (nTry < 19)
                {
                    oServer = null;
                }
            }
            oAccount = oServer.oStore.Authenticate(sEmail, sPassword);
            Settings.GetInstance().LoadOnlineSettings(sEmail, sPassword, sGUID, "ann-pc");
            Settings.GetInstance()._OnlineSettings.ServerURL = oServer.sUrl;
            oXsp = new XSPManager(CoreStaticMembers.ologger, Path.Combine(sFolder, "temp"));
            oXsp.ErrorOccurred += (code, message) => lstErrors.Add((int)code + " " + message);
        }

        public void Dispose()
        {
            // The client's idle connections to the stand-in end here, not while the test domain unloads.
            System.Net.ServicePoint oServicePoint = System.Net.ServicePointManager.FindServicePoint(new Uri(oServer.sUrl));
            oServicePoint.CloseConnectionGroup("");
            oServer.Stop();
            Thread.Sleep(200);
            Settings.GetInstance()._OnlineSettings.ServerURL = sOldServerURL;
            Directory.Delete(sFolder, true);
        }

        #region Helpers

        private string sLocalFile(string sName, int nSize, int nSeed)
        {
            byte[] arrBytes = new byte[nSize];
            new Random(nSeed).NextBytes(arrBytes);
            string sPath = Path.Combine(sFolder, "local", sName);
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllBytes(sPath, arrBytes);
            return sPath;
        }

        private static string sHash(string sPath)
        {
            using (MD5 oMd5 = MD5.Create())
            {
                return BitConverter.ToString(oMd5.ComputeHash(File.ReadAllBytes(sPath))).Replace("-", "");
            }
        }

        private static GSFile oUploadFile(string sLocal, string sOnlinePath, uint nFlags = 0)
        {
            long lSize = new FileInfo(sLocal).Length;
            return new GSFile { fileSource = sLocal, sBackupFileSource = sLocal, fileDestination = sOnlinePath, fileHash = sHash(sLocal), fileSize = lSize, fileUnCompressedSize = lSize, nFileFlags = nFlags, lModificationDate = 636000000000000000, nFilesAttributes = 32 };
        }

        /// <summary>
        /// Uploads in chunks; the outcome XSPManager reports (UploadCompleteInner).
        /// </summary>
        private bool bUploadInChunks(GSFile oFile, int nChunkSize, string sUserPassword = sPassword)
        {
            bool bDone = false;
            global::OnlineHandlerBase.ProgressCompleteDelegate oComplete = (file, ok, code) => bDone = ok;
            oXsp.UploadCompleteInner += oComplete;
            oXsp.UploadSingleFile(oServer.sUrl, sEmail, sUserPassword, "ann-pc", sGUID, nChunkSize, 1024, oFile, "1", "1");
            oXsp.UploadCompleteInner -= oComplete;
            return bDone;
        }

        private StoredFile oStored(string sPath)
        {
            return oServer.oStore.GetVersions(oAccount, sGUID, sPath).LastOrDefault();
        }

        private string sGetNormal(string sOnlinePath, string sDestination, int nChunkSize, long lOffset, string sFileHash)
        {
            string sResult = null;
            oXsp.ProgressDownloadSingleCompleteInner += (file, ok, code, size) => sResult = ok ? file : "failed " + code;
            oXsp.GetNormalFiles(oServer.sUrl, sEmail, sPassword, "ann-pc", sGUID, new Dictionary<string, string> { { sOnlinePath, sDestination } }, nChunkSize, 0, lOffset, 1000, sFileHash, 0, 0, "1", "1");
            return sResult;
        }

        private static XmlDocument xDoc(string sXml)
        {
            XmlDocument xDocument = new XmlDocument();
            xDocument.LoadXml(sXml);
            return xDocument;
        }

        private XmlDocument xSettingsDoc()
        {
            return xDoc("<OnlineApi><Settings><ServerURL>" + oServer.sUrl + "</ServerURL><AccountEmail>" + sEmail + "</AccountEmail><AccountPassword>" + sPassword
                + "</AccountPassword><MachineGUID>" + sGUID + "</MachineGUID><MachineName>ann-pc</MachineName></Settings></OnlineApi>");
        }

        #endregion

        [Fact]
        public void FileUploadedInChunksComesBackThroughEveryDownloadPath()
        {
            // A name and EXIF data that no HTTP header takes as they are.
            string sLocal = sLocalFile("報告.bin", 10000, 1);
            GSFile oUpload = oUploadFile(sLocal, @"C:\Users\ann\report.bin");
            oUpload.exifDataAsXML = "<Exif>\r\n<Make>Dalvonia</Make>\r\n</Exif>";
            Assert.True(bUploadInChunks(oUpload, 4096));

            StoredFile oFile = oStored(@"C:\Users\ann\report.bin");
            Assert.Equal(sHash(sLocal), oFile.sHash);
            Assert.Equal(10000, oFile.lSize);
            Assert.Equal(32, oFile.nAttributes);
            Assert.Equal("ann-pc", oServer.oStore.GetMachineName(oAccount, sGUID));

            string sNormal = Path.Combine(sFolder, "restore", "normal.bin");
            Assert.Equal(sNormal, sGetNormal(@"C:\Users\ann\report.bin", sNormal, 3000, 0, oFile.sHash));
            Assert.Equal(File.ReadAllBytes(sLocal), File.ReadAllBytes(sNormal));

            string sSmall = Path.Combine(sFolder, "restore", "small.bin");
            File.WriteAllBytes(sSmall, new byte[20000]);
            bool[] arrOk = null;
            oXsp.MultiFilesCompleteInner += (files, ok, codes, sizes) => arrOk = ok;
            oXsp.GetSmallFiles(oServer.sUrl, sEmail, sPassword, "ann-pc", sGUID, new[] { new GSFile { fileSource = @"C:\Users\ann\report.bin", fileDestination = sSmall, fileHash = oFile.sHash } }, "1", "1");
            Assert.Equal(new[] { true }, arrOk);
            Assert.Equal(File.ReadAllBytes(sLocal), File.ReadAllBytes(sSmall));

            DalvoniaOnlineManager oManager = new DalvoniaOnlineManager();
            string sLink = Path.Combine(sFolder, "restore", "link.bin");
            string sCompleted = null;
            string sReply = null;
            oManager.DownloadFromLinkCompleteEvent += (file, ok, code, id) => sCompleted = file + " " + ok + " " + id;
            oManager.MetaFunctionCompleteEvent += reply => sReply = reply;
            oManager.vPrepareActions(new[] { xSettingsDoc(), xDoc("<OnlineApi><Action Name=\"DownloadFromLink\"><File URL=\"" + oServer.sBlobUrl(oAccount, sGUID, oFile)
                + "\" Destination=\"" + sLink + "\" FileID=\"12\" Size=\"10000\"/></Action></OnlineApi>") }, true);
            Assert.Equal(sLink + " True 12", sCompleted);
            Assert.Contains("<DownloadFromLinkComplete Count=\"1\"/>", sReply);
            Assert.Equal(File.ReadAllBytes(sLocal), File.ReadAllBytes(sLink));
            Assert.Empty(lstErrors);

            // With no logger, and a file whose link is missing: that file ends failed, the next one comes.
            FieldInfo oLogger = typeof(SharedEvents).GetField("ologger", BindingFlags.NonPublic | BindingFlags.Static);
            List<string> lstCompleted = new List<string>();
            ManualResetEvent oDone = new ManualResetEvent(false);
            oManager.DownloadFromLinkCompleteEvent += (file, ok, code, id) => lstCompleted.Add(id + " " + ok);
            oManager.MetaFunctionCompleteEvent += reply => oDone.Set();
            oLogger.SetValue(null, null);
            oManager.vPrepareActions(new[] { xSettingsDoc(), xDoc("<OnlineApi><Action Name=\"DownloadFromLink\"><File URL=\"\" Destination=\"" + sLink + "2\" FileID=\"13\" Size=\"10000\"/>"
                + "<File URL=\"" + oServer.sBlobUrl(oAccount, sGUID, oFile) + "\" Destination=\"" + sLink + "\" FileID=\"12\" Size=\"10000\"/></Action></OnlineApi>") });
            bool bDone = oDone.WaitOne(60000);
            oLogger.SetValue(null, CoreStaticMembers.ologger);
            Assert.True(bDone);
            Assert.Equal(new[] { "13 False", "12 True" }, lstCompleted);
        }

        [Fact]
        public void FilesUploadedTogetherComeBackAndAKnownHashIsStoredOnce()
        {
            string sFirst = sLocalFile("a.txt", 300, 2);
            string sSecond = sLocalFile("b.txt", 5000, 3);
            bool[] arrSent = null;
            DalvoniaErrorCodes[] arrCodes = null;
            oXsp.UploadMultiFilesCompleteInner += (files, sent, codes, sizes) => { arrSent = sent; arrCodes = codes; };
            oXsp.UploadMultiFiles(oServer.sUrl, sEmail, sPassword, "ann-pc", sGUID, 10, 1024, new[] { oUploadFile(sFirst, "/home/ann/a.txt"), oUploadFile(sSecond, "/home/ann/b.txt") }, "1", "1");
            Assert.Equal(new[] { true, true }, arrSent);

            string[] arrRestored = { Path.Combine(sFolder, "r", "a.txt"), Path.Combine(sFolder, "r", "b.txt") };
            bool[] arrOk = null;
            oXsp.MultiFilesCompleteInner += (files, ok, codes, sizes) => arrOk = ok;
            oXsp.GetSmallFiles(oServer.sUrl, sEmail, sPassword, "ann-pc", sGUID, new[] { new GSFile { fileSource = "/home/ann/a.txt", fileDestination = arrRestored[0] }, new GSFile { fileSource = "/home/ann/b.txt", fileDestination = arrRestored[1] } }, "1", "1");
            Assert.Equal(new[] { true, true }, arrOk);
            Assert.Equal(File.ReadAllBytes(sFirst), File.ReadAllBytes(arrRestored[0]));
            Assert.Equal(File.ReadAllBytes(sSecond), File.ReadAllBytes(arrRestored[1]));

            // The same bytes under another path: answered 2020, recorded on the stored bytes.
            oXsp.UploadMultiFiles(oServer.sUrl, sEmail, sPassword, "ann-pc", sGUID, 10, 1024, new[] { oUploadFile(sFirst, "/home/ann/copy-of-a.txt") }, "1", "1");
            Assert.Equal(new[] { DalvoniaErrorCodes.DedupExist }, arrCodes);
            Assert.Equal(oStored("/home/ann/a.txt").sBlob, oStored("/home/ann/copy-of-a.txt").sBlob);
            Assert.True(bUploadInChunks(oUploadFile(sSecond, "/home/ann/copy-of-b.txt"), 4096));
            Assert.Equal(oStored("/home/ann/b.txt").sBlob, oStored("/home/ann/copy-of-b.txt").sBlob);
            Assert.Empty(lstErrors);
        }

        [Fact]
        public void CompressedFileIsSentZippedOnTheFly()
        {
            string sLocal = sLocalFile("notes.txt", 0, 0);
            File.WriteAllText(sLocal, string.Concat(Enumerable.Repeat("Dalvonia keeps every version of this line. ", 3000)));
            Assert.True(bUploadInChunks(oUploadFile(sLocal, "/home/ann/notes.txt", 0x2), 4096));

            StoredFile oFile = oStored("/home/ann/notes.txt");
            Assert.True(oFile.lCompressedSize < new FileInfo(sLocal).Length / 4);
            using (Ionic.Zip.ZipFile oZip = Ionic.Zip.ZipFile.Read(oServer.oStore.BlobPath(oAccount, sGUID, oFile)))
            using (MemoryStream oContent = new MemoryStream())
            {
                oZip["temp"].Extract(oContent);
                Assert.Equal(File.ReadAllBytes(sLocal), oContent.ToArray());
            }
        }

        [Fact]
        public void ResumedTransfersStartAtTheirChunkAndEndWithTheFile()
        {
            string sLocal = sLocalFile("movie.bin", 10000, 4);
            GSFile oFile = oUploadFile(sLocal, "/home/ann/movie.bin");
            // Stopped while the third (last) chunk is sent (five writes of 1000 bytes a chunk):
            // two chunks are on the server.
            int nWrites = 0;
            DalvoniaErrorCodes enumStopped = DalvoniaErrorCodes.Success;
            global::OnlineHandlerBase.ThrottleDelegate oThrottle = () => { if (++nWrites == 11) XSPManager._abortSignal = true; };
            oXsp.ThrottleInner += oThrottle;
            oXsp.UploadCompleteInner += (file, ok, code) => enumStopped = code;
            oXsp.UploadSingleFile(oServer.sUrl, sEmail, sPassword, "ann-pc", sGUID, 4096, 1000, oFile, "1", "1");
            oXsp.ThrottleInner -= oThrottle;
            Assert.Equal(DalvoniaErrorCodes.FileAborted, enumStopped);
            Assert.Null(oStored("/home/ann/movie.bin"));

            // Resumed from where the progress had got to, inside the last chunk.
            oFile.offset = 9000;
            Assert.True(bUploadInChunks(oFile, 4096));
            Assert.Equal(10000, new FileInfo(oServer.oStore.BlobPath(oAccount, sGUID, oStored("/home/ann/movie.bin"))).Length);

            // A restore resumed at 5000 over a longer, stale file ends as the file.
            string sRestored = Path.Combine(sFolder, "movie.bin");
            byte[] arrStale = File.ReadAllBytes(sLocal).Take(5000).Concat(new byte[20000]).ToArray();
            File.WriteAllBytes(sRestored, arrStale);
            Assert.Equal(sRestored, sGetNormal("/home/ann/movie.bin", sRestored, 3000, 5000, oFile.fileHash));
            Assert.Equal(File.ReadAllBytes(sLocal), File.ReadAllBytes(sRestored));
        }

        [Fact]
        public void EveryFileOfANormalDownloadListIsFetched()
        {
            string sFirst = sLocalFile("one.bin", 7000, 5);
            string sSecond = sLocalFile("two.bin", 2000, 6);
            Assert.True(bUploadInChunks(oUploadFile(sFirst, "/home/ann/one.bin"), 4096));
            Assert.True(bUploadInChunks(oUploadFile(sSecond, "/home/ann/two.bin"), 4096));

            List<string> lstDone = new List<string>();
            oXsp.ProgressDownloadSingleCompleteInner += (file, ok, code, size) => lstDone.Add(Path.GetFileName(file) + " " + ok + " " + size);
            oXsp.GetNormalFiles(oServer.sUrl, sEmail, sPassword, "ann-pc", sGUID, new Dictionary<string, string> { { "/home/ann/one.bin", Path.Combine(sFolder, "1.bin") }, { "/home/ann/two.bin", Path.Combine(sFolder, "2.bin") } },
                4096, 0, 0, 1000, "", 0, 0, "1", "1");
            Assert.Equal(new[] { "1.bin True 7000", "2.bin True 2000" }, lstDone);
            Assert.Equal(File.ReadAllBytes(sSecond), File.ReadAllBytes(Path.Combine(sFolder, "2.bin")));
        }

        [Fact]
        public void DeleteRemoveAndRenameChangeTheStore()
        {
            foreach (string sName in new[] { "a", "b", "c" })
            {
                Assert.True(bUploadInChunks(oUploadFile(sLocalFile(sName, 100, sName[0]), "/home/ann/" + sName), 4096));
            }
            Assert.True(bUploadInChunks(oUploadFile(sLocalFile("a2", 120, 9), "/home/ann/a"), 4096));
            string sBlobOfB = oServer.oStore.BlobPath(oAccount, sGUID, oStored("/home/ann/b"));
            string sLinkOfB = oServer.sBlobUrl(oAccount, sGUID, oStored("/home/ann/b"));
            List<string> lstDone = new List<string>();
            oXsp.DeleteMultiFilesCompleteInner += (code, message, files) => lstDone.Add("deleted " + string.Join(",", files));
            oXsp.RemoveMultiFilesCompleteInner += (code, message, files) => lstDone.Add("removed " + string.Join(",", files));
            oXsp.RenameMultiFilesCompleteInner += (code, message, files) => lstDone.Add("renamed " + string.Join(",", files));

            oXsp.DeleteFiles(sEmail, sPassword, oServer.sUrl, "ann-pc", sGUID, new[] { "/home/ann/a" }, new[] { "" }, new long[1], new long[1], new long[1], 0);
            oXsp.RemoveFiles(sEmail, sPassword, oServer.sUrl, "ann-pc", sGUID, new[] { "/home/ann/b" }, new[] { "" }, new long[1], new long[1], new long[1], 0);
            oXsp.RenameFiles(sEmail, sPassword, oServer.sUrl, "ann-pc", sGUID, new Dictionary<string, string> { { "/home/ann/c", "/home/ann/docs/c" } }, 0);

            Assert.Equal(new[] { "deleted /home/ann/a", "removed /home/ann/b", "renamed /home/ann/c" }, lstDone);
            List<StoredFile> lstVersionsOfA = oServer.oStore.GetVersions(oAccount, sGUID, "/home/ann/a");
            Assert.Equal(new[] { false, true }, lstVersionsOfA.Select(f => f.bDeleted));
            Assert.Empty(oServer.oStore.GetVersions(oAccount, sGUID, "/home/ann/b"));
            Assert.False(File.Exists(sBlobOfB));
            DalvoniaOnlineManager oManager = new DalvoniaOnlineManager();
            string sCompleted = null;
            oManager.DownloadFromLinkCompleteEvent += (file, ok, code, id) => sCompleted = ok + " " + code;
            oManager.vPrepareActions(new[] { xSettingsDoc(), xDoc("<OnlineApi><Action Name=\"DownloadFromLink\"><File URL=\"" + sLinkOfB + "\" Destination=\""
                + Path.Combine(sFolder, "b") + "\" FileID=\"3\" Size=\"100\"/></Action></OnlineApi>") }, true);
            Assert.Equal("False " + DalvoniaErrorCodes.NotFound, sCompleted);
            Assert.Empty(oServer.oStore.GetVersions(oAccount, sGUID, "/home/ann/c"));
            Assert.Single(oServer.oStore.GetVersions(oAccount, sGUID, "/home/ann/docs/c"));

            // The SOAP purge (Delete.DeleteFile) marks the same way.
            string sTimeStamp = oXsp.GetTimeStamp();
            object[] arrResult = new global::Delete(oServer.sUrl).DeleteFile(sEmail, oXsp.SH1(sEmail, sPassword, sTimeStamp), "ann-pc", sGUID, sTimeStamp, new[] { "/home/ann/docs/c" }, 1, new[] { "" }, new long[1], new long[1], new long[1], "", "");
            Assert.Equal(0, Convert.ToInt32(arrResult[0]));
            Assert.True(oStored("/home/ann/docs/c").bDeleted);
            Assert.Empty(lstErrors);
        }

        [Fact]
        public void WrongPasswordIsRefusedAndAWrongClockIsCorrected()
        {
            string sLocal = sLocalFile("x.bin", 500, 7);
            Assert.False(bUploadInChunks(oUploadFile(sLocal, "/home/ann/x.bin"), 4096, "wrong"));
            Assert.Equal("2001", lstErrors.Single().Split(' ')[0]);
            Assert.Null(oStored("/home/ann/x.bin"));

            // An hour slow: the service answers 4027 with the difference, the upload is resent.
            FieldInfo oDifference = typeof(XspHandler).GetField("_dTimeDifference", BindingFlags.NonPublic | BindingFlags.Static);
            oDifference.SetValue(null, -3600.0);
            try
            {
                Assert.True(bUploadInChunks(oUploadFile(sLocal, "/home/ann/x.bin"), 4096));
                Assert.InRange((double)oDifference.GetValue(null), -5.0, 5.0);
            }
            finally
            {
                oDifference.SetValue(null, 0.0);
            }
        }

        [Fact]
        public void AClockTheServerKeepsRefusingIsCorrectedAFewTimesOnly()
        {
            // 4027 without a TimeDifference, so no correction helps (a hundredth answer ends a loop).
            int nAsked = 0;
            foreach (string sAction in new[] { "PutFullFiles", "Remove", "Rename" })
            {
                oServer.AddAction(sAction, oRequest => Server.vReply(oRequest.oContext, ++nAsked < 100 ? 4027 : 2017, "Invalid time stamp", new byte[1]));
            }
            Assert.True(System.Threading.Tasks.Task.Run(() =>
            {
                oXsp.UploadMultiFiles(oServer.sUrl, sEmail, sPassword, "ann-pc", sGUID, 10, 1024, new[] { oUploadFile(sLocalFile("a.txt", 300, 2), "/home/ann/a.txt") }, "1", "1");
                oXsp.RemoveFiles(sEmail, sPassword, oServer.sUrl, "ann-pc", sGUID, new[] { "/home/ann/b" }, new[] { "" }, new long[1], new long[1], new long[1], 0);
                oXsp.RenameFiles(sEmail, sPassword, oServer.sUrl, "ann-pc", sGUID, new Dictionary<string, string> { { "/home/ann/c", "/home/ann/d" } }, 0);
            }).Wait(60000));
            Assert.Equal(3 * (XSPManager._maxNumberToTry + 2), nAsked);
            Assert.Equal(3, lstErrors.Count(s => s.StartsWith("4027 ")));
        }

        [Fact]
        public void OnlineHandlersReachTheServiceThroughTheOnlineManager()
        {
            Assert.True(bUploadInChunks(oUploadFile(sLocalFile("old.txt", 100, 8), "/home/ann/old.txt"), 4096));
            Assert.True(bUploadInChunks(oUploadFile(sLocalFile("keep.txt", 100, 9), "/home/ann/keep.txt"), 4096));
            MachineInfo oMachine = new MachineInfo { AccountEmail = sEmail, AccountPassWord = sPassword, MachineGUID = sGUID };

            RemoveFile oRemove = new RemoveFile(new List<string> { "/home/ann/old.txt" });
            string sRemoved = null;
            ManualResetEvent oDone = new ManualResetEvent(false);
            oRemove.OnlineHandlerActionCompleteEvent += reply => { sRemoved = reply; oDone.Set(); };
            oRemove.OnlineHandlerErrorEvent += (code, message) => { sRemoved = code + " " + message; oDone.Set(); };
            oRemove.vSendOnlineHandlerRequest(oMachine);
            Assert.True(oDone.WaitOne(300000));
            Assert.Contains("<File Path=\"/home/ann/old.txt\"/>", sRemoved);
            Assert.Empty(oServer.oStore.GetVersions(oAccount, sGUID, "/home/ann/old.txt"));

            SendMachineStatistics oStatistics = new SendMachineStatistics();
            string sStatistics = null;
            oStatistics.OnlineHandlerActionCompleteEvent += reply => sStatistics = reply;
            oStatistics.OnlineHandlerErrorEvent += (code, message) => sStatistics = code + " " + message;
            oStatistics.vSendOnlineHandlerRequest(oMachine);
            XmlElement xStatistics = (XmlElement)xDoc(sStatistics).SelectSingleNode("OnlineApi/Response/Message/MachineStatistics");
            Assert.Equal("1", xStatistics.GetAttribute("Files"));
            Assert.Equal("ann-pc", xStatistics.GetAttribute("Name"));

            oMachine.AccountPassWord = "wrong";
            oStatistics = new SendMachineStatistics();
            oStatistics.OnlineHandlerActionCompleteEvent += reply => sStatistics = reply;
            oStatistics.vSendOnlineHandlerRequest(oMachine);
            Assert.Equal("2001", xDoc(sStatistics).SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
        }

        [Fact]
        public void ALinkWithoutRangesCutOffMidwayIsFetchedWholeAgain()
        {
            // A server without Range that ends the first download after a third of the file.
            byte[] arrFile = new byte[3 << 20];
            new Random(3).NextBytes(arrFile);
            System.Net.Sockets.TcpListener oListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            oListener.Start();
            bool bStopped = false;
            new Thread(() =>
            {
                for (int n = 1; !bStopped; n++)
                {
                    try
                    {
                        using (System.Net.Sockets.TcpClient oClient = oListener.AcceptTcpClient())
                        using (Stream oStream = oClient.GetStream())
                        {
                            oStream.Read(new byte[4096], 0, 4096);
                            byte[] arrHead = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + arrFile.Length + "\r\nConnection: close\r\n\r\n");
                            oStream.Write(arrHead, 0, arrHead.Length);
                            oStream.Write(arrFile, 0, n == 2 ? arrFile.Length / 3 : arrFile.Length);
                        }
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
            DalvoniaOnlineManager oManager = new DalvoniaOnlineManager();
            string sCompleted = null;
            oManager.DownloadFromLinkCompleteEvent += (file, ok, code, id) => sCompleted = ok + " " + code;
            string sLink = Path.Combine(sFolder, "link.bin");
            oManager.vPrepareActions(new[] { xSettingsDoc(), xDoc("<OnlineApi><Action Name=\"DownloadFromLink\"><File URL=\"http://127.0.0.1:" + ((System.Net.IPEndPoint)oListener.LocalEndpoint).Port
                + "/f\" Destination=\"" + sLink + "\" FileID=\"5\" Size=\"" + arrFile.Length + "\"/></Action></OnlineApi>") }, true);
            bStopped = true;
            oListener.Stop();
            Assert.Equal("True " + DalvoniaErrorCodes.Success, sCompleted);
            Assert.Equal(arrFile, File.ReadAllBytes(sLink));
        }

        [Fact]
        public void RemoteSyncAnswersEachActionItRunsAndRunsOneAtATime()
        {
            DalvoniaOnlineManager oManager = new DalvoniaOnlineManager();
            List<string> lstReplies = new List<string>();
            oManager.MetaFunctionCompleteEvent += reply => lstReplies.Add(((XmlElement)xDoc(reply).SelectSingleNode("OnlineApi/Response/Message/RemoteSyncComplete")).GetAttribute("Success"));
            XmlDocument[] arrAction = { xSettingsDoc(), xDoc("<OnlineApi><Action Name=\"RemoteSync\" ID=\"7\"><FromStart>1</FromStart><UpdateRun>0</UpdateRun><Requests><Request Path=\"/home/ann/a\"/></Requests></Action></OnlineApi>") };

            // A plugin that can't be made, then no service address, then the service: each later action runs.
            XmlDocument xSettings = (XmlDocument)typeof(Settings).GetField("_xmlSettings", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Settings.GetInstance());
            XmlNode xClass = xSettings.SelectSingleNode("Settings/Online").AppendChild(xSettings.CreateElement("ClassName"));
            xClass.InnerText = "Timeline.Online.None";
            oManager.vPrepareActions(arrAction, true);
            xClass.ParentNode.RemoveChild(xClass);
            Settings.GetInstance()._OnlineSettings.ServerURL = "";
            oManager.vPrepareActions(arrAction, true);
            Settings.GetInstance()._OnlineSettings.ServerURL = oServer.sUrl;
            oManager.ForceSettings();
            oManager.vPrepareActions(arrAction, true);
            Assert.Equal(new[] { "False", "True" }, lstReplies);

            // While one runs, later actions are left.
            typeof(DalvoniaOnlineManager).GetField("bIsRemoteSyncRunnig", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(oManager, true);
            oManager.vPrepareActions(arrAction, true);
            oManager.vPrepareActions(arrAction, true);
            Assert.Equal(2, lstReplies.Count);
        }

        [Fact]
        public void DeDuplicationCheckRecordsFilesTheAccountHolds()
        {
            string sLocal = sLocalFile("photo.jpg", 3000, 10);
            Assert.True(bUploadInChunks(oUploadFile(sLocal, "/home/ann/photo.jpg"), 4096));

            DalvoniaOnlineManager oManager = new DalvoniaOnlineManager();
            List<string> lstReplies = new List<string>();
            oManager.MetaFunctionCompleteEvent += reply => lstReplies.Add(reply);
            oManager.ErrorOccurred += (code, message) => lstErrors.Add(code + " " + message);
            oManager.vPrepareActions(new[] { xSettingsDoc(), xDoc("<OnlineApi><Action Name=\"CheckDeDuplication\" ID=\"7\">"
                + "<File Source=\"/home/ann/photo.jpg\" Destination=\"/home/ann/Pictures/photo.jpg\" Hash=\"" + sHash(sLocal) + "\" Size=\"3000\"/>"
                + "<File Source=\"/home/ann/new.jpg\" Destination=\"/home/ann/new.jpg\" Hash=\"0123\" Size=\"10\"/></Action></OnlineApi>") }, true);

            Assert.Empty(lstErrors);
            Assert.Equal(2, lstReplies.Count);
            XmlNodeList xFiles = xDoc(lstReplies[0]).SelectNodes("OnlineApi/Response/Message/DeDuplication/File");
            Assert.Equal(new[] { "2020", "2021" }, xFiles.Cast<XmlElement>().Select(x => x.GetAttribute("ErrorCode")));
            Assert.Contains("<CheckDeDupQueueComplete GUID=\"machine-1\" ID=\"7\"/>", lstReplies[1]);
            Assert.Equal(oStored("/home/ann/photo.jpg").sBlob, oStored("/home/ann/Pictures/photo.jpg").sBlob);
            Assert.Null(oStored("/home/ann/new.jpg"));
        }
    }
}
