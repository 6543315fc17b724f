/*
 * Prepares each generic API test. Start gets a test host for one database with IsDel as the logic
 * delete field and drops and recreates the gen_* tables. It then replaces their Sys_TableInfo,
 * Sys_TableColumn, code-rule, row-rule and dictionary rows, reloads the in-memory copies of that
 * configuration, and logs in a super admin and a role-2 user. Exec and List run backquoted MySQL
 * text on either database through Sql, while Post, Json and AddOrder wrap the HTTP calls the tests
 * repeat.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using TorveLix.Core.BaseProvider.DictionaryComponent;
using TorveLix.Core.Configuration;
using TorveLix.Core.Dapper;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.ManageUser;
using TorveLix.Core.Models;
using TorveLix.Core.UserManager;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Tests.Generic
{
    /// <summary>A host per database with LogicDelField=IsDel; each Start recreates the gen_* tables and their Sys_* configuration.</summary>
    public class GenericSetup
    {
        /// <summary>
        /// UserId's user gets role 2, the role the gen_order row rule is written for.
        /// </summary>
        public const int AdminId = 9001, UserId = 9002;
        public TestHost Host { get; private set; }
        public HttpClient Admin { get; private set; }
        public HttpClient User { get; private set; }

        /// <summary>
        /// Written in MySQL syntax; Sql rewrites quotes and types for PostgreSQL, so for example
        /// `Id` char(36) becomes "Id" uuid.
        /// </summary>
        private const string Ddl = @"DROP TABLE IF EXISTS `gen_orderline`; DROP TABLE IF EXISTS `gen_order`; DROP TABLE IF EXISTS `gen_guid`; DROP TABLE IF EXISTS `gen_str`;
CREATE TABLE `gen_order` (`Order_Id` int AUTO_INCREMENT PRIMARY KEY, `OrderNo` varchar(50), `Name` varchar(20) NOT NULL, `Qty` int, `Status` varchar(10), `Photo` varchar(100), `AuditStatus` int, `IsDel` int,
 `CreateID` int, `Creator` varchar(50), `CreateDate` datetime, `ModifyID` int, `Modifier` varchar(50), `ModifyDate` datetime);
CREATE TABLE `gen_orderline` (`Line_Id` int AUTO_INCREMENT PRIMARY KEY, `Order_Id` int, `Product` varchar(50), `Amount` decimal(10,2), `Shipped` datetime);
CREATE TABLE `gen_guid` (`Id` char(36) PRIMARY KEY, `Title` varchar(50));
CREATE TABLE `gen_str` (`Code` varchar(36) PRIMARY KEY, `Title` varchar(50), `Ref` bigint);";

        public static GenericSetup Start(string db)
        {
            var host = TestHost.For(db, new() { ["LogicDelField"] = "IsDel" });
            var setup = new GenericSetup { Host = host };
            setup.Exec(Ddl);
            host.InScope(sp =>
            {
                var ctx = sp.GetRequiredService<SysDbContext>();
                // The earlier gen_* configuration on this database is removed and saved first, so
                // the rows added below are not duplicated.
                ctx.RemoveRange(ctx.Set<Sys_TableInfo>().Where(x => x.TableName.StartsWith("gen_")));
                ctx.RemoveRange(ctx.Set<Sys_TableColumn>().Where(x => x.TableName.StartsWith("gen_")));
                ctx.RemoveRange(ctx.Set<Sys_CodeRule>().Where(x => x.TableName.StartsWith("gen_")));
                ctx.RemoveRange(ctx.Set<Sys_RoleTableRule>().Where(x => x.TableName.StartsWith("gen_")));
                ctx.RemoveRange(ctx.Set<DictionaryList>().Where(x => x.DicNo == "gen_status"));
                ctx.SaveChanges();
                // gen_order names gen_orderline as its detail, and the detail finds its master
                // through MainKeyField Order_Id.
                ctx.AddRange(new Sys_TableInfo { TableName = "gen_order", ColumnCNName = "订单", DetailName = "gen_orderline" },
                    new Sys_TableInfo { TableName = "gen_orderline", ColumnCNName = "订单明细", MainKeyField = "Order_Id" },
                    new Sys_TableInfo { TableName = "gen_guid" }, new Sys_TableInfo { TableName = "gen_str" });
                // Name is required, unique and at most 20 long, Status shows the gen_status
                // dictionary, and Photo is an image. IsDel, CreateID and ModifyID are hidden. The
                // key columns are int, guid and string, which drive the key cases in the tests.
                ctx.AddRange(
                    Col("gen_order", "Order_Id", "编号", "int", key: 1), Col("gen_order", "OrderNo", "单号", "string", max: 50),
                    Col("gen_order", "Name", "名称", "string", isNull: 0, max: 20, unique: 1), Col("gen_order", "Qty", "数量", "int"),
                    Col("gen_order", "Status", "状态", "string", dropNo: "gen_status"), Col("gen_order", "AuditStatus", "审核状态", "int"), Col("gen_order", "Photo", "图片", "string", image: 1),
                    Col("gen_order", "IsDel", "删除", "int", display: 0), Col("gen_order", "CreateID", null, "int", display: 0),
                    Col("gen_order", "Creator", "创建人", "string"), Col("gen_order", "CreateDate", "创建时间", "datetime"),
                    Col("gen_order", "ModifyID", null, "int", display: 0), Col("gen_order", "Modifier", "修改人", "string"),
                    Col("gen_order", "ModifyDate", "修改时间", "datetime"),
                    Col("gen_orderline", "Line_Id", "明细编号", "int", key: 1), Col("gen_orderline", "Order_Id", "订单编号", "int"),
                    Col("gen_orderline", "Product", "产品", "string", isNull: 0, max: 50), Col("gen_orderline", "Amount", "金额", "decimal"), Col("gen_orderline", "Shipped", "发货时间", "datetime"),
                    Col("gen_guid", "Id", null, "guid", key: 1), Col("gen_guid", "Title", "标题", "string"),
                    Col("gen_str", "Code", null, "string", key: 1, max: 36), Col("gen_str", "Title", "标题", "string"), Col("gen_str", "Ref", "参考号", "long"));
                // Yields OrderNo values such as SO-0001.
                ctx.Add(new Sys_CodeRule { TableName = "gen_order", Field = "OrderNo", PrefixCode = "SO", ConcatenationSymbol = "-", RuleType = "none", RuleIncremental = "none", ValueLen = 4, CreateDate = DateTime.Now });
                // Users in role 2 see only rows with Qty >= 5.
                ctx.Add(new Sys_RoleTableRule { RoleId = 2, TableName = "gen_order", Rules = "[{\"field\":\"Qty\",\"value\":\"5\",\"filterType\":\">=\",\"valueType\":\"0\"}]" });
                // Status values 1 and 0 show as 启用 and 停用 in exports and are mapped back to the
                // values on import.
                ctx.AddRange(new DictionaryList { DicNo = "gen_status", DicValue = "1", DicName = "启用" }, new DictionaryList { DicNo = "gen_status", DicValue = "0", DicName = "停用" });
                ctx.SaveChanges();
                // Reloading lets the running host see the configuration just saved; the add test
                // calls IdentityCode.Reload again after changing codes.
                TableColumnContext.Reload(ctx);
                DictionaryListService.Reload(ctx);
                IdentityCode.Reload(ctx);
                return 0;
            });
            // The admin has the super-admin role, so row rules do not narrow its results.
            setup.Admin = host.ClientFor(host.SaveUser(AdminId, "genadmin", 1, UserContext.SuperAdminRoleId));
            setup.User = host.ClientFor(host.SaveUser(UserId, "genuser", 1, 2));
            return setup;
        }

        /// <summary>
        /// The defaults give a nullable, shown, non-key column with no length limit, and
        /// ReferenceField is always 0.
        /// </summary>
        private static Sys_TableColumn Col(string table, string name, string cn, string type, int key = 0, int isNull = 1, int? max = null, int unique = 0, int display = 1, string dropNo = null, int image = 0) =>
            new() { IsImage = image, TableName = table, ColumnName = name, ColumnCnName = cn, ColumnType = type, IsKey = key, IsNull = isNull, Maxlength = max, IsUnique = unique, IsDisplay = display, ReferenceField = 0, DropNo = dropNo };

        /// <summary>SQL written with backquotes, run in the host's dialect.</summary>
        public string Sql(string sql) => Host.DbType == "MySql" ? sql
            : sql.Replace('`', '"').Replace("int AUTO_INCREMENT", "serial").Replace("datetime", "timestamp").Replace(" char(36)", " uuid");

        /// <summary>
        /// Creates a new SqlDapper on the host's connection string at each use; each caller
        /// disposes it with using.
        /// </summary>
        private SqlDapper Dapper => new SqlDapper(Host.DbType == "MySql" ? TestHost.MySql : TestHost.PgSql, Host.DbType);

        /// <summary>
        /// Returns the number of affected rows.
        /// </summary>
        public int Exec(string sql, object param = null)
        {
            using var dapper = Dapper;
            return dapper.ExcuteNonQuery(Sql(sql), param);
        }

        public List<T> List<T>(string sql, object param = null)
        {
            using var dapper = Dapper;
            return dapper.QueryList<T>(Sql(sql), param);
        }

        /// <summary>
        /// Asserts only HTTP success, reporting url, status and body on failure. Business refusals
        /// come back as status false in the JSON and are left for the caller to check.
        /// </summary>
        public static async Task<JObject> Post(HttpClient client, string url, object body)
        {
            var response = await client.PostAsync(url, Json(body));
            string text = await response.Content.ReadAsStringAsync();
            Xunit.Assert.True(response.IsSuccessStatusCode, url + " " + response.StatusCode + " " + text);
            return JObject.Parse(text);
        }

        /// <summary>
        /// Serialises with Newtonsoft.Json, keeping property names as written.
        /// </summary>
        public static StringContent Json(object body) => new(Newtonsoft.Json.JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");

        /// <summary>Adds an order with detail lines as the admin; returns its key.</summary>
        public async Task<int> AddOrder(string name, int qty, params string[] products)
        {
            // Each product becomes a detail with Amount 1.5 and no Order_Id, which the add fills
            // from the new master key. The new key is read from data.Order_Id after status is
            // checked.
            var result = await Post(Admin, "api/generic/add", new
            {
                TableName = "gen_order",
                MainData = new Dictionary<string, object> { ["Name"] = name, ["Qty"] = qty },
                DetailData = products.Select(p => new Dictionary<string, object> { ["Product"] = p, ["Amount"] = 1.5 }).ToList()
            });
            Xunit.Assert.True((bool)result["status"], result.ToString());
            return (int)result["data"]["Order_Id"];
        }
    }
}
