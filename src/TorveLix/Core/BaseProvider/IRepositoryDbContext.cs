/*
 * Declares access to a BaseDbContext and a two-value deletion status, 0 normal and 1 deleted.
 */
using TorveLix.Core.EFDbContext;

namespace TorveLix.Core.BaseProvider
{
    /// <summary>
    ///  单例dbcontext注入
    /// </summary>
    public interface IRepositoryDbContext
    {
        BaseDbContext DbContext { get; }
    }


    public enum DelStatus
    {

        正常 = 0,

        已删除 = 1,
    }
}
