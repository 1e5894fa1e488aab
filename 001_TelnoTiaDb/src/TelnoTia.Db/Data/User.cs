/*
 * Loads user accounts from the Account table joined with the User table. Each row becomes a User
 * through LoadFromDataRow, and every query here selects the same nine columns for it. The lookups
 * by name or id return one user or null, and GetAllUsers keeps one static list that all callers
 * share. The two role methods work out, for one record of an entity, which roles a user holds or
 * which users hold a role, counting direct, org-unit and group assignments.
 */
using System;
using System.Collections.Generic;
using TelnoTia.Db.Meta;
using static TelnoTia.Db.Meta.Model;
using TelnoTia.Db.Processing;
using System.Collections;

namespace TelnoTia.Db.Data
{
	public class User
	{
		/// <summary>
		/// Filled by GetAllUsers on its first call or on refresh. It is shared across all sessions,
		/// and callers get this same list instance back.
		/// </summary>
		private static List<User> _allUsers;
		public long Id { get; set; }
		public string Account { get; set; }
		public string Name { get; set; }
		public string EMail { get; set; }
		public bool Enabled { get; set; }

		public bool IsFunctionalAdministrator { get; set; }
		public bool IsBoss { get; set; }
		public bool IsReceiveMail { get; set; }

		public string FullName { get; set; }

