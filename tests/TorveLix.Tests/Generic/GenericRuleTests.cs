/*
 * Checks the SQL text the generic providers build, with no database. Small subclasses expose the
 * ORDER BY and paging builders, BuildWhere and SetPrimaryKey are called directly on a MySQL
 * provider, and a recording ISqlDapper captures the statements a SQL Server add sends. Table
 * metadata goes into the static TableColumnContext lists and the current table into
 * GenericTableAsyncLocal before each call. With swaps the static AppSetting configuration for the
 * length of an action, so these tests share process-wide state.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using TorveLix.Core.Configuration;
using TorveLix.Core.Dapper;
using TorveLix.Core.Generic;
using TorveLix.Core.UserManager;
using TorveLix.Entity.DomainModels;
using Xunit;

namespace TorveLix.Tests.Generic
{
    /// <summary>SQL text rules of the generic providers, without a database.</summary>
    public class GenericRuleTests
    {
        private class MySqlProbe : GenericMySqlProvider
        {
            public string OrderBy(PageDataOptions options) => BuildOrderBy(options);
        }

        private class SqlServerProbe : GenericSqlServerProvider
        {
            public string Page(int page, int rows) => BuildPageSql("SELECT * FROM [t]", "[Id]", "ORDER BY [Id] DESC", page, rows);
        }

        /// <summary>
        /// Metadata for table rule_t: Id is the int key, Name a string and Qty an int. Only these
        /// names may appear in the built SQL.
        /// </summary>
        private static readonly List<TableColumnField> Columns = new()
        {
            new TableColumnField { TableName = "rule_t", ColumnName = "Id", ColumnType = "int", IsKey = 1 },
            new TableColumnField { TableName = "rule_t", ColumnName = "Name", ColumnType = "string" },
            new TableColumnField { TableName = "rule_t", ColumnName = "Qty", ColumnType = "int" },
        };

        /// <summary>Runs with these settings, then puts the host's settings back.</summary>
        private static void With(Dictionary<string, string> settings, Action action)
        {
            // AppSetting is static, so the old configuration is kept and put back in finally even
            // when the action throws. When none was set before, the test's settings stay in place.
            var old = AppSetting.Configuration;
            // appsettings.json from the test output folder is the base, and the in-memory entries
            // override its keys.
            AppSetting.Init(new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").AddInMemoryCollection(settings).Build());
            try { action(); }
            finally { if (old != null) AppSetting.Init(old); }
        }

        [Fact]
        public void BuildWhere_operators_and_parameter_names()
        {
            // Two filters yield no SQL: Unknown is not a column, and 'abc' is not an int for Qty.
            // The lower-case 'qty' still matches Qty.
            var filters = new List<SearchParameters>
            {
                new() { Name = "qty", Value = "3", DisplayType = ">=" },
                new() { Name = "Name", Value = "ab", DisplayType = "like" },
                new() { Name = "Qty", Value = "1,x, 2", DisplayType = "in" },
                new() { Name = "Name", DisplayType = "isnull" },
                new() { Name = "Unknown", Value = "1" },
                new() { Name = "Qty", Value = "abc" },
                new() { Name = "Qty", Value = "9", DisplayType = "!=" },
            };
            var wheres = new List<string>();
            var parameters = new DynamicParameters();
            new MySqlProbe().BuildWhere(filters, Columns, wheres, parameters, "`", "`");
            // Parameters are numbered only for values kept. p0 is for >= 3 and p1 for the like. p2
            // and p3 hold 1 and 2, after 'x' is dropped and ' 2' is read as 2. IS NULL needs no
            // parameter, and p4 is for !=, which is written as <>.
            Assert.Equal(new[] { "`Qty` >= @p0", "`Name` LIKE @p1", "`Qty` IN (@p2,@p3)", "`Name` IS NULL", "`Qty` <> @p4" }, wheres);
            Assert.Equal("%ab%", parameters.Get<string>("p1"));
            // Values for the int column are bound as ints, not strings.
            Assert.Equal(new object[] { 3, 1, 2, 9 }, new[] { "p0", "p2", "p3", "p4" }.Select(p => (object)parameters.Get<int>(p)));
        }

        /// <summary>
        /// An unknown sort column falls back to the key Id with the given order. JSON sort keeps
        /// each column's own direction and drops unknown names. A comma list takes one direction
        /// for all, with an unknown order giving DESC, keeps the caller's spelling 'qty' and drops
        /// Evil. No sort gives the key descending.
        /// </summary>
        [Theory]
        [InlineData("Qty", "asc", "ORDER BY `Qty` ASC")]
        [InlineData("Qty; DROP TABLE x", "asc", "ORDER BY `Id` ASC")]
        [InlineData("{\"Name\":\"asc\",\"Evil\":\"desc\"}", null, "ORDER BY `Name` ASC")]
        [InlineData("Name,Evil,qty", "bogus", "ORDER BY `Name` DESC, `qty` DESC")]
        [InlineData(null, null, "ORDER BY `Id` DESC")]
        public void BuildOrderBy_keeps_to_the_table_columns(string sort, string order, string expected)
        {
            // TableColumnContext.Data is static and shared, so rule_t is added only once. The
            // provider reads the current table from GenericTableAsyncLocal, which is set after
            // Clear.
            if (!TableColumnContext.Data.Any(x => x.TableName == "rule_t")) TableColumnContext.Data.AddRange(Columns);
            GenericTableAsyncLocal.Clear();
            GenericTableAsyncLocal.CurrentTableName = "rule_t";
            Assert.Equal(expected, new MySqlProbe().OrderBy(new PageDataOptions { Sort = sort, Order = order }));
        }

        [Theory]
        [InlineData(false, "OFFSET 40 ROWS FETCH NEXT 20 ROWS ONLY")]
        [InlineData(true, "WHERE X.RowNum BETWEEN 41 AND 60")]
        public void SqlServer_paging_in_both_modes(bool sqlserver2008, string expected)
        {
            // Page 3 with 20 rows per page skips (3 − 1) × 20 = 40 rows, which is rows 41 to 60 in
            // the ROW_NUMBER form used when UseSqlserver2008 is true.
            With(new() { ["UseSqlserver2008"] = sqlserver2008.ToString() }, () =>
            {
                string sql = new SqlServerProbe().Page(3, 20);
                Assert.Contains(expected, sql);
                Assert.Equal(sqlserver2008, sql.Contains("ROW_NUMBER() OVER (ORDER BY [Id] DESC)"));
            });
        }

        /// <summary>Records the SQL; scalars answer 5, queries one row per VALUES tuple.</summary>
        private class RecordingDapper : ISqlDapper
        {
            /// <summary>
            /// Keeps every statement in the order sent, so Sql[0] is the main insert and Sql[1] the
            /// detail insert.
            /// </summary>
            public List<string> Sql { get; } = new();
            public Task<List<dynamic>> QueryDynamicListAsync(string sql, object param)
            {
                Sql.Add(sql);
                // The row count is the number of pieces after splitting on '),(', which equals the
                // VALUES tuples. For example, '(@Order_Id_0),(@Order_Id_1)' gives two rows, with
                // Line_Id 6 and 7.
                return Task.FromResult(Enumerable.Range(6, sql.Split("),(").Length).Select(i => (dynamic)new Dictionary<string, object> { ["Line_Id"] = i }).ToList());
            }
            /// <summary>
            /// Returns 5 as the new main key for the SELECT SCOPE_IDENTITY() batch.
            /// </summary>
            public Task<object> ExecuteScalarAsync(string sql, object param) { Sql.Add(sql); return Task.FromResult<object>(5); }
            public Task<int> ExcuteNonQueryAsync(string sql, object param) { Sql.Add(sql); return Task.FromResult(1); }
            /// <summary>
            /// The synchronous members return defaults and record nothing, so only the asynchronous
            /// calls show up in Sql.
            /// </summary>
            public T QueryFirst<T>(string sql, object param) => default;
            public List<T> QueryList<T>(string sql, object param = null) => new();
            public object ExecuteScalar(string sql, object param = null) => null;
            public dynamic QueryDynamicFirst(string sql, object param = null) => null;
            public int ExcuteNonQuery(string sql, object param = null) => 0;
            public void BeginTrans() { }
            public void Commit() { }
            public void Rollback() { }
        }

        [Fact]
        public void SqlServer_add_puts_SCOPE_IDENTITY_after_the_insert_and_OUTPUT_before_VALUES()
        {
            // The guard is needed because the static metadata lists persist between tests.
            // ms_order names ms_line as its detail, ms_line links back by Order_Id, and both sit
            // on server MsDb.
            if (!TableColumnContext.TableInfo.Any(x => x.TableName == "ms_order"))
            {
                TableColumnContext.TableInfo.AddRange(new[] { new TableInfo { TableName = "ms_order", DBServer = "MsDb", DetailName = "ms_line" }, new TableInfo { TableName = "ms_line", DBServer = "MsDb", MainKeyField = "Order_Id" } });
                TableColumnContext.Data.AddRange(new[]
                {
                    new TableColumnField { TableName = "ms_order", ColumnName = "Order_Id", ColumnType = "int", IsKey = 1, ReferenceField = 0 },
                    new TableColumnField { TableName = "ms_order", ColumnName = "Name", ColumnType = "string", ReferenceField = 0 },
                    new TableColumnField { TableName = "ms_line", ColumnName = "Line_Id", ColumnType = "int", IsKey = 1, ReferenceField = 0 },
                    new TableColumnField { TableName = "ms_line", ColumnName = "Order_Id", ColumnType = "int", ReferenceField = 0 },
                });
            }
            var dapper = new RecordingDapper();
            var provider = new GenericSqlServerProvider();
            // Puts the recorder into the non-public instance property _dapper on
            // GenericBaseService by reflection, so the provider's statements are captured.
            typeof(GenericBaseService).GetProperty("_dapper", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(provider, dapper);
            GenericTableAsyncLocal.Clear();
            GenericTableAsyncLocal.CurrentTableName = "ms_order";
            // no system database here: the add log fails quietly
            With(new() { ["DbContexts:MsDb:DbType"] = "MsSql", ["DbContexts:SysDbContext:DbType"] = "" }, () =>
            {
                // The two empty detail rows still get Order_Id from the main key, which yields
                // @Order_Id_0 and @Order_Id_1.
                var result = provider.AddAsync(new SaveModel { MainData = new() { ["Name"] = "n" }, DetailData = new() { new(), new() } }).GetAwaiter().GetResult();
                Assert.True(result.Status, result.Message);
            });
            // SCOPE_IDENTITY follows the insert in the same batch. On the detail insert, the
            // OUTPUT clause sits before VALUES as SQL Server syntax requires, so the new Line_Id
            // values come back as rows.
            Assert.Equal("INSERT INTO [ms_order] ([Name]) VALUES (@Name) ;SELECT SCOPE_IDENTITY();", dapper.Sql[0]);
            Assert.Equal("INSERT INTO [ms_line] ([Order_Id])  OUTPUT INSERTED.[Line_Id] VALUES (@Order_Id_0),(@Order_Id_1);", dapper.Sql[1]);
        }

        /// <summary>
        /// A long key without UseSnow is left as given, here absent. With UseSnow, it is replaced
        /// by a positive long even when '5' is given. A guid key gets a Guid even over 'x', a
        /// missing string key gets GUID text, and a given string key is kept.
        /// </summary>
        [Theory]
        [InlineData("long", false, null, "")]
        [InlineData("long", true, "5", "snow")]
        [InlineData("guid", false, "x", "guid")]
        [InlineData("string", false, null, "guidtext")]
        [InlineData("string", false, "MINE", "MINE")]
        public void SetPrimaryKey_by_key_type(string type, bool useSnow, string given, string expected)
        {
            With(new() { ["UseSnow"] = useSnow.ToString() }, () =>
            {
                var key = new TableColumnField { ColumnName = "Id", ColumnType = type };
                // 500 rows let the UseSnow case check that the ids are all distinct; a null given
                // leaves each dictionary empty.
                var rows = Enumerable.Range(0, 500).Select(_ => given == null ? new Dictionary<string, object>() : new Dictionary<string, object> { ["Id"] = given }).ToList();
                rows.ForEach(row => new MySqlProbe().SetPrimaryKey(row, key));
                // GetValueOrDefault yields null for a row with no Id, which equals the null given
                // in the first case.
                var ids = rows.Select(r => r.GetValueOrDefault("Id")).ToList();
                switch (expected)
                {
                    case "snow": Assert.All(ids, id => Assert.True((long)id > 0)); Assert.Equal(500, ids.Distinct().Count()); break;
                    case "guid": Assert.All(ids, id => Assert.IsType<Guid>(id)); break;
                    case "guidtext": Assert.All(ids, id => Assert.True(Guid.TryParse((string)id, out _))); break;
                    case "": Assert.All(ids, id => Assert.Equal(given, id)); break;
                    default: Assert.All(ids, id => Assert.Equal(expected, id)); break;
                }
            });
        }
    }
}
