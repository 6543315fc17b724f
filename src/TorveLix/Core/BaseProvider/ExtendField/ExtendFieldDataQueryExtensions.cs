/*
 * Builds a paged pivot of extend-field data for one table. Each result row stands for one
 * (TableKeyValue, DbServiceId) pair, and its columns are the table's configured extend fields plus
 * audit columns. GetPivotPage first counts and pages the distinct key pairs. It then loads the
 * stored field rows for the paged keys in a second query and folds them into one case-insensitive
 * dictionary per pair. BuildPivotColumns and ApplyAuditFields both take the audit column names
 * from GetAuditFieldNames, so the column list and the row keys stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorveLix.Core.UserManager;
using TorveLix.Entity.DomainModels;
using TorveLix.Core.Configuration;

namespace TorveLix.Core.BaseProvider.ExtendField
{
    /// <summary>
    /// 扩展字段查询扩展方法（前端 table.data.field 按表使用）
    /// 通过扩展表 Sys_TableExtendData.Field 查询，不 JOIN 任何物理表
    /// </summary>
    public static class ExtendFieldDataQueryExtensions
    {
        /// <summary>
        /// 分页查询扩展字段数据
        /// </summary>
        public static ExtendFieldPivotPageResult GetPivotPage(string tableName, int page, int rows, PageDataOptions options, string tableCnName = null)
        {
            var result = new ExtendFieldPivotPageResult();
            // Invalid input returns an empty result with no columns and Total 0 instead of
            // throwing.
            if (string.IsNullOrEmpty(tableName) || page <= 0 || rows <= 0)
                return result;

            // Without a display name, the table name is shown in the tableCnName cell.
            tableCnName = tableCnName ?? tableName;

            // 1. 列定义
            var columnDefs = ExtendFieldContext.GetColumns(tableName);
            result.Columns = BuildPivotColumns(columnDefs);

            // 2. 应用扩展字段筛选后分页
            var dbServiceId = TableExtendFieldDb.GetDbServiceId();
            IQueryable<Sys_TableExtendData> baseQuery = TableExtendFieldDb.QueryAsNoTracking(tableName, dbServiceId);
            if (options != null)
                baseQuery = options.ApplyExtendFieldDataFilters(tableName, baseQuery);

            // Total counts distinct key pairs, not stored rows: three fields saved for one key
            // under one DbServiceId give one row.
            var groupedDs = baseQuery.GroupBy(x => new { x.TableKeyValue, x.DbServiceId }).Select(g => new { g.Key.TableKeyValue, g.Key.DbServiceId });
            result.Total = groupedDs.Count();
            if (result.Total == 0)
                return result;

            // Pages are cut in key order; for page 3 with rows 20, the skip is 40 and pairs 41 to
            // 60 are taken.
            var keyPage = groupedDs.OrderBy(x => x.TableKeyValue).Skip((page - 1) * rows).Take(rows).ToList();
            var keyValues = keyPage.Select(g => g.TableKeyValue).Distinct().ToList();
            // The second query loads the stored field rows whose key is on this page, with the
            // same filter applied. Matching here is on TableKeyValue alone; the loop below splits
            // the rows by DbServiceId.
            IQueryable<Sys_TableExtendData> byKeyQuery = TableExtendFieldDb.QueryAsNoTracking(tableName, dbServiceId);
            if (options != null)
                byKeyQuery = options.ApplyExtendFieldDataFilters(tableName, byKeyQuery);
            var rowsInPage = byKeyQuery.Where(x => keyValues.Contains(x.TableKeyValue)).ToList();

            // 按 (TableKeyValue, DbServiceId) 组装，每表每主键一行
            foreach (var g in keyPage)
            {
                var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["tableName"] = tableName,
                    ["tableCnName"] = tableCnName,
                    ["tableKeyValue"] = g.TableKeyValue,
                    ["dbServiceId"] = g.DbServiceId?.ToString() ?? ""
                };

                // A key stored under two DbServiceIds produces two result rows, each built only
                // from its own rows.
                var groupRows = rowsInPage.Where(x => x.TableKeyValue == g.TableKeyValue && x.DbServiceId == g.DbServiceId).ToList();
                foreach (var row in groupRows)
                {
                    // Each stored row supplies one field value; if two rows share a Field,
                    // ignoring case, the later row wins.
                    if (!string.IsNullOrEmpty(row.Field))
                        dict[row.Field] = ExtendFieldSearchExtensions.FormatExtendDisplayValue(row);
                }

                // Configured columns with no stored row are added as null, so every row carries
                // the keys named in the column list.
                foreach (var col in columnDefs)
                {
                    if (!dict.ContainsKey(col.ColumnName))
                        dict[col.ColumnName] = null;
                }

                // Audit values are written last and overwrite any stored field that shares an
                // audit column name.
                ApplyAuditFields(dict, groupRows);
                result.Rows.Add(dict);
            }

            return result;
        }

        /// <summary>
        /// Column order is table name, Chinese table name, key value, then one column per
        /// configured field titled by its Chinese name or else its column name, then the four audit
        /// columns.
        /// </summary>
        private static List<ExtendFieldPivotColumn> BuildPivotColumns(List<TableColumnField> columnDefs)
        {
            var cols = new List<ExtendFieldPivotColumn>
            {
                new ExtendFieldPivotColumn { Field = "tableName", Title = "表名", Width = 100 },
                new ExtendFieldPivotColumn { Field = "tableCnName", Title = "表中文名", Width = 100 },
                new ExtendFieldPivotColumn { Field = "tableKeyValue", Title = "主键值", Width = 100 }
            };

            cols.AddRange(columnDefs.Select(c => new ExtendFieldPivotColumn
            {
                Field = c.ColumnName,
                Title = string.IsNullOrEmpty(c.ColumnCnName) ? c.ColumnName : c.ColumnCnName,
                Width = 120
            }));

            var (creatorField, createDateField, modifierField, modifyDateField) = GetAuditFieldNames();
            cols.AddRange(new[]
            {
                new ExtendFieldPivotColumn { Field = creatorField, Title = "创建人", Width = 90 },
                new ExtendFieldPivotColumn { Field = createDateField, Title = "创建时间", Width = 120 },
                new ExtendFieldPivotColumn { Field = modifierField, Title = "修改人", Width = 90 },
                new ExtendFieldPivotColumn { Field = modifyDateField, Title = "修改时间", Width = 120 }
            });
            return cols;
        }

        private static void ApplyAuditFields(Dictionary<string, object> row, List<Sys_TableExtendData> groupRows)
        {
            var (creatorField, createDateField, modifierField, modifyDateField) = GetAuditFieldNames();

            if (groupRows == null || groupRows.Count == 0)
            {
                row[creatorField] = null;
                row[createDateField] = null;
                row[modifierField] = null;
                row[modifyDateField] = null;
                return;
            }

            // The creator comes from the row with the earliest creation date, and rows without a
            // date are ignored.
            var createRow = groupRows
                .Select(x => new { Row = x, Date = GetDateValue(x, createDateField) })
                .Where(x => x.Date.HasValue)
                .OrderBy(x => x.Date)
                .Select(x => x.Row)
                .FirstOrDefault();

            // If no row has a create date, createRow is null, and both the creator and the create
            // time become null.
            var createTime = FormatDate(GetDateValue(createRow, createDateField));
            row[creatorField] = GetFieldValue(createRow, creatorField);
            row[createDateField] = createTime;

            var modifyRow = groupRows
                .Select(x => new { Row = x, Date = GetDateValue(x, modifyDateField) })
                .Where(x => x.Date.HasValue)
                .OrderByDescending(x => x.Date)
                .Select(x => x.Row)
                .FirstOrDefault();

            // When no row has a modify date, or the chosen row has no modifier, the modify cells
            // fall back to the creator and create time.
            row[modifierField] = GetFieldValue(modifyRow, modifierField) ?? GetFieldValue(createRow, creatorField);
            row[modifyDateField] = FormatDate(GetDateValue(modifyRow, modifyDateField)) ?? createTime;
        }

        private static (string creatorField, string createDateField, string modifierField, string modifyDateField) GetAuditFieldNames()
        {
            // Each name defaults on its own; for example, CreateDate is used when CreateMember is
            // null or has no DateField.
            var creatorField = AppSetting.CreateMember?.UserNameField ?? "Creator";
            var createDateField = AppSetting.CreateMember?.DateField ?? "CreateDate";
            var modifierField = AppSetting.ModifyMember?.UserNameField ?? "Modifier";
            var modifyDateField = AppSetting.ModifyMember?.DateField ?? "ModifyDate";
            return (creatorField, createDateField, modifierField, modifyDateField);
        }

        /// <summary>
        /// Looks up a public instance property by name, ignoring case; an unknown name or a null
        /// entity gives null.
        /// </summary>
        private static object GetFieldValue(Sys_TableExtendData entity, string fieldName)
        {
            if (entity == null || string.IsNullOrEmpty(fieldName))
                return null;

            var prop = typeof(Sys_TableExtendData).GetProperty(
                fieldName,
                System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return prop?.GetValue(entity);
        }

        /// <summary>
        /// A DateTime passes through, and anything else is parsed from its string form; an
        /// unparsable value counts as no date and drops that row from the earliest or latest
        /// choice.
        /// </summary>
        private static DateTime? GetDateValue(Sys_TableExtendData entity, string fieldName)
        {
            var val = GetFieldValue(entity, fieldName);
            if (val == null)
                return null;
            if (val is DateTime dt)
                return dt;
            return DateTime.TryParse(val.ToString(), out var parsed) ? parsed : (DateTime?)null;
        }

        /// <summary>
        /// Uses a 24-hour format with seconds; null stays null, so the ?? fallbacks in
        /// ApplyAuditFields can take effect.
        /// </summary>
        private static string FormatDate(DateTime? date)
        {
            return date?.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 分页查询扩展字段透视结果（每表每主键一行，列为该表字段 + 审计列）
        /// </summary>
        public class ExtendFieldPivotPageResult
        {
            public int Total { get; set; }
            public List<Dictionary<string, object>> Rows { get; set; } = new List<Dictionary<string, object>>();
            public List<ExtendFieldPivotColumn> Columns { get; set; } = new List<ExtendFieldPivotColumn>();
        }

        /// <summary>
        /// 扩展字段透视列
        /// </summary>
        public class ExtendFieldPivotColumn
        {
            public string Field { get; set; }
            public string Title { get; set; }
            public int Width { get; set; } = 120;
        }
    }
}
