/*
 * Tests extension fields, meaning columns set in Sys_TableColumn with IsExtendField 1 whose values
 * live in Sys_TableExtendData; every test runs once for the MySql host and once for the PgSql
 * host. Each test goes through Run, which opens a request scope, resets the column settings and
 * stored values of the three test tables and reloads TableColumnContext. The test then drives the
 * save, search, merge, import, export, pivot and delete extensions. Save and FindBy rebuild the
 * typed service's steps by hand, and Stored reads back what was written. One test renders the
 * dictionary view component over HTTP instead.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TorveLix.Core.BaseProvider;
using TorveLix.Core.BaseProvider.DictionaryComponent;
using TorveLix.Core.BaseProvider.ExtendField;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.UserManager;
using TorveLix.Core.Utilities;
using TorveLix.Entity.DomainModels;
using TorveLix.Entity.SystemModels;
using Xunit;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace TorveLix.Tests.ExtendField
{
    /// <summary>
    /// Keys are set by the tests, since DatabaseGenerated(None) stops the database from assigning
    /// them. Only ExtendOrder rows are ever stored; the other two types serve as main and detail
    /// tables for extension values.
    /// </summary>
    public class ExtendOrder : BaseEntity { [Key, DatabaseGenerated(DatabaseGeneratedOption.None)] public int OrderId { get; set; } public string OrderNo { get; set; } }
    public class ExtendOrderItem : BaseEntity { [Key, DatabaseGenerated(DatabaseGeneratedOption.None)] public int ItemId { get; set; } }
    public class ExtendBill : BaseEntity { [Key, DatabaseGenerated(DatabaseGeneratedOption.None)] public int BillId { get; set; } }
    /// <summary>
    /// A ServiceBase with nothing overridden, so the tests reach the base service behaviour without
    /// a table-specific subclass.
    /// </summary>
    public class TestService<T> : ServiceBase<T, IRepository<T>> where T : BaseEntity { }

    /// <summary>
    /// Renders the Dictionary view component for the comma-separated ids, so the dictionary test
    /// can fetch its HTML over HTTP.
    /// </summary>
    public class DictionaryTestController : Controller
    {
        [HttpGet("test/dictionary")]
        public IActionResult Get(string ids) => ViewComponent("Dictionary", new { dropDownIds = ids });
    }

    public class ExtendFieldTests
    {
        /// <summary>
        /// The tables whose column settings and extension values each run clears, so one test never
        /// sees another's data.
        /// </summary>
        static readonly string[] Tables = { nameof(ExtendOrder), nameof(ExtendOrderItem), nameof(ExtendBill) };
        /// <summary>
        /// Expression-bodied, so each read builds a new instance; a test can add O1 to the context
        /// and still pass O1 elsewhere without sharing a tracked object.
        /// </summary>
        static ExtendOrder O1 => new() { OrderId = 1, OrderNo = "A" };
        static ExtendOrder O2 => new() { OrderId = 2, OrderNo = "B" };
        static ExtendOrder O3 => new() { OrderId = 3, OrderNo = "C" };

        /// <summary>Runs inside a request of the host, with the extension columns configured and no stored values.</summary>
        static void Run(string db, Action<SysDbContext> action)
        {
            TestHost.For(db).InScope(sp =>
            {
                // Code that resolves services from the current request finds this scope, and the
                // context is cleared in finally so the next test starts without it.
                var accessor = sp.GetRequiredService<IHttpContextAccessor>();
                accessor.HttpContext = new DefaultHttpContext { RequestServices = sp };
                try
                {
                    var ctx = sp.GetRequiredService<SysDbContext>();
                    // Clears the settings and values of the three test tables, plus ExtendOrder
                    // rows, because some tests insert O1 to O3.
                    ctx.Set<Sys_TableColumn>().Where(x => Tables.Contains(x.TableName)).ExecuteDelete();
                    ctx.Set<Sys_TableExtendData>().Where(x => Tables.Contains(x.TableName)).ExecuteDelete();
                    ctx.Set<ExtendOrder>().ExecuteDelete();
                    // Seven settings on ExtendOrder and two on ExtendOrderItem. Color is capped at
                    // 5 characters, Code and Lot are unique, Batch is required, and four number
                    // types let each range filter be checked.
                    ctx.AddRange(Col("Color", "string", maxlength: 5), Col("Code", "string", unique: 1), Col("Due", "datetime"),
                        Col("Weight", "double"), Col("Nbigint", "bigint"), Col("Ntinyint", "tinyint"), Col("Nsmallint", "smallint"),
                        Col("Batch", "string", isNull: 0, table: nameof(ExtendOrderItem)), Col("Lot", "string", unique: 1, table: nameof(ExtendOrderItem)));
                    ctx.SaveChanges();
                    // TableColumnContext is reloaded after the save so it reflects the settings
                    // just written.
                    TableColumnContext.Reload(ctx);
                    action(ctx);
                    return 0;
                }
                finally { accessor.HttpContext = null; }
            });
        }

        /// <summary>
        /// Builds one extension column setting. maxlength 0 sets no cap, isNull 1 allows empty
        /// values, and ColumnCnName is the name plus 名, which is why messages read [Color名].
        /// </summary>
        static Sys_TableColumn Col(string name, string type, int maxlength = 0, int unique = 0, int isNull = 1, string table = nameof(ExtendOrder)) =>
            new() { TableName = table, ColumnName = name, ColumnCnName = name + "名", ColumnType = type, Maxlength = maxlength, IsUnique = unique, IsNull = isNull, IsExtendField = 1 };

        static SearchParameters P(string name, string value, string display) => new() { Name = name, Value = value, DisplayType = display };

        /// <summary>The typed service's save: prepare, map the detail rows (keyed as saved), validate, then persist.</summary>
        static WebResponseContent Save<T>(T entity, Row main, bool isAdd, params (Row Row, int Key)[] details) where T : BaseEntity
        {
            // Built fresh per call, so nothing from one save carries into the next.
            var mte = new ApplicationServiceBaseMultipleTableEntity();
            var saveModel = new SaveModel { MainData = main };
            saveModel.PrepareForSave(typeof(T), mte);
            // Detail rows always go under ExtendOrderItem, also when T is ExtendBill.
            var data = mte.Data[typeof(ExtendOrderItem)] = new EntityData();
            foreach (var (row, key) in details)
            {
                // Each detail row is prepared, then bound to an entity carrying the key it is
                // saved under, so a row sent with key 0 stores its values under that key, e.g. 11.
                typeof(ExtendOrderItem).PrepareDetailRow(data, row, isAdd);
                data.BindLastExtendRowDetailEntity(new ExtendOrderItem { ItemId = key });
            }
            // The result and its message come from ValidateForSave alone, and SaveExtendFields
            // runs only when it passes, so a failed save stores nothing.
            var result = saveModel.ValidateForSave(typeof(T), mte, isAdd);
            if (result.Status) new TestService<T>().SaveExtendFields(entity, mte);
            return result;
        }

        /// <summary>
        /// Keys read as key.field, e.g. 1.Color. ToDictionary throws on a repeated key, so each
        /// read also checks that a record holds one row per field.
        /// </summary>
        static Dictionary<string, string> Stored(SysDbContext ctx, string table) => ctx.Set<Sys_TableExtendData>().AsNoTracking()
            .Where(x => x.TableName == table).ToList().ToDictionary(x => x.TableKeyValue + "." + x.Field, x => x.ValueText);

        /// <summary>The typed service's list search: the extension filters applied, then the query's own filters; the keys found.</summary>
        static List<int> FindBy(SysDbContext ctx, PageDataOptions options)
        {
            var service = new TestService<ExtendOrder>();
            // ApplyExtendFieldSearch leaves the extension filters in the service's
            // QueryRelativeExpression; when it stays null the plain query is used.
            // ConvertQueryFilter then adds the remaining filters, and the ids come back ascending.
            typeof(ExtendOrder).ApplyExtendFieldSearch(service, options);
            IQueryable<ExtendOrder> query = ctx.Set<ExtendOrder>();
            return options.ConvertQueryFilter(service.QueryRelativeExpression?.Invoke(query) ?? query).Select(x => x.OrderId).OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Stores Color and Weight for orders 1 and 2 and nothing for order 3, then checks
        /// equality, substring like, numeric ranges and a combination with an OrderNo filter.
        /// </summary>
        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public void Search_filters_a_list_by_extension_values(string db) => Run(db, ctx =>
        {
            ctx.AddRange(O1, O2, O3);
            ctx.SaveChanges();
            Save(O1, new Row { ["Color"] = "red", ["Weight"] = 2.5 }, true);
            Save(O2, new Row { ["Color"] = "blue", ["Weight"] = 7 }, true);
            List<int> Find(params SearchParameters[] filters) => FindBy(ctx, new PageDataOptions { Filter = filters.ToList() });
            Assert.Equal(new[] { 1 }, Find(P("Color", "red", "=")));
            // The same filter sent as a JSON string in Wheres, instead of the Filter list, gives
            // the same result.
            Assert.Equal(new[] { 1 }, FindBy(ctx, new PageDataOptions { Wheres = "[{\"name\":\"Color\",\"value\":\"red\",\"displayType\":\"=\"}]" }));
            // like matches a substring, so lu is found in blue, and the OrderNo filter on the
            // entity column must hold as well.
            Assert.Equal(new[] { 2 }, Find(P("Color", "lu", "like"), P("OrderNo", "B", "=")));
            Assert.Empty(Find(P("Color", "lu", "like"), P("OrderNo", "A", "=")));
            // Weight compares as a number: 7 passes >= 5 and 2.5 passes <= 5, while order 3, which
            // has no Weight, passes neither.
            Assert.Equal(new[] { 2 }, Find(P("Weight", "5", ">=")));
            Assert.Equal(new[] { 1 }, Find(P("Weight", "5", "<=")));
            Assert.Empty(Find(P("Color", "green", "=")));
            // a filter that is skipped keeps the records without extension values
            Assert.Equal(new[] { 1, 2, 3, 1, 2, 3 }, Find(P("Color", "", "like")).Concat(Find(P("Weight", "heavy", ">="))));
        });

        /// <summary>
        /// Orders 1 and 3 are red and orders 2 and 3 have Weight of at least 5, so only order 3
        /// passes both filters, which are joined by AND.
        /// </summary>
        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public void Search_on_two_extension_fields_finds_the_records_matching_both(string db) => Run(db, ctx =>
        {
            ctx.AddRange(O1, O2, O3);
            ctx.SaveChanges();
            Save(O1, new Row { ["Color"] = "red", ["Weight"] = 2.5 }, true);
            Save(O2, new Row { ["Color"] = "blue", ["Weight"] = 7 }, true);
            Save(O3, new Row { ["Color"] = "red", ["Weight"] = 12 }, true);
            Assert.Equal(new[] { 3 }, FindBy(ctx, new PageDataOptions { Filter = new List<SearchParameters> { P("Color", "red", "="), P("Weight", "5", ">=") } }));
        });

        /// <summary>
        /// No orders are stored here; merging needs only their keys.
        /// </summary>
        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public void Merge_puts_extension_values_into_a_page(string db) => Run(db, ctx =>
        {
            Save(O1, new Row { ["Color"] = "red" }, true);
            Save(O2, new Row { ["Due"] = "2026-01-02" }, true);
            // extendFieldJson maps key text to field and value. A datetime comes back as
            // yyyy-MM-dd HH:mm:ss, so 2026-01-02 reads 2026-01-02 00:00:00, and order 3, which has
            // no values, gets no entry.
            var grid = new PageGridData<ExtendOrder> { rows = new List<ExtendOrder> { O1, O2, O3 } }.MergeExtendFields();
            Assert.Equal("red", grid.extendFieldJson["1"]["Color"]);
            Assert.Equal("2026-01-02 00:00:00", grid.extendFieldJson["2"]["Due"]);
            Assert.False(grid.extendFieldJson.ContainsKey("3"));
            // LoadExtendFields on a plain list builds the same key-to-field map.
            Assert.Equal("red", new List<ExtendOrder> { O1 }.LoadExtendFields()["1"]["Color"]);
        });

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public void Save_validates_then_persists_main_and_detail_values(string db) => Run(db, ctx =>
        {
            // purple has 6 characters, one more than Color's cap of 5.
            Assert.Equal("[Color名]长度不能超过5", Save(O1, new Row { ["Color"] = "purple" }, true).Message);
            // Detail rows are validated too: this row has Lot but lacks the required Batch.
            Assert.Equal("[Batch名]不能为空", Save(O1, new Row { ["Color"] = "red" }, true, (new Row { ["ItemId"] = 0, ["Lot"] = "L" }, 11)).Message);
            var main = new Row { ["OrderId"] = 1, ["Color"] = "red", ["Code"] = "C1" };
            Assert.True(Save(O1, main, true, (new Row { ["ItemId"] = 0, ["Batch"] = "b1" }, 11)).Status);
            // After the successful save, Color and Code are gone from the main row, leaving only
            // the entity column OrderId.
            Assert.Equal(new[] { "OrderId" }, main.Keys);
            // Uniqueness is checked against the stored values of other records, and order 1
            // already holds C1.
            Assert.Equal("[Code名]值已存在", Save(O2, new Row { ["Code"] = "C1" }, true).Message);
            // Two rows in one save with the same Lot clash even though no L1 is stored yet.
            Assert.Equal("[Lot名]值已存在", Save(O2, new Row(), true, (new Row { ["Batch"] = "b", ["Lot"] = "L1" }, 21), (new Row { ["Batch"] = "b", ["Lot"] = "L1" }, 22)).Message);
            // An update may keep the record's own C1 without a clash, and detail 11 gets b2 in
            // place of b1.
            Assert.True(Save(O1, new Row { ["OrderId"] = 1, ["Color"] = "blue", ["Code"] = "C1", ["Due"] = "2026-03-04" }, false,
                (new Row { ["ItemId"] = 11, ["Batch"] = "b2" }, 11)).Status);
            // An empty Code removes the stored value, while Color and Due, which are absent from
            // this row, stay as they were.
            Assert.True(Save(O1, new Row { ["OrderId"] = 1, ["Code"] = "" }, false).Status);
            Assert.Equal(new Dictionary<string, string> { ["1.Color"] = "blue", ["1.Due"] = "2026-03-04" }, Stored(ctx, nameof(ExtendOrder)));
            Assert.Equal(new Dictionary<string, string> { ["11.Batch"] = "b2" }, Stored(ctx, nameof(ExtendOrderItem)));
            // The detail value links to its main record through TextData, as table name and key.
            Assert.Equal("ExtendOrder:1", ctx.Set<Sys_TableExtendData>().Single(x => x.TableName == nameof(ExtendOrderItem)).TextData);
        });

        /// <summary>
        /// Orders 1 and 2 get Color and Batch values on details 11, 12 and 13. Deleting by detail
        /// key, sync and async, leaves detail 11, and deleting by main key also removes the detail
        /// values of that order.
        /// </summary>
        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public void Delete_by_main_and_detail_keys(string db) => Run(db, ctx =>
            {
                Save(O1, new Row { ["Color"] = "red" }, true, (new Row { ["Batch"] = "b" }, 11));
                Save(O2, new Row { ["Color"] = "red" }, true, (new Row { ["Batch"] = "b" }, 12), (new Row { ["Batch"] = "b" }, 13));
                TableExtendFieldDb.DeleteByDetailKeys(nameof(ExtendOrderItem), new[] { "12" }, null);
                TableExtendFieldDb.DeleteByDetailKeysAsync(nameof(ExtendOrderItem), new[] { "13" }, null).GetAwaiter().GetResult();
                Assert.Equal(new[] { "11.Batch" }, Stored(ctx, nameof(ExtendOrderItem)).Keys);
                typeof(ExtendOrder).DeleteByMainKeys(new[] { "1" });
                Assert.Empty(Stored(ctx, nameof(ExtendOrderItem)));
                Assert.Equal(new[] { "2.Color" }, Stored(ctx, nameof(ExtendOrder)).Keys);
                typeof(ExtendOrder).DeleteByMainKeysAsync(new[] { "2" }).GetAwaiter().GetResult();
                Assert.Empty(Stored(ctx, nameof(ExtendOrder)));
        });

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public void Import_persists_and_merges_extension_columns(string db) => Run(db, ctx =>
        {
            var entities = new List<ExtendOrder> { O1, O2 };
            var rows = new List<Row> { new() { ["Color"] = "red" }, new() { ["Code"] = "C9" } };
            // Rows pair with entities by index: row 0 with order 1, row 1 with order 2.
            Assert.True(typeof(ExtendOrder).PersistImportExtendFields(entities, rows).Status);
            Assert.Equal(new Dictionary<string, string> { ["1.Color"] = "red", ["2.Code"] = "C9" }, Stored(ctx, nameof(ExtendOrder)));
            // C9, stored for order 2 by the first import, rejects the same code for order 3.
            Assert.Equal("[Code名]值已存在", typeof(ExtendOrder).PersistImportExtendFields(new List<ExtendOrder> { O3 }, new List<Row> { new() { ["Code"] = "C9" } }).Message);
            var merged = (List<Row>)typeof(ExtendOrder).MergeImportRows(entities, rows);
            // The merged rows carry both the entity columns, such as OrderNo, and the extension
            // values.
            Assert.Equal(new object[] { "A", "red", "B", "C9" }, new[] { merged[0]["OrderNo"], merged[0]["Color"], merged[1]["OrderNo"], merged[1]["Code"] });
            // C8 is not stored yet, but two rows of one import holding it still clash.
            Assert.Equal("[Code名]值已存在", typeof(ExtendOrder).PersistImportExtendFields(new List<ExtendOrder> { O2, O3 }, new List<Row> { new() { ["Code"] = "C8" }, new() { ["Code"] = "C8" } }).Message);
        });

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public void Export_reads_extension_values_through_the_map(string db) => Run(db, ctx =>
        {
            Save(O1, new Row { ["Color"] = "red" }, true);
            // UseExportExtendFieldMap keeps the loaded map as shared state that
            // GetEntityFieldValue reads until ClearExportExtendFieldMap removes it.
            typeof(ExtendOrder).LoadExtendFields(new List<ExtendOrder> { O1, O2 }).UseExportExtendFieldMap();
            Assert.Equal("red", ExtendFieldSearchExtensions.GetEntityFieldValue(O1, "Color"));
            // Entity properties are found regardless of case, so orderno reads OrderNo.
            Assert.Equal("A", ExtendFieldSearchExtensions.GetEntityFieldValue(O1, "orderno"));
            Assert.Null(ExtendFieldSearchExtensions.GetEntityFieldValue(O2, "Color"));
            ExtendFieldSearchExtensions.ClearExportExtendFieldMap();
            Assert.Null(ExtendFieldSearchExtensions.GetEntityFieldValue(O1, "Color"));
        });

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public void Pivot_page_filters_and_pages(string db) => Run(db, ctx =>
        {
            Save(O1, new Row { ["Color"] = "red", ["Weight"] = 2.5 }, true);
            Save(O2, new Row { ["Color"] = "blue", ["Weight"] = 7 }, true);
            Save(O3, new Row { ["Color"] = "red", ["Weight"] = 9 }, true);
            var red = new PageDataOptions { Filter = new List<SearchParameters> { P("Color", "red", "=") } };
            // Red matches orders 1 and 3, so Total is 2, and page 2 with one row per page holds
            // the second match, order 3; the last argument comes back as tableCnName.
            var page = ExtendFieldDataQueryExtensions.GetPivotPage(nameof(ExtendOrder), 2, 1, red, "订单");
            Assert.Equal(2, page.Total);
            Assert.Equal(new object[] { "3", "red", "订单" }, new[] { page.Rows.Single()["tableKeyValue"], page.Rows[0]["Color"], page.Rows[0]["tableCnName"] });
            // Column titles come from ColumnCnName.
            Assert.Contains(page.Columns, x => x.Field == "Weight" && x.Title == "Weight名");
            Assert.NotNull(page.Rows[0]["CreateDate"]);
            red.Filter.Add(P("Weight", "5", "<="));
            // Adding Weight <= 5 leaves only order 1, which is red with 2.5.
            Assert.Equal("1", ExtendFieldDataQueryExtensions.GetPivotPage(nameof(ExtendOrder), 1, 10, red).Rows.Single()["tableKeyValue"]);
            // a field saved later does not change when the record was created
            ctx.Set<Sys_TableExtendData>().Where(x => x.Field == "Color").ExecuteUpdate(x => x.SetProperty(p => p.CreateDate, new DateTime(2020, 1, 2)));
            // Only the Color rows were back-dated, so the row shows their date rather than the
            // Weight row's.
            Assert.StartsWith("2020-01-02", ExtendFieldDataQueryExtensions.GetPivotPage(nameof(ExtendOrder), 1, 10, red).Rows.Single()["CreateDate"].ToString());
        });

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task Dictionary_view_component_renders_lists_in_input_order(string db)
        {
            // The dictionary rows are prepared in one scope and then read through an HTTP request.
            TestHost.For(db).InScope(sp =>
            {
                var ctx = sp.GetRequiredService<SysDbContext>();
                ctx.Set<DictionaryList>().Where(x => x.DicNo == "tA" || x.DicNo == "tB").ExecuteDelete();
                ctx.AddRange(new DictionaryList { DicNo = "tA", DicName = "A2", DicValue = "a2", OrderNo = 2 }, new DictionaryList { DicNo = "tA", DicName = "A1", DicValue = "a1", OrderNo = 1 });
                ctx.SaveChanges();
                // The reload happens before tA is renamed and tB is added, so the page shows
                // whether it serves the loaded copy or the current rows.
                DictionaryListService.Reload(ctx);
                ctx.Set<DictionaryList>().Where(x => x.DicNo == "tA").ExecuteUpdate(x => x.SetProperty(p => p.DicName, "changed"));
                ctx.Add(new DictionaryList { DicNo = "tB", DicName = "B1", DicValue = "b1", OrderNo = 1 });
                return ctx.SaveChanges();
            });
            string html = await TestHost.For(db).CreateClient().GetStringAsync("/test/dictionary?ids=tB,tA");
            // A match of exactly <select> has 8 characters and becomes |, and each option becomes
            // value=name.
            var options = System.Text.RegularExpressions.Regex.Matches(html, "<select>|<option value=\"(\\w+)\">(\\w+)</option>").Select(m => m.Value.Length > 8 ? m.Groups[1].Value + "=" + m.Groups[2].Value : "|");
            // tB comes first, as in the ids. tA's options follow OrderNo 1 then 2, although they
            // were inserted the other way round, and still show A1 and A2, not changed. tB, added
            // after the reload, is still listed.
            Assert.Equal("|,b1=B1,|,a1=A1,a2=A2", string.Join(",", options));
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public void Number_fields_of_every_number_type_filter_by_range(string db) => Run(db, ctx =>
        {
            string[] fields = { "Weight", "Nbigint", "Ntinyint", "Nsmallint" };
            // All four number fields get the text 5 for order 1.
            Save(O1, fields.ToDictionary(x => x, x => (object)"5"), true);
            foreach (string field in fields)
            {
                // 5 >= 4 finds one record and 5 <= 4 finds none, for each of the double, bigint,
                // tinyint and smallint fields.
                var options = new PageDataOptions { Filter = new List<SearchParameters> { P(field, "4", ">=") } };
                Assert.Equal(1, ExtendFieldDataQueryExtensions.GetPivotPage(nameof(ExtendOrder), 1, 10, options).Total);
                options.Filter[0].DisplayType = "<=";
                Assert.Equal(0, ExtendFieldDataQueryExtensions.GetPivotPage(nameof(ExtendOrder), 1, 10, options).Total);
            }
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // Under de-DE the comma is the decimal separator, so 7,5 parses as 7.5; the old
            // culture is restored in finally so other tests keep theirs.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try { Save(O2, new Row { ["Weight"] = "7,5" }, true); }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
            Assert.Equal(7.5m, ctx.Set<Sys_TableExtendData>().Single(x => x.TableKeyValue == "2").ValueNumber);
        });

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public void New_detail_rows_sent_with_key_0_take_their_saved_keys(string db) => Run(db, ctx =>
        {
            // Both an int 0 key and a string "0" key count as new rows and take the keys bound
            // after them, 11 and 12.
            Save(O1, new Row(), true, (new Row { ["ItemId"] = 0, ["Batch"] = "b1" }, 11), (new Row { ["ItemId"] = "0", ["Batch"] = "b2" }, 12));
            Assert.Equal(new Dictionary<string, string> { ["11.Batch"] = "b1", ["12.Batch"] = "b2" }, Stored(ctx, nameof(ExtendOrderItem)));
            // a row without extension values does not take over the row before it
            Save(O2, new Row(), true, (new Row { ["ItemId"] = 0, ["Batch"] = "b3" }, 13), (new Row { ["ItemId"] = 0 }, 14));
            Assert.Equal("b3", Stored(ctx, nameof(ExtendOrderItem))["13.Batch"]);
        });

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public void Delete_by_main_key_keeps_details_of_other_tables(string db) => Run(db, ctx =>
        {
            // Bill 1 and order 1 share the key text 1, and both own detail rows in
            // ExtendOrderItem, so deleting order 1 must remove only detail 11.
            Save(new ExtendBill { BillId = 1 }, new Row(), true, (new Row { ["Batch"] = "bill" }, 21));
            Save(O1, new Row { ["Color"] = "red" }, true, (new Row { ["Batch"] = "order" }, 11));
            typeof(ExtendOrder).DeleteByMainKeys(new[] { "1" });
            Assert.Equal(new Dictionary<string, string> { ["21.Batch"] = "bill" }, Stored(ctx, nameof(ExtendOrderItem)));
        });
    }
}
