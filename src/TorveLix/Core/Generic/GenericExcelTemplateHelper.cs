/*
 * Builds an empty import template as xlsx bytes. The template has one header row, and each cell
 * holds a displayed, non-reference column's translated display name, or its ColumnName when no
 * display name is set. An empty array is returned when there is no column to write.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Linq;
using TorveLix.Core.Utilities;
using TorveLix.Core.UserManager;

namespace TorveLix.Core.Generic;

/// <summary>
/// 通用Excel模板辅助类，用于生成Excel导入模板文件
/// </summary>
static class GenericExcelTemplateHelper
{
    /// <summary>
    /// 生成Excel导入模板文件的字节流
    /// </summary>
    /// <param name="tableDisplayName">表显示名称</param>
    /// <param name="columns">表字段信息列表</param>
    /// <returns>Excel文件字节流</returns>
    public static byte[] BuildTemplateBytes(string tableDisplayName, List<TableColumnField> columns)
    {
        if (columns == null || columns.Count == 0)
        {
            return Array.Empty<byte>();
        }

        // Only columns with IsDisplay 1 and ReferenceField 0 become headers, so these filters
        // decide which columns the template offers.
        var validColumns = columns.Where(c => c.IsDisplay == 1 && c.ReferenceField == 0).ToList();
        if (validColumns.Count == 0)
        {
            return Array.Empty<byte>();
        }

        using (var package = new ExcelPackage())
        {
            var sheetTitle = !string.IsNullOrWhiteSpace(tableDisplayName)
                ? tableDisplayName
                : (validColumns.First().TableName ?? "sheet1");

            var worksheet = package.Workbook.Worksheets.Add(sheetTitle);

            int colIndex = 1;
            foreach (var col in validColumns)
            {
                worksheet.Cells[1, colIndex].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                // Columns whose IsNull is 0 get a red header fill, and every other column gets
                // white.
                worksheet.Cells[1, colIndex].Style.Fill.BackgroundColor.SetColor(col.IsNull == 0
                    ? System.Drawing.Color.Red
                    : System.Drawing.Color.White);

                var columnNameFallback = col.ColumnName;
                worksheet.Cells[1, colIndex].Value = string.IsNullOrWhiteSpace(col.ColumnCnName)
                    ? columnNameFallback
                    : LanguageContainer.Translator(col.ColumnCnName);

                colIndex++;
            }

            // Column auto-fit runs only on Windows, and only when the sheet has a used range.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                && worksheet.Dimension != null)
            {
                worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();
            }

            return package.GetAsByteArray();
        }
    }
}
