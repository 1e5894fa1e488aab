using TelnoTia.Db.Meta;
using static TelnoTia.Db.Meta.Model;

namespace TelnoTia.Db.Tests
{
    /// <summary>Columns and entities added to a model as the test fixtures build them; nothing is saved here</summary>
    public static class ModelBuilder
    {
        /// <summary>
        /// Sets only the name and the SQL type; title, kind and position stay as Columns.AddNew
        /// gives them.
        /// </summary>
        public static Column AddColumn(Entity entity, string name, string type)
        {
            var column = entity.Columns.AddNew();
            column.Name = name;
            column.DataTypeName = type;
            return column;
        }

        /// <summary>Makes the column its entity's key: FieldKind.EntityId (an identity column, unless the entity has a base),
        /// primary key, not null</summary>
        public static Column Key(Column column)
        {
            column.Kind = FieldKind.EntityId;
            column.IsPrimaryKey = true;
            column.IsNullable = false;
            return column;
        }

        /// <summary>A column as the designer adds it: titled by its name, in a display group, placed last</summary>
        public static Column AddDesignerColumn(Entity entity, string name, string type, string group = null)
        {
            var column = AddColumn(entity, name, type);
            column.Title = name;
            column.DisplayGroup = group;
            // Counted after AddNew, so the new column counts itself: the key of an
            // AddDesignerEntity entity gets Position 1 and the next column gets 2.
            column.Position = entity.Columns.Count;
            return column;
        }

        /// <summary>An entity as the designer adds it, named, titled and stored as <paramref name="name"/>, its key first:
        /// the hidden designer column {name}Id, or the base entity's key</summary>
        public static Entity AddDesignerEntity(Model model, string name, Entity baseEntity = null)
        {
            var entity = model.Entities.AddNew();
            entity.Name = entity.Title = entity.EntityTableName = name;
            entity.Base = baseEntity;
            // For a derived entity the key is named after the base. Task on Item gets ItemId, the
            // column its rows are inserted with.
            var id = Key(AddDesignerColumn(entity, (baseEntity ?? entity).Name + "Id", "bigint"));
            id.IsVisible = false;
            entity.EntityIdFieldName = id.Name;
            return entity;
        }

        /// <summary>A designer column that names the entity's records (its EntityDisplayFieldName)</summary>
        public static Column AddDisplayColumn(Entity entity, string name, string type)
        {
            var column = AddDesignerColumn(entity, name, type);
            entity.EntityDisplayFieldName = name;
            return column;
        }
    }
}
