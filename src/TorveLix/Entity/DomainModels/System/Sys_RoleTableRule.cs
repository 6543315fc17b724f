/*
 * Maps Sys_RoleTableRule: each row ties one role, by RoleId, to one table and keeps that role's
 * row rules for the table as JSON text in Rules, which has no length cap.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    /// <summary>角色的数据行规则：Rules 为 [{"field","value","filterType","valueType"}] 的 json</summary>
    [Table("Sys_RoleTableRule")]
    public class Sys_RoleTableRule : BaseEntity
    {
        [Key]
        public int Id { get; set; }

        public int RoleId { get; set; }

        [MaxLength(100)]
        public string TableName { get; set; }

        public string Rules { get; set; }
    }
}
