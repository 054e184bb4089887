// Stand-in for the Windows registry's run key (HKCU\Software\Microsoft\Windows\CurrentVersion\Run):
// the programs to start at the next sign-in, name=command lines in the file RunKey.txt of the data
// folder. Only the members the callers use.
using System.Collections.Generic;
using System.IO;

namespace Dalvonia.Stubs
{
    public static class RunKey
    {
        private static readonly object _lock = new object();

        public static string sRunKeyPath
        {
            get { return Path.Combine(Settings.GetInstance()._DalvoniaPaths.DataFolderPath, "RunKey.txt"); }
        }

        public static void SetValue(string sName, string sCommand)
        {
            lock (_lock)
            {
                Dictionary<string, string> dicValues = dicRead();
                dicValues[sName] = sCommand;
                vWrite(dicValues);
            }
        }

        public static void DeleteValue(string sName)
        {
            lock (_lock)
            {
                Dictionary<string, string> dicValues = dicRead();
                if (dicValues.Remove(sName))
                {
                    vWrite(dicValues);
                }
            }
        }

        public static string GetValue(string sName)
        {
            lock (_lock)
            {
                string sCommand;
                return dicRead().TryGetValue(sName, out sCommand) ? sCommand : null;
            }
        }

        private static Dictionary<string, string> dicRead()
        {
            Dictionary<string, string> dicValues = new Dictionary<string, string>();
            if (File.Exists(sRunKeyPath))
            {
                foreach (string sLine in File.ReadAllLines(sRunKeyPath))
                {
                    int nEquals = sLine.IndexOf('=');
                    if (nEquals > 0)
                    {
                        dicValues[sLine.Substring(0, nEquals)] = sLine.Substring(nEquals + 1);
                    }
                }
            }
            return dicValues;
        }

        private static void vWrite(Dictionary<string, string> dicValues)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sRunKeyPath));
            List<string> lstLines = new List<string>();
            foreach (KeyValuePair<string, string> kv in dicValues)
            {
                lstLines.Add(kv.Key + "=" + kv.Value);
            }
            File.WriteAllLines(sRunKeyPath, lstLines.ToArray());
        }
    }
}
