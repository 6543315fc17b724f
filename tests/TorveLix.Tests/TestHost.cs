/*
 * Starts the application's real Program in-process for tests, with SysDbContext pointed at a MySQL
 * or PostgreSQL test database chosen by type. Settings reach the start as environment variables,
 * with colons turned into double underscores. For keeps a single host alive and reuses it while
 * the requested settings match exactly. ConfigureWebHost adds this assembly's controllers and
 * TestModelCustomizer, and callers may add overriding registrations. Tests then use InScope,
 * SaveUser, SignToken and ClientFor to seed users, sign JWTs with the configured secret and send
 * authorized requests.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using TorveLix.Core.Configuration;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.ManageUser;
using TorveLix.Entity.DomainModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorveLix.Tests
{
    /// <summary>The real start on a test database: "MySql" or "PgSql" (connections from TORVELIX_MYSQL / TORVELIX_PGSQL).</summary>
    public class TestHost : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Both connection strings are read once, when the class is first used; the literals apply
        /// only when the variables are unset.
        /// </summary>
        public static readonly string MySql = Environment.GetEnvironmentVariable("TORVELIX_MYSQL")
            ?? "Server=127.0.0.1;Port=3306;Database=torvelix_test;Uid=torvelix;Pwd=torvelix;AllowUserVariables=true;";
        public static readonly string PgSql = Environment.GetEnvironmentVariable("TORVELIX_PGSQL")
            ?? "Host=127.0.0.1;Port=5432;Database=torvelix_test;Username=torvelix;Password=torvelix;";

        private static TestHost _current;
        public string DbType { get; }
        /// <summary>
        /// Every configuration key this host asked for; For compares these and mirrors them into
        /// environment variables.
        /// </summary>
        public Dictionary<string, string> Settings { get; } = new();
        private Action<IServiceCollection> _services;

        public TestHost(string dbType, Dictionary<string, string> settings = null)
        {
            DbType = dbType;
            Settings["DbContexts:SysDbContext:DbType"] = dbType;
            Settings["DbContexts:SysDbContext:Connection"] = dbType == "MySql" ? MySql : PgSql;
            // Caller settings are applied last, so they can override the two database keys above.
            foreach (var item in settings ?? new()) Settings[item.Key] = item.Value;
        }

        /// <summary>
        /// The started host for a database and extra settings. AppSetting and the caches the start loads are
        /// process-wide, so one host runs at a time: asking for another stops the current one first.
        /// services replaces registrations of the start (give such a host settings of its own).
        /// </summary>
        public static TestHost For(string dbType, Dictionary<string, string> settings = null, Action<IServiceCollection> services = null)
        {
            var wanted = new TestHost(dbType, settings) { _services = services };
            // Reuse happens only with equal counts and no pair of the current settings missing
            // from the wanted ones, which means the same keys and the same values; the services
            // delegate is not compared.
            if (_current != null && _current.Settings.Count == wanted.Settings.Count && !_current.Settings.Except(wanted.Settings).Any())
            {
                // The spare factory was never started, so disposing it only drops the instance.
                wanted.Dispose();
                return _current;
            }
            _current?.Dispose();
            // The old host's variables are cleared before the new ones are set, so a key the new
            // host lacks (such as Restart) is not left for its start to read.
            foreach (var item in _current?.Settings ?? new()) Environment.SetEnvironmentVariable(item.Key.Replace(":", "__"), null);
            foreach (var item in wanted.Settings) Environment.SetEnvironmentVariable(item.Key.Replace(":", "__"), item.Value);
            _current = wanted;
            // Creating and dropping a client forces the server to start now, so the start's table
            // creation and loading finish before the caller uses the host.
            wanted.CreateClient().Dispose();
            return wanted;
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureServices(services =>
            {
                // Lets requests reach controllers in this test assembly, such as the flow test
                // controller.
                services.AddControllers().AddApplicationPart(typeof(TestHost).Assembly);
                services.ConfigureDbContext<SysDbContext>(o => o.ReplaceService<IModelCustomizer, TestModelCustomizer>());
            });
            // ConfigureTestServices runs after the application's own registrations, so these
            // replace them.
            if (_services != null) builder.ConfigureTestServices(_services);
        }

        public T InScope<T>(Func<IServiceProvider, T> action)
        {
            // Each call gets a fresh scope, so scoped services such as the DbContext are new per
            // call and disposed after it.
            using var scope = Services.CreateScope();
            return action(scope.ServiceProvider);
        }

        /// <summary>Writes (or replaces) a Sys_User row, its roles and its token; returns the token.</summary>
        public string SaveUser(int userId, string userName, int enable = 1, params int[] roleIds)
        {
            string token = SignToken(userId);
            InScope(sp =>
            {
                var db = sp.GetRequiredService<SysDbContext>();
                // Deleting the user and its role links first makes repeated calls with the same
                // userId write a single fresh row.
                db.Set<Sys_User>().RemoveRange(db.Set<Sys_User>().Where(x => x.User_Id == userId));
                db.Set<Sys_UserRole>().RemoveRange(db.Set<Sys_UserRole>().Where(x => x.UserId == userId));
                db.Set<Sys_User>().Add(new Sys_User { User_Id = userId, UserName = userName, UserTrueName = userName, Enable = enable, Token = token, Email = userName + "@test.local" });
                // Role link ids are userId * 100 + roleId; for example, user 12 with role 5 gets
                // 1205, so ids stay distinct while roleId is below 100.
                foreach (int roleId in roleIds) db.Set<Sys_UserRole>().Add(new Sys_UserRole { Id = userId * 100 + roleId, UserId = userId, RoleId = roleId, Enable = 1 });
                return db.SaveChanges();
            });
            return token;
        }

        public static string SignToken(int userId)
        {
            // HMAC-SHA256 with AppSetting.Secret.JWT, so AppSetting must already be loaded by a
            // started host; the token carries the user id claim and a random Jti and expires after
            // one hour.
            var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(AppSetting.Secret.JWT)), SecurityAlgorithms.HmacSha256);
            var jwt = new JwtSecurityToken(AppSetting.Secret.Issuer, AppSetting.Secret.Audience,
                new[] { new Claim(UserContext.UserIdClaim, userId.ToString()), new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()) },
                expires: DateTime.UtcNow.AddHours(1), signingCredentials: credentials);
            return new JwtSecurityTokenHandler().WriteToken(jwt);
        }

        public HttpClient ClientFor(string token)
        {
            var client = CreateClient();
            // A null token leaves the client without an Authorization header.
            if (token != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }
    }
}
