/*
 * Builds per-column cell settings for a table from the cached column configuration and dictionary
 * lists, creating one CellOptions for each matching column.
 */
using TorveLix.Core.BaseProvider.DictionaryComponent;
using TorveLix.Core.UserManager;

namespace TorveLix.Core.Utilities
{
    public class EPPlusHelper
    {
        /// <summary>
        /// 表的导出/导入列：显示且非参照的字段，exportColumns 不为空时只取其中的字段；字典字段带 KeyValues。
        /// 每次返回新的对象（导入会写 Index）。
        /// </summary>
        private static List<CellOptions> GetExportColumnInfo(string tableName, bool template, bool export, string[] exportColumns)
        {
            // Columns keep the cache order. A null or empty exportColumns keeps every displayed
            // non-reference column; otherwise names must match ColumnName exactly. Dictionary
            // entries are grouped by DicValue and the first DicName wins, so duplicate values
            // don't make ToDictionary throw, and columns without DropNo get null KeyValues. A
            // blank ColumnCnName falls back to the column name. A column is required only when it
            // disallows null and isn't a key, so IsNull 0 with IsKey 1 gives false.
            return TableColumnContext.Data
                .Where(x => x.TableName == tableName && x.IsDisplay == 1 && x.ReferenceField == 0
                    && (exportColumns == null || exportColumns.Length == 0 || exportColumns.Contains(x.ColumnName)))
                .Select(s => new CellOptions
                {
                    ColumnName = s.ColumnName,
                    ColumnCNName = string.IsNullOrWhiteSpace(s.ColumnCnName) ? s.ColumnName : s.ColumnCnName,
                    DropNo = s.DropNo,
                    KeyValues = string.IsNullOrEmpty(s.DropNo) ? null : DictionaryListService.DictionaryLists.Where(x => x.DicNo == s.DropNo)
                        .GroupBy(x => x.DicValue).ToDictionary(x => x.Key, x => x.First().DicName),
                    SearchType = s.EditType,
                    EditType = s.EditType,
                    ViewType = s.IsImage == 1 ? 1 : null,
                    Requierd = s.IsNull == 0 && s.IsKey != 1
                }).ToList();
        }
    }

    public class CellOptions
    {
        public string ColumnName { get; set; }
        public string ColumnCNName { get; set; }
        public string DropNo { get; set; }
        public Dictionary<string, string> KeyValues { get; set; }
        public string SearchType { get; set; }
        public string EditType { get; set; }
        /// <summary>
        /// Stays 120 for every column, since GetExportColumnInfo never sets it.
        /// </summary>
        public int ColumnWidth { get; set; } = 120;
        /// <summary>1 图片，4/5/6 日期按年月日/年月/年</summary>
        public int? ViewType { get; set; }
        public bool Requierd { get; set; }
        public int Index { get; set; }
    }
}
