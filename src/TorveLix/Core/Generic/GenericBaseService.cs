/*
 * Gives generic services the table metadata and database access for the table named in
 * GenericTableAsyncLocal.CurrentTableName. TableInfo, Columns, TableColumns, DbContext and
 * DapperContext are each resolved on first access and then kept in instance fields. The table name
 * must therefore be set before the first read, and the instance stays bound to that table
 * afterwards. The DBServer of TableInfo selects both the EF context type and the Dapper
 * connection. The query and transaction methods all go through the one cached Dapper instance.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using TorveLix.Core.Dapper;
using TorveLix.Core.DBManager;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.UserManager;
using TorveLix.Core.Utilities;
using TorveLix.Entity.AttributeManager;
using TorveLix.Entity.DomainModels;
using TorveLix.Entity.SystemModels;
using TorveLix.Core.ManageUser;

namespace TorveLix.Core.Generic
{
    public class GenericBaseService
    {
  
        public Utilities.WebResponseContent WebResponse { set; get; }
        public GenericBaseService()
        { 
            WebResponse = new Utilities.WebResponseContent();
        }
        /// <summary>
        /// 批量Update(Dapper、EF) DbParamsCount 参数公式 字段数*数据量小于等于DbParamsCount
        /// </summary>
        public int DbParamsCount
        {
            get
            {
                
                // MsSql gives 2000 and any other type gives 100000; under the rule above, 20
                // fields times 100 rows is 2000, which fits one MsSql batch, while 101 rows does
                // not.
                return DbRelativeCache.GetDbType(TableInfo.DBServer)== nameof(DBType.MsSql)? 2000 : 100000;
            }
        }

      
        private TableInfo _tableInfo { set; get; } = null; 
        public TableInfo TableInfo
        {
            get
            {
                // 检查局部缓存（单个请求强制优先）
                if (_tableInfo != null) return _tableInfo;

                // 层次1: 查询TableColumnContext.TableInfo属性（使用独立缓存）
                _tableInfo = TableColumnContext.TableInfo.Where(x => x.TableName == GenericTableAsyncLocal.CurrentTableName).FirstOrDefault();
                // 如果还是没有找到，抛出异常	
                if (_tableInfo == null)
                {
                    // Reached when CurrentTableName is unset or names no configured table; the
                    // exception comes out of whichever member first read TableInfo.
                    throw new Exception($" 未找到表【{GenericTableAsyncLocal.CurrentTableName}】 配置信息");
                }

                // 如果连接字符串为空,则设置默认为Admin库
                if (string.IsNullOrEmpty(_tableInfo.DBServer))
                {
                    // An empty DBServer is replaced by the SysDbContext type name, so
                    // DbParamsCount, DbContext and DapperContext all fall back to that database.
                    _tableInfo.DBServer = typeof(SysDbContext).Name;
                }
                return _tableInfo;
            }
        }

        public TableInfo GetDetailTableInfo(string tableName = null)
        {
            // With no DetailName on the current table, the result is null even when tableName is
            // given; otherwise a given tableName takes the place of DetailName.
            if (string.IsNullOrEmpty( TableInfo.DetailName))
            {
                return null;
            }

            if (string.IsNullOrEmpty(tableName))
            {
                return TableColumnContext.TableInfo.Where(x => x.TableName == TableInfo.DetailName).FirstOrDefault();
            }
            
            return TableColumnContext.TableInfo.Where(x => x.TableName == tableName).FirstOrDefault();
        }

        public TableInfo GetTableInfo(string tableName=null)
        {            
                                
            // There is no fallback to the current table: with the default null, only an entry
            // whose TableName is null would match.
            return TableColumnContext.TableInfo.Where(x => x.TableName == tableName).FirstOrDefault();
        }

        private BaseDbContext _dbContext { set; get; } = null;
        /// <summary>
        /// 当前表对应的EF DbContext上下文
        /// </summary>
        public BaseDbContext DbContext
        {
            get
            {
                if (_dbContext != null)
                {
                    return _dbContext; 
                }
                // The instance comes from the request's service provider, so it shares that
                // request's scope; if GetService returns null, nothing is cached and the next
                // access tries again.
                Type dbContextType = DbRelativeCache.GetDbContextType(TableInfo.DBServer);
                _dbContext = (BaseDbContext)Utilities.HttpContext.Current.RequestServices.GetService(dbContextType);  
                return _dbContext;    
            }
        }
       
        private List<TableColumnField> _columns { set; get; } = null; 
        /// <summary>
        /// 当前表字段所有配置
        /// </summary>
        public List<TableColumnField> Columns
        {
            get
            {
                if (_columns != null)
                {
                    return _columns;
                }


                // Filters by CurrentTableName directly rather than through TableInfo, so it
                // neither throws nor applies the DBServer default; an unknown table gives an empty
                // list, which is cached.
                _columns = TableColumnContext.Data.Where(x => x.TableName == GenericTableAsyncLocal.CurrentTableName).ToList();
                return _columns;
            }
        }

        private List<TableColumnField> _tableColumns { set; get; } = null;
        /// <summary>
        /// 当前表可以为空的字段TableColumnConfig
        /// </summary>
        public List<TableColumnField> TableColumns
        {
            get
            {
                if (_tableColumns != null)
                {
                    return _tableColumns;
                }
                // Built from the cached Columns, keeping only entries whose ReferenceField is 0.
                _tableColumns = Columns.Where(x => x.ReferenceField == 0).ToList();
                return _tableColumns;
            }
        }
      

        /// <summary>
        /// 根据当前表名获取表格配置
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public List<TableColumnField> GetTableColumns(string table)
        {
            // Not cached: each call scans TableColumnContext.Data again and returns a new list.
            return TableColumnContext.Data.Where(x => x.TableName == table).ToList();
        }
      
        private ISqlDapper _dapper { get; set; } = null;
        public ISqlDapper DapperContext
        {
            get
            {
                if (_dapper == null)
                {
                    // Created once per instance, so BeginTrans, Commit, Rollback and the query
                    // methods all act on the same Dapper object.
                    _dapper = DBServerProvider.GetSqlDapperWidthDbService(TableInfo.DBServer);
                }
                return _dapper;
            }
        }
       
        public async Task<List<object>> QueryListAsync(string sql, DynamicParameters parameters)
        {
          return await DapperContext.QueryDynamicListAsync(sql, parameters);
        }
        
        public async Task<object> ExecuteScalarAsync(string sql, DynamicParameters parameters)
        {
          return await DapperContext.ExecuteScalarAsync(sql, parameters);
        }
        
        public async Task<int> ExcuteNonQueryAsync(string sql, object parameters)
        {
            return await DapperContext.ExcuteNonQueryAsync(sql, parameters);
        }
        
        /// <summary>
        /// Commit or Rollback must later be called on this same service instance, because each
        /// instance holds its own Dapper object.
        /// </summary>
        public void BeginTrans()
        {
            DapperContext.BeginTrans();

        }

        /// <summary>
        /// 提交事务
        /// </summary>
        /// <returns></returns>
        public void Commit()
        {
            DapperContext.Commit();
        }
        /// <summary>
        /// 回滚事务
        /// </summary>
        public void Rollback()
        {
            DapperContext.Rollback();

        }
    }
}
