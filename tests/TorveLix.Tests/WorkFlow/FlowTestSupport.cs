/*
 * Support for the workflow tests. It supplies flow record types kept in their own
 * FlowTestDbContext, a hosting startup that registers that context, and a JWT-protected controller
 * that runs a test's delegate inside a real request, so workflow code sees a signed-in user.
 * FlowTest starts the host, seeds users and a department, and registers FlowOrder with the
 * workflow registry. It also writes flow definitions, rebuilds the container and creates orders.
 * It drives audits through As and reads back flow instances, orders, logs, hub messages and
 * Maildir files. Its state sits in static fields, which relies on test parallelization being
 * disabled.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.ExceptionServices;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Filters;
using TorveLix.Core.Utilities;
using TorveLix.Core.WorkFlow;
using TorveLix.Core.WorkFlow.Extensions;
using TorveLix.Entity.AttributeManager;
using TorveLix.Entity.DomainModels;
using TorveLix.Tests.WorkFlow;
using Xunit;

[assembly: HostingStartup(typeof(FlowTestStartup))]

namespace TorveLix.Tests.WorkFlow
{
    /// <summary>The tests' own flow record, kept in its own context (FlowTestDbContext) on the test database.</summary>
    [Entity(DBServer = nameof(FlowTestDbContext))]
    public class FlowOrder
    {
        [Key]
        public Guid Id { get; set; }
        public int Amount { get; set; }
        /// <summary>
        /// The audit fields are nullable and stay empty until the workflow writes them back to the
        /// order.
        /// </summary>
        public int? AuditStatus { get; set; }
        public DateTime? AuditDate { get; set; }
        public int? CreateID { get; set; }
    }

    /// <summary>A flow record whose table name differs from its class name.</summary>
    [Table("flow_named_order"), Entity(DBServer = nameof(FlowTestDbContext))]
    public class NamedFlowOrder
    {
        [Key]
        public Guid Id { get; set; }
        public int? AuditStatus { get; set; }
    }

    /// <summary>
    /// The model holds only the two flow record types, so it stays apart from SysDbContext's
    /// tables.
    /// </summary>
    public class FlowTestDbContext : BaseDbContext
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<FlowOrder>();
            modelBuilder.Entity<NamedFlowOrder>();
        }
    }

    /// <summary>Registers FlowTestDbContext in the host when the settings name this assembly as a hosting startup.</summary>
    public class FlowTestStartup : IHostingStartup
    {
        /// <summary>
        /// AddDbContext here makes FlowTestDbContext resolvable in request scopes and in InScope.
        /// </summary>
        public void Configure(IWebHostBuilder builder) => builder.ConfigureServices(s => s.AddDbContext<FlowTestDbContext>());
    }

    /// <summary>Runs the test's job inside a request of the host, as the signed-in user.</summary>
    [JWTAuthorize, Route("api/flowtest")]
    public class FlowTestController : Controller
    {
        /// <summary>
        /// These fields are static because a controller instance is created per request; As sets
        /// Job, clears Error, posts, then rethrows any stored Error.
        /// </summary>
        public static Func<Task> Job;
        public static Exception Error;

        [HttpPost("run")]
        public async Task Run()
        {
            // The exception is stored instead of thrown, so the request still ends and As can
            // rethrow it with its original stack on the test thread.
            try { await Job(); } catch (Exception ex) { Error = ex; }
        }
    }

    public static class FlowTest
    {
        public static TestHost Host;

        /// <summary>Host with FlowTestDbContext; users 10-15 (12 has role 5, 13 is in department Dept); the flow table registered.</summary>
        public static TestHost Start(string db)
        {
            // The hosting startup and FlowTestDbContext keys make these settings differ from a
            // plain host, so For starts a separate host for flow tests and reuses it across them.
            Host = TestHost.For(db, new()
            {
                ["ASPNETCORE_HOSTINGSTARTUPASSEMBLIES"] = typeof(FlowTest).Assembly.GetName().Name,
                ["DbContexts:FlowTestDbContext:DbType"] = db,
                ["DbContexts:FlowTestDbContext:Connection"] = db == "MySql" ? TestHost.MySql : TestHost.PgSql
            });
            // Users 10 to 15 are rewritten on every Start with empty role lists, except user 12,
            // who gets role 5.
            for (int i = 10; i <= 15; i++) Host.SaveUser(i, "flow" + i, 1, i == 12 ? new[] { 5 } : new int[0]);
            Host.InScope(sp =>
            {
                sp.GetRequiredService<FlowTestDbContext>().CreateMissingTables();
                var db = sp.GetRequiredService<SysDbContext>();
                // User 13's old department links are removed first, so repeated starts leave
                // exactly one link to Dept.
                db.Set<Sys_UserDepartment>().RemoveRange(db.Set<Sys_UserDepartment>().Where(x => x.UserId == 13));
                db.Add(new Sys_UserDepartment { Id = Guid.NewGuid(), UserId = 13, DepartmentId = Dept, Enable = 1 });
                return db.SaveChanges();
            });
            // Runs on every Start, so a test that registers FlowOrder differently affects only
            // itself and the tests before the next Start.
            WorkFlowContainer.Registry.Register(typeof(FlowOrder), "测试单据", AuditStatus.待审核, false, new[] { "Amount" }, new[] { "Amount", "AuditStatus" });
            return Host;
        }

        /// <summary>
        /// A fixed id lets department nodes use Dept.ToString() and match user 13's link across
        /// runs.
        /// </summary>
        public static readonly Guid Dept = Guid.Parse("5d1f0c7e-0000-4000-8000-000000000013");

        /// <summary>
        /// StepName equals StepId, and StepType is stored as its int value.
        /// </summary>
        public static Sys_WorkFlowStep Node(string stepId, StepType type, string value, int? auditMethod = null, int? refuse = null, int? back = null, string filters = null, int? sendMail = null) =>
            new() { StepId = stepId, StepName = stepId, StepAttrType = "node", StepType = (int)type, StepValue = value, AuditMethod = auditMethod, AuditRefuse = refuse, AuditBack = back, Filters = filters, SendMail = sendMail };

        /// <summary>Replaces the flow definition of FlowOrder with start, the nodes in order, end; rebuilds the container.</summary>
        public static void Define(int? startSendMail, params Sys_WorkFlowStep[] nodes) => Define(nameof(FlowOrder), startSendMail, nodes);

        /// <summary>Replaces every flow definition with one for workTable.</summary>
        public static void Define(string workTable, int? startSendMail, params Sys_WorkFlowStep[] nodes)
        {
            // Every flow is start, then the given nodes, then end; OrderId is the list index, so
            // start is 0 and end is nodes.Length + 1.
            var steps = new[] { new Sys_WorkFlowStep { StepId = "start", StepName = "开始", StepAttrType = "start", SendMail = startSendMail } }
                .Concat(nodes).Append(new Sys_WorkFlowStep { StepId = "end", StepName = "结束", StepAttrType = "end" }).ToList();
            var flow = new Sys_WorkFlow { WorkFlow_Id = Guid.NewGuid(), WorkName = "测试流程", WorkTable = workTable };
            for (int i = 0; i < steps.Count; i++) { steps[i].WorkStepFlow_Id = Guid.NewGuid(); steps[i].WorkFlow_Id = flow.WorkFlow_Id; steps[i].OrderId = i; }
            Host.InScope(sp =>
            {
                var db = sp.GetRequiredService<SysDbContext>();
                // Steps are removed before flows, and both tables are emptied entirely, not only
                // the rows for workTable.
                db.Set<Sys_WorkFlowStep>().RemoveRange(db.Set<Sys_WorkFlowStep>());
                db.Set<Sys_WorkFlow>().RemoveRange(db.Set<Sys_WorkFlow>());
                db.Add(flow);
                db.AddRange(steps);
                return db.SaveChanges();
            });
            // Build runs after SaveChanges, so it reads the rows just written.
            WorkFlowContainer.Build();
        }

        public static Guid NewOrder(int amount) => Host.InScope(sp =>
        {
            var db = sp.GetRequiredService<FlowTestDbContext>();
            // CreateID 10 makes user 10, the user Submit signs in as, the creator.
            var order = new FlowOrder { Id = Guid.NewGuid(), Amount = amount, CreateID = 10 };
            db.Add(order);
            db.SaveChanges();
            return order.Id;
        });

        /// <summary>Runs job in a request of Host signed in as userId.</summary>
        public static void As(int userId, Action job) => As(userId, () => { job(); return Task.CompletedTask; });

        public static void As(int userId, Func<Task> job)
        {
            FlowTestController.Job = job;
            FlowTestController.Error = null;
            using var client = Host.ClientFor(TestHost.SignToken(userId));
            // Blocks on the in-process request; the job runs on the server side during this call.
            var response = client.PostAsync("/api/flowtest/run", null).Result;
            // A job error is rethrown before the status check, so the test sees the real exception
            // rather than a status code.
            if (FlowTestController.Error != null) ExceptionDispatchInfo.Throw(FlowTestController.Error);
            Assert.True(response.IsSuccessStatusCode, response.StatusCode.ToString());
        }

        /// <summary>Connects userId to the message hub of host; onMessage gets each ReceiveMessage.</summary>
        public static async Task<HubConnection> Listen<T>(TestHost host, int userId, Action<T> onMessage)
        {
            // The test server's own handler serves only HTTP transports, hence long polling; each
            // connect signs a fresh JWT for userId as the access token.
            var connection = new HubConnectionBuilder().WithUrl(new Uri(host.Server.BaseAddress, "hub/message"), o =>
            {
                o.HttpMessageHandlerFactory = _ => host.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
                o.AccessTokenProvider = () => Task.FromResult(TestHost.SignToken(userId));
            }).Build();
            // The handler is attached before StartAsync, so messages sent right after connecting
            // are not missed.
            connection.On("ReceiveMessage", onMessage);
            await connection.StartAsync();
            return connection;
        }

        private static readonly string MailDir = Environment.GetEnvironmentVariable("TORVELIX_MAILDIR") ?? "/tmp/torvelix-maildir";

        /// <summary>The first mail in the Maildir to address, written since since.</summary>
        public static string MailTo(string address, DateTime since = default) => Directory.GetFiles(Path.Combine(MailDir, "new"))
            .Where(x => File.GetLastWriteTimeUtc(x) >= since).Select(File.ReadAllText).FirstOrDefault(x => x.Contains("To: " + address));

        /// <summary>Loads the record in the request and decides its current step.</summary>
        public static WebResponseContent Audit(int userId, Guid id, AuditStatus status, FlowWriteState state = FlowWriteState.审批)
        {
            WebResponseContent result = null;
            // The record is loaded inside the request, so the audit runs as userId with remark "r"
            // plus the id, for example r11.
            As(userId, () => result = WorkFlowDb.FindEntityById<FlowOrder>(id).Audit(status, "r" + userId, flowWriteState: state));
            return result;
        }

        /// <summary>
        /// Matches the instance by the record key as a string and includes its steps; null when the
        /// record has no flow.
        /// </summary>
        public static Sys_WorkFlowTable Flow(Guid id) => Host.InScope(sp =>
            sp.GetRequiredService<SysDbContext>().Set<Sys_WorkFlowTable>().Include(x => x.Sys_WorkFlowTableStep).FirstOrDefault(x => x.WorkTableKey == id.ToString()));

        /// <summary>
        /// First throws when the order does not exist.
        /// </summary>
        public static FlowOrder Order(Guid id) => Host.InScope(sp => sp.GetRequiredService<FlowTestDbContext>().Set<FlowOrder>().First(x => x.Id == id));

        public static List<Sys_WorkFlowTableAuditLog> Logs(Guid flowTableId) => Host.InScope(sp =>
            sp.GetRequiredService<SysDbContext>().Set<Sys_WorkFlowTableAuditLog>().Where(x => x.WorkFlowTable_Id == flowTableId).ToList());
    }
}
