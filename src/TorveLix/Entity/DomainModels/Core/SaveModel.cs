/*
 * Payloads for a save request: main-table values by field name, rows for the main table's detail
 * table, deleted detail keys, and rows for further detail tables, each with its own deleted keys.
 */
namespace TorveLix.Entity.DomainModels
{
    /// <summary>新建/编辑提交的数据</summary>
    public class SaveModel
    {
        public string TableName { get; set; }
        public Dictionary<string, object> MainData { get; set; }
        /// <summary>主表 DetailName 明细表的数据</summary>
        public List<Dictionary<string, object>> DetailData { get; set; }
        /// <summary>编辑时删除的明细主键</summary>
        public List<object> DelKeys { get; set; }
        /// <summary>多个明细表的数据</summary>
        public List<SaveDetailData> Details { get; set; }
    }

    public class SaveDetailData
    {
        public string Table { get; set; }
        public List<Dictionary<string, object>> Data { get; set; }
        public List<object> DelKeys { get; set; }
    }
}
