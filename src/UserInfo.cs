/*
 * Plain mutable holder of user and firm details, with no validation.
 */
namespace RALSANIX.ASTS.Client
{
    public sealed class UserInfo
    {
        public long UserType;
        public string UserRole;
        public string FirmId;
        public long FirmType;
        public int DaysToPasswdExpiry;
    }
}
