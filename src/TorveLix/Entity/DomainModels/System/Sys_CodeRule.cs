/*
 * Maps Sys_CodeRule, one row per rule that fills the Field column of TableName when a record is
 * created. The other string columns hold the rule's settings within their MaxLength caps. ValueLen
 * is a required int, while DbServiceId, TenancyId and CreateDate may be left null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    /// <summary>编码规则：新建时按规则生成 Field 字段的值</summary>
    [Table("Sys_CodeRule")]
    public class Sys_CodeRule : BaseEntity
    {
        /// <summary>
        /// An int key without DatabaseGenerated(None), so by EF Core convention the database
        /// assigns it on insert.
        /// </summary>
        [Key]
        public int Id { get; set; }

        [MaxLength(100)]
        public string TableName { get; set; }

        public Guid? DbServiceId { get; set; }

        [MaxLength(100)]
        public string TenancyId { get; set; }

        public DateTime? CreateDate { get; set; }

        /// <summary>none、day、month、year</summary>
        [MaxLength(20)]
        public string RuleIncremental { get; set; }

        [MaxLength(100)]
        public string Field { get; set; }

        [MaxLength(50)]
        public string PrefixCode { get; set; }

        [MaxLength(10)]
        public string ConcatenationSymbol { get; set; }

        /// <summary>日期格式，如 yyyyMMdd；none 不带日期</summary>
        [MaxLength(50)]
        public string RuleType { get; set; }

        [MaxLength(100)]
        public string OrderFiled { get; set; }

        public int ValueLen { get; set; }
    }
}
