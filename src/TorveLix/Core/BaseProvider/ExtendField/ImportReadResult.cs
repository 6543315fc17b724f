/*
 * Pairs imported entities with their extension-field dictionaries; index i of each list describes
 * the same row.
 */
using System.Collections.Generic;

namespace TorveLix.Core.BaseProvider.ExtendField
{
    /// <summary>
    /// 导入读取结果（主实体 + 扩展字段行，顺序一致）
    /// </summary>
    public class ImportReadResult<T>
    {
        public List<T> Entities { get; set; }
        public List<Dictionary<string, object>> ExtendFieldRows { get; set; }
    }
}
