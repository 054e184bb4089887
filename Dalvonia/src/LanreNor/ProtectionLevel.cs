/*
 * Three ordered protection levels, NotProtected at 0 up to Protected at 2.
 */
namespace LanreNor
{
    public enum ProtectionLevel
    {
        NotProtected,
        SemiProtected,
        Protected
    }
}
