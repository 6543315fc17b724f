/*
 * Integration tests that run a form approval workflow end to end against both MySql and PgSql
 * hosts. Each test seeds users and departments with Host and saves a linear step definition with
 * Flow. It then submits as the applicant and calls the manager, operate and sign entry points as
 * chosen users through As. Afterwards it reloads the apply record, its per-node rows and its audit
 * log in fresh scopes and asserts on them. Notifications are checked by collecting SignalR
 * payloads per user and polling with WaitFor, and mail is checked by polling FlowTest.MailTo. Run
 * and the department ids are static, so every test in the class shares them.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Enums;
using TorveLix.Core.FormWorkFlow;
using TorveLix.Core.Utilities;
using TorveLix.Core.WorkFlow;
using TorveLix.Entity.DomainModels;
using TorveLix.Tests.WorkFlow;
using Xunit;

namespace TorveLix.Tests.FormWorkFlow
{
    /// <summary>Form workflow through FormWorkFlowManager/Operate/Sign inside a request of the host. Mail needs aiosmtpd as .ci/run starts it.</summary>
    public class FormWorkFlowTests
    {
        /// <summary>
        /// The ids are contiguous from 6001 to 6007, so Host's loop covers them all. Step values
        /// such as "6002,6003" and the expected rows in SubmitResolvesApprovers refer to these
        /// numbers as text.
        /// </summary>
        const int Applicant = 6001, U2 = 6002, U3 = 6003, U4 = 6004, U5 = 6005, U6 = 6006, U7 = 6007;
        /// <summary>
        /// Eight hex characters are appended to every user name. User names, log remarks and mail
        /// addresses are therefore unique to one run, and the assertions rebuild the same string to
        /// match them.
        /// </summary>
        static readonly string Run = Guid.NewGuid().ToString("N")[..8];
        /// <summary>
        /// D1 is made a child of D0 in Host; D2 stands alone.
        /// </summary>
        static readonly Guid D0 = Guid.NewGuid(), D1 = Guid.NewGuid(), D2 = Guid.NewGuid();

        /// <summary>Users 6001-6007; the applicant is in D1 under D0, U5 in D0, U4 in D2; U3 holds role 61.</summary>
        static TestHost Host(string db)
        {
            var host = TestHost.For(db);
            // Each user is named ff{id}{Run}. Only U3 gets role 61, which the role-typed nodes
            // ("2" with value "61") resolve to.
            for (int id = Applicant; id <= U7; id++) host.SaveUser(id, $"ff{id}{Run}", 1, id == U3 ? new[] { 61 } : new int[0]);
            host.InScope(sp =>
            {
                var ctx = sp.GetRequiredService<SysDbContext>();
                // Earlier links and departments with these ids are deleted first. Host runs once
                // per test with the same static GUIDs, so re-adding them would otherwise duplicate
                // them.
                ctx.Set<Sys_UserDepartment>().Where(x => x.UserId >= Applicant && x.UserId <= U7).ExecuteDelete();
                ctx.Set<Sys_Department>().Where(x => x.DepartmentId == D0 || x.DepartmentId == D1 || x.DepartmentId == D2).ExecuteDelete();
                // Giving D1 the parent D0 is what lets a type 4 node resolve to D0 for the
                // applicant, as SubmitResolvesApprovers asserts.
                ctx.AddRange(new Sys_Department { DepartmentId = D0 }, new Sys_Department { DepartmentId = D1, ParentId = D0 }, new Sys_Department { DepartmentId = D2 });
                // Only the applicant, U5 and U4 get a department; the other users have none.
                foreach (var (user, dept) in new[] { (Applicant, D1), (U5, D0), (U4, D2) })
                    ctx.Add(new Sys_UserDepartment { Id = Guid.NewGuid(), UserId = user, DepartmentId = dept, Enable = 1 });
                // InScope takes a function with a result, so the save count is returned.
                return ctx.SaveChanges();
            });
            return host;
        }

        /// <summary>
        /// StepName is set equal to StepId, which is why notification text can be matched with
        /// "节点【n1】". The arguments map to StepType, StepValue, AuditMethod and SendMail, and attr
        /// selects "node", "cc", "start" or "end".
        /// </summary>
        static Sys_FormWorkFlowStep N(string id, int? type, string value, int? method = null, int? mail = null, string attr = "node") =>
            new() { StepId = id, StepName = id, StepAttrType = attr, StepType = type, StepValue = value, AuditMethod = method, SendMail = mail };

        /// <summary>Saves a definition: start "s", the nodes in order, end "e".</summary>
        static Guid Flow(TestHost host, params Sys_FormWorkFlowStep[] nodes)
        {
            // The caller's nodes are wrapped between an untyped start "s" and an untyped end "e".
            var steps = nodes.Prepend(N("s", null, null, attr: "start")).Append(N("e", null, null, attr: "end")).ToList();
            var flow = new Sys_FormWorkFlow { FormWorkFlow_Id = Guid.NewGuid(), WorkName = "表单" + Guid.NewGuid().ToString("N")[..6], Sys_FormWorkFlowStep = steps };
            // Each step is linked to its neighbours by position. For Flow(host, n1, n2) this gives
            // s(0, parent none, next n1), n1(1, s, n2), n2(2, n1, e) and e(3, n2, none).
            for (int i = 0; i < steps.Count; i++)
            {
                steps[i].FormWorkFlowStep_Id = Guid.NewGuid();
                steps[i].OrderId = i;
                steps[i].ParentId = i > 0 ? steps[i - 1].StepId : null;
                steps[i].NextStepId = i + 1 < steps.Count ? steps[i + 1].StepId : null;
            }
            // The steps are saved with the definition through its navigation collection in one
            // SaveChanges.
            host.InScope(sp => { var ctx = sp.GetRequiredService<SysDbContext>(); ctx.Add(flow); return ctx.SaveChanges(); });
            return flow.FormWorkFlow_Id;
        }

        /// <summary>Runs the action inside a request of the host signed in as userId.</summary>
        static Task<WebResponseContent> As(TestHost host, int userId, Func<Task<WebResponseContent>> action)
        {
            WebResponseContent result = null;
            // FlowTest.Host is static, so it is set before every call so that FlowTest.As uses
            // this test's host.
            FlowTest.Host = host;
            FlowTest.As(userId, async () => result = await action());
            // The returned task is already complete. It carries whatever the action assigned to
            // result by the time FlowTest.As returned, and null otherwise.
            return Task.FromResult(result);
        }

        static async Task<Guid> Submit(TestHost host, Guid flowId, Dictionary<string, string> formData = null)
        {
            // Submission is always made as Applicant, and the response Message serves as the
            // failure text. Data holds the new apply id.
            var result = await As(host, Applicant, () => FormWorkFlowManager.Submit(flowId, formData));
            Assert.True(result.Status, result.Message);
            return (Guid)result.Data;
        }

        /// <summary>
        /// Each call audits a single apply with reason "ok", which NotifiesApproversCcAndMails
        /// later looks for in the result message.
        /// </summary>
        static Task<WebResponseContent> Audit(TestHost host, int userId, Guid id, AuditStatus status, FlowWriteState state = FlowWriteState.审批) =>
            As(host, userId, () => FormWorkFlowManager.Audit(new AuditParam { Ids = new() { id }, AuditStatus = status, AuditReason = "ok", FlowWriteState = state }));

        /// <summary>
        /// AsNoTracking in a new scope means each call reads committed state rather than cached
        /// entities. First throws if the apply is missing.
        /// </summary>
        static Sys_FormWorkFlowApply Load(TestHost host, Guid id) => host.InScope(sp => sp.GetRequiredService<SysDbContext>().Set<Sys_FormWorkFlowApply>()
            .AsNoTracking().Include(x => x.Sys_FormWorkFlowApplyStep).First(x => x.FormWorkFlowApply_Id == id));

        /// <summary>
        /// Log entries are ordered by CreateDate, so Single and Last in the tests refer to the
        /// newest remarks.
        /// </summary>
        static List<Sys_FormWorkFlowAuditLog> Logs(TestHost host, Guid id) => host.InScope(sp => sp.GetRequiredService<SysDbContext>()
            .Set<Sys_FormWorkFlowAuditLog>().Where(x => x.FormWorkFlowApply_Id == id).OrderBy(x => x.CreateDate).ToList());

        /// <summary>"type:value" of a node's rows</summary>
        static string Rows(Sys_FormWorkFlowApply apply, string stepId) => string.Join("|", apply.Sys_FormWorkFlowApplyStep
            .Where(x => x.StepId == stepId).Select(x => $"{x.StepType}:{x.StepValue}:{x.AuditStatus}").OrderBy(x => x));

        /// <summary>
        /// Payloads arrive on SignalR callbacks, so each is parsed to a JObject and added under a
        /// lock on the list. Message reads the list under the same lock.
        /// </summary>
        static Task<HubConnection> Listen(TestHost host, int userId, List<JObject> received) =>
            FlowTest.Listen<System.Text.Json.JsonElement>(host, userId, x => { lock (received) received.Add(JObject.Parse(x.GetRawText())); });

        /// <summary>
        /// The read is polled every 200 ms until it returns a non-null string, and a
        /// TimeoutException is thrown after 30 seconds.
        /// </summary>
        static async Task<string> WaitFor(Func<string> read)
        {
            for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; await Task.Delay(200))
                if (read() is string value) return value;
            throw new TimeoutException();
        }

        static string Message(List<JObject> received, NotificationType type, string content)
        {
            // Property names are matched case-insensitively. A payload counts when its type equals
            // the wanted one and its content contains the text. Null is returned otherwise so that
            // WaitFor keeps polling.
            lock (received) return received.FirstOrDefault(x => (int)x.GetValue("notificationType", StringComparison.OrdinalIgnoreCase) == (int)type && ((string)x.GetValue("content", StringComparison.OrdinalIgnoreCase)).Contains(content))?.ToString();
        }

        /// <summary>
        /// The mailbox address is built from the same user name that Host saved.
        /// </summary>
        static string Mail(int userId) => FlowTest.MailTo($"ff{userId}{Run}@test.local");

        /// <summary>
        /// Each test runs once per database provider.
        /// </summary>
        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task SubmitResolvesApprovers(string db)
        {
            var host = Host(db);
            // The definition holds one node of each approver kind: users, role, department,
            // applicant (6), applicant's department (4), form field (8), a cc node, and two
            // placeholder kinds (9, 10).
            Guid flow = Flow(host, N("n1", 1, "6002,6003"), N("n2", 2, "61"), N("n3", 3, D2.ToString()), N("n4", 6, null), N("n5", 4, null),
                N("n6", 8, "{\"field\":\"manager\",\"type\":1}"), N("c1", 1, "6007", attr: "cc"), N("n7", 9, null), N("n8", 10, null));
            // Submission fails when the form lacks the field named by n6, and also when the field
            // holds an empty JSON array. The key "Manager" still satisfies field "manager", as the
            // third submit shows.
            Assert.False((await As(host, Applicant, () => FormWorkFlowManager.Submit(flow, new()))).Status);
            Assert.False((await As(host, Applicant, () => FormWorkFlowManager.Submit(flow, new() { ["Manager"] = "[]" }))).Status);
            Guid id = await Submit(host, flow, new() { ["Manager"] = "[\"6006\"]" });
            var apply = Load(host, id);
            // A new apply is under review at the first node, with the applicant as creator.
            Assert.Equal(((byte)FlowApplyAuditState.审核中, "n1", Applicant), (apply.AuditStatus.Value, apply.CurrentStepId, apply.CreateID.Value));
            // Each entry is the sorted, "|"-joined list of StepType:StepValue:AuditStatus for a
            // node, where an empty status means not audited yet. "6002,6003" splits into one row
            // per user. Type 6 becomes user 6001, type 4 becomes department D0 (the parent of the
            // applicant's D1), and type 8 becomes user 6006 from the form. Types 9 and 10 keep
            // empty values.
            Assert.Equal(new[] { "1:6002:|1:6003:", "2:61:", $"3:{D2}:", "1:6001:", $"3:{D0}:", "1:6006:", "1:6007:", "9::", "10::" },
                new[] { "n1", "n2", "n3", "n4", "n5", "n6", "c1", "n7", "n8" }.Select(x => Rows(apply, x)));
            // Submission writes exactly one log entry.
            Assert.Equal($"[ff{Applicant}{Run}]提交了数据", Logs(host, id).Single().Remark);
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task AuditOrSignCountersignNotPassBackTerminate(string db)
        {
            var host = Host(db);
            // n2 takes its approvers from form field m and has AuditMethod 1. The asserts show
            // that it needs every listed user, whereas n1 advances on any one of them.
            Guid flow = Flow(host, N("n1", 1, "6002,6003"), N("n2", 8, "{\"field\":\"m\",\"type\":1}", method: 1));
            var form = new Dictionary<string, string> { ["m"] = "6002,6004" };
            Guid id = await Submit(host, flow, form);
            // U4 is not an approver of n1, so its audit fails.
            Assert.False((await Audit(host, U4, id, AuditStatus.审核通过)).Status);
            Assert.True((await Audit(host, U2, id, AuditStatus.审核通过)).Status);
            Assert.Equal("n2", Load(host, id).CurrentStepId);
            // U2 approving n2 leaves it current, because U4 has not yet approved.
            await Audit(host, U2, id, AuditStatus.审核通过);
            Assert.Equal(("n2", (byte)FlowApplyAuditState.审核中), (Load(host, id).CurrentStepId, Load(host, id).AuditStatus.Value));
            await Audit(host, U4, id, AuditStatus.审核通过);
            var apply = Load(host, id);
            Assert.Equal(("e", (byte)FlowApplyAuditState.审核通过), (apply.CurrentStepId, apply.AuditStatus.Value));
            // U3's n1 row stays unaudited because U2's approval alone moved the apply on.
            Assert.Equal(("1:6002:1|1:6003:", "1:6002:1|1:6004:1"), (Rows(apply, "n1"), Rows(apply, "n2")));
            // The four entries are one submit plus three successful audits.
            Assert.Equal(4, Logs(host, id).Count);

            id = await Submit(host, flow, form);
            // One rejection at n1 fails the whole apply.
            await Audit(host, U3, id, AuditStatus.审核未通过);
            Assert.Equal((byte)FlowApplyAuditState.审核未通过, Load(host, id).AuditStatus);

            id = await Submit(host, flow, form);
            await Audit(host, U3, id, AuditStatus.审核通过);
            // Rejecting with 回退上一级节点 returns to n1 and clears n1's statuses.
            Assert.True((await Audit(host, U4, id, AuditStatus.驳回, FlowWriteState.回退上一级节点)).Status);
            apply = Load(host, id);
            Assert.Equal(("n1", (byte)FlowApplyAuditState.审核中, "1:6002:|1:6003:"), (apply.CurrentStepId, apply.AuditStatus.Value, Rows(apply, "n1")));

            await Audit(host, U2, id, AuditStatus.审核通过);
            await Audit(host, U2, id, AuditStatus.审核通过);
            // 审核未通过 with 重新开始 returns to n1 and clears the rows of both nodes.
            await Audit(host, U4, id, AuditStatus.审核未通过, FlowWriteState.重新开始);
            apply = Load(host, id);
            Assert.Equal(("n1", "1:6002:|1:6003:", "1:6002:|1:6004:"), (apply.CurrentStepId, Rows(apply, "n1"), Rows(apply, "n2")));
            await Audit(host, U2, id, AuditStatus.终止, FlowWriteState.终止);
            Assert.Equal((byte)FlowApplyAuditState.终止, Load(host, id).AuditStatus);
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task AntiAuditRestartAndCancel(string db)
        {
            var host = Host(db);
            Guid flow = Flow(host, N("n1", 1, "6002"), N("n2", 1, "6004"));
            Guid id = await Submit(host, flow);
            await Audit(host, U2, id, AuditStatus.审核通过);
            await Audit(host, U4, id, AuditStatus.审核通过);
            // After completion, the n1 approver reopens step n2. n1 keeps its approval and only n2
            // is reset.
            Assert.True((await As(host, U2, () => FormWorkFlowOperate.AntiAudit(new AntiData { Key = id, StepId = "n2", AuditReason = "again" }))).Status);
            var apply = Load(host, id);
            Assert.Equal(("n2", (byte)FlowApplyAuditState.审核中, "1:6002:1", "1:6004:"), (apply.CurrentStepId, apply.AuditStatus.Value, Rows(apply, "n1"), Rows(apply, "n2")));
            // With the key as text and the second argument true, the apply goes back to 待提交 at n1
            // and n1's row is reset.
            await As(host, U2, () => FormWorkFlowOperate.AntiAudit(new AntiData { Key = id.ToString() }, true));
            apply = Load(host, id);
            Assert.Equal(("n1", (byte)FlowApplyAuditState.待提交, "1:6002:"), (apply.CurrentStepId, apply.AuditStatus.Value, Rows(apply, "n1")));

            // CancelAudit with -1 is refused for U5, who is not the applicant. For the applicant
            // it terminates the apply and logs the remark.
            Assert.False((await As(host, U5, () => FormWorkFlowOperate.CancelAudit(new AntiData { Key = id }, -1))).Status);
            Assert.True((await As(host, Applicant, () => FormWorkFlowOperate.CancelAudit(new AntiData { Key = id }, -1))).Status);
            Assert.Equal((byte)FlowApplyAuditState.终止, Load(host, id).AuditStatus);
            Assert.Equal($"[ff{Applicant}{Run}]终止了流程", Logs(host, id).Last().Remark);
            // Once terminated, neither a second cancel nor an anti-audit succeeds.
            Assert.False((await As(host, Applicant, () => FormWorkFlowOperate.CancelAudit(new AntiData { Key = id }, -1))).Status);
            Assert.False((await As(host, U2, () => FormWorkFlowOperate.AntiAudit(new AntiData { Key = id, StepId = "n1" }))).Status);

            id = await Submit(host, flow);
            await Audit(host, U2, id, AuditStatus.审核通过);
            // CancelAudit with 0 after one approval withdraws the apply to 待提交 at its first node.
            Assert.Equal("撤回成功", (await As(host, Applicant, () => FormWorkFlowOperate.CancelAudit(new AntiData { Key = id, AuditReason = "no" }, 0))).Message);
            apply = Load(host, id);
            Assert.Equal(("n1", (byte)FlowApplyAuditState.待提交), (apply.CurrentStepId, apply.AuditStatus.Value));
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task UrgeTellsCurrentApprovers(string db)
        {
            var host = Host(db);
            var received = new List<JObject>();
            // The listener is opened before submitting so the urge notification cannot arrive
            // unseen. U3 is the approver through role 61.
            await using var connection = await Listen(host, U3, received);
            Guid id = await Submit(host, Flow(host, N("n1", 2, "61")));
            // UrgentAudit returns synchronously, so its result is wrapped in a completed task. Ids
            // are passed as text.
            Assert.True((await As(host, Applicant, () => Task.FromResult(FormWorkFlowOperate.UrgentAudit(new object[] { id.ToString() })))).Status);
            Assert.Equal($"ff{Applicant}{Run},催办了流程", Logs(host, id).Last().Remark);
            await WaitFor(() => Message(received, NotificationType.审批, "节点【n1】"));
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task SetApproverOfPlaceholderNodes(string db)
        {
            var host = Host(db);
            Guid id = await Submit(host, Flow(host, N("n1", 1, "6002"), N("n2", 10, null), N("n3", 9, null)));
            // Approval is blocked while the next node, of type 10, has no approver.
            Assert.Equal("请先设置下一个节点的审批人信息后再审批", (await Audit(host, U2, id, AuditStatus.审核通过)).Message);
            // The asserts show that a type 10 node is set by the current node's approver (U2) and
            // a type 9 node by the applicant, and not the other way round.
            Assert.False((await As(host, Applicant, () => FormWorkFlowOperate.SetStepApprover(id, "n2", 1, "6003,6004"))).Status);
            Assert.False((await As(host, U2, () => FormWorkFlowOperate.SetStepApprover(id, "n3", 1, "6003"))).Status);
            Assert.True((await As(host, U2, () => FormWorkFlowOperate.SetStepApprover(id, "n2", 1, "6003,6004"))).Status);
            // Type 6 with a null value resolves to the applicant, giving row 1:6001.
            Assert.True((await As(host, Applicant, () => FormWorkFlowOperate.SetStepApprover(id, "n3", 6, null))).Status);
            var apply = Load(host, id);
            Assert.Equal(("1:6003:|1:6004:", "1:6001:"), (Rows(apply, "n2"), Rows(apply, "n3")));
            Assert.True((await Audit(host, U2, id, AuditStatus.审核通过)).Status);
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task SignCurrentBeforeAfter(string db)
        {
            var host = Host(db);
            Guid id = await Submit(host, Flow(host, N("n1", 1, "6002"), N("n2", 1, "6004")));
            // Every sign call names n1 as the current step and AuditType 1 with one row. Only the
            // sign type, user and row differ.
            Task<WebResponseContent> Sign(int user, string type, string stepName, string stepId, string value) => As(host, user, () => FormWorkFlowSign.Sign(new FormWorkFlowSignInfo
            {
                SignType = type, FormWorkFlowApply_Id = id, CurrentStepId = "n1", StepName = stepName, AuditType = 1,
                Rows = new() { new Sys_FormWorkFlowApplyStep { StepId = stepId, StepName = stepName, StepValue = value, OrderId = 1 } }
            }));
            // A "current" sign by U2 hands n1 to 6003, as Rows(apply, "n1") later shows.
            Assert.True((await Sign(U2, "current", "n1", null, "6003")).Status);
            // U3, now n1's approver, inserts b1 before n1, and b1 becomes the current step.
            Assert.True((await Sign(U3, "before", "b1", "b1", "6005")).Status);
            // U5, as b1's approver, inserts a1 after n1.
            Assert.True((await Sign(U5, "after", "a1", "a1", "6006")).Status);
            var apply = Load(host, id);
            var chain = new List<string>();
            // The chain is walked by following the first next step from "s". It is then compared
            // with the OrderId order to show that links and numbering agree.
            for (var step = apply.Sys_FormWorkFlowApplyStep.First(x => x.StepId == "s"); step != null; step = FormWorkFlowGeneric.GetNextStep(apply, step).FirstOrDefault())
                chain.Add(step.StepId);
            Assert.Equal("s,b1,n1,a1,n2,e", string.Join(",", chain));
            Assert.Equal("s,b1,n1,a1,n2,e", string.Join(",", apply.Sys_FormWorkFlowApplyStep.OrderBy(x => x.OrderId).Select(x => x.StepId)));
            Assert.Equal(("b1", "1:6003:"), (apply.CurrentStepId, Rows(apply, "n1")));
            // Approving b1 moves the apply on to n1.
            Assert.True((await Audit(host, U5, id, AuditStatus.审核通过)).Status);
            Assert.Equal("n1", Load(host, id).CurrentStepId);
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task SignBeforeACountersignNodeMovesAllItsRows(string db)
        {
            var host = Host(db);
            Guid id = await Submit(host, Flow(host, N("n1", 1, "6002,6003"), N("n2", 1, "6004")));
            Assert.True((await As(host, U2, () => FormWorkFlowSign.Sign(new FormWorkFlowSignInfo { SignType = "before", FormWorkFlowApply_Id = id, CurrentStepId = "n1", StepName = "b1", AuditType = 1,
                Rows = new() { new Sys_FormWorkFlowApplyStep { StepId = "b1", StepName = "b1", StepValue = "6005" } } }))).Status);
            // Both countersign rows of n1 move to OrderId 2, after s (0) and the inserted b1 (1).
            Assert.Equal(new int?[] { 2, 2 }, Load(host, id).Sys_FormWorkFlowApplyStep.Where(x => x.StepId == "n1").Select(x => x.OrderId));
        }

        [Theory, InlineData("MySql"), InlineData("PgSql")]
        public async Task NotifiesApproversCcAndMails(string db)
        {
            var host = Host(db);
            // A listener is opened for every user expected to hear something, before submitting.
            var received = new Dictionary<int, List<JObject>> { [U2] = new(), [U4] = new(), [U7] = new(), [Applicant] = new() };
            var connections = new List<HubConnection>();
            foreach (var item in received) connections.Add(await Listen(host, item.Key, item.Value));
            // Only n2 has SendMail set, so U4 gets a mail; the applicant's mail follows the final
            // approval.
            Guid id = await Submit(host, Flow(host, N("n1", 1, "6002"), N("c1", 1, "6007", attr: "cc"), N("n2", 1, "6004", mail: 1)));
            await WaitFor(() => Message(received[U2], NotificationType.业务流程提醒, "节点【n1】"));
            await Audit(host, U2, id, AuditStatus.审核通过);
            // The cc node c1 notifies U7 once n1 is approved.
            await WaitFor(() => Message(received[U7], NotificationType.业务流程抄送, "节点【c1】"));
            await WaitFor(() => Message(received[U4], NotificationType.业务流程提醒, "节点【n2】"));
            await WaitFor(() => Mail(U4));
            await Audit(host, U4, id, AuditStatus.审核通过);
            // The final message carries the result and the reason "ok" passed by Audit.
            await WaitFor(() => Message(received[Applicant], NotificationType.业务流程提醒, "审批流程【审核通过】,审批结果：【ok】"));
            await WaitFor(() => Mail(Applicant));
            foreach (var connection in connections) await connection.DisposeAsync();
        }
    }
}
