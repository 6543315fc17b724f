/*
 * Turns search parameters that name a table's extend fields into filters on Sys_TableExtendData,
 * where each field of a record is a separate row holding the field name and a value in a typed
 * column. ApplyExtendFieldDataFilters runs one query per parameter to collect matching record
 * keys, intersects those key sets, and narrows the base query to the keys left.
 * MapExtendFieldFilter and GetStorageFieldName build each per-parameter filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using TorveLix.Core.UserManager;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.BaseProvider.ExtendField
{
    /// <summary>
    /// 扩展字段筛选过滤：将 searchfilter 中传入的扩展字段映射到扩展表并做筛选
    /// </summary>
    public static class ExtendFieldDataSearchExtensions
    {
        public static string GetStorageFieldName(TableColumnField col)
        {
            // EditType wins over ColumnType, and both null means text; an empty EditType does not
            // fall back. For example, " DateTime " lowers to datetime and maps to ValueDate.
            var editType = (col?.EditType ?? col?.ColumnType ?? "string").Trim().ToLower();
            if (editType == "date" || editType == "datetime" || editType == "month" || editType == "time")
                return "ValueDate";
            switch (editType)
            {
                case "number":
                case "bigint":
                case "double":
                case "int":
                case "long":
                case "byte":
                case "decimal":
                case "tinyint":
                case "float":
                case "smallint":
                    return "ValueNumber";
                default:
                    return "ValueText";
            }
        }

        /// <summary>
        /// 对 Sys_TableExtendData 查询应用扩展字段筛选条件
        /// </summary>
        public static IQueryable<Sys_TableExtendData> ApplyExtendFieldDataFilters(
            this PageDataOptions options,
            string tableName,
            IQueryable<Sys_TableExtendData> query)
        {
            var searchParameters = options.GetSearchParameters();
            if (searchParameters == null || searchParameters.Count == 0)
                return query;

            // Names are matched to configured columns case-insensitively, and parameters for other
            // columns are ignored here.
            var columnMap = ExtendFieldContext.GetColumns(tableName)
                .ToDictionary(x => x.ColumnName, x => x, StringComparer.OrdinalIgnoreCase);
            if (columnMap.Count == 0)
                return query;

            var matchedSearchParameters = searchParameters
                .Where(x => columnMap.ContainsKey(x.Name))
                .ToList();
            if (matchedSearchParameters.Count == 0)
                return query;

            HashSet<string> matchedKeys = null;

            foreach (var sp in matchedSearchParameters)
            {
                // A blank value sets no condition; if every matched value is blank, the query is
                // returned unchanged.
                if (string.IsNullOrWhiteSpace(sp.Value)) continue;
                if (!columnMap.TryGetValue(sp.Name, out var col)) continue;

                var propFilters = MapExtendFieldFilter(sp, col);
                var subOptions = new PageDataOptions { Filter = propFilters };
                // Each condition runs against the full base query and loads its keys at once, so n
                // parameters cost n round trips.
                var subQuery = subOptions.ConvertQueryFilter(query);

                var matchedForParam = subQuery
                    .Select(x => x.TableKeyValue)
                    .Distinct()
                    .ToList();

                if (matchedKeys == null)
                {
                    matchedKeys = matchedForParam.ToHashSet(StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    // The intersection makes the parameters combine as AND: a key must match every
                    // non-blank parameter.
                    matchedKeys.IntersectWith(matchedForParam);
                }

                if (matchedKeys.Count == 0)
                    return query.Where(x => false);
            }

            // Every field row of a matching key is kept, not only the rows that matched.
            return matchedKeys == null
                ? query
                : query.Where(x => matchedKeys.Contains(x.TableKeyValue));
        }

        /// <summary>
        /// Pairs an equality on Field with a condition on the typed storage column that carries the
        /// caller's value, operator, Or, Group and Fields.
        /// </summary>
        public static List<SearchParameters> MapExtendFieldFilter(SearchParameters filter, TableColumnField col)
        {
            var fieldKey = filter.Name;
            var list = new List<SearchParameters>(2)
            {
                new SearchParameters { Name = "Field", Value = fieldKey, DisplayType = "equal" },
                new SearchParameters
                {
                    Name = GetStorageFieldName(col),
                    Value = filter.Value,
                    DisplayType = filter.DisplayType,
                    Or = filter.Or,
                    Group = filter.Group,
                    Fields = filter.Fields
                }
            };
            return list;
        }
    }
}
