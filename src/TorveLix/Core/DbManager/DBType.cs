/*
 * Holds the MsSql type string and reads the system database's configured type.
 */
using TorveLix.Core.Configuration;
using TorveLix.Core.EFDbContext;

namespace TorveLix.Core.DBManager
{
    public class DBType
    {
        public const string MsSql = "MsSql";

        /// <summary>系统库（SysDbContext）的数据库类型</summary>
        public static string Name => AppSetting.GetDbType(nameof(SysDbContext));
    }
}