		/// <summary>
		/// Matches the name against Account or AltAccount, and uses only the first row when several
		/// accounts match. Returns null when none match. The LEFT JOIN keeps accounts that have no
		/// User row, so the User columns can come back null.
		/// </summary>
		public static User Get(DbSession session, string userName)
		{
			using (var dt = session.ExecuteDataTable(@"SELECT a.AccountId, a.Account, a.Name, a.EMail, a.Enabled, u.IsFunctionalAdministrator, u.IsBoss, u.IsReceiveMail, u.FullName
				FROM Account a LEFT JOIN [User] u ON a.AccountId = u.UserId
				WHERE a.Account = @UserName OR a.AltAccount = @UserName /* IN (SELECT * FROM dbo.Split(a.AltAccount, ';')))*/", new SqlParam("@UserName", userName)))
			{
				if (dt.Rows.Count > 0)
				{
					var user = new User();
					user.LoadFromDataRow(dt.Rows[0]);
					return user;
				}
				return null;
			}
		}

		/// <summary>
		/// Uses the same columns and the same null-on-miss rule as the name lookup, keyed by
		/// AccountId.
		/// </summary>
		public static User Get(DbSession session, long userId)
		{
			using (var dt = session.ExecuteDataTable( @"SELECT a.AccountId, a.Account, a.Name, a.EMail, a.Enabled, u.IsFunctionalAdministrator, u.IsBoss, u.IsReceiveMail, u.FullName
				FROM Account a LEFT JOIN [User] u ON a.AccountId = u.UserId
				WHERE a.AccountId = @AccountId", new SqlParam("@AccountId",userId)))
			{
				if (dt.Rows.Count > 0)
				{
					var user = new User();
					user.LoadFromDataRow(dt.Rows[0]);
					return user;
				}
				return null;
			}
		}

		public static IList<User> GetAllUsers(DbSession session, bool needRefresh = false)
		{
			// The non-short-circuit OR reloads when nothing is cached yet or when the caller asks.
			// Otherwise session is not used and the cached list is returned as is.
			needRefresh = _allUsers == null | needRefresh;
			if (needRefresh)
			{
				// The INNER JOIN, unlike Get, leaves out accounts that have no User row, so some
				// users found by Get are missing from this list.
				using (var dt = session.ExecuteDataTable(@"SELECT a.AccountId, a.Account, a.Name, a.EMail, a.Enabled, u.IsFunctionalAdministrator, u.IsBoss, u.IsReceiveMail, u.FullName
					FROM Account a INNER JOIN [User] u ON a.AccountId = u.UserId"))
				{
					var allUsers = new List<User>();
					foreach (System.Data.DataRow r in dt.Rows)
					{
						var user = new User();
						user.LoadFromDataRow(r);
						allUsers.Add(user);
					}
					// The field is replaced only after the whole list is built, so a query that
					// throws leaves the previous cache in place.
					_allUsers = allUsers;
				}
			}
			return _allUsers;
		}

		/// <summary>
		/// Shared mapping for every query here, so each query must select these exact column names.
		/// </summary>
		protected void LoadFromDataRow(System.Data.DataRow dataRow)
		{
			this.Id = DbUtility.ToLong(dataRow, "AccountId");
			this.Account = DbUtility.DbToString(dataRow["Account"]);
			this.Name = DbUtility.DbToString(dataRow["Name"]);
			this.EMail = DbUtility.DbToString(dataRow["EMail"]);
			this.Enabled = DbUtility.DbToBoolean(dataRow["Enabled"]);
			this.IsFunctionalAdministrator = DbUtility.DbToBoolean(dataRow["IsFunctionalAdministrator"]);
			this.IsBoss = DbUtility.DbToBoolean(dataRow["IsBoss"]);
			this.IsReceiveMail = DbUtility.DbToBoolean(dataRow["IsReceiveMail"]);
			this.FullName = DbUtility.DbToString(dataRow["FullName"]);
		}

		/// <summary>
		/// Returns the roles this user holds on record dataId of entity. When the entity defines no
		/// roles, it returns an empty list before running any query.
		/// </summary>
		public List<Role> GetActivityRoles(DbSession session, Entity entity, object dataId)
		{
			List<Role> userRoles = new List<Role>();

			if (entity.GetRoles(true).Count == 0) return userRoles;

			// The three UNIONed branches each count a role in one case. First, the role is
			// assigned to the user directly. Second, it is assigned to an id that is the DataId of
			// an OrgUnit-entity assignment chain, followed through parent and grandparent, and the
			// user is the account at one of those levels; an ImpersonateRole row for the entity
			// must allow it, with hierarchical rows accepting any level and non-hierarchical rows
			// only the first. Third, it is assigned to a group the user belongs to. UNION removes
			// duplicates across the branches.
			string sql =
@"
declare @orgUnitEntityId uniqueidentifier = dbo.GetEntityId('OrgUnit');
SELECT DISTINCT r.RoleId 
FROM RoleAssignment ra
  inner join [Role] r on  ra.RoleId = r.RoleId 
  inner join Account ac on ra.AccountId = Ac.AccountId     
WHERE ra.EntityId = @EntityId AND 
  ra.DataId = @DataId AND ra.AccountId = @AccountId
  
union 

SELECT DISTINCT r.RoleId 
FROM RoleAssignment ra
  inner join [Role] r on  ra.RoleId = r.RoleId   
  inner join RoleAssignment fndRA on fndRA.DataId = ra.AccountId and fndRA.EntityId = @orgUnitEntityId
  left join OrgUnit ou on fndRA.AccountId = ou.OrgUnitId  
  left join RoleAssignment fndRA2 on fndRA2.DataId = ou.ParentId and fndRA2.EntityId = @orgUnitEntityId
  left join OrgUnit ou2 on fndRA2.AccountId = ou2.OrgUnitId  
  left join RoleAssignment fndRA3 on fndRA3.DataId = ou2.ParentId and fndRA3.EntityId = @orgUnitEntityId
  inner join ImpersonateRole ir on ir.EntityId = @EntityId and ((ir.OrgUnitRoleId in (fndRA.RoleId, fndRA2.RoleId, fndRA3.RoleId) and ir.isHierarchical=1) or
                                                                (ir.OrgUnitRoleId = fndRA.RoleId and ir.isHierarchical=0)
                                                               )
WHERE ra.EntityId = @EntityId AND 
  ra.DataId = @DataId AND @AccountId in (fndRA.AccountId, fndRA2.AccountId, fndRA3.AccountId)
  
union   

SELECT DISTINCT r.RoleId 
FROM RoleAssignment ra
  inner join [Role] r on  ra.RoleId = r.RoleId 
  inner join GroupMember gm on gm.GroupId = ra.AccountId  
  inner join Account ac on gm.AccountId = ac.AccountId  
WHERE ra.EntityId = @EntityId AND 
  ra.DataId = @DataId AND gm.AccountId = @AccountId";
			using (System.Data.DataTable dt = session.ExecuteDataTable(sql, new SqlParam("DataId", dataId), new SqlParam("EntityId", entity.Id), new SqlParam("AccountId", this.Id)))
			{
				foreach (System.Data.DataRow r in dt.Rows)
				{
					// RoleId must come back as a bigint, because this unboxing cast to long throws
					// InvalidCastException for any other numeric type.
					Role role = entity.Roles.Find((long)r["RoleId"], true);
					userRoles.Add(role);
				}
			}
			return userRoles;
		}

		/// <summary>
		/// The inverse of GetActivityRoles: lists the users who hold role on record dataId of
		/// entity through the same three paths, which are direct assignment, the OrgUnit chain
		/// gated by ImpersonateRole, and group membership.
		/// </summary>
		public static List<User> GetRoleAcivitysUser(DbSession session, Role role, Entity entity, object dataId)
		{
			List<User> users = new List<User>();
			// Each path yields AccountIds that are combined with OR, so a user reached by several
			// paths appears only once. The outer LEFT JOIN keeps accounts without a User row.
			string sql = @"declare @orgUnitEntityId uniqueidentifier = dbo.GetEntityId('OrgUnit');
SELECT a.AccountId, a.Account, a.Name, a.EMail, a.Enabled, u.IsFunctionalAdministrator, u.IsBoss, u.IsReceiveMail, u.FullName 
FROM Account a LEFT JOIN [User] u ON a.AccountId = u.UserId 
WHERE a.AccountId in (SELECT ra.AccountId
                      FROM RoleAssignment ra
                      WHERE ra.EntityId = @EntityId AND ra.DataId = @DataId AND ra.RoleId = @RoleId)
  or a.AccountId in (SELECT a.AccountId
                      FROM RoleAssignment ra
                        inner join RoleAssignment fndRA on fndRA.DataId = ra.AccountId and fndRA.EntityId = @orgUnitEntityId 
                        left join OrgUnit ou on fndRA.AccountId = ou.OrgUnitId  
                        left join RoleAssignment fndRA2 on fndRA2.DataId = ou.ParentId and fndRA2.EntityId = @orgUnitEntityId 
                        left join OrgUnit ou2 on fndRA2.AccountId = ou2.OrgUnitId  
                        left join RoleAssignment fndRA3 on fndRA3.DataId = ou2.ParentId and fndRA3.EntityId = @orgUnitEntityId
                        left join Account a on a.accountId in (fndRA.AccountId,fndRA2.AccountId,fndRA3.AccountId)
                        inner join ImpersonateRole ir on ir.EntityId = @EntityId and ((ir.OrgUnitRoleId in (fndRA.RoleId, fndRA2.RoleId, fndRA3.RoleId) and ir.isHierarchical = 1) or
                                                                                      (ir.OrgUnitRoleId = fndRA.RoleId and ir.isHierarchical = 0)
                                                                                     )
                      WHERE ra.EntityId = @EntityId AND ra.DataId = @DataId AND ra.RoleId = @RoleId)
  or a.AccountId in (SELECT gm.AccountId
                      FROM RoleAssignment ra
                        inner join GroupMember gm on gm.GroupId = ra.AccountId
                      WHERE ra.EntityId = @EntityId AND ra.DataId = @DataId AND ra.RoleId = @RoleId)  
                      ";
			using (System.Data.DataTable dt = session.ExecuteDataTable(sql, new SqlParam("DataId", dataId), new SqlParam("EntityId", entity.Id), new SqlParam("RoleId", role.Id)))
			{
				foreach (System.Data.DataRow r in dt.Rows)
				{
					User user = new User();
					user.LoadFromDataRow(r);
					users.Add(user);
				}
			}
			return users;
		}
	}
}
