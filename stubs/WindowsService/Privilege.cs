// Stands in for NAT.INFRA.Privilege, which enables a privilege in the process token
// (AdjustTokenPrivileges). Linux processes have no token privileges to enable: it reports success.
namespace NAT.INFRA
{
    public static class Privilege
    {
        public static bool ModifyProcessPrivilege(string sPrivilegeName, bool bEnable)
        {
            return true;
        }
    }
}
