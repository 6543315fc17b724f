/*
 * Report display states numbered from 1, so the default zero matches no member.
 */
namespace gridreport
{
    public enum ReportDisplayMode
    {
        ScreenView = 1,
        PrintGenerate,
        Idle
    }
}
