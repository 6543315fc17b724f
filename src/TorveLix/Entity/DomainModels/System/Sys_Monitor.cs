/*
 * Maps Sys_Monitor, one row per performance sample of a host: its name, IP and MAC address, CPU,
 * memory and bandwidth usage, disk details as text, and RecordTime.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    /// <summary>服务器性能采集记录</summary>
    [Table("Sys_Monitor")]
    public class Sys_Monitor : BaseEntity
    {
        /// <summary>
        /// With DatabaseGeneratedOption.None the database assigns nothing, so the inserting code
        /// must set a unique long Id itself.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }

        [MaxLength(100)]
        public string HostName { get; set; }

        [MaxLength(50)]
        public string Ip { get; set; }

        [MaxLength(50)]
        public string MacAddress { get; set; }

        /// <summary>
        /// decimal(10,2) holds at most 99999999.99 and keeps two decimals.
        /// </summary>
        [Column(TypeName = "decimal(10,2)")]
        public decimal? CpuUsage { get; set; }

        [Column(TypeName = "decimal(10,2)")]
        public decimal? MemoryUsage { get; set; }

        [Column(TypeName = "decimal(10,2)")]
        public decimal? BandwidthUsage { get; set; }

        public string DiskInfo { get; set; }

        public DateTime RecordTime { get; set; }
    }
}
