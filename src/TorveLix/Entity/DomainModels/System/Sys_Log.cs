/*
 * Maps Sys_Log, one row per message with its log type, the user's id and name, and the time. The
 * int Id is assigned by the database under EF Core's key convention.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    [Table("Sys_Log")]
    public class Sys_Log : BaseEntity
    {
        [Key]
        public int Id { get; set; }

        [MaxLength(50)]
        public string LogType { get; set; }

        public string Message { get; set; }

        public int User_Id { get; set; }

        [MaxLength(100)]
        public string UserName { get; set; }

        public DateTime CreateDate { get; set; }
    }
}
