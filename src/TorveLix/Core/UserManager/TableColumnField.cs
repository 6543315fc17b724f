using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
using TorveLix.Entity.AttributeManager;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.UserManager
{
    /// <summary>
    /// Describes one table column as shown on forms and grids. The flag properties are nullable
    /// ints that their comments define as 0/1, so null is a third state that every reader of these
    /// flags has to handle. IsDisplay, IsNull and IsImage carry the column attributes, and OrderNo
    /// and EditRowNo give its position.
    /// </summary>
    public class TableColumnField
    {

        // 字段是否为主键0非主键1是主键
        public int? IsKey { get; set; }
        /// <summary>
        /// 显示的字段
        /// </summary>
        [Display(Name = "显示的字段")]
        [Editable(true)]
        public string ColumnName { get; set; }
        /// <summary>
        ///  字段对应表名
        /// </summary>
        [Display(Name = "字段对应表名")]
        [Editable(true)]
        public string ColumnCnName { get; set; }
        /// <summary>
        /// 列类型
        /// </summary>
        [Display(Name = "列类型")]
        [Editable(true)]
        public string ColumnType { get; set; }
        /// <summary>
        /// 表名
        /// </summary>
        [Display(Name = "表名")]
        [Editable(true)]
        public string TableName { get; set; }

        /// <summary>
        /// 0否1是表示展示1不显示0
        /// </summary>
        [Display(Name = "显示")]
        [Column(TypeName = "int")]
        [Editable(true)]
        public int? IsDisplay { get; set; }

        /// <summary>
        /// 参照字段
        /// </summary>

        public int? ReferenceField { get; set; }

        /// <summary>
        /// 0否1是表示非空表单也需要显示
        /// </summary>

        public int? IsNull { get; set; }
        /// <summary>
        /// 数据的长度(系统根据长度选择输入法)
        /// </summary>

        public int? Maxlength { get; set; }

        /// <summary>
        ///排序号
        /// </summary>

        public int? OrderNo { get; set; }
        /// <summary>
        /// 是否唯一
        /// </summary>

        public int? IsUnique { get; set; }
        /// <summary>
        /// 是否是扩展字段
        /// </summary>

        public int? IsExtendField { get; set; }
        /// <summary>
        /// 编辑控件的类型
        /// </summary>
        public string EditType { get; set; }
        /// <summary>
        /// 系统字典的类型(数字类型或一表一列的Id)
        /// </summary>

        public string DropNo { get; set; }
        /// <summary>
        /// 是否是图片或附件0否1是
        /// </summary>

        public int? IsImage { get; set; }
        /// <summary>
        /// 多行输入排序
        /// </summary>
        public int? EditRowNo { get; set; }
       
    }
}
