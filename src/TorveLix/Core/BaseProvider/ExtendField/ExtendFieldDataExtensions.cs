/*
 * Attaches extend field values to query results. LoadExtendFields hands a list to an extension on
 * the entity Type. The Merge methods reduce a page's rows to their distinct, non-empty key values
 * and ask ExtendFieldSearchExtensions.LoadExtendFieldValues for those keys. The result is stored
 * in the page's extendFieldJson, not written into the rows.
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
    public static class ExtendFieldDataExtensions
    {
        /// <summary>查询 List 后一次性加载扩展字段值</summary>
        public static Dictionary<string, Dictionary<string, object>> LoadExtendFields<TEntity>(
            this List<TEntity> list, string tableName = null)
            where TEntity : BaseEntity
        {
            return typeof(TEntity).LoadExtendFields(list, tableName);
        }

        /// <summary>列表查询结果合并扩展字段值（未指定 tableName 时取实体类型名）</summary>
        public static PageGridData<TEntity> MergeExtendFields<TEntity>(
            this PageGridData<TEntity> gridData, string tableName = null)
            where TEntity : BaseEntity
        {
            // With no table name, the entity type's Name is used. For example, a page of a type
            // named Order looks up the table "Order", and that table name must match exactly.
            string targetTable = tableName ?? typeof(TEntity).Name;
            return gridData.MergeExtendFieldsForTable(targetTable);
        }

        /// <summary>指定 tableName 的扩展字段合并</summary>
        public static PageGridData<T> MergeExtendFieldsForTable<T>(
            this PageGridData<T> gridData, string tableName)
            where T : class
        {
            if (gridData == null) return gridData;

            // An empty page, or a table with no extend fields, sets extendFieldJson to null so
            // that no earlier value is left on the result.
            if (gridData.rows == null || gridData.rows.Count == 0)
            {
                gridData.extendFieldJson = null;
                return gridData;
            }

            if (string.IsNullOrEmpty(tableName) || !ExtendFieldContext.HasExtendFields(tableName))
            {
                gridData.extendFieldJson = null;
                return gridData;
            }

            var keyProp = TorveLix.Core.Extensions.EntityProperties.GetKeyProperty(typeof(T));
            // Key values are turned into strings, then empty or null ones are dropped and
            // duplicates removed. For example, row keys 1, 2, 2 and null send ["1", "2"].
            var keyValues = gridData.rows
                .Select(r => keyProp.GetValue(r)?.ToString())
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToList();

            // If no row has a usable key, the lookup is skipped and extendFieldJson stays null.
            gridData.extendFieldJson = keyValues.Count == 0
                ? null
                : ExtendFieldSearchExtensions.LoadExtendFieldValues(tableName, keyValues);

            return gridData;
        }
    }
}
