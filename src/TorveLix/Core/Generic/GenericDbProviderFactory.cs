/*
 * Picks the SQL dialect provider for a table. The table's database server name is looked up in the
 * cached table metadata and mapped to a database type, and a MySQL, PostgreSQL or SQL Server
 * provider is created to match. Each call builds a new instance.
 */
using System;
using System.Linq;
using TorveLix.Core.Configuration;
using TorveLix.Core.Const;
using TorveLix.Core.DBManager;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions.AutofacManager;
using TorveLix.Core.UserManager;

namespace TorveLix.Core.Generic
{
    public class GenericDbProviderFactory : IGenericDbProviderFactory, IDependency
    {
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Each read builds a new provider for the current async context's table; nothing is
        /// cached.
        /// </summary>
        public  IGenericDbProvider Provider { get { return GetProvider(); } }

        public GenericDbProviderFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IGenericDbProvider GetProvider(string table = null)
        {
            if (table is null)
            {
                // With no explicit table, the name set for the current async flow is used.
                table = GenericTableAsyncLocal.CurrentTableName;
            }
            // A table missing from TableInfo uses the SysDbContext server, and a server with no
            // cached type falls back to DBType.Name.
            var dbType = DbRelativeCache.GetDbType(TableColumnContext.TableInfo.Where(x => x.TableName == table).Select(s => s.DBServer).FirstOrDefault() ?? typeof(SysDbContext).Name) ?? DBType.Name;
            IGenericDbProvider genericDbProvider = null;
            switch (dbType)
            {
                case "MySql":
                    genericDbProvider = new GenericMySqlProvider();
                    break;
                case "PgSql":
                    genericDbProvider = new GenericPgSqlProvider();
                    break;
                case "MsSql":
                    genericDbProvider = new GenericSqlServerProvider();
                    break;
                default:
                    // Any other database type throws rather than returning null.
                    throw new Exception("数据库暂未支持");
            }
            return genericDbProvider;
        }
    }
}
