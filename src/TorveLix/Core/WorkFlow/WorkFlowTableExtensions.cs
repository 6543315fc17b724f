/*
 * Holds option types for a workflow table and its filters. WorkFlowTableOptions adds a default
 * audit status and a filter list to the Sys_WorkFlow fields, and each FilterOptions adds field
 * filters, an untyped expression and parent ids to the Sys_WorkFlowStep fields.
 */
using System.Collections.Generic;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.WorkFlow
{
    public class WorkFlowTableOptions : Sys_WorkFlow
    {
        /// <summary>
        /// 审核状态默认值
        /// </summary>
        public AuditStatus DefaultAuditStatus { get; set; }
        /// <summary>
        /// 过滤器配置
        /// </summary>
        public List<FilterOptions> FilterList { get; set; }

    }

    public class FilterOptions: Sys_WorkFlowStep
    {
        public List<FieldFilter> FieldFilters { get; set; }

        /// <summary>
        /// Typed as object, so any kind of value can be stored here.
        /// </summary>
        public object Expression { get; set; }

        /// <summary>
        /// Can hold several parent ids for one step.
        /// </summary>
        public string[] ParentIds { get; set; }
            
    }
}
