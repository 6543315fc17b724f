/*
 * Maps Sys_TableInfo, one row of code generator settings per table. The generic table API looks a
 * row up by TableName, and the table's column settings are the Sys_TableColumn rows with the same
 * TableName.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    /// <summary>代码生成器的表配置：通用表接口按 TableName 读取</summary>
    [Table("Sys_TableInfo")]
    public class Sys_TableInfo : BaseEntity
    {
        [Key]
        public int Table_Id { get; set; }

        [MaxLength(100)]
        public string TableName { get; set; }

        /// <summary>数据库中的真实表名，为空时同 TableName</summary>
        [MaxLength(100)]
        public string TableTrueName { get; set; }

        [MaxLength(100)]
        public string ColumnCNName { get; set; }

        /// <summary>明细表名，多个用逗号隔开</summary>
        [MaxLength(200)]
        public string DetailName { get; set; }

        /// <summary>所在库的 DbContext 名称，为空时 SysDbContext</summary>
        [MaxLength(100)]
        public string DBServer { get; set; }

        /// <summary>查询使用的 sql（可选）</summary>
        public string DbSql { get; set; }

        /// <summary>明细表关联主表的外键字段</summary>
        [MaxLength(100)]
        public string MainKeyField { get; set; }
    }
}
