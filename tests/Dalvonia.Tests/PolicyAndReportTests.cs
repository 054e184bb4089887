using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The agent's policy call against the service stand-in, and its files report.
    /// </summary>
    public class PolicyAndReportTests : TestBase
    {
        private const int nPort = 8900;

        private static OnlineServer.Server oStartServer(string sData)
        {
            File.WriteAllText(Path.Combine(sData, "accounts.txt"), "ann@example.com secret\n");
            OnlineServer.Server oServer = new OnlineServer.Server(nPort, sData);
            oServer.Start();
            Settings.GetInstance()._OnlineSettings.ServerURL = oServer.sUrl;
            return oServer;
        }

        private static void vWriteMachineInfo(string sPassword)
        {
            string sPath = Settings.GetInstance()._DalvoniaPaths.MachineInfoPath;
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllText(sPath, "<MachineInfo><AccountEmail>ann@example.com</AccountEmail><AccountPassWord>" + sPassword + "</AccountPassWord><MachineGUID>m1</MachineGUID></MachineInfo>");
        }

        [Fact]
        public void GetPolicyReturnsThePolicyTheServiceHoldsAndReportsRefusals()
        {
            string sData = sNewTempFolder();
            OnlineServer.Server oServer = oStartServer(sData);
            try
            {
                PolicyManager oManager = new PolicyManager();
                var lstComplete = new List<string>();
                var lstErrors = new List<DalvoniaErrorCodes>();
                oManager._actionComplete += (c, d) => lstComplete.Add(d["PolicyXML"]);
                oManager._actionError += (c, d) => lstErrors.Add(c);

                vWriteMachineInfo("secret");
                oManager.GetPolicy();
                Assert.Equal(DalvoniaErrorCodes.NotFound, Assert.Single(lstErrors));

                Directory.CreateDirectory(Path.Combine(sData, "ann@example.com"));
                File.WriteAllText(Path.Combine(sData, "ann@example.com", "policy.xml"), "<Policy><EnableStream>1</EnableStream></Policy>");
                oManager.GetPolicy();
                Assert.Equal(new[] { "<Policy><EnableStream>1</EnableStream></Policy>" }, lstComplete);

                vWriteMachineInfo("wrong");
                oManager.GetPolicy();
                Assert.Equal(2, lstErrors.Count);
                Assert.Equal(DalvoniaErrorCodes.AuthenticationError, lstErrors[1]);
            }
            finally
            {
                oServer.Stop();
                Directory.Delete(sData, true);
            }
        }

        [Fact]
        public void ReportTakesABatchOfAtMostAThousandFilesAndKeepsTheRest()
        {
            FilesReport oReport = new FilesReport();
            for (int i = 0; i < 1005; i++)
            {
                oReport.AddFile("/data/f" + i, FilesReport.FileState.Success);
            }
            oReport.ForceSendReport();

            var lstBatch = (List<FilesReport.ReportFileInfo>)typeof(FilesReport).GetField("_tempBackedupList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oReport);
            var oQueue = (Queue<FilesReport.ReportFileInfo>)typeof(FilesReport).GetField("_backedupFiles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oReport);
            Assert.Equal(1000, lstBatch.Count);
            Assert.Equal("/data/f0", lstBatch[0].FilePath);
            Assert.Equal(5, oQueue.Count);
            Assert.Equal(1005, oReport.GetBackedupCount());
        }
    }
}
