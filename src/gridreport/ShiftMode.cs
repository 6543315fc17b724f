/*
 * Three shift choices numbered 1 to 3 in declaration order.
 */
namespace gridreport
{
    public enum ShiftMode
    {
        Never = 1,
        Always,
        WhenOverLapped
    }
}
