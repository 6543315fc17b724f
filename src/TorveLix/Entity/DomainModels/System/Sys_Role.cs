/*
 * Maps Sys_Role as a role tree. Role_Id is not generated by the database, so it must be set on
 * insert, and ParentId is a required int.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    [Table("Sys_Role")]
    public class Sys_Role : BaseEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Role_Id { get; set; }

        public int ParentId { get; set; }
    }
}
