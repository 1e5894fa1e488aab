/*
 * Maps one row of the MetaDataHandler table: the entity it belongs to, a script text, and the
 * IsEnabled and IsImmediate flags. Every property reads and writes the item's value slots through
 * the indexer, and getters convert database values with DbUtility. The Entity getter turns a
 * stored Guid into the Entity object from the model and stores that object back in the same slot,
 * so later reads return it at once.
 */
using System;
using System.Data;

using TelnoTia.Db;

namespace TelnoTia.Db.Meta {

	public partial class Model {

		public partial class DataHandler : MetaItem {

			/// <summary>
			/// Registers the four columns this item stores, then sets defaults so that a new
			/// handler starts enabled and not immediate.
			/// </summary>
			protected override void InitializeFields(object context) {
				base.InitializeFields(context);
				Values.Add("EntityId", SqlDbType.UniqueIdentifier, false, null);
				Values.Add("Script", SqlDbType.NVarChar, false, null);
				Values.Add("IsEnabled", SqlDbType.Bit, false, null);
				Values.Add("IsImmediate", SqlDbType.Bit, false, null);

				this["IsEnabled"] = true;
				this["IsImmediate"] = false;
			}

			protected override void OnSaving() {
				base.OnSaving();
			}

			protected override string IdFieldName {
				get {
					return "DataHandlerId";
				}
			}

			protected override string TableName {
				get {
					return "MetaDataHandler";
				}
			}

			public bool IsEnabled {
				get {
					return DbUtility.DbToBoolean(this["IsEnabled"]);
				}
				set {
					this["IsEnabled"] = value;
				}
			}

			public bool IsImmediate {
				get {
					return DbUtility.DbToBoolean(this["IsImmediate"]);
				}
				set {
					this["IsImmediate"] = value;
				}
			}

			public Entity Entity {
				get {
					object container = this["EntityId"];
					// The EntityId slot can hold null, DBNull, a Guid read from the database, or
					// an Entity already resolved by an earlier read or by the setter.
					if (container == null || container is DBNull) {
						return null;
					}
					if (container is Entity) {
						return (Entity)container;
					}
					if (Guid.Empty == (Guid)container) {
						return null;
					}
					Entity entity = Model.Entities.Items[(Guid)container];
					// The resolved Entity replaces the Guid inside LockUpdate/UnlockUpdate, and
					// the unlock sits in finally so an exception during the write still releases
					// the lock.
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
			public string Script {
				get {
					return DbUtility.DbToString(this["Script"]);
				}
				set {
					this["Script"] = value;
				}
			}
			public Guid EntityId {
				get {
					return DbUtility.DbToGuid(this["EntityId"]);
				}
				set {
					this["EntityId"] = value;
				}
			}
		}
	}
}
