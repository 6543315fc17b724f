/*
 * End-to-end tests of the workflow engine on MySQL and PostgreSQL through FlowTest. Each test
 * starts or reuses the flow host and replaces the flow definition. It submits orders as user 10
 * and audits them as other users inside requests. It then checks the stored flow instance, its
 * steps, the order's audit fields, the audit logs, hub messages and mail. Together they cover step
 * filters at submit, table-attribute naming, countersign, reject, send back, terminate, restart,
 * anti-update, approver kinds, notifications, and the log, history, delete and step-sync helpers.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.SignalR;
using TorveLix.Core.Utilities;
using TorveLix.Core.WorkFlow;
using TorveLix.Core.WorkFlow.Extensions;
using TorveLix.Entity.DomainModels;
using Xunit;
using static TorveLix.Tests.WorkFlow.FlowTest;

namespace TorveLix.Tests.WorkFlow
{
    public class WorkFlowTests
    {
        /// <summary>
        /// Submits a new order into the flow as its creator, user 10; a failed submit fails the
        /// test with the returned message.
        /// </summary>
        private static Guid Submit(int amount)
        {
            Guid id = NewOrder(amount);
            WebResponseContent result = null;
            As(10, () => result = WorkFlowAddProccessExtensions.AddProcese(WorkFlowDb.FindEntityById<FlowOrder>(id)));
            Assert.True(result.Status, result.Message);
            return id;
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public void AddProceseCopiesTheStepsTheRecordMeetsWithTheSubmitLog(string db)
        {
            Start(db);
            // The big node applies only when Amount > 1000, so the 500 order skips it and the 5000
            // order keeps it.
            Define(null, Node("n1", StepType.user, "11"), Node("big", StepType.user, "12", filters: "[{\"Field\":\"Amount\",\"Value\":\"1000\",\"FilterType\":\">\"}]"), Node("n2", StepType.user, "11"));
            Guid small = Submit(500), big = Submit(5000);

            var flow = Flow(small);
            Assert.Equal(new[] { "start", "n1", "n2", "end" }, flow.Sys_WorkFlowTableStep.OrderBy(x => x.OrderId).Select(x => x.StepId));
            Assert.Contains("big", Flow(big).Sys_WorkFlowTableStep.Select(x => x.StepId));
            // After submit, the instance sits on the first node with status 2 and the registered
            // name, and the order gets the same status.
            Assert.Equal(("n1", 2, "测试单据"), (flow.CurrentStepId, flow.AuditStatus.Value, flow.WorkTableName));
            Assert.Equal(2, Order(small).AuditStatus);
            var log = Assert.Single(Logs(flow.WorkFlowTable_Id));
            // The single log is the submit, with status 0 and the creator's name flow10 in its
            // remark.
            Assert.Equal((0, "[flow10]提交了数据"), (log.AuditStatus.Value, log.Remark));
            WebResponseContent again = null;
            // A record that already has a flow instance must not be submitted again.
            As(10, () => again = WorkFlowAddProccessExtensions.AddProcese(WorkFlowDb.FindEntityById<FlowOrder>(small)));
            Assert.False(again.Status);
            // the step's filters decide when no predicate is given
            var filters = new List<FieldFilter> { new() { Field = "Amount", Value = "1000", FilterType = ">" } };
            // With the 500 order the filter Amount > 1000 fails and with the 5000 order it holds,
            // giving (false, true).
            Assert.Equal((false, true), (filters.CheckFilter(new List<FlowOrder> { Order(small) }, null), filters.CheckFilter(new List<FlowOrder> { Order(big) }, null)));
        }

        [Fact]
        public void AFlowTableNamedByItsTableAttributeGetsItsFlow()
        {
            // MySql only; Define replaces FlowOrder's definition with one keyed by
            // flow_named_order, the Table attribute's name rather than the class name.
            Start("MySql");
            WorkFlowContainer.Registry.Register(typeof(NamedFlowOrder), "命名单据", AuditStatus.待审核);
            Define("flow_named_order", null, Node("n1", StepType.user, "11"));
            var order = new NamedFlowOrder { Id = Guid.NewGuid() };
            Host.InScope(sp => { var db = sp.GetRequiredService<FlowTestDbContext>(); db.Add(order); return db.SaveChanges(); });
            WebResponseContent result = null;
            As(10, () => result = WorkFlowAddProccessExtensions.AddProcese(WorkFlowDb.FindEntityById<NamedFlowOrder>(order.Id)));
            Assert.True(result.Status, result.Message);
            Assert.Equal("n1", Flow(order.Id).CurrentStepId);
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public void PassMovesOnCountersignWaitsForAllAndTheLastPassApproves(string db)
        {
            Start(db);
            // The sign node lists users 14 and 15 with auditMethod 1; the asserts below require
            // both passes before the flow moves to n2.
            Define(null, Node("sign", StepType.user, "14,15", auditMethod: 1), Node("n2", StepType.user, "11"));
            Guid id = Submit(1);
            Assert.True(Audit(14, id, AuditStatus.审核通过).Status);
            Assert.Equal("sign", Flow(id).CurrentStepId);
            var r15 = Audit(15, id, AuditStatus.审核通过); Assert.True(r15.Status, r15.Message);
            Assert.Equal("n2", Flow(id).CurrentStepId);
            // AuditDate stays null while a node is still pending.
            Assert.Null(Order(id).AuditDate);
            Assert.True(Audit(11, id, AuditStatus.审核通过).Status);
            var flow = Flow(id);
            // After the last pass, the current step id becomes 审核完成 and the flow status 1, and the
            // order gets status 1 and an AuditDate.
            Assert.Equal(("审核完成", 1), (flow.CurrentStepId, flow.AuditStatus.Value));
            Assert.Equal(1, Order(id).AuditStatus);
            Assert.NotNull(Order(id).AuditDate);
            // ThenBy(StepValue) fixes the order among passed rows with equal OrderId, so 14 comes
            // before 15 and then 11.
            Assert.Equal(new int?[] { 14, 15, 11 }, flow.Sys_WorkFlowTableStep.Where(x => x.AuditStatus == 1).OrderBy(x => x.OrderId).ThenBy(x => x.StepValue).Select(x => x.AuditId));
            // rewriting the instance writes the steps' cleared statuses
            flow.Sys_WorkFlowTableStep.ForEach(x => x.AuditStatus = null);
            // Rewrites, as user 10, the instance whose step statuses were cleared only in memory;
            // the read that follows checks they reached the database.
            As(10, () => WorkFlowDb.UpdateRewriteFlow(flow, Order(id), false));
            Assert.All(Flow(id).Sys_WorkFlowTableStep, x => Assert.Null(x.AuditStatus));
        }

        /// <summary>
        /// Each row gives database, decision, n2's refuse and back options, write state, then the
        /// expected current step, flow status and order status. For example, a reject with refuse 1
        /// returns to n1 with 2 and 2, refuse 2 returns to n1 but sets the order to 0, and a reject
        /// with neither option leaves no current step with 3 and 3.
        /// </summary>
        [Theory]
        [InlineData("MySql", AuditStatus.审核未通过, 1, null, FlowWriteState.审批, "n1", 2, 2)]
        [InlineData("PgSql", AuditStatus.驳回, null, 1, FlowWriteState.审批, "n1", 2, 2)]
        [InlineData("MySql", AuditStatus.审核未通过, 2, null, FlowWriteState.审批, "n1", 2, 0)]
        [InlineData("PgSql", AuditStatus.驳回, null, 2, FlowWriteState.审批, "n1", 2, 0)]
        [InlineData("MySql", AuditStatus.审核未通过, null, null, FlowWriteState.审批, null, 3, 3)]
        [InlineData("PgSql", AuditStatus.审核通过, null, null, FlowWriteState.回退上一级节点, "n1", 2, 2)]
        [InlineData("MySql", AuditStatus.审核通过, null, null, FlowWriteState.终止, "n2", 5, 5)]
        [InlineData("PgSql", AuditStatus.审核通过, null, null, FlowWriteState.重新开始, "n1", 9, 9)]
        public void RejectSendBackTerminateAndRestart(string db, AuditStatus status, int? refuse, int? back, FlowWriteState state, string step, int flowStatus, int recordStatus)
        {
            Start(db);
            Define(null, Node("n1", StepType.user, "11"), Node("n2", StepType.user, "11", refuse: refuse, back: back), Node("n3", StepType.user, "11"));
            Guid id = Submit(1);
            // The first pass moves the flow from n1 to n2, so the decision under test is made on
            // n2.
            Audit(11, id, AuditStatus.审核通过);
            Assert.True(Audit(11, id, status, state).Status);
            var flow = Flow(id);
            Assert.Equal((step, flowStatus, recordStatus), (flow.CurrentStepId, flow.AuditStatus.Value, Order(id).AuditStatus.Value));
            // Whenever the flow goes back to n1, every step's status must be cleared.
            if (step == "n1")
                Assert.All(flow.Sys_WorkFlowTableStep, x => Assert.Null(x.AuditStatus));
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public void AntiUpdateSendsBackToAStepAndRestarts(string db)
        {
            Start(db);
            Define(null, Node("n1", StepType.user, "11"), Node("n2", StepType.user, "11"), Node("n3", StepType.user, "11"));
            Guid id = Submit(1);
            Audit(11, id, AuditStatus.审核通过);
            Audit(11, id, AuditStatus.审核通过);
            WebResponseContent result = null;
            // Anti-update after n1 and n2 passed sends the flow back to n2 with status 10 on flow
            // and order; only n1 keeps a status, and a log remark names the reason and node.
            As(11, () => result = new AntiData { StepId = "n2", AuditReason = "改" }.AntiUpdate(WorkFlowDb.FindEntityById<FlowOrder>(id), nameof(FlowOrder)));
            Assert.True(result.Status, result.Message);
            var flow = Flow(id);
            Assert.Equal(("n2", 10, 10), (flow.CurrentStepId, flow.AuditStatus.Value, Order(id).AuditStatus.Value));
            Assert.Equal(new[] { "n1" }, flow.Sys_WorkFlowTableStep.Where(x => x.AuditStatus != null).Select(x => x.StepId));
            Assert.Contains(Logs(flow.WorkFlowTable_Id), x => x.Remark == "反审:改,退回节点[n2]");
            // With restart: true, the flow returns to n1 with status 9 and all step statuses
            // cleared, the same outcome as the 重新开始 row above.
            As(11, () => result = new AntiData().AntiUpdate(WorkFlowDb.FindEntityById<FlowOrder>(id), nameof(FlowOrder), restart: true));
            flow = Flow(id);
            Assert.Equal(("n1", 9, 9), (flow.CurrentStepId, flow.AuditStatus.Value, Order(id).AuditStatus.Value));
            Assert.All(flow.Sys_WorkFlowTableStep, x => Assert.Null(x.AuditStatus));
        }

        [Fact]
        public async Task ARestartBackToDraftNotifiesTheCreator()
        {
            Start("PgSql");
            // Registers FlowOrder again with 草稿 after Start's registration; the next Start
            // registers 待审核 again.
            WorkFlowContainer.Registry.Register(typeof(FlowOrder), "测试单据", AuditStatus.草稿);
            Define(null, Node("n1", StepType.user, "11"));
            Guid id = Submit(1);
            var received = new List<MessageNotification>();
            // User 10, the creator, listens before the restart; the list is locked because the
            // callback runs off the test thread.
            await using var connection = await Listen<MessageNotification>(Host, 10, m => { lock (received) received.Add(m); });
            As(11, () => new AntiData().AntiUpdate(WorkFlowDb.FindEntityById<FlowOrder>(id), nameof(FlowOrder), restart: true));
            // Polls up to 100 times at 100 ms, about 10 seconds, until a message arrives.
            for (int i = 0; i < 100 && received.Count == 0; i++) await Task.Delay(100);
            Assert.Equal("[测试单据]反审回退", Assert.Single(received).Content);
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public void ApproversByUserRoleAndDepartmentDecideTheirStep(string db)
        {
            Start(db);
            // One node per approver kind: user 11 by id, role 5 held only by user 12, and Dept
            // linked to user 13.
            Define(null, Node("user", StepType.user, "11"), Node("role", StepType.role, "5"), Node("dept", StepType.department, Dept.ToString()));
            Guid id = Submit(1);
            bool strangerMayDecide = true;
            // User 13 lacks role 5, so the role check made in 13's request must return false.
            As(13, () => strangerMayDecide = WorkFlowManager.CheckAuditUserValue((int)StepType.role, "5"));
            Assert.False(strangerMayDecide);
            Audit(11, id, AuditStatus.审核通过);
            Audit(12, id, AuditStatus.审核通过);
            Audit(13, id, AuditStatus.审核通过);
            var flow = Flow(id);
            Assert.Equal(1, flow.AuditStatus);
            Assert.Equal(new int?[] { 11, 12, 13 }, flow.Sys_WorkFlowTableStep.Where(x => x.StepAttrType == "node").OrderBy(x => x.OrderId).Select(x => x.AuditId));
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public async Task NextApproversGetTheMessageAndTheMailWhenTheStepAsks(string db)
        {
            Start(db);
            // Only the start step has SendMail 1, so the approver reached from it (11) gets mail,
            // while the one reached from n1 (12) gets only the hub message.
            Define(1, Node("n1", StepType.user, "11"), Node("n2", StepType.role, "5"));
            var received = new List<(int, MessageNotification)>();
            var connections = new List<HubConnection>();
            foreach (int user in new[] { 11, 12 })
                connections.Add(await Listen<MessageNotification>(Host, user, m => { lock (received) received.Add((user, m)); }));
            // Set one second back, so mail written just before this moment still passes the time
            // filter.
            var since = DateTime.UtcNow.AddSeconds(-1);
            try
            {
                Guid id = Submit(1);
                Audit(11, id, AuditStatus.审核通过);
                // Waits up to about 10 seconds for both hub messages and user 11's mail.
                for (int i = 0; i < 100 && (received.Count < 2 || MailTo("flow11@test.local", since) == null); i++) await Task.Delay(100);
                Assert.Equal(new[] { 11, 12 }, received.Select(x => x.Item1).OrderBy(x => x));
                Assert.All(received, x => Assert.Equal((id.ToString(), nameof(FlowOrder)), (x.Item2.TableKey, x.Item2.TableName)));
                Assert.NotNull(MailTo("flow11@test.local", since));
                Assert.Null(MailTo("flow12@test.local", since));
            }
            finally
            {
                // Connections are disposed even when an assert fails.
                foreach (var connection in connections) await connection.DisposeAsync();
            }
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public void PlainLogsHistoryDeleteAndStepSync(string db)
        {
            Start(db);
            Define(null, Node("n1", StepType.user, "11"), Node("n2", StepType.user, "11"));
            Guid id = Submit(1), other = Submit(1), key = Guid.NewGuid();
            Audit(11, id, AuditStatus.审核通过);
            List<Sys_WorkFlowTableAuditLog> history = null;
            As(11, () =>
            {
                // These logs use an arbitrary key instead of an instance; the stored rows carry
                // the key as StepId, caller 11 as AuditId and the table name as StepName.
                WorkFlowDb.AddAuditLog<FlowOrder>(new object[] { key }, 1, "ok");
                WorkFlowDb.AddAuditLogAysnc<FlowOrder>(new object[] { key }, 3, "no").GetAwaiter().GetResult();
                var flow = WorkFlowDb.GetTableWorkflow(nameof(FlowOrder), id.ToString());
                // The history of id's instance holds the submit (0) and user 11's pass (1).
                history = WorkFlowDb.GetWorkFlowAuditLogs(flow.WorkFlowTable_Id);
                var n2 = flow.Sys_WorkFlowTableStep.First(x => x.StepId == "n2");
                n2.OrderId = 5;
                flow.CurrentStepId = "n2";
                // One call updates the instance to current step n2, adds a step n9 with OrderId 6
                // and updates n2 to OrderId 5.
                WorkFlowDb.SaveFlowStepSync(new() { flow }, new() { new Sys_WorkFlowTableStep { Sys_WorkFlowTableStep_Id = Guid.NewGuid(), WorkFlowTable_Id = flow.WorkFlowTable_Id, StepId = "n9", OrderId = 6 } }, new() { n2 });
            });
            Assert.Equal(new int?[] { 0, 1 }, history.OrderBy(x => x.AuditStatus).Select(x => x.AuditStatus));
            var logs = Host.InScope(sp => sp.GetRequiredService<SysDbContext>().Set<Sys_WorkFlowTableAuditLog>().Where(x => x.StepId == key.ToString()).ToList());
            Assert.Equal(new[] { (1, "ok", 11, nameof(FlowOrder)), (3, "no", 11, nameof(FlowOrder)) }, logs.OrderBy(x => x.AuditStatus).Select(x => (x.AuditStatus.Value, x.Remark, x.AuditId.Value, x.StepName)));
            var synced = Flow(id);
            Assert.Equal(("n2", 5, 6), (synced.CurrentStepId, synced.Sys_WorkFlowTableStep.First(x => x.StepId == "n2").OrderId.Value, synced.Sys_WorkFlowTableStep.First(x => x.StepId == "n9").OrderId.Value));
            As(11, () =>
            {
                // Exercises both DeleteFlowData overloads, by instance and by a predicate on
                // WorkTableKey; afterwards neither record has a flow.
                WorkFlowDb.DeleteFlowData(WorkFlowDb.GetTableWorkflow(nameof(FlowOrder), id.ToString()));
                WorkFlowDb.DeleteFlowData(x => x.WorkTableKey == other.ToString());
            });
            Assert.Null(Flow(id));
            Assert.Null(Flow(other));
        }
    }
}
