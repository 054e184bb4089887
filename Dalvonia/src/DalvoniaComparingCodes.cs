/*
 * Comparison result where zero means unchanged and others name what changed.
 */
namespace Dalvonia
{
    public enum DalvoniaComparingCodes
    {
        Same = 0,
        DataUpdated = 1,
        ConfigUpdate = 2,
    }
}
