/*
 * Inserts a row on Oracle and reads back its key. The statement gets a RETURNING ... INTO :newId
 * clause, and the value comes back through a Dapper output parameter of the same name. Batch
 * inserts get no clause.
 */
#nullable enable
using Dapper;
using System.Data;
using System.Threading.Tasks;

namespace TorveLix.Core.Generic;

/// <summary>
/// Oracle 方言提供器：
/// - 引号： "
/// - RETURNING ... INTO 输出参数返回主键（批量操作不返回）
/// </summary>
public class GenericOracleProvider : GenericDbProviderBase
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
        if (batch) return null;
        return $"RETURNING {LeftQuote}{keyColumn.ColumnName}{RightQuote} INTO :newId";
    }

    protected override async Task<dynamic> ExecuteInsertWithIdentityAsync(
        string insertSql,
        string identitySql,
        DynamicParameters parameters,
        TorveLix.Core.UserManager.TableColumnField keyColumn)
    {
        // Oracle 用输出参数获取主键
        parameters.Add("newId", direction: ParameterDirection.Output, dbType: DbType.Int64, size: 8);
        // The output parameter must be registered as newId before execution so that the :newId
        // placeholder binds and its Int64 value can be read back afterwards.
        await ExcuteNonQueryAsync(insertSql + " " + identitySql, parameters);
        return parameters.Get<dynamic>("newId");
    }
}
