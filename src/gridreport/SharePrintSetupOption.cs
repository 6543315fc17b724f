/*
 * Print setup parts as powers of two, so they can be combined bitwise.
 */
namespace gridreport
{
    public enum SharePrintSetupOption
    {
        PaperMargin = 1,
        PaperKind = 2,
        PaperOrientation = 4,
        PaperSource = 8,
        SelectedPrinter = 0x10
    }
}
