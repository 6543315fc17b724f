/*
 * Wraps engine objects as typed handles: Base keeps the IntPtr it is given and returns it
 * unchanged from NativeHandle, and each option class only passes its handle up to Base.
 * E2CSVOption, E2TXTOption and E2XLSOption derive from E2CellOption, so a parameter of that type
 * accepts all three.
 */
namespace gridreport
{
    /// <summary>Holds an engine object handle; the engine owns the object.</summary>
    public class Base
    {
        protected IntPtr handle;
        public Base(IntPtr _handle) { handle = _handle; }
        public IntPtr NativeHandle { get { return handle; } }
    }

    public class E2CellOption : Base { public E2CellOption(IntPtr _handle) : base(_handle) { } }
    public class E2CSVOption : E2CellOption { public E2CSVOption(IntPtr _handle) : base(_handle) { } }
    public class E2TXTOption : E2CellOption { public E2TXTOption(IntPtr _handle) : base(_handle) { } }
    public class E2XLSOption : E2CellOption { public E2XLSOption(IntPtr _handle) : base(_handle) { } }
    public class E2IMGOption : Base { public E2IMGOption(IntPtr _handle) : base(_handle) { } }
    public class E2PDFOption : Base { public E2PDFOption(IntPtr _handle) : base(_handle) { } }
}
