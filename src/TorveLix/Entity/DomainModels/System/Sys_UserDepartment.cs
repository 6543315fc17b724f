/*
 * Maps Sys_UserDepartment, which links users to departments by UserId and DepartmentId. Each link
 * has its own Guid key and a required Enable flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    [Table("Sys_UserDepartment")]
    public class Sys_UserDepartment : BaseEntity
    {
        [Key]
        public Guid Id { get; set; }

        public int UserId { get; set; }

        public Guid DepartmentId { get; set; }

        public int Enable { get; set; }
    }
}
