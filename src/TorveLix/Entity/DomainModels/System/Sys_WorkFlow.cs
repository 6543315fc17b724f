/*
 * Maps the definition side of table approval flows: Sys_WorkFlow names a flow and its table in
 * WorkTable, and Sys_WorkFlowStep rows are its nodes. No navigation links the two types, so EF
 * Core models no relationship, and steps are found by their WorkFlow_Id value.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    /// <summary>表的审批流程定义</summary>
    [Table("Sys_WorkFlow")]
    public class Sys_WorkFlow : BaseEntity
    {
        [Key]
        public Guid WorkFlow_Id { get; set; }

        [MaxLength(200)]
        public string WorkName { get; set; }

        [MaxLength(200)]
        public string WorkTable { get; set; }
    }

    /// <summary>流程定义的节点；Filters 为节点条件（FieldFilter 的 JSON 数组）</summary>
    [Table("Sys_WorkFlowStep")]
    public class Sys_WorkFlowStep : BaseEntity
    {
        /// <summary>
        /// A Guid key; by EF Core convention, a Guid key left empty is given a new value on add.
        /// </summary>
        [Key]
        public Guid WorkStepFlow_Id { get; set; }

        public Guid? WorkFlow_Id { get; set; }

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

        /// <summary>
        /// Has no MaxLength, so a condition array of any size fits.
        /// </summary>
        public string Filters { get; set; }

        public int? AuditRefuse { get; set; }

        public int? AuditBack { get; set; }

        public int? AuditMethod { get; set; }

        public int? SendMail { get; set; }
    }
}
