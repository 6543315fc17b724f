/*
 * Implements ISqlDapper over one provider connection chosen by the dbType string. The connection
 * opens lazily and every call on the instance shares it. Each query passes the current
 * transaction, which is null outside BeginTrans. An instance created during a request is
 * registered for disposal when the response ends.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace TorveLix.Core.Dapper
{
    /// <summary>一个实例一个连接：首次使用时打开并一直保持（USE、SET 等会话设置跨调用有效），请求结束时释放</summary>
    public class SqlDapper : ISqlDapper, IDisposable
    {
        private readonly DbConnection _connection;
        private DbTransaction _transaction;

        public SqlDapper(string connectionString, string dbType)
        {
            // Only MySql, PgSql and MsSql are accepted; any other value, including null, throws.
            _connection = dbType switch
            {
                "MySql" => new MySqlConnection(connectionString),
                "PgSql" => new NpgsqlConnection(connectionString),
                "MsSql" => new SqlConnection(connectionString),
                _ => throw new NotSupportedException($"数据库类型[{dbType}]不支持")
            };
            // With no current request nothing is registered, and disposal is left to the caller.
            Utilities.HttpContext.Current?.Response.RegisterForDispose(this);
        }

        private DbConnection Connection
        {
            get
            {
                // Opens on first use and again whenever the state is not Open.
                if (_connection.State != ConnectionState.Open) _connection.Open();
                return _connection;
            }
        }

        public void Dispose() => _connection.Dispose();

        public async Task<List<dynamic>> QueryDynamicListAsync(string sql, object param) =>
            (await Connection.QueryAsync(sql, param, _transaction)).ToList();

        public Task<object> ExecuteScalarAsync(string sql, object param) => Connection.ExecuteScalarAsync(sql, param, _transaction);

        public Task<int> ExcuteNonQueryAsync(string sql, object param) => Connection.ExecuteAsync(sql, param, _transaction);

        public T QueryFirst<T>(string sql, object param) => Connection.QueryFirstOrDefault<T>(sql, param, _transaction);

        public List<T> QueryList<T>(string sql, object param = null) => Connection.Query<T>(sql, param, _transaction).ToList();

        public object ExecuteScalar(string sql, object param = null) => Connection.ExecuteScalar(sql, param, _transaction);

        public dynamic QueryDynamicFirst(string sql, object param = null) => Connection.QueryFirstOrDefault(sql, param, _transaction);

        public int ExcuteNonQuery(string sql, object param = null) => Connection.Execute(sql, param, _transaction);

        public void BeginTrans()
        {
            // A second BeginTrans is ignored, so nested callers join the outer transaction.
            if (_transaction != null) return;
            _transaction = Connection.BeginTransaction();
        }

        public void Commit() => EndTrans(true);

        public void Rollback() => EndTrans(false);

        private void EndTrans(bool commit)
        {
            // Commit or Rollback with no open transaction does nothing.
            if (_transaction == null) return;
            if (commit) _transaction.Commit(); else _transaction.Rollback();
            _transaction.Dispose();
            // Clearing the field lets later calls run without a transaction and lets BeginTrans
            // start a new one.
            _transaction = null;
        }
    }
}
