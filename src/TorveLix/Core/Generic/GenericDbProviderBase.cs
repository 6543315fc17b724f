/*
 * Implements generic list, create, edit, delete, audit, upload, import and export over tables
 * described by column metadata, building parameterized SQL for Dapper, with dialect quoting,
 * paging and identity retrieval supplied by derived classes. A page query runs in this order:
 * filter setup, logic-delete and tenancy rewriting, WHERE building, ORDER BY whitelisting, then a
 * paged select plus a count over the same filtered SQL. Writes validate first and only then open a
 * transaction. The master row and its detail rows are written inside that one
 * BeginTrans/Commit/Rollback scope. Detail rows are inserted or updated in batches capped by
 * DbParamsCount parameters per command, and MainData dictionaries are mutated in place so that
 * generated keys and defaults flow back to the caller.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TorveLix.Core.Extensions;
using TorveLix.Core.UserManager;
using TorveLix.Core.Utilities;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.Generic
{
    /// <summary>
    /// 通用服务的 Dapper 数据库实现
    /// </summary>
    public abstract class GenericDbProviderBase : GenericBaseService, IGenericDbProvider
    {
        #region 派生必须实现

        /// <summary>
        /// SQL 标识符左引号（MySQL = "`"，SQL2019+ = "[", PgSql = "\""）
        /// </summary>
        protected abstract string LeftQuote { get; }

        /// <summary>
        /// SQL 标识符右引号
        /// </summary>
        protected abstract string RightQuote { get; }

        #endregion


        #region 查询

        /// <summary>
        /// 分页查询
        /// </summary>
        public virtual async Task<PageGridData<dynamic>> GetPageDataAsync(PageDataOptions options, bool isDetail = false)
        {
            // Replacing a null options object with defaults lets every later property read go
            // ahead without null checks.
            options ??= new PageDataOptions();

            // The JSON in Wheres is only used when no Filter list was supplied, so an explicit
            // Filter always wins over the serialized form.
            if (!string.IsNullOrEmpty(options.Wheres) &&
                (options.Filter == null || options.Filter.Count == 0))
                options.Filter = options.Wheres.DeserializeObject<List<SearchParameters>>();

            // 存在逻辑删除字段时，只查询未删除的数据
            string logicDelField = this.GetLogicDelField(Columns);
            // The filter list must exist before the logic-delete condition and the tenancy helpers
            // append to it.
            options.Filter ??= new List<SearchParameters>();
            if (logicDelField != null)
            {
                // Only rows whose logic-delete column equals "0" are returned; the condition
                // travels through BuildWhere like any user filter.
                options.Filter.Add(new SearchParameters { Name = logicDelField, Value = "0" });
            }

            // The physical table name in TableTrueName is preferred; the configured TableName is
            // the fallback when it is empty.
            string table = string.IsNullOrEmpty(TableInfo.TableTrueName)
                ? TableInfo.TableName
                : TableInfo.TableTrueName;

            // ---- SELECT 列清单 ----
            var selectColumns = string.Join(",", Columns.Select(c => $"{LeftQuote}{c.ColumnName}{RightQuote}"));

            // ---- 构造 SQL ----
            string sql = string.IsNullOrEmpty(TableInfo.DbSql)
                ? $"SELECT {selectColumns} FROM {LeftQuote}{table}{RightQuote}"
                : $"SELECT * from ({TableInfo.DbSql}) TDbSQL ";

            // BuildWhere fills wheres with condition strings and parameters with their values;
            // both start empty here.
            var wheres = new List<string>();
            var parameters = new DynamicParameters();

            // The tenancy search rewrite may return null, in which case the unmodified SQL is
            // kept.
            sql = Tenancy.TenancySqlManager.GetSearchSqlQuery(table, sql, options.Filter, parameters) ?? sql;
            sql = Tenancy.TenancySqlExpression.CreateTenancySqlFilter(table, sql, options.Filter, parameters, "", "");

            // Conditions are built after the tenancy calls, so any filters those calls added to
            // options.Filter are included too.
            this.BuildWhere(options.Filter, Columns, wheres, parameters, LeftQuote, RightQuote);

            // This filtered SQL without ORDER BY is shared by the count query and the paged
            // select, so both see the same rows.
            var baseWithWhereSql = new StringBuilder();
            baseWithWhereSql.Append(sql);
            if (wheres.Count > 0)
                baseWithWhereSql.Append(" WHERE ").Append(string.Join(" AND ", wheres));

            // The ORDER BY is built separately because the count subquery must not carry it.
            string orderBy = BuildOrderBy(options);

            // The count wraps the filtered SQL as a derived table T and reuses the same
            // DynamicParameters as the select.
            string countSql = $"SELECT COUNT(1) FROM ({baseWithWhereSql}) T";

            // Export reads up to 200000 rows from the first page and skips the count query, so
            // total is 0 on export.
            if (options.Export)
            {
                options.Rows = 200000;
                options.Page = 1;
            }
            // Non-positive values fall back to page 1 and 30 rows, e.g. Page = 0, Rows = -5 gives
            // page 1 of 30 rows.
            var page = options.Page <= 0 ? 1 : options.Page;
            var rows = options.Rows <= 0 ? 30 : options.Rows;

            // Derived classes override BuildPageSql for their own paging syntax; the base version
            // uses LIMIT/OFFSET.
            string selectSql = BuildPageSql(baseWithWhereSql.ToString(), selectColumns, orderBy, page, rows);

            // The page rows are fetched before the count, and both queries run with the same
            // parameter set.
            var result = new PageGridData<dynamic>
            {
                rows = await QueryListAsync(selectSql, parameters)
            };

            // ---- 统计总数 ----
            result.total = options.Export ? 0 : (await ExecuteScalarAsync(countSql, parameters)).GetInt();

            // On export total stays 0 because the count query is skipped.
            return result;
        }

        /// <summary>
        /// 获取主子表详情的明细分页数据
        /// </summary>
        public virtual async Task<PageGridData<dynamic>> GetDetailPageAsync(PageDataOptions options)
        {
            // This applies only when a master key value and a table name are given and no explicit
            // detail table is named; the whole filter list is then replaced by a single master key
            // equality condition.
            if (options.Value != null && !string.IsNullOrEmpty(options.TableName) && string.IsNullOrEmpty(options.DetailTable))
            {
                // The foreign key column comes from the table's MainKeyField configuration; if
                // none is configured the caller's filter is left untouched.
                string mainKeyField = GetMainKeyField(options.TableName);
                if (!string.IsNullOrEmpty(mainKeyField))
                    options.Filter = new List<SearchParameters> { new SearchParameters { Name = mainKeyField, Value = options.Value.ToString() } };
            }
            // Detail paging reuses the ordinary page query, with isDetail passed as true.
            return await GetPageDataAsync(options, true);
        }

        // 取表配置的主键字段
        private static string GetMainKeyField(string table)
        {
            // Reads the cached table configuration and returns the first matching MainKeyField, or
            // null when the table is not configured.
            return UserManager.TableColumnContext.TableInfo
                .Where(x => x.TableName == table)
                .Select(s => s.MainKeyField)
                .FirstOrDefault();
        }

        /// <summary>
        /// 构建分页 SQL（子类可覆盖以适配各自方言）
        /// 默认 MySQL/Postgres 的 LIMIT OFFSET 语法，SQL Server 覆盖为 OFFSET FETCH
        /// </summary>
        protected virtual string BuildPageSql(string baseWithWhereSql, string selectColumns, string orderBy, int page, int rows)
        {
            // Pages are 1-based, e.g. page 3 with 30 rows gives OFFSET 60, LIMIT 30.
            int offset = (page - 1) * rows;
            return $"{baseWithWhereSql} {orderBy} LIMIT {rows} OFFSET {offset}";
        }

        /// <summary>
        /// 构建 OrderBy（前端传 Dictionary<string,string> JSON 时按顺序拼接）
        /// 字段白名单校验：排序字段必须在表字段列表中，否则回退到主键
        /// </summary>
        protected virtual string BuildOrderBy(PageDataOptions options)
        {
            // When no order is given the direction defaults to DESC, before normalization.
            var sort = options.Sort;
            var order = string.IsNullOrEmpty(options.Order) ? "DESC" : options.Order;

            // 构建合法字段集合（忽略大小写）
            var validColumns = new HashSet<string>(
                Columns.Select(c => c.ColumnName),
                StringComparer.OrdinalIgnoreCase);

            // order 取值归一化（只允许 ASC/DESC，否则强制 DESC）
            string NormalizeOrder(string v) =>
                string.Equals(v, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

            // 1. JSON 多字段排序格式 {"FIELD":"DESC"}
            if (!string.IsNullOrEmpty(sort) && sort.Contains('{'))
            {
                // The JSON object maps column name to direction, e.g. {"Name":"asc","Id":"x"}
                // becomes ORDER BY Name ASC, Id DESC.
                var sorts = sort.DeserializeObject<Dictionary<string, string>>();
                // 过滤掉非字段、非法 key 的项（防 {"Foo":"DESC"} 直接拼进 SQL）
                var validPairs = new List<string>();
                // Pairs are emitted in dictionary order, and any key not in the column whitelist
                // (case-insensitive) is dropped.
                foreach (var kv in sorts)
                {
                    // Blank keys are skipped before the whitelist lookup.
                    if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                    if (!validColumns.Contains(kv.Key)) continue;
                    validPairs.Add($"{LeftQuote}{kv.Key}{RightQuote} {NormalizeOrder(kv.Value)}");
                }
                // If every JSON key was rejected, control falls through; a sort string containing
                // '{' never matches a column, so it ends in the key-column fallback.
                if (validPairs.Count > 0)
                    return "ORDER BY " + string.Join(", ", validPairs);
            }

            // 2. 逗号分隔的多字段格式 "USERNAME,STATE"
            //    只保留在列白名单内的字段
            if (!string.IsNullOrEmpty(sort) && sort.Contains(','))
            {
                // Entries are trimmed, filtered against the whitelist and de-duplicated ignoring
                // case, e.g. "Name, name ,Bad" keeps only "Name".
                var fields = sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                 .Where(f => validColumns.Contains(f))
                                 .Distinct(StringComparer.OrdinalIgnoreCase)
                                 .ToList();
                // When no comma-separated field survives, the single-field branch below treats the
                // whole string as one name, which fails the whitelist and falls back to the key.
                if (fields.Count > 0)
                {
                    // Every field in the list shares one direction, taken from options.Order.
                    var dir = NormalizeOrder(order);
                    return "ORDER BY " + string.Join(", ", fields.Select(f => $"{LeftQuote}{f}{RightQuote} {dir}"));
                }
            }

            // 3. 单字段：必须是合法列，否则回退主键
            if (string.IsNullOrEmpty(sort) || !validColumns.Contains(sort))
            {
                // The fallback is the first key column, else the first configured column; First
                // throws if Columns is empty.
                sort = Columns.FirstOrDefault(c => c.IsKey == 1)?.ColumnName
                       ?? Columns.First().ColumnName;
            }

            // Only whitelisted names or configured column names reach this quoted ORDER BY, and
            // the direction is always ASC or DESC.
            return $"ORDER BY {LeftQuote}{sort}{RightQuote} {NormalizeOrder(order)}";
        }

        #endregion


        #region 新增 / 修改 / 删除

        /// <summary>
        /// 新增
        /// </summary>
        public virtual async Task<WebResponseContent> AddAsync(SaveModel saveModel)
        {
            // Errors below return early through this response object without touching the
            // database.
            WebResponseContent responseContent = WebResponseContent.Instance;

            // ---- 基础校验 ----
            if (saveModel?.MainData == null || saveModel.MainData.Count == 0)
                return responseContent.Error("提交数据为空");

            // The physical table name is used in the INSERT, while TableInfo.TableName is still
            // passed to the code generator and used in messages.
            string table = string.IsNullOrEmpty(TableInfo.TableTrueName)
                ? TableInfo.TableName
                : TableInfo.TableTrueName;

            // TableColumns is the full column list, including reference fields, which UpdateAsync
            // filters out.
            var columns = TableColumns;
            if (columns == null || columns.Count == 0)
                return responseContent.Error("未找到表字段配置信息");

            // The first column flagged IsKey == 1 is treated as the primary key; tables without
            // one cannot be inserted into.
            var keyColumn = columns.FirstOrDefault(c => c.IsKey == 1);
            if (keyColumn == null)
                return responseContent.Error("未配置主键，不能新增");

            // ---- 默认值 ----
            saveModel.MainData.SetCreateDefaultVal();

            // The code generator runs on MainData before the logic-delete, audit and key defaults
            // are applied and before validation.
            IdentitySqlCode.CreateCode(saveModel.MainData, TableInfo.TableName, columns, LeftQuote, RightQuote);

            // 逻辑删除 / 审计默认值 / 主键
            this.SetLogicDelDefault(saveModel.MainData, columns)
                .SetAuditDefault(saveModel.MainData, columns)
                .SetPrimaryKey(saveModel.MainData, keyColumn);

            // ---- 字段必填/字典校验 ----
            string rt = this.ValidateColumns(saveModel.MainData, columns);
            // ValidateColumns returns an error message, or an empty string when the data passes.
            if (!string.IsNullOrEmpty(rt))
                return responseContent.Error(rt);

            // The uniqueness check receives true here, while UpdateAsync passes false for the same
            // argument.
            rt = await this.ValidateUniqueColumnsAsync(saveModel.MainData, columns, keyColumn, true);
            if (!string.IsNullOrEmpty(rt))
                return responseContent.Error(rt);

            // 校验明细表数据
            rt = this.ValidateAllDetails(saveModel, columns, keyColumn);
            // Details are validated before the transaction opens, so a detail error leaves nothing
            // written.
            if (!string.IsNullOrEmpty(rt))
                return responseContent.Error(rt);

            // ---- 构建 SQL ----
            bool isIdentity = this.IsIdentity(keyColumn.ColumnType);

            // Columns in this ignore set are left out of the INSERT even when MainData carries a
            // value for them.
            var modifyIgnore = this.GetModifyFieldsToIgnore();
            var columnNames = new List<string>();
            var paramNames = new List<string>();
            var parameters = new DynamicParameters();

            // Iterating configured columns rather than MainData keys means only configured column
            // names can reach the SQL; extra submitted keys are ignored.
            foreach (var col in columns)
            {
                if (modifyIgnore.Contains(col.ColumnName)) continue;
                // Columns absent from MainData are omitted entirely, so the database default
                // applies to them rather than NULL.
                if (!saveModel.MainData.TryGetValue(col.ColumnName, out var val)) continue;
                // An identity key is generated by the database, so it is not part of the column
                // list.
                if (keyColumn.ColumnName == col.ColumnName && isIdentity) continue;

                // DBNull is turned into null before CoerceDapperParam, which treats both as
                // missing.
                if (val is System.DBNull) val = null;
                // Coercion converts string input to the column's type, e.g. "41324" for a long
                // column becomes 41324.
                val = CoerceDapperParam(val, col);

                columnNames.Add($"{LeftQuote}{col.ColumnName}{RightQuote}");
                // Each parameter is named after its column, which is unique within a single-row
                // insert.
                paramNames.Add($"@{col.ColumnName}");
                parameters.Add(col.ColumnName,
                    val,
                    val.EffectiveDapperDbType(col));
            }

            // Zero matching columns means nothing from MainData lined up with the configuration.
            if (columnNames.Count == 0)
                return responseContent.Error("提交字段与表配置不匹配");

            // Columns and placeholders are built in the same loop, so their positions always line
            // up.
            string insertSql = $"INSERT INTO {LeftQuote}{table}{RightQuote} ({string.Join(",", columnNames)}) VALUES ({string.Join(",", paramNames)})";

            // ---- 执行 ----
            try
            {
                // The transaction starts only after all validation, so the early returns above
                // never need a rollback.
                BeginTrans();

                if (isIdentity)
                {
                    // The submitted key is removed so that only the database-generated value ends
                    // up in MainData.
                    saveModel.MainData.Remove(keyColumn.ColumnName);
                    // The identity fragment comes from the derived class; the base returns null,
                    // which the interpolation turns into an empty string.
                    string identitySql = BuildIdentitySql(keyColumn);
                    // The insert and identity fragment run as one scalar command, so the new key
                    // is read inside the same transaction.
                    object newId = await ExecuteInsertWithIdentityAsync(insertSql, identitySql, parameters, keyColumn);
                    // The scalar is converted through its string form to long, e.g. a decimal 57
                    // becomes 57L.
                    saveModel.MainData[keyColumn.ColumnName] = long.Parse(newId.ToString());
                }
                else
                {
                    // Non-identity keys were already set on MainData by SetPrimaryKey, so no value
                    // has to be read back.
                    await ExcuteNonQueryAsync(insertSql, parameters);
                }

                // ---- 明细表插入 ----
                await InsertDetailsAsync(saveModel, keyColumn);

                // Logging happens before Commit, so a logging exception rolls the whole save back.
                Services.Logger.OK(Enums.LoggerType.Add, saveModel.Serialize());

                responseContent.OK(Enums.ResponseType.SaveSuccess, true);
                // The returned data is MainData, which by now holds the generated key, the
                // defaults and any detail lists written back.
                responseContent.Data = saveModel.MainData;

                Commit();
                return responseContent;
            }
            catch (Exception ex)
            {
                // The rollback runs first, then the error is rethrown with the table, serialized
                // input, message and stack trace in its text.
                Rollback();
                throw new Exception($"add新建异常，table:{TableInfo.TableName},参数：{saveModel.Serialize()},异常信息：{ex.Message}{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 编辑
        /// </summary>
        public virtual async Task<WebResponseContent> UpdateAsync(SaveModel saveModel)
        {
            // The update path mirrors AddAsync: validate, then open the transaction, update the
            // master row, then its details.
            WebResponseContent responseContent = WebResponseContent.Instance;

            string table = string.IsNullOrEmpty(TableInfo.TableTrueName)
                ? TableInfo.TableName
                : TableInfo.TableTrueName;

            // The key is searched in all columns, before reference fields are removed.
            var keyColumn = TableColumns.FirstOrDefault(c => c.IsKey == 1);
            if (keyColumn == null)
                return responseContent.Error("未配置主键，不能编辑");

            // Reference fields (ReferenceField != 0) are excluded, so they can never appear in the
            // SET clause.
            var columns = TableColumns.Where(x => x.ReferenceField == 0).ToList();

            // ---- 主键校验 ----
            if (!saveModel.MainData.TryGetValue(keyColumn.ColumnName, out var keyValue) ||
                string.IsNullOrEmpty(keyValue.ToString()))
                return responseContent.Error(Enums.ResponseType.KeyError);

            // ---- 默认值：更新更新人 ----
            saveModel.MainData.SetModifyDefaultVal();

            // ---- 构建 SET 子句 ----
            var updateData = saveModel.MainData
                .Where(kv => !kv.Key.Equals(keyColumn.ColumnName, StringComparison.OrdinalIgnoreCase)
                    && columns.Any(c => c.ColumnName.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)))
                .ToDictionary(k => k.Key, v => v.Value);

            // updateData holds submitted keys that match a configured non-key column ignoring
            // case; the key itself is only used in WHERE.
            if (updateData.Count == 0)
                return responseContent.Error("没有需要更新的字段");

            // Only columns that are actually being updated are checked for required values, so
            // fields left out of the payload do not fail validation.
            var validColumns = columns.Where(c => updateData.ContainsKey(c.ColumnName)).ToList();

            // Validation reads values from MainData, filtered down to the updated columns.
            string rt = this.ValidateColumns(saveModel.MainData, validColumns);
            if (!string.IsNullOrEmpty(rt))
                return responseContent.Error(rt);

            // Uniqueness is checked against the full column list with false, so the current row's
            // own key can be taken into account.
            rt = await this.ValidateUniqueColumnsAsync(saveModel.MainData, columns, keyColumn, false);
            if (!string.IsNullOrEmpty(rt))
                return responseContent.Error(rt);

            // 校验明细表更新数据
            rt = this.ValidateAllDetailsForUpdate(saveModel, keyColumn);
            // Detail updates are validated before any SQL runs.
            if (!string.IsNullOrEmpty(rt))
                return responseContent.Error(rt);

            // Any exception below rolls back and rethrows with context.
            try
            {
                var sets = new List<string>();
                var parameters = new DynamicParameters();

                // Columns in the add-ignore set are never written on update, even when submitted.
                var addIgnore = this.GetAddFieldsToIgnore();

                foreach (var kv in updateData)
                {
                    if (addIgnore.Contains(kv.Key)) continue;
                    // The value is re-read from MainData, falling back to the value captured in
                    // updateData.
                    if (!saveModel.MainData.TryGetValue(kv.Key, out var val))
                        val = kv.Value;
                    if (val is System.DBNull) val = null;
                    // The matching column supplies the type used for coercion and for the Dapper
                    // DbType.
                    var col = columns.FirstOrDefault(c =>
                        c.ColumnName.Equals(kv.Key, StringComparison.OrdinalIgnoreCase));
                    if (col != null)
                    {
                        val = CoerceDapperParam(val, col);
                        // The parameter keeps the key's spelling as submitted, which is also used
                        // for the quoted column name.
                        string paramName = kv.Key;
                        sets.Add($"{LeftQuote}{kv.Key}{RightQuote} = @{paramName}");
                        parameters.Add(paramName,
                            val, val.EffectiveDapperDbType(col));
                    }
                }

                // A null key after coercion is sent as DBNull.Value so that the parameter still
                // has a value.
                var pkValue = CoerceDapperParam(keyValue, keyColumn) ?? DBNull.Value;
                // The key parameter is named pk and is distinct from the column-named SET
                // parameters.
                parameters.Add("pk", pkValue, pkValue.EffectiveDapperDbType(keyColumn));

                // The transaction opens only once the SQL and its parameters are complete.
                BeginTrans();

                string updateSql = $"UPDATE {LeftQuote}{table}{RightQuote} SET {string.Join(",", sets)} WHERE {LeftQuote}{keyColumn.ColumnName}{RightQuote} = @pk";
                // The affected-row count decides whether the key matched an existing row.
                int affected = await ExcuteNonQueryAsync(updateSql, parameters);

                // Zero rows means no row has that key; the rollback ends the transaction before
                // returning.
                if (affected <= 0)
                {
                    Rollback();
                    return responseContent.Error("未找到更新的数据");
                }

                // ---- 明细表 Upsert ----
                responseContent = await UpdateDetailsAsync(saveModel, keyColumn, keyValue);

                // A failed detail step rolls back the master update too.
                if (!responseContent.Status)
                {
                    Rollback();
                    return responseContent;
                }

                Commit();
                // Success is reported on the same response object that the detail step returned.
                return responseContent.OK(Enums.ResponseType.EidtSuccess, true);
            }
            catch (Exception ex)
            {
                Rollback();
                throw new Exception($"编辑异常，table:{TableInfo.TableName},参数：{saveModel.Serialize()},异常信息：{ex.Message}{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        public virtual async Task<WebResponseContent> DelAsync(List<object> keys, bool delDetail = true)
        {
            // The master rows and their detail rows are deleted in one transaction.
            try
            {
                BeginTrans();

                // 删除主表
                var delResult = await Del(keys, TableInfo.TableName);
                // A failing master delete stops the process before any detail table is touched.
                if (!delResult.Status)
                {
                    Rollback();
                    return delResult;
                }

                // 删除明细表
                if (delDetail && !string.IsNullOrEmpty(TableInfo.DetailName))
                {
                    // DetailName may list several detail tables separated by commas, and each one
                    // is processed in turn.
                    foreach (var detailTable in TableInfo.DetailName.Split(","))
                    {
                        // 按明细表的外键字段删除（与 InsertDetailListAsync 取法相同）
                        string detailMainKey = GetMainKeyField(detailTable) ?? TableColumns.Where(s => s.IsKey == 1).Select(s => s.ColumnName).FirstOrDefault();
                        // The foreign key column is matched by exact name within the detail
                        // table's columns.
                        TableColumnField keyColumn = this.GetTableColumns(detailTable).FirstOrDefault(s => s.ColumnName == detailMainKey);
                        // A missing foreign key column aborts the whole delete and rolls back the
                        // master delete already done.
                        if (keyColumn == null)
                        {
                            Rollback();
                            return WebResponse.Error($"明细表[{detailTable}]未找到外键字段[{detailMainKey}]");
                        }
                        // The master keys are deleted against the detail foreign key column,
                        // removing every detail row of those masters.
                        await Del(keys, detailTable, keyColumn);
                    }
                }

                // The commit happens only after every listed detail table has been processed.
                Commit();
                return WebResponse.OK(LanguageContainer.Translator("删除成功"));
            }
            catch (Exception ex)
            {
                Rollback();
                throw new Exception($"表删除异常，table:{TableInfo.TableName},异常信息：{ex.Message}{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 按主键删除单表数据
        /// </summary>
        private async Task<WebResponseContent> Del(List<object> keys, string table, TableColumnField keyColumn = null)
        {
            // A null or empty key list returns success without running any SQL.
            if (keys == null || keys.Count == 0)
                return WebResponse.OK("无数据");

            // 未显式指定主键时，从列配置中查找
            keyColumn ??= this.GetTableColumns(table).FirstOrDefault(c => c.IsKey == 1);
            // Without an explicit or configured key column, nothing is deleted.
            if (keyColumn == null)
                return WebResponse.Error("未配置主键，不能删除");

            // 前端 keys 可能是字符串类型，按列类型转换后再交给 Dapper
            var coercedKeys = keys.Select(k => CoerceDapperParam(k, keyColumn)).ToList();
            // The physical name is used when configured; otherwise the given name is used as is.
            string dbTable = GetTableInfo(table)?.TableTrueName;
            if (string.IsNullOrEmpty(dbTable)) dbTable = table;

            // PgSql 下为每个参数显式声明唯一名称（k0, k1, ...），
            // 并用 DynamicParameters 替代匿名对象传入。
            string deleteSql;
            object deleteParam;
            // The dialect comes from the cached database type of this table's server, not from the
            // derived class.
            if (DBManager.DbRelativeCache.GetDbType(TableInfo.DBServer) == "PgSql")
            {
                var pgParameters = new DynamicParameters();
                var pgNames = new List<string>();
                // Each key gets its own parameter, e.g. three keys produce IN (@k0,@k1,@k2), each
                // typed from the key column.
                for (int i = 0; i < coercedKeys.Count; i++)
                {
                    string pn = $"k{i}";
                    pgNames.Add($"@{pn}");
                    object pv = coercedKeys[i];
                    pgParameters.Add(pn, pv, pv.EffectiveDapperDbType(keyColumn));
                }
                deleteSql = $"DELETE FROM {LeftQuote}{dbTable}{RightQuote} WHERE {LeftQuote}{keyColumn.ColumnName}{RightQuote} IN ({string.Join(",", pgNames)})";
                deleteParam = pgParameters;
            }
            else
            {
                // For the other dialects Dapper expands the list parameter @keys into one
                // placeholder per element.
                deleteSql = $"DELETE FROM {LeftQuote}{dbTable}{RightQuote} WHERE {LeftQuote}{keyColumn.ColumnName}{RightQuote} IN @keys";
                deleteParam = new { keys = coercedKeys };
            }
            // The number of deleted rows is not checked, so deleting keys that no longer exist
            // still reports success.
            await ExcuteNonQueryAsync(deleteSql, deleteParam);

            WebResponse.OK(Enums.ResponseType.DelSuccess);
            // The shared WebResponse object is returned, and callers such as UpdateDetailsAsync
            // assign it back to themselves.
            return WebResponse;
        }

        /// <summary>
        /// 将前端传入的原始键值按列类型转换后交给 Dapper 作参数。
        /// long 列先将字符串（如 "41324"）转成 long 再传入。
        /// </summary>
        private object CoerceDapperParam(object value, TableColumnField col)
        {
            // Without column metadata the value is passed through unchanged.
            if (col == null) return value;
            // Long columns are always converted with Convert.ToInt64 before the database-type
            // checks, e.g. "41324" becomes 41324. Null stays null, and text that is not a number
            // throws.
            if (col.ColumnType == "long")
                return value == null || value is DBNull ? null : Convert.ToInt64(value);

            // Only PgSql and MsSql get GUID handling below; every other dialect returns the value
            // as is.
            var dbType = DBManager.DbRelativeCache.GetDbType(TableInfo.DBServer);

            // PgSql：非 GUID 的字符串列收到 Guid 值时，转为字符串传入
            if (dbType == "PgSql" && !col.IsGuidColumn() && col.GetDbType() == DbType.String && value is Guid pgGuid)
                return pgGuid.ToString();

            // MsSql / PgSql 的 GUID 列：将字符串（以及 JSON 字符串）解析为 Guid 再传入
            if (dbType != "MsSql" && dbType != "PgSql") return value;
            // Non-GUID columns keep the original value in the MsSql and PgSql paths.
            if (!col.IsGuidColumn()) return value;
            if (value is Guid) return value;
            // Null and DBNull both become null, so every caller gets a single missing-value form.
            if (value == null || value is DBNull) return null;

            // The text is taken from a string, from a JSON string element (as produced by
            // System.Text.Json deserialization), or from ToString for any other type.
            string s = value is string s0
                ? s0
                : (value is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.String)
                    ? je.GetString()
                    : value?.ToString();
            // Blank text is treated as no value rather than as an invalid GUID.
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Unparsable text is passed through unchanged, and the database decides how to treat
            // it.
            return Guid.TryParse(s, out var parsed) ? parsed : value;
        }

        #endregion

        #region 导入导出

        /// <summary>
        /// 上传文件
        /// </summary>
        public virtual async Task<WebResponseContent> UploadAsync(List<IFormFile> files)
        {
            // An empty upload is rejected before any directory is created.
            if (files == null || files.Count == 0)
                return WebResponse.Error("请上传文件");

            // Each upload gets its own folder named from the current local time, under the table's
            // folder.
            string dateFolder = DateTime.Now.ToString("yyyMMddHHmmsss");
            string filePath = $"Upload/Generic/{TableInfo.TableName}/{dateFolder}/";
            // The relative path is mapped to a physical directory, which is created when missing.
            string fullPath = ServerExtension.MapPath(filePath, true);
            if (!Directory.Exists(fullPath))
                Directory.CreateDirectory(fullPath);

            for (int i = 0; i < files.Count; i++)
            {
                // The fileName request value is read on every iteration, so when present it names
                // every file in the loop.
                string fileName = HttpContextExtension.Request(Utilities.HttpContext.Current, "fileName");
                if (string.IsNullOrEmpty(fileName))
                    fileName = files[i].FileName;
                // Path.GetFileName drops any directory part, so the file is written directly
                // inside fullPath.
                fileName = Path.GetFileName(fileName);
                // FileMode.Create replaces an existing file with the same name in the folder.
                using (var stream = new FileStream(fullPath + fileName, FileMode.Create))
                {
                    await files[i].CopyToAsync(stream);
                }
            }

            // The relative folder path is returned so that the client can refer to the stored
            // files.
            return WebResponse.OK(LanguageContainer.Translator("文件上传成功"), filePath);
        }

        /// <summary>
        /// 导出 Excel（当前列配置 + 当前查询条件）
        /// </summary>
        public async Task<byte[]> ExportAsync(PageDataOptions loadData)
        {
            // Setting Export makes the page query read up to 200000 rows from page 1 and skip the
            // count.
            loadData.Export = true;
            var page = await GetPageDataAsync(loadData);
            var rows = new List<Dictionary<string, object>>();

            // Dapper's dynamic rows implement IDictionary<string, object>; rows of any other shape
            // are skipped.
            foreach (var row in page.rows)
            {
                // The copy uses case-insensitive keys, so column codes match regardless of case.
                var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (row is IDictionary<string, object> d)
                {
                    foreach (var kv in d)
                        dict[kv.Key] = kv.Value;
                    rows.Add(dict);
                }
            }

            // With no requested columns, an empty array is passed to the export builder.
            var columnCodes = loadData.Columns ?? System.Array.Empty<string>();

            var ignoreColumns = new List<string>();
            return GenericExcelExportHelper.BuildExportBytes(
                TableInfo.TableName,
                rows,
                columnCodes,
                ignoreColumns);
        }

        /// <summary>
        /// The template lists all table columns except the fields ignored on both add and modify.
        /// </summary>
        public byte[] DownLoadTemplateAsync()
        {
            var ignoreFields = this.GetAddAndModifyFieldsToIgnore();
            return GenericExcelTemplateHelper.BuildTemplateBytes(
                TableInfo.ColumnCNName,
                TableColumns.Where(x => !ignoreFields.Contains(x.ColumnName)).ToList()
            );
        }

        /// <summary>
        /// Rows are read from the first uploaded file, tied to a master when an id is given,
        /// validated, coded and then batch-inserted.
        /// </summary>
        public async Task<WebResponseContent> ImportAsync(List<IFormFile> fileInput)
        {
            if (fileInput == null || fileInput.Count == 0)
                return WebResponse.Error(LanguageContainer.Translator("请选择上传的文件"));

            // The same ignore set is used for reading the sheet as for building the template, so
            // the two line up.
            var ignoreFields = this.GetAddAndModifyFieldsToIgnore();

            // Only the first uploaded file is read; any others are ignored.
            var formFile = fileInput[0];
            List<Dictionary<string, object>> dataList;
            using (var stream = formFile.OpenReadStream())
            {
                // Reading starts at row index 1, and any read failure is returned as is.
                var readResult = GenericExcelImportHelper.ReadRowsByCellOptions(
                    TableInfo.TableName, stream, importStartRowIndex: 1, ignoreFields: ignoreFields);
                if (!readResult.Status)
                    return readResult;
                // Rows that produced no cells are dropped before validation.
                dataList = ((List<Dictionary<string, object>>)readResult.Data)
                    .Where(x => x.Count > 0)
                    .ToList();
            }

            // A file with no data rows is rejected before any SQL runs.
            if (dataList == null || dataList.Count == 0)
                return WebResponse.Error(LanguageContainer.Translator("未读取到导入数据"));

            // When an id is passed in the query string, every imported row is tied to that master
            // record through the master key field; set before validation, which converts it to the column type.
            string id = Utilities.HttpContext.Current.Request.Query["id"];
            // The id is taken from the query string as a string, and the same value is written
            // into every row.
            if (!string.IsNullOrEmpty(id))
            {
                // The master key name is the mainTable's MainKeyField, else its first key column.
                string mainTable = Utilities.HttpContext.Current.Request.Query["mainTable"];
                string mainKeyName = this.GetTableInfo(mainTable)?.MainKeyField
                    ?? this.GetTableColumns(mainTable).Where(x => x.IsKey == 1).Select(s => s.ColumnName).FirstOrDefault();
                // Without a resolvable master key name the import stops.
                if (string.IsNullOrEmpty(mainKeyName))
                    return WebResponse.Error(LanguageContainer.Translator("未找到明细表的主表配置信息，请检查代码生成器是否有主表配置"));
                // The foreign key column is set, or overwritten, on every row.
                foreach (var row in dataList)
                    row[mainKeyName] = id;
            }

            // Validation receives the first key column; it may be null when the table has none.
            var keyColumn = TableColumns.FirstOrDefault(c => c.IsKey == 1);
            string validationError = this.ValidateDetailList(TableInfo.TableName, dataList, keyColumn);
            if (!string.IsNullOrEmpty(validationError))
                return WebResponse.Error(validationError);

            // Codes are generated per row after validation passes.
            foreach (var row in dataList)
                IdentitySqlCode.CreateCode(row, TableInfo.TableName, TableColumns, LeftQuote, RightQuote);

            // Rows go in through the detail batch insert without a master key column, so their
            // foreign key values are the ones set above.
            await InsertDetailListAsync(TableInfo.TableName, dataList);

            // The response carries the number of imported rows.
            return WebResponse.OK(LanguageContainer.TranslatorFormat("导入成功，共{$ts}条", dataList.Count), new { dataSum = dataList.Count });
        }

        #endregion

        #region 审核 / 流程

        /// <summary>
        /// 审核
        /// </summary>
        public async Task<WebResponseContent> AuditAsync(object[] id, int? auditStatus, string auditReason)
        {
            // The status column must be named AuditStatus, matched ignoring case.
            var auditColumn = TableColumns.FirstOrDefault(c => c.ColumnName.Equals("AuditStatus", StringComparison.OrdinalIgnoreCase));
            if (auditColumn == null)
                return WebResponse.Error("表缺少审核状态字段：AuditStatus");
            var keyColumn = TableColumns.FirstOrDefault(c => c.IsKey == 1);
            // A missing key column and an empty id list are both reported as a key error.
            if (keyColumn == null || id == null || id.Length == 0)
                return WebResponse.Error(Enums.ResponseType.KeyError);

            string table = string.IsNullOrEmpty(TableInfo.TableTrueName) ? TableInfo.TableName : TableInfo.TableTrueName;
            var parameters = new DynamicParameters();
            // A null auditStatus is sent as a database NULL.
            parameters.Add("auditStatus", auditStatus, DbType.Int32);
            var names = new List<string>();
            // Each id gets its own typed parameter, e.g. two ids produce IN (@k0,@k1).
            for (int i = 0; i < id.Length; i++)
            {
                object key = CoerceDapperParam(id[i], keyColumn);
                parameters.Add($"k{i}", key, key.EffectiveDapperDbType(keyColumn));
                names.Add($"@k{i}");
            }
            try
            {
                // The status update and its log entry share one transaction.
                BeginTrans();
                int count = await ExcuteNonQueryAsync($"UPDATE {LeftQuote}{table}{RightQuote} SET {LeftQuote}{auditColumn.ColumnName}{RightQuote} = @auditStatus WHERE {LeftQuote}{keyColumn.ColumnName}{RightQuote} IN ({string.Join(",", names)})", parameters);
                // Rollback happens only when no row at all was updated; a partial match, e.g. one
                // of three ids found, still succeeds.
                if (count == 0)
                {
                    Rollback();
                    return WebResponse.Error("未查到数据,或者数据已被删除");
                }
                // The audit reason is only written to the log, not to the table.
                Services.Logger.OK(Enums.LoggerType.Audit, new { table = TableInfo.TableName, id, auditStatus, auditReason }.Serialize());
                Commit();
                return WebResponse.OK(LanguageContainer.Translator("审核成功"));
            }
            catch (Exception ex)
            {
                // The rollback runs before the error is rethrown with table context.
                Rollback();
                throw new Exception($"审核异常，table:{TableInfo.TableName},异常信息：{ex.Message}{ex.StackTrace}");
            }
        }

        #endregion

        #region 受保护的工具方法

        /// <summary>
        /// 构建主键获取 SQL（由子类覆盖）
        /// </summary>
        protected virtual string BuildIdentitySql(TableColumnField keyColumn, bool batch = false)
        {
            // Null means no identity fragment: in batch inserts, needReturnIds stays false and no
            // ids are read back.
            return null;
        }

        /// <summary>
        /// 执行带返回标识的插入
        /// </summary>
        protected virtual async Task<object> ExecuteInsertWithIdentityAsync(string insertSql, string identitySql, DynamicParameters parameters, TableColumnField keyColumn)
        {
            // The fragment is appended after the INSERT so that one scalar command both inserts
            // and returns the key.
            string sql = $"{insertSql} {identitySql}";
            return await ExecuteScalarAsync(sql, parameters);
        }

        #endregion

        #region 明细表处理

        /// <summary>
        /// 插入明细表数据（DetailData 与 Details 列表）
        /// </summary>
        protected virtual async Task InsertDetailsAsync(SaveModel saveModel, TableColumnField mainKeyColumn)
        {
            // The key is read after AddAsync has stored any generated identity value, so details
            // get the real master key.
            var keyValue = saveModel.MainData[mainKeyColumn.ColumnName];

            // 处理 DetailName 指定的明细表
            if (saveModel.DetailData != null && saveModel.DetailData.Count > 0)
            {
                // DetailData is inserted into the table named by TableInfo.DetailName, with its
                // foreign key set to the master key.
                await InsertDetailListAsync(TableInfo.DetailName, saveModel.DetailData, mainKeyColumn, keyValue);
                // 将明细数据写回 MainData，方便前端获取
                saveModel.MainData[TableInfo.DetailName] = saveModel.DetailData;
            }

            // 处理 Details 列表中的明细表
            if (saveModel.Details != null && saveModel.Details.Count > 0)
            {
                // Each entry in Details names its own table, and empty entries are skipped.
                foreach (var detail in saveModel.Details)
                {
                    if (detail?.Data != null && detail.Data.Count > 0)
                    {
                        await InsertDetailListAsync(detail.Table, detail.Data, mainKeyColumn, keyValue);
                        saveModel.MainData[detail.Table] = detail.Data;
                    }
                }
            }
        }

        /// <summary>
        /// 编辑模式下的明细表处理：新增/更新明细数据，并删除 DelKeys 指定的明细
        /// </summary>
        private async Task<WebResponseContent> UpdateDetailsAsync(SaveModel saveModel, TableColumnField mainKeyColumn, object mainKeyValue)
        {
            // 1) 明细表 Upsert 及删除（只有 DelKeys 时也删除）
            if ((saveModel.DetailData?.Count > 0 || saveModel.DelKeys?.Count > 0) && !string.IsNullOrEmpty(TableInfo.DetailName))
            {
                // The upsert runs first and the deletes second, and both run even when only
                // DelKeys was supplied.
                await UpsertDetailListAsync(TableInfo.DetailName, saveModel.DetailData, mainKeyColumn, mainKeyValue);

                // Del returns success for null or empty DelKeys, so the upsert alone does not fail
                // this step.
                var mainDelResult = await Del(saveModel.DelKeys, TableInfo.DetailName);
                // The delete result is stored in the shared WebResponse and checked immediately.
                WebResponse = mainDelResult;
                if (!WebResponse.Status) return WebResponse;
            }

            // 2) 保存 Details 列表里的数据
            if(saveModel.Details!=null && saveModel.Details.Count > 0)
                foreach (var detail in saveModel.Details)
                {
                    // Entries with neither rows to save nor keys to delete are skipped.
                    if (detail == null || !(detail.Data?.Count > 0 || detail.DelKeys?.Count > 0))
                        continue;

                    // Each detail table uses the same master key column and value as the main
                    // detail list.
                    await UpsertDetailListAsync(detail.Table, detail.Data, mainKeyColumn, mainKeyValue);

                    var extraDelResult = await Del(detail.DelKeys, detail.Table);
                    WebResponse = extraDelResult;
                    if (!WebResponse.Status) return WebResponse;
                }

            // Reaching here means every delete step succeeded.
            return WebResponse.OK();
        }

        /// <summary>
        /// 编辑的明细 Upsert：有主键值的行批量更新，其余行批量插入
        /// </summary>
        private async Task UpsertDetailListAsync(string detailTableName,
            List<Dictionary<string, object>> rows,
            TableColumnField mainKeyColumn,
            object mainKeyValue)
        {
            // Nothing to do for a missing table name or an empty row list.
            if (string.IsNullOrEmpty(detailTableName) || rows == null || rows.Count == 0)
                return;

            // Reference fields are excluded, so they are neither updated nor matched.
            var detailColumns = TableColumnContext.Data
                .Where(x => x.TableName == detailTableName && x.ReferenceField == 0)
                .ToList();

            if (detailColumns == null || detailColumns.Count == 0)
                return;

            // Without a key column, rows could not be told apart for update, so the table is
            // skipped.
            var detailKeyCol = detailColumns.FirstOrDefault(c => c.IsKey == 1);
            if (detailKeyCol == null) return;

            // The detail's foreign key column must also match the master key's column type.
            string mainKeyName = GetMainKeyField(detailTableName) ?? mainKeyColumn.ColumnName;
            // The foreign key column must match by name ignoring case and have the same ColumnType
            // as the master key, e.g. a long master key never fills a string column.
            var mainKeyColumnInDetail = detailColumns.FirstOrDefault(c =>
                c.ColumnName.Equals(mainKeyName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.ColumnType, mainKeyColumn.ColumnType, StringComparison.OrdinalIgnoreCase));

            // The physical table name is preferred for the generated UPDATE statements.
            var detailDbTableInfo = TableColumnContext.TableInfo
                .FirstOrDefault(t => t.TableName == detailTableName);
            string detailDbTableName = string.IsNullOrEmpty(detailDbTableInfo?.TableTrueName)
                ? detailTableName : detailDbTableInfo.TableTrueName;

            var addIgnoreFields = this.GetAddFieldsToIgnore();

            var insertRows = new List<Dictionary<string, object>>();
            // Each UPDATE batch stays under this parameter count per command.
            int maxParams = this.DbParamsCount;

            // The buffer, parameter set, counter and row index are shared with the local flush
            // function.
            var updateSqlBuilder = new StringBuilder();
            var updateParameters = new DynamicParameters();
            int currentUpdateParamCount = 0;
            int updateRowIndex = 0;

            // 执行累积的 UPDATE 语句并清空缓冲区
            async Task FlushUpdateBatchAsync()
            {
                // An empty buffer needs no command.
                if (updateSqlBuilder.Length == 0) return;
                await ExcuteNonQueryAsync(updateSqlBuilder.ToString(), updateParameters);
                updateSqlBuilder.Clear();
                // A new parameter object replaces the old one instead of clearing it, so the next
                // batch starts empty.
                updateParameters = new DynamicParameters();
                currentUpdateParamCount = 0;
            }

            foreach (var data in rows)
            {
                if (data == null) continue;

                // A row counts as an update only when its key is present, non-empty and neither
                // "0" nor the empty GUID string, e.g. key 15 updates while key 0 inserts.
                bool isUpdate = data.TryGetValue(detailKeyCol.ColumnName, out var keyValueObj)
                    && keyValueObj != null
                    && !string.IsNullOrEmpty(keyValueObj.ToString())
                    && !new[] { "0", Guid.Empty.ToString() }.Contains(keyValueObj?.ToString());

                // The foreign key is set before the split, so both inserted and updated rows point
                // to the master.
                if (mainKeyColumnInDetail != null)
                    data[mainKeyColumnInDetail.ColumnName] = mainKeyValue;

                if (!isUpdate)
                {
                    // New rows are collected and inserted in one batch after the loop.
                    insertRows.Add(data);
                    continue;
                }

                // Modify defaults apply only to updated rows; inserted rows get create defaults
                // inside InsertDetailListAsync.
                data.SetModifyDefaultVal();

                var setColumns = new List<string>();
                var setValues = new List<(string paramName, object value, TableColumnField col)>();
                foreach (var kv in data)
                {
                    // The key is used in WHERE only and is never part of SET.
                    if (kv.Key.Equals(detailKeyCol.ColumnName, StringComparison.OrdinalIgnoreCase)) continue;
                    if (addIgnoreFields.Contains(kv.Key)) continue;

                    var col = detailColumns.FirstOrDefault(c =>
                        c.ColumnName.Equals(kv.Key, StringComparison.OrdinalIgnoreCase));
                    // Keys that are not detail columns are left out of the statement.
                    if (col == null) continue;

                    var val = kv.Value;
                    if (val is DBNull) val = null;
                    // A per-row suffix keeps names unique across the batch, e.g. Name_u0 and
                    // Name_u1.
                    string paramName = $"{kv.Key}_u{updateRowIndex}";
                    setColumns.Add($"{LeftQuote}{kv.Key}{RightQuote} = @{paramName}");
                    setValues.Add((paramName, val, col));
                }

                // A row with nothing to set is skipped without taking a row index.
                if (setColumns.Count == 0) continue;

                // The key adds one parameter; e.g. with a limit of 2000 and 1995 already used, a
                // 6-parameter row flushes first.
                int dataParamCount = setValues.Count + 1;
                if (currentUpdateParamCount + dataParamCount > maxParams)
                {
                    await FlushUpdateBatchAsync();
                }

                // Values are added after any flush, so they land in the new batch's parameter set.
                foreach (var sv in setValues)
                {
                    var coercedValue = CoerceDapperParam(sv.value, sv.col);
                    updateParameters.Add(sv.paramName, coercedValue,
                        coercedValue.EffectiveDapperDbType(sv.col));
                    currentUpdateParamCount++;
                }

                // The key parameter is suffixed the same way, e.g. Id_pk0.
                string keyParamName = $"{detailKeyCol.ColumnName}_pk{updateRowIndex}";
                var coercedKey = CoerceDapperParam(keyValueObj, detailKeyCol);
                updateParameters.Add(keyParamName, coercedKey, coercedKey.EffectiveDapperDbType(detailKeyCol));
                currentUpdateParamCount++;

                // Statements are joined by semicolons and newlines and sent together as one
                // command.
                string updateSql = $"UPDATE {LeftQuote}{detailDbTableName}{RightQuote} SET {string.Join(",", setColumns)} WHERE {LeftQuote}{detailKeyCol.ColumnName}{RightQuote} = @{keyParamName};";
                updateSqlBuilder.AppendLine(updateSql);
                updateRowIndex++;
            }

            // New rows are inserted before the pending updates are flushed.
            if (insertRows.Count > 0)
                await InsertDetailListAsync(detailTableName, insertRows, mainKeyColumn, mainKeyValue);

            // The final flush sends whatever UPDATE statements remain in the buffer.
            await FlushUpdateBatchAsync();
        }

        /// <summary>
        /// 明细表批量插入
        /// </summary>
        private async Task InsertDetailListAsync(string detailTableName,
            List<Dictionary<string, object>> rows,
            TableColumnField mainKeyColumn = null,
            object mainKeyValue = null)
        {
            // Nothing to do for a missing table name or an empty row list.
            if (string.IsNullOrEmpty(detailTableName) || rows == null || rows.Count == 0)
                return;

            // Reference fields are excluded, so they are never inserted.
            var detailColumns = TableColumnContext.Data
                .Where(x => x.TableName == detailTableName && x.ReferenceField == 0)
                .ToList();

            if (detailColumns == null || detailColumns.Count == 0)
                return;

            var detailKeyCol = detailColumns.FirstOrDefault(c => c.IsKey == 1);
            // Without a key column, no rows are inserted.
            if (detailKeyCol == null) return;

            TableColumnField mainKeyColumnInDetail = null;
            // With a master key column given, the detail must have a matching foreign key column,
            // else nothing is inserted.
            if (mainKeyColumn != null)
            {
                string mainKeyName = GetMainKeyField(detailTableName) ?? mainKeyColumn.ColumnName;
                // This lookup compares names exactly, unlike the case-insensitive one in
                // UpsertDetailListAsync.
                mainKeyColumnInDetail = detailColumns.FirstOrDefault(c => c.ColumnName == mainKeyName);
                if (mainKeyColumnInDetail == null) return;
            }

            var detailDbTableInfo = TableColumnContext.TableInfo
                .FirstOrDefault(t => t.TableName == detailTableName);
            string detailDbTableName = string.IsNullOrEmpty(detailDbTableInfo?.TableTrueName)
                ? detailTableName : detailDbTableInfo.TableTrueName;

            // Columns in the modify-ignore set are left out of the detail INSERT.
            var ignoreFields = this.GetModifyFieldsToIgnore();
            // An identity key is generated by the database and read back through the identity
            // fragment when the dialect supplies one.
            bool keyIsIdentity = this.IsIdentity(detailKeyCol.ColumnType);

            // One column list is used for every row, so a row that lacks a column inserts null for
            // it.
            var insertColumns = detailColumns.Where(col =>
            {
                if (ignoreFields.Contains(col.ColumnName)) return false;
                if (keyIsIdentity && col.ColumnName.Equals(detailKeyCol.ColumnName, StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            }).ToList();

            if (insertColumns.Count == 0) return;

            // The quoted column list is built once and reused by every batch.
            string columnList = string.Join(",", insertColumns.Select(c =>
                $"{LeftQuote}{c.ColumnName}{RightQuote}"));

            // Passing batch = true asks the derived class for a fragment that works with multi-row
            // VALUES.
            string identitySqlPart = keyIsIdentity ? BuildIdentitySql(detailKeyCol, true) : string.Empty;
            bool needReturnIds = !string.IsNullOrWhiteSpace(identitySqlPart);
            // The per-command parameter limit splits large row sets into several INSERT
            // statements.
            int maxParams = DbParamsCount;

            // The parameters, rows, indexes and counter are shared with the local flush function.
            var parameters = new DynamicParameters();
            var batchRows = new List<Dictionary<string, object>>();
            var batchRowIndexes = new List<int>();
            int currentParamCount = 0;
            int rowIndex = 0;

            // 执行累积的批量插入并清空缓冲区
            async Task FlushInsertBatchAsync()
            {
                // An empty batch needs no command.
                if (batchRows.Count == 0) return;

                var valuesParts = new List<string>();
                for (int i = 0; i < batchRows.Count; i++)
                {
                    // The global row index keeps parameter names unique across the whole call,
                    // e.g. the third row uses @Name_2.
                    int rowIdx = batchRowIndexes[i];
                    var rowParams = insertColumns.Select(c => $"@{c.ColumnName}_{rowIdx}").ToList();
                    valuesParts.Add($"({string.Join(",", rowParams)})");
                }

                string sql;
                // A fragment starting with OUTPUT goes before VALUES; any other fragment is
                // appended after the value list.
                if (needReturnIds && identitySqlPart.TrimStart().StartsWith("OUTPUT", StringComparison.OrdinalIgnoreCase))
                {
                    sql = $"INSERT INTO {LeftQuote}{detailDbTableName}{RightQuote} ({columnList}) {identitySqlPart} VALUES {string.Join(",", valuesParts)};";
                }
                else
                {
                    sql = $"INSERT INTO {LeftQuote}{detailDbTableName}{RightQuote} ({columnList}) VALUES {string.Join(",", valuesParts)}{identitySqlPart};";
                }

                if (needReturnIds)
                {
                    // The id rows are serialized and read back as dictionaries of long, and the
                    // values are flattened in order.
                    var result = await QueryListAsync(sql, parameters);
                    var ids = result.Serialize()
                        .DeserializeObject<List<Dictionary<string, long>>>()
                        .SelectMany(x => x.Values)
                        .ToList();

                    // For MySQL a single returned id is taken as the first of consecutive ids,
                    // e.g. 100 for three rows gives 100, 101, 102.
                    if (this is GenericMySqlProvider && ids != null && ids.Count == 1 && batchRows.Count > 0)
                    {
                        long firstId = ids[0];
                        for (int i = 0; i < batchRows.Count; i++)
                            batchRows[i][detailKeyCol.ColumnName] = firstId + i;
                    }
                    else
                    {
                        // Otherwise ids are assigned by position, and only as many as came back.
                        for (int i = 0; i < batchRows.Count && i < ids.Count; i++)
                            batchRows[i][detailKeyCol.ColumnName] = ids[i];
                    }
                }
                else
                    await ExcuteNonQueryAsync(sql, parameters);

                // State is reset so the next batch starts with fresh parameters and a zero count.
                parameters = new DynamicParameters();
                batchRows.Clear();
                batchRowIndexes.Clear();
                currentParamCount = 0;
            }

            foreach (var row in rows)
            {
                if (row == null) continue;

                // The foreign key overrides any value the row already held.
                if (mainKeyColumnInDetail != null)
                    row[mainKeyColumnInDetail.ColumnName] = mainKeyValue;

                // Create, logic-delete and audit defaults are applied to each row before its
                // values are bound.
                row.SetCreateDefaultVal();
                this.SetLogicDelDefault(row, detailColumns).SetAuditDefault(row, detailColumns);

                // Non-identity keys are generated in the application before insert.
                if (!keyIsIdentity)
                    this.SetPrimaryKey(row, detailKeyCol);

                // The flush check runs before binding, e.g. 10 columns with 1995 of 2000
                // parameters used sends the batch first.
                int colCount = insertColumns.Count;
                if (currentParamCount + colCount > maxParams)
                {
                    await FlushInsertBatchAsync();
                }

                foreach (var col in insertColumns)
                {
                    // A missing column yields null through TryGetValue's default.
                    row.TryGetValue(col.ColumnName, out var val);
                    if (val is DBNull) val = null;
                    val = CoerceDapperParam(val, col);
                    // Names combine column and row index so that they match the placeholders built
                    // in the flush.
                    parameters.Add($"{col.ColumnName}_{rowIndex}", val, val.EffectiveDapperDbType(col));
                    currentParamCount++;
                }

                // The row is kept so that generated ids can be written back into it after the
                // flush.
                batchRows.Add(row);
                batchRowIndexes.Add(rowIndex);
                rowIndex++;
            }

            // The last partial batch is sent here.
            await FlushInsertBatchAsync();
        }

        #endregion
    }
}
