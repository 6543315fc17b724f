/*
 * Turns an uploaded Excel workbook into a list of field-name-to-value dictionaries for one table.
 * ReadRowsByCellOptions first loads the table's column options through GetCellOptions and opens
 * the first worksheet. BindHeaderIndexes then sets each option's Index to the column whose header
 * equals the option's translated display name. The row loop uses those indexes to check required
 * cells, turn five-digit numbers in date columns into DateTime values and replace dictionary
 * labels with their keys. The first failing cell stops the import, and its message is returned in
 * the response.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorveLix;
using TorveLix.Core.UserManager;
using TorveLix.Core.Utilities;

namespace TorveLix.Core.Generic;

/// <summary>
/// 通用 Excel 导入工具类（EPPlus）
/// 1. 根据表的导出配置匹配 Excel 列
/// 2. 按数据字典转换选项值
/// 3. 返回每行数据的字典集合
/// </summary>
static class GenericExcelImportHelper
{
    /// <summary>
    /// 读取Excel数据行
    ///1. 指定行为列名行
    ///2. 按模板列配置绑定列索引
    ///3. 校验必填项
    ///4. 处理空值/空白值
    ///5. 日期列的数值转换为日期
    ///6. 字典字段按配置转换为键值
    /// </summary>
    public static WebResponseContent ReadRowsByCellOptions(string tableName, Stream excelStream, int importStartRowIndex = 1, HashSet<string> ignoreFields = null)
    {
        WebResponseContent content = WebResponseContent.Instance;
        var result = new List<Dictionary<string, object>>();

        // ---------- 0. 简单校验 ----------
        if (excelStream == null || !excelStream.CanRead)
        {
            return content.Error(LanguageContainer.Translator("未能读取上传的文件"), false);
        }

        // ---------- 1. 根据 tableName 得到 cellOptions 列表 ----------
        var cellOptions = GetCellOptions(tableName);

        // A null list means either the reflection lookup found no method or the call returned some
        // other type, and both cases are reported as missing configuration.
        if (cellOptions == null || cellOptions.Count == 0)
        {
            return content.Error(LanguageContainer.Translator($"未找到表【{tableName}】的导出配置"), false);
        }

        // ---------- 2. 打开整个工作表 ----------
        using (var package = new ExcelPackage(excelStream))
        {
            var sheet = package.Workbook.Worksheets.FirstOrDefault();

            // 检查有效范围
            if (sheet?.Dimension == null || sheet.Dimension.End.Row <= importStartRowIndex)
            {
                // Dimension is null for an empty sheet, and an end row that is not past the header
                // row means there are no data rows.
                return content.Error(LanguageContainer.Translator($"导入文件中没有数据"), false);
            }

            // Ignored fields are dropped before binding, so they need not appear in the sheet. If
            // one still appears, its header matches no option and binding fails with the
            // not-in-template error.
            if (ignoreFields != null)
            {
                // 排除不需要导入的列
                cellOptions = cellOptions.Where(x => !ignoreFields.Contains(x.ColumnName)).ToList();
            }

            // ---------- 3. 解析表头，绑定 Excel 列索引到 CellOptions ----------
            if (!BindHeaderIndexes(sheet, cellOptions, importStartRowIndex, out string error))
            {
                return content.Error(error, false);
            }

            // These are the columns whose cells may hold several comma-separated labels. Each
            // needs a dictionary with at least one entry and a checkbox, selectList or treeSelect
            // search or edit type.
            var collectionField = cellOptions
                .Where(s => !string.IsNullOrEmpty(s.DropNo) && s.KeyValues != null && s.KeyValues.Keys.Count > 0)
                .Select(x => new { x.ColumnName, x.SearchType, x.EditType })
                .Distinct()
                .Where(x => x.SearchType == "checkbox" || x.SearchType == "selectList" || x.SearchType == "treeSelect"
                || x.EditType == "checkbox" || x.EditType == "selectList" || x.EditType == "treeSelect")
                .Select(x => x.ColumnName)
                .ToArray();


            // Date columns come from the table's column metadata, and both date and datetime types
            // count, compared case-insensitively.
            var dateCoumns = TableColumnContext.Data
                .Where(x => x.TableName == tableName && (x.ColumnType?.ToLower() == "date" || x.ColumnType?.ToLower() == "datetime"))
                .Select(s => s.ColumnName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // ---------- 4. 读取数据行 ----------
            int valuesStartRowIndex = importStartRowIndex + 1;
            int endRow = sheet.Dimension.End.Row;
            int startColumn = sheet.Dimension.Start.Column;
            int endColumn = sheet.Dimension.End.Column;
            // Data starts one row below the header. The sheet row number r is used as is in error
            // messages.
            for (int r = valuesStartRowIndex; r <= endRow; r++)
            {
                //解析每一行中元素：r1c1、r1c2。。。。
                var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                bool rowHasData = false;

                //处理每一行中有元素列
                // 从首列到末列，找到对应的cell
                for (int c = startColumn; c <= endColumn; c++)
                {
                    // Columns with no bound option are skipped, and this includes columns with a
                    // blank header.
                    var option = cellOptions.FirstOrDefault(x => x.Index == c);

                    if (option == null)
                    {
                        continue; // 忽略不需要的列
                    }

                    // Cells are compared as trimmed text, so a cell holding only spaces counts as
                    // empty.
                    var raw = sheet.Cells[r, c].Value?.ToString();
                    raw = raw?.Trim();

                    if (string.IsNullOrEmpty(raw))
                    {
                        // The required check runs cell by cell, before the row is known to be
                        // blank, so a wholly empty row still fails when any bound column is
                        // required.
                        if (option.Requierd)
                        {
                            string message = LanguageContainer.TranslatorFormat("第[{$ts}]行,[{$ts}]验证未通过,不能为空", r, option.ColumnCNName);
                            return content.Error(message, false);//存在空值时，直接返回错误
                        }
                        else
                        {
                            //为空不检验
                            dict[option.ColumnName] = null;
                        }
                    }
                    else
                    {
                        rowHasData = true; // 至少有一个单元格有值

                        // 日期列通过EXCEL导入之后，可能会识别为数值，所以需要进行特殊处理
                        //整数部分为5位的数值视为Excel日期序列值（小数部分为时间），转换为日期
                        if (dateCoumns.Contains(option.ColumnName) && double.TryParse(raw, out var days) && days >= 10000 && days < 100000)
                        {
                            // Excel stores dates as day counts, and the range test keeps only
                            // values whose integer part has five digits. Subtracting 2 from the
                            // 1900 base lines the count up with Excel's day numbering. For
                            // example, 45000.25 becomes the base plus 44998.25 days, which is a
                            // quarter of the way into that day. Other numbers in date columns fall
                            // through and are handled as text.
                            var date = new DateTime(1900, 1, 1).AddDays(days - 2);
                            dict[option.ColumnName] = date;
                            // This skips the dictionary handling below, because the DateTime is
                            // already stored.
                            continue;
                        }
                        //不存在字典的字段,不做处理
                        if (string.IsNullOrEmpty(option.DropNo))
                        {
                            dict[option.ColumnName] = raw;
                        }
                        else
                        {
                            // A column with a DropNo but no loaded KeyValues is treated as a
                            // configuration error rather than as free text.
                            if (option.KeyValues == null)
                            {
                                return content.Error(LanguageContainer.TranslatorFormat("[{$ts}]数据字典缺失", option.ColumnCNName), false);
                            }
                            string val = null;
                            if (collectionField.Contains(option.ColumnName))
                            {
                                // Full-width commas are normalised first. Each label must equal a
                                // dictionary value exactly: with KeyValues {1:A, 2:B}, the cell
                                // "A，B" gives "1,2". Keys come out in dictionary order. An unknown
                                // or repeated label (such as "A,A") makes the two counts differ
                                // and leaves val null.
                                var cellValues = raw.Replace("，", ",").Split(",", StringSplitOptions.RemoveEmptyEntries);
                                var converts = option.KeyValues.Where(x => cellValues.Contains(x.Value)).Select(x => x.Key).ToArray();
                                if (cellValues.Length == converts.Length)
                                {
                                    val = string.Join(",", converts);
                                }
                            }
                            else
                            {
                                // A single value takes the first key whose value equals the
                                // trimmed cell text exactly.
                                val = option.KeyValues.Where(x => x.Value == raw).Select(x => x.Key).FirstOrDefault();
                            }

                            if (val == null)
                            {
                                // The error lists at most 300 translated labels, which keeps the
                                // message bounded for large dictionaries.
                                var filedOptions = string.Join(",", option.KeyValues.Take(300).Select(s => LanguageContainer.Translator(s.Value)));
                                var message = LanguageContainer.TranslatorFormat("第[{$ts}]行,[{$ts}]验证未通过,只能填写[{$ts}]", r, option.ColumnCNName, filedOptions);
                                return content.Error(message, false);
                            }
                            else
                            {
                                dict[option.ColumnName] = val;
                            }
                        }
                    }
                }

                // 只添加不是全空的行
                if (rowHasData)
                {
                    // Rows with no non-empty mapped cell are dropped instead of being returned as
                    // all-null dictionaries.
                    result.Add(dict);
                }
            }
        }

        // On success the data is the list of row dictionaries, keyed case-insensitively by
        // ColumnName.
        return content.OK(data: result);

    }
    /// <summary>
    /// 获取CellOptions
    /// </summary>
    /// <param name="tableName"></param>
    /// <returns></returns>
    private static List<CellOptions> GetCellOptions(string tableName)
    {
        // 通过反射调用EPPlusHelper的私有方法GetExportColumnInfo
        var methodInfo = typeof(EPPlusHelper).GetMethod("GetExportColumnInfo",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        // The private static GetExportColumnInfo is looked up by name. Any return value that is
        // not a List<CellOptions> also becomes null through the as cast.
        if (methodInfo == null)
        {
            return null;
        }

        // 调用私有方法获取CellOptions列表
        return methodInfo.Invoke(null, new object[] { tableName, false, false, null }) as List<CellOptions>;
    }
    /// <summary>
    /// 🔹 绑定Excel表头与模板列配置
    /// </summary>
    private static bool BindHeaderIndexes(ExcelWorksheet sheet, List<CellOptions> cellOptions, int headerRow, out string error)
    {
        error = null;
        //读取Excel的列名行（从首列向末列）
        for (int col = sheet.Dimension.Start.Column; col <= sheet.Dimension.End.Column; col++)
        {
            var excelHeaderName = sheet.Cells[headerRow, col].Value?.ToString()?.Trim();
            if (string.IsNullOrEmpty(excelHeaderName))
            {
                continue;
            }

            //检索配置，看是否存在
            //与定义配置列定义多语种名，存在，则索引=Excel中列名
            var matchedOption = cellOptions.FirstOrDefault(x => LanguageContainer.Translator(x.ColumnCNName) == excelHeaderName);

            // Any non-blank header without a matching option fails the whole import.
            if (matchedOption == null)
            {
                error = LanguageContainer.TranslatorReplace("[{$ts}]不是模板中的列", excelHeaderName);
                return false;
            }

            // An Index above 0 means an earlier column has already claimed this option, which is
            // how duplicate headers are caught. This relies on every option arriving with Index 0.
            if (matchedOption.Index > 0)
            {
                error = LanguageContainer.TranslatorReplace("[{$ts}]列名重复", excelHeaderName);
                return false;
            }
            matchedOption.Index = col;
        }

        //检查是否存在未匹配到Excel列的字段
        if (cellOptions.Exists(x => x.Index == 0))
        {
            // Each unmatched option is listed as its translated name plus its ColumnName, and the
            // entries are joined with semicolons.
            var missing = cellOptions.Where(x => x.Index == 0).Select(s => LanguageContainer.Translator(s.ColumnCNName) + "," + s.ColumnName);
            error = LanguageContainer.Translator($"导入文件列未找到字段") + ":" + string.Join("; ", missing);
            return false;
        }
        return true;
    }
}
