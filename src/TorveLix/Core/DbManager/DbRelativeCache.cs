/*
 * Looks up, by DbContext name, the configured database type and the BaseDbContext subclass in this
 * assembly.
 */
using TorveLix.Core.Configuration;
using TorveLix.Core.EFDbContext;

namespace TorveLix.Core.DBManager
{
    /// <summary>DbContext 名称对应的数据库类型与 DbContext 类型</summary>
    public static class DbRelativeCache
    {
        /// <summary>"MySql"、"PgSql"、"MsSql"，未配置时 null</summary>
        public static string GetDbType(string dbServer) => string.IsNullOrEmpty(dbServer) ? null : AppSetting.GetDbType(dbServer);

        /// <summary>
        /// Scans the assembly's types on every call and returns null when no class of that name
        /// derives from BaseDbContext.
        /// </summary>
        public static Type GetDbContextType(string dbServer) =>
            typeof(BaseDbContext).Assembly.GetTypes().FirstOrDefault(x => x.Name == dbServer && typeof(BaseDbContext).IsAssignableFrom(x));
    }
}
