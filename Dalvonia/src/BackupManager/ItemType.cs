/*
 * Marks items as file or folder, and picks the scan restart mode.
 */
namespace Dalvonia.BackupManager
{
    public enum ItemType
    {
        TypeFile = 0,

        TypeFolder = 1
        

    }

    public enum ScanType
    {
        Reset,
        Continue,
        None
        
    }
}
