/*
 * Answers questions about extend fields by filtering the shared TableColumnContext.Data list for
 * entries whose IsExtendField equals 1. It does this again on every call and keeps no cache of its
 * own. Table names must match exactly, while column names are compared without regard to case.
 */
using Newtonsoft.Json.Linq;
using TorveLix.Core.Utilities;
using TorveLix.Core.UserManager;
using TorveLix.Entity.DomainModels;
using TorveLix.Entity.SystemModels;
using System.Collections.Generic;
using System.Linq;

namespace TorveLix.Core.BaseProvider.ExtendField
{
    /// <summary>
    /// 扩展字段内存仓
    ///
    /// 来源：复用 TableColumnContext.Data。
    ///
    /// 扩展字段约定：IsExtendField == 1 即标记为扩展字段。
    /// </summary>
    public static class ExtendFieldContext
    {
        /// <summary>所有扩展字段（按 OrderNo 倒序）</summary>
        public static List<TableColumnField> GetAll()
        {
            // Rebuilt from TableColumnContext.Data on each call, so any change to that list shows
            // up on the next call.
            return TableColumnContext.Data
                .Where(x => x.IsExtendField == 1)
                .OrderByDescending(x => x.OrderNo)
                .ToList();
        }

        /// <summary>是否存在任一扩展字段满足条件</summary>
        public static bool Exists(System.Func<TableColumnField, bool> where)
        {
            return TableColumnContext.Data
                .Where(x => x.IsExtendField == 1)
                .Any(where);
        }

        /// <summary>指定表的扩展字段列表（按 OrderNo 倒序）</summary>
        public static List<TableColumnField> GetColumns(string tableName)
        {
            // A null or empty table name gives an empty list, so GetColumnNames then returns an
            // empty set and HasExtendFields returns false.
            if (string.IsNullOrEmpty(tableName)) return new List<TableColumnField>();
            return GetAll().Where(x => x.TableName == tableName).ToList();
        }

        /// <summary>指定表的扩展字段集合（大小写不敏感，用于判断某列是否扩展列）</summary>
        public static HashSet<string> GetColumnNames(string tableName)
        {
            return GetColumns(tableName)
                .Select(x => x.ColumnName)
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>指定表是否配置了扩展字段</summary>
        public static bool HasExtendFields(string tableName)
        {
            return GetColumns(tableName).Count > 0;
        }

        /// <summary>判断某列是否为该表的扩展列（大小写不敏感）</summary>
        public static bool IsExtendColumn(string tableName, string columnName)
        {
            if (string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(columnName)) return false;
            // Scans all extend fields directly rather than going through GetColumns. Only the
            // column name ignores case; the table name must match exactly, so "orders" and
            // "Orders" count as different tables.
            return GetAll().Any(x => x.TableName == tableName
                && x.ColumnName.Equals(columnName, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
