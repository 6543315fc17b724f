/*
 * Maps Sys_UserRole, which links users to roles with an Enable flag. Its int Id is not database
 * generated, so the inserting code assigns it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    [Table("Sys_UserRole")]
    public class Sys_UserRole : BaseEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }

        public int UserId { get; set; }

        public int RoleId { get; set; }

        public int Enable { get; set; }
    }
}
