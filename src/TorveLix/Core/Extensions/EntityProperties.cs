/*
 * Reflection helpers that read table names, key and audit properties, detail collection types and
 * attribute values from entity types. Detail types are the element types of generic enumerable
 * properties: List<Order> gives Order, while List<string> or List<int> give nothing.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
using System.Reflection;

namespace TorveLix.Core.Extensions
{
    public static class EntityProperties
    {
        /// <summary>实体绑定的表名（[Table] 或类名）；只有一个账套，current 为 true/false 时相同</summary>
        public static string GetEntityTableName(this Type type, bool current = true) =>
            type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name;

        /// <summary>
        /// Returns the first public property marked [Key], or null when none is marked.
        /// </summary>
        public static PropertyInfo GetKeyProperty(this Type type) =>
            type.GetProperties().FirstOrDefault(x => x.IsDefined(typeof(KeyAttribute)));

        /// <summary>审核状态字段 AuditStatus，没有时 null</summary>
        public static PropertyInfo GetAuditFieldPropertyInfo(this Type type) => type.GetProperty("AuditStatus");

        /// <summary>明细表：实体上 List&lt;明细&gt; 的导航属性</summary>
        public static IEnumerable<Type> GetDetailTypes(this Type type) =>
            type.GetProperties().Where(x => x.PropertyType.IsGenericType && typeof(IEnumerable).IsAssignableFrom(x.PropertyType))
                .Select(x => x.PropertyType.GetGenericArguments()[0]).Where(x => x.IsClass && x != typeof(string));

        /// <summary>类上特性的某个属性值，没有该特性时 null</summary>
        public static string GetTypeCustomValue<TAttr>(this Type type, Expression<Func<TAttr, object>> expression) where TAttr : Attribute
        {
            // The selector is compiled on every call.
            TAttr attribute = type.GetCustomAttribute<TAttr>();
            // A null selector result also gives null.
            return attribute == null ? null : expression.Compile()(attribute)?.ToString();
        }
    }
}
