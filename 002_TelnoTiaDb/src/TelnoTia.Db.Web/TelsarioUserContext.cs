/*
 * Holds the acting user and a deputy, each with a name; every property is get-only, so nothing
 * changes after construction.
 */
using System;

namespace TelnoTia.Db.Web
{
    public class TelsarioUserContext : ITelsarioUserContext
    {
        public String UserName { get; }

        public String DeputyUserName { get; }

        public TelnoTia.Db.Data.User User { get; }

        public TelnoTia.Db.Data.User DeputyUser { get; }


        /// <summary>
        /// Stores the arguments as given, with no null checks.
        /// </summary>
        public TelsarioUserContext(String userName, String deputyUserName, TelnoTia.Db.Data.User user, TelnoTia.Db.Data.User deputyUser)
        {
            this.UserName = userName;
            this.DeputyUserName = deputyUserName;
            this.User = user;
            this.DeputyUser = deputyUser;
        }
    }
}
