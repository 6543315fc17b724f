/*
 * Maps Sys_TableExtendData, which keeps extension field values outside the record's own table,
 * with the record key as text in TableKeyValue and the column name in Field. Text and dates are
 * read back from ValueText, and a number entered as 7,5 under de-DE culture is stored in
 * ValueNumber as 7.5. For a detail row, TextData is the main table and key joined by a colon, such
 * as ExtendOrder:1.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    /// <summary>扩展字段值：每表每主键每字段一行</summary>
    [Table("Sys_TableExtendData")]
    public class Sys_TableExtendData : BaseEntity
    {
        /// <summary>
        /// Not generated by the database, so the inserting code must assign ExtendId.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long ExtendId { get; set; }

        public Guid? DbServiceId { get; set; }

        [MaxLength(100)]
        public string TableName { get; set; }

        [MaxLength(100)]
        public string TableKeyValue { get; set; }

        [MaxLength(100)]
        public string Field { get; set; }

        public string ValueText { get; set; }

        public decimal? ValueNumber { get; set; }

        public DateTime? ValueDate { get; set; }

        /// <summary>明细行所属的主表与主键</summary>
        [MaxLength(200)]
        public string TextData { get; set; }

        public int? CreateID { get; set; }

        [MaxLength(30)]
        public string Creator { get; set; }

        public DateTime? CreateDate { get; set; }

        public int? ModifyID { get; set; }

        [MaxLength(30)]
        public string Modifier { get; set; }

        public DateTime? ModifyDate { get; set; }
    }
}
