/*
 * Chooses a database connection string for a web request or a user. Cloud mode is on when the
 * TaldeniaAreaConnectionString setting exists. In that mode, the area list is loaded once from
 * that database and indexed by lowercased host, and each request's lowercased authority is matched
 * against it. Otherwise the PRIZConnectionString setting is returned. GetMappedConnectionString
 * instead maps a login to the connection string entry of the same name, with the same fallback.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Collections.Generic;

namespace TelnoTia.Db.Web
{
	public static class AreaManager
	{
		public static string GetMapString(object context = null)
		{
            if (context is HttpRequest)
            {
                // Authority includes any non-default port, so a stored host must match host plus
                // port, for example host:8080.
                return ((HttpRequest)context).Url.Authority.ToLower();
            }
            throw new ArgumentException("only context is HttpRequest supported");
		}

		public static List<Area> Areas
		{
			get
			{
				lock (_lockObject)
				{
					if (areas == null)
					{
						RefreshAreaList();
					}
				}
				return areas;
			}
		}
        public static bool IsCloud
        {
            get
            {
                var connection = ConfigurationManager.ConnectionStrings["TaldeniaAreaConnectionString"];
                return (connection != null);
            }
        }

		public static void RefreshAreaList(bool force = false)
		{
			// Outside cloud mode nothing is loaded, and areas and areaByHost stay null.
			if (!IsCloud) return;

		    lock (_lockObject)
		    {
		        var session = new DbSession(ConfigurationManager.ConnectionStrings["TaldeniaAreaConnectionString"].ConnectionString);
		        try
		        {
		            session.Open();

		            // Without force, an existing list is kept and only the host index is rebuilt.
		            // ToDictionary throws if two areas share a host that differs only in case.
		            if (areas == null || force)
		            {
		                areas = GetAreas(session);
		            }

		            areaByHost = areas.ToDictionary(i => i.Host.ToLower(), j => j);
		        }
		        finally
		        {
		            // Closes only a session that Open left active; any exception still propagates
		            // after this block.
		            if (session.Active)
		            {
		                session.Close();
		            }
		        }
		    }
		}

        public static string GetAreaConnectionString(object context = null)
        {
            if (IsCloud)
            {
                if (areaByHost == null)
                {
                    RefreshAreaList();
                }

                Area area;
                var mapString = GetMapString(context);
				// The key comes from GetMapString, which throws for any context that is not an
				// HttpRequest, including the default null.
				if (areaByHost.TryGetValue(mapString, out area))
				{
					return area.ConnectionString; 
				}

                throw new ArgumentException("not find " + mapString);
            }
            else
            {
                return ConfigurationManager.ConnectionStrings["PRIZConnectionString"].ConnectionString;
            }
        }

		private static List<Area> GetAreas(DbSession session)
		{
			var result = new List<Area>();

			using (var table = session.DAO.GetArea())
			{
				foreach (DataRow row in table.Rows)
				{
					result.Add(new Area(row));
				}
			}
			return result;
		}


        public static string GetMappedConnectionString(string userName = null)
        {
            var login = userName;
			if (string.IsNullOrEmpty(login))
			{
				// With no name given, the current request's authenticated user name is used, so an
				// HTTP context must exist.
				login = HttpContext.Current.ApplicationInstance.Context.User.Identity.Name;
			}

			// The login is used directly as a connection string name; a login with no such entry
			// falls back to PRIZConnectionString.
			var connectionString = ConfigurationManager.ConnectionStrings[login];
			if (connectionString == null)
			{
				return ConfigurationManager.ConnectionStrings["PRIZConnectionString"].ConnectionString; 
			}
			return connectionString.ConnectionString;
        }

		private static object _lockObject = new object();
		private static object _refreshLock = new object();
		private static List<Area> areas;
		private static Dictionary<string, Area> areaByHost;
	}
}
