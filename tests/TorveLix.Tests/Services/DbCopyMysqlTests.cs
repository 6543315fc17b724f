/*
 * Copies a MySQL database holding tables, a foreign key, a view, a procedure, a function and a
 * trigger to a new name, then compares the source and the copy. Two Dapper connections are taken
 * from the same context: one for the source and one for the target. After the copy, the test
 * checks the copy's shape, the log entry and the database list. It then checks that refused or
 * failing copies report failure. The finally block drops every database the test may have created.
 */
using TorveLix.Core.Dapper;
using TorveLix.Core.DBManager;
using TorveLix.Core.DbManager.DbCopy;
using TorveLix.Core.EFDbContext;
using TorveLix.Entity.DomainModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace TorveLix.Tests.Services
{
    public class DbCopyMysqlTests
    {
        [Fact]
        public void CopiesSchemaDataAndRoutines()
        {
            var host = TestHost.For("MySql");
            // An 8-hex-digit slice of a new GUID keeps the names of separate runs apart.
            string src = "torvelix_copy_" + Guid.NewGuid().ToString("N")[..8], dst = src + "_to";
            using var db = (SqlDapper)DBServerProvider.GetSqlDapperWidthDbService("SysDbContext");
            using var to = (SqlDapper)DBServerProvider.GetSqlDapperWidthDbService("SysDbContext");
            try
            {
                // The child table's name sorts before the parent it references, which tests how
                // the copy handles foreign-key order. The trigger is created after the inserts, so
                // the existing names stay lowercase.
                db.ExcuteNonQuery($"CREATE DATABASE `{src}`; USE `{src}`; CREATE TABLE b_parent (Id INT PRIMARY KEY, Name VARCHAR(20));" +
                    "CREATE TABLE a_child (Id INT PRIMARY KEY, ParentId INT, FOREIGN KEY (ParentId) REFERENCES b_parent (Id));" +
                    "INSERT INTO b_parent VALUES (1, 'x'), (2, 'y'); INSERT INTO a_child VALUES (1, 1), (2, 2), (3, 1);" +
                    "CREATE VIEW v_child AS SELECT c.Id, p.Name FROM a_child c JOIN b_parent p ON p.Id = c.ParentId;" +
                    "CREATE PROCEDURE p_count() SELECT COUNT(*) FROM a_child;" +
                    "CREATE FUNCTION f_double(x INT) RETURNS INT DETERMINISTIC RETURN x * 2;" +
                    "CREATE TRIGGER t_parent BEFORE INSERT ON b_parent FOR EACH ROW SET NEW.Name = UPPER(NEW.Name);");

                var result = DbCopyMysql.CopyDatabase(db, to, src, dst);
                Assert.True(result.Status, result.Message);
                // Shape packs tables/routines/triggers/foreign keys/view rows into one string.
                // TABLES counts views too, so 3 is a_child, b_parent and v_child, and 2 is p_count
                // and f_double. The view joins child rows 1, 2 and 3 to parents 1, 2 and 1, which
                // gives "1x,2y,3x".
                string Shape(string s) => db.QueryFirst<string>("SELECT CONCAT((SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = @s), '/', " +
                    "(SELECT COUNT(*) FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = @s), '/', (SELECT COUNT(*) FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = @s), '/', " +
                    $"(SELECT COUNT(*) FROM information_schema.REFERENTIAL_CONSTRAINTS WHERE CONSTRAINT_SCHEMA = @s), '/', (SELECT GROUP_CONCAT(Id, Name ORDER BY Id) FROM `{s}`.v_child))", new { s });
                Assert.Equal("3/2/1/1/1x,2y,3x", Shape(src));
                Assert.Equal(Shape(src), Shape(dst));
                // Calling f_double(21) in the copy returns 42, so the function body was copied.
                Assert.Equal(42, db.QueryFirst<int>($"SELECT `{dst}`.f_double(21)", null));
                // The copy writes a Sys_Log entry that names the target. Its row count of 5 is the
                // 2 parent rows plus the 3 child rows.
                Assert.Contains("行数:5", host.InScope(sp => sp.GetRequiredService<SysDbContext>().Set<Sys_Log>().Where(x => x.Message.Contains(dst)).Select(x => x.Message).First()));

                var databases = DbCopyMysql.GetDatabases(db);
                Assert.Contains(dst, databases);
                Assert.DoesNotContain("information_schema", databases);
                Assert.DoesNotContain("mysql", databases);
                // A copy onto an existing database fails, and so does a target that is the source
                // name in upper case.
                Assert.False(DbCopyMysql.CopyDatabase(db, to, src, dst).Status);
                Assert.False(DbCopyMysql.CopyDatabase(db, to, src, src.ToUpper()).Status);
                // a table whose rows can't be copied fails the copy
                db.ExcuteNonQuery($"USE `{src}`; CREATE TABLE g_calc (Id INT PRIMARY KEY, Twice INT AS (Id * 2)); INSERT INTO g_calc (Id) VALUES (1)");
                // The target name is new, so the failure comes from copying the rows, not from an
                // existing target. The finally block also drops this database.
                var failed = DbCopyMysql.CopyDatabase(db, to, src, dst + "2");
                Assert.False(failed.Status);
                Assert.Contains("g_calc", failed.Message);
            }
            finally
            {
                db.ExcuteNonQuery($"DROP DATABASE IF EXISTS `{src}`; DROP DATABASE IF EXISTS `{dst}`; DROP DATABASE IF EXISTS `{dst}2`");
            }
        }
    }
}
