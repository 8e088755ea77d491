/*
 * Log code constants for the LDAP module, grouped by value: 3000xx for exceptions, 3001xx for
 * debug output and 3002xx for warnings.
 */
namespace UBIK.Interface.Module.LDAP
{
    public static class LogCodes
    {
        public const int EXC_LDAP_CLIENT = 300001;
        public const int DBG_LDAP_CLIENT = 300101;
        public const int DBG_LDAP_NO_CN = 300102;
        public const int DBG_LDAP_NO_PROXY_MNG = 300103;
        public const int WRN_LDAP_PROPERTY = 300200;
        public const int WRN_PROXY_NULL = 300201;

    }
}
