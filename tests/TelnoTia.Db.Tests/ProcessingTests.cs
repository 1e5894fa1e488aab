/*
 * Integration tests for calculations, ETL loads, global search and calendar filling, all on the
 * shared database from DatabaseFixture. Each test builds its own entities through Model and
 * ModelBuilder, creates their tables, fills them with SQL and then checks query results or stored
 * rows. Calculation setup goes through three saves in a fixed order: the entities and data, then
 * the algorithm, then the calculation. A new Model is loaded between these steps so that each step
 * sees what the one before it saved. Entity names carry a prefix, so tests that share the database
 * do not collide.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TelnoTia.Db;
using TelnoTia.Db.Data;
using TelnoTia.Db.ETL;
using TelnoTia.Db.Meta;
using TelnoTia.Db.Processing;
using Xunit;

namespace TelnoTia.Db.Tests
{
    /// <summary>
    /// C11 calculations, C12 ETL loads, C13 global search, C18 calendar
    /// </summary>
    public class ProcessingTests : IClassFixture<DatabaseFixture>
    {
        private readonly DatabaseFixture db;

        public ProcessingTests(DatabaseFixture db)
        {
            this.db = db;
        }

        /// <summary>
        /// Each column gets its name as its Title. A non-null dataRef makes the column refer to
        /// that entity.
        /// </summary>
        private static Model.Column AddColumn(Model.Entity entity, string name, string type, FieldKind kind, Model.Entity dataRef = null)
        {
            // ModelBuilder.AddColumn creates the column; this helper then sets the title, kind and
            // reference on it.
            var column = ModelBuilder.AddColumn(entity, name, type);
            column.Title = name;
            column.Kind = kind;
            column.DataRef = dataRef;
            return column;
        }

        /// <summary>A saved entity with its table: Id bigint identity, Name, and the given columns</summary>
        private static Model.Entity AddEntity(Model model, string name, params Action<Model.Entity>[] columns)
        {
            var entity = model.Entities.AddNew();
            entity.Name = name;
            entity.Title = name + " title";
            entity.EntityTableName = name;
            entity.EntityIdFieldName = name + "Id";
            entity.EntityDisplayFieldName = "Name";
            // The Id column is the key and has FieldKind.EntityId; Name is the display field named
            // by EntityDisplayFieldName.
            ModelBuilder.Key(AddColumn(entity, name + "Id", "bigint", FieldKind.EntityId));
            AddColumn(entity, "Name", "nvarchar", FieldKind.Attribute);
            // Callers add their own columns here, so every column is in place before Save and
            // CreateTable.
            foreach (var add in columns)
                add(entity);
            // The entity is saved before CreateTable builds its table.
            entity.Save();
            entity.CreateTable();
            return entity;
        }

        // ---------------- C11 ----------------

        /// <summary>
        /// Regions 1, 2 and scenarios 1 Fact, 2 Plan, 3 Bonus; facts: North 17 and South 20 (+ a not actual 1000),
        /// a North bonus of 5, an old North plan of 99. The calculation writes Plan = FactSum * @Factor + Bonus.
        /// </summary>
        private Calculation MakeCalculation(string prefix)
        {
            // CalcModel turns on calculation support before the model loads, so the Calculations
            // and Algorithms collections used below are available.
            var model = CalcModel();
            var region = AddEntity(model, prefix + "Region");
            var scenario = AddEntity(model, prefix + "Scenario");
            // Fact has two Measure columns that refer to Region and Scenario. Its Value column
            // NumValue is the number that is summed and written.
            AddEntity(model, prefix + "Fact", e =>
            {
                AddColumn(e, "IsActual", "bit", FieldKind.Attribute);
                AddColumn(e, "NumValue", "decimal", FieldKind.Value);
                AddColumn(e, "RegionId", "bigint", FieldKind.Measure, region);
                AddColumn(e, "ScenarioId", "bigint", FieldKind.Measure, scenario);
            });
            // Identity values run in insert order, so North and South get Ids 1 and 2, and Fact,
            // Plan and Bonus get Ids 1, 2 and 3. The fact rows below use these Ids directly.
            db.Session.ExecuteNonQuery("INSERT INTO [" + prefix + "Region] (Name) VALUES (N'North'); INSERT INTO [" + prefix + "Region] (Name) VALUES (N'South');" +
                "INSERT INTO [" + prefix + "Scenario] (Name) VALUES (N'Fact'); INSERT INTO [" + prefix + "Scenario] (Name) VALUES (N'Plan'); INSERT INTO [" + prefix + "Scenario] (Name) VALUES (N'Bonus');" +
                "INSERT INTO [" + prefix + "Fact] (IsActual, NumValue, RegionId, ScenarioId) VALUES (1, 17, 1, 1), (1, 20, 2, 1), (0, 1000, 2, 1), (1, 5, 1, 3), (1, 99, 1, 2)");

            // The model is loaded again so the algorithm sees the saved Fact entity with all its
            // columns.
            model = CalcModel();
            var fact = model.Entities.Find(prefix + "Fact");
            var algorithm = new Algorithm(model) { Name = prefix + "Plan", Expression = "[FactSum] * @Factor + [Bonus]" };
            var factor = algorithm.Parameters.AddNew();
            factor.Name = "Factor";
            // The Factor parameter uses the decimal(38, 8) data type, so the string 1.5 given
            // later is read as a decimal.
            factor.DataType = model.DataTypes.Cast<DataType>().Single(t => t.SqlTypeName == "decimal(38, 8)");
            foreach (var name in new[] { "FactSum", "Bonus" })
            {
                var aggregate = algorithm.Aggregates.AddNew();
                aggregate.Name = name;
                aggregate.Entity = fact;
                // UpdateMeasures fills the aggregate's measures from the entity's Measure columns.
                // Only ScenarioId is then fixed to a value, so FactSum reads scenario 1 and Bonus
                // reads scenario 3, while RegionId stays free and groups the result by region.
                aggregate.UpdateMeasures();
                var scenarioMeasure = aggregate.Measures.Single(m => m.Column.Name == "ScenarioId");
                scenarioMeasure.BindingStyle = MeasureBindingStyle.Value;
                scenarioMeasure.ItemId = name == "FactSum" ? 1 : 3;
            }
            algorithm.Save();

            // The model is loaded once more so the calculation can find the algorithm saved above.
            model = CalcModel();
            var calculation = new Calculation(model) { Name = prefix + "Calc", Entity = model.Entities.Find(prefix + "Fact"), Algorithm = model.Algorithms.Single(a => a.Name == prefix + "Plan") };
            calculation.UpdateMeasures();
            calculation.UpdateParameters();
            // The target measure reads from scenario 1 (ItemId) and writes into scenario 2
            // (Value), so the results go to Plan rows.
            var target = calculation.Measures.Single(m => m.Column.Name == "ScenarioId");
            target.BindingStyle = MeasureBindingStyle.Value;
            target.ItemId = 1;
            target.Value = 2;
            // UpdateParameters made one value for the one parameter, Factor, and it is set here.
            calculation.ParameterValues.Single().Value = "1.5";
            calculation.Save();
            // The calculation is read back from a new model, so the tests use the stored version.
            return CalcModel().Calculations.Single(c => c.Name == prefix + "Calc");
        }

        private Model CalcModel()
        {
            // The IF NOT EXISTS guard lets this run before every model load without inserting the
            // flag twice.
            db.Session.ExecuteNonQuery("IF NOT EXISTS (SELECT * FROM MetaModel WHERE Name = 'SupportsCalculations') INSERT INTO MetaModel (Name, Value) VALUES ('SupportsCalculations', '1')");
            return new Model(db.Session);
        }

        [Fact]
        public void C11_Calculation_PreviewAndProcess()
        {
            // The calculation was read back from storage. UpdateParameters must keep the parameter
            // value that was saved, not reset it.
            var calculation = MakeCalculation("C11");
            calculation.UpdateParameters();
            Assert.Equal("1.5", calculation.ParameterValues.Single().Value);

            var preview = calculation.Preview();
            // Worked example: North has FactSum 17 and Bonus 5, so 17 × 1.5 + 5 = 30.5. South has
            // no Bonus row, so by default it gives no result row.
            var rows = preview.Rows.Cast<DataRow>().Select(r => r["C11Region title"] + ":" + r["C11Scenario title"] + ":" + Convert.ToDecimal(r["NumValue"]).ToString("0.##")).OrderBy(s => s);
            Assert.Equal(new[] { "North:Plan:30.5" }, rows);

            calculation.Process();
            // Process writes the result as a Plan row, so only North's 30.5 is expected in
            // scenario 2. The old plan of 99 is not expected there.
            var stored = db.Session.ExecuteDataTable("SELECT RegionId, ScenarioId, NumValue FROM C11Fact WHERE IsActual = 1 AND ScenarioId = 2");
            Assert.Equal(new[] { "1:30.5" }, stored.Rows.Cast<DataRow>().Select(r => r["RegionId"] + ":" + Convert.ToDecimal(r["NumValue"]).ToString("0.##")));
        }

        [Fact]
        public void C11_AggregateNullActions_AndFailedProcessRollsBack()
        {
            var calculation = MakeCalculation("NA");
            var bonus = calculation.Algorithm.Aggregates.Single(a => a.Name == "Bonus");
            // The preview is run again after each change to the aggregate. A null NumValue is
            // shown as the word null, so rows with no value can be told apart.
            Func<string[]> preview = () => calculation.Preview().Rows.Cast<DataRow>()
                .Select(r => r["NARegion title"] + ":" + (r["NumValue"] is DBNull ? "null" : Convert.ToDecimal(r["NumValue"]).ToString("0.##"))).OrderBy(x => x).ToArray();
            Assert.Equal(new[] { "North:30.5" }, preview());
            // Substitute puts NullValue in place of a missing Bonus. South then gives 20 × 1.5 +
            // 100 = 130, so the not-actual 1000 is left out of the sum.
            bonus.NullAction = AggregateNullAction.Substitute;
            bonus.NullValue = "100";
            Assert.Equal(new[] { "North:30.5", "South:130" }, preview());
            // Calculate keeps South's row but lets the missing Bonus make the result null.
            bonus.NullAction = AggregateNullAction.Calculate;
            Assert.Equal(new[] { "North:30.5", "South:null" }, preview());

            // PostSql points at a table that does not exist, so Process fails after its writes.
            calculation.PostSql = "INSERT INTO NoSuchTable VALUES (1)";
            Assert.ThrowsAny<System.Data.SqlClient.SqlException>(() => calculation.Process());
            // Scenario 2 still sums to the old 99, so the result rows written before the failure
            // were rolled back.
            Assert.Equal("99", Convert.ToDecimal(db.Session.ExecuteScalar("SELECT SUM(NumValue) FROM NAFact WHERE ScenarioId = 2")).ToString("0.##"));
        }

        // ---------------- C12 ----------------

        /// <summary>The caller's loader plug-in: puts the numbers of LoaderConfig into LoadedValue; a non-number fails the load</summary>
        public class NumbersLoader : BaseLoader
        {
            /// <summary>
            /// Each number is inserted and then reported as progress. int.Parse throws on a value
            /// that is not a number, so the load fails at that point.
            /// </summary>
            protected override bool DoLoad(DbSession session, LoadInfo loadInfo, SourceFormat format)
            {
                var numbers = format.LoaderConfig.Split(',');
                for (int i = 0; i < numbers.Length; i++)
                {
                    session.ExecuteNonQuery("INSERT INTO LoadedValue (LoadId, Value) VALUES (@LoadId, @Value)",
                        new SqlParam("LoadId", loadInfo.Id), new SqlParam("Value", int.Parse(numbers[i])));
                    // Integer division gives the percentage. With three numbers the steps are
                    // 1·100/3 = 33, 2·100/3 = 66 and 3·100/3 = 100.
                    OnProgress((i + 1) * 100 / numbers.Length, numbers[i]);
                }
                Log(session, loadInfo, format, "Information", numbers.Length + " values");
                return true;
            }

            public override bool SupportsUndo { get { return true; } }

            public override void Undo(DbSession session, LoadInfo info)
            {
                // Undo removes the load's rows and marks the Load record as undone, in one batch.
                session.ExecuteNonQuery("DELETE FROM LoadedValue WHERE LoadId = @LoadId; UPDATE Load SET IsUndone = 1 WHERE LoadId = @LoadId", new SqlParam("LoadId", info.Id));
            }
        }

        [Fact]
        public void C12_Load_CommitsOrRollsBack_AndUndo()
        {
            // LoadedValue is the table that NumbersLoader writes into.
            db.Session.ExecuteNonQuery("CREATE TABLE LoadedValue (LoadId bigint, Value int)");
            // LoaderModule names an assembly and a type, separated by a semicolon. CreateLoader
            // makes the loader from it.
            var format = new SourceFormat(db.Session) { Code = "NUM", Name = "Numbers", LoaderModule = "TelnoTia.Db.Tests; NumbersLoader", LoaderConfig = "3,4,5" };
            format.Save();
            var formats = new SourceFormatCollection(db.Session);
            formats.Refresh();
            Assert.Equal("NUM", formats.Single().Code);
            // The format can also be read back by its Code.
            Assert.Equal("Numbers", new SourceFormat(db.Session, "NUM").Name);

            var loader = format.CreateLoader();
            Assert.IsType<NumbersLoader>(loader);
            var progress = new List<string>();
            var log = new List<string>();
            loader.Progress += (s, e) => progress.Add(e.PercentComplete + " " + e.Status);
            loader.LogEvent += (s, e) => log.Add(e.EventType + ": " + e.Text);

            // The last argument is kept with the load as its source; the second load below is run
            // without one.
            var info = loader.Load(db.Session, format, new DateTime(2024, 3, 1), "file://numbers");
            Assert.True(info.Success, info.ErrorMessage);
            // The expected values match the integer percentages worked out in DoLoad.
            Assert.Equal(new[] { "33 3", "66 4", "100 5" }, progress);
            Assert.Equal(new[] { "Information: 3 values" }, log);
            var stored = new LoadInfo(db.Session, info.Id);
            Assert.True(stored.Success);
            Assert.Equal(format.Id, stored.SourceFormatId);
            Assert.Equal(new DateTime(2024, 3, 1), stored.SourceDate);
            // The three stored values sum to 3 + 4 + 5 = 12.
            Assert.Equal(12L, Convert.ToInt64(db.Session.ExecuteScalar("SELECT SUM(Value) FROM LoadedValue WHERE LoadId = @LoadId", new SqlParam("LoadId", info.Id))));

            // Changing LoaderConfig on the same format object makes the next load parse "x" and
            // fail after it has already inserted 6.
            format.LoaderConfig = "6,x";
            var failed = loader.Load(db.Session, format, new DateTime(2024, 3, 2));
            Assert.False(failed.Success);
            Assert.False(string.IsNullOrEmpty(failed.ErrorMessage));
            Assert.False(new LoadInfo(db.Session, failed.Id).Success);
            // No rows remain for the failed load, so the 6 inserted before the failure was rolled
            // back, while the failed LoadInfo is still stored.
            Assert.Equal(0L, Convert.ToInt64(db.Session.ExecuteScalar("SELECT COUNT(*) FROM LoadedValue WHERE LoadId = @LoadId", new SqlParam("LoadId", failed.Id))));

            // After undo no LoadedValue rows remain at all, because the failed load left none.
            loader.Undo(db.Session, stored);
            Assert.True(new LoadInfo(db.Session, info.Id).IsUndone);
            Assert.Equal(0L, Convert.ToInt64(db.Session.ExecuteScalar("SELECT COUNT(*) FROM LoadedValue")));
        }

        [Fact]
        public void C12_CreateLoader_BadModuleString()
        {
            // A module string with no semicolon and no type name is rejected with a
            // FormatException; the test checks the exact message text.
            var e = Assert.Throws<FormatException>(() => SourceFormat.CreateLoader("TelnoTia.Db.Tests"));
            Assert.Equal("Некорректная строка параметров.", e.Message);
        }

        // ---------------- C13 ----------------

        [Fact]
        public void C13_GlobalSearch_RanksEntries()
        {
            // Search counts only entities and columns given a SearchWeight. Other gets weight 5,
            // but its one row does not contain "bridge".
            var model = new Model(db.Session);
            var other = AddEntity(model, "Other");
            other.Columns.Find("Name").SearchWeight = 1;
            other.SearchWeight = 5;
            other.Save();
            var project = AddEntity(model, "Project", e =>
            {
                AddColumn(e, "Code", "nvarchar", FieldKind.Attribute).SearchWeight = 2;
                AddColumn(e, "ChangeDate", "datetime", FieldKind.Attribute);
                // Client refers to Other, so a match in the referenced row is reported under this
                // column's Title.
                var client = AddColumn(e, "Client", "bigint", FieldKind.Attribute, other);
                client.Title = "Регион клиента";
                client.SearchWeight = 1;
            });
            project.Columns.Find("Name").SearchWeight = 1;
            project.SearchWeight = 1;
            project.Save();
            db.Session.ExecuteNonQuery("INSERT INTO Project (Name, Code, ChangeDate) VALUES (N'Bridge repair', N'BR-1', '2024-01-01');" +
                "INSERT INTO Project (Name, Code, ChangeDate) VALUES (N'Bridge paint', N'P-2', '2024-02-01');" +
                "INSERT INTO Project (Name, Code, ChangeDate) VALUES (N'Road', N'BRIDGE-3', '2024-03-01');" +
                "INSERT INTO Project (Name, Code, ChangeDate) VALUES (N'Tunnel', N'T-4', '2024-04-01');" +
                "INSERT INTO Other (Name) VALUES (N'Nothing here')");

            // The expected ranks are 12 for the row that matches through Code (weight 2) and 11
            // for the rows that match through Name (weight 1). The two rows ranked 11 are expected
            // in this order, with the later ChangeDate first.
            var search = new GlobalSearch();
            search.Search(new Model(db.Session), db.Session, "bridge");
            Assert.Equal(new[] { "Road|BRIDGE-3|12", "Bridge paint|P-2|11", "Bridge repair|BR-1|11" },
                search.Result.Select(r => r.Name + "|" + r.Code + "|" + r.Rank));
            Assert.Equal("Project title", search.Result[0].EntityTitle);
            // Matches is keyed by the column that matched and holds the matched value.
            Assert.Equal("BRIDGE-3", search.Result[0].Matches["Code"]);

            // @@identity holds the Id of the Other row just inserted, so the Tunnel project now
            // refers to Harbour.
            db.Session.ExecuteNonQuery("INSERT INTO Other (Name) VALUES (N'Harbour'); UPDATE Project SET Client = @@identity WHERE Name = N'Tunnel'");
            search.Search(new Model(db.Session), db.Session, "harbour");
            // The Tunnel project is found through its reference, and the match is keyed by the
            // Client column's Title.
            Assert.Equal("Harbour", search.Result.Single(r => r.Name == "Tunnel").Matches["Регион клиента"]);

            // Task : Item, whose base adds no column; Item with no searchable column; Memo with no display field
            var item = AddEntity(model, "Item");
            item.SearchWeight = 1;
            item.Save();
            var task = ModelBuilder.AddDesignerEntity(model, "Task", item);
            ModelBuilder.AddDisplayColumn(task, "Title", "nvarchar").SearchWeight = 1;
            task.SearchWeight = 1;
            task.Save();
            task.CreateTable();
            var memo = AddEntity(model, "Memo");
            memo.EntityDisplayFieldName = "";
            memo.Columns.Find("Name").SearchWeight = 1;
            memo.SearchWeight = 1;
            memo.Save();
            // @@identity passes the new Item's Id to the Task row, so the Task row extends that
            // Item.
            db.Session.ExecuteNonQuery("INSERT INTO Item (Name) VALUES (N'Ferry base'); INSERT INTO Task (ItemId, Title) VALUES (@@identity, N'Ferry task');" +
                "INSERT INTO Memo (Name) VALUES (N'Ferry memo')");
            search.Search(new Model(db.Session), db.Session, "ferry");
            // Task is expected once, named by its Title. Memo is expected with an empty name
            // because it has no display field, and its match still carries the value.
            Assert.Equal(new[] { "Memo||Ferry memo", "Task|Ferry task|Ferry task" },
                search.Result.Select(r => r.EntityName + "|" + r.Name + "|" + r.Matches.Values.Single()).OrderBy(r => r));
        }

        // ---------------- C18 ----------------

        [Fact]
        public void C18_Calendar_FillTime()
        {
            // The two ranges overlap by two days, and the test expects them to be filled without
            // duplicate rows.
            Calendar.FillTime(db.Session, new DateTime(2024, 2, 27), new DateTime(2024, 3, 1));
            Calendar.FillTime(db.Session, new DateTime(2024, 2, 29), new DateTime(2024, 3, 2));
            var rows = db.Session.ExecuteDataTable("SELECT * FROM Time ORDER BY TimeId").Rows.Cast<DataRow>().ToList();
            // A TimeId is the date as a yyyyMMdd integer; five consecutive days across the end of
            // February give five rows.
            Assert.Equal(new[] { 20240227, 20240228, 20240229, 20240301, 20240302 }, rows.Select(r => (int)r["TimeId"]));
            var leap = rows[2];
            Assert.Equal(new DateTime(2024, 2, 29), TimeId.TimeIdToDate((int)leap["TimeId"]));
            // The leap day row also stores its year, half-year, quarter, month and day as separate
            // columns.
            Assert.Equal(new[] { 2024, 1, 1, 2, 29 }, new[] { "Year", "HalfYear", "Quarter", "Month", "Day" }.Select(c => (int)leap[c]));
        }
    }
}
