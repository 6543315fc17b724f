#nullable enable

namespace TorveLix.Core.Generic;

/// <summary>
/// MySQL 方言提供器：
/// - 引号： `
/// - 标识：SELECT LAST_INSERT_ID()
/// </summary>
public class GenericMySqlProvider : GenericDbProviderBase
{
    protected override string LeftQuote => "`";
    protected override string RightQuote => "`";

    /// <summary>
    /// 构建标识值查询SQL语句
    /// </summary>
    /// <param name="keyColumn">主键或标识列信息</param>
    /// <param name="batch">是否为批量操作</param>
    /// <returns>标识值查询SQL语句</returns>
    protected override string BuildIdentitySql(TorveLix.Core.UserManager.TableColumnField keyColumn, bool batch = false)
    {
        // The leading semicolon makes this a second statement appended after the INSERT. It must
        // run on the same connection to return that insert's id.
        return """ ;SELECT LAST_INSERT_ID();""";
    }
}
