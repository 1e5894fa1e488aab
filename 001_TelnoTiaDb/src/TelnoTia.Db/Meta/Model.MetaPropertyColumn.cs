/*
 * Describes an entity's columns and the settings they share with other metadata properties. Column
 * adds entity-specific flags on top of MetaProperty, which keeps data type, reference target,
 * display options and picklist settings as named entries in the base item's Values store, read and
 * written through the indexer. ColumnCollection loads an entity's MetaField rows ordered by
 * Position, numbers rows added through binding, and keeps two case-insensitive lookups by Name and
 * by PropertyName. Only InsertColumn, Refresh and RefreshDictionaries update those lookups. Type
 * setters cascade: a reference entity copies its key column's type, and a new type name resets
 * length or precision defaults and recaches the parsed SqlDbType.
 */
using System;
using System.Data;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace TelnoTia.Db.Meta
{
    public partial class Model : MarshalByRefObject
    {
        #region Column
        public partial class Column : Model.MetaProperty
        {
            /// <summary>
            /// Created on first access and then reused, so every caller shares one instance and a
            /// change made to it is seen by all later callers.
            /// </summary>
            public static Column Empty { get {
                if (_empty == null)
                {
                    // Entity stays null for this instance, so members that dereference Entity,
                    // such as Model, GetParentList and DbDataTypeName, cannot be used on it.
                    _empty = new Column(null);
                    _empty.Id = Guid.Empty;
                    _empty.Title = "";
                    _empty.Name = "";
                }
                return _empty;
            } }

            public Column(Entity entity) : base(entity)
            {
            }

            /// <summary>
            /// The id overload passes a null session to the base constructor.
            /// </summary>
            public Column(Entity entity, Guid id) : base(entity, null, id)
            {
            }

            /// <summary>
            /// Builds a column from a loaded MetaField row; ColumnCollection.CreateItem uses this
            /// overload during Refresh.
            /// </summary>
            public Column(Entity entity, DataRow row) : base(entity, null, row)
            {
            }

            /// <summary>
            /// Hidden from designer serialization and property grids; the setter is private and
            /// InitializeFields assigns it from the construction context.
            /// </summary>
            [System.ComponentModel.DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            [System.ComponentModel.Browsable(false)]
            public Entity Entity
            {
                get;
                private set;
            }

            public override Model Model
            {
                // Resolved through the owning entity, so it works only when Entity is set.
                get { return Entity.Model; }
            }

            protected override IDbObjectCollection GetParentList()
            {
                // The parent list of a column is the owning entity's Columns collection.
                return Entity.Columns;
            }

            public override IType TypeInfo
            {
                // A column's type information is the owning entity itself.
                get { return Entity; }
            }

            protected override void InitializeFields(object context)
            {
                // Entity is assigned before the base call so that it is already set while the base
                // initialization runs, and before the EntityId default below uses it.
                Entity = (Entity)context;
                base.InitializeFields(context);
                // Each Values.Add pairs a MetaField column name with its SqlDbType. The
                // assignments below give a new column its defaults: not a key, Attribute kind, not
                // computed, not an entity id, search weight 0, not an inheritance link.
                Values.Add("IsPrimaryKey", SqlDbType.Bit);
                Values.Add("FieldKindId", SqlDbType.Int);
                Values.Add("EntityId", SqlDbType.UniqueIdentifier);
                Values.Add("DataDefault", SqlDbType.NVarChar);
                Values.Add("IsComputed", SqlDbType.Bit);
                Values.Add("IsEntityId", SqlDbType.Bit);
                Values.Add("SearchWeight", SqlDbType.Int);
                Values.Add("IsInheritanceLink", SqlDbType.Bit);

                // Stores the Entity object itself, not its Id.
                this["EntityId"] = Entity;
                this["IsPrimaryKey"] = false;
                this["FieldKindId"] = FieldKind.Attribute;
                this["IsComputed"] = false;
                this["IsEntityId"] = false;
                this["SearchWeight"] = 0;
                this["IsInheritanceLink"] = false;
            }

            /// <summary>
            /// FieldId and MetaField name the key column and table behind a Column; the delete SQL
            /// and ColumnCollection.Refresh use the same names.
            /// </summary>
            protected override string IdFieldName
            {
                get { return "FieldId"; }
            }
            protected override string TableName
            {
                get { return "MetaField"; }
            }

            public override string GetPropertyName()
            {
                // Supplies the fallback that MetaProperty.PropertyName uses when no explicit
                // property name is stored; for example Name "OrderId" gives PropertyName "Order".
                return Name;
            }

            [DisplayName("Первичный ключ")]
            public bool IsPrimaryKey
            {
                get { return DbUtility.DbToBoolean(base["IsPrimaryKey"]); }
                set { base["IsPrimaryKey"] = value; }
            }

            [DisplayName("Вид")]
            public FieldKind Kind
            {
                // Unlike the neighbouring flags, Kind casts the stored value directly instead of
                // converting it through DbUtility; the setter stores the enum's numeric value.
                get { return (FieldKind) this["FieldKindId"]; }
                set { this["FieldKindId"] = (int)value; }
            }

            [DisplayName("ИД сущности")]
            public bool IsEntityId
            {
                get { return DbUtility.DbToBoolean(base["IsEntityId"]); }
                set { base["IsEntityId"] = value; }
            }

            [DisplayName("Расчетное поле")]
            public bool IsComputed
            {
                get { return DbUtility.DbToBoolean(base["IsComputed"]); }
                set { base["IsComputed"] = value; }
            }

            [DisplayName("Значение по умолчанию")]
            public string Default
            {
                get { return DbUtility.DbToString(base["DataDefault"]); }
                set { base["DataDefault"] = value; }
            }

            [DisplayName("Вес в поисковом индексе")]
            [Description("Вес в поисковом индексе")]
            public int SearchWeight
            {
                get { return DbUtility.DbToInt(base["SearchWeight"]); }
                set { base["SearchWeight"] = value; }
            }

            [DisplayName("Признак поля идентификатора сущности в структуре наследования")]
            [Description("Признак поля идентификатора сущности в структуре наследования")]
            public bool IsInheritanceLink
            {
                get { return DbUtility.DbToBoolean(base["IsInheritanceLink"]); }
                set { base["IsInheritanceLink"] = value; }
            }

            public string EntityColumnTitle
            {
                // For entity title "Orders" and column title "Total" this gives "Orders - Total";
                // with no entity it gives " - Total".
                get { return (Entity != null ? Entity.Title : string.Empty) + " - " + this.Title; }
            }

            public string DbDataTypeName
            {
                // Reports the type from the entity's ColumnsInfo, not the declared DataTypeName,
                // so the two can differ.
                get
                {
                    // An empty name, or a name with no entry in ColumnsInfo, both give the "<not
                    // created>" placeholder.
                    if (string.IsNullOrEmpty(Name))
                    {
                        return "<not created>";
                    }
                    if (!Entity.ColumnsInfo.Contains(Name))
                    {
                        return "<not created>";
                    }
                    return Entity.ColumnsInfo[Name].DataTypeName;
                }
            }

            /// <summary>
            /// Removes rows that refer to this field before base.DoDelete runs. Role links go first
            /// because their subquery finds them through the accessItem rows that the next
            /// statement deletes; reversing the order would leave them behind.
            /// </summary>
            protected override void DoDelete(DbSession session)
            {
                //удаляем права
                string deleteSql = @"delete from AccessItemRole
where accessItemId in (select AccessItemId from AccessItem
where itemType = N'field'
  and itemId =  replace(convert(nvarchar(50), @FieldId),'-','')
)
;

delete from accessItem
where itemType = N'field'
  and itemId =  replace(convert(nvarchar(50), @FieldId),'-','')
;

delete from MetaExpression where FieldId = @FieldId
;
";
                // The access tables store the field id as its text form with the hyphens removed,
                // a 32-character string, so the SQL converts @FieldId the same way before
                // comparing. All three statements run as a single batch.
                session.ExecuteNonQuery(deleteSql, new SqlParam("FieldId", Id));

                base.DoDelete(session);
            }

            #region Named Lists

            /// <summary>
            /// Anonymous objects with Kind and Name, typed as object[] so they can serve as a
            /// display list; it covers four kinds.
            /// </summary>
            public static readonly object[] KindDisplayList = new[]
            {
                new { Kind = FieldKind.Attribute, Name = "Аттрибут" },
                new { Kind = FieldKind.Measure, Name = "Измерение" },
                new { Kind = FieldKind.EntityId, Name = "Идентификатор" },
                new { Kind = FieldKind.Value, Name = "Значение" },
            };

            #endregion
        }

        #endregion

        #region ColumnCollection
        /// <summary>
        /// Columns of one entity, with name lookups kept alongside the list.
        /// </summary>
        public class ColumnCollection : MetaItemCollection<Column>
        {
            /// <summary>
            /// Both lookups ignore case and hold the last column written under a key, so two
            /// columns whose names differ only in case share one entry.
            /// </summary>
            private Dictionary<string, Column> nameColumns = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);
            private Dictionary<string, Column> propertyNameColumns = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);

            public ColumnCollection(Entity entity) : base(entity, true)
            {
                // Handles rows added through binding so that each new row is a Column tied to this
                // entity with a position after the existing ones.
                this.AddingNew += new AddingNewEventHandler(CollectionAddingNew);
            }

            void CollectionAddingNew(object sender, AddingNewEventArgs e)
            {
                // The new position is one more than the highest existing position below 1000.
                // Positions of 1000 and above, and those below 1, are ignored. For positions 3, 1
                // and 1000: 3 gives 4, 1 is below 4, 1000 is skipped, so the result is 4 in any
                // order. The new column is not added to the name lookups.
                e.NewObject = new Model.Column(Entity);
                if (this.Count > 0)
                {
                    int pos = 1;
                    foreach (var col in this)
                    {
                        if (col.Position >= pos && col.Position < 1000)
                        {
                            pos = col.Position + 1;
                        }
                    }
                    ((Model.Column)e.NewObject).Position = pos;
                }
                else
                {
                    ((Model.Column)e.NewObject).Position = 1;
                }
            }

            public Entity Entity
            {
                // The collection's Parent cast to Entity.
                get { return (Entity) Parent; }
            }

            public void Sort()
            {
                // Position is inherited from MetaProperty, and TypeDescriptor includes inherited
                // public properties, so Find locates it with a case-sensitive match.
                PropertyDescriptorCollection props = TypeDescriptor.GetProperties(typeof(Column));
                PropertyDescriptor pd = props.Find("Position", false);
                ApplySortCore(pd, ListSortDirection.Ascending);
            }

            /// <summary>
            /// Inserts and registers both keys at once, so FindByFieldName sees the column without
            /// a full RefreshDictionaries. The keys are the values at insert time; a later rename
            /// leaves the old keys in place.
            /// </summary>
            public void InsertColumn(int index, Column column)
            {
                Insert(index, column);
                propertyNameColumns[column.PropertyName] = column;
                nameColumns[column.Name] = column;
            }

            public override void Refresh(DbSession session)
            {
                // Loads this entity's fields in Position order with a nolock hint; the table is
                // disposed once DoRefresh has matched its rows to items by FieldId.
                using( var table = session.ExecuteDataTable(
                    "SELECT * FROM MetaField (nolock) WHERE EntityId = @EntityId ORDER BY Position",
                    new SqlParam("EntityId", Entity.Id)))
                {
                    DoRefresh(session, table, "FieldId");
                }
                // The items may have changed, so both lookups are rebuilt from the refreshed list.
                RefreshDictionaries();
            }

            public void RefreshDictionaries()
            {
                // Clearing first drops keys of removed or renamed columns; when two columns share
                // a key, the later one in list order wins.
                nameColumns.Clear();
                propertyNameColumns.Clear();
                foreach (var dataColumn in this)
                {
                    nameColumns[dataColumn.Name] = dataColumn;
                    propertyNameColumns[dataColumn.PropertyName] = dataColumn;
                }
            }

            public Column FindByFieldName(string name)
            {
                Column column = null;
                // Name is tried first, then PropertyName, then the base Find, which covers columns
                // missing from the lookups, such as rows added through AddingNew. "order" matches
                // a column whose PropertyName is "Order" because the lookups ignore case.
                if (!nameColumns.TryGetValue(name, out column))
                {
                    propertyNameColumns.TryGetValue(name, out column);
                }
                return column ?? Find(name);
            }

            protected override Column CreateItem(DbSession session, DataRow row)
            {
                // Each loaded MetaField row becomes a Column bound to this collection's entity.
                return new Column(Entity, row);
            }
        }
        #endregion

        public abstract partial class MetaProperty : MetaItem
        {
            /// <summary>
            /// Each constructor forwards its arguments unchanged to MetaItem.
            /// </summary>
            protected MetaProperty(object context) : base(context)
            {
            }

            protected MetaProperty(object context, DbSession session) : base(context, session)
            {
            }

            protected MetaProperty(object context, DbSession session, Guid id) : base(context, session, id)
            {
            }

            protected MetaProperty(object context, DbSession session, DataRow row) : base(context, session, row)
            {
            }

            protected override void InitializeFields(object context)
            {
                // Registers the entries every property uses, grouped as naming and position, data
                // type, display and picklist. The defaults make a property nullable, visible and
                // editable, typed nvarchar(255), with display width 0, which lets GetDisplayWidth
                // choose a width, and picklist source Auto.
                base.InitializeFields(context);
                Values.Add("PropertyName", SqlDbType.NVarChar);
                Values.Add("Position", SqlDbType.Int);

                Values.Add("DataTypeName", SqlDbType.NVarChar);
                Values.Add("DataLength", SqlDbType.Int);
                Values.Add("DataPrecision", SqlDbType.Int);
                Values.Add("DataScale", SqlDbType.Int);
                Values.Add("DataRefEntityId", SqlDbType.UniqueIdentifier);
                Values.Add("IsNullable", SqlDbType.Bit);

                Values.Add("IsVisible", SqlDbType.Bit);
                Values.Add("IsEditable", SqlDbType.Bit);
                Values.Add("DisplayWidth", SqlDbType.Int);
                Values.Add("DisplayGroup", SqlDbType.NVarChar);
                Values.Add("DisplayMask", SqlDbType.NVarChar);


                Values.Add("PicklistSource", SqlDbType.Int);
                Values.Add("PicklistQuery", SqlDbType.NVarChar);
                Values.Add("PicklistViewId", SqlDbType.UniqueIdentifier);
                Values.Add("PicklistValueField", SqlDbType.NVarChar);
                Values.Add("PicklistNameField", SqlDbType.NVarChar);

                this["IsNullable"] = true;
                this["IsVisible"] = true;
                this["IsEditable"] = true;
                this["DisplayWidth"] = 0;
                // Written through the indexer, so the DataTypeName setter's adjustments and cache
                // reset do not run here.
                this["DataTypeName"] = "nvarchar";
                this["DataLength"] = 255;
                this["DataPrecision"] = 0;
                this["DataScale"] = 0;
                this["PicklistSource"] = (int)PicklistSource.Auto;
            }

            /// <summary>
            /// A null source is ignored. Identity, Name, Position and PicklistViewId are not
            /// copied. PropertyName copies the source's derived value, so it becomes explicit here.
            /// DataTypeName is set before Length, Precision and Scale, so the source's values
            /// replace the setter's defaults; DataRef comes after them, and once IsInitialized is
            /// true its setter replaces all four with the referenced key's type.
            /// </summary>
            public void Assign(MetaProperty source)
            {
                if (source != null)
                {
                    this.PropertyName = source.PropertyName;
                    this.DataTypeName = source.DataTypeName;
                    this.Length = source.Length;
                    this.Precision = source.Precision;
                    this.Scale = source.Scale;
                    this.DataRef = source.DataRef;
                    this.IsNullable = source.IsNullable;
                    this.IsEditable = source.IsEditable;
                    this.IsVisible = source.IsVisible;
                    this.DisplayWidth = source.DisplayWidth;
                    this.DisplayGroup = source.DisplayGroup;
                    this.DisplayMask = source.DisplayMask;
                    this.PicklistSource = source.PicklistSource;
                    this.PicklistQuery = source.PicklistQuery;
                    this.PicklistValueField = source.PicklistValueField;
                    this.PicklistNameField = source.PicklistNameField;
                }
            }

            /// <summary>
            /// Only date and time types are converted. A non-DateTime value is parsed from its
            /// string with DateTime.TryParse under the current culture. A value that does not
            /// parse, and a value of any other type, is returned unchanged, as are null and DBNull.
            /// </summary>
            public virtual object ConvertValue(object value)
            {
                if (value != null && value != DBNull.Value)
                {
                    switch (this.SqlDataType)
                    {
                        case SqlDbType.DateTime:
                        case SqlDbType.Date:
                        case SqlDbType.DateTime2:
                            if (!(value is DateTime))
                            {
                                DateTime dt;
                                if (DateTime.TryParse(value.ToString(), out dt))
                                {
                                    value = dt;
                                }
                            }
                            break;

                    }
                }
                return value;
            }

            public abstract IType TypeInfo
            { get; }

            #region Common properties
            [DisplayName("Свойство")]
            [Description("Название свойства")]
            public string PropertyName
            {
                get
                {
                    // The stored name wins. Otherwise the GetPropertyName result is used with a
                    // trailing "Id" removed, case-insensitively: "ParentID" gives "Parent", and a
                    // name of just "Id" gives an empty string. The derived value is not stored.
                    var s = (string)base["PropertyName"];
                    if (String.IsNullOrEmpty(s))
                    {
                        s = GetPropertyName();
                        if (!string.IsNullOrEmpty(s) && s.EndsWith("Id", StringComparison.OrdinalIgnoreCase))
                        {
                            s = s.Substring(0, s.Length - 2);
                        }
                    }
                    return s;
                }
                set { base["PropertyName"] = value; }
            }

            public abstract string GetPropertyName();

            [DisplayName("Позиция в списке")]
            public int Position
            {
                // Drives ordering in ColumnCollection.Sort and Refresh and numbering in its
                // AddingNew handler.
                get { return DbUtility.DbToInt(base["Position"]); }
                set { base["Position"] = value; }
            }
            #endregion

            #region Data properties
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            [Browsable(false)]
            public DataTypeKind DataTypeKind
            {
                get
                {
                    // The reference is checked first, so a reference column reports Object even
                    // though UpdateRefColumnType gives it the key's SQL type, such as bigint.
                    if (DataRef != null) return DataTypeKind.Object;

                    var dt = SqlDataType;
                    if (dt == SqlDbType.Int
                     || dt == SqlDbType.SmallInt
                     || dt == SqlDbType.TinyInt
                     || dt == SqlDbType.BigInt)
                        return DataTypeKind.Integer;

                    if (dt == SqlDbType.Date)
                        return DataTypeKind.Date;
                    else
                    if (dt == SqlDbType.DateTime
                     || dt == SqlDbType.DateTime2)
                        return DataTypeKind.DateTime;
                    else
                    if (dt == SqlDbType.Bit)
                        return DataTypeKind.Boolean;

                    else
                    if (dt == SqlDbType.Decimal
                     || dt == SqlDbType.Float
                     || dt == SqlDbType.Real)
                        return DataTypeKind.Decimal;

                    else
                    if (dt == SqlDbType.UniqueIdentifier)
                        return DataTypeKind.Guid;

                    // Any type not matched above, including every character type, falls through to
                    // Text.
                    return DataTypeKind.Text;
                }
            }


            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            public Type DataType
            {
                // Converts through DbUtility both ways. Setting it goes through SqlDataType and
                // then DataTypeName, so that setter's length and precision defaults apply.
                get { return DbUtility.SqlTypeToCLR(SqlDataType); }
                set { SqlDataType = DbUtility.CLRTypeToSql(value); }
            }

            /// <summary>
            /// Caches the parse of DataTypeName. Code that writes the DataTypeName entry without
            /// going through the setter must clear it, as UpdateRefColumnType does, or SqlDataType
            /// keeps returning the old type.
            /// </summary>
            private SqlDbType? _sqlDataType;

            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            public SqlDbType SqlDataType
            {
                get
                {
                    // Filled on first read and kept until the DataTypeName setter replaces it or
                    // UpdateRefColumnType clears it.
                    if (!_sqlDataType.HasValue)
                        _sqlDataType = DbUtility.SqlNameToType(DataTypeName);
                    return _sqlDataType.Value;
                }
                // Stores only the name; the DataTypeName setter then refreshes the cache.
                set { DataTypeName = DbUtility.SqlTypeToName(value); }
            }

            public string SqlTypeName
            {
                // Re-parses DataTypeName instead of using the cache. nvarchar with length 100
                // gives "nvarchar(100)" and with length 0 gives "nvarchar(MAX)"; decimal with
                // precision 18 and scale 2 gives "decimal(18, 2)". Binary, char and nchar get no
                // suffix at length 0, and types not listed, such as int, never get one.
                get
                {
                    string szDecl = "";
                    switch (DbUtility.SqlNameToType(DataTypeName))
                    {
                        case SqlDbType.Binary:
                            if (Length > 0)
                                szDecl = "(" + Length + ")";
                            break;
                        case SqlDbType.Char:
                            if (Length > 0)
                                szDecl = "(" + Length + ")";
                            break;
                        case SqlDbType.Decimal:
                            if (Precision > 0)
                                szDecl = "(" + Precision + ", " + Scale + ")";
                            break;
                        case SqlDbType.NChar:
                            if (Length > 0)
                                szDecl = "(" + Length + ")";
                            break;
                        case SqlDbType.NVarChar:
                            if (Length > 0)
                            {
                                szDecl = "(" + Length + ")";
                            }
                            else
                            {
                                szDecl = "(MAX)";
                            }
                            break;
                        case SqlDbType.VarBinary:
                            if (Length > 0)
                                szDecl = "(" + Length + ")";
                            else
                                szDecl = "(MAX)";
                            break;
                        case SqlDbType.VarChar:
                            if (Length > 0)
                                szDecl = "(" + Length + ")";
                            else
                                szDecl = "(MAX)";
                            break;
                    }

                    return DataTypeName + szDecl;
                }
            }

            [DisplayName("Тип данных")]
            public string DataTypeName
            {
                get { return (string)base["DataTypeName"]; }
                set
                {
                    // The comparison is ordinal and case-sensitive, so "INT" replacing "int"
                    // counts as a change.
                    if (!string.Equals((string)base["DataTypeName"], value))
                    {
                        // Reading SqlDataType can fill the cache from the old name; the assignment
                        // at the end replaces it with the new type.
                        var oldType = SqlDataType;
                        base["DataTypeName"] = value;
                        switch (DbUtility.SqlNameToType(value))
                        {
                            case SqlDbType.Decimal:
                                // Precision outside 4..38 resets decimal to (28, 2); switching
                                // from nvarchar with precision 0 therefore gives decimal(28, 2),
                                // while precision 18 is kept along with its scale.
                                if (Precision < 4 || Precision > 38)
                                {
                                    Precision = 28;
                                    Scale = 2;
                                }
                                break;
                            case SqlDbType.Char:
                            case SqlDbType.NChar:
                            case SqlDbType.NVarChar:
                            case SqlDbType.VarChar:
                                // Character types with a length below 1 get 255. Binary types are
                                // left alone, so their length 0 still renders as MAX.
                                if (Length < 1)
                                {
                                    Length = 255;
                                }
                                break;
                        }
                        // Force recache
                        _sqlDataType = DbUtility.SqlNameToType(value);
                    }
                }
            }

            [DisplayName("Длина")]
            public int Length
            {
                // A length of 0 renders as MAX for variable-length types in SqlTypeName and as the
                // widest default in GetDisplayWidth.
                get { return DbUtility.DbToInt(base["DataLength"]); }
                set { base["DataLength"] = value; }
            }

            [DisplayName("Точность")]
            public int Precision
            {
                // Precision and Scale appear in declarations only for decimal.
                get { return DbUtility.DbToInt(base["DataPrecision"]); }
                set { base["DataPrecision"] = value; }
            }

            [DisplayName("Масштаб")]
            public int Scale
            {
                get { return DbUtility.DbToInt(base["DataScale"]); }
                set { base["DataScale"] = value; }
            }


            [DisplayName("Пустое")]
            public bool IsNullable
            {
                get { return DbUtility.DbToBoolean(base["IsNullable"]); }
                set { base["IsNullable"] = value; }
            }

            [DisplayName("Редактируемое")]
            public bool IsEditable
            {
                get { return DbUtility.DbToBoolean(base["IsEditable"]); }
                set { base["IsEditable"] = value; }
            }

            [DisplayName("Ссылка")]
            public Entity DataRef
            {
                get
                {
                    Entity entity;
                    // The entry can hold DBNull, an Entity or a Guid. A Guid is resolved through
                    // Model.Entities and replaced by the Entity, so later reads skip the lookup;
                    // the finally block always releases the update lock taken around that write. A
                    // Guid with no matching entity returns null and stays stored.
                    var dataRefValue = base["DataRefEntityId"];
                    if (dataRefValue == null || dataRefValue is DBNull)
                    {
                        return null;
                    }
                    if (dataRefValue is Entity)
                    {
                        return (Entity)dataRefValue;
                    }
                    if (Model.Entities.TryGetValue((Guid)dataRefValue, out entity))
                    {
                        LockUpdate();
                        try
                        {
                            base["DataRefEntityId"] = entity;
                        }
                        finally
                        {
                            UnlockUpdate();
                        }
                        return entity;
                    }
                    return null;
                }
                set
                {
                    // Null clears the entry to DBNull. UpdateRefColumnType runs only when
                    // IsInitialized is true, so a reference set before then keeps the existing
                    // type values.
                    if (value == null)
                    {
                        base["DataRefEntityId"] = DBNull.Value;
                    }
                    else
                    {
                        base["DataRefEntityId"] = value;
                        if (IsInitialized)
                        {
                            UpdateRefColumnType();
                        }
                    }
                }
            }

            [DisplayName("ИД ссылки")]
            public Guid DataRefEntityId
            {
                get
                {
                    // Returns the Guid whether the entry holds a raw Guid or a resolved
                    // MetaObject, and Guid.Empty when it is empty.
                    var dataRefValue = base["DataRefEntityId"];
                    if (dataRefValue == null || dataRefValue is DBNull)
                    {
                        return Guid.Empty;
                    }
                    if (dataRefValue is MetaObject)
                    {
                        return ((MetaObject)dataRefValue).Id;
                    }
                    return (Guid)dataRefValue;
                }
                set
                {
                    // Guid.Empty clears the reference. Any other Guid is stored raw and the column
                    // type is updated every time, with no IsInitialized check as in the DataRef
                    // setter; UpdateRefColumnType resolves the Guid through DataRef.
                    if (value.Equals(Guid.Empty))
                    {
                        base["DataRefEntityId"] = DBNull.Value;
                    }
                    else
                    {
                        base["DataRefEntityId"] = value;
                        UpdateRefColumnType();
                    }
                }
            }

            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            [Browsable(false)]
            public string DataRefTable
            {
                get
                {
                    // The table name of the referenced entity, or null for a column without a
                    // reference.
                    var dataRef = DataRef;
                    if (dataRef != null)
                        return dataRef.EntityTableName;
                    return null;
                }
            }

            private void UpdateRefColumnType()
            {
                // Copies type, length, precision and scale from the referenced entity's key field
                // through the indexer, which skips the DataTypeName setter's defaults. If the key
                // field is uniqueidentifier, this column becomes uniqueidentifier. With no
                // reference or no key field found, only the type changes, to bigint, and length,
                // precision and scale are kept.
                Column pk = null;
                var dr = DataRef;
                if (dr != null)
                    pk = dr.FindField(dr.EntityIdFieldName, false);
                if (pk != null)
                {
                    this["DataTypeName"] = pk.DataTypeName;
                    this["DataLength"] = pk.Length;
                    this["DataPrecision"] = pk.Precision;
                    this["DataScale"] = pk.Scale;
                }
                else
                {
                    this["DataTypeName"] = "bigint";
                }
                // The type name was written directly, so the cache is cleared for SqlDataType to
                // parse it again.
                _sqlDataType = null;
            }
            #endregion

            #region Display Options
            [DisplayName("Показывать")]
            public bool IsVisible
            {
                get { return DbUtility.DbToBoolean(base["IsVisible"]); }
                set { base["IsVisible"] = value; }
            }

            [DisplayName("Ширина")]
            public int DisplayWidth
            {
                // Zero asks GetDisplayWidth to choose a width from the type.
                get { return DbUtility.DbToInt(base["DisplayWidth"]); }
                set { base["DisplayWidth"] = value; }
            }

            [DisplayName("Группа")]
            public string DisplayGroup
            {
                // DisplayGroup, DisplayMask and the picklist text fields below read through
                // DbToString, while PropertyName and DataTypeName cast the stored value straight
                // to string.
                get { return DbUtility.DbToString(base["DisplayGroup"]); }
                set { base["DisplayGroup"] = value; }
            }

            [DisplayName("Маска")]
            public string DisplayMask
            {
                get { return DbUtility.DbToString(base["DisplayMask"]); }
                set { base["DisplayMask"] = value; }
            }
            #endregion

            #region Picklist

            public partial class MetaPicklistValue : MetaObject
            {
                /// <summary>
                /// Each value is owned by a MetaProperty, which is passed as the base context.
                /// </summary>
                public MetaPicklistValue(MetaProperty item) : base(item)
                {
                }

                public MetaPicklistValue(MetaProperty item, Guid id) : base(item, null, id)
                {
                }

                public MetaPicklistValue(MetaProperty item, DataRow row): base(item, null, row)
                {
                }

                public override string ToString()
                {
                    // Bound lists show the value's Name.
                    return Name;
                }
            }
            
            [DisplayName("Источник списка")]
            public PicklistSource PicklistSource
            {
                // Stored as an int and cast back to the enum when read.
                get { return (PicklistSource) DbUtility.DbToInt(base["PicklistSource"]); }
                set { base["PicklistSource"] = (int) value; }
            }

            [DisplayName("Список значений")]
            [Description("Список выбора значений")]
            [OwnedItems]
            public MetaPicklist Picklist
            {
                get
                {
                    // Created on first read, registered in OwnedItems and loaded through this
                    // item's Session, not through a session passed by a caller; later reads return
                    // the same list without reloading it.
                    if (_picklist == null)
                    {
                        _picklist = new MetaPicklist(this);
                        OwnedItems.Add(_picklist);
                        _picklist.Refresh(this.Session);
                    }
                    return _picklist;
                }
            }
            private MetaPicklist _picklist;


            [DisplayName("Запрос выбора")]
            public string PicklistQuery
            {
                get { return DbUtility.DbToString(base["PicklistQuery"]); }
                set { base["PicklistQuery"] = value; }
            }

            public View PicklistView
            {
                get
                {
                    // Only the view Id is stored. Unlike DataRef, the getter resolves it through
                    // Model.Views on every read and returns null when the Id is empty or has no
                    // matching view.
                    var viewId = base["PicklistViewId"];
                    if (viewId == null || viewId is DBNull)
                        return null;
                    
                    View view;
                    if (Model.Views.TryGetValue((Guid)viewId, out view))
                        return view;
                    return null;
                }
                set
                {
                    if (value == null)
                    {
                        base["PicklistViewId"] = DBNull.Value;
                    }
                    else
                    {
                        base["PicklistViewId"] = value.Id;
                    }
                }
            }

            public Guid PicklistViewId
            {
                get
                {
                    var viewId = base["PicklistViewId"];
                    if (viewId == null || viewId is DBNull)
                        return Guid.Empty;
                    return (Guid)viewId;
                }
                set
                {
                    // Guid.Empty clears the stored view.
                    if (value.Equals(Guid.Empty))
                    {
                        base["PicklistViewId"] = DBNull.Value;
                    }
                    else
                    {
                        base["PicklistViewId"] = value;
                    }
                }
            }

            [DisplayName("Поле значения")]
            public string PicklistValueField
            {
                get { return DbUtility.DbToString(base["PicklistValueField"]); }
                set { base["PicklistValueField"] = value; }
            }

            [DisplayName("Поле названия")]
            public string PicklistNameField
            {
                get { return DbUtility.DbToString(base["PicklistNameField"]); }
                set { base["PicklistNameField"] = value; }
            }
            #endregion

            public virtual int GetDisplayWidth()
            {
                // An explicit width wins. A reference column takes the width of the referenced
                // entity's display column, recursively, or 100 if that column is listed but Find
                // returns none. Otherwise bit gives 50, datetime 100 and date 80 (type names
                // compared upper-cased), then by length: 0 gives 300, above 255 gives 200, 50 or
                // less gives 70, and anything else 100.
                if (this.DisplayWidth > 0)
                    return DisplayWidth;
                if (this.DataRef != null && this.DataRef.Columns.Contains(DataRef.EntityDisplayFieldName))
                {
                    var displayColumn = DataRef.Columns.Find(DataRef.EntityDisplayFieldName);
                    if (displayColumn != null)
                        return displayColumn.GetDisplayWidth();
                    return 100;
                }
                else
                {
                    if (DataTypeName.ToUpper() == "BIT")
                    {
                        return 50;
                    }
                    if (DataTypeName.ToUpper() == "DATETIME")
                    {
                        return 100;
                    }
                    if (DataTypeName.ToUpper() == "DATE")
                    {
                        return 80;
                    }

                    // Non-character types keep the default DataLength of 255 unless changed, so an
                    // int column created with defaults gets 100 here.
                    if (Length == 0)
                    {
                        return 300;
                    }
                    if (Length > 255)
                    {
                        return 200;
                    }
                    if (Length <= 50)
                    {
                        return 70;
                    }
                    return 100;
                }
            }

            public virtual BindingList<PicklistResultTuple> GetPicklist(DbSession session, IType type, IDictionary<string, object> context)
            {
                var pickListTable = new BindingList<PicklistResultTuple>();
                var pickListValueField = PicklistValueField;
                var pickListNameField = PicklistNameField;
                // Adds EntityId to the caller's context dictionary when the type has an entity and
                // no EntityId is present; the caller sees this change.
                if (type.GetEntity() != null && context.ContainsKey("EntityId") == false)
                    context["EntityId"] = type.GetEntity().Id;

                using (var ds = GetDataSource(session, context))
                {
                    // With no data source the result is an empty list.
                    if (ds == null)
                        return pickListTable;
                    // Empty field settings default to the first and second result columns, which
                    // are Value and Name for an Items source.
                    if (string.IsNullOrEmpty(pickListValueField))
                        pickListValueField = ds.Columns[0].ColumnName;
                    if (string.IsNullOrEmpty(pickListNameField))
                        pickListNameField = ds.Columns[1].ColumnName;

                    // The entity's IsSystem flag is passed to TryMakeTree; the using block
                    // disposes the source table after the list is built.
                    pickListTable = DbUtility.TryMakeTree(ds, pickListValueField, pickListNameField, type.GetEntity() != null && type.GetEntity().IsSystem);
                }

                return pickListTable;
            }

            /// <summary>
            /// Lets subclasses rewrite the SQL text before it runs; the default leaves it
            /// unchanged.
            /// </summary>
            protected virtual void PreProcessPickQuery(ref string query)
            {
            }

            public virtual DataTable GetDataSource(DbSession session, IDictionary<string, object> context)
            {
                // Items and View return their own tables at once. Query and Auto only produce SQL
                // text, which runs below after PreProcessPickQuery, with the context dictionary
                // passed to ExecuteDataTable. None, an empty query, a missing view or a missing
                // reference all give null.
                string query = "";
                switch (PicklistSource)
                {
                    case PicklistSource.Items:
                        // Список значений ручной
                        var dt = new DataTable();
                        dt.Columns.Add("Value");
                        dt.Columns.Add("Name");
                        // Reading Picklist loads the list on first use through the item's own
                        // Session, not the session argument.
                        foreach (var value in Picklist)
                        {
                            dt.Rows.Add(value.Value, value.Name);
                        }
                        return dt;

                    case PicklistSource.View:
                        var view = this.PicklistView;
                        if (view != null)
                        {
                            return view.Select(session, context);
                        }
                        break;
                    case PicklistSource.Query:
                        if (!string.IsNullOrEmpty(PicklistQuery))
                        {
                            query = PicklistQuery;
                        }
                        break;
                    case PicklistSource.Auto:
                        var dataref = this.DataRef;
                        if (dataref != null)
                        {
                            // Auto builds its query from the referenced entity's
                            // BuildKeyNameQuery, so a column without a reference has no Auto data.
                            query = dataref.BuildKeyNameQuery();
                        }
                        break;
                }

                if (!string.IsNullOrEmpty(query))
                {
                    PreProcessPickQuery(ref query);
                    return session.ExecuteDataTable(query, context, false);
                }
                return null;
            }

            [Browsable(false)]
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            public object DataTypeValue
            {
                get
                {
                    // Lets one selector set either a reference or a type. The getter returns the
                    // referenced Entity when there is one and otherwise the type name.
                    if (DataRef != null)
                        return DataRef;
                    return this.DataTypeName;
                }
                set
                {
                    // Null and DBNull are ignored, so the reference cannot be cleared through this
                    // setter. The value is dispatched by runtime type: Entity, SqlDbType, Type,
                    // then anything else through ToString into DataTypeName.
                    if (value != null && !(value is DBNull))
                    {
                        if (value is Entity)
                        {
                            this.DataRef = (Entity)value;
                        }
                        else if (value is SqlDbType)
                        {
                            this.SqlDataType = (SqlDbType)value;
                        }
                        else if (value is Type)
                        {
                            DataType = (Type) value;
                        }
                        else
                        {
                            this.DataTypeName = value.ToString();
                        }
                    }
                }
            }

            /// <summary>
            /// Pairs of the type name stored in DataTypeName and its display label, for type
            /// selectors; "MLString" is included alongside SQL Server type names.
            /// </summary>
            public static readonly KeyValuePair<string, string>[] DataTypeList = new KeyValuePair<string, string>[]
            {
                new KeyValuePair<string, string>("nvarchar", "Строка"),
                new KeyValuePair<string, string>("int", "Целое число"),
                new KeyValuePair<string, string>("bigint", "Длинное целое"),
                new KeyValuePair<string, string>("decimal", "Десятичное число"),
                new KeyValuePair<string, string>("date", "Дата"),
                new KeyValuePair<string, string>("datetime", "Дата и время"),
                new KeyValuePair<string, string>("bit", "Флаг"),
                new KeyValuePair<string, string>("uniqueidentifier", "GUID"),
                new KeyValuePair<string, string>("MLString", "Мультиязычная строка"),
            };

            /// <summary>
            /// One entry for each picklist source, for selectors; None is listed, and GetDataSource
            /// returns no data for it.
            /// </summary>
            public static readonly KeyValuePair<PicklistSource, string>[] PickListSourceList = new KeyValuePair<PicklistSource, string>[]
            {
                new KeyValuePair<PicklistSource, string>(PicklistSource.None, "Нет"),
                new KeyValuePair<PicklistSource, string>(PicklistSource.Auto, "Автоматически"),
                new KeyValuePair<PicklistSource, string>(PicklistSource.Items, "Список"),
                new KeyValuePair<PicklistSource, string>(PicklistSource.Query, "Запрос"),
                new KeyValuePair<PicklistSource, string>(PicklistSource.View, "Представление"),
            };
        }
        
    }
}
