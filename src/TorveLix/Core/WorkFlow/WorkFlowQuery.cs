/*
 * Provides a FlowQuery extension for any IQueryable of a class type, which currently hands back
 * the query it receives unchanged.
 */
using TorveLix.Core.Extensions;
using System.Linq;
using System.Linq.Expressions;


namespace TorveLix.Core.WorkFlow
{
    public static class WorkFlowQuery
    {
        public static IQueryable<Detail> FlowQuery<Detail>(this IQueryable<Detail> query) where Detail : class
        {
            
            // The query is returned as is, with no filter added.
            return query;
        }
    }
}
