/*
 * Text encoding choices; UTF8WithHead shares the value 2 with UTF8, so the two compare equal.
 */
namespace gridreport
{
    public enum TextEncodeMode
    {
        Ansi = 1,
        UTF8 = 2,
        Unicode = 3,
        UTF8Pure = 4,
        UTF8WithHead = 2
    }
}
