/*
 * Extension methods that prepare row data and SQL fragments for the generic database providers.
 * The Set* methods fill defaults into a column-name-to-value dictionary before an insert: the
 * primary key, the logical-delete flag and the audit status. Each returns the provider so calls
 * can be chained. The *ToIgnore methods build the configured creator and modifier column names on
 * first use and cache them in static properties shared by every provider. BuildWhere turns search
 * filters into quoted-column predicates added to a caller-owned list, and adds matching named
 * Dapper parameters to a caller-owned DynamicParameters.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Primitives;
using TorveLix.Core.Configuration;
using TorveLix.Core.ManageUser;
using TorveLix.Core.UserManager;
using TorveLix.Core.Utilities;
using TorveLix.Entity.AttributeManager;
using TorveLix.Entity.DomainModels;
namespace TorveLix.Core.Generic
{
    public static class GenericDbProviderExtensions
    {
        /// <summary>
        /// 逻辑删除字段：写入未删除值 0。
        /// </summary>
        public static T SetLogicDelDefault<T>(this T provider, Dictionary<string, object> mainData,
            List<TableColumnField> columns) where T : GenericDbProviderBase
        {
            // Nothing is written when the table lacks the configured column. When the column
            // exists, any value already in mainData is overwritten, so an insert cannot set the
            // flag to another value through this path.
            var logicDel = provider.GetLogicDelField(columns);
            if (logicDel != null)
            {
                mainData[logicDel] = 0;
            }
            return provider;
        }
        /// <summary>
        /// Returns the column name as spelled in the table metadata, not as configured: a setting
        /// of 'isdel' against a column 'IsDel' yields 'IsDel'. Returns null when no field is
        /// configured or the table has no matching column.
        /// </summary>
        public static string GetLogicDelField<T>(this T provider, List<TableColumnField> columns) where T : GenericDbProviderBase
        {
            if (!string.IsNullOrEmpty(AppSetting.LogicDelField))
            {
                var col = columns.FirstOrDefault(c => c.ColumnName.Equals(AppSetting.LogicDelField, StringComparison.OrdinalIgnoreCase));
                if (col != null)
                {
                  return col.ColumnName;
                }
            }

            return null;
        }

        public static T SetAuditDefault<T>(this T provider, Dictionary<string, object> mainData,
            List<TableColumnField> columns) where T : GenericDbProviderBase
        {
            const string AuditStatusField = "AuditStatus";
            // The audit column is found by a fixed name, compared case-insensitively, rather than
            // by a setting.
            var auditField = columns.FirstOrDefault(c =>
                c.ColumnName.Equals(AuditStatusField, StringComparison.OrdinalIgnoreCase)
            );

            if (auditField != null)
            {
                // Unlike the primary key and logical-delete defaults, an existing non-blank status
                // is kept. Only a missing value, a null or a whitespace-only string becomes 0.
                if (!mainData.TryGetValue(auditField.ColumnName, out var val) || val == null ||
                    (val is string s && string.IsNullOrWhiteSpace(s)))
                {
                    mainData[auditField.ColumnName] = 0;
                }
            }

            return provider;
        }
        /// <summary>
        /// 按主键列类型写入默认主键值：
        /// <list type="bullet">
        ///   <item><description>int：不设置。</description></item>
        ///   <item><description>long/bigint：启用 <see cref="AppSetting.UseSnow"/> 时写入雪花 Id；否则不设置。</description></item>
        ///   <item><description>guid：始终写入 Guid.NewGuid()。</description></item>
        ///   <item><description>string（主键列）：仅当 mainData 中该键为空时写入 Guid.NewGuid().ToString() 字符串，长度需与列一致（建议 36）。</description></item>
        /// </list>
        /// </summary>
        public static T SetPrimaryKey<T>(this T provider, Dictionary<string, object> mainData,
            TableColumnField keyColumn) where T : GenericDbProviderBase
        {
            if (keyColumn == null)
            {
                return provider;
            }

            var keyName = keyColumn.ColumnName;
            // Type names are trimmed and lowercased before comparison, so ' BigInt ' counts as
            // bigint. A null type matches no branch and nothing is written.
            var typeName = (keyColumn.ColumnType ?? "").Trim().ToLower();
            mainData.TryGetValue(keyName, out var currentVal);
            // A client value counts as present when its ToString is non-empty; this affects only
            // string keys.
            var hasClientPk = !string.IsNullOrEmpty(currentVal?.ToString());

            // With snowflake ids on, a long key is always replaced with a new id, even when the
            // caller supplied one. With them off, the key is left unset.
            if ((typeName == "long" || typeName == "bigint") && AppSetting.UseSnow)
            {
                // A new generator with the arguments 1, 1 is created on every call.
                var worker = new IdWorker(1, 1);
                long newId = worker.NextId();
                mainData[keyName] = newId;
                return provider;
            }

            // Guid keys are always replaced. String keys get a 36-character Guid string only when
            // empty, so a client-supplied string key is kept. Int keys and unknown types fall
            // through unchanged.
            if (typeName == "guid" || (typeName == "string" && !hasClientPk))
            {
                mainData[keyName] = typeName == "string"
                    ? Guid.NewGuid().ToString()
                    : Guid.NewGuid();
            }
            return provider;
        }
        /// <summary>
        /// Filled on first use and never rebuilt, so ModifyMember settings that change after the
        /// first call are not seen. Being static, it is shared by all providers.
        /// </summary>
        private static List<string>? ModifyFields { get; set; }
        /// <summary>
        /// Skips blank settings, so the result holds at most three names and can be empty.
        /// </summary>
        public static List<string> GetModifyFieldsToIgnore<T>(this T provider) where T : GenericDbProviderBase
        {
            if (ModifyFields == null)
            {
                // The case-insensitive set removes duplicates: a column configured as both the id
                // and the name field appears once.
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(AppSetting.ModifyMember?.UserIdField))
                {
                    set.Add(AppSetting.ModifyMember.UserIdField);
                }
                if (!string.IsNullOrWhiteSpace(AppSetting.ModifyMember?.UserNameField))
                {
                    set.Add(AppSetting.ModifyMember.UserNameField);
                }
                if (!string.IsNullOrWhiteSpace(AppSetting.ModifyMember?.DateField))
                {
                    set.Add(AppSetting.ModifyMember.DateField);
                }
                ModifyFields = set.ToList();
            }
            return ModifyFields;
        }
        /// <summary>
        /// Cached like ModifyFields, but built from the CreateMember settings. It is kept as a set
        /// so callers get case-insensitive lookups.
        /// </summary>
        private static HashSet<string>? AddFields { get; set; }
        public static HashSet<string> GetAddFieldsToIgnore<T>(this T provider) where T : GenericDbProviderBase
        {
            if (AddFields == null)
            {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(AppSetting.CreateMember?.UserIdField))
                {
                    set.Add(AppSetting.CreateMember.UserIdField);
                }
                if (!string.IsNullOrWhiteSpace(AppSetting.CreateMember?.UserNameField))
                {
                    set.Add(AppSetting.CreateMember.UserNameField);
                }
                if (!string.IsNullOrWhiteSpace(AppSetting.CreateMember?.DateField))
                {
                    set.Add(AppSetting.CreateMember.DateField);
                }
                AddFields = set;
            }
            return AddFields;
        }

        private static HashSet<string>? AddAndModifyFields { get; set; }
        public static HashSet<string> GetAddAndModifyFieldsToIgnore<T>(this T provider) where T : GenericDbProviderBase
        {
            if (AddAndModifyFields == null)
            {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Built from the other two caches, so calling this first fills them too. The union
                // is computed once and then reused.
                provider.GetAddFieldsToIgnore().ToList().ForEach(x => set.Add(x));
                provider.GetModifyFieldsToIgnore().ToList().ForEach(x => set.Add(x));
                AddAndModifyFields = set;
            }

            return AddAndModifyFields;
        }
        /// <summary>
        /// 主键类型是否为 int 或 long/bigint。
        /// </summary>
        public static bool IsIntOrLong<T>(this T provider, string columnType) where T : GenericDbProviderBase
        {
            // Only these three exact names count. 'int64' and 'smallint' return false here, even
            // though BuildWhere treats them as integers.
            var t = (columnType ?? "").Trim().ToLower();
            return t == "int" || t == "long" || t == "bigint";
        }

        /// <summary>
        /// 主键是否由库生成：int 始终为 true；
        /// long/bigint 仅在未启用雪花时为 true。string/guid 为 false。
        /// </summary>
        public static bool IsIdentity<T>(this T provider, string columnType) where T : GenericDbProviderBase
        {
            // Matches SetPrimaryKey: the long/bigint keys it fills with snowflake ids report false
            // here, and int keys, which it never fills, report true.
            var t = (columnType ?? "").Trim().ToLower();
            if (t == "int")
            {
                return true;
            }
            return (t == "long" || t == "bigint")
                && !AppSetting.UseSnow;
        }
        /// <summary>
        /// 追加 Dapper 参数；字符串类型且列设置了 Maxlength 时同时指定参数 Size。
        /// </summary>
        private static void AddWhereDynamicParam(DynamicParameters parameters, string name, object value, TableColumnField col)
        {
            var dbType = GenericDbValidationExtensions.EffectiveDapperDbType(value, col);
            if (dbType == System.Data.DbType.String)
            {
                var maxLen = col?.Maxlength;
                // A null or non-positive Maxlength leaves Size unset. A longer value (such as a
                // LIKE pattern with its % signs) widens Size, so the value is never cut.
                if (maxLen is > 0)
                {
                    // Example: with Maxlength 10 and the pattern '%abcdefghij%' (12 characters),
                    // Size becomes 12.
                    parameters.Add(name, value, dbType, System.Data.ParameterDirection.Input, size: Math.Max(maxLen.Value, value?.ToString().Length ?? 0));
                    return;
                }
            }
            parameters.Add(name, value, dbType);
        }
        /// <summary>
        /// 基于 filters 构建 WHERE 子句；支持 = != &gt;= &lt;= &gt; &lt; like/contains 等语义（DisplayType 字段）。
        /// </summary>
        public static T BuildWhere<T>(this T provider, List<SearchParameters> filters, List<TableColumnField> columns, List<string> whereList, DynamicParameters parameters, string LeftQuote, string RightQuote)
            where T : GenericDbProviderBase
        {
            // Null or empty filters leave whereList and parameters unchanged.
            if (filters == null || filters.Count == 0)
            {
                return provider;
            }
            // Parameter names start at p0 on each call and keep rising across all filters, so no
            // name repeats within one call.
            int paramIdx = 0;
            foreach (var filter in filters)
            {
                if (string.IsNullOrEmpty(filter?.Name))
                {
                    continue;
                }
                // Filters with no name, or a name matching no column, are skipped, so only known
                // column names reach the SQL text.
                var field = columns.FirstOrDefault(c =>
                    c.ColumnName.Equals(filter.Name, StringComparison.OrdinalIgnoreCase));
                // Returns the value typed by the column type, or null when parsing fails; callers
                // drop null results. Branch order matters: 'bigint' contains 'int', so long is
                // tested first, and 'datetime' reaches the date branch.
                object? ConvertValue(string val)
                {
                    var type = (field.ColumnType ?? "").ToLower();
                    if (type == "long" || type == "bigint" || type == "int64")
                    {
                        if (long.TryParse(val, out var lv))
                        {
                            return lv;
                        }
                        return null;
                    }
                    // Other types containing 'int', such as 'smallint', are parsed as int.
                    if (type.Contains("int"))
                    {
                        if (int.TryParse(val, out var iv))
                        {
                            return iv;
                        }
                        return null;
                    }
                    if (type == "guid" || type == "uniqueidentifier")
                    {
                        if (Guid.TryParse(val, out var gv))
                        {
                            return gv;
                        }
                        return null;
                    }
                    if (type.Contains("decimal") || type.Contains("numeric") || type.Contains("money"))
                    {
                        if (decimal.TryParse(val, out var dv))
                        {
                            return dv;
                        }
                        return null;
                    }
                    if (type.Contains("float") || type.Contains("double"))
                    {
                        if (double.TryParse(val, out var dbl))
                        {
                            return dbl;
                        }
                        return null;
                    }
                    if (type.Contains("date") || type.Contains("time"))
                    {
                        if (DateTime.TryParse(val, out var dt))
                        {
                            return dt;
                        }
                        return null;
                    }
                    if (type.Contains("bit") || type.Contains("bool"))
                    {
                        // A bit or bool value other than 1, 0, true or false is not rejected. It
                        // falls through and is passed on as the original string, as are values of
                        // any unmatched type.
                        if (val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                        if (val == "0" || val.Equals("false", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }
                    return val;
                }
                if (field != null)
                {
                    // 特殊展示类型优先处理
                    var displayType = (filter.DisplayType ?? "").ToLower();
                    // isnull and isnotnull need no value and add no parameter, so they are handled
                    // before the empty-value check.
                    if (displayType == "isnull")
                    {
                        whereList.Add(LeftQuote + field.ColumnName + RightQuote + " IS NULL");
                        continue;
                    }
                    if (displayType == "isnotnull")
                    {
                        whereList.Add(LeftQuote + field.ColumnName + RightQuote + " IS NOT NULL");
                        continue;
                    }
                    // Every other operator with an empty value adds nothing.
                    if (filter.Value == null || filter.Value.Length <= 0)
                    {
                        continue;
                    }

                    // 多值 IN 条件（存储格式：逗号分隔，如 '1,2,3'）
                    if (displayType == "in" || displayType == "selectlist" || displayType == "checkbox" || displayType == "notin")
                    {
                        // Example: for an int column Status and the value '1, x,3', the parts are
                        // '1', 'x' and '3'. 'x' fails to parse and is skipped, giving p0=1, p1=3
                        // and Status IN (@p0,@p1) in the table's quotes.
                        var arr = filter.Value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(v => v.Trim())
                            .ToArray();
                        if (arr.Length > 0)
                        {
                            var paramNames = new List<string>();
                            foreach (var v in arr)
                            {
                                var co = ConvertValue(v);
                                if (co is null)
                                {
                                    continue;
                                }
                                var pname = $"p{paramIdx++}";
                                var pholder = "@" + pname;
                                paramNames.Add(pholder);
                                AddWhereDynamicParam(parameters, pname, co, field);
                            }
                            // If no part converts, no clause is added, so the filter is dropped
                            // rather than matching nothing.
                            if (paramNames.Count > 0)
                            {
                                var ph = string.Join(",", paramNames);
                                whereList.Add($"{LeftQuote}{field.ColumnName}{RightQuote} {(displayType == "notin" ? "NOT IN" : "IN")} ({ph})");
                            }
                        }
                        continue;
                    }

                    if (displayType == "like" || displayType == "contains" || displayType == "startwith" || displayType == "likestart" || displayType == "endwith" || displayType == "likeend")
                    {
                        // 直接处理模式化匹配（like/contains/startwith/endwith...）
                        var valLike = filter.Value;
                        // Like patterns bypass ConvertValue and are always strings. The user's
                        // value goes into the pattern as typed, so any % or _ it contains also
                        // acts as a wildcard. Example: 'ab' becomes 'ab%' for startwith, '%ab' for
                        // endwith and '%ab%' otherwise.
                        string pattern = displayType switch
                        {
                            "startwith" or "likestart" => valLike + "%",
                            "endwith" or "likeend" => "%" + valLike,
                            _ => "%" + valLike + "%"
                        };
                        var pname = $"p{paramIdx++}";
                        var pholder = "@" + pname;
                        AddWhereDynamicParam(parameters, pname, pattern, field);
                        whereList.Add($"{LeftQuote}{field.ColumnName}{RightQuote} LIKE {pholder}");
                        continue;
                    }

                    // A value that fails to convert drops the filter: 'abc' against an int column
                    // adds neither a parameter nor a clause.
                    var value = ConvertValue(filter.Value);

                    if (value is null)
                    {
                        continue;
                    }
                    var paramName = $"p{paramIdx++}";
                    var paramHolder = "@" + paramName;
                    AddWhereDynamicParam(parameters, paramName, value, field);
                    // Any displayType not listed here, including an empty one, falls back to
                    // equality.
                    switch (displayType)
                    {
                        case ">":
                        case "gt":
                            whereList.Add($"{LeftQuote}{field.ColumnName}{RightQuote} > {paramHolder}");
                            break;
                        case ">=":
                        case "thanorequal":
                            whereList.Add($"{LeftQuote}{field.ColumnName}{RightQuote} >= {paramHolder}");
                            break;
                        case "<":
                        case "lt":
                            whereList.Add($"{LeftQuote}{field.ColumnName}{RightQuote} < {paramHolder}");
                            break;
                        case "<=":
                        case "lessorequal":
                            whereList.Add($"{LeftQuote}{field.ColumnName}{RightQuote} <= {paramHolder}");
                            break;
                        case "!=":
                        case "<>":
                        case "neq":
                            whereList.Add($"{LeftQuote}{field.ColumnName}{RightQuote} <> {paramHolder}");
                            break;
                        default:
                            whereList.Add($"{LeftQuote}{field.ColumnName}{RightQuote} = {paramHolder}");
                            break;
                    }
                }
            }
            return provider;
        }
    }
}
