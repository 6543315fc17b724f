/*
 * Placement choices for repeated content, using separate bit values.
 */
namespace gridreport
{
    public enum RepeatStyle
    {
        None = 1,
        OnPage,
        OnPageColumn = 4,
        OnGroupHeader = 8,
        /// <summary>
        /// 10 is OnGroupHeader (8) plus OnPage (2).
        /// </summary>
        OnGroupHeaderPage = 10
    }
}
