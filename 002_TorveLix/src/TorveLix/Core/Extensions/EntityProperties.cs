using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;

namespace TorveLix.Core.Extensions
{
    public static class EntityProperties
    {
        /// <summary>实体的 [Key] 属性，没有时为 null</summary>
        public static PropertyInfo GetKeyProperty(this Type entity) =>
            entity.GetProperties().FirstOrDefault(x => x.IsDefined(typeof(KeyAttribute)));

        public static IQueryable<T> WhereIF<T>(this IQueryable<T> queryable, bool condition, Expression<Func<T, bool>> predicate) =>
            condition ? queryable.Where(predicate) : queryable;
    }
}
