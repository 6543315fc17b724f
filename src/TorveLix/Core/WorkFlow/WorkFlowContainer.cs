/*
 * Caches compiled flow settings for registered tables. Build reads the flows for the registry's
 * tables and loads their steps in one query. It turns each step's JSON filters into a compiled
 * predicate and then replaces the whole cache at once. Lookups match on table name only. Registry
 * entries must exist before Build runs, and flow design changes take effect only after the next
 * Build.
 */
using System.Linq.Expressions;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.WorkFlow
{
    /// <summary>已登记表的流程配置（Sys_WorkFlow 与其节点），启动时与流程设计保存后用 Build() 重建</summary>
    public static class WorkFlowContainer
    {
        /// <summary>流程表登记（程序启动时 Register 其实体类型）</summary>
        public static WorkFlowTableRegistry Registry { get; } = new WorkFlowTableRegistry();

        private static List<WorkFlowTableOptions> _options = new List<WorkFlowTableOptions>();

        public static void Build()
        {
            // Registry names are mapped to their entity types' table names, and the asynchronous
            // load is waited on synchronously.
            List<Sys_WorkFlow> flows = WorkFlowDb.GetInitFlowData(Registry.GetTableNames().Select(x => Registry.GetEntityType(x).GetEntityTableName()).ToList()).GetAwaiter().GetResult();
            // Cast to Guid? so that Contains can match the nullable WorkFlow_Id column of the
            // steps.
            List<Guid?> ids = flows.Select(x => (Guid?)x.WorkFlow_Id).ToList();
            using SysDbContext db = new();
            List<Sys_WorkFlowStep> steps = db.Set<Sys_WorkFlowStep>().Where(x => ids.Contains(x.WorkFlow_Id)).ToList();
            // Assigning a new list, rather than editing the old one, means readers see either the
            // old cache or the new one, never a half-built list.
            _options = flows.Select(flow =>
            {
                Type type = Registry.GetEntityTypeByWorkTable(flow.WorkTable);
                return new WorkFlowTableOptions
                {
                    WorkFlow_Id = flow.WorkFlow_Id,
                    WorkName = flow.WorkName,
                    WorkTable = flow.WorkTable,
                    DefaultAuditStatus = Registry.GetDefaultAuditStatus(type.Name),
                    FilterList = steps.Where(x => x.WorkFlow_Id == flow.WorkFlow_Id).OrderBy(x => x.OrderId).Select(x => CreateFilter(x, type)).ToList()
                };
            }).ToList();
        }

        private static FilterOptions CreateFilter(Sys_WorkFlowStep step, Type type)
        {
            // Missing filter JSON, or JSON that parses to null, yields an empty list.
            var filters = step.Filters.DeserializeObject<List<FieldFilter>>() ?? new List<FieldFilter>();
            // WorkFlowFilter.Create<T> is reached by reflection because the entity type is known
            // only at run time.
            var expression = (LambdaExpression)typeof(WorkFlowFilter).GetMethod(nameof(WorkFlowFilter.Create)).MakeGenericMethod(type).Invoke(null, new object[] { filters });
            return new FilterOptions
            {
                WorkStepFlow_Id = step.WorkStepFlow_Id,
                WorkFlow_Id = step.WorkFlow_Id,
                StepId = step.StepId,
                StepName = step.StepName,
                StepAttrType = step.StepAttrType,
                StepType = step.StepType,
                StepValue = step.StepValue,
                OrderId = step.OrderId,
                NextStepId = step.NextStepId,
                ParentId = step.ParentId,
                Filters = step.Filters,
                AuditRefuse = step.AuditRefuse,
                AuditBack = step.AuditBack,
                AuditMethod = step.AuditMethod,
                SendMail = step.SendMail,
                FieldFilters = filters,
                Expression = expression?.Compile(),
                ParentIds = step.ParentId?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>()
            };
        }

        public static IEnumerable<WorkFlowTableOptions> GetFlowOptions(Func<WorkFlowTableOptions, bool> where) => _options.Where(where);

        /// <summary>该表的流程；没有时 null</summary>
        public static WorkFlowTableOptions GetFlowOptions<T>(T entity, string workFlowTableName) where T : class =>
            _options.FirstOrDefault(x => x.WorkTable == (workFlowTableName ?? typeof(T).GetEntityTableName()));

        public static bool Exists<T>(string workFlowTableName) where T : class =>
            _options.Any(x => x.WorkTable == (workFlowTableName ?? typeof(T).GetEntityTableName()));

        public static bool CheckTenancy() => WorkFlowGeneric.IsTenancy;
    }
}
