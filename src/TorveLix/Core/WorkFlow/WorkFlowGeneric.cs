/*
 * Shared flow helpers: tenancy filtering, resolving a step's approver ids from its stored type and
 * values, and moving through an instance's step rows by OrderId. Rows of one step share an
 * OrderId, so navigation moves step by step rather than row by row.
 */
using TorveLix.Core.Configuration;
using TorveLix.Core.DBManager;
using TorveLix.Core.Extensions;
using TorveLix.Core.ManageUser;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.WorkFlow
{
    public static class WorkFlowGeneric
    {
        /// <summary>租户模式（UseDynamicShareDB）：流程实例按 DbServiceId 过滤</summary>
        public static bool IsTenancy => AppSetting.UseDynamicShareDB;

        public static IQueryable<Sys_WorkFlowTable> FilterFlowTenancy(IQueryable<Sys_WorkFlowTable> query) =>
            query.WhereIF(IsTenancy, c => c.DbServiceId == UserContext.CurrentServiceId);

        /// <summary>节点审批人的用户 id：用户 id、角色或部门下启用的用户</summary>
        public static List<int> GetAuditUserIds(int stepType, string stepValue)
        {
            // Null or empty values return an empty list without touching the database.
            if (string.IsNullOrEmpty(stepValue)) return new List<int>();
            string[] values = stepValue.Split(',', StringSplitOptions.RemoveEmptyEntries);
            var db = DBServerProvider.DbContext;
            switch ((StepType)stepType)
            {
                case StepType.user:
                    // Values are parsed to ints, and any not above zero are dropped.
                    return values.Select(x => x.GetInt()).Where(x => x > 0).Distinct().ToList();
                case StepType.role:
                    List<int> roleIds = values.Select(x => x.GetInt()).ToList();
                    // Only enabled user-role links count, and a user in two listed roles appears
                    // once.
                    return db.Set<Sys_UserRole>().Where(x => x.Enable == 1 && roleIds.Contains(x.RoleId)).Select(s => s.UserId).Distinct().ToList();
                case StepType.department:
                    // Values that don't parse as a Guid are dropped.
                    List<Guid> deptIds = values.Select(x => x.GetGuid()).Where(x => x != null).Select(x => x.Value).ToList();
                    return db.Set<Sys_UserDepartment>().Where(x => x.Enable == 1 && deptIds.Contains(x.DepartmentId)).Select(s => s.UserId).Distinct().ToList();
                default:
                    // Other types, such as applicant, resolve to no users.
                    return new List<int>();
            }
        }

        /// <summary>下一个节点：实例节点中 OrderId 大于当前节点的最近一个（最后一个审批节点之后为结束节点）</summary>
        public static string GetNextStepId(Sys_WorkFlowTable workFlow, Sys_WorkFlowTableStep currentStep) =>
            workFlow.Sys_WorkFlowTableStep.Where(x => x.OrderId > currentStep.OrderId).OrderBy(x => x.OrderId).Select(x => x.StepId).FirstOrDefault();

        /// <summary>上一个节点的各行（可能是开始节点），没有时为空列表</summary>
        public static List<Sys_WorkFlowTableStep> GetPreStep(Sys_WorkFlowTable workFlow, Sys_WorkFlowTableStep currentStep)
        {
            // Max over nullable ints returns null when no row comes before the current one, and
            // the null check on the next line then yields an empty list. For example, with orders
            // 1, 2, 2, 3 and the current row at 3, both rows with order 2 are returned.
            int? orderId = workFlow.Sys_WorkFlowTableStep.Where(x => x.OrderId < currentStep.OrderId).Max(x => x.OrderId);
            return workFlow.Sys_WorkFlowTableStep.Where(x => orderId != null && x.OrderId == orderId).ToList();
        }

        /// <summary>记录的当前节点是否是最后一个审批节点</summary>
        public static bool GetCurrentFlowIsLast<T>(T entity, string workFlowTableName) where T : class
        {
            string key = typeof(T).GetKeyProperty().GetValue(entity).ToString();
            var workFlow = WorkFlowDb.GetWorkFlowData(x => x.WorkTable == workFlowTableName && x.WorkTableKey == key);
            var currentStep = workFlow?.Sys_WorkFlowTableStep.FirstOrDefault(x => x.StepId == workFlow.CurrentStepId);
            // Returns false when the record has no instance or its current step isn't found among
            // the rows.
            if (currentStep == null) return false;
            string nextStepId = GetNextStepId(workFlow, currentStep);
            // When no later row exists, nextStepId is null, the filtered set is empty and All
            // returns true. Otherwise, every row of the next step must be an end row.
            return workFlow.Sys_WorkFlowTableStep.Where(x => x.StepId == nextStepId).All(x => x.StepAttrType == StepType.end.ToString());
        }
    }
}
