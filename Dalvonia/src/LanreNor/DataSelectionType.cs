/*
 * Data categories, valued 0 for Desktop through 11 for ColdStorage in declaration order.
 */
namespace LanreNor
{
    public enum DataSelectionType
    {
        Desktop,
        Photos,
        Music,
        Videos,
        Financial,
        Office,
        Books,
        Bookmarks,
        Documents,
        Mail,
        FilesFolders,
        ColdStorage
    }
}
