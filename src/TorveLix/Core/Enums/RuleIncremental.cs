/*
 * Period options kept as lowercase names, with none as zero.
 */
namespace TorveLix.Core.Enums
{
    /// <summary>编码规则的流水号按天、月、年重新计数，none 不重置</summary>
    public enum RuleIncremental
    {
        none,
        day,
        month,
        year
    }
}
