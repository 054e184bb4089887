// Stand-in for the Windows shell notifications the backup agent sends (SHChangeNotify, so that
// Explorer redraws a file's overlay). Linux file managers have no such hook: the calls are kept
// and do nothing.
namespace DalvoniaMetadataHandler
{
    public class ShellNotifyHandler
    {
        public int ShellNotifyTimeInterval;

        public void vStartShellNotifyHandler()
        {
        }

        public void vRemoveItem(string sPath, bool bIsFile)
        {
        }
    }
}
