/*
 * Maps the run-time side of table approval flows. A Sys_WorkFlowTable is the flow instance of one
 * record: it names its flow, the audited table and WorkTableKey, and has Sys_WorkFlowTableStep
 * rows as children. The instance keeps the overall AuditStatus and its position in CurrentStepId,
 * StepName and CurrentOrderId, while each step row keeps its own status, auditor and date.
 * Sys_WorkFlowTableAuditLog keeps the audit history apart from both.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    /// <summary>一条记录的审批流程实例</summary>
    [Table("Sys_WorkFlowTable")]
    public class Sys_WorkFlowTable : BaseEntity
    {
        [Key]
        public Guid WorkFlowTable_Id { get; set; }

        /// <summary>
        /// A plain Guid with no navigation, so EF Core models no link from an instance to its
        /// Sys_WorkFlow definition.
        /// </summary>
        public Guid? WorkFlow_Id { get; set; }

        [MaxLength(200)]
        public string WorkName { get; set; }

        [MaxLength(200)]
        public string WorkTable { get; set; }

        [MaxLength(200)]
        public string WorkTableName { get; set; }

        /// <summary>
        /// The record key is kept as text of up to 100 characters, so key 42 is stored as "42".
        /// </summary>
        [MaxLength(100)]
        public string WorkTableKey { get; set; }

        public int? AuditStatus { get; set; }

        [MaxLength(500)]
        public string CurrentStepId { get; set; }

        public int? CurrentOrderId { get; set; }

        [MaxLength(200)]
        public string StepName { get; set; }

        public Guid? DbServiceId { get; set; }

        public DateTime? ModifyDate { get; set; }

        /// <summary>
        /// Names the foreign key on the step type: each step's WorkFlowTable_Id holds this
        /// instance's key.
        /// </summary>
        [ForeignKey("WorkFlowTable_Id")]
        public List<Sys_WorkFlowTableStep> Sys_WorkFlowTableStep { get; set; }
    }

    /// <summary>流程实例的节点，每个审批人一行</summary>
    [Table("Sys_WorkFlowTableStep")]
    public class Sys_WorkFlowTableStep : BaseEntity
    {
        [Key]
        public Guid Sys_WorkFlowTableStep_Id { get; set; }

        /// <summary>
        /// Non-nullable, so the relationship is required, and under EF Core conventions deleting an
        /// instance cascades to its steps.
        /// </summary>
        public Guid WorkFlowTable_Id { get; set; }

        [MaxLength(100)]
        public string StepId { get; set; }

        [MaxLength(200)]
        public string StepName { get; set; }

        [MaxLength(50)]
        public string StepAttrType { get; set; }

        public int? StepType { get; set; }

        public string StepValue { get; set; }

        public int? OrderId { get; set; }

        [MaxLength(100)]
        public string NextStepId { get; set; }

        [MaxLength(100)]
        public string ParentId { get; set; }

        public int? AuditMethod { get; set; }

        [MaxLength(50)]
        public string SourceType { get; set; }

        public int? AuditStatus { get; set; }

        public int? AuditId { get; set; }

        [MaxLength(100)]
        public string Auditor { get; set; }

        public DateTime? AuditDate { get; set; }

        public string Remark { get; set; }

        public int? Enable { get; set; }
    }

    /// <summary>审批日志（无数据库外键：非流程审核的日志在 WorkFlowTable_Id 存租户库 id）</summary>
    [Table("Sys_WorkFlowTableAuditLog")]
    public class Sys_WorkFlowTableAuditLog : BaseEntity
    {
        [Key]
        public Guid Id { get; set; }

        public Guid? WorkFlowTable_Id { get; set; }

        /// <summary>
        /// Like WorkFlowTable_Id, this has no navigation, so a log row is not bound to an existing
        /// step row.
        /// </summary>
        public Guid? WorkFlowTableStep_Id { get; set; }

        [MaxLength(100)]
        public string StepId { get; set; }

        [MaxLength(200)]
        public string StepName { get; set; }

        public int? AuditId { get; set; }

        [MaxLength(100)]
        public string Auditor { get; set; }

        public int? AuditStatus { get; set; }

        public string AuditResult { get; set; }

        public DateTime? AuditDate { get; set; }

        public string Remark { get; set; }

        public string AttachFile { get; set; }

        public DateTime? CreateDate { get; set; }
    }
}
