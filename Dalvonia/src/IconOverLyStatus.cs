/*
 * Overlay states shown for items, with NotFound when no status applies.
 */
namespace Dalvonia
{
    public enum IconOverLyStatus
    {
        OLS_BACKEDUP,
        OLS_NOTBACKEDUP,
        OLS_BACKEDUP_MODIFIED,
        OLS_FOLDER_INCLOUD,
        OLS_COLD_STORAGE,
        NotFound
    }

}
