/*
 * Fixed display names and numeric ids for the system user and the system deputy user.
 */
namespace TelnoTia.Db.Web.Helpers
{
    public static class Constants
    {
        public const string SystemUserName = "System User";
        public const string SystemDeputyUserName = "System Deputy User";
        public const int SystemUserId = 100060;
        public const int SystemDeputyUserId = 100060;
    }
}
