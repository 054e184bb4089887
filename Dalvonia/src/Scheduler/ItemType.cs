/*
 * File-or-folder item kind for the scheduler, numbered zero and one.
 */
namespace Dalvonia.Scheduler
{
    public enum ItemType
    {
        TypeFile = 0,

        TypeFolder = 1
    }
}
