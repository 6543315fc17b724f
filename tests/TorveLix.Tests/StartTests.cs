/*
 * Runs the real start against MySQL and PostgreSQL. One host drops the user-role table, and a
 * second host with an extra setting must start again with that table present and empty. The test
 * then requires the entity contract check to pass and an unknown route to answer 404.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Licensing;
using TorveLix.Entity.DomainModels;
using Xunit;

namespace TorveLix.Tests
{
    public class StartTests
    {
        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public async Task StartsCreatesSysTablesAndAnswers(string dbType)
        {
            var host = TestHost.For(dbType);
            host.InScope(sp =>
            {
                var db = sp.GetRequiredService<SysDbContext>();
                Assert.Equal(dbType == "MySql", db.Database.IsMySql());
                db.Database.ExecuteSqlRaw(dbType == "MySql" ? "DROP TABLE IF EXISTS Sys_UserRole" : "DROP TABLE IF EXISTS \"Sys_UserRole\"");
                return 0;
            });
            // The Restart key makes the settings differ, so For disposes the first host and starts
            // a new one; reusing the first would skip the table creation under test.
            host = TestHost.For(dbType, new() { ["Restart"] = "1" });
            Assert.Equal(0, host.InScope(sp => sp.GetRequiredService<SysDbContext>().Set<Sys_UserRole>().Count()));
            LicenseRuntime.CheckEntityContract();
            using var client = host.CreateClient();
            Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.GetAsync("/no-such-route")).StatusCode);
        }
    }
}
