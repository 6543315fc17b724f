/*
 * Starts an approval instance for one saved record. It takes the compiled flow for the record's
 * table from WorkFlowContainer and expands the flow's steps into rows, one per approver. It then
 * picks the first step after start as current and writes the instance, rows and submit log through
 * WorkFlowDb in one call. Afterwards it updates the record's audit column and notifies the first
 * step's approvers through SendMail.
 */
using TorveLix.Core.DBManager;
using TorveLix.Core.Extensions;
using TorveLix.Core.ManageUser;
using TorveLix.Core.Utilities;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.WorkFlow.Extensions
{
    public static class WorkFlowAddProccessExtensions
    {
        /// <summary>
        /// 为已保存的记录启动流程：按表的流程定义创建流程实例与节点（开始、结束在内；条件不满足的审批节点跳过；
        /// 每个审批人一行），写提交日志，通知第一个节点的审批人。
        /// rewrite：记录已有流程实例时删除后重建（否则返回错误）；changeTableStatus：同时保存记录的审核状态；
        /// addWorkFlowExecuted：调用方都传 null，不回调；ignoreFilter：不按条件跳过节点。
        /// </summary>
        public static WebResponseContent AddProcese<T>(T entity, bool rewrite = false, bool changeTableStatus = true, Action<T, List<int>> addWorkFlowExecuted = null, bool ignoreFilter = false, string workFlowTableName = null) where T : class
        {
            WebResponseContent response = new WebResponseContent(true);
            // The resolved name keys the flow lookup, the duplicate check, the deletion and the
            // instance's WorkTable, so all four use the same value.
            workFlowTableName ??= typeof(T).GetEntityTableName();
            WorkFlowTableOptions flow = WorkFlowContainer.GetFlowOptions(entity, workFlowTableName);
            if (flow == null) return response.Error("未找到流程信息");
            // The record must already be saved with a non-null key, because the key is read as a
            // string here.
            string key = typeof(T).GetKeyProperty().GetValue(entity).ToString();
            if (WorkFlowDb.ExistsData(key, workFlowTableName))
            {
                // Without rewrite, an existing instance is left intact. With rewrite, its flow
                // data is deleted before the new instance is built.
                if (!rewrite) return response.Error("该数据已启动流程");
                WorkFlowDb.DeleteFlowData(x => x.WorkTable == workFlowTableName && x.WorkTableKey == key);
            }
            var entities = new List<T> { entity };
            var workFlowTable = new Sys_WorkFlowTable
            {
                WorkFlowTable_Id = Guid.NewGuid(),
                WorkFlow_Id = flow.WorkFlow_Id,
                WorkName = flow.WorkName,
                WorkTable = workFlowTableName,
                WorkTableName = WorkFlowContainer.Registry.TryGetDisplayName(typeof(T).Name, out string displayName) ? displayName : workFlowTableName,
                WorkTableKey = key,
                AuditStatus = (int)flow.DefaultAuditStatus,
                DbServiceId = UserContext.CurrentServiceId,
                ModifyDate = DateTime.Now
            };
            // A step is kept when ignoreFilter is set, when it isn't a node, when it has no
            // compiled expression, or when its filter passes. Each kept step becomes one row per
            // comma-separated StepValue entry: "3,5" gives two rows with the same StepId, and a
            // null or empty StepValue gives one row with a null StepValue.
            workFlowTable.Sys_WorkFlowTableStep = flow.FilterList
                .Where(x => ignoreFilter || x.StepAttrType != StepType.node.ToString() || x.Expression == null || x.FieldFilters.CheckFilter(entities, x.Expression))
                .SelectMany(x => (x.StepValue ?? "").Split(',').Select(value => new Sys_WorkFlowTableStep
                {
                    Sys_WorkFlowTableStep_Id = Guid.NewGuid(),
                    WorkFlowTable_Id = workFlowTable.WorkFlowTable_Id,
                    StepId = x.StepId,
                    StepName = x.StepName,
                    StepAttrType = x.StepAttrType,
                    StepType = x.StepType,
                    StepValue = value == "" ? null : value,
                    OrderId = x.OrderId,
                    NextStepId = x.NextStepId,
                    ParentId = x.ParentId,
                    AuditMethod = x.AuditMethod,
                    Enable = 1
                })).ToList();
            var startStep = workFlowTable.Sys_WorkFlowTableStep.FirstOrDefault(x => x.StepAttrType == StepType.start.ToString());
            // The current step is the lowest-OrderId row that isn't a start row, and this may be
            // an end row. Rows of one step share an OrderId and StepId, so whichever row comes
            // first gives the same step.
            var firstStep = workFlowTable.Sys_WorkFlowTableStep.Where(x => x.StepAttrType != StepType.start.ToString()).OrderBy(x => x.OrderId).FirstOrDefault();
            // Fails before anything is written when only start rows, or no rows at all, were
            // built.
            if (firstStep == null) return response.Error("未找到流程节点信息");
            workFlowTable.CurrentStepId = firstStep.StepId;
            workFlowTable.StepName = firstStep.StepName;
            workFlowTable.CurrentOrderId = firstStep.OrderId;

            UserInfo userInfo = UserContext.Current.UserInfo;
            // The submit log hangs on the start row; with no start row, its step fields stay null.
            var log = new Sys_WorkFlowTableAuditLog
            {
                Id = Guid.NewGuid(),
                WorkFlowTable_Id = workFlowTable.WorkFlowTable_Id,
                WorkFlowTableStep_Id = startStep?.Sys_WorkFlowTableStep_Id,
                StepId = startStep?.StepId,
                StepName = startStep?.StepName,
                AuditId = userInfo.User_Id,
                Auditor = userInfo.UserTrueName,
                AuditStatus = (int)AuditStatus.待审,
                AuditDate = DateTime.Now,
                CreateDate = DateTime.Now,
                Remark = $"[{userInfo.UserTrueName}]提交了数据"
            };
            WorkFlowDb.InsertWorkFlowTable(workFlowTable, log, null, flow.DefaultAuditStatus);

            var auditProperty = typeof(T).GetAuditFieldPropertyInfo();
            if (changeTableStatus && auditProperty != null)
            {
                // Only the audit column is written back, and it holds the flow's default status.
                auditProperty.SetValue(entity, workFlowTable.AuditStatus);
                DbManger.GetDbContext<T>().Update(entity, new[] { auditProperty.Name }, true);
            }
            // 草稿、待提交还未提交审批，不通知
            if (flow.DefaultAuditStatus != AuditStatus.草稿 && flow.DefaultAuditStatus != AuditStatus.待提交)
                workFlowTable.SendMail(flow.FilterList.FirstOrDefault(x => x.StepId == startStep?.StepId), firstStep, WorkFlowDb.SysDb);
            return response.OK(LanguageContainer.Translator("流程已提交"));
        }
    }
}
