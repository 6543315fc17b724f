/*
 * Holds the code rules read from Sys_CodeRule, and the serial counters that CreateCode keys by
 * table, period and service.
 */
using System.Collections.Concurrent;
using TorveLix.Core.EFDbContext;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.Models
{
    /// <summary>编码规则（Sys_CodeRule），启动时装载；_counters 为各规则当前流水号</summary>
    public static class IdentityCode
    {
        public static List<Sys_CodeRule> CodeRules { get; private set; } = new List<Sys_CodeRule>();

        public static ConcurrentDictionary<string, int> _counters = new ConcurrentDictionary<string, int>();

        public static void Reload(SysDbContext db)
        {
            CodeRules = db.Set<Sys_CodeRule>().ToList();
            // Clearing drops every cached number, so each key is read again from its table.
            _counters.Clear();
        }
    }
}
