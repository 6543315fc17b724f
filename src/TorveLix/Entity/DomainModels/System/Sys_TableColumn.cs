/*
 * Maps Sys_TableColumn, one row per column setting of the table named in TableName. The int? flags
 * use 1 for on, as the extension field tests show. IsExtendField 1 keeps the column's values in
 * Sys_TableExtendData, IsUnique 1 rejects a repeated value and IsNull 0 rejects an empty one.
 * Maxlength caps text length, with 0 setting no cap, and ColumnCnName names the field in those
 * messages.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    /// <summary>代码生成器的字段配置</summary>
    [Table("Sys_TableColumn")]
    public class Sys_TableColumn : BaseEntity
    {
        [Key]
        public int ColumnId { get; set; }

        [MaxLength(100)]
        public string TableName { get; set; }

        [MaxLength(100)]
        public string ColumnName { get; set; }

        [MaxLength(100)]
        public string ColumnCnName { get; set; }

        /// <summary>int、long、string、guid、decimal、datetime ...</summary>
        [MaxLength(50)]
        public string ColumnType { get; set; }

        public int? IsKey { get; set; }
        public int? IsDisplay { get; set; }
        public int? ReferenceField { get; set; }
        public int? IsNull { get; set; }
        public int? Maxlength { get; set; }
        public int? OrderNo { get; set; }
        public int? IsUnique { get; set; }
        public int? IsExtendField { get; set; }

        [MaxLength(50)]
        public string EditType { get; set; }

        [MaxLength(100)]
        public string DropNo { get; set; }

        public int? IsImage { get; set; }
        public int? EditRowNo { get; set; }
    }
}
