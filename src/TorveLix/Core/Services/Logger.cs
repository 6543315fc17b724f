/*
 * Writes log messages to Sys_Log synchronously. Each call builds its own SysDbContext and does not
 * depend on a request scope, and any failure is swallowed, so a lost log entry never reaches the
 * caller.
 */
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Enums;
using TorveLix.Core.ManageUser;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.Services
{
    /// <summary>写入 Sys_Log；写日志失败不影响调用方</summary>
    public static class Logger
    {
        public static void Info(string message) => Add(LoggerType.Info, message);

        /// <summary>
        /// Unlike Info and Error, the caller chooses the logger type.
        /// </summary>
        public static void OK(LoggerType loggerType, string message) => Add(loggerType, message);

        public static void Error(string message) => Add(LoggerType.Error, message);

        /// <summary>
        /// The row is written before the completed task is returned; e.g. ("Import", "3 rows")
        /// stores "Import:3 rows".
        /// </summary>
        public static Task AddAsync(string message, string detail = null)
        {
            Add(LoggerType.Info, detail == null ? message : message + ":" + detail);
            return Task.CompletedTask;
        }

        private static void Add(LoggerType loggerType, string message)
        {
            try
            {
                UserInfo user = null;
                // The user lookup has its own catch, so a failed lookup still writes the entry
                // with User_Id 0.
                try { user = UserContext.Current?.UserInfo; } catch { }
                using var db = new SysDbContext();
                db.Add(new Sys_Log { LogType = loggerType.ToString(), Message = message, User_Id = user?.User_Id ?? 0, UserName = user?.UserName, CreateDate = DateTime.Now });
                db.SaveChanges();
            }
            catch
            {
            }
        }
    }
}
