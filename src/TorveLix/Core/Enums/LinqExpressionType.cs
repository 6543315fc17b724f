/*
 * Comparison kinds handled by CreateExpression; ThanOrEqual means greater than or equal.
 */
namespace TorveLix.Core.Enums
{
    public enum LinqExpressionType
    {
        Equal,
        NotEqual,
        GreaterThan,
        ThanOrEqual,
        LessThan,
        LessThanOrEqual,
        In,
        Like
    }
}
