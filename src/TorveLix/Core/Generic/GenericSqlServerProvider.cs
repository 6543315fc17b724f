/*
 * Builds SQL Server paging and identity SQL. Bracket quotes are used, with ROW_NUMBER paging when
 * UseSqlserver2008 is set and OFFSET/FETCH otherwise.
 */
#nullable enable
using TorveLix.Core.Configuration;

namespace TorveLix.Core.Generic;

/// <summary>
/// SQL Server 方言提供器：兼容 2008 的分页写法，OUTPUT INSERTED 返回主键
/// </summary>
public class GenericSqlServerProvider : GenericDbProviderBase
{
    protected override string LeftQuote => "[";
    protected override string RightQuote => "]";

    /// <summary>
    /// 构建分页SQL语句（SQL Server分页查询，兼容2008版本）
    /// </summary>
    /// <param name="baseWithWhereSql">基础查询SQL语句</param>
    /// <param name="selectColumns">选择的列</param>
    /// <param name="orderBy">排序条件</param>
    /// <param name="page">页码</param>
    /// <param name="rows">每页行数</param>
    /// <returns>分页SQL语句</returns>
    protected override string BuildPageSql(string baseWithWhereSql, string selectColumns, string orderBy, int page, int rows)
    {
        // 兼容 SQL Server 2008 的分页（ROW_NUMBER）
        int skip = (page - 1) * rows;
        // For page 3 with 20 rows, skip is 40 and end is 60. That selects RowNum 41 to 60, or
        // OFFSET 40 FETCH NEXT 20. orderBy must include the ORDER BY keyword, because it is placed
        // directly inside OVER().
        int end = page * rows;

        if (AppSetting.UseSqlserver2008)
        {
            return $"""
                    SELECT {selectColumns}
                    FROM (
                        SELECT ROW_NUMBER() OVER ({orderBy}) AS RowNum, {selectColumns}
                        FROM (
                            {baseWithWhereSql}
                        ) AS S
                    ) AS X
                    WHERE X.RowNum BETWEEN {skip + 1} AND {end}
                    ORDER BY X.RowNum
                    """;
        }
        else
        {
            // SQL Server 2012+ 支持 OFFSET/FETCH
            return $"""
                SELECT {selectColumns}
                FROM (
                    {baseWithWhereSql}
                ) AS S
                {orderBy}
                OFFSET {skip} ROWS FETCH NEXT {rows} ROWS ONLY
                """;
        }
    }

    protected override string BuildIdentitySql(TorveLix.Core.UserManager.TableColumnField keyColumn, bool batch = false)
    {
        if (batch)
        {
            return $" OUTPUT INSERTED.{LeftQuote}{keyColumn.ColumnName}{RightQuote}";
        }
        // Batch inserts get an OUTPUT INSERTED clause for the key column instead. A single insert
        // appends SCOPE_IDENTITY to read the new identity.
        return ";SELECT SCOPE_IDENTITY();";
    }
}
