/*
 * Contract for SQL access that returns dynamic rows, typed lists, scalars and affected-row counts,
 * with explicit transaction control.
 */
namespace TorveLix.Core.Dapper
{
    /// <summary>Dapper 数据访问：一个实例一个连接，BeginTrans 后的调用都在同一事务中，直到 Commit/Rollback</summary>
    public interface ISqlDapper
    {
        Task<List<dynamic>> QueryDynamicListAsync(string sql, object param);
        Task<object> ExecuteScalarAsync(string sql, object param);
        /// <summary>
        /// Returns the number of affected rows.
        /// </summary>
        Task<int> ExcuteNonQueryAsync(string sql, object param);
        /// <summary>没有数据时返回 default</summary>
        T QueryFirst<T>(string sql, object param);
        List<T> QueryList<T>(string sql, object param = null);
        object ExecuteScalar(string sql, object param = null);
        dynamic QueryDynamicFirst(string sql, object param = null);
        int ExcuteNonQuery(string sql, object param = null);
        void BeginTrans();
        void Commit();
        void Rollback();
    }
}
