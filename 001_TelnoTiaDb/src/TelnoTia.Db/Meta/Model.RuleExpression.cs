/*
 * A RuleExpression is one condition of a Rule, stored in MetaExpression. It holds an entity, a
 * field, a role, a comparison operator, expression text and a value, and it belongs to its rule's
 * Expressions list. The Rule setter copies the rule's Id into the RuleId column. The Entity getter
 * turns the stored Guid into the model's Entity and keeps that object in the slot.
 */
using System;
using System.Data;
using System.ComponentModel;

using TelnoTia.Db.Scripting;

namespace TelnoTia.Db.Meta {
	public partial class Model {

		public class RuleExpression : MetaItem {
			private Rule _rule;

			/// <summary>
			/// Rule is assigned after the base constructor, so RuleId is written into a slot that
			/// InitializeFields has already registered.
			/// </summary>
			public RuleExpression(Rule rule)
				: base(rule) {
				Rule = rule;
			}

			/// <summary>
			/// On this path Rule is never assigned and stays null, and GetParentList reads
			/// Rule.Expressions.
			/// </summary>
			public RuleExpression(Model model, Guid id)
				: base(model, null, id) {

			}

			public RuleExpression(Rule rule, DataRow row)
				: base(rule, null, row) {
				Rule = rule;
			}

			public Rule Rule {
				get { return _rule; }
				// Sets RuleId from the rule's Id, so value must not be null.
				private set {
					_rule = value;
					RuleId = value.Id;
				}
			}

			protected override IDbObjectCollection GetParentList() {
				return Rule.Expressions;
			}

			public override string ToString() {
				// The expression shows as its Id, having no name-like field of its own.
				return Id.ToString();
			}

			protected override void InitializeFields(object context) {
				base.InitializeFields(context);

				Values.Add("EntityId", SqlDbType.UniqueIdentifier, false, null);
				Values.Add("FieldId", SqlDbType.UniqueIdentifier, false, null);
				// RoleId is registered as an Int column, and the property's getter widens the
				// DbToInt result to long.
				Values.Add("RoleId", SqlDbType.Int, false, null);
				Values.Add("RuleId", SqlDbType.UniqueIdentifier, false, null);
				Values.Add("Expression", SqlDbType.Int, false, null);
				Values.Add("ExpressionText", SqlDbType.NVarChar, false, null);
				Values.Add("Value", SqlDbType.NVarChar, false, null);
			}

			protected override string IdFieldName {
				get { return "MetaExpressionId"; }
			}

			protected override string TableName {
				get { return "MetaExpression"; }
			}

			public Guid EntityId {
				get {
					return DbUtility.DbToGuid(this["EntityId"]);
				}
				set {
					this["EntityId"] = value;
				}

			}

			[DisplayName("Сущность")]
			[Description("Сущность")]
			public Entity Entity {
				get {
					object container = this["EntityId"];
					if (container == null || container is DBNull) {
						return null;
					}
					if (container is Entity) {
						return (Entity)container;
					}
					if (Guid.Empty == (Guid)container) {
						return null;
					}
					// Unlike Page.MasterPage, there is no ContainsKey check here; what happens for
					// an id missing from Model.Entities is decided by the Items indexer.
					Entity entity = Model.Entities.Items[(Guid)container];
					LockUpdate();
					try {
						this["EntityId"] = entity;
					}
					finally {
						UnlockUpdate();
					}
					return entity;
				}
				set {
					this["EntityId"] = value;
				}
			}

			public Guid FieldId {
				get {
					return DbUtility.DbToGuid(this["FieldId"]);
				}
				set {
					this["FieldId"] = value;
				}

			}
			public long RoleId {
				get {
					return DbUtility.DbToInt(this["RoleId"]);
				}
				set {
					this["RoleId"] = value;
				}

			}
			public Guid RuleId {
				get {
					return DbUtility.DbToGuid(this["RuleId"]);
				}
				set {
					this["RuleId"] = value;
				}

			}
			public Condition.Comparison Expression {
				get {
					// The Condition.Comparison value is stored as an int in the Expression column.
					return (Condition.Comparison)DbUtility.DbToInt(this["Expression"]);
				}
				set {
					this["Expression"] = (int)value;
				}

			}
			public string ExpressionText {
				get {
					return DbUtility.DbToString(this["ExpressionText"]);
				}
				set {
					this["ExpressionText"] = value;
				}

			}
			public string Value {
				get {
					return DbUtility.DbToString(this["Value"]);
				}
				set {
					this["Value"] = value;
				}

			}

		}

	}

}
