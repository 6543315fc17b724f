/*
 * Length unit choices: Cm is 1, Inch is 2.
 */
namespace gridreport
{
    public enum Unit
    {
        Cm = 1,
        Inch
    }
}
