/*
 * Drives the generic table endpoints over HTTP against both MariaDB and PostgreSQL, one theory per
 * feature. Each theory calls GenericSetup.Start first, so the gen_* tables and their column,
 * code-rule, row-rule and dictionary configuration are rebuilt before it runs. Rows are seeded
 * either with raw SQL through g.Exec or through the add endpoint via AddOrder. Results are then
 * checked in two ways: by posting JSON and reading status, message, total, rows or data, and by
 * querying the tables directly with g.List. Import and export go through EPPlus workbooks, which
 * ReadSheet reads and Import builds.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Models;
using Xunit;
using static TorveLix.Tests.Generic.GenericSetup;

namespace TorveLix.Tests.Generic
{
    /// <summary>The generic table API over HTTP (api/generic/*) on MariaDB and PostgreSQL.</summary>
    public class GenericApiTests
    {
        /// <summary>
        /// Five rows. Elder has IsDel = 1, so with LogicDelField=IsDel only four are visible, and
        /// cherry is the one row with a NULL Status.
        /// </summary>
        private const string Seed = "INSERT INTO `gen_order` (`Name`,`Qty`,`IsDel`,`Status`) VALUES ('apple',1,0,'1'),('banana',2,0,'0'),('cherry',3,0,NULL),('date',4,0,'1'),('elder',5,1,'1')";

        /// <summary>
        /// Builds a getPageData body whose Wheres is the filter JSON as a string, not a nested
        /// array.
        /// </summary>
        private static object Page(string filter, string table = "gen_order") => new { TableName = table, Wheres = filter };

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task PageQuery_filters_sort_paging_and_logic_delete(string db)
        {
            var g = Start(db);
            g.Exec(Seed);
            // Each expected total is counted over the four live rows. Like 'an' matches only
            // banana, and in '1,3' gives apple and cherry. >= 3 gives cherry and date, because
            // elder (5) is deleted, and <= 2 gives apple and banana.
            var cases = new (string wheres, int total)[]
            {
                (null, 4), // no filter: the deleted row is left out
                ("[{\"name\":\"Name\",\"value\":\"apple\"}]", 1),
                ("[{\"name\":\"Name\",\"value\":\"an\",\"displayType\":\"like\"}]", 1),
                ("[{\"name\":\"Qty\",\"value\":\"1,3\",\"displayType\":\"in\"}]", 2),
                ("[{\"name\":\"Qty\",\"value\":\"3\",\"displayType\":\">=\"}]", 2),
                ("[{\"name\":\"Qty\",\"value\":\"2\",\"displayType\":\"<=\"}]", 2),
                ("[{\"name\":\"Status\",\"displayType\":\"isnull\"}]", 1),
            };
            foreach (var (wheres, total) in cases)
                Assert.Equal(total, (int)(await Post(g.Admin, "api/generic/getPageData", Page(wheres)))["total"]);

            // Sorted by Qty ascending, page 2 with 2 rows per page skips apple and banana and
            // returns cherry and date, while total still counts all four.
            var page = await Post(g.Admin, "api/generic/getPageData", new { TableName = "gen_order", Sort = "Qty", Order = "asc", Rows = 2, Page = 2 });
            Assert.Equal(4, (int)page["total"]);
            Assert.Equal(new[] { "cherry", "date" }, page["rows"].Select(r => (string)r["Name"]));
            // a like pattern is not cut to the column's length
            g.Exec("INSERT INTO `gen_order` (`Name`,`Qty`,`IsDel`) VALUES ('abcdefghijklmnopqrst',9,0)");
            // The value has 19 characters, so the pattern with % on both sides has 21, more than
            // Name's varchar(20). A total of 1 means the whole pattern reached the database.
            Assert.Equal(1, (int)(await Post(g.Admin, "api/generic/getPageData", Page("[{\"name\":\"Name\",\"value\":\"abcdefghijklmnopqrs\",\"displayType\":\"like\"}]")))["total"]);
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task DetailPage_of_a_master(string db)
        {
            var g = Start(db);
            // Order b gets a line too, so a count of 2 shows getDetailPage filters by the master
            // key sent in Value.
            int a = await g.AddOrder("a", 1, "p1", "p2");
            await g.AddOrder("b", 1, "p3");
            var page = await Post(g.Admin, "api/generic/getDetailPage", new { TableName = "gen_orderline", Value = a });
            Assert.Equal(2, (int)page["total"]);
            Assert.All(page["rows"], r => Assert.Equal(a, (int)r["Order_Id"]));
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task Add_with_details_keys_defaults_and_code_rule(string db)
        {
            var g = Start(db);
            int a = await g.AddOrder("a", 1, "p1", "p2");
            int b = await g.AddOrder("b", 1);
            // Codes come from the Sys_CodeRule set up in GenericSetup: prefix SO, separator '-',
            // four digits, counting up per added order.
            Assert.Equal(new[] { "SO-0001", "SO-0002" }, g.List<string>("SELECT `OrderNo` FROM `gen_order` ORDER BY `Order_Id`"));
            // CreateID and Creator are filled from the logged-in admin; CONCAT and Split let one
            // query check both on either database.
            Assert.Equal(new[] { AdminId.ToString(), "genadmin" }, g.List<string>("SELECT CONCAT(`CreateID`, ',', `Creator`) FROM `gen_order` WHERE `Order_Id` = @a", new { a }).Single().Split(','));
            // Both detail lines of a get the new master key although AddOrder never sends
            // Order_Id.
            Assert.Equal(new[] { a, a }, g.List<int>("SELECT `Order_Id` FROM `gen_orderline`"));
            // after a restart the code goes on past the digits it was given
            g.Exec("UPDATE `gen_order` SET `OrderNo` = CASE WHEN `Order_Id` = @a THEN 'SO-9999' ELSE 'SO-10000' END", new { a });
            // Reload rereads the code state from the database as a restart would. As text,
            // 'SO-9999' sorts after 'SO-10000', so getting SO-10001 means the larger number 10000
            // was taken and a fifth digit added.
            g.Host.InScope(sp => { IdentityCode.Reload(sp.GetRequiredService<SysDbContext>()); return 0; });
            int c = await g.AddOrder("c", 1);
            Assert.Equal("SO-10001", g.List<string>("SELECT `OrderNo` FROM `gen_order` WHERE `Order_Id` = @c", new { c }).Single());

            // gen_guid has a guid key and gen_str a string key. Neither request sends a key, so
            // the add must make one and return it in data.
            var guid = await Post(g.Admin, "api/generic/add", new { TableName = "gen_guid", MainData = new { Title = "t" } });
            Assert.True(Guid.TryParse((string)guid["data"]["Id"], out _), guid.ToString());
            var str = await Post(g.Admin, "api/generic/add", new { TableName = "gen_str", MainData = new { Title = "t" } });
            // 36 is the length of a hyphenated GUID string, so the generated string key is GUID
            // text.
            Assert.Equal(36, ((string)str["data"]["Code"]).Length);
            // A key given by the caller is kept, and a null for the long column Ref is stored as
            // NULL.
            await Post(g.Admin, "api/generic/add", new { TableName = "gen_str", MainData = new { Code = "MYKEY", Title = "t", Ref = (long?)null } });
            // One gen_guid row plus two gen_str rows.
            Assert.Equal(3, g.List<int>("SELECT COUNT(1) FROM `gen_guid`").Single() + g.List<int>("SELECT COUNT(1) FROM `gen_str`").Single());
            Assert.Single(g.List<string>("SELECT `Code` FROM `gen_str` WHERE `Code` = 'MYKEY' AND `Ref` IS NULL"));
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task Add_refuses_required_type_length_and_unique(string db)
        {
            var g = Start(db);
            await g.AddOrder("taken", 1);
            // The messages use the Chinese captions from GenericSetup: Name is 名称 with IsNull 0,
            // Maxlength 20 and IsUnique 1, and Qty is 数量 of type int. In order, the cases are a
            // missing required field, a non-integer, 21 characters against a limit of 20, and a
            // Name already added above.
            var cases = new (object main, string message)[]
            {
                (new { Qty = 1 }, "【名称】不能为空"),
                (new { Name = "x", Qty = "abc" }, "【数量】必须是整数"),
                (new { Name = new string('x', 21) }, "【名称】长度不能超过20个字符"),
                (new { Name = "taken" }, "字段[名称]值[taken]已存在"),
            };
            foreach (var (main, message) in cases)
            {
                // Post asserts HTTP success, so each refusal arrives as status false inside a
                // successful response.
                var result = await Post(g.Admin, "api/generic/add", new { TableName = "gen_order", MainData = main });
                Assert.False((bool)result["status"]);
                Assert.Equal(message, (string)result["message"]);
            }
            // Only 'taken' is in the table, so no refused add left a row behind.
            Assert.Single(g.List<int>("SELECT `Order_Id` FROM `gen_order`"));
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task Update_upserts_details_and_deletes_DelKeys(string db)
        {
            var g = Start(db);
            int a = await g.AddOrder("a", 1, "p1", "p2");
            var lines = g.List<int>("SELECT `Line_Id` FROM `gen_orderline` ORDER BY `Line_Id`");
            // The first detail carries an existing Line_Id and a wrong Order_Id 999, the second
            // has no key and is new, and DelKeys names p2's line.
            var result = await Post(g.Admin, "api/generic/update", new
            {
                TableName = "gen_order",
                MainData = new { Order_Id = a, Name = "a2" },
                DetailData = new object[] { new { Line_Id = lines[0], Order_Id = 999, Product = "p1b" }, new { Product = "p3" } },
                DelKeys = new[] { lines[1] }
            });
            Assert.True((bool)result["status"], result.ToString());
            Assert.Equal("a2", g.List<string>("SELECT `Name` FROM `gen_order`").Single());
            // ModifyID is filled from the logged-in admin on update.
            Assert.Equal(AdminId, g.List<int>("SELECT `ModifyID` FROM `gen_order`").Single());
            // Line p1 is updated in place with Order_Id put back to a, p2 is gone, and p3 is
            // inserted under a. Ordering by Line_Id keeps the updated line before the inserted
            // one.
            Assert.Equal(new[] { $"{a}:p1b", $"{a}:p3" }, g.List<string>("SELECT CONCAT(`Order_Id`, ':', `Product`) FROM `gen_orderline` ORDER BY `Line_Id`"));
            // removing every line sends only DelKeys
            lines = g.List<int>("SELECT `Line_Id` FROM `gen_orderline`");
            // Status is sent as the number 1 and ends up in the varchar column as '1'.
            result = await Post(g.Admin, "api/generic/update", new { TableName = "gen_order", MainData = new { Order_Id = a, Name = "a3", Status = 1 }, DetailData = new object[0], DelKeys = lines });
            Assert.True((bool)result["status"], result.ToString());
            Assert.Empty(g.List<int>("SELECT `Line_Id` FROM `gen_orderline`"));
            Assert.Equal("1", g.List<string>("SELECT `Status` FROM `gen_order`").Single());
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task Delete_cascades_only_to_its_own_details(string db)
        {
            var g = Start(db);
            int a = await g.AddOrder("a", 1, "a1", "a2");
            int b = await g.AddOrder("b", 1, "b1");
            // del takes the table name in the query and a JSON array of keys in the body.
            var result = await Post(g.Admin, "api/generic/del?tableName=gen_order", new[] { b });
            Assert.True((bool)result["status"], result.ToString());
            Assert.Equal(new[] { a }, g.List<int>("SELECT `Order_Id` FROM `gen_order`"));
            // b1 is gone together with b, while a's two lines are untouched.
            Assert.Equal(new[] { "a1", "a2" }, g.List<string>("SELECT `Product` FROM `gen_orderline` ORDER BY `Line_Id`"));
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task Upload_two_files(string db)
        {
            var g = Start(db);
            var form = new MultipartFormDataContent();
            // Both parts use the field name fileInput, and each file's content is its own name, so
            // the saved files can be told apart.
            foreach (string name in new[] { "a.txt", "b.txt" })
                form.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(name)), "fileInput", name);
            var result = JObject.Parse(await (await g.Admin.PostAsync("api/generic/upload?tableName=gen_order", form)).Content.ReadAsStringAsync());
            Assert.True((bool)result["status"], result.ToString());
            string root = g.Host.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;
            try
            {
                // data is a folder path relative to the content root that holds both uploads.
                string dir = Path.Combine(root, (string)result["data"]);
                Assert.Equal("b.txt", File.ReadAllText(Path.Combine(dir, "b.txt")));
                Assert.True(File.Exists(Path.Combine(dir, "a.txt")));
            }
            finally
            {
                // Removes the whole Upload folder so no uploaded files are left under the content
                // root, even when an assert fails.
                Directory.Delete(Path.Combine(root, "Upload"), true);
            }
        }

        /// <summary>
        /// Reads the first worksheet of an xlsx as rows of cell text, from row 1 and column 1 up to
        /// the end of the used range, with the header row at index 0. It first asserts how many
        /// drawings the sheet holds.
        /// </summary>
        private static List<string[]> ReadSheet(byte[] bytes, int drawings = 0)
        {
            using var package = new ExcelPackage(new MemoryStream(bytes));
            var sheet = package.Workbook.Worksheets.First();
            Assert.Equal(drawings, sheet.Drawings.Count);
            return Enumerable.Range(1, sheet.Dimension.End.Row).Select(r => Enumerable.Range(1, sheet.Dimension.End.Column).Select(c => sheet.Cells[r, c].Text).ToArray()).ToList();
        }

        /// <summary>
        /// Fills row 2 of a downloaded template from header/value pairs; for example, '名称',
        /// 'imported' writes 'imported' under the 名称 column, and First throws if a header is
        /// missing. The workbook is posted as import.xlsx under fileInput, with the table name and,
        /// for details, the master key and table in the query.
        /// </summary>
        private static async Task<JObject> Import(HttpClient client, string query, byte[] template, params object[] values)
        {
            using var package = new ExcelPackage(new MemoryStream(template));
            var sheet = package.Workbook.Worksheets.First();
            for (int i = 0; i < values.Length; i += 2)
                sheet.Cells[2, Enumerable.Range(1, sheet.Dimension.End.Column).First(c => sheet.Cells[1, c].Text == (string)values[i])].Value = values[i + 1];
            var form = new MultipartFormDataContent { { new ByteArrayContent(package.GetAsByteArray()), "fileInput", "import.xlsx" } };
            var response = await client.PostAsync("api/generic/import?" + query, form);
            string text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, text);
            return JObject.Parse(text);
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task Export_template_and_import(string db)
        {
            var g = Start(db);
            g.Exec(Seed);
            // an image column embeds the file (libgdiplus); the export takes every row whatever page is sent
            string root = g.Host.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;
            // The export reads the image file from disk, so it must exist when the request runs;
            // its path matches the Photo value set on apple below.
            Directory.CreateDirectory(Path.Combine(root, "Upload"));
            File.WriteAllBytes(Path.Combine(root, "Upload", "gen.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
            g.Exec("UPDATE `gen_order` SET `Photo` = 'Upload/gen.png' WHERE `Name` = 'apple'");
            // Page = 2 is sent, yet the four rows asserted below show the export ignores paging.
            var response = await g.Admin.PostAsync("api/generic/export", Json(new { TableName = "gen_order", Sort = "Qty", Order = "asc", Page = 2 }));
            // Deleting the folder here works because PostAsync by default has already read the
            // whole response body.
            Directory.Delete(Path.Combine(root, "Upload"), true);
            // One drawing is expected: apple's embedded photo.
            var sheet = ReadSheet(await response.Content.ReadAsByteArrayAsync(), 1);
            // Columns are found by their Chinese captions rather than by position.
            int name = Array.IndexOf(sheet[0], "名称"), status = Array.IndexOf(sheet[0], "状态");
            // Status values '1' and '0' come out as the gen_status dictionary names and cherry's
            // NULL as empty. Rows appear in Qty order, with deleted elder left out.
            Assert.Equal(new[] { "apple:启用", "banana:停用", "cherry:", "date:启用" }, sheet.Skip(1).Select(r => r[name] + ":" + r[status]));

            byte[] template = await g.Admin.GetByteArrayAsync("api/generic/downLoadTemplate?tableName=gen_order");
            // The template lists only these seven captions. It leaves out the hidden IsDel,
            // CreateID and ModifyID columns as well as the creator, modifier and date columns.
            Assert.Equal(new[] { "编号", "单号", "名称", "数量", "状态", "审核状态", "图片" }, ReadSheet(template)[0]);
            // All values go in as text; '停用' is a dictionary name, not a stored value.
            var result = await Import(g.Admin, "tableName=gen_order", template, "名称", "imported", "数量", "8", "状态", "停用");
            Assert.True((bool)result["status"], result.ToString());
            // Status is stored as the dictionary value 0 for '停用'. The import also runs the code
            // rule, giving SO-0001 because no seeded row has an OrderNo.
            Assert.Equal("SO-0001:8:0", g.List<string>("SELECT CONCAT(`OrderNo`, ':', `Qty`, ':', `Status`) FROM `gen_order` WHERE `Name` = 'imported'").Single());

            int a = await g.AddOrder("master", 1);
            template = await g.Admin.GetByteArrayAsync("api/generic/downLoadTemplate?tableName=gen_orderline");
            // a date cell with a time is read as a serial number
            result = await Import(g.Admin, $"tableName=gen_orderline&id={a}&mainTable=gen_order", template, "产品", "ip", "金额", "3", "发货时间", 45321.5);
            Assert.True((bool)result["status"], result.ToString());
            Assert.Equal(new[] { a }, g.List<int>("SELECT `Order_Id` FROM `gen_orderline` WHERE `Product` = 'ip'"));
            Assert.Equal(new DateTime(2024, 1, 30, 12, 0, 0), g.List<DateTime>("SELECT `Shipped` FROM `gen_orderline` WHERE `Product` = 'ip'").Single());
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task Audit_sets_AuditStatus(string db)
        {
            var g = Start(db);
            int a = await g.AddOrder("a", 1);
            // The audit log rows mentioning gen_order are counted before and after, so rows logged
            // earlier do not affect the check.
            const string logged = "SELECT COUNT(1) FROM `Sys_Log` WHERE `LogType` = 'Audit' AND `Message` LIKE '%gen_order%'";
            int logs = g.List<int>(logged).Single();
            var result = await Post(g.Admin, "api/generic/audit?tableName=gen_order&auditStatus=1&auditReason=ok", new[] { a });
            Assert.True((bool)result["status"], result.ToString());
            Assert.Equal(logs + 1, g.List<int>(logged).Single());
            Assert.Equal(1, g.List<int>("SELECT `AuditStatus` FROM `gen_order`").Single());
            // A key with no matching row is refused with status false.
            Assert.False((bool)(await Post(g.Admin, "api/generic/audit?tableName=gen_order&auditStatus=1", new[] { a + 100 }))["status"]);
            // gen_str has no AuditStatus column, which audit checks and reports in the message.
            var noColumn = await Post(g.Admin, "api/generic/audit?tableName=gen_str&auditStatus=1", new[] { "x" });
            Assert.Equal("表缺少审核状态字段：AuditStatus", (string)noColumn["message"]);
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task Gate_refuses_missing_or_unknown_table_and_anonymous_calls(string db)
        {
            var g = Start(db);
            // One body has no TableName, the other names a table with no Sys_TableInfo row. Both
            // come back as HTTP success with status false and a message.
            foreach (object body in new object[] { new { Page = 1 }, new { TableName = "gen_nope" } })
            {
                var result = await Post(g.Admin, "api/generic/getPageData", body);
                Assert.False((bool)result["status"]);
                Assert.False(string.IsNullOrEmpty((string)result["message"]));
            }
            // A client from CreateClient carries no login, so the call gets 401.
            var anonymous = await g.Host.CreateClient().PostAsync("api/generic/getPageData", Json(new { TableName = "gen_order" }));
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task Row_rules_narrow_a_user_but_not_a_super_admin(string db)
        {
            var g = Start(db);
            // Four live rows with Qty 1, 4, 5 and 6 are checked against the role-2 rule Qty >= 5
            // from GenericSetup.
            g.Exec("INSERT INTO `gen_order` (`Name`,`Qty`,`IsDel`) VALUES ('q1',1,0),('q4',4,0),('q5',5,0),('q6',6,0)");
            var user = await Post(g.User, "api/generic/getPageData", new { TableName = "gen_order", Sort = "Qty", Order = "asc" });
            Assert.Equal(new[] { "q5", "q6" }, user["rows"].Select(r => (string)r["Name"]));
            Assert.Equal(2, (int)user["total"]);
            // The admin has the super-admin role, so the same rule does not apply and all four
            // rows count.
            Assert.Equal(4, (int)(await Post(g.Admin, "api/generic/getPageData", new { TableName = "gen_order" }))["total"]);
            // a list of values without a filter type keeps the rows it names
            g.Exec("UPDATE `Sys_RoleTableRule` SET `Rules` = '[{\"field\":\"Qty\",\"value\":\"1,4\",\"valueType\":\"0\"}]' WHERE `TableName` = 'gen_order'");
            // The rule now has no filterType and its value lists 1 and 4, so the user sees exactly
            // q1 and q4.
            user = await Post(g.User, "api/generic/getPageData", new { TableName = "gen_order", Sort = "Qty", Order = "asc" });
            Assert.Equal(new[] { "q1", "q4" }, user["rows"].Select(r => (string)r["Name"]));
        }
    }
}
