/*
 * Picks the DbContext for an entity type from the DBServer name in its Entity attribute and
 * resolves that context from the current request's services.
 */
using Microsoft.Extensions.DependencyInjection;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions;
using TorveLix.Entity.AttributeManager;

namespace TorveLix.Core.DBManager
{
    public static class DbManger
    {
        /// <summary>
        /// 实体所在库的当前请求上下文：[Entity(DBServer)] 为空或 SysDbContext 时即 DBServerProvider.DbContext，
        /// 否则按名称在 Core 或实体所在程序集中找 DbContext 类型，从请求的服务中取得。
        /// </summary>
        public static BaseDbContext GetDbContext<T>() where T : class
        {
            // Null when the attribute is missing, which selects the system context.
            string dbServer = typeof(T).GetTypeCustomValue<EntityAttribute>(x => x.DBServer);
            if (string.IsNullOrEmpty(dbServer) || dbServer == nameof(SysDbContext))
                return DBServerProvider.DbContext;
            // Searches the context assembly first, then the entity's own; First throws if neither
            // has a matching BaseDbContext type.
            Type type = DbRelativeCache.GetDbContextType(dbServer)
                ?? typeof(T).Assembly.GetTypes().First(x => x.Name == dbServer && typeof(BaseDbContext).IsAssignableFrom(x));
            // GetRequiredService throws if that context type is not registered.
            return (BaseDbContext)Utilities.HttpContext.Current.RequestServices.GetRequiredService(type);
        }
    }
}
