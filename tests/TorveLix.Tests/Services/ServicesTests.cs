/*
 * Integration tests for background services running in a MySQL-backed test host. They cover mail
 * sending and its queue, rate limiting, the performance monitor and its SignalR broadcast, WeChat
 * template messages, the action change log, and annotation-based parameter checks. Host enables
 * the monitor, points the WeChat client at a local endpoint with test credentials, and turns on
 * change logging for Sys_User. Work done in the background is awaited by polling through WaitFor.
 * Delivered mail is found by scanning the Maildir's "new" folder for a matching Subject header.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Mail;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using TorveLix.Core.BackgroundServices.mail;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Log;
using TorveLix.Core.PerformanceMonitor;
using TorveLix.Core.SignalR;
using TorveLix.Core.WeChat;
using TorveLix.Entity.DomainModels;
using Xunit;

namespace TorveLix.Tests.Services
{
    /// <summary>
    /// The MaxLength(3) rule on Code makes "abcdef" fail the parameter check.
    /// </summary>
    public class ProbeInput
    {
        [MaxLength(3)]
        public string Code { get; set; }
    }

    [Route("test/services")]
    public class ServicesProbeController : Controller
    {
        [HttpGet("limited")]
        public IActionResult Limited() => Ok("ok");

        [HttpGet("free")]
        public IActionResult Free() => Ok("ok");

        /// <summary>
        /// Both the Range on count and the annotations inside ProbeInput are checked before the
        /// action runs. The action itself always answers status true, so a false status can only
        /// come from the filter.
        /// </summary>
        [HttpGet("check")]
        public IActionResult Check([Range(1, 10)] int count, ProbeInput input) => Json(new { status = true });
    }

    /// <summary>Needs aiosmtpd on 127.0.0.1:2525 (Maildir TORVELIX_MAILDIR, size limit 1000000) and stubs/wechat on 127.0.0.1:18089, as .ci/run starts them.</summary>
    public class ServicesTests
    {
        private const string WechatApi = "http://127.0.0.1:18089";
        /// <summary>
        /// Falls back to a fixed path under /tmp when the variable is unset.
        /// </summary>
        private static readonly string MailDir = Environment.GetEnvironmentVariable("TORVELIX_MAILDIR") ?? "/tmp/torvelix-maildir";

        /// <summary>
        /// ActionLogTables lists only Sys_User, which is why the change-log test expects Sys_User
        /// rows only.
        /// </summary>
        private static TestHost Host() => TestHost.For("MySql", new()
        {
            ["montior"] = "1",
            ["wechat:api"] = WechatApi,
            ["wechat:platform_appid"] = "wx-test",
            ["wechat:platform_secret"] = "secret",
            ["ActionLogTables"] = "Sys_User"
        });

        /// <summary>
        /// Calls read every 200 ms until it returns a non-null value, and throws TimeoutException
        /// once the time runs out. The class constraint lets null mean "not yet".
        /// </summary>
        private static async Task<T> WaitFor<T>(Func<T> read, int seconds = 30) where T : class
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(200))
                if (read() is T value) return value;
            throw new TimeoutException();
        }

        /// <summary>
        /// The Subject header must end with CRLF or LF right after the subject, so "-send" doesn't
        /// match a longer subject that merely starts with it. Returns null while the folder doesn't
        /// exist.
        /// </summary>
        private static string Mail(string subject) => Directory.Exists(Path.Combine(MailDir, "new"))
            ? Directory.GetFiles(Path.Combine(MailDir, "new")).Select(File.ReadAllText).FirstOrDefault(x => x.Contains("Subject: " + subject + "\r\n") || x.Contains("Subject: " + subject + "\n"))
            : null;

        [Fact]
        public async Task MailIsQueuedAndDelivered()
        {
            var mail = Host().Services.GetRequiredService<IMailService>();
            string subject = "torvelix-" + Guid.NewGuid().ToString("N");
            // Send takes a comma-separated recipient list, and both addresses appear in the one
            // delivered mail. With false, SendQueuedAsync sends plain text, which shows up as
            // text/plain.
            mail.Send("a@test.local, b@test.local", subject + "-send", "<b>hello</b>");
            await mail.SendQueuedAsync("c@test.local", subject + "-queued", "<i>hi</i>", false);
            string sent = await WaitFor(() => Mail(subject + "-send"));
            Assert.Contains("a@test.local", sent);
            Assert.Contains("b@test.local", sent);
            Assert.Contains("text/html", sent);
            Assert.Contains("text/plain", await WaitFor(() => Mail(subject + "-queued")));

            // SendAsync delivers before it returns, so the mail is checked without waiting. An
            // empty recipient drops the mail without throwing. A body of 1,100,000 characters
            // exceeds the server's size limit and throws SmtpException.
            await mail.SendAsync("d@test.local", subject + "-now", "now");
            Assert.NotNull(Mail(subject + "-now"));
            await mail.SendAsync("", subject + "-empty", "dropped");
            Assert.Null(Mail(subject + "-empty"));
            await Assert.ThrowsAsync<SmtpException>(() => mail.SendAsync("d@test.local", subject + "-big", new string('x', 1100000)));
        }

        /// <summary>Fails the first send of a subject ending in "-flaky", as a short SMTP outage would.</summary>
        private class FlakyMail : MailService, IMailService
        {
            /// <summary>
            /// Static, so a subject's first failure is remembered across instances. HashSet.Add
            /// returns true only the first time a subject is added, so only the first send throws;
            /// a retry goes to the inherited SendAsync.
            /// </summary>
            private static readonly HashSet<string> Failed = new();
            Task IMailService.SendAsync(string email, string subject, string body, bool isHtml) =>
                subject.EndsWith("-flaky") && Failed.Add(subject) ? throw new SmtpException("down") : SendAsync(email, subject, body, isHtml);
        }

        [Fact]
        public async Task QueuedMailIsRetriedAndDrainedOnStop()
        {
            string subject = "torvelix-" + Guid.NewGuid().ToString("N");
            // a host of its own: it is stopped below
            var host = TestHost.For("MySql", new() { ["Mail:Name"] = "TorveLix" }, s => s.AddSingleton<IMailService, FlakyMail>());
            var mail = host.Services.GetRequiredService<IMailService>();
            // The flaky mail arrives only if the queue retries the send after the SmtpException.
            mail.Send("a@test.local", subject + "-flaky", "again");
            Assert.NotNull(await WaitFor(() => Mail(subject + "-flaky")));
            for (int i = 0; i < 20; i++) mail.Send("a@test.local", subject + "-" + i, "queued");
            // The host is disposed right after 20 mails are queued, and all of them are then
            // checked without waiting. This shows that stopping drains the queue.
            host.Dispose();
            Assert.All(Enumerable.Range(0, 20), i => Assert.NotNull(Mail(subject + "-" + i)));
        }

        [Fact]
        public async Task RateLimitsAnswer429()
        {
            // Sets a global limit of 10 and a per-path limit of 2 for the limited endpoint.
            var host = TestHost.For("MySql", new()
            {
                ["RateLimiting:Enabled"] = "true",
                ["RateLimiting:Global:Enabled"] = "true",
                ["RateLimiting:Global:PermitLimit"] = "10",
                ["RateLimiting:Endpoints:0:Paths"] = "test/services/limited",
                ["RateLimiting:Endpoints:0:PermitLimit"] = "2"
            });
            using var client = host.CreateClient();
            var codes = new List<HttpStatusCode>();
            for (int i = 0; i < 3; i++) codes.Add((await client.GetAsync("/test/services/limited")).StatusCode);
            for (int i = 0; i < 5; i++) codes.Add((await client.GetAsync("/test/services/free")).StatusCode);
            // The third call to the limited path gets 429, and all five free calls pass.
            Assert.Equal(new[] { HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.TooManyRequests, HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.OK }, codes);
            HttpResponseMessage response;
            // All 8 requests so far count against the global limit of 10, including the refused
            // one, so at most 2 more free calls pass before one is refused. The refused response's
            // JSON body carries code 429.
            for (int i = 0; (response = await client.GetAsync("/test/services/free")).StatusCode == HttpStatusCode.OK; i++) Assert.True(i < 2);
            Assert.Equal(429, (int)JObject.Parse(await response.Content.ReadAsStringAsync())["code"]);
        }

        [Fact]
        public async Task MonitorCollectsReadsAndBroadcasts()
        {
            var host = Host();
            // Looks back 25 seconds, longer than one 20-second collection round, so the polling
            // finds a recent row or a new one soon.
            DateTime since = DateTime.Now.AddSeconds(-25);
            var row = await WaitFor(() => host.InScope(sp => sp.GetRequiredService<SysDbContext>().Set<Sys_Monitor>().Where(x => x.RecordTime > since).OrderByDescending(x => x.Id).FirstOrDefault()));
            Assert.NotNull(row.CpuUsage);

            using var scope = host.Services.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPerformanceMonitorService>();
            // The live metrics report the same MAC address as the stored row. totalMemory is not
            // "0GB", and gpuInfo is empty.
            var current = JObject.FromObject(await service.GetCurrentMetricsAsync());
            Assert.Equal(row.MacAddress, (string)current["macAddress"]);
            Assert.NotEqual("0GB", (string)current["totalMemory"]);
            Assert.Empty(current["gpuInfo"]);
            // A one-second window around the row's time includes it, and a window from two days to
            // one day earlier doesn't.
            var history = await service.GetHistoricalMetricsAsync(row.RecordTime.AddSeconds(-1), row.RecordTime.AddSeconds(1));
            Assert.Contains(row.Id, JArray.FromObject(history).Select(x => (long)x["Id"]));
            history = await service.GetHistoricalMetricsAsync(row.RecordTime.AddDays(-2), row.RecordTime.AddDays(-1));
            Assert.DoesNotContain(row.Id, JArray.FromObject(history).Select(x => (long)x["Id"]));

            var received = new TaskCompletionSource<string>();
            // The hub is reached through the in-memory test server's handler, with long polling
            // forced so the connection uses plain HTTP requests.
            await using var connection = new HubConnectionBuilder().WithUrl(new Uri(host.Server.BaseAddress, "hubs/performanceMonitor"), o =>
            {
                o.HttpMessageHandlerFactory = _ => host.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
            }).Build();
            // TrySetResult keeps only the first broadcast. The 40-second wait covers two 20-second
            // rounds.
            connection.On<System.Text.Json.JsonElement>("ReceivePerformanceMetrics", x => received.TrySetResult(x.GetRawText()));
            await connection.StartAsync();
            // the collection loop (every 20 s) broadcasts after each round
            Assert.Equal(row.MacAddress, (string)JObject.Parse(await received.Task.WaitAsync(TimeSpan.FromSeconds(40)))["macAddress"]);
        }

        [Fact]
        public async Task WechatSendsTemplates()
        {
            var wechat = Host().Services.GetRequiredService<WechatChannel>();
            using var http = new HttpClient();
            // The endpoint records token requests and sends. The counts taken before and after
            // isolate this test's requests from other tests'.
            var before = JObject.Parse(await http.GetStringAsync(WechatApi + "/received"));
            string template = "tpl-" + Guid.NewGuid().ToString("N");
            var data = new MessageTemplateSendDataDto { first = new MessageTemplateSendDataContentDto { value = "审批" } };
            // A unique template id marks this test's sends. The empty openid is expected to
            // produce no send, so the test waits for exactly two: one to open-1 and one to open-2.
            wechat.Add(new QueueMessage { unionOpenids = new List<string> { "open-1", "" }, TempalteId = template, Data = data });
            await wechat.AddAsync(new QueueMessage { unionOpenids = new List<string> { "open-2" }, TempalteId = template, Data = data });
            var sends = await WaitFor(() =>
            {
                var list = JObject.Parse(http.GetStringAsync(WechatApi + "/received").Result)["sends"].Where(x => (string)x["body"]["template_id"] == template).ToList();
                return list.Count == 2 ? list : null;
            });
            var after = JObject.Parse(await http.GetStringAsync(WechatApi + "/received"));
            // Both messages share one fetched token, so exactly one new token request is recorded,
            // made with the configured appid.
            Assert.Equal(((JArray)before["tokens"]).Count + 1, ((JArray)after["tokens"]).Count);
            Assert.Equal("wx-test", (string)after["tokens"].Last["appid"]);
            Assert.Equal(new[] { "open-1", "open-2" }, sends.Select(x => (string)x["body"]["touser"]));
            Assert.All(sends, x => Assert.Equal("审批", (string)x["body"]["data"]["first"]["value"]));

            // a refused token is asked for again, not kept
            var refused = TestHost.For("MySql", new() { ["wechat:api"] = WechatApi, ["wechat:platform_appid"] = "wx-refused" }).Services.GetRequiredService<WechatChannel>();
            int asked = ((JArray)JObject.Parse(await http.GetStringAsync(WechatApi + "/received"))["tokens"]).Count;
            // Both calls return null, and each makes its own token request, which raises the
            // recorded count by 2.
            Assert.Equal(new string[] { null, null }, new[] { await refused.GetToken(), await refused.GetToken() });
            Assert.Equal(asked + 2, ((JArray)JObject.Parse(await http.GetStringAsync(WechatApi + "/received"))["tokens"]).Count);
        }

        [Fact]
        public async Task ChangeLogStoresEnabledTables()
        {
            var host = Host();
            string mark = Guid.NewGuid().ToString("N");
            host.InScope(sp =>
            {
                // Only Sys_User is configured, so the Sys_Log entry writes no row. The update
                // writes one row, and WriteRange writes one row per entity, giving 3. The lambda
                // returns 0 only because InScope expects a result.
                var log = sp.GetRequiredService<ActionChangeLog>();
                log.Write(ActionChangeType.Update, new Sys_User { UserName = "old" + mark }, new Sys_User { UserName = "new" + mark }, mark);
                log.WriteRange(ActionChangeType.Delete, new List<Sys_User> { new() { UserName = "a" }, new() { UserName = "b" } }, mark);
                log.Write(ActionChangeType.Add, new Sys_Log { Message = mark }, null, mark);
                return 0;
            });
            var rows = await WaitFor(() =>
            {
                var list = host.InScope(sp => sp.GetRequiredService<SysDbContext>().Set<Sys_ActionLog>().Where(x => x.RequestParameter == mark).OrderBy(x => x.Id).ToList());
                return list.Count >= 3 ? list : null;
            });
            // The extra half-second wait and the recount check that no late fourth row appears
            // after the poll succeeds.
            await Task.Delay(500);
            Assert.Equal(3, host.InScope(sp => sp.GetRequiredService<SysDbContext>().Set<Sys_ActionLog>().Count(x => x.RequestParameter == mark)));
            Assert.Equal(new[] { "Update", "Delete", "Delete" }, rows.Select(x => x.ChangeType));
            // The update row's changed data holds the new user name.
            Assert.Contains("new" + mark, rows[0].ChangedData);
            Assert.All(rows, x => Assert.Equal("Sys_User", x.TableName));
        }

        [Theory]
        [InlineData("count=5&Code=abc", true)]
        [InlineData("count=20&Code=abc", false)]
        [InlineData("count=5&Code=abcdef", false)]
        public async Task ParameterFilterChecksAnnotations(string query, bool status)
        {
            // count=20 breaks Range(1, 10), and Code=abcdef breaks MaxLength(3). A refused request
            // still answers JSON, with status false and a non-empty message.
            using var client = Host().CreateClient();
            var result = JObject.Parse(await client.GetStringAsync("/test/services/check?" + query));
            Assert.Equal(status, (bool)result["status"]);
            if (!status) Assert.False(string.IsNullOrEmpty((string)result["message"]));
        }
    }
}
