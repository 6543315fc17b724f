using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace TorveLix.Core.Dapper
{
    public class SqlDapper : ISqlDapper
    {
        private readonly DbConnection _connection;
        private DbTransaction _transaction;

        public SqlDapper(string connectionString, string dbType)
        {
            _connection = dbType switch
            {
                "MySql" => new MySqlConnection(connectionString),
                "PgSql" => new NpgsqlConnection(connectionString),
                "MsSql" => new SqlConnection(connectionString),
                _ => throw new NotSupportedException($"数据库类型[{dbType}]不支持")
            };
        }

        public async Task<List<dynamic>> QueryDynamicListAsync(string sql, object param) =>
            (await _connection.QueryAsync(sql, param, _transaction)).ToList();

        public Task<object> ExecuteScalarAsync(string sql, object param) => _connection.ExecuteScalarAsync(sql, param, _transaction);

        public Task<int> ExcuteNonQueryAsync(string sql, object param) => _connection.ExecuteAsync(sql, param, _transaction);

        public T QueryFirst<T>(string sql, object param) => _connection.QueryFirstOrDefault<T>(sql, param, _transaction);

        public List<T> QueryList<T>(string sql, object param = null) => _connection.Query<T>(sql, param, _transaction).ToList();

        public object ExecuteScalar(string sql, object param = null) => _connection.ExecuteScalar(sql, param, _transaction);

        public dynamic QueryDynamicFirst(string sql, object param = null) => _connection.QueryFirstOrDefault(sql, param, _transaction);

        public int ExcuteNonQuery(string sql, object param = null) => _connection.Execute(sql, param, _transaction);

        public void BeginTrans()
        {
            if (_transaction != null) return;
            if (_connection.State != ConnectionState.Open) _connection.Open();
            _transaction = _connection.BeginTransaction();
        }

        public void Commit() => EndTrans(true);

        public void Rollback() => EndTrans(false);

        private void EndTrans(bool commit)
        {
            if (_transaction == null) return;
            if (commit) _transaction.Commit(); else _transaction.Rollback();
            _transaction.Dispose();
            _transaction = null;
            _connection.Close();
        }
    }
}
