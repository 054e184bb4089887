using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The agent's data-selection scan: what it reports, its filters, and when it is done.
    /// </summary>
    public class DataSelectionTests : TestBase
    {
        private static void vScan(DataSelectionScanerManager oManager, DataSelectionType enumType, List<string> lstPaths)
        {
            oManager.Start(enumType, lstPaths);
            Stopwatch oWatch = Stopwatch.StartNew();
            while (!oManager.IsAllScanersCompleted() && oWatch.Elapsed < TimeSpan.FromMinutes(3))
            {
                Thread.Sleep(20);
            }
            Assert.True(oManager.IsAllScanersCompleted());
        }

        [Fact]
        public void ScanReportsTheFilesOfTheSelectionAndThenCompletes()
        {
            string sDir = sNewTempFolder();
            try
            {
                File.WriteAllText(Path.Combine(sDir, "a.txt"), "a");
                Directory.CreateDirectory(Path.Combine(sDir, "sub"));
                File.WriteAllText(Path.Combine(sDir, "sub", "b.txt"), "bb");
                DataSelectionScanerManager oManager = new DataSelectionScanerManager(false);
                List<string> lstFound = new List<string>();
                List<string> lstDone = new List<string>();
                oManager._actionProgress += (c, d) => { lock (lstFound) lstFound.Add(d["FilePath"]); };
                oManager._actionComplete += (c, d) => { lock (lstDone) lstDone.Add(d["DataType"]); };

                vScan(oManager, DataSelectionType.FilesFolders, new List<string> { sDir });
                lstFound.Sort();
                Assert.Equal(new[] { Path.Combine(sDir, "a.txt"), Path.Combine(sDir, "sub", "b.txt") }, lstFound);
                Assert.Equal(new[] { "FilesFolders" }, lstDone);

                // All ten categories: the count goes up before they run, so "all done" waits for them.
                oManager.Start();
                Stopwatch oWatch = Stopwatch.StartNew();
                while (!oManager.IsAllScanersCompleted() && oWatch.Elapsed < TimeSpan.FromMinutes(5))
                {
                    Thread.Sleep(20);
                }
                Assert.True(oManager.IsAllScanersCompleted());
                Assert.Equal(11, lstDone.Count);
                Assert.Contains("Books", lstDone);
                Assert.Contains("Documents", lstDone);
                Assert.Contains("Mail", lstDone);
            }
            finally
            {
                Directory.Delete(sDir, true);
            }
        }

        [Fact]
        public void TheDocumentsScanSearchesTheDocumentsFolderNotTheWholeHome()
        {
            string sDocuments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            bool bMade = !Directory.Exists(sDocuments);
            string sDocument = Path.Combine(sDocuments, Guid.NewGuid().ToString("N") + ".txt");
            string sOutside = Path.Combine(Path.GetDirectoryName(sDocuments), Guid.NewGuid().ToString("N") + ".txt");
            Directory.CreateDirectory(sDocuments);
            File.WriteAllText(sDocument, "d");
            File.WriteAllText(sOutside, "o");
            try
            {
                DataSelectionScanerManager oManager = new DataSelectionScanerManager(false);
                List<string> lstFound = new List<string>();
                oManager._actionProgress += (c, d) => { lock (lstFound) lstFound.Add(d["FilePath"]); };
                oManager._actionComplete += (c, d) => { };

                vScan(oManager, DataSelectionType.Documents, null);
                Assert.Contains(sDocument, lstFound);
                Assert.DoesNotContain(sOutside, lstFound);
            }
            finally
            {
                File.Delete(sDocument);
                File.Delete(sOutside);
                if (bMade)
                {
                    Directory.Delete(sDocuments, true);
                }
            }
        }

        [Fact]
        public void FilterLeavesOutWhatItNamesAndAReloadReplacesIt()
        {
            string sDir = sNewTempFolder();
            string sFilters = Settings.GetInstance()._DalvoniaPaths.FiltersPath;
            try
            {
                File.WriteAllText(Path.Combine(sDir, "keep.txt"), "k");
                File.WriteAllText(Path.Combine(sDir, "drop.tmp"), "d");
                Directory.CreateDirectory(Path.GetDirectoryName(sFilters));
                File.WriteAllText(sFilters, "<Filters><Filter Path=\"" + sDir + "\" Mask=\"*.tmp\" MaskType=\"1\" isRegEx=\"0\" Size=\"0\" Date=\"0\"/></Filters>");
                DataSelectionScanerManager oManager = new DataSelectionScanerManager(false);
                List<string> lstFound = new List<string>();
                oManager._actionProgress += (c, d) => { lock (lstFound) lstFound.Add(Path.GetFileName(d["FilePath"])); };
                oManager._actionComplete += (c, d) => { };

                vScan(oManager, DataSelectionType.FilesFolders, new List<string> { sDir });
                Assert.Equal(new[] { "keep.txt" }, lstFound);

                File.WriteAllText(sFilters, "<Filters><Filter Path=\"" + sDir + "\" Mask=\"*.tmp\" MaskType=\"0\" isRegEx=\"0\"/></Filters>");
                oManager.UpdateFilters();
                lstFound.Clear();
                vScan(oManager, DataSelectionType.FilesFolders, new List<string> { sDir });
                Assert.Equal(new[] { "drop.tmp" }, lstFound);
            }
            finally
            {
                File.Delete(sFilters);
                Directory.Delete(sDir, true);
            }
        }
    }
}
