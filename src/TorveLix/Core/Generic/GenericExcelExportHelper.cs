/*
 * Builds an Excel workbook as a byte array from rows of column-name/value dictionaries, using
 * EPPlus. The column list, captions, widths, view types and dictionary key/value maps come from
 * EPPlusHelper's private GetExportColumnInfo, reached through reflection. Ignored columns are
 * removed first; then a styled header row is written, followed by one worksheet row per
 * dictionary. While rows are written, dates are formatted, dictionary codes are translated to
 * display text, long values are stored as text, and image paths become embedded pictures or
 * hyperlinks. A running byte total caps the embedded images for the whole sheet.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TorveLix.Core;
using TorveLix.Core.Extensions;
using TorveLix.Core.Utilities;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.Generic
{

    /// <summary>
    /// 泛型表导出 Excel（EPPlus）
    /// 依赖 EPPlusHelper 的私有静态方法，通过 MethodInfo.Invoke 调用
    /// </summary>
    internal static class GenericExcelExportHelper
    {
        /// <summary>
        /// Returns null when the reflected method cannot be found, and an empty array when there
        /// are no column options or every column is ignored; otherwise it returns the saved .xlsx
        /// content.
        /// </summary>
        public static byte[] BuildExportBytes(string tableName, List<Dictionary<string, object>> rows, string[] exportColumns, List<string> ignoreColumns)
        {
            // 通过反射获取私有静态方法 GetExportColumnInfo
            var medhod = typeof(EPPlusHelper).GetMethod("GetExportColumnInfo", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (medhod == null)
                return null;

            // The arguments are passed by position (table name, false, true, requested export
            // columns), so they must match the private method's parameter order; any result that
            // is not a List<CellOptions> becomes null here.
            List<CellOptions> cellOptions = medhod.Invoke(null, new object[] { tableName, false, true, exportColumns }) as List<CellOptions>;
            if (cellOptions == null || cellOptions.Count == 0)
                return Array.Empty<byte>();

            // Header and data writing both index columns by this filtered list, so its order sets
            // the worksheet column order.
            List<string> exportCols = BuildExportColumns(cellOptions, ignoreColumns);
            if (exportCols.Count == 0)
                return Array.Empty<byte>();

            // 枚举/下拉字典列（带 KeyValues）
            var dicNoKeys = cellOptions
                .Where(x => !string.IsNullOrEmpty(x.DropNo) && x.KeyValues != null && x.KeyValues.Keys.Count > 0)
                .Select(x => (x.ColumnName, x.SearchType, x.EditType))
                .Distinct()
                .ToList();
            // 复选/树形下拉列（多值）
            var dicKeyToV = dicNoKeys
                .Where(x => x.SearchType == "checkbox" || x.SearchType == "selectList" || x.SearchType == "treeSelect"
                          || x.EditType == "checkbox" || x.EditType == "selectList" || x.EditType == "treeSelect")
                .Select(x => x.ColumnName)
                .ToArray();

            // Both lists built above are computed once per export and reused for every cell, so
            // per-cell work only needs to look up the column name.
            using (var package = new ExcelPackage())
            {
                var sheet = package.Workbook.Worksheets.Add("sheet1");

                // 表头
                WriteHeaderRow(sheet, cellOptions, exportCols);

                // 数据行
                WriteDataRows(sheet, rows, exportCols, cellOptions, dicNoKeys, dicKeyToV);

                // 自动列宽（仅 Windows）
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && sheet.Dimension != null)
                {
                    // Auto-fit runs only on Windows and only when the sheet has content, and it
                    // can override the widths set in the header pass.
                    sheet.Cells[sheet.Dimension.Address].AutoFitColumns();
                }

                using (var stream = new MemoryStream())
                {
                    package.SaveAs(stream);
                    // ToArray copies the saved package out before the stream and package are
                    // disposed.
                    return stream.ToArray();
                }
            }
        }

        // ------------------------------------------------------------------ 列筛选

        private static List<string> BuildExportColumns(List<CellOptions> cellOptions, List<string> ignoreColumns)
        {
            // Columns keep the order returned by the column options.
            var cols = cellOptions.Select(c => c.ColumnName).ToList();

            if (ignoreColumns != null && ignoreColumns.Count > 0)
            {
                // Matching is case-insensitive because both sides are lower-cased; for example,
                // ignoring "CreateDate" also drops "createdate".
                var ignoreSet = new HashSet<string>(ignoreColumns.Select(x => x.ToLower()));
                cols = cols.Where(c => !ignoreSet.Contains(c.ToLower())).ToList();
            }

            return cols;
        }

        // ------------------------------------------------------------------ 表头

        private static void WriteHeaderRow(ExcelWorksheet sheet, List<CellOptions> cellOptions, List<string> exportCols)
        {
            // Worksheet cells are 1-based, so list index 0 goes to column 1.
            for (int colIndex = 0; colIndex < exportCols.Count; colIndex++)
            {
                var colName = exportCols[colIndex];

                using (var cell = sheet.Cells[1, colIndex + 1])
                {
                    cell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    cell.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Gray);
                    cell.Style.Font.Color.SetColor(System.Drawing.Color.White);
                }

                // Because exportCols comes from cellOptions, a match is normally found; the
                // fallback uses width 15 and translates the raw column name.
                var options = cellOptions.FirstOrDefault(x => x.ColumnName == colName);
                if (options == null)
                {
                    sheet.Column(colIndex + 1).Width = 15;
                    sheet.Cells[1, colIndex + 1].Value = LanguageContainer.Translator(colName);
                    continue;
                }
                // The stored width is divided by 6 to get Excel width units; for example,
                // ColumnWidth 90 gives a width of 15.
                sheet.Column(colIndex + 1).Width = options.ColumnWidth / 6d;
                sheet.Cells[1, colIndex + 1].Value = LanguageContainer.Translator(options.ColumnCNName);
            }
        }

        // ------------------------------------------------------------------ 数据行

        private static void WriteDataRows(
            ExcelWorksheet sheet,
            List<Dictionary<string, object>> rows,
            List<string> exportCols,
            List<CellOptions> cellOptions,
            List<(string ColumnName, string SearchType, string EditType)> dicNoKeys,
            string[] dicKeyToV)
        {
            // With no rows, only the header row ends up in the sheet.
            if (rows == null || rows.Count == 0) return;

            // This running total is shared by every image cell in the sheet, so the 10 MB cap
            // applies to the whole export and not to each picture.
            long dataByte = 0; // 用于记录图片写入字节数

            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];

                for (int colIndex = 0; colIndex < exportCols.Count; colIndex++)
                {
                     // A column missing from a row dictionary leaves value null, which is then
                     // written as an empty cell.
                     var colName = exportCols[colIndex];

                    // 取值
                    row.TryGetValue(colName, out var value);

                    // 日期格式化
                    var viewType = cellOptions.Where(x=>x.ColumnName== colName).Select(x=>x.ViewType).FirstOrDefault();

                    // Date formatting runs before dictionary translation, so DateTime keys are
                    // matched against their formatted string.
                    value = FormatDate(value, viewType);

                    // 字典翻译
                    if (value != null && dicNoKeys.Any(x => x.ColumnName == colName))
                        value = TranslateDictionary(cellOptions, dicKeyToV, colName, value);

                    // 图片
                    if (viewType==1 && value != null)
                    {
                        // Image cells write their own content through HandleImageCell, which
                        // returns the updated embedded byte total.
                        dataByte = HandleImageCell(sheet, rowIndex, colIndex, value, dataByte, 10 * 1024 * 1024);
                    }
                    else
                    {

                        // Long 类型写文本，避免科学计数法
                        if (value is long || value is long?)
                        {
                            // The "@" format marks the cell as text, and the value is converted to
                            // a string so large IDs keep every digit.
                            sheet.Cells[rowIndex + 2, colIndex + 1].Style.Numberformat.Format = "@";

                                    value = value?.ToString();
                        }
                        // Data starts at worksheet row 2 because row 1 holds the header.
                        sheet.Cells[rowIndex + 2, colIndex + 1].Value = value;
                    }
                }
            }
        }

        // ------------------------------------------------------------------ 辅助方法

        /// <summary>
        /// viewType: 4/5/6 → 按年月格式，其余按年月日时分秒
        /// </summary>
        private static object FormatDate(object value, int? viewType)
        {
            // Only DateTime values are changed; other types pass through for every view type.
            if (value == null) return null;

            // View type 5 gives "2024-03"-style text, 6 gives the year as an int, and 4 falls to
            // the default branch and gives a full yyyy-MM-dd date.
            if (viewType==6|| viewType == 5 || viewType == 4)
            {
                if (value is DateTime dt)
                {
                    return viewType switch
                    {
                        5 => dt.ToString("yyyy-MM"),
                        6 => dt.Year,
                        _ => dt.ToString("yyyy-MM-dd")
                    };
                }
                return value;
            }


            if (value is DateTime dt2)
            {
                // Any other view type, including null, formats a DateTime with its time part.
                return dt2.ToString("yyyy-MM-dd HH:mm:sss");
            }

            return value;
        }

        /// <summary>
        /// 枚举列翻译：单值查 KeyValues，复选值逗号拆分后逐一翻译拼接
        /// </summary>
        private static object TranslateDictionary(List<CellOptions> cellOptions, string[] dicKeyToV, string colName, object value)
        {
            if (value == null) return null;

            // Columns whose search or edit type is checkbox, selectList or treeSelect hold
            // comma-separated codes, so each code is translated on its own.
            if (dicKeyToV.Contains(colName))
                return string.Join(",", GetMultiDictValues(cellOptions, colName, value.ToString()));

            // Only the first option entry for the column is used; codes without a mapping are
            // returned unchanged.
            var keyValues = cellOptions.Where(x => x.ColumnName == colName)
                                       .Select(x => x.KeyValues)
                                       .FirstOrDefault();
            if (keyValues == null) return value;

            return keyValues.TryGetValue(value.ToString(), out var translated)
                ? translated
                : value;
        }

        private static IEnumerable<string> GetMultiDictValues(List<CellOptions> cellOptions, string colName, string raw)
        {
            var keyValues = cellOptions.Where(x => x.ColumnName == colName)
                                       .Select(x => x.KeyValues)
                                       .FirstOrDefault();

            // For example, "1,3" with map {1→A} becomes "A,3" after joining; the split does not
            // trim spaces, so " 3" is matched as written.
            foreach (var k in raw.Split(','))
                yield return keyValues?.TryGetValue(k, out var v) == true ? v : k;
        }

        /// <summary>
        /// 处理图片列：可内嵌 ≤10MB，超出则写 HYPERLINK
        /// 返回累加后的 DataByte
        /// </summary>
        private static long HandleImageCell(ExcelWorksheet sheet, int rowIndex, int colIndex, object value, long embeddedBytes, long imageLimitBytes)
        {
            // An empty or whitespace path leaves the cell unwritten and the byte total unchanged.
            var filePath = value.ToString();
            if (string.IsNullOrWhiteSpace(filePath)) return embeddedBytes;

            // 本地文件
            if (!filePath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // Paths that do not start with "http" are treated as relative to the server root
                // returned by MapPath.
                filePath = StringExtension.ReplacePath(ServerExtension.MapPath("", true) + "\\" + filePath);

                // When the file is missing, the original path text is written so the cell is not
                // left blank.
                if (!System.IO.File.Exists(filePath))
                {
                    sheet.Cells[rowIndex + 2, colIndex + 1].Value = value;
                    return embeddedBytes;
                }

                var fileInfo = new FileInfo(filePath);
                long fileSize = fileInfo.Length;

                // Embedding is allowed only if the total stays within the limit; for example, with
                // 9 MB already embedded, a 2 MB file goes to the hyperlink branch.
                if (embeddedBytes + fileSize <= imageLimitBytes)
                {
                    // The GUID suffix keeps drawing names unique even when the same cell position
                    // repeats across calls.
                    var picId = $"img_{rowIndex}_{colIndex}_{Guid.NewGuid():N}";
                    var picture = sheet.Drawings.AddPicture(picId,fileInfo);

                    // SetPosition uses zero-based rows and columns, so rowIndex + 1 is worksheet
                    // row rowIndex + 2, the same row as the data cell.
                    picture.SetPosition(rowIndex + 1, 1, colIndex, 1);      // row, yOffset, col, xOffset（像素）
                    picture.SetSize(80, 80);


                    // The row and column are only enlarged, never shrunk, so the 80-pixel picture
                    // stays visible.
                    if (sheet.Row(rowIndex + 2).Height < 60)
                    {
                        sheet.Row(rowIndex + 2).Height = 60;
                    }

                    if (sheet.Column(colIndex + 1).Width < 15)
                    {
                        sheet.Column(colIndex + 1).Width = 15;
                    }
                    // The cell value is cleared so the path text does not appear under the
                    // picture.
                    sheet.Cells[rowIndex + 2, colIndex + 1].Value = null;
                    return embeddedBytes + fileSize;
                }
                else
                {
                    // 超 10MB 限制 → 写超链接
                    var fileUri = new Uri(fileInfo.FullName);
                    // Oversized local files become a file URI link showing only the file name, and
                    // the byte total is not increased.
                    sheet.Cells[rowIndex + 2, colIndex + 1].Hyperlink = fileUri;
                    sheet.Cells[rowIndex + 2, colIndex + 1].Value = Path.GetFileName(filePath);
                    return embeddedBytes;
                }
            }

            // 远程 URL
            if (Uri.TryCreate(filePath, UriKind.Absolute, out var remoteUri))
            {
                // A remote URL is always linked and never downloaded; if it fails to parse as an
                // absolute URI, the cell is left unwritten.
                sheet.Cells[rowIndex + 2, colIndex + 1].Hyperlink = remoteUri;
                sheet.Cells[rowIndex + 2, colIndex + 1].Value = Path.GetFileName(filePath);
            }

            return embeddedBytes;
        }

    }
}
