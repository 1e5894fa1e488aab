namespace TelnoTia.Db.Web.Helpers
{
    using TelnoTia.Db.Data;

    /// <summary>
    /// Helper module for managing telsario user context
    /// </summary>
    public static class ContextHelper
    {
        /// <summary>
        /// Gets the telsario user context with the special users pack
        /// </summary>
        /// <param name="session">DB session instance</param>
        /// <returns>The telsario user context with the special users pack</returns>
        public static TelsarioUserContext GetSystemTelsarioUserContext(DbSession session)
        {
            // This must run before the Mapper.Map calls below, or the static mapper has no DataRow
            // to User map.
            Mapping.MsExchangeProfile.Register();

            // 1. Retrieving the USER set
            var userTable = session.DAO.GetUserById(Constants.SystemUserId);
            User userset = null;
            // Zero or several matching rows leave the user null, and the context is still built
            // with it.
            if (userTable.Rows.Count == 1)
            {
                userset = AutoMapper.Mapper.Map<System.Data.DataRow, Data.User>(userTable.Rows[0]);
            }

            // 2. Retrieving the Deputy USER set
            var deputyUserTable = session.DAO.GetUserById(Constants.SystemDeputyUserId);
            User deputyUserset = null;
            if (deputyUserTable.Rows.Count == 1)
            {
                deputyUserset = AutoMapper.Mapper.Map<System.Data.DataRow, Data.User>(deputyUserTable.Rows[0]);
            }

            return new TelsarioUserContext("System User", "System Deputy User", userset, deputyUserset);
        }
    }
}
