using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalvonia.Tests
{
    /// <summary>
    /// Points the programs' settings at TestSettings.xml before any test of a derived class runs.
    /// </summary>
    public abstract class TestBase
    {
        static TestBase()
        {
            Settings.sSettingsFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestSettings.xml");
            Settings.CreateNewInstance();
        }

        protected static string sNewTempFolder()
        {
            string sPath = Path.Combine(Path.GetTempPath(), "dalvonia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sPath);
            return sPath;
        }
    }
}
