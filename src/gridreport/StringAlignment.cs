/*
 * Alignment positions Near, Center and Far, numbered 1 to 3.
 */
namespace gridreport
{
    public enum StringAlignment
    {
        Near = 1,
        Center,
        Far
    }
}
