/*
 * Maps Sys_Department as a tree: each department has a Guid key and an optional ParentId naming
 * its parent, null when it has none.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    [Table("Sys_Department")]
    public class Sys_Department : BaseEntity
    {
        [Key]
        public Guid DepartmentId { get; set; }

        public Guid? ParentId { get; set; }
    }
}
