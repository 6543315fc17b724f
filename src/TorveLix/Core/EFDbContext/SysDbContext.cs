/*
 * The system database context; its options come from DI or from DbContexts:SysDbContext.
 */
using Microsoft.EntityFrameworkCore;

namespace TorveLix.Core.EFDbContext
{
    /// <summary>系统库，连接取自 DbContexts:SysDbContext</summary>
    public class SysDbContext : BaseDbContext
    {
        public SysDbContext() { }

        public SysDbContext(DbContextOptions<SysDbContext> options) : base(options) { }
    }
}
