/*
 * Plain holder for one Sys_TableInfo row's settings, filled by TableColumnContext.Reload; nothing
 * here checks the values.
 */
namespace TorveLix.Core.UserManager
{
    /// <summary>表配置（Sys_TableInfo）</summary>
    public class TableInfo
    {
        public string TableName { get; set; }
        public string TableTrueName { get; set; }
        public string ColumnCNName { get; set; }
        public string DetailName { get; set; }
        public string DBServer { get; set; }
        public string DbSql { get; set; }
        public string MainKeyField { get; set; }
    }
}
