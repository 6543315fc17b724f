/*
 * Builds predicate expressions that query providers can translate: a single property comparison
 * from a name and a value, and And/Or merges of two predicates. Merging rewrites the right
 * predicate's parameter onto the left's. WhereIF applies a predicate only when its condition
 * holds.
 */
using System.Collections;
using System.Linq.Expressions;
using TorveLix.Core.Enums;

namespace TorveLix.Core.Extensions
{
    public static class LambdaExtensions
    {
        /// <summary>
        /// x => x.属性 与 value 比较；value 转为属性类型，In 时为值的集合，Like 为字符串包含。
        /// tryConvert 为 true 时值转换失败返回 x => false，否则抛出异常。
        /// </summary>
        public static Expression<Func<T, bool>> CreateExpression<T>(this string propertyName, object value, LinqExpressionType expressionType, bool tryConvert)
        {
            ParameterExpression parameter = Expression.Parameter(typeof(T), "x");
            // Throws ArgumentException when T has no property or field of that name.
            MemberExpression member = Expression.PropertyOrField(parameter, propertyName);
            // Conversions target the underlying type, so values for an int? property are converted
            // to int.
            Type type = Nullable.GetUnderlyingType(member.Type) ?? member.Type;
            // The constant is typed as the member itself, so a nullable member compares against a
            // nullable constant; e.g. "3" for an int? member becomes (int?)3, and null stays null.
            Expression Constant(object v) => Expression.Constant(v == null || v.GetType() == type ? v
                : type == typeof(Guid) ? Guid.Parse(v.ToString()) : type.IsEnum ? Enum.Parse(type, v.ToString()) : Convert.ChangeType(v, type), member.Type);
            Expression body;
            try
            {
                // In expects an enumerable and ORs one equality per item, so [1,2] gives x.P == 1
                // || x.P == 2, and an empty list makes Aggregate throw. Like calls string.Contains
                // on the member, so it applies only to string members.
                body = expressionType switch
                {
                    LinqExpressionType.NotEqual => Expression.NotEqual(member, Constant(value)),
                    LinqExpressionType.GreaterThan => Expression.GreaterThan(member, Constant(value)),
                    LinqExpressionType.ThanOrEqual => Expression.GreaterThanOrEqual(member, Constant(value)),
                    LinqExpressionType.LessThan => Expression.LessThan(member, Constant(value)),
                    LinqExpressionType.LessThanOrEqual => Expression.LessThanOrEqual(member, Constant(value)),
                    LinqExpressionType.In => ((IEnumerable)value).Cast<object>().Select(v => (Expression)Expression.Equal(member, Constant(v))).Aggregate(Expression.OrElse),
                    LinqExpressionType.Like => Expression.Call(member, nameof(string.Contains), null, Expression.Constant(value?.ToString())),
                    _ => Expression.Equal(member, Constant(value))
                };
            }
            catch (FormatException) when (tryConvert)
            {
                // Only FormatException is caught, e.g. "abc" for an int or a bad Guid;
                // ArgumentException from Enum.Parse, InvalidCastException and OverflowException
                // still throw.
                body = Expression.Constant(false);
            }
            return Expression.Lambda<Func<T, bool>>(body, parameter);
        }

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right) =>
            Combine(left, right, Expression.AndAlso);

        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right) =>
            Combine(left, right, Expression.OrElse);

        private static Expression<Func<T, bool>> Combine<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right, Func<Expression, Expression, BinaryExpression> merge)
        {
            // The right body still refers to its own parameter; swapping it for the left one gives
            // a single lambda with one parameter, which query translators need.
            Expression body = new ParameterReplacer(right.Parameters[0], left.Parameters[0]).Visit(right.Body);
            // AndAlso and OrElse short-circuit and evaluate the left body first.
            return Expression.Lambda<Func<T, bool>>(merge(left.Body, body), left.Parameters);
        }

        public static IQueryable<T> WhereIF<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate) =>
            condition ? query.Where(predicate) : query;

        /// <summary>
        /// Replaces only the exact from instance; other parameters, even with the same name, are
        /// left as they are.
        /// </summary>
        private class ParameterReplacer(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
        {
            protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
        }
    }
}
