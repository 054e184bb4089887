/*
 * Backup interval as a count plus a unit, where the default unit is Hours.
 */
namespace Dalvonia.Versioning
{
    public struct BackupInterval
    {
        public int nInterval;
        public IntervalDescription enumIntervalDesc;
    }

    public enum IntervalDescription
    {
        Hours = 0
        , Minutes
    }
}
