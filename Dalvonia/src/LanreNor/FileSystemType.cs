/*
 * Classifies an entry as file, folder, or UNKNOWN when neither applies.
 */
namespace LanreNor
{
    public enum FileSystemType
    {
        FILE,
        FOLDER,
        UNKNOWN
    }
}
