/*
 * Holds process-wide snapshots of table and column settings, which other code, such as the
 * export-column builder, filters in memory. Reload runs two synchronous queries and assigns fresh
 * lists. Readers see empty lists until the first Reload, and a caller still holding an old list
 * keeps the old snapshot.
 */
using TorveLix.Core.EFDbContext;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.UserManager
{
    /// <summary>表与字段配置的缓存：启动时由 Sys_TableInfo、Sys_TableColumn 装载，改了配置后 Reload</summary>
    public static class TableColumnContext
    {
        public static List<TableInfo> TableInfo { get; private set; } = new List<TableInfo>();

        public static List<TableColumnField> Data { get; private set; } = new List<TableColumnField>();

        public static void Reload(SysDbContext db)
        {
            // The projection happens inside the query, so only these seven columns are read from
            // Sys_TableInfo.
            TableInfo = db.Set<Sys_TableInfo>().Select(s => new TableInfo
            {
                TableName = s.TableName,
                TableTrueName = s.TableTrueName,
                ColumnCNName = s.ColumnCNName,
                DetailName = s.DetailName,
                DBServer = s.DBServer,
                DbSql = s.DbSql,
                MainKeyField = s.MainKeyField
            }).ToList();
            // Columns come sorted by OrderNo descending, then ColumnId, and in-memory filters keep
            // that order. A higher OrderNo therefore puts a field earlier; for example, OrderNo 9
            // comes before OrderNo 3.
            Data = db.Set<Sys_TableColumn>().OrderByDescending(x => x.OrderNo).ThenBy(x => x.ColumnId).Select(s => new TableColumnField
            {
                TableName = s.TableName,
                ColumnName = s.ColumnName,
                ColumnCnName = s.ColumnCnName,
                ColumnType = s.ColumnType,
                IsKey = s.IsKey,
                IsDisplay = s.IsDisplay,
                ReferenceField = s.ReferenceField,
                IsNull = s.IsNull,
                Maxlength = s.Maxlength,
                OrderNo = s.OrderNo,
                IsUnique = s.IsUnique,
                IsExtendField = s.IsExtendField,
                EditType = s.EditType,
                DropNo = s.DropNo,
                IsImage = s.IsImage,
                EditRowNo = s.EditRowNo
            }).ToList();
        }
    }
}
