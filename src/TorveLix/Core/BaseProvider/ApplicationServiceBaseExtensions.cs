/*
 * Decides whether an entity's table gets change logging by matching its class name, trimmed and
 * case-insensitively, against the comma-separated ActionLogTables setting. A missing setting
 * matches no table.
 */
using TorveLix.Core.Configuration;

namespace TorveLix.Core.BaseProvider
{
    public static class ApplicationServiceBaseExtensions
    {
        /// <summary>表是否记录变更日志：appsettings 的 ActionLogTables（逗号分隔的表名）</summary>
        public static bool IsTableActionLog(Type entityType)
            => (AppSetting.Configuration["ActionLogTables"] ?? "").Split(',', StringSplitOptions.TrimEntries).Contains(entityType.Name, StringComparer.OrdinalIgnoreCase);
    }
}
