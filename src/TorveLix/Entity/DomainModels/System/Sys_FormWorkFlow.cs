/*
 * Maps the form approval tables in three layers. Sys_FormWorkFlow with its Sys_FormWorkFlowStep
 * nodes defines a flow, Sys_FormWorkFlowApply with its Sys_FormWorkFlowApplyStep rows records one
 * application going through it, and Sys_FormWorkFlowAuditLog holds the audit history. Only the
 * definition and the application reach their steps through a collection navigation, so EF Core
 * models just those two parent-child links; the other Guid references are plain columns.
 * Application step rows repeat the node columns of the definition and add their own audit state,
 * while the application keeps its position in CurrentStepId, StepName and CurrentOrderId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    /// <summary>表单审批流程定义</summary>
    [Table("Sys_FormWorkFlow")]
    public class Sys_FormWorkFlow : BaseEntity
    {
        [Key]
        public Guid FormWorkFlow_Id { get; set; }

        [MaxLength(200)]
        public string WorkName { get; set; }

        /// <summary>
        /// On a collection, the attribute names the foreign key on the step type, so each
        /// Sys_FormWorkFlowStep points here through its own FormWorkFlow_Id; the list stays null
        /// unless it is loaded or assigned.
        /// </summary>
        [ForeignKey("FormWorkFlow_Id")]
        public List<Sys_FormWorkFlowStep> Sys_FormWorkFlowStep { get; set; }
    }

    /// <summary>表单流程定义的节点；StepType 为审批人类型（1-10），StepValue 为审批人（逗号分隔，类型 8 为字段配置 JSON）</summary>
    [Table("Sys_FormWorkFlowStep")]
    public class Sys_FormWorkFlowStep : BaseEntity
    {
        [Key]
        public Guid FormWorkFlowStep_Id { get; set; }

        /// <summary>
        /// Nullable, so under EF Core conventions the link to Sys_FormWorkFlow is optional and a
        /// step row may exist without a flow.
        /// </summary>
        public Guid? FormWorkFlow_Id { get; set; }

        [MaxLength(100)]
        public string StepId { get; set; }

        [MaxLength(200)]
        public string StepName { get; set; }

        [MaxLength(50)]
        public string StepAttrType { get; set; }

        public int? StepType { get; set; }

        /// <summary>
        /// Has no MaxLength, so a comma list of many approvers or the field JSON of type 8 fits
        /// without a length cap.
        /// </summary>
        public string StepValue { get; set; }

        /// <summary>
        /// NextStepId and ParentId are strings of StepId's length rather than Guids, so nodes refer
        /// to one another by StepId.
        /// </summary>
        [MaxLength(100)]
        public string NextStepId { get; set; }

        [MaxLength(100)]
        public string ParentId { get; set; }

        public int? OrderId { get; set; }

        public int? Enable { get; set; }

        public int? AuditMethod { get; set; }

        public string StepEditForm { get; set; }

        [MaxLength(100)]
        public string AttachType { get; set; }

        public int? AttachQty { get; set; }

        public int? Weight { get; set; }

        public int? SendMail { get; set; }
    }

    /// <summary>表单流程申请（实例）；AuditStatus 为 FlowApplyAuditState</summary>
    [Table("Sys_FormWorkFlowApply")]
    public class Sys_FormWorkFlowApply : BaseEntity
    {
        [Key]
        public Guid FormWorkFlowApply_Id { get; set; }

        /// <summary>
        /// A plain Guid with no navigation on either side, so EF Core models no relationship or
        /// foreign key to Sys_FormWorkFlow for it.
        /// </summary>
        public Guid? FormWorkFlow_Id { get; set; }

        [MaxLength(200)]
        public string Name { get; set; }

        /// <summary>
        /// A byte, while the step and log AuditStatus columns are int, so an application's status
        /// must stay within 0 to 255.
        /// </summary>
        public byte? AuditStatus { get; set; }

        [MaxLength(100)]
        public string CurrentStepId { get; set; }

        [MaxLength(200)]
        public string StepName { get; set; }

        public int? CurrentOrderId { get; set; }

        public Guid? DbServiceId { get; set; }

        public int? CreateID { get; set; }

        [MaxLength(100)]
        public string Creator { get; set; }

        public DateTime? CreateDate { get; set; }

        [MaxLength(100)]
        public string Modifier { get; set; }

        public DateTime? ModifyDate { get; set; }

        [ForeignKey("FormWorkFlowApply_Id")]
        public List<Sys_FormWorkFlowApplyStep> Sys_FormWorkFlowApplyStep { get; set; }
    }

    /// <summary>申请的节点，每个审批人一行</summary>
    [Table("Sys_FormWorkFlowApplyStep")]
    public class Sys_FormWorkFlowApplyStep : BaseEntity
    {
        [Key]
        public Guid WorkFlowApplyStep_Id { get; set; }

        /// <summary>
        /// Non-nullable, which makes the link to the application required; under EF Core
        /// conventions, deleting a Sys_FormWorkFlowApply then cascades to its step rows.
        /// </summary>
        public Guid FormWorkFlowApply_Id { get; set; }

        public Guid? FormWorkFlow_Id { get; set; }

        [MaxLength(100)]
        public string StepId { get; set; }

        [MaxLength(200)]
        public string StepName { get; set; }

        [MaxLength(50)]
        public string StepAttrType { get; set; }

        public int? StepType { get; set; }

        public string StepValue { get; set; }

        [MaxLength(100)]
        public string NextStepId { get; set; }

        [MaxLength(100)]
        public string ParentId { get; set; }

        public int? OrderId { get; set; }

        public int? AuditStatus { get; set; }

        public int? AuditId { get; set; }

        [MaxLength(100)]
        public string Auditor { get; set; }

        public DateTime? AuditDate { get; set; }

        public string Remark { get; set; }

        public int? AuditMethod { get; set; }

        [MaxLength(50)]
        public string SourceType { get; set; }

        public int? Enable { get; set; }

        public string StepEditForm { get; set; }

        [MaxLength(100)]
        public string AttachType { get; set; }

        public int? AttachQty { get; set; }

        public int? Weight { get; set; }

        public DateTime? CreateDate { get; set; }

        public int? CreateID { get; set; }

        [MaxLength(100)]
        public string Creator { get; set; }
    }

    /// <summary>表单流程审批日志</summary>
    [Table("Sys_FormWorkFlowAuditLog")]
    public class Sys_FormWorkFlowAuditLog : BaseEntity
    {
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// Like the application's flow reference, these Guids have no navigations, so EF Core binds
        /// log rows to no application or step row by a constraint.
        /// </summary>
        public Guid? FormWorkFlowApply_Id { get; set; }

        public Guid? FormWorkFlowStepApply_Id { get; set; }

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
