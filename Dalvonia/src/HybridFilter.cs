/*
 * Whether a hybrid filter targets files or folders, and includes or excludes them.
 */
namespace Dalvonia
{
    public enum HybridFilterType
    { 
        File=0,
        Folder

    }
    public enum HybridFilterMaskType
    {

        Include = 0,
        Exclude
    }
}
