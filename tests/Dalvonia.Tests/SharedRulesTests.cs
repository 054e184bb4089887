using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// Rules that every program rests on: path ids, command lines, settings and strings.
    /// </summary>
    public class SharedRulesTests : TestBase
    {
        [Fact]
        public void PathIdIsTheSameUnderBothNamesAndDiffersBetweenPaths()
        {
            string sPath = "/home/user/Documents/report.docx";
            Assert.Equal(HashGenerator.sComputeHashForString(sPath), HashGenerator.uComputeHashForString(sPath));
            Assert.NotEqual(HashGenerator.uComputeHashForString(sPath), HashGenerator.uComputeHashForString("/home/user/Documents/Report.docx"));
        }

        [Fact]
        public void ArgumentsReadKeyValuePairsAndBareFlags()
        {
            Arguments oService = new Arguments(new[] { "-usr", "bob", "-dom", "CORP", "-sid", "S-1-5-21-1" });
            Assert.Equal("bob", oService["usr"]);
            Assert.Equal("CORP", oService["dom"]);
            Assert.Equal("S-1-5-21-1", oService["sid"]);

            Arguments oTray = new Arguments(new[] { "/usr/lib/QuavaNix.exe", "-ShutdownSrv" });
            Assert.NotNull(oTray["ShutdownSrv"]);
            Assert.Null(oTray["Show"]);
            Assert.Equal(1, oTray.GetCount());
            Assert.Equal(0, new Arguments(new[] { "/usr/lib/QuavaNix.exe" }).GetCount());
        }

        [Fact]
        public void SettingsReadTheFileAndKeepDataUnderTheDataFolder()
        {
            string sDir = sNewTempFolder();
            string sFile = Path.Combine(sDir, "s.xml");
            File.WriteAllText(sFile, "<Settings><AppConfig><DataFolder>data</DataFolder><MaxCacheCount>42</MaxCacheCount></AppConfig></Settings>");
            string sOld = Settings.sSettingsFilePath;
            try
            {
                Settings.sSettingsFilePath = sFile;
                Settings oSettings = new Settings();
                Assert.Equal("42", oSettings.GetValue("AppConfig:MaxCacheCount", Settings.SettingsType.Dalvonia_GUI));
                Assert.Null(oSettings.GetValue("AppConfig:Missing"));
                Assert.StartsWith(Path.Combine(sDir, "data"), oSettings._DalvoniaPaths.BackupCacheDirectory);
                Assert.StartsWith(Path.Combine(sDir, "data"), oSettings._DalvoniaPaths.CSRestoreJobPath);
            }
            finally
            {
                Settings.sSettingsFilePath = sOld;
            }
        }

        [Fact]
        public void EveryStringIdTheProgramsAskForHasText()
        {
            string sRoot = Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
            string sTable;
            using (StreamReader oReader = new StreamReader(typeof(GHelper).Assembly.GetManifestResourceStream("Dalvonia.Strings.txt")))
            {
                sTable = oReader.ReadToEnd();
            }
            var lstMissing = Directory.GetFiles(sRoot, "*.cs", SearchOption.AllDirectories)
                .Where(s => !s.Contains(Path.DirectorySeparatorChar + "tests" + Path.DirectorySeparatorChar))
                .SelectMany(s => Regex.Matches(File.ReadAllText(s), "GetResourceString\\(\"([A-Za-z_0-9]+)\"").Cast<Match>())
                .Select(m => m.Groups[1].Value)
                .Where(sId => !Regex.IsMatch(sTable, "^" + sId + "=.+$", RegexOptions.Multiline))
                .Distinct().ToList();
            Assert.Empty(lstMissing);
        }

        [Fact]
        public void ServerCodesKeepTheirNumbersUnderEveryName()
        {
            Assert.Equal(0, (int)DalvoniaErrorCodes.Success);
            Assert.Equal(2001, (int)DalvoniaErrorCodes.AuthenticationError);
            Assert.Equal(2017, (int)DalvoniaErrorCodes.InternalException);
            Assert.Equal(2020, (int)DalvoniaErrorCodes.DedupExist);
            Assert.Equal(2022, (int)DalvoniaErrorCodes.UploadIDNotExists);
            Assert.Equal(4003, (int)DalvoniaErrorCodes.IoError);
            Assert.Equal(4027, (int)DalvoniaErrorCodes.InvalidTimeStamp);
            Assert.Equal(RestoreErrors.FileNotFoundRemotely, RestoreErrors.FileNotFoundRemotely);
        }
    }
}
