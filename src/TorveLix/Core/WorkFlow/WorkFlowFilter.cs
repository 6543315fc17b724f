/*
 * Extension methods that turn a list of field filters into an expression over an entity type, and
 * use it to test whether any entity in a list matches. CheckFilter takes a predicate object, or
 * builds one with Create when it is null, and runs it over the entities. Create joins every valued
 * filter with AND, and gathers filters typed "or" into one OR group that is ANDed at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using TorveLix.Core.Enums;
using TorveLix.Core.Extensions;

namespace TorveLix.Core.WorkFlow
{
    public static class WorkFlowFilter
    {
        /// <summary>
        /// 用于验证工作流转
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filters"></param>
        /// <returns></returns>
        public static bool CheckFilter<T>(this List<FieldFilter> filters, List<T> entities, object where)
        where T : class
        {
            // Filters are used when no predicate is given or the predicate path throws; with no
            // condition that carries a value the check returns false.
            where ??= filters.Create<T>()?.Compile();
            try
            {
                if (where != null)
                {

                    // The cast throws if `where` is not a `Func<T, bool>`, such as an uncompiled
                    // expression. The catch block then rebuilds the predicate from the filters.
                    return entities.Any((System.Func<T, bool>)where);//通过表达式构造查询的条件
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine("流程表达式解析异常:" + ex.Message + ex.InnerException);
                // Create runs again here and can throw again, for example for an unknown field.
                // That exception leaves this method.
                if (filters != null)
                {
                    System.Func<T, bool> fun = filters.Create<T>()?.Compile();
                    // If Create returns null (no filter has a value), fun is null and the check is false.
                    return fun != null && entities.AsQueryable().Any(fun);
                }
            }
            // Reached when no predicate could be made, or when the call throws and filters is
            // null.
            return false;

        }



        /// <summary>
        /// 根据过滤条件生成lambda表达式
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filters"></param>
        /// <returns></returns>
        public static Expression<Func<T, bool>> Create<T>(this List<FieldFilter> filters)
        where T : class
        {
            // Create returns null when there is no condition to apply. CheckFilter treats null as
            // no match.
            if (filters == null)
            {
                return null;

            }
            // Reassigns only the local list, so filters without a Field are dropped without
            // changing the caller's list.
            filters = filters.Where(x => !string.IsNullOrEmpty(x.Field)).ToList();
            if (!filters.Any(x => !string.IsNullOrEmpty(x.Value)))
            {
                return null;
            }

            // The field check is an exact, case-sensitive match against the public property names
            // of T.
            var publicProperty = typeof(T).GetProperties().Select(s => s.Name).ToList();
            Expression<Func<T, bool>>? right = null;
            // The always-true seed lets every condition be chained with And. Right stays null
            // until the first "or" filter seeds it with false.
            Expression<Func<T, bool>> left = x => true;
            foreach (var filter in filters)
            {
                if (!string.IsNullOrEmpty(filter.Value))
                {
                    if (!publicProperty.Contains(filter.Field))
                    {
                        var message = $"表【{EntityProperties.GetEntityTableName(typeof(T), false)}】不存在字段【{filter.Field}】";
                        System.Console.WriteLine(message);
                        throw new Exception(message);
                    }
                    // Trims the stored Value on the caller's filter object itself.
                    filter.Value = filter.Value.Trim();
                    var opt = LinqExpressionType.Equal;
                    // Any FilterType not listed here, including "or", keeps the Equal default.
                    switch (filter.FilterType)
                    {
                        case "!=":
                            opt = LinqExpressionType.NotEqual;
                            break;
                        case ">":
                            opt = LinqExpressionType.GreaterThan;
                            break;
                        case ">=":
                            opt = LinqExpressionType.ThanOrEqual;
                            break;
                        case "小于":
                        case "<":
                            opt = LinqExpressionType.LessThan;
                            break;
                        case "<=":
                            opt = LinqExpressionType.LessThanOrEqual;
                            break;
                        case "in":
                            opt = LinqExpressionType.In;
                            break;
                        case "like":
                            opt = LinqExpressionType.Like;
                            break;

                    }
                    if (opt == LinqExpressionType.In)
                    {
                        // Splits on commas and drops empty items. Items are not trimmed, so "1, 2"
                        // yields "1" and " 2", and ",," adds no condition.
                        var valueArr = filter.Value.Split(",").Where(x => !string.IsNullOrEmpty(x)).ToList();
                        if (valueArr.Count > 0)
                        {
                            left = left.And(LambdaExtensions.CreateExpression<T>(filter.Field, valueArr, opt, false));
                        }
                    }
                    else if (filter.FilterType == "or")
                    {
                        if (right == null)
                        {
                            right = x => false;
                        }
                        right = right.Or(LambdaExtensions.CreateExpression<T>(filter.Field, filter.Value, LinqExpressionType.Equal, true));
                    }
                    else
                    {
                        left = left.And(LambdaExtensions.CreateExpression<T>(filter.Field, filter.Value, opt, true));
                    }
                }
            }
            // The OR group is ANDed onto the rest. For Status "1", Type or "A" and Type or "B",
            // the result is true, the Status condition, and then (false, or the A condition, or
            // the B condition).
            if (right != null)
            {
                left = left.And(right);
            }
            return left;

        }
    }
}
