/*
 * Checks and normalizes row dictionaries against column metadata before a generic provider writes
 * them, and maps column types to ADO.NET DbType values for parameter binding. ValidateColumns
 * walks the columns of one row. It enforces required and maximum-length rules, then calls
 * CheckAndConvertValue, which parses input into the column's CLR type and writes it back into the
 * same dictionary, so callers see converted values after a successful check. The detail-row
 * validators take a detail table's columns from TableColumnContext.Data, change how the
 * foreign-key column to the master row is treated, and run ValidateColumns on each row.
 * ValidateUniqueColumnsAsync queries the provider once per unique column to detect duplicates, and
 * each validator returns null on success or the first error message it meets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using TorveLix.Core.UserManager;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.Generic
{
    /// <summary>
    /// GenericDbProvider 验证与类型转换「扩展方法」（非基类方法）。
    /// </summary>
    /// <remarks>
    /// <para><b>非必填校验</b>：<c>IsNull != 0</c> 的字段不会因为值为 null/空白串而报错。</para>
    /// <para>字符串若只有空白会被当作空处理，不做类型转换。</para>
    /// </remarks>
    public static class GenericDbValidationExtensions
    {
        /// <summary>
        /// 校验字段（必填 / 长度等）
        /// </summary>
        /// <remarks>
        /// 空值跳过类型转换并继续下一列；主键列在此处不校验；<c>IsNull == 0</c> 时值不能为空。
        /// </remarks>
        public static string ValidateColumns<T>(
            this T provider,
            Dictionary<string, object> mainData,
            List<TableColumnField> columns)
            where T : GenericDbProviderBase
        {
            // Columns are checked in list order and the first failing column ends the loop, so the
            // caller gets one message at a time; values already converted for earlier columns stay
            // converted in mainData.
            foreach (var col in columns)
            {
                //主键不校验
                if (col.IsKey == 1) continue;

                string fieldName = col.ColumnName;
                // The display name falls back to the raw column name when no caption is set; it
                // appears only inside error text.
                string displayName = string.IsNullOrEmpty(col.ColumnCnName) ? fieldName : col.ColumnCnName;

                // A key that is absent from the row leaves value null, so a missing field and an
                // explicit null are handled the same way, and a required column that was not sent
                // is reported as empty.
                mainData.TryGetValue(fieldName, out object value);
                // 判断是字面上的空
                bool isEmpty = value is null ||
                 value is string s && string.IsNullOrWhiteSpace(s);


                // IsNull = 0 表示必填/not null
                if (col.IsNull == 0 && isEmpty)
                {
                    return $"【{displayName}】不能为空";
                }

                // 如果是 null / 空白串，就不要再做类型转换了
                if (isEmpty)
                {
                    // 可选字段，保持 null 不动
                    continue;
                }

                // Type names are trimmed and lowercased so that, for example, " DateTime " matches
                // the "datetime" case in CheckAndConvertValue; a null type becomes an empty
                // string, which that method accepts without conversion.
                var type = (col.ColumnType ?? "").Trim().ToLower();

                //最大长度校验
                if (type== "string")
                {
                    // A null or non-positive Maxlength means no limit. The length is measured on
                    // the text form of the raw value before conversion, so with Maxlength 10 the
                    // 12-character input "hello world!" returns the length error.
                    if (col.Maxlength != null && col.Maxlength>0)
                    {
                        var str = value.ToString();
                        if (col.Maxlength.HasValue && str.Length > col.Maxlength.Value)
                        {
                            return $"【{displayName}】长度不能超过{col.Maxlength}个字符";
                        }
                    }
                }
              

                // 类型校验 + 转换
                if (!CheckAndConvertValue(provider,mainData, fieldName, value, type, displayName, out string error))
                {
                    return error;
                }
            }

            // Null signals that every column passed.
            return null;
        }

        /// <summary>
        /// 创建数据时检查值的类型（比如数字 传进来是字符串 ,则进行字符串类型转换比较）
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="provider"></param>
        /// <param name="mainData"></param>
        /// <param name="fieldName"></param>
        /// <param name="val"></param>
        /// <param name="type"></param>
        /// <param name="displayName"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static bool CheckAndConvertValue<T>(this T provider,
            Dictionary<string, object> mainData,
            string fieldName,
            object val,
            string type,
            string displayName,
            out string error)
            where T : GenericDbProviderBase
        {
            // error is set before any branch so every return path leaves it defined, and it stays
            // null on success.
            error = null;
            // An empty type name means no known type, so the value is accepted as is and mainData
            // is not touched.
            if (string.IsNullOrEmpty(type))
                return true;

            // Any exception raised in the steps below, such as one thrown while turning the value
            // into text, becomes a generic format message instead of reaching the caller.
            try
            {
                object converted = val;
                // str is the text that every parse below works from; a non-string value is
                // formatted with ToString, so a long 5 becomes "5".
                string str = val as string ?? val.ToString();

                // A type name not listed in any case falls through with converted still equal to
                // the original value, so unknown types pass without checks and are written back
                // unchanged.
                switch (type)
                {
                    case "int":
                    case "short":
                    case "byte":
                        // A value already of one of the three small integer types is kept as it
                        // is, even a short or byte, and is not widened; anything else must parse
                        // as an Int32, so "42" becomes 42 while "3.5" or "3000000000" fails.
                        if (val is int || val is short || val is byte) break;
                        if (!int.TryParse(str, out int i))
                        {
                            error = $"【{displayName}】必须是整数";
                            return false;
                        }
                        converted = i;
                        break;

                    case "long":
                    case "bigint":
                        // Non-long input, including an int, is parsed from its text and stored as
                        // a long.
                        if (val is long) break;
                        if (!long.TryParse(str, out long l))
                        {
                            error = $"【{displayName}】必须是整数";
                            return false;
                        }
                        converted = l;
                        break;

                    case "decimal":
                        // Parsing uses the current culture's number format, so the accepted
                        // decimal separator depends on the thread culture.
                        if (val is decimal) break;
                        if (!decimal.TryParse(str, out decimal dec))
                        {
                            error = $"【{displayName}】必须是数字";
                            return false;
                        }
                        converted = dec;
                        break;

                    case "float":
                    case "double":
                        // Floats and doubles pass through untouched; other input is parsed and
                        // stored as a double.
                        if (val is float || val is double) break;
                        if (!double.TryParse(str, out double d))
                        {
                            error = $"【{displayName}】必须是数字";
                            return false;
                        }
                        converted = d;
                        break;

                    case "date":
                    case "time":
                    case "datetime":
                        // Date, time and datetime columns all become DateTime; for a time column a
                        // string such as "08:30" parses to that time on the current date.
                        if (val is DateTime) break;
                        if (!DateTime.TryParse(str, out DateTime dt))
                        {
                            error = $"【{displayName}】日期格式不正确";
                            return false;
                        }
                        converted = dt;
                        break;

                    case "bool":
                        if (val is bool) break;
                        // Lowercasing lets "True" or "FALSE" match, while the Chinese yes and no
                        // words are unaffected by it. Any other text, such as "2" or "yes", is
                        // rejected.
                        var s = str.ToLower();
                        if (s == "1" || s == "true" || s == "是") { converted = true; break; }
                        if (s == "0" || s == "false" || s == "否") { converted = false; break; }
                        error = $"【{displayName}】必须是布尔值";
                        return false;

                    case "string":
                        // A number or other value sent to a text column is bound as its text.
                        converted = str;
                        break;

                    case "guid":
                    case "uniqueidentifier":
                        // A Guid value is kept; text must be in a form Guid.TryParse accepts and
                        // is stored as a Guid.
                        if (val is Guid) break;
                        if (!Guid.TryParse(str, out Guid g))
                        {
                            error = $"【{displayName}】不是有效的Guid";
                            return false;
                        }
                        converted = g;
                        break;


                }

                // 覆盖原始值
                mainData[fieldName] = converted;
                return true;
            }
            catch
            {
                // When this path is taken the raw value stays in mainData, because the write-back
                // is skipped.
                error = $"【{displayName}】数据格式不正确";
                return false;
            }
        }

        /// <summary>
        /// 根据列类型 映射DbType类型
        /// </summary>
        /// <param name="col"></param>
        /// <returns></returns>
        public static DbType? GetDbType(this TableColumnField col)
        {

            // A null column or null type yields null, which EffectiveDapperDbType treats as
            // unknown and resolves from the value instead.
            if (col?.ColumnType == null) return null;

            switch (col.ColumnType.Trim().ToLower())
            {
                case "int":
                case "short":
                case "byte":
                    // short and byte columns are bound as Int32, matching CheckAndConvertValue,
                    // which parses text for them as int.
                    return DbType.Int32;

                case "long":
                case "bigint":
                    return DbType.Int64;

                case "string":
                    return DbType.String;

                case "guid":
                case "uniqueidentifier":
                    return DbType.Guid;

                case "date":
                case "time":
                case "datetime":
                    // All three date-like names share DbType.DateTime.
                    return DbType.DateTime;

                case "decimal":
                    return DbType.Decimal;

                case "float":
                case "double":
                    return DbType.Double;

                case "bool":
                    return DbType.Boolean;

                default:
                    // Unrecognized names return null rather than a guessed type.
                    return null;
            }
        }

        /// <summary>
        /// Dapper 执行前的 DbType：
        /// 1) 列类型是 Guid 而值为 System.Guid → 固定 DbType.Guid。
        /// 2) 列类型未知时按参数运行时类型推断（避免一律 String 与 Guid PK 冲突）。
        /// </summary>
        internal static DbType? EffectiveDapperDbType(this object value, TableColumnField col)
        {
            if (IsGuidColumn(col) && value is System.Guid)
                return DbType.Guid;

            // The declared column type is used next, and the runtime type of the value only when
            // the column type is unknown, so a string value in an int column is still bound as
            // Int32.
            var declared = col.GetDbType();
            if (declared.HasValue)
                return declared;

            // Example: a column with no type that holds a Guid value resolves through the default
            // branch to DbType.Guid instead of String.
            return InferDbTypeFromClrValue(value);
        }

        private static DbType? InferDbTypeFromClrValue(object value)
        {
            // Null and DBNull carry no type information, so the caller gets null.
            if (value == null || value is DBNull) return null;

            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Boolean: return DbType.Boolean;
                case TypeCode.Byte: return DbType.Byte;
                case TypeCode.Int16: return DbType.Int16;
                case TypeCode.Int32: return DbType.Int32;
                case TypeCode.Int64: return DbType.Int64;
                case TypeCode.Single: return DbType.Single;
                case TypeCode.Double: return DbType.Double;
                case TypeCode.Decimal: return DbType.Decimal;
                case TypeCode.DateTime: return DbType.DateTime;
                case TypeCode.String: return DbType.String;
                default:
                    // Guid has no TypeCode of its own and reports Object, so it is tested
                    // separately in the default branch; other objects map to null.
                    if (value is Guid) return DbType.Guid;
                    return null;
            }
        }

        internal static bool IsGuidColumn(this TableColumnField col)
        {
            // A column counts as a Guid column either through GetDbType or by its lowercased type
            // name; a null column is never a Guid column.
            if (col == null) return false;
            if (col.GetDbType() == DbType.Guid) return true;
            var ct = (col.ColumnType ?? "").Trim().ToLowerInvariant();
            return ct == "guid" || ct == "uniqueidentifier";
        }

        /// <summary>
        /// 判断值是否为零（null 视为零）
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsZero<T>(this T provider, object value)
            where T : GenericDbProviderBase
        {
            // Null counts as zero.
            if (value == null) return true;

            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    // Every numeric type listed is compared through decimal, so 0, 0L, 0.0f and 0m
                    // all return true.
                    return Convert.ToDecimal(value) == 0;

                case TypeCode.String:
                    // Strings count as zero only when they parse as a number equal to zero, so "0"
                    // and "0.00" return true while "" and "abc" fall through to false.
                    if (decimal.TryParse((string)value, out decimal parsed))
                        return parsed == 0;
                    break;
            }

            // Booleans, Guids, dates, unsigned integers, sbyte and every other type are never
            // treated as zero.
            return false;
        }

        /// <summary>
        /// 验证所有详情数据（包括兼容旧的 DetailData 和新的 Details）
        /// </summary>
        public static string ValidateAllDetails<T>(
            this T provider,
            SaveModel saveModel,
            List<TableColumnField> mainTableColumns,
            TableColumnField mainKeyColumn)
            where T : GenericDbProviderBase
        {
            // 同时调用 DetailData 和 Details（兼容旧数据）
            // 旧版：DetailData（List<Dictionary<string, object>>） → 用 detailName
            if (saveModel.DetailData != null && saveModel.DetailData.Count > 0)
            {
                // The older flat DetailData list is checked against the detail table named by the
                // provider's TableInfo, before any entries in Details.
                var validateOld = provider.ValidateDetailList(
                   provider.TableInfo.DetailName,
                   saveModel.DetailData,
                   mainKeyColumn
                   );
                if (!string.IsNullOrEmpty(validateOld)) return validateOld;

            }

            if (saveModel.Details != null && saveModel.Details.Count > 0)
            {
                // Each entry in Details names its own table, so several detail tables can be
                // checked in one save; entries with no rows are skipped, and the first error from
                // any table is returned.
                foreach (var detail in saveModel.Details)
                {
                    if (detail?.Data == null || detail.Data.Count == 0) continue;

                    var validateNew = provider.ValidateDetailList(
                        detail.Table,      // 注意：这里用 detail.Table（和保存时一致）
                        detail.Data,
                        mainKeyColumn
                    );

                    if (!string.IsNullOrEmpty(validateNew)) return validateNew;
                }
            }

            return null; // 全部通过
        }


        /// <summary>
        /// 添加时验证明细多行数据
        /// </summary>
        /// <remarks>
        /// 明细主键列与关联主表的外键列不校验；其余列与 <see cref="ValidateColumns"/> 一致。
        /// </remarks>
        public static string ValidateDetailList<T>(
            this T provider,
            string detailTableName, // 明细表名
            List<Dictionary<string, object>> rows,
            TableColumnField mainKeyColumn)
            where T : GenericDbProviderBase
        {
            // A missing table name or no rows means there is nothing to check.
            if (string.IsNullOrEmpty(detailTableName) || rows == null || rows.Count == 0)
                return null;

            //明细列（不含主键）
            var detailColumns = TableColumnContext.Data
             .Where(x => x.TableName == detailTableName && x.ReferenceField == 0
             && x.IsKey != 1
             )
             .ToList();

            // Only this table's columns with ReferenceField 0 and IsKey not 1 are taken from the
            // shared column metadata; if the table has none, the rows pass unchecked.
            if (detailColumns == null || detailColumns.Count == 0)
                return null;

            // 从明细列中找到关联主键的那个外键列（例如 Order.Id）
            var foreignCol = detailColumns
             .FirstOrDefault(c => c.ColumnName.Equals(mainKeyColumn.ColumnName, StringComparison.OrdinalIgnoreCase));

            // The foreign-key column is recognised only by having the same name as the master key
            // column, compared without case. It is dropped so that an unset link value does not
            // fail the required check while adding.
            List<string> ingroCols = new List<string>();
            if (foreignCol != null)
            {
                ingroCols.Add(foreignCol.ColumnName);
            }

            // detailColumns2 is a new filtered list, so the shared metadata list is not changed.
            var detailColumns2 = detailColumns.Where(c => !ingroCols.Contains(c.ColumnName)).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // 明细行跳过类型转换的规则和主数据一样：null 直接跳过
                // 这里要用修改过的 detailColumns2，传入的是 row
                string error = provider.ValidateColumns(row, detailColumns2);
                if (!string.IsNullOrEmpty(error))
                {
                    // The row number is 1-based, so an error in the third row (i = 2) is prefixed
                    // with a translated row label containing 3 before the column message.
                    return LanguageContainer.TranslatorFormat("第[{$ts}]行",i+1) + "," + error ;
                }
            }

            return null; // 明细全部通过
        }


        /// <summary>
        /// 修改时验证所有详情数据（包括兼容旧的 DetailData 和新的 Details）
        /// </summary>
        public static string ValidateAllDetailsForUpdate<T>(
            this T provider,
            SaveModel saveModel,
            TableColumnField mainKeyColumn)
            where T : GenericDbProviderBase
        {
            // 同时调用 DetailData 和 Details（兼容旧数据）
            // 旧版：DetailData（List<Dictionary<string, object>>） → 用 detailName
            if (saveModel.DetailData != null && saveModel.DetailData.Count > 0)
            {
                // Update validation reads the same two sources in the same order as the add path,
                // but calls the per-row update validator.
                var validateOld = provider.ValidateDetailListForUpdate(
                   provider.TableInfo.DetailName,
                   saveModel.DetailData,
                   mainKeyColumn
                   );
                if (!string.IsNullOrEmpty(validateOld)) return validateOld;

            }

            if (saveModel.Details != null && saveModel.Details.Count > 0)
            {
                foreach (var detail in saveModel.Details)
                {
                    if (detail?.Data == null || detail.Data.Count == 0) continue;

                    var validateNew = provider.ValidateDetailListForUpdate(
                        detail.Table,      // 注意：这里用 detail.Table（和保存时一致）
                        detail.Data,
                        mainKeyColumn
                    );

                    if (!string.IsNullOrEmpty(validateNew)) return validateNew;
                }
            }

            return null; // 全部通过
        }

        /// <summary>
        /// 修改时验证明细多行数据
        /// </summary>
        /// <remarks>
        /// 只校验行中传入的列，不校验主键列；关联主表的外键列按可为空（IsNull=1）校验。
        /// </remarks>
        public static string ValidateDetailListForUpdate<T>(
            this T provider,
            string detailTableName, // 明细表名
            List<Dictionary<string, object>> rows,
            TableColumnField mainKeyColumn)
            where T : GenericDbProviderBase
        {
            // Same early exits as the add path.
            if (string.IsNullOrEmpty(detailTableName) || rows == null || rows.Count == 0)
                return null;

            //明细列
            var detailColumns = TableColumnContext.Data
             .Where(x => x.TableName == detailTableName && x.ReferenceField == 0)
             .ToList();

            // Unlike the add path, key columns stay in this list here and are removed per row
            // below.
            if (detailColumns == null || detailColumns.Count == 0)
                return null;

            // 从明细列中找到关联主键的那个外键列（例如 Order.Id）
            var foreignCol = detailColumns
             .FirstOrDefault(c => c.ColumnName.Equals(mainKeyColumn.ColumnName, StringComparison.OrdinalIgnoreCase)
             && string.Equals(c.ColumnType, mainKeyColumn.ColumnType, StringComparison.OrdinalIgnoreCase)
             );

            // The foreign-key column must match the master key column by name and, ignoring case,
            // by type; a same-named column of another type is validated like any other column.
            foreach (var row in rows)
            {
                // Null rows are skipped rather than reported.
                if (row == null) continue;

                //修改时 明细主键不校验
                //明细外键 可为空
                var columns = detailColumns
                    .Where(c => row.ContainsKey(c.ColumnName) && c.IsKey != 1)
                    .ToList();
                // Only columns whose name is a key in the row are checked, so a partial update
                // that leaves a required column out does not fail; a row with no known columns is
                // skipped. The lookup uses the row dictionary's own key comparer.
                if (columns == null || columns.Count == 0) continue;

                if (foreignCol != null)
                {
                    // When the row carries the foreign key, that column is swapped for a copy
                    // marked IsNull = 1 so an empty link value passes. Building a new object
                    // leaves the shared entry in TableColumnContext.Data unchanged; properties not
                    // listed in the initializer, such as IsUnique, are not carried over to the
                    // copy.
                    if (columns.Any(s => s.ColumnName.Equals(foreignCol.ColumnName, StringComparison.OrdinalIgnoreCase)))
                    {
                        columns = columns.Select(c =>
                        {

                            if (!c.ColumnName.Equals(foreignCol.ColumnName, StringComparison.OrdinalIgnoreCase))
                            {
                                return c;
                            }
                            else
                            {
                                return new TableColumnField
                                {
                                    ColumnName = c.ColumnName,
                                    ColumnCnName = c.ColumnCnName,
                                    ColumnType = c.ColumnType,
                                    TableName = c.TableName,
                                    IsDisplay = c.IsDisplay,
                                    ReferenceField = c.ReferenceField,
                                    Maxlength = c.Maxlength,
                                    IsKey = c.IsKey,
                                    IsNull = 1
                                };
                            }
                        }

                        ).ToList();
                    }

                }



                // 明细行跳过类型转换的规则和主数据一样：null 直接跳过
                // 这里要用修改过的 columns，传入的是 row
                string error = provider.ValidateColumns(row, columns);
                if (!string.IsNullOrEmpty(error))
                {
                    // Unlike the add path, the message is returned without a row number.
                    return error;
                }
            }

            return null; // 明细全部通过
        }

        /// <summary>
        /// 异步唯一性校验：基于查询条件先对不能重复的字段进行重复性校验
        /// </summary>
        public static async Task<string> ValidateUniqueColumnsAsync<T>(
            this T provider,
            Dictionary<string, object> mainData,
            List<TableColumnField> columns,
            TableColumnField keyColumn,
            bool isAdd)
            where T : GenericDbProviderBase
        {
            // Only columns flagged IsUnique == 1 are checked; the projection keeps just the name
            // and caption needed below.
            var uniqueColumns = columns
                .Where(x => x.IsUnique == 1)
                .Select(s => new
                {
                    ColumnName = s.ColumnName,
                    ColumnCnName = s.ColumnCnName
                })
                .ToList();

            if (uniqueColumns.Count == 0) return null;

            foreach (var col in uniqueColumns)
            {
                // Absent, null or empty-text values are skipped, so an empty unique field never
                // produces a duplicate error.
                if (!mainData.TryGetValue(col.ColumnName, out object value) || value == null) continue;

                string val = value.ToString();
                if (string.IsNullOrEmpty(val)) continue;

                // The filter compares the text form of the value, so a converted int 5 is searched
                // as "5".
                var filter = new List<SearchParameters>
                {
                    new SearchParameters { Name = col.ColumnName, Value = val }
                };

                // On update the row's own key is excluded with a not-equal condition, so saving a
                // record without changing its unique value does not match itself; if the key value
                // is missing or empty, no exclusion is added.
                if (!isAdd && keyColumn != null)
                {
                    if (mainData.TryGetValue(keyColumn.ColumnName, out object pkValue) && pkValue != null)
                    {
                        string keyVal = pkValue.ToString();
                        if (!string.IsNullOrEmpty(keyVal))
                        {
                            filter.Add(new SearchParameters { Name = keyColumn.ColumnName, Value = keyVal, DisplayType = "!=" });
                        }
                    }
                }

                // One row on page one is enough to show that a duplicate exists.
                var pageOptions = new PageDataOptions
                {
                    Filter = filter,
                    Page = 1,
                    Rows = 1
                };

                // Columns are queried one at a time, each awaited, and the loop stops at the first
                // duplicate.
                var result = await provider.GetPageDataAsync(pageOptions, false);
                // The message uses the translated caption, or the column name when no caption is
                // set, together with the searched value.
                if (result?.rows?.Count > 0)
                {
                    // 字段[{$ts}]值[{$ts}]已存在  翻译
                    return LanguageContainer.TranslatorFormat("字段[{$ts}]值[{$ts}]已存在", LanguageContainer.Translator(col.ColumnCnName ?? col.ColumnName), val);
                }
            }

            // No duplicates were found for any unique column.
            return null;
        }
    }
}
