/*
 * Narrows a service's paged search and fills exports using per-record extension values, stored as
 * rows keyed by table name, record key and field name. On search, filters that name extension
 * columns are resolved into a list of matching record keys. They are then taken out of the
 * options, and the service's query is wrapped to keep only records whose key is in that list. For
 * display, values for a set of records are loaded into a map of record key to field name to value.
 * Export code can place that map in an async-local slot, so GetEntityFieldValue returns extension
 * values before entity properties until ClearExportExtendFieldMap empties it.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using TorveLix.Core.globalconstant;
using TorveLix.Core.Extensions;
using TorveLix.Core.Utilities;
using TorveLix.Entity.DomainModels;
using TorveLix.Entity.SystemModels;
using Microsoft.AspNetCore.Http;

namespace TorveLix.Core.BaseProvider.ExtendField
{
    public static class ExtendFieldSearchExtensions
    {
        /// <summary>
        /// Each async flow sees its own map, so concurrent exports do not share values; null means
        /// no extension lookup happens.
        /// </summary>
        private static readonly AsyncLocal<Dictionary<string, Dictionary<string, object>>> ExportExtendFieldMap = new AsyncLocal<Dictionary<string, Dictionary<string, object>>>();

        public static void ApplyExtendFieldSearch<TEntity, TRepository>(
            this Type entityType,
            ServiceBase<TEntity, TRepository> service,
            PageDataOptions options)
            where TEntity : BaseEntity
            where TRepository : IRepository<TEntity>
        {
            string tableName = entityType.Name;
            var filters = options.GetSearchParameters();
            var keys = tableName.ResolveMainKeysByExtendFilter(filters);
            // Null means no extension filter applied, so the search runs unchanged and
            // options.Filter is left as it was.
            if (keys == null) return;

            var extendNames = ExtendFieldContext.GetColumnNames(tableName);
            // These filters are already turned into keys, so they are dropped before the remaining
            // list is written back to options.Filter.
            filters.RemoveAll(x => extendNames.Contains(x.Name));
            options.Filter = filters;

            // Captured so the new expression runs any existing one first and adds to it instead of
            // replacing it.
            var oldExpr = service.QueryRelativeExpression;
            // An empty list means filters ran but nothing matched, so the page is forced empty
            // with an always-false condition.
            if (keys.Count == 0)
            {
                service.QueryRelativeExpression = q =>
                {
                    q = oldExpr != null ? oldExpr(q) : q;
                    return q.Where(x => false);
                };
                return;
            }

            var keyProp = entityType.GetKeyProperty();
            string keyName = keyProp.Name;
            service.QueryRelativeExpression = q =>
            {
                q = oldExpr != null ? oldExpr(q) : q;
                var x = Expression.Parameter(typeof(TEntity), "x");
                var prop = Expression.Property(x, keyName);
                // Stored keys are strings, so non-string keys are compared via ToString; an int
                // key 42 is matched as "42".
                Expression keyStringExpr = keyProp.PropertyType == typeof(string)
                    ? prop
                    : Expression.Call(prop, keyProp.PropertyType.GetMethod("ToString", Type.EmptyTypes)!);
                var containsMethod = typeof(List<string>).GetMethod("Contains", new[] { typeof(string) })!;
                // The key list is embedded as a constant, so the condition tests whether the
                // record's key is one of those keys.
                var containsExpr = Expression.Call(Expression.Constant(keys), containsMethod, keyStringExpr);
                var lambda = Expression.Lambda<Func<TEntity, bool>>(containsExpr, x);
                return q.Where(lambda);
            };
        }

        public static Dictionary<string, Dictionary<string, object>> LoadExtendFields<T>(
            this Type entityType, IList<T> entities, string tableName = null)
            where T : BaseEntity
        {
            if (tableName == null) tableName = entityType.Name;
            // Keys are compared ignoring case, in both load paths.
            var result = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            // An empty map is returned rather than null, so callers can call TryGetValue without a
            // null check.
            if (entities == null || entities.Count == 0 || !ExtendFieldContext.HasExtendFields(tableName))
                return result;

            var keyProp = typeof(T).GetKeyProperty();
            // Null or empty keys are dropped and duplicates removed, so each record is queried
            // once.
            var keys = entities.Select(e => keyProp.GetValue(e)?.ToString()).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            if (keys.Count == 0) return result;

            return tableName.LoadExtendFieldValues(keys);
        }

        public static Dictionary<string, Dictionary<string, object>> LoadExtendFieldValues(
            this string tableName, IEnumerable<string> tableKeyValues)
        {
            var result = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            var keys = tableKeyValues?.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            if (keys == null || keys.Count == 0) return result;

            var dbId = TableExtendFieldDb.GetDbServiceId();
            foreach (var row in TableExtendFieldDb.LoadByTableKeys(tableName, keys, dbId))
            {
                if (!result.TryGetValue(row.TableKeyValue, out var fieldDict))
                {
                    fieldDict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    result[row.TableKeyValue] = fieldDict;
                }
                // If one record has several rows for the same field, the last row read wins.
                fieldDict[row.Field] = FormatExtendDisplayValue(row);
            }
            return result;
        }

        public static void UseExportExtendFieldMap(this Dictionary<string, Dictionary<string, object>> map)
        {
            ExportExtendFieldMap.Value = map;
        }

        public static void ClearExportExtendFieldMap()
        {
            ExportExtendFieldMap.Value = null;
        }

        public static object GetEntityFieldValue(object entity, string fieldName)
        {
            if (entity == null || string.IsNullOrEmpty(fieldName)) return null;

            var map = ExportExtendFieldMap.Value;
            if (map != null)
            {
                // If the entity has no key property or an empty key, the lookup falls through to
                // the entity's own property.
                var key = entity.GetType().GetKeyProperty()?.GetValue(entity)?.ToString();
                if (!string.IsNullOrEmpty(key) && map.TryGetValue(key, out var fieldDict) &&
                    fieldDict.TryGetValue(fieldName, out var extendValue))
                    return extendValue;
            }
            // Property names match ignoring case; a name with no matching property gives null.
            return entity.GetType().GetProperty(fieldName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance)?.GetValue(entity);
        }

        public static List<string> ResolveMainKeysByExtendFilter(this string tableName, List<SearchParameters> filters)
        {
            // Null, not an empty list, so the caller leaves the search unchanged.
            if (filters == null || filters.Count == 0 || !ExtendFieldContext.HasExtendFields(tableName))
                return null;

            var extendNames = ExtendFieldContext.GetColumnNames(tableName);
            var extendFilters = filters.Where(x => extendNames.Contains(x.Name)).ToList();
            if (extendFilters.Count == 0) return null;

            var dbId = TableExtendFieldDb.GetDbServiceId();
            var rows = TableExtendFieldDb.QueryAsNoTracking(tableName, dbId);
            List<string> keys = null;

            foreach (var f in extendFilters)
            {
                // Each filter starts from the full row set, since two field conditions on one row
                // would match nothing.
                var query = rows;
                var field = f.Name;
                // A missing display type means "like"; lowercasing lets "Equal" match "equal".
                var display = (f.DisplayType ?? "like").ToLower();
                var val = f.Value ?? "";
                // An empty value with "like" is skipped, as is a range value that is neither a
                // number nor a date. Empty values in "=" mode still build a condition.
                if (string.IsNullOrWhiteSpace(val) && display == "like") continue;

                switch (display)
                {
                    case "thanorequal":
                    case ">=":
                        // A number is tried first, so "10" compares against ValueNumber; only text
                        // that is not a number is tried as a date.
                        if (decimal.TryParse(val, out var nMin))
                            query = query.Where(x => x.Field == field && x.ValueNumber >= nMin);
                        else if (DateTime.TryParse(val, out var dMin))
                            query = query.Where(x => x.Field == field && x.ValueDate >= dMin);
                        else continue;
                        break;
                    case "lessorequal":
                    case "<=":
                        if (decimal.TryParse(val, out var nMax))
                            query = query.Where(x => x.Field == field && x.ValueNumber <= nMax);
                        else if (DateTime.TryParse(val, out var dMax))
                            query = query.Where(x => x.Field == field && x.ValueDate <= dMax);
                        else continue;
                        break;
                    case "equal":
                    case "=":
                        query = query.Where(x => x.Field == field && x.ValueText == val);
                        break;
                    default:
                        // Covers "like" and any unknown display type as a substring match on
                        // ValueText.
                        query = query.Where(x => x.Field == field && x.ValueText.Contains(val));
                        break;
                }
                // Each row holds one field, so each filter gives the keys it matches and a record
                // must match every filter.
                var matched = query.Select(x => x.TableKeyValue).Distinct().ToList();
                // Intersection keeps keys matching all filters: {1,2,3} and {2,4} give {2}.
                keys = keys == null ? matched : keys.Intersect(matched).ToList();
            }

            // Null when every filter was skipped, so the search is not narrowed to the records
            // that have extension rows.
            return keys;
        }

        public static object FormatExtendDisplayValue(Sys_TableExtendData row)
        {
            // A stored date takes precedence and is returned as text with seconds.
            if (row.ValueDate.HasValue) return row.ValueDate.Value.ToString("yyyy-MM-dd HH:mm:ss");
            // The number is returned only when no text is stored; otherwise the text is returned,
            // which may be null.
            if (row.ValueNumber.HasValue && string.IsNullOrEmpty(row.ValueText)) return row.ValueNumber.Value;
            return row.ValueText;
        }
    }
}
