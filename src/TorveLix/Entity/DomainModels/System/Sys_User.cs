/*
 * Maps Sys_User. User_Id is not generated by the database and must be set on insert, Enable is a
 * required int, and Token takes up to 1000 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    [Table("Sys_User")]
    public class Sys_User : BaseEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int User_Id { get; set; }

        [MaxLength(100)]
        public string UserName { get; set; }

        [MaxLength(100)]
        public string UserTrueName { get; set; }

        [MaxLength(200)]
        public string Email { get; set; }

        public int Enable { get; set; }

        [MaxLength(1000)]
        public string Token { get; set; }
    }
}
