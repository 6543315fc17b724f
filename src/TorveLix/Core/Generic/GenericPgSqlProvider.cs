#nullable enable

namespace TorveLix.Core.Generic;

/// <summary>
/// PostgreSQL 方言提供器：
/// - 引号：双引号
/// - IDENTITY：以 "RETURNING id" 方式返回插入的主键
/// </summary>
public class GenericPgSqlProvider : GenericDbProviderBase
{
    protected override string LeftQuote => "\"";
    protected override string RightQuote => "\"";

    /// <summary>
    /// 构建标识值查询SQL语句
    /// </summary>
    /// <param name="keyColumn">主键或标识列信息</param>
    /// <param name="batch">是否为批量操作</param>
    /// <returns>标识值查询SQL语句</returns>
    protected override string BuildIdentitySql(TorveLix.Core.UserManager.TableColumnField keyColumn, bool batch = false)
    {
        // This is appended after the INSERT, so the key comes back as the statement's result row.
        return " RETURNING " + LeftQuote + keyColumn.ColumnName + RightQuote;
    }
}
