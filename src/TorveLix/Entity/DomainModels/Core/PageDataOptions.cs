/*
 * Carries table query parameters and turns simple search items into LINQ Where calls.
 * GetSearchParameters first settles the item list, preferring Filter over Wheres.
 * ConvertQueryFilter then builds one expression per item and chains the calls, so all conditions
 * are combined with AND. Sorting, paging and export settings are only carried here.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;

namespace TorveLix.Entity.DomainModels
{
    /// <summary>表格查询参数</summary>
    public class PageDataOptions
    {
        public string TableName { get; set; }
        public int Page { get; set; }
        public int Rows { get; set; }
        public string Sort { get; set; }
        public string Order { get; set; }
        /// <summary>查询条件：List&lt;SearchParameters&gt; 的 json</summary>
        public string Wheres { get; set; }
        public List<SearchParameters> Filter { get; set; }
        public bool Export { get; set; }
        public object Value { get; set; }
        public string DetailTable { get; set; }
        public string[] Columns { get; set; }

        /// <summary>Filter，为空时由 Wheres 解析并存入 Filter</summary>
        public List<SearchParameters> GetSearchParameters()
        {
            // Wheres is parsed only while Filter is null, and the result is stored so later calls
            // reuse it.
            if (Filter == null && !string.IsNullOrEmpty(Wheres))
                Filter = JsonConvert.DeserializeObject<List<SearchParameters>>(Wheres);
            // Missing input, or a parse that yields null, leaves an empty list rather than null.
            return Filter ??= new List<SearchParameters>();
        }

        /// <summary>Filter 的每一项转为 Where(x => x.Name 操作符 Value)</summary>
        public IQueryable<T> ConvertQueryFilter<T>(IQueryable<T> queryable)
        {
            // Items with empty values are skipped, so blank search fields add no condition.
            foreach (var item in GetSearchParameters().Where(x => !string.IsNullOrEmpty(x.Value)))
            {
                // Property names match case-insensitively, and items naming no public instance
                // property are ignored.
                PropertyInfo property = typeof(T).GetProperty(item.Name, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                if (property == null) continue;
                // Nullable types are unwrapped for conversion, so "5" for an int? property is
                // converted as an int.
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                ParameterExpression x = Expression.Parameter(typeof(T), "x");
                Expression member = Expression.Property(x, property), body;
                object value;
                // A value that won't convert, such as "abc" for an int, makes the whole query
                // match nothing instead of throwing.
                try { value = TypeDescriptor.GetConverter(type).ConvertFromInvariantString(item.Value); }
                catch (Exception) { queryable = queryable.Where(Expression.Lambda<Func<T, bool>>(Expression.Constant(false), x)); continue; }
                // a captured value, so EF sends it as a parameter
                Expression constant = Expression.Convert(((Expression<Func<object>>)(() => value)).Body, property.PropertyType);
                // The constant is converted back to the property type so that int values compare
                // with int? members.
                string display = item.DisplayType?.ToLower();
                // String properties use Contains unless the type is equal, = or !=, so "like" or
                // ">" with "ab" matches "cab". Other types map the comparison names, and any
                // unknown or missing name falls back to equality.
                if (type == typeof(string) && display is not ("equal" or "=" or "!="))
                    body = Expression.Call(member, typeof(string).GetMethod("Contains", new[] { typeof(string) }), constant);
                else
                    body = display switch
                    {
                        "thanorequal" or ">=" => Expression.GreaterThanOrEqual(member, constant),
                        "lessorequal" or "<=" => Expression.LessThanOrEqual(member, constant),
                        ">" => Expression.GreaterThan(member, constant),
                        "<" => Expression.LessThan(member, constant),
                        "!=" => Expression.NotEqual(member, constant),
                        _ => Expression.Equal(member, constant)
                    };
                queryable = queryable.Where(Expression.Lambda<Func<T, bool>>(body, x));
            }
            return queryable;
        }
    }

    public class SearchParameters
    {
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>=、like、in、&gt;=、&lt;=、isnull ...</summary>
        public string DisplayType { get; set; }
        public bool Or { get; set; }
        public string Group { get; set; }
        public string Fields { get; set; }
    }

    public class PageGridData<T>
    {
        public List<T> rows { get; set; }
        public int total { get; set; }
        /// <summary>扩展字段值：主键 → { 字段 → 值 }</summary>
        public Dictionary<string, Dictionary<string, object>> extendFieldJson { get; set; }
    }
}
