/*
 * Policy update outcomes; Same, at 0, is also the enum's default value.
 */
namespace LanreNor
{
    public enum PolicyErrors
    {
        Same,
        ConfigUpdated,
        DataUpdated,
        BackupConfigUpdated
    }
}
