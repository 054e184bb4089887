/*
 * Whether a drive appeared or disappeared; DRIVE_IN is 0, DRIVE_OUT 1.
 */
namespace LanreNor
{
    public enum DriveChangeType
    {
        DRIVE_IN,
        DRIVE_OUT
    }
}
