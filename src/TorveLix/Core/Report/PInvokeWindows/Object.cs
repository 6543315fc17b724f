/*
 * Typed wrappers around native report-engine handles. Object passes its handle to Base, and _Free
 * clears it. Each class below only forwards the handle to its parent, so the type names the kind
 * of engine object a handle refers to and nothing more. Inside this namespace the name Object
 * resolves to this class rather than System.Object, because types of the enclosing namespace take
 * precedence over using directives.
 */
using System;

namespace TorveLix.Core.Report.PInvokeWindows
{
    /// <summary>Base of the engine object wrappers; _Free forgets the handle so it is never released twice.</summary>
    public class Object : Base
    {
        /// <summary>
        /// The handle is handed to Base unchanged; no check is made here.
        /// </summary>
        public Object(IntPtr _handle) : base(_handle) { }
        /// <summary>
        /// After this call the wrapper holds IntPtr.Zero instead of the engine handle.
        /// </summary>
        protected void _Free() { handle = IntPtr.Zero; }
    }

    public class Picture : Object { public Picture(IntPtr _handle) : base(_handle) { } }
    public class BinaryObject : Object { public BinaryObject(IntPtr _handle) : base(_handle) { } }
    public class Section : Object { public Section(IntPtr _handle) : base(_handle) { } }
    /// <summary>
    /// ReportSection derives from Section, so it can be passed wherever a Section is expected.
    /// </summary>
    public class ReportSection : Section { public ReportSection(IntPtr _handle) : base(_handle) { } }
    public class DetailGrid : Object { public DetailGrid(IntPtr _handle) : base(_handle) { } }
    public class Controls : Object { public Controls(IntPtr _handle) : base(_handle) { } }
    public class Control : Object { public Control(IntPtr _handle) : base(_handle) { } }
    /// <summary>
    /// TextBox and Chart derive from Control, so either can be passed wherever a Control is
    /// expected.
    /// </summary>
    public class TextBox : Control { public TextBox(IntPtr _handle) : base(_handle) { } }
    public class Chart : Control { public Chart(IntPtr _handle) : base(_handle) { } }
    public class Font : Object { public Font(IntPtr _handle) : base(_handle) { } }
    public class Graphics : Object { public Graphics(IntPtr _handle) : base(_handle) { } }
    public class ImageList : Object { public ImageList(IntPtr _handle) : base(_handle) { } }
    public class Parameters : Object { public Parameters(IntPtr _handle) : base(_handle) { } }
    public class Parameter : Object { public Parameter(IntPtr _handle) : base(_handle) { } }
    public class Field : Object { public Field(IntPtr _handle) : base(_handle) { } }
    public class Column : Object { public Column(IntPtr _handle) : base(_handle) { } }
    public class Group : Object { public Group(IntPtr _handle) : base(_handle) { } }
    public class Printer : Object { public Printer(IntPtr _handle) : base(_handle) { } }
    public class Utility : Object { public Utility(IntPtr _handle) : base(_handle) { } }
    public class ReportHeaders : Object { public ReportHeaders(IntPtr _handle) : base(_handle) { } }
    public class ReportFooters : Object { public ReportFooters(IntPtr _handle) : base(_handle) { } }
}
