/*
 * Appends row-visibility conditions to a caller's filter list for users who are not super admins.
 * CreateTenancySqlFilter reads the Rules JSON of each Sys_RoleTableRule row that matches the table
 * and any of the current user's roles. It deserializes each into a list of field/value
 * dictionaries and passes it to AddCustomFilters, which turns every usable entry into a
 * SearchParameters with a DisplayType such as eq, in or notin. The SQL string itself passes
 * through unchanged, so the conditions take effect only when the caller later applies the filters
 * list. Values drawn from the current user are read from UserContext.Current during the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dapper;
using TorveLix.Core.DBManager;
using TorveLix.Core.Extensions;
using TorveLix.Core.ManageUser;
using TorveLix.Core.UserManager;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.Tenancy
{
    /// <summary>
    /// 租户 SQL 表达式工具：根据当前登录者、表名拼装可见性过滤。
    /// </summary>
    public static class TenancySqlExpression
    {
        #region 租户权限拼装

        /// <summary>
        /// The permission lookup uses the table name exactly as given.
        /// </summary>
        private static string ResolvePermissionTableName(string tableName)
        {
            return tableName;
        }

        /// <summary>
        /// 非超级管理员：把其角色对该表的行规则（Sys_RoleTableRule.Rules）加入 filters，由 BuildWhere 拼入查询。返回 sql。
        /// </summary>
        public static string CreateTenancySqlFilter(string tableName, string sql, List<SearchParameters> filters, DynamicParameters parameters, string arg1, string arg2)
        {
            // A super admin gets no rule conditions, and the filters list is left as passed in.
            if (UserContext.Current.IsSuperAdmin) return sql;
            string table = ResolvePermissionTableName(tableName);
            var roleIds = UserContext.Current.RoleIds;
            // One query fetches the rule text of every matching role, and each role's rules are
            // deserialized and appended separately. None replaces another, so two matching roles
            // contribute both sets of conditions.
            foreach (string rules in DBServerProvider.DbContext.Set<Sys_RoleTableRule>()
                .Where(x => x.TableName == table && roleIds.Contains(x.RoleId)).Select(s => s.Rules).ToList())
                AddCustomFilters(filters, rules.DeserializeObject<List<Dictionary<string, string>>>());
            return sql;
        }

        #endregion

        #region 过滤辅助方法

        /// <summary>
        /// Builds one "in" filter from distinct ids, for example [3,5,3] gives "3,5". A blank field
        /// name, a null sequence or an empty one adds nothing.
        /// </summary>
        private static void AddInFilter(List<SearchParameters> filters, string fieldName, IEnumerable<int> userIds)
        {
            if (string.IsNullOrWhiteSpace(fieldName) || userIds == null) return;
            var ids = userIds.Distinct().ToArray();
            if (ids.Length == 0) return;
            filters.Add(new SearchParameters
            {
                Name = fieldName,
                Value = string.Join(",", ids),
                DisplayType = "in"
            });
        }

        /// <summary>
        /// 将自定义表格权限条件追加到 searchParameters。
        /// </summary>
        private static void AddCustomFilters(
            List<SearchParameters> filters,
            List<Dictionary<string, string>> list)
        {
            // Rules that deserialize to null or to an empty list add no conditions.
            if (list == null || list.Count == 0) return;

            foreach (var item in list)
            {
                // Entries lacking a usable field or value are skipped silently instead of raising
                // an error.
                if (!item.TryGetValue("field", out var field) || string.IsNullOrWhiteSpace(field)) continue;
                if (!item.TryGetValue("value", out var value) || string.IsNullOrWhiteSpace(value)) continue;
                value = value.Trim();

                // Both keys are optional. A missing valueType takes the literal branch below, and
                // a missing filterType reaches MapDisplayType as null.
                item.TryGetValue("filterType", out var filterType);
                item.TryGetValue("valueType", out var valueType);

                // With valueType "1", value names an attribute of the current user rather than a
                // literal.
                if (valueType == "1")
                {
                    switch (value)
                    {
                        // Always an equality test on the current user id, whatever filterType
                        // says.
                        case "User_Id":
                            filters.Add(new SearchParameters
                            {
                                Name = field,
                                Value = UserContext.Current.UserId.ToString(),
                                DisplayType = "eq"
                            });
                            break;
                        // If the user has no roles, AddInStringFilter adds nothing, so this entry
                        // places no restriction.
                        case "RoleIds":
                            AddInStringFilter(filters, field,
                                UserContext.Current.RoleIds.Select(s => s.ToString()));
                            break;
                        case "DeptIds":
                            AddInStringFilter(filters, field,
                                UserContext.Current.DeptIds.Select(s => s.ToString()));
                            break;
                        default:
                            {
                                // Any other name is looked up as a public property of UserInfo
                                // with an exact-case match. An unknown name or a null property
                                // value adds no filter.
                                var prop = typeof(UserInfo).GetProperty(value);
                                object val = prop != null
                                    ? prop.GetValue(UserContext.Current.UserInfo)
                                    : null;
                                if (val != null)
                                {
                                    filters.Add(new SearchParameters
                                    {
                                        Name = field,
                                        Value = val.ToString(),
                                        DisplayType = MapDisplayType(filterType, false)
                                    });
                                }
                                break;
                            }
                    }
                }
                else
                {
                    // 检查是否是 in 类型的过滤（前端显示为 "in"，值包含逗号分隔）
                    bool hasComma = value.Contains(',');
                    // Comparisons ignore case, so "IN" counts as "in".
                    bool isExplicitIn = string.Equals(filterType, "in", StringComparison.OrdinalIgnoreCase);
                    bool isExplicitNotIn = string.Equals(filterType, "!=", StringComparison.OrdinalIgnoreCase);
                    // A comma, "in" or "!=" makes this a list filter. Only an explicit "!=" yields
                    // "notin"; "in" or a bare comma yields "in". For example, "a, b,,c" becomes
                    // "a,b,c".
                    if (isExplicitIn || isExplicitNotIn || hasComma)
                    {
                        string[] vals = value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim()).ToArray();
                        // A value made only of commas, such as ",,", leaves no entries and adds no
                        // filter.
                        if (vals.Length > 0)
                        {
                            filters.Add(new SearchParameters
                            {
                                Name = field,
                                Value = string.Join(",", vals),
                                DisplayType = isExplicitNotIn ? "notin" : "in"
                            });
                        }
                    }
                    else
                    {
                        // A single literal keeps its trimmed text and takes its operator from
                        // filterType.
                        filters.Add(new SearchParameters
                        {
                            Name = field,
                            Value = value,
                            DisplayType = MapDisplayType(filterType, false)
                        });
                    }
                }
            }
        }

        private static void AddInStringFilter(List<SearchParameters> filters, string field,
            IEnumerable<string> values)
        {
            if (string.IsNullOrWhiteSpace(field) || values == null) return;
            // Blank strings are dropped and duplicates removed before joining, for example
            // ["2","","2","7"] gives "2,7". If nothing remains, no filter is added.
            var vals = values.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToArray();
            if (vals.Length == 0) return;
            filters.Add(new SearchParameters
            {
                Name = field,
                Value = string.Join(",", vals),
                DisplayType = "in"
            });
        }

        /// <summary>
        /// 将表格 filterType 映射为 DisplayType 字符串。
        /// </summary>
        private static string MapDisplayType(string filterType, bool defaultLike)
        {
            // Only the label "小于" is rewritten to "<". Every other filterType, including null, is
            // returned unchanged.
            if (filterType == "小于") filterType = "<";
            return filterType;
        }

        #endregion
    }
}
