/*
 * Resolves the system context from the current request's services, so a request must be active,
 * and maps every entity to that context. Dapper instances take their connection string and type
 * from DbContexts:{name}, and an unconfigured type makes SqlDapper throw.
 */
using Microsoft.Extensions.DependencyInjection;
using TorveLix.Core.Configuration;
using TorveLix.Core.Dapper;
using TorveLix.Core.EFDbContext;

namespace TorveLix.Core.DBManager
{
    public static class DBServerProvider
    {
        /// <summary>当前请求的系统库上下文</summary>
        public static SysDbContext DbContext => Utilities.HttpContext.Current.RequestServices.GetRequiredService<SysDbContext>();

        /// <summary>实体所在库的上下文（只有系统库），同一请求内为同一实例</summary>
        public static BaseDbContext GetEFDbContext<T>() => DbContext;

        /// <summary>按 DbContext 名称（appsettings 的 DbContexts:{名称}）取得 Dapper 访问</summary>
        public static ISqlDapper GetSqlDapperWidthDbService(string dbService) =>
            new SqlDapper(AppSetting.GetConnectionString(dbService), DbRelativeCache.GetDbType(dbService));
    }
}
