/*
 * CPU mode choice, where SmartMode is zero and so the default.
 */
namespace Dalvonia.CommonTypes
{
    public enum eunmCPUMode
    {
        SmartMode,
        TurboMode
    }
}
