/*
 * Kinds of folder change; FolderChangeEvent's two-path constructor always uses RENAMED.
 */
namespace LanreNor
{
    public enum EventChangeType
    {
        CREATING,
        CREATED,
        DELETED,
        MODIFIED,
        RENAMED
    }
}
