/*
 * Copies one MySQL database into a new one under a different name: it checks the names, creates
 * the target with the source's character set and collation, then copies tables (with or without
 * rows), views, procedures, functions and triggers in that order. Reads of the source and the row
 * inserts go through db, while the CREATE statements for tables, views and routines run on
 * toDbContext, and triggers run on db again. Every step adds to one shared log list, which is
 * written to the logger once at the end. Only the status and the message reach the caller, as a
 * WebResponseContent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorveLix.Core.Dapper;
using TorveLix.Core.Extensions;
using TorveLix.Core.Services;
using TorveLix.Core.Utilities;

namespace TorveLix.Core.DbManager.DbCopy
{
    public class DbCopyMysql
    {

        /// <summary>
        /// Any exception from a step is caught below and turned into a failed response, so this
        /// method returns a response instead of throwing.
        /// </summary>
        public static WebResponseContent CopyDatabase(ISqlDapper db, ISqlDapper toDbContext, string sourceDatabase, string targetDatabase, bool includeData = true)
        {
            var result = new CopyResult();
            var logs = result.Logs;

            try
            {
                /* ===== 1. 参数校验 ===== */
                if (string.IsNullOrWhiteSpace(sourceDatabase)) throw new ArgumentException("源数据库名不能为空");
                if (string.IsNullOrWhiteSpace(targetDatabase)) throw new ArgumentException("目标数据库名不能为空");
                if (sourceDatabase.Equals(targetDatabase, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("源和目标数据库不能相同");
                // Every later statement wraps these names in backticks, so a backtick inside a
                // name would end the quoted identifier early.
                if (sourceDatabase.Contains('`') || targetDatabase.Contains('`')) throw new ArgumentException("数据库名不能包含反引号");

                logs.Add($"[{DateTime.Now:HH:mm:ss}] 开始复制: {sourceDatabase} -> {targetDatabase}");

                /* ===== 2. 检查数据库 ===== */
                if (!DbExists(db, sourceDatabase)) throw new Exception($"源数据库 '{sourceDatabase}' 不存在");
                if (DbExists(db, targetDatabase)) throw new Exception($"目标数据库 '{targetDatabase}' 已存在");

                /* ===== 3. 创建数据库 ===== */
                logs.Add($"[{DateTime.Now:HH:mm:ss}] 创建目标数据库...");
                // The target must exist before CopyTables issues USE on it, so the create step
                // comes first.
                CreateDb(db, sourceDatabase, targetDatabase);

                /* ===== 4. 复制表 ===== */
                logs.Add($"[{DateTime.Now:HH:mm:ss}] 复制表...");
                // CopyTables throws after its loop if any table failed, which jumps to the catch
                // and skips the view, routine and trigger steps.
                CopyTables(db, toDbContext, sourceDatabase, targetDatabase, includeData, result, logs);

                /* ===== 5. 复制视图 ===== */
                logs.Add($"[{DateTime.Now:HH:mm:ss}] 复制视图...");
                // Views come after tables because creating a view needs the tables it selects from
                // to exist in the target.
                result.ViewsCount = CopyViews(db, toDbContext, sourceDatabase, targetDatabase, logs);

                /* ===== 6. 复制存储过程 ===== */
                logs.Add($"[{DateTime.Now:HH:mm:ss}] 复制存储过程...");
                result.ProceduresCount = CopyRoutines(db, toDbContext, sourceDatabase, targetDatabase, "PROCEDURE", logs);

                /* ===== 7. 复制函数 ===== */
                logs.Add($"[{DateTime.Now:HH:mm:ss}] 复制函数...");
                result.FunctionsCount = CopyRoutines(db, toDbContext, sourceDatabase, targetDatabase, "FUNCTION", logs);

                /* ===== 8. 复制触发器 ===== */
                logs.Add($"[{DateTime.Now:HH:mm:ss}] 复制触发器...");
                // Triggers are created only after all rows are in place, so the INSERT ... SELECT
                // of each table does not fire them.
                result.TriggersCount = CopyTriggers(db,sourceDatabase, targetDatabase, logs);
                result.Success = true;
                result.Message = "复制成功";
                // Only the trigger step ends with success set. A table that fails ends the run as a
                // failure once the other tables are copied; failures of views, routines and
                // triggers are only logged inside each step.
                logs.Add($"[{DateTime.Now:HH:mm:ss}] ✓ 完成! 表:{result.TablesCount} 视图:{result.ViewsCount} " + $"存储过程:{result.ProceduresCount} 函数:{result.FunctionsCount} 触发器:{result.TriggersCount} " + $"行数:{result.TotalRowsCopied} 耗时:{result.ElapsedSeconds:F2}秒");
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                logs.Add($"[{DateTime.Now:HH:mm:ss}] ✗ 错误: {ex.Message}");
            }
            // Only Status and Message are copied over; the counts and logs in result reach only
            // the logger.
            WebResponseContent webResponse = new WebResponseContent();
            webResponse.Status = result.Success;
            webResponse.Message =result.Message ;

            Logger.Info("mysql创建数据库：" + logs.Serialize());

            return webResponse;
        }

        /// <summary>获取数据库列表</summary>
        public static List<string> GetDatabases(ISqlDapper db)
        {
            // Leaves out the four built-in schemas; ToLower makes the match ignore case, so
            // "MySQL" is also dropped.
            var all = db.QueryList<string>("SHOW DATABASES");
            var sys = new[] { "information_schema", "mysql", "performance_schema", "sys" };
            return all.Where(x => !sys.Contains(x.ToLower())).ToList();
        }

        #region 私有方法

        /// <summary>
        /// Checks INFORMATION_SCHEMA.SCHEMATA with the name as a parameter and reads any count
        /// above zero as existing.
        /// </summary>
        private static bool DbExists(ISqlDapper db, string name)
        {
            return db.ExecuteScalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = @name", new { name }).GetInt() > 0;
        }

        private static void CreateDb(ISqlDapper db, string source, string target)
        {

            var info = db.QueryDynamicFirst(
                "SELECT DEFAULT_CHARACTER_SET_NAME AS Charset, DEFAULT_COLLATION_NAME AS Collation " +
                "FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = @name", new { name = source });

            // When the source row is not found, info is null and both defaults apply. For a source
            // in latin1 with latin1_swedish_ci, the statement becomes CREATE DATABASE `target`
            // CHARACTER SET latin1 COLLATE latin1_swedish_ci.
            var charset = info?.Charset ?? "utf8mb4";
            var collation = info?.Collation ?? "utf8mb4_general_ci";

            db.ExecuteScalar($"CREATE DATABASE `{target}` CHARACTER SET {charset} COLLATE {collation}");
        }

        private static void CopyTables(ISqlDapper db, ISqlDapper toDbContext, string source, string target, bool includeData, CopyResult result, List<string> logs)
        {
            // The USE in the same batch makes SHOW TABLES list the source schema rather than
            // whichever database the connection was on.
            var tables = db.QueryList<string>($"USE `{source}`;SHOW TABLES;");

            db.ExecuteScalar($"USE `{target}`");
            // Foreign key checks are off while tables are created (on toDbContext) and filled (on
            // db), so the alphabetical order of SHOW TABLES cannot make a child table's CREATE or
            // INSERT fail because its parent does not exist yet.
            db.ExecuteScalar("SET FOREIGN_KEY_CHECKS = 0");
            toDbContext.ExecuteScalar("SET FOREIGN_KEY_CHECKS = 0");
            var failedTables = new List<string>();

            // A failure in one table is logged and recorded, and the loop goes on to the next
            // table.
            foreach (var table in tables)
            {
                try
                {
                    // 结构
                    var createSql = db.QueryDynamicFirst($"USE `{source}`;SHOW CREATE TABLE `{table}`");
                    // SHOW TABLES also lists views, and SHOW CREATE TABLE on a view returns a
                    // "Create View" column instead of "Create Table". GetValue then gives "", so
                    // the view is skipped here and left to CopyViews.
                    if (string.IsNullOrEmpty(GetValue(createSql, "Create Table")))
                        continue;
                    // The statement from SHOW CREATE TABLE names the table without its schema, so
                    // USE on toDbContext decides that it is created in the target.
                    toDbContext.ExecuteScalar($"USE `{target}`");
                    toDbContext.ExecuteScalar(GetValue(createSql, "Create Table"));

                    result.TablesCount++;
                    logs.Add($"  ✓ {table}");

                    // 数据
                    if (includeData)
                    {
                        // This runs on db, not toDbContext, and relies on the source and target
                        // living on the same server, because it is one cross-database INSERT ...
                        // SELECT. The row count is the affected-row count.
                        var rows = db.ExcuteNonQuery($"INSERT INTO `{target}`.`{table}` SELECT * FROM `{source}`.`{table}`");
                        // Rows only add up from tables that got this far; a table whose insert
                        // throws adds nothing.
                        result.TotalRowsCopied += rows;
                        if (rows > 0) logs.Add($"    {rows} 行");
                    }
                }
                catch (Exception ex)
                {
                    logs.Add($"  ✗ {table}: {ex.Message}");
                    failedTables.Add(table);
                }
            }

            // Both connections get checks back on before any failure is reported, so neither is
            // left with them off after the loop.
            db.ExecuteScalar("SET FOREIGN_KEY_CHECKS = 1");
            toDbContext.ExecuteScalar("SET FOREIGN_KEY_CHECKS = 1");
            // The failed names are joined with commas, for example "orders,items", and the message
            // becomes the response message.
            if (failedTables.Count > 0) throw new Exception($"表复制失败: {string.Join(",", failedTables)}");
        }

        private static int CopyViews(ISqlDapper db, ISqlDapper toDbContext, string source, string target, List<string> logs)
        {
            // The list comes from INFORMATION_SCHEMA.VIEWS filtered by schema, so only views are
            // read here.
            var views = db.QueryList<string>("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_SCHEMA = @db", new { db = source });
            var count = 0;

            foreach (var view in views)
            {
                try
                {
                    var viewSql = db.QueryDynamicFirst($"USE `{source}`;SHOW CREATE VIEW `{view}`;");
                    var sql = GetValue(viewSql, "Create View");

                    if (string.IsNullOrEmpty(sql)) continue;

                    // References qualified with the source schema are pointed at the copy, e.g.
                    // `shop`.`orders` becomes `shop_copy`.`orders`. Unqualified names resolve
                    // through the USE below.
                    sql = sql.Replace($"`{source}`.", $"`{target}`.");
                    // Removes the DEFINER=`user`@`host` clause, so MySQL gives the new view its
                    // default definer, the account that runs the statement.
                    sql = System.Text.RegularExpressions.Regex.Replace(sql, @"DEFINER=`[^`]+`@`[^`]+`\s*", "");

                    toDbContext.ExecuteScalar($"USE `{target}`");
                    toDbContext.ExecuteScalar(sql);
                    count++;
                    logs.Add($"  ✓ {view}");
                }
                catch (Exception ex)
                {
                    logs.Add($"  ✗ {view}: {ex.Message}");
                }
            }

            // Failures are only logged, so the returned count can be lower than the number of
            // views in the source.
            return count;
        }

        private static int CopyRoutines(ISqlDapper db, ISqlDapper toDbContext, string source, string target, string type, List<string> logs)
        {
            var routines = db.QueryList<string>(
                "SELECT ROUTINE_NAME FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_SCHEMA = @db AND ROUTINE_TYPE = @type",
                new { db = source, type });

            var count = 0;
            // The column name of SHOW CREATE depends on the kind: PROCEDURE reads "Create
            // Procedure", and any other type reads "Create Function".
            var col = type == "PROCEDURE" ? "Create Procedure" : "Create Function";

            foreach (var name in routines)
            {
                try
                {
                    var result = db.QueryDynamicFirst($"USE `{source}`;SHOW CREATE {type} `{name}`;");
                    var sql = GetValue(result, col);

                    if (string.IsNullOrEmpty(sql)) continue;

                    // The DEFINER clause is removed for the same reason as for views; the routine
                    // body is not rewritten.
                    sql = System.Text.RegularExpressions.Regex.Replace(sql, @"DEFINER=`[^`]+`@`[^`]+`\s*", "");

                    // SHOW CREATE returns the routine name without a schema, so USE on toDbContext
                    // puts it in the target.
                    toDbContext.ExcuteNonQuery($"USE `{target}`");
                    toDbContext.ExcuteNonQuery(sql);
                    count++;
                    logs.Add($"  ✓ {name}");
                }
                catch (Exception ex)
                {
                    logs.Add($"  ✗ {name}: {ex.Message}");
                }
            }

            // The caller stores this as ProceduresCount or FunctionsCount, depending on type.
            return count;
        }

        private static int CopyTriggers(ISqlDapper db, string source, string target, List<string> logs)
        {
            var triggers = db.QueryList<string>("SELECT TRIGGER_NAME FROM INFORMATION_SCHEMA.TRIGGERS WHERE TRIGGER_SCHEMA = @db", new { db = source });
            var count = 0;

            foreach (var trigger in triggers)
            {
                try
                {
                    var result = db.QueryDynamicFirst($"USE `{source}`;SHOW CREATE TRIGGER `{trigger}`;");
                    // "SQL Original Statement" is the column of SHOW CREATE TRIGGER that holds the
                    // full CREATE TRIGGER text.
                    var sql = GetValue(result, "SQL Original Statement");

                    if (string.IsNullOrEmpty(sql)) continue;

                    sql = System.Text.RegularExpressions.Regex.Replace(sql, @"DEFINER=`[^`]+`@`[^`]+`\s*", "");

                    // Unlike the other objects, triggers are created through db, which is left on
                    // the target database after this step.
                    db.ExcuteNonQuery($"USE `{target}`");
                    db.ExcuteNonQuery(sql);
                    count++;
                    logs.Add($"  ✓ {trigger}");
                }
                catch (Exception ex)
                {
                    logs.Add($"  ✗ {trigger}: {ex.Message}");
                }
            }

            return count;
        }

        /// <summary>
        /// Dapper's dynamic rows can be read as IDictionary&lt;string, object&gt;. A null row, any
        /// other type, a missing key or a null value all give "", which every caller treats as
        /// "nothing to create".
        /// </summary>
        private static string GetValue(dynamic row, string key)
        {
            if (row == null) return "";
            var dict = row as IDictionary<string, object>;
            if (dict == null || !dict.ContainsKey(key)) return "";
            return dict[key]?.ToString() ?? "";
        }

        #endregion

    }
}
