/*
 * Maps Sys_ActionLog, one row per data change with its table, change type, data before and after,
 * request parameters, user id and time. The three data columns have no MaxLength, so EF Core gives
 * them the provider's unlimited string type.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    /// <summary>数据变更日志（ActionChangeLog 写入）</summary>
    [Table("Sys_ActionLog")]
    public class Sys_ActionLog : BaseEntity
    {
        [Key]
        public int Id { get; set; }

        [MaxLength(100)]
        public string TableName { get; set; }

        [MaxLength(20)]
        public string ChangeType { get; set; }

        public string OriginalData { get; set; }

        public string ChangedData { get; set; }

        public string RequestParameter { get; set; }

        public int User_Id { get; set; }

        public DateTime CreateDate { get; set; }
    }
}
