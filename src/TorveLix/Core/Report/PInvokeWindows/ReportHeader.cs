/*
 * Declares thin wrappers over native section handles: PageHeader and PageFooter derive from
 * Section, ReportHeader from ReportSection, and each only forwards its handle to its base
 * constructor.
 */
using System;
using System.Runtime.InteropServices;

namespace TorveLix.Core.Report.PInvokeWindows
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class PageHeader : Section
    {
        public PageHeader(IntPtr _handle) : base(_handle)  { }
    }

    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class PageFooter : Section
    {
        public PageFooter(IntPtr _handle) : base(_handle)  { }
    }

    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class ReportHeader : ReportSection
    {
        public ReportHeader(IntPtr _handle) : base(_handle)  { }
    }
}
