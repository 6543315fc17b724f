/*
 * Pages-per-sheet choices; the values run 1 to 6, so _16Pages is 6, not 16.
 */
namespace gridreport
{
    public enum SheetPages
    {
        _1Pages = 1,
        _2Pages,
        _4Pages,
        _6Pages,
        _8Pages,
        _16Pages
    }
}
