/*
 * Maps Sys_DictionaryList, one row per dictionary option: rows sharing a DicNo form one list,
 * DicValue and DicName are an option's value and shown text, and OrderNo orders the options within
 * their list.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Entity.DomainModels
{
    /// <summary>数据字典明细</summary>
    [Table("Sys_DictionaryList")]
    public class DictionaryList : BaseEntity
    {
        [Key]
        public int DicList_ID { get; set; }

        [MaxLength(100)]
        public string DicNo { get; set; }

        [MaxLength(100)]
        public string DicValue { get; set; }

        [MaxLength(100)]
        public string DicName { get; set; }

        public int? OrderNo { get; set; }

        [MaxLength(200)]
        public string Remark { get; set; }
    }
}
