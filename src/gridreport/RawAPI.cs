/*
 * Defines the callback signatures for report events. Each one takes the report as a native-sized
 * integer handle first, then the arguments for that event: another object handle, an integer, or a
 * string.
 */
namespace gridreport
{
    public static partial class RawAPI
    {
        public delegate void ChartEventFun(nint reportHandle, nint chartHandle);

        /// <summary>
        /// Takes two handles besides the report, one for the control and one for the graphics
        /// object to draw with.
        /// </summary>
        public delegate void ControlCustomDrawEventFun(nint reportHandle, nint controlHandle, nint graphicsHandle);

        public delegate void ExportEventFun(nint reportHandle, nint exportOptionHandle);

        public delegate void FieldEventFun(nint reportHandle, nint fieldHandle);

        public delegate void GeneralEventFun(nint reportHandle);

        public delegate void GroupEventFun(nint reportHandle, nint groupHandle);

        public delegate void IntArgEventFun(nint reportHandle, int val);

        /// <summary>
        /// Passes both a numeric error ID and a message string.
        /// </summary>
        public delegate void RuntimeErrorEventFun(nint reportHandle, int errorID, string errorMsg);

        public delegate void SectionEventFun(nint reportHandle, nint sectionHandle);

        public delegate void StringArgEventFun(nint reportHandle, string str);

        public delegate void TextBoxEventFun(nint reportHandle, nint textBoxHandle);
    }
}
