/*
 * Pairs a selected file with a version number, which starts at -1.
 */
namespace Dalvonia
{
    public class FileVersion
    {
        public int VersionNumber { get; set; }
        public string SelectedFile { get; set; }

        public FileVersion()
        {
            VersionNumber = -1;
        }
    }
}
