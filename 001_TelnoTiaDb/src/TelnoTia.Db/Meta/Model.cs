/*
 * Model keeps the settings of a model stored in a SQL Server database and loads its definition
 * collections as they are first needed. It wraps a DbSession and reads the name/value rows of the
 * MetaModel table into an in-memory dictionary. Typed properties read from that dictionary and,
 * when the session is active, write changes straight back to the table. On initialization it
 * compares the stored storage version with LibraryStorageVersion and runs the schema upgrade steps
 * when the library is newer. It also keeps edit locks on model items in MetaLock, tagged with a
 * comment that belongs to this Model instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using TelnoTia.Db.Processing;

namespace TelnoTia.Db.Meta
{
	public partial class Model : MarshalByRefObject
    {
        /// <summary>
        /// Set only by the constructor that takes a session; the parameterless constructor leaves
        /// it null, and then every database-writing branch guarded by Session != null is skipped.
        /// </summary>
        private readonly DbSession _session;
        private DataTypeCollection _dataTypes;
        private EntityCollection _entities;
        private ViewCollection _views;
        private FormCollection _forms;
        private PageCollection _pages;
        private RuleTypeCollection _ruleTypes;
        private JSLibraryCollection _jsLibraries;
        private AlgorithmCollection _algorithms;
        private CalculationCollection _calculations;
        private MailSettingCollection _mailSettings;
        private DataHandlerCollection _dataHandlers;
        private DataSetCollection _dataSets;
        private TypicalPageElementCollection _typicalPageElements;
        private Version _version;
        public Guid Id { get; internal set; }
        public bool SupportsCalculations { get; private set; }
        /// <summary>
        /// Cache of the MetaModel name/value rows; StringDictionary compares keys
        /// case-insensitively, and its indexer setter adds a missing key, so the property setters
        /// below never need a ContainsKey check.
        /// </summary>
        private readonly StringDictionary _parameters = new StringDictionary();
        /// <summary>
        /// Names matched case-insensitively by IsModelTable; they cover the meta and calc tables of
        /// the model itself.
        /// </summary>
        private readonly List<string> _reservedTables = new List<string> {
            "MetaModel",
            "MetaEntity", "MetaEntityKind",
            "MetaField", "MetaFieldKind", "MetaPicklist",
            "MetaView", "MetaViewColumn", "MetaCustomProperty",
            "MetaForm", "MetaFormElement", "MetaFormElementAttribute",
            "Calc", "CalcAggregate", "CalcAggregateMeasure",
            "CalcAlgorithm", "CalcAlgorithmParameter",
            "CalcMeasure", "CalcMeasureBinding", "CalcParameterValue"
        };
		/// <summary>
		/// Machine name, user name and a new Guid, so two Model instances never share a comment,
		/// even in the same process under the same user; lock rows are matched on this text.
		/// </summary>
		private string _sessionLockComment = Environment.MachineName + " " + Environment.UserName + " " + Guid.NewGuid();
        public partial class DataHandler : MetaItem
        {
            /// <summary>
            /// The three constructors differ only in how the base MetaItem is filled: with nothing,
            /// with a known id, or from a loaded DataRow.
            /// </summary>
            public DataHandler(Model model) : base(model) { }
            public DataHandler(Model model, Guid id) : base(model, null, id) { }
            public DataHandler(Model model, DataRow row) : base(model, null, row) { }

            /// <summary>
            /// The parent list is the DataHandlers collection of the entity this handler belongs
            /// to.
            /// </summary>
            protected override IDbObjectCollection GetParentList()
            {
                return Entity.DataHandlers;
            }
        }

        /// <summary>
        /// Creates a detached model with a fresh Id and no session; collections and parameters are
        /// not loaded here.
        /// </summary>
        public Model()
        {
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Reset runs Initialize, so with an active session the parameters are read and the storage
        /// may be upgraded inside this constructor; with an inactive session nothing is loaded yet.
        /// </summary>
        public Model(DbSession session)
        {
            _session = session;
            Reset();
        }

        /// <summary>
        /// Falls back to the type name when the Title parameter is missing or empty.
        /// </summary>
        public override string ToString()
        {
            var title = Title;
            if (string.IsNullOrEmpty(title))
            {
                return base.ToString();
            }
            return title;
        }

        public DbSession Session
        {
            get { return _session; }
        }

        protected bool Initialized { get; private set; }
        /// <summary>
        /// Runs Initialize only while Initialized is false; because Initialize sets the flag only
        /// with an active session, every lazy collection getter retries it until a session is
        /// active.
        /// </summary>
        protected void CheckInitialized()
        {
            if (!Initialized)
            {
                Initialize();
            }
        }
        /// <summary>
        /// Does nothing without an active session; otherwise it reloads parameters, may upgrade the
        /// storage, and then marks the model initialized.
        /// </summary>
        protected void Initialize()
        {
			if (Session != null && Session.Active)
			{
				InitParameters();

				// With no Version parameter, StorageVersion and StorageRevision stay 0 and no
				// upgrade is attempted.
				if (Parameters.ContainsKey("Version"))
				{
					var version = Parameters["Version"];
					if (!String.IsNullOrEmpty(version))
					{

						// The stored text is split on dots and its first two parts are read as
						// integers, for example "2.6" gives StorageVersion 2 and StorageRevision
						// 6.
						var currentVer = version.Split('.');
						StorageVersion = Convert.ToInt32(currentVer[0]);
						StorageRevision = Convert.ToInt32(currentVer[1]);

						// LibraryStorageVersion is parsed the same way, "3.19" giving 3 and 19.
						var libraryVer = LibraryStorageVersion.Split('.');
						var libraryVersion = Convert.ToInt32(libraryVer[0]);
						var libraryRevision = Convert.ToInt32(libraryVer[1]);

						// The library is newer when its major part is larger, or the majors match
						// and its revision is larger; for storage 3.10 against library 3.19 the
						// majors are equal and 19 > 10, so the upgrade runs.
						if (libraryVersion > StorageVersion || libraryVersion == StorageVersion && libraryRevision > StorageRevision)
						{
							// Runs while StorageVersion and StorageRevision still hold the old
							// stored values, which SafeExecuteUpdate needs to choose the steps;
							// updating them first would skip every step.
							UpgradeModelStorage();
							// The Version setter persists the new text to MetaModel and re-parses
							// vVersion, so later version checks in this session see the upgraded
							// storage.
							Version = LibraryStorageVersion;
							StorageRevision = libraryRevision;
							StorageVersion = libraryVersion;
						}
					}
				}

                // Without this parameter SupportsCalculations keeps its default false, and the
                // Algorithms and Calculations getters then never load.
                if (Parameters.ContainsKey("SupportsCalculations"))
                {
                    SupportsCalculations = Parameters["SupportsCalculations"] == "1";
                }

				// Set only here, inside the active-session branch.
				Initialized = true;
			}
            
        }
		/// <summary>
		/// Replaces the whole parameter cache with the current contents of MetaModel.
		/// </summary>
		private void InitParameters()
		{
			_parameters.Clear();
			using (DataTable dtParams = Session.ExecuteDataTable("SELECT * FROM MetaModel"))
			{
				foreach (DataRow dr in dtParams.Rows)
				{
					// StringDictionary.Add throws on a key already present, so two MetaModel rows
					// whose names differ only in case, or repeat, make this load fail.
					_parameters.Add((string)dr["Name"], DbUtility.DbToString(dr["Value"]));
				}
			}
			// Re-parses the Version parameter into _version after every reload, so the version
			// checks below track the stored value.
			UpdateVersions();
		}

        /// <summary>
        /// Re-reads the parameters and refreshes only collections already created; those still null
        /// stay unloaded until their getter is first used.
        /// </summary>
        public void Reset()
        {
			if (Session != null && Session.Active)
			{
				// Initialize runs before any refresh so that an upgraded schema and the current
				// SupportsCalculations value are in place.
				Initialize();
				// Data types, rule types, script libraries and data sets are refreshed before
				// entities, views and forms.
				if (_dataTypes != null) _dataTypes.Refresh(Session);
                if (_ruleTypes != null) _ruleTypes.Refresh(Session);
                if (_jsLibraries != null) _jsLibraries.Refresh(Session);
                if (_dataSets != null) _dataSets.Refresh(Session);

                if (_entities != null) _entities.Refresh(Session);
                if (_views != null) _views.Refresh(Session);
                if (_forms != null) _forms.Refresh(Session);
                if (_pages != null) _pages.Refresh(Session);
                if (_typicalPageElements != null) _typicalPageElements.Refresh(Session);
                if (_mailSettings != null) _mailSettings.Refresh(Session);
                // Data handlers are refreshed with RefreshAll rather than Refresh, matching how
                // the DataHandlers getter first loads them.
                if (_dataHandlers != null) _dataHandlers.RefreshAll(Session);
                // Calculation collections are refreshed only when the stored parameter enables
                // them.
                if (SupportsCalculations)
                {
                    if (_algorithms != null) _algorithms.Refresh(Session);
                    if (_calculations != null) _calculations.Refresh(Session);
                }
            }
        }

        /// <summary>
        /// Joins the parsed parts, for example 3 and 19 give "3.19"; both are 0 before a Version
        /// parameter has been read.
        /// </summary>
        public string StorageVersionText { get { return StorageVersion + "." + StorageRevision; } }

        public int StorageVersion { get; private set; }

        public int StorageRevision { get; private set; }

        /// <summary>
        /// The storage version this code expects; Initialize upgrades any stored version that
        /// compares lower than it.
        /// </summary>
        public static string LibraryStorageVersion = "3.19";

		public string Title
		{
			get
			{
				return Parameters.ContainsKey("Title") ? Parameters["Title"] : "";
			}
			set
			{
				// Like each settable parameter property here, the value goes into the cache first
				// and reaches MetaModel only with an active session; otherwise the change stays in
				// memory.
				Parameters["Title"] = value;
				if (Session != null && Session.Active)
				{
					SetParameter("Title", value);
				}
			}
		}

		public string WebResetUrl
		{
			get
			{
				return Parameters.ContainsKey("WebResetUrl") ? Parameters["WebResetUrl"] : "";
			}
			set
			{
				Parameters["WebResetUrl"] = value;
				if (Session != null && Session.Active)
				{
					SetParameter("WebResetUrl", value);
				}
			}
		}

		/// <summary>
		/// Преобразовать строку с перечнем CSS-файлов в HTML-код подключения данных файлов.
		/// </summary>
		/// <param name="cssList">Перечень CSS-файлов, разделённых точкой с запятой</param>
		/// <returns></returns>
		private string CssAsHTML(string cssList)
		{
			// Returns an empty string for a null or empty list.
			var result = string.Empty;
			if (!string.IsNullOrEmpty(cssList))
			{
				// Empty entries are dropped, so "a.css;;b.css;" yields two link tags, each ending
				// in CRLF.
				var cssItems = cssList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (var css in cssItems)
				{
					result += "<link href=\"" + css + "\" rel=\"stylesheet\">\r\n";
				}
			}
			return result;
		}

		/// <summary>
		/// Преобразовать строку с перечнем JS-файлов в HTML-код подключения данных файлов.
		/// </summary>
		/// <param name="jsList">Перечень JS-файлов, разделённых точкой с запятой</param>
		/// <returns></returns>
		private string JsAsHTML(string jsList)
		{
			var result = string.Empty;
			if (!string.IsNullOrEmpty(jsList))
			{
				var jsItems = jsList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (var js in jsItems)
				{
					// Each script URL gets "?" and a new 32-digit Guid, so every call renders
					// different URLs for the same file.
					result += "<script src=\"" + js + "?" + Guid.NewGuid().ToString("N") + "\" type=\"text/javascript\"></script>\r\n";
				}
			}
			return result;
		}

		#region Кастомизация представления
		/// <summary>
		/// Список CSS-файлов, подключаемых на странице просмотра представлений.
		/// </summary>
		public string ViewCSS
		{
			get
			{
				return Parameters.ContainsKey("ViewCSS") ? Parameters["ViewCSS"] : "";
			}
			set
			{
				Parameters["ViewCSS"] = value;
				if (Session != null && Session.Active)
				{
					SetParameter("ViewCSS", value);
				}
			}
		}

		/// <summary>
		/// HTML-код CSS-файлов страницы просмотра представлений.
		/// </summary>
		/// <returns></returns>
		public string ViewCSSAsHTML()
		{
			// Renders the ViewCSS parameter through CssAsHTML.
			return CssAsHTML(ViewCSS);
		}

		/// <summary>
		/// Список JS-файлов, подключаемых на странице просмотра представлений.
		/// </summary>
		public string ViewJS
		{
			get
			{
				return Parameters.ContainsKey("ViewJS") ? Parameters["ViewJS"] : "";
			}
			set
			{
				Parameters["ViewJS"] = value;
				if (Session != null && Session.Active)
				{
					SetParameter("ViewJS", value);
				}
			}
		}

		/// <summary>
		/// HTML-код JS-файлов страницы просмотра представлений.
		/// </summary>
		/// <returns></returns>
		public string ViewJSAsHTML()
		{
			return JsAsHTML(ViewJS);
		} 
		#endregion

		#region Кастомизация карточки
		/// <summary>
		/// Список CSS-файлов, подключаемых на страницах початей.
		/// </summary>
		public string CardCSS
		{
			get
			{
				return Parameters.ContainsKey("CardCSS") ? Parameters["CardCSS"] : "";
			}
			set
			{
				Parameters["CardCSS"] = value;
				if (Session != null && Session.Active)
				{
					SetParameter("CardCSS", value);
				}
			}
		}

		/// <summary>
		/// HTML-код CSS-файлов страниц початей.
		/// </summary>
		/// <returns></returns>
		public string CardCSSAsHTML()
		{
			return CssAsHTML(CardCSS);
		}

		/// <summary>
		/// Список JS-файлов, подключаемых на страницах початей.
		/// </summary>
		public string CardJS
		{
			get
			{
				return Parameters.ContainsKey("CardJS") ? Parameters["CardJS"] : "";
			}
			set
			{
				Parameters["CardJS"] = value;
				if (Session != null && Session.Active)
				{
					SetParameter("CardJS", value);
				}
			}
		}

		/// <summary>
		/// HTML-код JS-файлов страниц початей.
		/// </summary>
		/// <returns></returns>
		public string CardJSAsHTML()
		{
			return JsAsHTML(CardJS);
		} 
		#endregion
		
		#region Рассылки
		/// <summary>
		/// The three digest properties follow the same cache-then-persist pattern as Title, each
		/// defaulting to an empty string.
		/// </summary>
		public string DigestBegin
		{
			get { return Parameters.ContainsKey("DigestBegin") ? Parameters["DigestBegin"] : ""; }
			set
			{
				Parameters["DigestBegin"] = value;
				if (Session != null && Session.Active)
				{
					SetParameter("DigestBegin", value);
				}
			}
		}

		public string DigestEnd
		{
			get { return Parameters.ContainsKey("DigestEnd") ? Parameters["DigestEnd"] : ""; }
			set
			{
				Parameters["DigestEnd"] = value;
				if (Session != null && Session.Active)
				{
					SetParameter("DigestEnd", value);
				}
			}
		}

		public string DigestSubject
		{
			get { return Parameters.ContainsKey("DigestSubject") ? Parameters["DigestSubject"] : ""; }
			set
			{
				Parameters["DigestSubject"] = value;
				if (Session != null && Session.Active)
				{
					SetParameter("DigestSubject", value);
				}
			}
		}
		#endregion

		#region Дизайн Админки
		public string AdminkaMaster
		{
			get { return Parameters.ContainsKey("AdminkaMaster") ? Parameters["AdminkaMaster"] : ""; }
			set
			{
				Parameters["AdminkaMaster"] = value;
				if (Session != null && Session.Active)
				{
					SetParameter("AdminkaMaster", value);
				}
			}
		}
		#endregion

		#region Параметры языков
		/// <summary>
		/// Read-only here: the language parameters come only from MetaModel rows.
		/// </summary>
		public string DefaultLanguage
		{
			get
			{
				return Parameters.ContainsKey("DefaultLanguage") ? Parameters["DefaultLanguage"] : "";
			}
		}

		public string SystemLanguages
		{
			get
			{
				return Parameters.ContainsKey("SystemLanguages") ? Parameters["SystemLanguages"] : "";
			}
		}
		#endregion

		#region Параметры файловой системы
		public bool IsSharepointFileStorage
		{
			get
			{
				// False when the parameter is absent; otherwise its text is converted by
				// DbUtility.DbToBoolean.
				return Parameters.ContainsKey("SharepointFileStorage") && DbUtility.DbToBoolean(Parameters["SharepointFileStorage"]);
			}
		}
		#endregion

		public string Version
		{
			get
			{
				return Parameters.ContainsKey("Version") ? Parameters["Version"] : "";
			}
			// Besides caching and persisting, the setter re-parses vVersion immediately so
			// version-gated members respond to the new value.
			set
			{
				Parameters["Version"] = value;
				UpdateVersions();
				if (Session != null && Session.Active)
				{
					SetParameter("Version", value);
				}
			}
		}

		public Version vVersion => _version;

        private void UpdateVersions()
		{
			// Parses the Version parameter text with System.Version, which needs at least a major
			// and a minor part, such as "3.19".
			_version = new Version(Version);
		}

        public bool CheckLicenseVersion()
        {
            // True for model version 3.11 or higher; License is gated on this.
            return vVersion >= new Version(3, 11);
        }

        public bool CheckSubstitutionVersion()
        {
            // True for model version 3.19 or higher.
            return vVersion >= new Version(3, 19);
        }
        
        public void AssertLicenseVersion()
        {
            // Throws VersionNotFoundException naming both the required 3.11 and the current model
            // version.
            if (!CheckLicenseVersion()) throw new VersionNotFoundException("field: License [" + new Version(3, 11) + "] model:[" + vVersion + "]");
        }

		public string License
		{
			get
			{
                // Both the getter and the setter throw before touching the parameter when the
                // model is older than 3.11.
                AssertLicenseVersion();
                return Parameters.ContainsKey("License") ? Parameters["License"] : "";
			}
			set
			{
                AssertLicenseVersion();
                Parameters["License"] = value;
				if (Session != null && Session.Active)
				{
					SetParameter("License", value);
				}
			}
		}

	    /// <summary>
	    /// Reads through Session, so a model built without a session throws here.
	    /// </summary>
	    public string ConnectionString => Session.ConnectionString;

	    public StringDictionary Parameters => _parameters;

	    /// <summary>
	    /// Writes one parameter row straight to MetaModel without touching the in-memory cache;
	    /// callers update Parameters themselves.
	    /// </summary>
	    protected void SetParameter(string name, string value)
		{
			// Updates when exactly one row has the name, and inserts a new row otherwise.
			var query = @"
			DECLARE @Cnt INT;
			SET @Cnt = (SELECT COUNT(*) FROM [dbo].[MetaModel] WHERE [Name] = @Name);
			IF @Cnt = 1 
				UPDATE [dbo].[MetaModel] SET [Value] = @Value WHERE [Name] = @Name;
			ELSE
				INSERT INTO [dbo].[MetaModel] ([Name],[Value]) VALUES (@Name, @Value)
			";
			Session.ExecuteNonQuery(query,
				new SqlParam("Name", name),
				new SqlParam("Value", value)
				);
		}

		public DataTypeCollection DataTypes
		{
			get
			{
				// The same lazy pattern is used for each collection: on first access, initialize
				// the model, create the collection, load it from the session, and cache it in its
				// field.
				if (_dataTypes == null)
				{
					CheckInitialized();
					_dataTypes = new DataTypeCollection();
					_dataTypes.Refresh(Session);
				}
				return _dataTypes;
			}
		}

		public EntityCollection Entities
		{
			get
			{
				if (_entities == null)
				{
					CheckInitialized();
					_entities = new EntityCollection(this);
					_entities.Refresh(Session);
				}
				return _entities;
			}
		}

		public ViewCollection Views
		{
			get
			{
				if (_views == null)
				{
					CheckInitialized();
					_views = new ViewCollection(this);
					_views.Refresh(Session);
				}
				return _views;
			}
		}

		public FormCollection Forms
		{
			get
			{
				if (_forms == null)
				{
					CheckInitialized();
					_forms = new FormCollection(this);
					_forms.Refresh(Session);
				}
				return _forms;
			}
		}

		public PageCollection Pages
		{
			get
			{
				if (_pages == null)
				{
					CheckInitialized();
					_pages = new PageCollection(this);
					_pages.Refresh(Session);
                }
                return _pages;
            }
        }

        public RuleTypeCollection RuleTypes
        {
            get
            {
                if (_ruleTypes == null)
                {
                    CheckInitialized();
                    _ruleTypes = new RuleTypeCollection(this);
                    _ruleTypes.Refresh(Session);
                }
                return _ruleTypes;
            }
        }

        public JSLibraryCollection JSLibraries
        {
            get
            {
                if (_jsLibraries == null)
                {
                    CheckInitialized();
                    _jsLibraries = new JSLibraryCollection(this);
                    _jsLibraries.Refresh(Session);
                }
                return _jsLibraries;
            }
        }

        [Browsable(false)]
        public DataSetCollection DataSets
        {
            get
            {
                if (_dataSets == null)
                {
                    CheckInitialized();
                    _dataSets = new DataSetCollection(this);
                    _dataSets.Refresh(Session);
                }
                return _dataSets;
            }
        }

		public MailSettingCollection MailSettings
		{
			get
			{
				if (_mailSettings == null)
				{
					CheckInitialized();
					_mailSettings = new MailSettingCollection(this);
					_mailSettings.Refresh(Session);
				}
				return _mailSettings;
			}
		}

        public DataHandlerCollection DataHandlers
        {
            get
            {
                if (_dataHandlers == null)
                {
                    CheckInitialized();
                    // With no entities an empty, uncached collection is returned, so a later
                    // access tries again once entities exist.
                    if (Entities.Count == 0)
                        return new DataHandlerCollection(null);
                    // The collection is bound to the first entity and filled with RefreshAll.
                    _dataHandlers = new DataHandlerCollection(Entities[0]);
                    _dataHandlers.RefreshAll(Session);
                }
                return _dataHandlers;
            }
        }

        public AlgorithmCollection Algorithms
        {
            get
            {
                // When calculations are not supported and nothing was loaded before, this returns
                // null rather than an empty collection; Calculations below behaves the same.
                if (SupportsCalculations && _algorithms == null)
                {
                    CheckInitialized();
                    _algorithms = new AlgorithmCollection(this);
                    _algorithms.Refresh(Session);
                }
                return _algorithms;
            }
        }

        public CalculationCollection Calculations
        {
            get
            {
                if (SupportsCalculations && _calculations == null)
                {
                    CheckInitialized();
                    _calculations = new CalculationCollection(this);
                    _calculations.Refresh(Session);
                }
                return _calculations;
            }
        }

        public TypicalPageElementCollection TypicalPageElements
        {
            get
            {
                if (_typicalPageElements == null)
                {
                    CheckInitialized();
                    _typicalPageElements = new TypicalPageElementCollection(this);
                    _typicalPageElements.Refresh(Session);
                }
                return _typicalPageElements;
            }
        }

        /// <summary>
        /// Case-insensitive check against the reserved meta and calc table names, so "metafield"
        /// also matches.
        /// </summary>
        public bool IsModelTable(string tableName)
        {
            foreach (string table in _reservedTables)
            {
                if (String.Equals(table, tableName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Recognizes three table names, case-insensitively; any other name returns false.
        /// </summary>
        public bool IsSystemTable(string tableName)
        {
            if (String.Equals("sysdiagrams", tableName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (String.Equals("EventLog", tableName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (String.Equals("MDNums", tableName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        // Метод пытается найти элемент среди объектов модели.
        // Поиск организован последовательным просмотром всех объектов модели. 
        public MetaItem FindMetaItem(Guid id)
        {
            // Guid.Empty is never searched and gives null at once.
            if (id.Equals(Guid.Empty)) return null;
            // Each lookup goes through the collection getters, so the search can load every
            // collection it touches; SingleOrDefault throws if one collection holds two items with
            // the id.
            MetaItem item = Entities.SingleOrDefault(i => i.Id.Equals(id));
            if (item == null)
                item = Forms.SingleOrDefault(i => i.Id.Equals(id));
            if (item == null)
                item = Views.SingleOrDefault(i => i.Id.Equals(id));
            // The loop visits every rule type even after a match, but the null check stops any
            // later lookup from replacing the found item.
            foreach (RuleType ruleType in RuleTypes)
                if (item == null)
                    item = ruleType.Rules.SingleOrDefault(i => i.Id.Equals(id));
			if (item == null)
				item = JSLibraries.SingleOrDefault(i => i.Id.Equals(id));
			if (item == null)
				item = MailSettings.SingleOrDefault(i => i.Id.Equals(id));
			if (item == null)
				item = DataSets.SingleOrDefault(i => i.Id.Equals(id));
			// Data handlers are searched last; an id found earlier in entities, forms, views,
			// rules, libraries, mail settings or data sets wins.
			if (item == null)
				item = DataHandlers.SingleOrDefault(i => i.Id.Equals(id));
			return item;
        }

        #region Работа с блокировками объектов модели
		/// <summary>
		/// Exposed so callers can recognize rows written by this instance.
		/// </summary>
		public string SessionLockComment
		{
			get
			{
				return _sessionLockComment;
			}
		}

		public void LockMetaItem(MetaItem item)
        {
			// Комментарий должен быть хэндмейдным для того чтобы гарантированно удалять блокировки при начале сессии.
			if (vVersion >= new Version(3, 17))
			{
				// Lock methods act only on storage version 3.17 or later; on older storage they do
				// nothing and report no locks.
				Session.ExecuteNonQuery("insert into MetaLock(MetaItemId, comment) values(@MetaItemId, @Comment)",
										new SqlParam("MetaItemId", item.Id),
										new SqlParam("Comment", SessionLockComment)
										);
			}
        }

        public List<string> GetMetaItemLock(MetaItem item)
        {
            var ret = new List<string>();
			if (vVersion >= new Version(3, 17))
			{
				using (var tbl = Session.ExecuteDataTable("select * from metaLock where MetaItemId = @MetaItemId", new SqlParam("MetaItemId", item.Id)))
				{
					foreach (DataRow row in tbl.Rows)
					{
						// Rows carrying this instance's own comment are left out, so the list
						// holds only locks placed by other sessions; an unlocked item gives an
						// empty list.
						if (DbUtility.DbToString(row["Comment"]) != _sessionLockComment)
						{
							ret.Add(DbUtility.DbToString(row["Comment"]));
						}
					}
				}
			}
            return ret;
        }

        public void UnlockMetaItem(MetaItem item)
        {
			if (vVersion >= new Version(3, 17))
			{
				// Deletes only this session's lock on the item; locks from other sessions with the
				// same MetaItemId remain.
				Session.ExecuteNonQuery("delete from MetaLock where MetaItemId= @MetaItemId and Comment = @Comment", new SqlParam("MetaItemId", item.Id), new SqlParam("Comment", SessionLockComment));
			}
        }

		/// <summary>
		/// Метод позволяетсбрость все блокировки текущей сессии
		/// </summary>
		public void UnlockAllSessionItems()
		{
			if (vVersion >= new Version(3, 17))
			{
				// Removes every MetaLock row written with this instance's comment, across all
				// items.
				Session.ExecuteNonQuery("delete from MetaLock where Comment = @Comment", new SqlParam("Comment", SessionLockComment));
			}
		}
        #endregion

        #region Работа с хранилищем
        public static bool IsModelStorageExists(DbSession session)
        {
            // Existence of dbo.MetaModel is the test for whether model storage is present.
            return DbUtility.TableExists(session, "dbo", "MetaModel");
        }

        public static void CreateModelStorage(DbSession session)
        {
            // Data type tables are created only when dbo.DataType is missing; meta and calc tables
            // are created on each call.
            if (!DbUtility.TableExists(session, "dbo", "DataType"))
            {
                ModelStorageBuilder.CreateDataTypes(session);
            }
            ModelStorageBuilder.CreateMeta(session);
            ModelStorageBuilder.CreateCalc(session);
        }

        /// <summary>
        /// Applies the schema steps in order; each step is tagged with the storage version that
        /// introduced it, and SafeExecuteUpdate skips any step the stored version already covers.
        /// Later steps rely on earlier ones, such as the foreign keys to MetaRule.
        /// </summary>
        public void UpgradeModelStorage()
        {
            // Признак шаблона у элементов формы
            {
                const string query = @"ALTER TABLE [MetaFormElement] ADD [IsTemplate] BIT NOT NULL DEFAULT (0)";
                SafeExecuteUpdate(query, 1, 2);
            }

            // Доработка для отчетности в Excel
            {
                const string query = @"ALTER TABLE [MetaFormElement] ADD 
                [MultiEntityId] [uniqueidentifier] NULL CONSTRAINT [FK_MetaFormElement_MultiEntity] REFERENCES [MetaEntity],
                [MultiEntityKeyId] [uniqueidentifier] NULL CONSTRAINT [FK_MetaFormElement_MultiEntityKey] REFERENCES [MetaField],
                [MultiEntityValueId] [uniqueidentifier] NULL CONSTRAINT [FK_MetaFormElement_MultiEntityValue] REFERENCES [MetaField]";
                SafeExecuteUpdate(query, 1, 3);
            }

            // Доработка для выключения кэширования статических справочников
            {
                const string query = "ALTER TABLE [MetaEntity] ADD [IsEntityElement] [bit] NOT NULL DEFAULT(0)";
                SafeExecuteUpdate(query, 1, 7);
            }

            // Добавление признака использования представления по умолчанию
            {
                const string query = "ALTER TABLE [MetaEntity] ADD [DefaultViewId] [uniqueidentifier] NULL";
                SafeExecuteUpdate(query, 1, 8);
            }

            // Добавление последовательного идентификатора
            {
                const string query = "ALTER TABLE [MetaField] ADD [IsEntityId] [bit] NOT NULL DEFAULT (0)";
                SafeExecuteUpdate(query, 1, 9);
            }

            // Добавление атрибутов колонок представлений
            {
                const string query = @"ALTER TABLE [MetaViewColumn] ADD 
                [Expression] [nvarchar](MAX),
                [FontFamily] [nvarchar](255),
                [FontSize] [nvarchar](100),
                [Color] [nvarchar](50),
                [Align] [nvarchar](50),
                [HtmlClass] [nvarchar](255)";
                // Shares the 1.9 tag with the step above, so both run or both are skipped
                // together.
                SafeExecuteUpdate(query, 1, 9);
            }

            // Группировки строк в представлениях
            SafeExecuteUpdate(@"CREATE TABLE [MetaViewGroup](
                [ViewGroupId] [uniqueidentifier] NOT NULL DEFAULT (newid()) CONSTRAINT [PK_MetaViewGroup] PRIMARY KEY,
                [ViewId] [uniqueidentifier] NOT NULL CONSTRAINT [FK_MetaViewGroup_View] REFERENCES [MetaView],
                [Name] [nvarchar](255) NOT NULL,
                [Title] [nvarchar](255) NULL,
                [Description] [nvarchar](500) NULL,
                [Position] [int] NULL,
                [Expression] [nvarchar](MAX)
            )", 2, 0);

            // Управление правами доступа к форме
            {
                const string query = "ALTER TABLE [MetaFormElement] ADD [IsAccessManaged] [bit] NOT NULL DEFAULT (0)";
                SafeExecuteUpdate(query, 2, 1);
            }

            // Скрывать кнопку переключения в новый режим работы
            {
                const string query = "ALTER TABLE [MetaFormElement] ADD [HideIsNew] [bit] NOT NULL DEFAULT (0)";
                SafeExecuteUpdate(query, 2, 2);
            }

            // Абстрактные и системные сущности
            {
                const string query = @"ALTER TABLE [MetaEntity] ADD [IsAbstract] [bit] NOT NULL DEFAULT(0), [IsSystem] [bit] NOT NULL DEFAULT(0)";
                SafeExecuteUpdate(query, 2, 3);
            }

            // Расчетные правила и зоны исполнения
            {
                SafeExecuteUpdate(@"CREATE TABLE [dbo].[MetaRuleType](
	            [RuleTypeId] [uniqueidentifier] NOT NULL DEFAULT(newid()) CONSTRAINT [PK_MetaRuleType] PRIMARY KEY,
                [IsSystem] [bit] NOT NULL DEFAULT (0),
	            [Name] [nvarchar](255) NOT NULL,
                [Title] [nvarchar](255) NOT NULL,
                [Description] [nvarchar](500) NULL,
	            [AllowedTiers] [int] NULL
            )", 2, 3);
                SafeExecuteUpdate(@"INSERT INTO MetaRuleType (RuleTypeId, Name, Title, IsSystem, AllowedTiers) VALUES ('5E46FC4A-C441-4600-83E6-56E7E2BC2D07', 'FormsRules', 'Правила форм', 1, NULL)", 2, 3);
                SafeExecuteUpdate(@"INSERT INTO MetaRuleType (RuleTypeId, Name, Title, IsSystem, AllowedTiers) VALUES ('DED544D7-3CB1-4135-8E61-80A5D655FC8A', 'ViewsRules', 'Правила представлений', 1, NULL)", 2, 3);
                SafeExecuteUpdate(@"CREATE TABLE [dbo].[MetaRule](
	            [RuleId] [uniqueidentifier] NOT NULL DEFAULT(newid()) CONSTRAINT [PK_MetaRule] PRIMARY KEY,
	            [RuleTypeId] [uniqueidentifier] NOT NULL CONSTRAINT [FK_MetaRule_MetaRuleType] REFERENCES [MetaRuleType],
	            [Name] [nvarchar](255) NOT NULL,
	            [Title] [nvarchar](255) NOT NULL,
	            [Description] [nvarchar](500) NULL,
	            [Position] [int] NULL,
	            [Tier] [int] NULL,
	            [Script] [nvarchar](max) NULL
            )", 2, 3);
            }

            // Режим поиска в форме.
            {
                const string query = "ALTER TABLE [MetaEntity] ADD [SearchWeight] [int] NOT NULL DEFAULT(0)";
                SafeExecuteUpdate(query, 2, 4);
            }

            {
                const string query = "ALTER TABLE [MetaField] ADD [SearchWeight] [int] NOT NULL DEFAULT(0)";
                SafeExecuteUpdate(query, 2, 4);
            }

            // Правила Удаления
            {
                const string query = "ALTER TABLE [MetaEntity] ADD [DeletionRuleId] [uniqueidentifier] NULL CONSTRAINT FK_MetaEntity_MetaRule REFERENCES [MetaRule]";
                SafeExecuteUpdate(query, 2, 5);
            }

            // Кнопки формы и обработка событий
            {
                const string query = "ALTER TABLE [MetaRule] ADD [IsCustom] [bit] NOT NULL DEFAULT (0), [Condition] [nvarchar](max) NULL";
                SafeExecuteUpdate(query, 2, 6);
            }
            {
                // Runs after the IsCustom column is added in the previous 2.6 step and marks every
                // existing rule as custom; reordering these two would fail on a missing column.
                const string query = "UPDATE [MetaRule] SET [IsCustom] = 1";
                SafeExecuteUpdate(query, 2, 6);
            }
            {
                const string query = @"
                CREATE TABLE [MetaFormHandler]
                (
	                [FormHandlerId] UNIQUEIDENTIFIER DEFAULT (NewId()) CONSTRAINT PK_MetaFormHandler PRIMARY KEY,
	                [FormId]  UNIQUEIDENTIFIER NOT NULL CONSTRAINT FK_MetaFormHandler_MetaForm REFERENCES [MetaForm],
                    [RuleId] UNIQUEIDENTIFIER NOT NULL CONSTRAINT FK_MetaFormHandler_MetaRule REFERENCES [MetaRule],
                    [Name] [nvarchar](255) NOT NULL,
                    [Title] [nvarchar](255) NULL,
                    [Description] [nvarchar](500) NULL,
                    [Enabled] BIT NOT NULL DEFAULT (1)
                )";
                SafeExecuteUpdate(query, 2, 6);
            }
            {
                const string query = @"
                CREATE TABLE [MetaFormEventBinding]
                (
	                [FormEventBindingId] UNIQUEIDENTIFIER DEFAULT (NewId()) CONSTRAINT PK_MetaFormEventBinding PRIMARY KEY,
	                [FormId] UNIQUEIDENTIFIER NOT NULL CONSTRAINT FK_MetaFormEventBinding_MetaForm REFERENCES [MetaForm],
	                [FormElementId]  UNIQUEIDENTIFIER CONSTRAINT FK_MetaFormEventBinding_MetaFormElementId REFERENCES [MetaFormElement],
                    [Event] NVARCHAR(255) NOT NULL,
                    [FormHandlerId] UNIQUEIDENTIFIER NOT NULL CONSTRAINT FK_MetaFormEventBinding_MetaFormHandler REFERENCES [MetaFormHandler]
                )";
                SafeExecuteUpdate(query, 2, 6);
            }
            {
                const string query = @"
                CREATE TABLE [MetaFormHandlerAction]
                (
	                [FormHandlerActionId] UNIQUEIDENTIFIER DEFAULT (NewId()) CONSTRAINT PK_MetaFormHandlerAction PRIMARY KEY,
	                [FormHandlerId] UNIQUEIDENTIFIER NOT NULL CONSTRAINT FK_MetaFormHandlerAction_MetaFormHandler REFERENCES [MetaFormHandler],
	                [FormElementId]  UNIQUEIDENTIFIER CONSTRAINT FK_MetaFormHandlerAction_MetaFormElementId REFERENCES [MetaFormElement],
                    [TrueAction] INT,
                    [FalseAction] INT,
                    [TrueMessage] NVARCHAR(MAX),
                    [FalseMessage] NVARCHAR(MAX)
                )";
                SafeExecuteUpdate(query, 2, 6);
            }
            {
                const string query = "ALTER TABLE [MetaFormHandlerAction] ADD [TrueTier] INT, [TrueScript] NVARCHAR(MAX), [FalseTier] INT, [FalseScript] NVARCHAR(MAX)";
                SafeExecuteUpdate(query, 2, 7);
            }

            // Библиотека JS скриптов
            {
                const string query = @"CREATE TABLE [dbo].[MetaJSLibrary](
	            [JSLibraryId] [uniqueidentifier] NOT NULL DEFAULT(newid()) CONSTRAINT [PK_MetaJSLibrary] PRIMARY KEY,
	            [Name] [nvarchar](255) NOT NULL,
	            [Title] [nvarchar](255) NULL,
                [Description] [nvarchar](500) NULL,
	            [Script] [nvarchar](MAX) NULL
            )";
                SafeExecuteUpdate(query, 2, 8);
            }

            // Правила удаления в сущностях.
            {
                const string query = @"ALTER TABLE [MetaEntity] ADD [DeletionQuery] NVARCHAR(MAX)";
                SafeExecuteUpdate(query, 2, 9);
            }

            // Формула заголовка формы.
            {
                const string query = @"ALTER TABLE [MetaForm] ADD [TitleFormula] NVARCHAR(MAX)";
                SafeExecuteUpdate(query, 2, 10);
            }

        }

        /// <summary>
        /// Runs the query only when the stored version is below the given version and revision. For
        /// stored 2.5, a step tagged 2.6 runs, while steps tagged 2.4 or 1.9 are skipped.
        /// </summary>
        private void SafeExecuteUpdate(string query, int version, int revision)
        {
            // Uses StorageVersion and StorageRevision as read from MetaModel, which Initialize
            // leaves unchanged until every step has run.
            if (StorageVersion < version || StorageVersion == version && StorageRevision < revision)
            {
                try
                {
                    Session.ExecuteNonQuery(query);
                }
                catch (SqlException e)
                {
                    // A SqlException numbered 2705 or 2714 is swallowed and the upgrade goes on;
                    // any other SqlException is rethrown and stops the remaining steps.
                    if (e.Number != 2705 && e.Number != 2714) throw;
                }
            }
        }

        #endregion

        /// <summary>
        /// Pairs each Tier value with a Russian display title in anonymous objects, in the order
        /// database, server, browser, expression.
        /// </summary>
        public static readonly object[] TierList = new object[]
        {
            new { Tier = Tier.Database, Title = "В базе данных" },
            new { Tier = Tier.Server, Title = "На сервере" },
            new { Tier = Tier.Client, Title = "В браузере" },
            new { Tier = Tier.Expression, Title = "Выражение" },
        };
    }
}
