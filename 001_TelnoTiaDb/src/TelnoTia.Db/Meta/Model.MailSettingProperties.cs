/*
 * Holds one mail-notification setting: its scalar columns plus the role and rule links kept in
 * separate link tables. Scalar columns are read and written through the item's indexer and
 * converted by DbUtility. The entity reference starts as a Guid and is swapped for the resolved
 * Entity on first read. The three link lists are loaded once from their tables and cached. They
 * are edited in memory, and OnSaved then replaces the stored link rows with whatever the lists
 * hold.
 */
namespace TelnoTia.Db.Meta
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Data.SqlTypes;

	public partial class Model
	{
		public partial class MailSetting : MetaItem
		{
			#region ================================ Values ================================

			public Guid EntityId
			{
				get { return DbUtility.DbToGuid(this["EntityId"]); }
				set { this["EntityId"] = value; }
			}

			[DisplayName("Сущность")]
			[Description("Сущность")]
			public Entity Entity
			{
				// Checks run in this order: null or DBNull gives null, an already resolved Entity
				// is returned directly, Guid.Empty gives null, and any other Guid is looked up in
				// Model.Entities.Items. The found Entity is then stored back over the Guid,
				// between LockUpdate and UnlockUpdate, so later reads take the fast branch. The
				// finally block makes UnlockUpdate run even if the assignment throws.
				get
				{
					Object val = this["EntityId"];
					if (val == null || val is DBNull) return null;
					if (val is Entity) return (Entity)val;
					Guid id = (Guid)val;
					if (Guid.Empty == id) return null;
					Entity entity = Model.Entities.Items[id];
					LockUpdate();
					try
					{
						this["EntityId"] = entity;
					}
					finally
					{
						UnlockUpdate();
					}
					return entity;
				}
				set { this["EntityId"] = value; }
			}

			public Guid FieldId
			{
				get { return DbUtility.DbToGuid(this["FieldId"]); }
				set { this["FieldId"] = value; }
			}

			public string Value
			{
				get { return DbUtility.DbToString(this["Value"]); }
				set { this["Value"] = value; }
			}

			public string Emails
			{
				get { return DbUtility.DbToString(this["Emails"]); }
				set { this["Emails"] = value; }
			}

			public MailType Type
			{
				get { return (MailType)DbUtility.DbToInt(this["Type"]); }
				set { this["Type"] = value; }
			}

			public string Subject
			{
				get { return DbUtility.DbToString(this["Subject"]); }
				set { this["Subject"] = value; }
			}

			public string Body
			{
				get { return DbUtility.DbToString(this["Body"]); }
				set { this["Body"] = value; }
			}

			public string Place
			{
				get { return DbUtility.DbToString(this["Place"]); }
				set { this["Place"] = value; }
			}

			public string Begin
			{
				get { return DbUtility.DbToString(this["Begin"]); }
				set { this["Begin"] = value; }
			}

			public string End
			{
				get { return DbUtility.DbToString(this["End"]); }
				set { this["End"] = value; }
			}

			public bool Aggregate
			{
				get { return DbUtility.DbToBoolean(this["Aggregate"]); }
				set { this["Aggregate"] = value; }
			}

			/// <summary>
			/// Loaded on first access and cached in _rolesFrom, so later reads never query again.
			/// Rows with Direction 0 are matched by RoleId against Entity.Roles. A RoleId with no
			/// matching role is dropped silently. This requires Entity to resolve to non-null.
			/// </summary>
			public List<Role> RolesFrom
			{
				get
				{
					if (_rolesFrom == null)
					{
						_rolesFrom = new List<Role>();
						using (DataTable table = Session.ExecuteDataTable("SELECT * FROM MailSettingsRole (nolock) WHERE Direction = 0 and MailSettingId = @MailSettingId", new SqlParam("MailSettingId", Id)))
						{
							foreach (DataRow row in table.Rows)
							{
								foreach (Role role in Entity.Roles)
								{
									if (role.Id == DbUtility.DbToLong(row["RoleId"]))
									{
										_rolesFrom.Add(role);
									}
								}
							}
						}
					}
					return _rolesFrom;
				}
			}

			/// <summary>
			/// Same scheme as RolesFrom but for Direction 1, and the candidates come from
			/// Entity.GetRoles(true) rather than Entity.Roles.
			/// </summary>
			public List<Role> RolesTo
			{
				get
				{
					if (_rolesTo == null)
					{
						_rolesTo = new List<Role>();
						using (DataTable table = Session.ExecuteDataTable("SELECT * FROM MailSettingsRole (nolock) WHERE Direction = 1 and MailSettingId = @MailSettingId", new SqlParam("MailSettingId", Id)))
						{
							foreach (DataRow row in table.Rows)
							{
								foreach (Role role in Entity.GetRoles(true))
								{
									if (role.Id == DbUtility.DbToLong(row["RoleId"]))
									{
										_rolesTo.Add(role);
									}
								}
							}
						}
					}
					return _rolesTo;
				}
			}

			/// <summary>
			/// Links come from MailRuleLink by RuleId and resolve only against rules of the
			/// "MailRules" rule type; unknown ids are skipped. The list is cached after the first
			/// load.
			/// </summary>
			public List<Rule> Rules
			{
				get
				{
					if (_rules == null)
					{
						_rules = new List<Rule>();
						using (DataTable table = Session.ExecuteDataTable("SELECT * FROM MailRuleLink (nolock) WHERE MailSettingId = @MailSettingId", new SqlParam("MailSettingId", Id)))
						{
							foreach (DataRow row in table.Rows)
							{
								foreach (Rule rule in Entity.Model.RuleTypes["MailRules"].Rules)
								{
									if (rule.Id == DbUtility.DbToGuid(row["RuleId"]))
									{
										_rules.Add(rule);
									}
								}
							}
						}
					}
					return _rules;
				}
			}

			#endregion

			#region ============================== Misc methods ============================

			/// <summary>
			/// The three lists are read before any delete so that their lazy loads still see the
			/// old link rows. If they were first touched after the deletes, they would load empty
			/// and every existing link would be lost. Each link table is then fully replaced: all
			/// rows for this setting are deleted and one row is inserted per list entry. Directions
			/// 0 and 1 match the filters used by RolesFrom and RolesTo.
			/// </summary>
			protected override void OnSaved()
			{
				base.OnSaved();
				List<Rule> rules = Rules;
				List<Role> rolesFrom = RolesFrom;
				List<Role> rolesTo = RolesTo;
				Session.ExecuteNonQuery("delete from MailRuleLink WHERE MailSettingId = @MailSettingId", new SqlParam("MailSettingId", Id));
				foreach (Rule rule in rules)
				{
					Session.ExecuteNonQuery("insert into MailRuleLink (MailSettingId, RuleId) values(@MailSettingId, @RuleId)", new SqlParam("MailSettingId", Id), new SqlParam("RuleId", rule.Id));
				}
				Session.ExecuteNonQuery("delete from MailSettingsRole WHERE MailSettingId = @MailSettingId", new SqlParam("MailSettingId", Id));
				foreach (Role roleFrom in rolesFrom)
				{
					Session.ExecuteNonQuery("insert into MailSettingsRole (MailSettingId, RoleId, Direction) values(@MailSettingId, @RoleId, 0)", new SqlParam("MailSettingId", Id), new SqlParam("RoleId", roleFrom.Id));
				}
				foreach (Role roleTo in rolesTo)
				{
					Session.ExecuteNonQuery("insert into MailSettingsRole (MailSettingId, RoleId, Direction) values(@MailSettingId, @RoleId, 1)", new SqlParam("MailSettingId", Id), new SqlParam("RoleId", roleTo.Id));
				}
			}

			/// <summary>
			/// Removes the rule links before the base deletion runs.
			/// </summary>
			protected override void OnDeleting()
			{
				Session.ExecuteNonQuery("delete from MailRuleLink WHERE MailSettingId = @MailSettingId", new SqlParam("MailSettingId", Id));
				base.OnDeleting();
			}

			#endregion
		}
	}
}
