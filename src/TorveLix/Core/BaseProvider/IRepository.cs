/*
 * Marker interface binding a repository to a BaseEntity type, with no members.
 */
using TorveLix.Entity.SystemModels;

namespace TorveLix.Core.BaseProvider
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
    }
}
