/*
 * Describes data sources stored in the SourceFormat table and turns each one's LoaderModule string
 * into a BaseLoader instance. SourceFormatCollection loads all rows ordered by Name and binds new
 * items to its own session. A SourceFormat can be read by id, row or Code, and it resolves its
 * loader by assembly and type name through reflection. It caches loader display names in a static
 * dictionary and can let the loader edit LoaderConfig through a WinUI dialog.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using TelnoTia.Db;
using TelnoTia.Db.Meta;
using TelnoTia.Db.Properties;

namespace TelnoTia.Db.ETL
{
    public class SourceFormatCollection : DbIdentifiedObjectCollection<long, SourceFormat>
    {
        public readonly DbSession Session;

        public SourceFormatCollection(DbSession session)
            : base(null, true)
        {
            Session = session;
            // Items added through the AddingNew event get this collection's session rather than
            // none.
            AddingNew += CollectionAddingNew;
        }

        void CollectionAddingNew(object sender, AddingNewEventArgs e)
        {
            e.NewObject = new SourceFormat(Session);
        }

        public void Refresh()
        {
            Refresh(Session);
        }

        /// <summary>
        /// Reads every SourceFormat row with no filter, so rows flagged IsDeleted or not visible
        /// are included, and passes them to DoRefresh keyed by SourceFormatId.
        /// </summary>
        public override void Refresh(DbSession session)
        {
            using (DataTable table = session.ExecuteDataTable("SELECT * FROM SourceFormat ORDER BY Name"))
            {
                DoRefresh(session, table, "SourceFormatId");
            }
        }

        protected override SourceFormat CreateItem(DbSession session, DataRow row)
        {
            return new SourceFormat(session, row);
        }
    }

    public class SourceFormat : DbIdentifiedObject<long>
    {
        /// <summary>
        /// Static cache shared by all instances and keyed by the LoaderModule string;
        /// StringDictionary keys are case-insensitive, and a missing key yields null.
        /// </summary>
        public static StringDictionary LoaderNameDictionary = new StringDictionary();

        public SourceFormat()
            : base(null)
        { }

        public SourceFormat(DbSession session)
            : base(null, session)
        {
        }

        public SourceFormat(DbSession session, long id)
            : base(null, session, id)
        {
        }

        public SourceFormat(DbSession session, DataRow row)
            : base(null, session, row)
        {
        }

        /// <summary>
        /// Loads the format whose Code equals the given text. Null is treated as empty, and quotes
        /// are doubled for the literal. Rows[0] needs at least one matching row, and with several
        /// matches the first one returned is used.
        /// </summary>
        public SourceFormat(DbSession session, string code)
            : base(null, session)
        {
            string safeCode = (code ?? string.Empty).Replace("'", "''");
            using (DataTable table = Session.ExecuteDataTable("SELECT * FROM " + TableName + " WHERE Code = '" + safeCode + "'"))
            {
                Load(table.Rows[0]);
            }
        }

        public override string ToString()
        {
            return Name;
        }

        [Browsable(false)]
        public string LoaderDisplayName
        {
            get
            {
                // Returns empty for no module; otherwise it uses the cache or falls back to the
                // raw module string. A loader is created only on a cache miss, and its name is
                // cached only when creation succeeds. Any exception is swallowed, so a broken
                // module shows its raw string and is retried on the next read.
                if (String.IsNullOrEmpty(LoaderModule)) return "";
                string displayName = LoaderNameDictionary[LoaderModule];
                if (String.IsNullOrEmpty(displayName))
                {
                    displayName = LoaderModule;
                    try
                    {
                        BaseLoader loader = CreateLoader(LoaderModule);
                        if (loader != null)
                        {
                            displayName = loader.GetDisplayName();
                            LoaderNameDictionary[LoaderModule] = displayName;
                        }
                    }
                    catch { }
                }
                return displayName;
            }
        }

        /// <summary>
        /// LoaderModule must contain exactly one semicolon, as in "MyLoaders; CsvLoader", with the
        /// assembly name before it and the type name after, both trimmed. Returns null for an empty
        /// string or when no exported type qualifies.
        /// </summary>
        public static BaseLoader CreateLoader(string loaderModule)
        {
            if (!String.IsNullOrEmpty(loaderModule))
            {
                string[] moduleParts = loaderModule.Split(';');
                if (moduleParts.Length != 2) throw new FormatException(Resources.InvalidLoaderModuleString);
                
                string assemblyName = moduleParts[0].Trim();
                string typeName = moduleParts[1].Trim();

                // Getting or loading loader assembly  
                Assembly assembly = Assembly.Load(assemblyName); 
                
                // Loading loader module  
                Type[] types = assembly.GetExportedTypes(); 
                // Assembly.Load above throws if the assembly cannot be found, and that is not
                // caught here. Type names are compared case-insensitively, and a match is used
                // only if it has a public parameterless constructor and derives from BaseLoader;
                // otherwise the search moves on to the next exported type.
                foreach (Type type in types) 
                { 
                    if (String.Equals(type.Name, typeName, StringComparison.OrdinalIgnoreCase)) 
                    {
                        ConstructorInfo constructor = type.GetConstructor(Type.EmptyTypes);
                        if (constructor != null)
                        { 
                            BaseLoader loader = constructor.Invoke(null) as BaseLoader;
                            if (loader != null)
                            {
                                return loader;
                            }
                        }
                    }
                }
            }
            return null;
        }

        public BaseLoader CreateLoader()
        {
            return CreateLoader(LoaderModule);
        }

        /// <summary>
        /// Hands the loader a copy of LoaderConfig by ref and writes it back only when the loader
        /// supports WinUI config and reports acceptance; Save is not called here.
        /// </summary>
        public bool ShowConfigWinUI(Object owner)
        {
            var loader = CreateLoader();
            if (loader != null)
            {
                string config = LoaderConfig;
                if (loader.SupportsWinUIConfig && loader.ShowConfigWinUI(this, owner, ref config))
                {
                    LoaderConfig = config;
                    return true;
                }
            }
            return false;
        }

        protected override string IdFieldName
        {
            get { return "SourceFormatId"; }
        }

        protected override string TableName
        {
            get { return "SourceFormat"; }
        }

        /// <summary>
        /// After base initialization the columns are registered, and new objects default to not
        /// deleted, visible and VersioningRule.NoVersions.
        /// </summary>
        protected override void InitializeFields(object context)
        {
            base.InitializeFields(context);

            Values.Add("IsDeleted", SqlDbType.Bit, false);
            Values.Add("IsVisible", SqlDbType.Bit, false);
            Values.Add("Code", SqlDbType.NVarChar, false);
            Values.Add("Name", SqlDbType.NVarChar, false);
            Values.Add("Description", SqlDbType.NVarChar, false);
            Values.Add("LoaderModule", SqlDbType.NVarChar, false);
            Values.Add("LoaderConfig", SqlDbType.NVarChar, false);
            Values.Add("VersioningRule", SqlDbType.Int, false);
            Values.Add("CreateDateTime", SqlDbType.DateTime, true);
            // ChangeDateTime is computed by the server with GetUTCDate().
            Values.Add("ChangeDateTime", SqlDbType.DateTime, false).Formula = "GetUTCDate()";

            this["IsDeleted"] = false;
            this["IsVisible"] = true;
            this["VersioningRule"] = (int)VersioningRule.NoVersions;
        }

        [DisplayName("Код")]
        public string Code
        {
            get { return (string)this["Code"]; }
            set { this["Code"] = value; }
        }

        [DisplayName("Название")]
        public string Name
        {
            get { return (string)this["Name"]; }
            set { this["Name"] = value; }
        }

        [DisplayName("Описание")]
        public string Description
        {
            get { return (string)this["Description"]; }
            set { this["Description"] = value; }
        }

        [DisplayName("Показывать пользователю")] 
        public bool IsVisible
        {
            get { return DbUtility.DbToBoolean(this["IsVisible"]); }
            set { this["IsVisible"] = value; }
        }

        [DisplayName("Загрузчик")]
        public string LoaderModule
        {
            get { return (string)this["LoaderModule"]; }
            set { this["LoaderModule"] = value; }
        }

        [DisplayName("Конфигурация загрузчика")]
        public string LoaderConfig
        {
            get { return (string)this["LoaderConfig"]; }
            set { this["LoaderConfig"] = value; }
        }

        [DisplayName("Версионность")]
        public VersioningRule VersioningRule
        {
            // Stored as an int and cast back to the enum; a number with no named member still
            // yields an enum value.
            get { return (VersioningRule)DbUtility.DbToInt(this["VersioningRule"]); }
            set { this["VersioningRule"] = (int)value; }
        }

        [DisplayName("Дата создания")]
        public DateTime CreateDateTime
        {
            get { return DbUtility.DbToDateTime(this["CreateDateTime"]); }
        }

        [DisplayName("Дата изменения")]
        public DateTime ChangeDateTime
        {
            get { return DbUtility.DbToDateTime(this["ChangeDateTime"]); }
        }
    }
}
