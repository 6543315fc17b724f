/*
 * Wraps one native grid-report object in a managed class: every property and method forwards to a
 * RawAPI function with the stored handle. String pointers that come back are copied into managed
 * strings with Marshal.PtrToStringUni. Object pointers that come back become fresh wrapper
 * objects, or null when the pointer is zero. Construction first runs InitConfirm, which configures
 * the native module from the static path given to ConfigModulePath, and then either creates a
 * report the instance owns or wraps a handle it does not own. Managed events reach the engine only
 * through BindEvents, which registers a private ...Impl callback for each event that has
 * subscribers. Release, also run by the finalizer, frees the native report only for owning
 * instances.
 */
using System;
using System.Runtime.InteropServices;
using gridreport;

namespace TorveLix.Core.Report.PInvokeWindows
{
    /// <summary>
    /// Managed wrapper around one native report handle. The handle field, NativeHandle and _Free
    /// come from the base class, and selfCreated decides whether Release frees the native report.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class ReportWindows : Object
    {
        #region 构造函数和析构函数(ReportWindows Constructor&Destructor)

        /// <summary>
        /// Creates a new native report and owns it. The base gets a zero handle and the real one is
        /// stored after GRReportCreate, so selfCreated keeps its default of true and Release will
        /// free it.
        /// </summary>
        public ReportWindows() : base(IntPtr.Zero)
        {
            // Runs before GRReportCreate so the module is configured first, when a path was set
            // through ConfigModulePath and the module does not yet report itself initialized.
            InitConfirm();
            // A zero result is stored as is. Release skips a zero handle, so nothing is freed in
            // that case.
            handle = RawAPI.GRReportCreate();
        }

        /// <summary>
        /// Wraps an existing native report without taking ownership. FiringReport and ParentReport
        /// build their results this way, so Release on those objects never calls ReportRelease.
        /// </summary>
        public ReportWindows(IntPtr _handle) : base(_handle)
        {
            // Marks the wrapper as non-owning. Release checks this flag before it frees anything.
            selfCreated = false;
            // Module configuration still runs here, even though no report is created.
            InitConfirm();
        }

        /// <summary>
        /// Runs Release during garbage collection, so an owning instance frees its native report
        /// even when Release was never called. For a non-owning wrapper this only reaches _Free.
        /// </summary>
        ~ReportWindows()
        {
            Release();
        }

        #endregion

        #region 变量和属性(ReportWindows Variable&Property)

        /// <summary>
        /// Module path shared by all instances. ConfigModulePath sets it, and InitConfirm reads it
        /// on every construction. A null or empty value means no configuration is attempted.
        /// </summary>
        private static string _ModulePath;
        /// <summary>
        /// True for reports made by the parameterless constructor and false for wrappers of
        /// existing handles. Only Release reads it.
        /// </summary>
        private bool selfCreated = true;
        //AbortOnError
        public bool AbortOnError
        {
            get
            {
                // Read from the native report on every access. Nothing is cached here, so the
                // value reflects changes made by scripts or through other wrappers of the same
                // handle.
                return RawAPI.GRReportGetAbortOnError(this.handle);
            }
            set
            {
                // Written straight through, with no validation on the managed side.
                RawAPI.GRReportSetAbortOnError(this.handle, value);
            }
        }

        //AlignToGrid
        public bool AlignToGrid
        {
            get
            {
                // Like the other bool properties, this is a direct getter/setter pair over the
                // native value.
                return RawAPI.GRReportGetAlignToGrid(this.handle);
            }
            set
            {
                RawAPI.GRReportSetAlignToGrid(this.handle, value);
            }
        }

        //Author
        public string Author
        {
            get
            {
                // The native call returns a pointer to UTF-16 text, which is copied into a new
                // managed string. A zero pointer gives null rather than an empty string.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetAuthor(this.handle)));
            }
            set
            {
                // The value goes to the native setter without checks; null is forwarded too.
                RawAPI.GRReportSetAuthor(this.handle, value);
            }
        }

        //BackColor
        public uint BackColor
        {
            get
            {
                // The colour is a raw 32-bit value, passed both ways unchanged. No conversion to a
                // managed colour type happens here.
                return RawAPI.GRReportGetBackColor(this.handle);
            }
            set
            {
                RawAPI.GRReportSetBackColor(this.handle, value);
            }
        }

        /// <summary>
        /// Each read builds a new Picture around the native pointer, so two reads give different
        /// wrapper objects even for the same image. Compare them by NativeHandle, not by reference.
        /// </summary>
        public Picture BackImage
        {
            get
            {
                var r = RawAPI.GRReportGetBackImage(this.handle);
                if (r == IntPtr.Zero) return null;
                return new Picture(r);
            }
            set
            {
                // Null clears the image by passing a zero handle. Otherwise only the picture's
                // native handle crosses over, and this object does not keep the Picture wrapper.
                RawAPI.GRReportSetBackImage(this.handle, value != null ? value.NativeHandle : IntPtr.Zero);
            }
        }

        public string BackImageFile
        {
            get
            {
                // Same copy-on-read rule as the other string properties, so an unset file name may
                // come back as null.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetBackImageFile(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetBackImageFile(this.handle, value);
            }
        }

        //BackImagePreview
        public bool BackImagePreview
        {
            get
            {
                // Direct bool pass-through; the setter below writes the same native flag.
                return RawAPI.GRReportGetBackImagePreview(this.handle);
            }
            set
            {
                RawAPI.GRReportSetBackImagePreview(this.handle, value);
            }
        }

        //BackImagePrint
        public bool BackImagePrint
        {
            get
            {
                return RawAPI.GRReportGetBackImagePrint(this.handle);
            }
            set
            {
                RawAPI.GRReportSetBackImagePrint(this.handle, value);
            }
        }

        //BeforeSortScript
        public string BeforeSortScript
        {
            get
            {
                // This is script text stored on the native report. It is separate from the managed
                // BeforeSort event, which BindEvents attaches.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetBeforeSortScript(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetBeforeSortScript(this.handle, value);
            }
        }

        //CodePage
        public int CodePage
        {
            get
            {
                // The code page is a raw int; no check against installed encodings happens here.
                return RawAPI.GRReportGetCodePage(this.handle);
            }
            set
            {
                RawAPI.GRReportSetCodePage(this.handle, value);
            }
        }

        //ConnectionString
        public string ConnectionString
        {
            get
            {
                // Each read allocates a new string from the native buffer, so avoid calling it in
                // tight loops.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetConnectionString(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetConnectionString(this.handle, value);
            }
        }

        //ContinuePrint
        public bool ContinuePrint
        {
            get
            {
                // Plain bool flag forwarded to the native report.
                return RawAPI.GRReportGetContinuePrint(this.handle);
            }
            set
            {
                RawAPI.GRReportSetContinuePrint(this.handle, value);
            }
        }

        //DataLoaded
        public bool DataLoaded
        {
            get
            {
                // Read-only here, with no setter exposed.
                return RawAPI.GRReportGetDataLoaded(this.handle);
            }
        }

        //Description
        public string Description
        {
            get
            {
                // Copied from native UTF-16 text; a zero pointer gives null.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetDescription(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetDescription(this.handle, value);
            }
        }

        //DetailGrid
        public DetailGrid DetailGrid
        {
            get
            {
                // A zero pointer means there is no grid, and the property returns null. Otherwise
                // a new DetailGrid wrapper is built on every read.
                var r = RawAPI.GRReportGetDetailGrid(this.handle);
                if (r == IntPtr.Zero) return null;
                return new DetailGrid(r);
            }
        }

        public ReportDisplayMode DisplayMode
        {
            get
            {
                // Read-only enum value returned exactly as the native call gives it.
                return RawAPI.GRReportGetDisplayMode(this.handle);
            }
        }

        public DocType DocType
        {
            get
            {
                // Enum value passed both ways unchanged.
                return RawAPI.GRReportGetDocType(this.handle);
            }
            set
            {
                RawAPI.GRReportSetDocType(this.handle, value);
            }
        }

        //ExportBeginScript
        public string ExportBeginScript
        {
            get
            {
                // Same string pattern: copied on read, forwarded unchecked on write.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetExportBeginScript(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetExportBeginScript(this.handle, value);
            }
        }

        //FiringReport
        public ReportWindows FiringReport
        {
            get
            {
                // Uses the non-owning constructor, so releasing or finalizing the returned object
                // never frees the report behind it. Each read makes a new wrapper with no
                // subscribers, so calling BindEvents on it attaches nothing until handlers are
                // added.
                var r = RawAPI.GRReportGetFiringReport(this.handle);
                if (r == IntPtr.Zero) return null;
                return new ReportWindows(r);
            }
        }

        //FirstPass
        public bool FirstPass
        {
            get
            {
                // Read-only flag with no setter.
                return RawAPI.GRReportGetFirstPass(this.handle);
            }
        }

        //FloatControls
        public Controls FloatControls
        {
            get
            {
                // Null on a zero pointer; otherwise a fresh Controls wrapper for each read.
                var r = RawAPI.GRReportGetFloatControls(this.handle);
                if (r == IntPtr.Zero) return null;
                return new Controls(r);
            }
        }

        public Font Font
        {
            get
            {
                // No setter is exposed, and a new Font wrapper is built for each read.
                var r = RawAPI.GRReportGetFont(this.handle);
                if (r == IntPtr.Zero) return null;
                return new Font(r);
            }
        }

        //GeneratePagesBeginScript
        public string GeneratePagesBeginScript
        {
            get
            {
                // Script text held by the native report and copied on each read.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetGeneratePagesBeginScript(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetGeneratePagesBeginScript(this.handle, value);
            }
        }

        //GeneratePagesEndScript
        public string GeneratePagesEndScript
        {
            get
            {
                // Same handling as GeneratePagesBeginScript.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetGeneratePagesEndScript(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetGeneratePagesEndScript(this.handle, value);
            }
        }

        //GlobalScript
        public string GlobalScript
        {
            get
            {
                // Copied on read; a null value is forwarded unchecked on write.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetGlobalScript(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetGlobalScript(this.handle, value);
            }
        }

        public Graphics Graphics
        {
            get
            {
                // Null on a zero pointer; otherwise a new Graphics wrapper each time.
                var r = RawAPI.GRReportGetGraphics(this.handle);
                if (r == IntPtr.Zero) return null;
                return new Graphics(r);
            }
        }

        //GridColsPerUnit
        public int GridColsPerUnit
        {
            get
            {
                // Raw int, with no range check on either side of the call.
                return RawAPI.GRReportGetGridColsPerUnit(this.handle);
            }
            set
            {
                RawAPI.GRReportSetGridColsPerUnit(this.handle, value);
            }
        }

        //GridRowsPerUnit
        public int GridRowsPerUnit
        {
            get
            {
                // Raw int, handled the same way as GridColsPerUnit.
                return RawAPI.GRReportGetGridRowsPerUnit(this.handle);
            }
            set
            {
                RawAPI.GRReportSetGridRowsPerUnit(this.handle, value);
            }
        }

        //HasFloatControl
        public bool HasFloatControl
        {
            get
            {
                // Read-only flag.
                return RawAPI.GRReportGetHasFloatControl(this.handle);
            }
        }

        public ImageList ImageList
        {
            get
            {
                // Null on a zero pointer; otherwise a fresh ImageList wrapper.
                var r = RawAPI.GRReportGetImageList(this.handle);
                if (r == IntPtr.Zero) return null;
                return new ImageList(r);
            }
        }

        //InitializeScript
        public string InitializeScript
        {
            get
            {
                // Script text copied from the native buffer on each read.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetInitializeScript(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetInitializeScript(this.handle, value);
            }
        }

        //IsBlank
        public bool IsBlank
        {
            get
            {
                // Read-only flag queried from the native report on each access.
                return RawAPI.GRReportGetIsBlank(this.handle);
            }
        }

        //Language
        public int Language
        {
            get
            {
                // Raw int passed both ways.
                return RawAPI.GRReportGetLanguage(this.handle);
            }
            set
            {
                RawAPI.GRReportSetLanguage(this.handle, value);
            }
        }

        //LatestLoadedFile
        public string LatestLoadedFile
        {
            get
            {
                // Settable as well as readable; the value is passed through unchanged.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetLatestLoadedFile(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetLatestLoadedFile(this.handle, value);
            }
        }

        //MirrorMargins
        public bool MirrorMargins
        {
            get
            {
                // Direct bool pass-through.
                return RawAPI.GRReportGetMirrorMargins(this.handle);
            }
            set
            {
                RawAPI.GRReportSetMirrorMargins(this.handle, value);
            }
        }

        //MonoPrint
        public bool MonoPrint
        {
            get
            {
                // Direct bool pass-through.
                return RawAPI.GRReportGetMonoPrint(this.handle);
            }
            set
            {
                RawAPI.GRReportSetMonoPrint(this.handle, value);
            }
        }

        public double PageBlankHeight
        {
            get
            {
                // Read-only double computed on the native side.
                return RawAPI.GRReportGetPageBlankHeight(this.handle);
            }
        }

        //PageDivideCount
        public int PageDivideCount
        {
            get
            {
                // Raw int with no range check here.
                return RawAPI.GRReportGetPageDivideCount(this.handle);
            }
            set
            {
                RawAPI.GRReportSetPageDivideCount(this.handle, value);
            }
        }

        //PageDivideLine
        public bool PageDivideLine
        {
            get
            {
                // Direct bool pass-through.
                return RawAPI.GRReportGetPageDivideLine(this.handle);
            }
            set
            {
                RawAPI.GRReportSetPageDivideLine(this.handle, value);
            }
        }

        //PageDivideSpacing
        public double PageDivideSpacing
        {
            get
            {
                // Double passed both ways unchanged.
                return RawAPI.GRReportGetPageDivideSpacing(this.handle);
            }
            set
            {
                RawAPI.GRReportSetPageDivideSpacing(this.handle, value);
            }
        }

        //PageEndScript
        public string PageEndScript
        {
            get
            {
                // Script text copied on read.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetPageEndScript(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetPageEndScript(this.handle, value);
            }
        }

        public PageFooter PageFooter
        {
            get
            {
                // Null when the native report returns a zero pointer.
                var r = RawAPI.GRReportGetPageFooter(this.handle);
                if (r == IntPtr.Zero) return null;
                return new PageFooter(r);
            }
        }

        public PageHeader PageHeader
        {
            get
            {
                // Null when the native report returns a zero pointer.
                var r = RawAPI.GRReportGetPageHeader(this.handle);
                if (r == IntPtr.Zero) return null;
                return new PageHeader(r);
            }
        }
        
        //PageStartScript
        public string PageStartScript
        {
            get
            {
                // Script text copied on read and forwarded unchanged on write.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetPageStartScript(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetPageStartScript(this.handle, value);
            }
        }

        public Parameters Parameters
        {
            get
            {
                // Null on a zero pointer; otherwise a new Parameters wrapper each time.
                var r = RawAPI.GRReportGetParameters(this.handle);
                if (r == IntPtr.Zero) return null;
                return new Parameters(r);
            }
        }

        public ReportWindows ParentReport
        {
            get
            {
                // Wrapped without ownership, like FiringReport, so the parent report is never
                // freed through the returned object.
                var r = RawAPI.GRReportGetParentReport(this.handle);
                if (r == IntPtr.Zero) return null;
                return new ReportWindows(r);
            }
        }

        //PrintAsDesignPaper
        public bool PrintAsDesignPaper
        {
            get
            {
                // Direct bool pass-through.
                return RawAPI.GRReportGetPrintAsDesignPaper(this.handle);
            }
            set
            {
                RawAPI.GRReportSetPrintAsDesignPaper(this.handle, value);
            }
        }

        public Printer Printer
        {
            get
            {
                // Null on a zero pointer; otherwise a new Printer wrapper.
                var r = RawAPI.GRReportGetPrinter(this.handle);
                if (r == IntPtr.Zero) return null;
                return new Printer(r);
            }
        }

        //ProcessBeginScript
        public string ProcessBeginScript
        {
            get
            {
                // Script text copied on read.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetProcessBeginScript(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetProcessBeginScript(this.handle, value);
            }
        }

        //ProcessEndScript
        public string ProcessEndScript
        {
            get
            {
                // Script text copied on read.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetProcessEndScript(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetProcessEndScript(this.handle, value);
            }
        }

        //QuerySQL
        public string QuerySQL
        {
            get
            {
                // Query text copied on read and forwarded unchanged on write.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetQuerySQL(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetQuerySQL(this.handle, value);
            }
        }

        public ReportFooters ReportFooters
        {
            get
            {
                // Null on a zero pointer.
                var r = RawAPI.GRReportGetReportFooters(this.handle);
                if (r == IntPtr.Zero) return null;
                return new ReportFooters(r);
            }
        }

        public ReportHeaders ReportHeaders
        {
            get
            {
                // Null on a zero pointer.
                var r = RawAPI.GRReportGetReportHeaders(this.handle);
                if (r == IntPtr.Zero) return null;
                return new ReportHeaders(r);
            }
        }

        //Running
        public bool Running
        {
            get
            {
                // Read-only flag queried on each access.
                return RawAPI.GRReportGetRunning(this.handle);
            }
        }

        public DetailGrid RunningDetailGrid
        {
            get
            {
                // Null on a zero pointer. This is a separate native query from DetailGrid, and
                // each read returns a new wrapper.
                var r = RawAPI.GRReportGetRunningDetailGrid(this.handle);
                if (r == IntPtr.Zero) return null;
                return new DetailGrid(r);
            }
        }

        //ScriptType
        public ScriptType ScriptType
        {
            get
            {
                // Enum passed both ways unchanged.
                return RawAPI.GRReportGetScriptType(this.handle);
            }
            set
            {
                RawAPI.GRReportSetScriptType(this.handle, value);
            }
        }

        //ShowGrid
        public bool ShowGrid
        {
            get
            {
                // Direct bool pass-through.
                return RawAPI.GRReportGetShowGrid(this.handle);
            }
            set
            {
                RawAPI.GRReportSetShowGrid(this.handle, value);
            }
        }

        //ShowMoneyDigit
        public int ShowMoneyDigit
        {
            get
            {
                // Raw int with no range check here.
                return RawAPI.GRReportGetShowMoneyDigit(this.handle);
            }
            set
            {
                RawAPI.GRReportSetShowMoneyDigit(this.handle, value);
            }
        }

        //ShowMoneyLineColor
        public uint ShowMoneyLineColor
        {
            get
            {
                // Raw 32-bit colour value.
                return RawAPI.GRReportGetShowMoneyLineColor(this.handle);
            }
            set
            {
                RawAPI.GRReportSetShowMoneyLineColor(this.handle, value);
            }
        }

        //ShowMoneySepLineColor
        public bool ShowMoneySepLineColor
        {
            get
            {
                // Bool value passed both ways.
                return RawAPI.GRReportGetShowMoneySepLineColor(this.handle);
            }
            set
            {
                RawAPI.GRReportSetShowMoneySepLineColor(this.handle, value);
            }
        }

        //ShowMoneyWidth
        public double ShowMoneyWidth
        {
            get
            {
                // Double passed both ways.
                return RawAPI.GRReportGetShowMoneyWidth(this.handle);
            }
            set
            {
                RawAPI.GRReportSetShowMoneyWidth(this.handle, value);
            }
        }

        //ShowPreviewWndScript
        public string ShowPreviewWndScript
        {
            get
            {
                // Script text copied on read.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetShowPreviewWndScript(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetShowPreviewWndScript(this.handle, value);
            }
        }

        //SkipQuery
        public bool SkipQuery
        {
            get
            {
                // Direct bool pass-through.
                return RawAPI.GRReportGetSkipQuery(this.handle);
            }
            set
            {
                RawAPI.GRReportSetSkipQuery(this.handle, value);
            }
        }

        //StorageFormat
        public StorageFormat StorageFormat
        {
            get
            {
                // Enum passed both ways unchanged.
                return RawAPI.GRReportGetStorageFormat(this.handle);
            }
            set
            {
                RawAPI.GRReportSetStorageFormat(this.handle, value);
            }
        }

        //TextEncode
        public TextEncodeMode TextEncode
        {
            get
            {
                // Enum passed both ways unchanged.
                return RawAPI.GRReportGetTextEncode(this.handle);
            }
            set
            {
                RawAPI.GRReportSetTextEncode(this.handle, value);
            }
        }

        //Title
        public string Title
        {
            get
            {
                // Copied on read; null when the native pointer is zero.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetTitle(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetTitle(this.handle, value);
            }
        }

        //Unit
        public Unit Unit
        {
            get
            {
                // Enum passed both ways unchanged.
                return RawAPI.GRReportGetUnit(this.handle);
            }
            set
            {
                RawAPI.GRReportSetUnit(this.handle, value);
            }
        }
        public Utility Utility
        {
            get
            {
                // Null on a zero pointer; otherwise a new Utility wrapper.
                var r = RawAPI.GRReportGetUtility(this.handle);
                if (r == IntPtr.Zero) return null;
                return new Utility(r);
            }
        }

        //Version
        public string Version
        {
            get
            {
                // Read-only text copied from the native buffer on each access.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetVersion(this.handle)));
            }
        }

        public Picture Watermark
        {
            get
            {
                // Same pattern as BackImage: a new Picture per read, or null on a zero pointer.
                var r = RawAPI.GRReportGetWatermark(this.handle);
                if (r == IntPtr.Zero) return null;
                return new Picture(r);
            }
            set
            {
                // Null clears the watermark by passing a zero handle, and the Picture wrapper is
                // not kept.
                RawAPI.GRReportSetWatermark(this.handle, value != null ? value.NativeHandle : IntPtr.Zero);
            }
        }
        public PictureAlignment WatermarkAlignment
        {
            get
            {
                    // Enum returned unchanged.
                    return RawAPI.GRReportGetWatermarkAlignment(this.handle);
            }
            set
            {
                RawAPI.GRReportSetWatermarkAlignment(this.handle, value);
            }
        }
        public PictureSizeMode WatermarkSizeMode
        {
            get
            {
                    // Enum returned unchanged.
                    return RawAPI.GRReportGetWatermarkSizeMode(this.handle);
            }
            set
            {
                RawAPI.GRReportSetWatermarkSizeMode(this.handle, value);
            }
        }

        //XmlTableName
        public string XmlTableName
        {
            get
            {
                // Table name copied on read and forwarded unchanged on write.
                return (Marshal.PtrToStringUni(RawAPI.GRReportGetXmlTableName(this.handle)));
            }
            set
            {
                RawAPI.GRReportSetXmlTableName(this.handle, value);
            }
        }

        #endregion

        #region 方法和事件(ReportWindows Method&More)


        /// <summary>
        /// Forwards to the native report and returns nothing, so any outcome is seen only through
        /// report state or events.
        /// </summary>
        public void Abort()
        {
            RawAPI.GRReportAbort(this.handle);
        }

        /// <summary>
        /// Forwards directly to the native report.
        /// </summary>
        public void AbortExport()
        {
            RawAPI.GRReportAbortExport(this.handle);
        }

        /// <summary>
        /// Forwards directly to the native report.
        /// </summary>
        public void AbortPrint()
        {
            RawAPI.GRReportAbortPrint(this.handle);
        }

        /// <summary>
        /// Name and Type pass through unchecked. The result is a wrapper around the native
        /// parameter, or null when the native call returns zero.
        /// </summary>
        public Parameter AddParameter(string Name, ParameterDataType Type)
        {
            var r = RawAPI.GRReportAddParameter(this.handle, Name, Type);
            if (r == IntPtr.Zero) return null;
            return new Parameter(r);
        }

        /// <summary>
        /// Returns the native bool result unchanged.
        /// </summary>
        public bool BeginLoopPrint(PrintGenerateStyle GenerateStyle, bool ShowPrintDlg)
        {
            return RawAPI.GRReportBeginLoopPrint(this.handle, GenerateStyle, ShowPrintDlg);
        }

        /// <summary>
        /// Forwards directly to the native report.
        /// </summary>
        public void CancelLoadData()
        {
            RawAPI.GRReportCancelLoadData(this.handle);
        }

        /// <summary>
        /// Forwards directly to the native report.
        /// </summary>
        public void Clear()
        {
            RawAPI.GRReportClear(this.handle);
        }

        /// <summary>
        /// A name with no match comes back from the native side as a zero pointer and is returned
        /// as null.
        /// </summary>
        public Column ColumnByName(string Name)
        {
            var r = RawAPI.GRReportColumnByName(this.handle, Name);
            if (r == IntPtr.Zero) return null;
            return new Column(r);
        }

        /// <summary>
        /// Null on a zero pointer; otherwise a new Control wrapper.
        /// </summary>
        public Control ControlByName(string Name)
        {
            var r = RawAPI.GRReportControlByName(this.handle, Name);
            if (r == IntPtr.Zero) return null;
            return new Control(r);
        }

        /// <summary>
        /// After this, DetailGrid may return null, since that getter maps a zero pointer to null.
        /// </summary>
        public void DeleteDetailGrid()
        {
            RawAPI.GRReportDeleteDetailGrid(this.handle);
        }

        /// <summary>
        /// Forwards directly to the native report.
        /// </summary>
        public void DeletePageFooter()
        {
            RawAPI.GRReportDeletePageFooter(this.handle);
        }

        /// <summary>
        /// Forwards directly to the native report.
        /// </summary>
        public void DeletePageHeader()
        {
            RawAPI.GRReportDeletePageHeader(this.handle);
        }

        /// <summary>
        /// Forwards directly to the native report.
        /// </summary>
        public void EndLoopPrint()
        {
            RawAPI.GRReportEndLoopPrint(this.handle);
        }

        /// <summary>
        /// Returns the native success flag unchanged.
        /// </summary>
        public bool Export(bool DoneOpen)
        {
            return RawAPI.GRReportExport(this.handle, DoneOpen);
        }

        /// <summary>
        /// All four arguments pass through unchecked; the native bool result is returned as is.
        /// </summary>
        public bool ExportDirect(ExportType ExportType, string FileName, bool ShowOptionDlg, bool DoneOpen)
        {
            return RawAPI.GRReportExportDirect(this.handle, ExportType, FileName, ShowOptionDlg, DoneOpen);
        }

        /// <summary>
        /// Null when the native call returns zero; otherwise a new BinaryObject wrapper.
        /// </summary>
        public BinaryObject ExportDirectToBinaryObject(ExportType ExportType)
        {
            var r = RawAPI.GRReportExportDirectToBinaryObject(this.handle, ExportType);
            if (r == IntPtr.Zero) return null;
            return new BinaryObject(r);
        }

        /// <summary>
        /// Null when the native call returns zero.
        /// </summary>
        public BinaryObject ExportToBinaryObject()
        {
            var r = RawAPI.GRReportExportToBinaryObject(this.handle);
            if (r == IntPtr.Zero) return null;
            return new BinaryObject(r);
        }

        /// <summary>
        /// The result is copied from the native buffer; a zero pointer gives null.
        /// </summary>
        public string ExtractXMLFromURL(string URL)
        {
            return (Marshal.PtrToStringUni(RawAPI.GRReportExtractXMLFromURL(this.handle, URL)));
        }

        /// <summary>
        /// This lookup is by database field name and is a separate native call from FieldByName.
        /// Each returns null on a zero pointer.
        /// </summary>
        public Field FieldByDBName(string DBFieldName)
        {
            var r = RawAPI.GRReportFieldByDBName(this.handle, DBFieldName);
            if (r == IntPtr.Zero) return null;
            return new Field(r);
        }

        /// <summary>
        /// Lookup by field name; returns null when the native call gives zero.
        /// </summary>
        public Field FieldByName(string Name)
        {
            var r = RawAPI.GRReportFieldByName(this.handle, Name);
            if (r == IntPtr.Zero) return null;
            return new Field(r);
        }

        /// <summary>
        /// Neither this method nor FindNextControl takes or stores a position here, so any cursor
        /// lives in the native report for this handle. A zero result returns null, which ends a
        /// loop such as for (var c = FindFirstControl(); c != null; c = FindNextControl()).
        /// </summary>
        public Control FindFirstControl()
        {
            var r = RawAPI.GRReportFindFirstControl(this.handle);
            if (r == IntPtr.Zero) return null;
            return new Control(r);
        }

        /// <summary>
        /// Shares the native cursor with FindFirstControl on the same handle.
        /// </summary>
        public Control FindNextControl()
        {
            var r = RawAPI.GRReportFindNextControl(this.handle);
            if (r == IntPtr.Zero) return null;
            return new Control(r);
        }

        /// <summary>
        /// Forwards directly to the native report.
        /// </summary>
        public void ForceNewPage()
        {
            RawAPI.GRReportForceNewPage(this.handle);
        }

        /// <summary>
        /// Null when the native call returns zero.
        /// </summary>
        public BinaryObject GenerateDocumentData()
        {
            var r = RawAPI.GRReportGenerateDocumentData(this.handle);
            if (r == IntPtr.Zero) return null;
            return new BinaryObject(r);
        }

        /// <summary>
        /// Returns nothing, so success can only be checked outside this call.
        /// </summary>
        public void GenerateDocumentFile(string PathFile)
        {
            RawAPI.GRReportGenerateDocumentFile(this.handle, PathFile);
        }

        /// <summary>
        /// Null on a zero pointer; otherwise a wrapper for the inserted grid.
        /// </summary>
        public DetailGrid InsertDetailGrid()
        {
            var r = RawAPI.GRReportInsertDetailGrid(this.handle);
            if (r == IntPtr.Zero) return null;
            return new DetailGrid(r);
        }

        /// <summary>
        /// Null on a zero pointer.
        /// </summary>
        public PageFooter InsertPageFooter()
        {
            var r = RawAPI.GRReportInsertPageFooter(this.handle);
            if (r == IntPtr.Zero) return null;
            return new PageFooter(r);
        }

        /// <summary>
        /// Null on a zero pointer.
        /// </summary>
        public PageHeader InsertPageHeader()
        {
            var r = RawAPI.GRReportInsertPageHeader(this.handle);
            if (r == IntPtr.Zero) return null;
            return new PageHeader(r);
        }

        /// <summary>
        /// The path is passed unchecked, and no result is returned.
        /// </summary>
        public void LoadBackImageFromFile(string PathFile)
        {
            RawAPI.GRReportLoadBackImageFromFile(this.handle, PathFile);
        }

        /// <summary>
        /// Returns the native bool result unchanged.
        /// </summary>
        public bool LoadDataFromURL(string URL)
        {
            return RawAPI.GRReportLoadDataFromURL(this.handle, URL);
        }

        /// <summary>
        /// The XML text is passed unchanged.
        /// </summary>
        public bool LoadDataFromXML(string DataText)
        {
            return RawAPI.GRReportLoadDataFromXML(this.handle, DataText);
        }

        /// <summary>
        /// BinaryObject must not be null, because its NativeHandle is read without a check.
        /// </summary>
        public bool LoadFromBinary(BinaryObject BinaryObject)
        {
            return RawAPI.GRReportLoadFromBinary(this.handle, BinaryObject.NativeHandle);
        }

        /// <summary>
        /// Returns the native success flag.
        /// </summary>
        public bool LoadFromFile(string FileName)
        {
            return RawAPI.GRReportLoadFromFile(this.handle, FileName);
        }

        /// <summary>
        /// The pointer and byte count are passed unchecked, so pData must cover at least ByteCount
        /// readable bytes for the duration of the call.
        /// </summary>
        public bool LoadFromMemory(IntPtr pData, int ByteCount)
        {
            return RawAPI.GRReportLoadFromMemory(this.handle, pData, ByteCount);
        }

        /// <summary>
        /// Returns the native success flag.
        /// </summary>
        public bool LoadFromStr(string Data)
        {
            return RawAPI.GRReportLoadFromStr(this.handle, Data);
        }

        /// <summary>
        /// Returns the native success flag.
        /// </summary>
        public bool LoadFromURL(string URL)
        {
            return RawAPI.GRReportLoadFromURL(this.handle, URL);
        }

        /// <summary>
        /// The path is passed unchecked, and no result is returned.
        /// </summary>
        public void LoadWatermarkFromFile(string PathFile)
        {
            RawAPI.GRReportLoadWatermarkFromFile(this.handle, PathFile);
        }

        /// <summary>
        /// Forwards directly to the native report.
        /// </summary>
        public void LoopPrint()
        {
            RawAPI.GRReportLoopPrint(this.handle);
        }

        /// <summary>
        /// Returns null when the native lookup gives a zero pointer.
        /// </summary>
        public Parameter ParameterByName(string Name)
        {
            var r = RawAPI.GRReportParameterByName(this.handle, Name);
            if (r == IntPtr.Zero) return null;
            return new Parameter(r);
        }

        /// <summary>
        /// The conversion is computed by the native engine for this report; no arithmetic happens
        /// here.
        /// </summary>
        public double PixelsToUnit(int Pixels)
        {
            return RawAPI.GRReportPixelsToUnit(this.handle, Pixels);
        }

        /// <summary>
        /// Returns a new ExportOption wrapper, or null on a zero pointer.
        /// </summary>
        public ExportOption PrepareExport(ExportType ExportType)
        {
            var r = RawAPI.GRReportPrepareExport(this.handle, ExportType);
            if (r == IntPtr.Zero) return null;
            return new ExportOption(r);
        }

        /// <summary>
        /// Returns the native bool result unchanged.
        /// </summary>
        public bool PrepareLoadData()
        {
            return RawAPI.GRReportPrepareLoadData(this.handle);
        }

        /// <summary>
        /// Returns nothing, so success is visible only through events such as PrintEnd or
        /// PrintAborted if they are bound.
        /// </summary>
        public void Print(bool ShowPrintDialog)
        {
            RawAPI.GRReportPrint(this.handle, ShowPrintDialog);
        }

        /// <summary>
        /// DocumentData must not be null, because its NativeHandle is read without a check.
        /// </summary>
        public bool PrintDocumentData(BinaryObject DocumentData)
        {
            return RawAPI.GRReportPrintDocumentData(this.handle, DocumentData.NativeHandle);
        }

        /// <summary>
        /// Both arguments pass through unchanged.
        /// </summary>
        public void PrintEx(PrintGenerateStyle GenerateStyle, bool ShowPrintDialog)
        {
            RawAPI.GRReportPrintEx(this.handle, GenerateStyle, ShowPrintDialog);
        }

        /// <summary>
        /// The caller supplies the BinaryObject, which must not be null; only its native handle is
        /// passed.
        /// </summary>
        public bool SaveToBinary(BinaryObject BinaryObject)
        {
            return RawAPI.GRReportSaveToBinary(this.handle, BinaryObject.NativeHandle);
        }

        /// <summary>
        /// Returns the native success flag.
        /// </summary>
        public bool SaveToFile(string FileName)
        {
            return RawAPI.GRReportSaveToFile(this.handle, FileName);
        }

        /// <summary>
        /// Copies the native text into a new string; a zero pointer gives null.
        /// </summary>
        public string SaveToStr()
        {
            return (Marshal.PtrToStringUni(RawAPI.GRReportSaveToStr(this.handle)));
        }

        /// <summary>
        /// Returns the native double unchanged.
        /// </summary>
        public double SystemVarValue(SystemVarType SystemVar)
        {
            return RawAPI.GRReportSystemVarValue(this.handle, SystemVar);
        }

        /// <summary>
        /// Like SystemVarValue but with a group index, which is passed unchecked.
        /// </summary>
        public double SystemVarValue2(SystemVarType SystemVar, int GroupIndex)
        {
            return RawAPI.GRReportSystemVarValue2(this.handle, SystemVar, GroupIndex);
        }

        /// <summary>
        /// Takes a double and returns a double. PixelsToUnit takes an int, so round-trips may not
        /// give back the same value.
        /// </summary>
        public double UnitToPixels(double UnitValue)
        {
            return RawAPI.GRReportUnitToPixels(this.handle, UnitValue);
        }

        /// <summary>
        /// Forwards directly to the native report.
        /// </summary>
        public void UnprepareExport()
        {
            RawAPI.GRReportUnprepareExport(this.handle);
        }

        /// <summary>
        /// Returns the raw native int status.
        /// </summary>
        public int WebRegisterStatus()
        {
            return RawAPI.GRReportWebRegisterStatus(this.handle);
        }
        /// <summary>
        /// This is the native callback BindEvents registers. reportHandle is ignored because the
        /// instance already holds its report. The event is invoked with no null check, so
        /// Initialize must still have a handler whenever the engine calls back.
        /// </summary>
        private void InitializeImpl(IntPtr reportHandle)
        {
            this.Initialize();
        }

        /// <summary>
        /// Same shape as InitializeImpl: the handle is ignored and FetchRecord is raised directly.
        /// </summary>
        private void FetchRecordImpl(IntPtr reportHandle)
        {
            this.FetchRecord();
        }

        /// <summary>
        /// Raises BeforePostRecord directly, which relies on it still having subscribers.
        /// </summary>
        private void BeforePostRecordImpl(IntPtr reportHandle)
        {
            this.BeforePostRecord();
        }

        /// <summary>
        /// Passes the string from the engine to subscribers unchanged.
        /// </summary>
        private void BeforeSortImpl(IntPtr reportHandle, string str)
        {
            this.BeforeSort(str);
        }

        /// <summary>
        /// Passes the error id and message from the engine on unchanged.
        /// </summary>
        private void RuntimeErrorImpl(IntPtr reportHandle, int errorID, string errorMsg)
        {
            this.RuntimeError(errorID, errorMsg);
        }

        /// <summary>
        /// Raises ProcessBegin directly.
        /// </summary>
        private void ProcessBeginImpl(IntPtr reportHandle)
        {
            this.ProcessBegin();
        }

        /// <summary>
        /// Raises ProcessEnd directly.
        /// </summary>
        private void ProcessEndImpl(IntPtr reportHandle)
        {
            this.ProcessEnd();
        }

        /// <summary>
        /// Builds a new Group around groupHandle on each call, with no zero check, so subscribers
        /// always get a wrapper.
        /// </summary>
        private void GroupBeginImpl(IntPtr reportHandle, IntPtr groupHandle)
        {
            this.GroupBegin(new Group(groupHandle));
        }

        /// <summary>
        /// A new Group wrapper is built per call, as in GroupBeginImpl.
        /// </summary>
        private void GroupEndImpl(IntPtr reportHandle, IntPtr groupHandle)
        {
            this.GroupEnd(new Group(groupHandle));
        }

        /// <summary>
        /// Raises ProcessRecord directly.
        /// </summary>
        private void ProcessRecordImpl(IntPtr reportHandle)
        {
            this.ProcessRecord();
        }

        /// <summary>
        /// Raises GeneratePagesBegin directly.
        /// </summary>
        private void GeneratePagesBeginImpl(IntPtr reportHandle)
        {
            this.GeneratePagesBegin();
        }

        /// <summary>
        /// Raises GeneratePagesEnd directly.
        /// </summary>
        private void GeneratePagesEndImpl(IntPtr reportHandle)
        {
            this.GeneratePagesEnd();
        }

        /// <summary>
        /// Raises PageProcessRecord directly.
        /// </summary>
        private void PageProcessRecordImpl(IntPtr reportHandle)
        {
            this.PageProcessRecord();
        }

        /// <summary>
        /// Raises PageStart directly.
        /// </summary>
        private void PageStartImpl(IntPtr reportHandle)
        {
            this.PageStart();
        }

        /// <summary>
        /// Raises PageEnd directly.
        /// </summary>
        private void PageEndImpl(IntPtr reportHandle)
        {
            this.PageEnd();
        }

        /// <summary>
        /// Builds a new Section wrapper per call, with no zero check.
        /// </summary>
        private void SectionFormatImpl(IntPtr reportHandle, IntPtr sectionHandle)
        {
            this.SectionFormat(new Section(sectionHandle));
        }

        /// <summary>
        /// Builds a new Field wrapper per call, with no zero check.
        /// </summary>
        private void FieldGetDisplayTextImpl(IntPtr reportHandle, IntPtr fieldHandle)
        {
            this.FieldGetDisplayText(new Field(fieldHandle));
        }

        /// <summary>
        /// Builds a new TextBox wrapper per call, with no zero check.
        /// </summary>
        private void TextBoxGetDisplayTextImpl(IntPtr reportHandle, IntPtr textBoxHandle)
        {
            this.TextBoxGetDisplayText(new TextBox(textBoxHandle));
        }

        /// <summary>
        /// Both handles are wrapped anew on every call, so subscribers should not keep these
        /// wrappers expecting reuse.
        /// </summary>
        private void ControlCustomDrawImpl(IntPtr reportHandle, IntPtr controlHandle, IntPtr graphicsHandle)
        {
            this.ControlCustomDraw(new Control(controlHandle), new Graphics(graphicsHandle));
        }

        /// <summary>
        /// Builds a new Chart wrapper per call.
        /// </summary>
        private void ChartRequestDataImpl(IntPtr reportHandle, IntPtr chartHandle)
        {
            this.ChartRequestData(new Chart(chartHandle));
        }

        /// <summary>
        /// Raises PrintBegin directly.
        /// </summary>
        private void PrintBeginImpl(IntPtr reportHandle)
        {
            this.PrintBegin();
        }

        /// <summary>
        /// Raises PrintEnd directly.
        /// </summary>
        private void PrintEndImpl(IntPtr reportHandle)
        {
            this.PrintEnd();
        }

        /// <summary>
        /// Raises PrintAborted directly.
        /// </summary>
        private void PrintAbortedImpl(IntPtr reportHandle)
        {
            this.PrintAborted();
        }

        /// <summary>
        /// The page number from the engine is passed on unchanged.
        /// </summary>
        private void PrintPageImpl(IntPtr reportHandle, int pageNo)
        {
            this.PrintPage(pageNo);
        }

        /// <summary>
        /// Builds a new ExportOption wrapper per call.
        /// </summary>
        private void ExportBeginImpl(IntPtr reportHandle, IntPtr optionHandle)
        {
            this.ExportBegin(new ExportOption(optionHandle));
        }

        /// <summary>
        /// Builds a new ExportOption wrapper per call.
        /// </summary>
        private void ExportEndImpl(IntPtr reportHandle, IntPtr optionHandle)
        {
            this.ExportEnd(new ExportOption(optionHandle));
        }
        #region Events
        /// <summary>
        /// Like every event here, it reaches the engine only if it has handlers when BindEvents
        /// runs.
        /// </summary>
        public event _GeneralEventFun Initialize;
        /// <summary>
        /// Does nothing when _ModulePath is null or empty, or when IsModuleInitialized already
        /// returns true. Example: ConfigModulePath("a") on an uninitialized module calls
        /// InitConfig("a"); a later ConfigModulePath("b") stores "b" but skips InitConfig if the
        /// module then reports itself initialized.
        /// </summary>
        private static void InitConfirm()
        {
            if (!IsModuleInitialized() && _ModulePath != null && _ModulePath != "")
            {
                InitConfig(_ModulePath);
            }
        }

        /// <summary>
        /// Managed-facing handler signatures omit the report handle that the RawAPI callback types
        /// carry; the Impl methods drop it.
        /// </summary>
        public delegate void _GeneralEventFun();

        /// <summary>
        /// Used only by BeforeSort.
        /// </summary>
        public delegate void _StringArgEventFun(string str);

        /// <summary>
        /// Used only by RuntimeError.
        /// </summary>
        public delegate void _RuntimeErrorEventFun(int errorID, string errorMsg);
        /// <summary>
        /// Subscribers must be added before BindEvents for this event to be attached.
        /// </summary>
        public event _GeneralEventFun FetchRecord;
        public event _GeneralEventFun BeforePostRecord;
        public event _StringArgEventFun BeforeSort;
        public event _RuntimeErrorEventFun RuntimeError;
        public event _GeneralEventFun ProcessBegin;
        public event _GeneralEventFun ProcessEnd;
        /// <summary>
        /// Handlers get a Group wrapper built from the native handle.
        /// </summary>
        public delegate void _GroupEventFun(Group group);

        public event _GroupEventFun GroupBegin;
        public event _GroupEventFun GroupEnd;
        public event _GeneralEventFun ProcessRecord;
        public event _GeneralEventFun GeneratePagesBegin;
        public event _GeneralEventFun GeneratePagesEnd;
        public event _GeneralEventFun PageProcessRecord;
        public event _GeneralEventFun PageStart;
        public event _GeneralEventFun PageEnd;
        /// <summary>
        /// Handlers get a Section wrapper built per callback.
        /// </summary>
        public delegate void _SectionEventFun(Section section);

        public event _SectionEventFun SectionFormat;
        /// <summary>
        /// Handlers get a Field wrapper built per callback.
        /// </summary>
        public delegate void _FieldEventFun(Field field);

        public event _FieldEventFun FieldGetDisplayText;
        /// <summary>
        /// Handlers get a TextBox wrapper built per callback.
        /// </summary>
        public delegate void _TextBoxEventFun(TextBox textbox);

        public event _TextBoxEventFun TextBoxGetDisplayText;
        /// <summary>
        /// Handlers get new Control and Graphics wrappers built per callback.
        /// </summary>
        public delegate void _ControlCustomDrawEventFun(Control control, Graphics graphics);

        public event _ControlCustomDrawEventFun ControlCustomDraw;
        /// <summary>
        /// The delegate type and its only event are declared on one line.
        /// </summary>
        public delegate void _ChartEventFun(Chart chart); public event _ChartEventFun ChartRequestData;
        public event _GeneralEventFun PrintBegin;
        public event _GeneralEventFun PrintEnd;
        public event _GeneralEventFun PrintAborted;
        /// <summary>
        /// Used only by PrintPage, which receives the page number.
        /// </summary>
        public delegate void _IntArgEventFun(int val);
        public event _IntArgEventFun PrintPage;
        /// <summary>
        /// Shared by ExportBegin and ExportEnd.
        /// </summary>
        public delegate void _ExportEventFun(ExportOption option);
        public event _ExportEventFun ExportBegin;
        public event _ExportEventFun ExportEnd;

        /// <summary>
        /// Holds every callback delegate handed to native code. Nothing here removes entries, so
        /// each BindEvents call adds to it for the life of the instance.
        /// </summary>
        private readonly List<Delegate> boundEvents = new List<Delegate>();
        /// <summary>
        /// Returns its argument, so a delegate can be stored and passed to a RawAPI call in one
        /// expression.
        /// </summary>
        private T Keep<T>(T d) where T : Delegate { boundEvents.Add(d); return d; }
        /// <summary>
        /// Attaches a callback only for events that have subscribers at the moment of the call. A
        /// handler added later to an event that had none is never reached. A second call registers
        /// the same callbacks again and keeps another set of delegates.
        /// </summary>
        public void BindEvents()
        {
            // Each delegate passed to native code is kept on this instance (Keep), so the engine can
            // call it for as long as the report lives.
            if (BeforePostRecord != null && BeforePostRecord.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventBeforePostRecord2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.BeforePostRecordImpl));
            }
            if (BeforeSort != null && BeforeSort.GetInvocationList().Length != 0)
            {
                // Uses the string-argument native signature, which matches BeforeSortImpl.
                RawAPI.GRAttachEventBeforeSort2(this.NativeHandle, Keep<RawAPI.StringArgEventFun>(this.BeforeSortImpl));
            }
            if (ChartRequestData != null && ChartRequestData.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventChartRequestData2(this.NativeHandle, Keep<RawAPI.ChartEventFun>(this.ChartRequestDataImpl));
            }
            if (ControlCustomDraw != null && ControlCustomDraw.GetInvocationList().Length != 0)
            {
                // This callback receives two native handles, a control and a graphics object.
                RawAPI.GRAttachEventControlCustomDraw2(this.NativeHandle, Keep<RawAPI.ControlCustomDrawEventFun>(this.ControlCustomDrawImpl));
            }
            if (ExportBegin != null && ExportBegin.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventExportBegin2(this.NativeHandle, Keep<RawAPI.ExportEventFun>(this.ExportBeginImpl));
            }
            if (ExportEnd != null && ExportEnd.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventExportEnd2(this.NativeHandle, Keep<RawAPI.ExportEventFun>(this.ExportEndImpl));
            }
            if (FetchRecord != null && FetchRecord.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventFetchRecord2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.FetchRecordImpl));
            }
            if (FieldGetDisplayText != null && FieldGetDisplayText.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventFieldGetDisplayText2(this.NativeHandle, Keep<RawAPI.FieldEventFun>(this.FieldGetDisplayTextImpl));
            }
            if (GeneratePagesBegin != null && GeneratePagesBegin.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventGeneratePagesBegin2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.GeneratePagesBeginImpl));
            }
            if (GeneratePagesEnd != null && GeneratePagesEnd.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventGeneratePagesEnd2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.GeneratePagesEndImpl));
            }
            if (GroupBegin != null && GroupBegin.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventGroupBegin2(this.NativeHandle, Keep<RawAPI.GroupEventFun>(this.GroupBeginImpl));
            }
            if (GroupEnd != null && GroupEnd.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventGroupEnd2(this.NativeHandle, Keep<RawAPI.GroupEventFun>(this.GroupEndImpl));
            }
            if (Initialize != null && Initialize.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventInitialize2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.InitializeImpl));
            }
            if (PageEnd != null && PageEnd.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventPageEnd2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.PageEndImpl));
            }
            if (PageProcessRecord != null && PageProcessRecord.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventPageProcessRecord2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.PageProcessRecordImpl));
            }
            if (PageStart != null && PageStart.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventPageStart2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.PageStartImpl));
            }
            if (PrintAborted != null && PrintAborted.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventPrintAborted2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.PrintAbortedImpl));
            }
            if (PrintBegin != null && PrintBegin.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventPrintBegin2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.PrintBeginImpl));
            }
            if (PrintEnd != null && PrintEnd.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventPrintEnd2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.PrintEndImpl));
            }
            if (PrintPage != null && PrintPage.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventPrintPage2(this.NativeHandle, Keep<RawAPI.IntArgEventFun>(this.PrintPageImpl));
            }
            if (ProcessBegin != null && ProcessBegin.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventProcessBegin2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.ProcessBeginImpl));
            }
            if (ProcessEnd != null && ProcessEnd.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventProcessEnd2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.ProcessEndImpl));
            }
            if (ProcessRecord != null && ProcessRecord.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventProcessRecord2(this.NativeHandle, Keep<RawAPI.GeneralEventFun>(this.ProcessRecordImpl));
            }
            if (RuntimeError != null && RuntimeError.GetInvocationList().Length != 0)
            {
                // Error id and message reach subscribers through RuntimeErrorImpl unchanged.
                RawAPI.GRAttachEventRuntimeError2(this.NativeHandle, Keep<RawAPI.RuntimeErrorEventFun>(this.RuntimeErrorImpl));
            }
            if (SectionFormat != null && SectionFormat.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventSectionFormat2(this.NativeHandle, Keep<RawAPI.SectionEventFun>(this.SectionFormatImpl));
            }
            if (TextBoxGetDisplayText != null && TextBoxGetDisplayText.GetInvocationList().Length != 0)
            {
                RawAPI.GRAttachEventTextBoxGetDisplayText2(this.NativeHandle, Keep<RawAPI.TextBoxEventFun>(this.TextBoxGetDisplayTextImpl));
            }
        }

        #endregion Events
        #endregion

        #region 模块级方法(Global methods)

        //GRInitConfig
        public static void InitConfig(string ModulePath)
        {
            // Called directly, this does not update _ModulePath, so later constructions still use
            // whatever ConfigModulePath stored.
            RawAPI.GRInitConfig(ModulePath);
        }

        //GRSetConsoleMsgAsUTF8
        public static void SetConsoleMsgAsUTF8(bool Val)
        {
            // Module-wide setting that does not depend on any report instance.
            RawAPI.GRSetConsoleMsgAsUTF8(Val);
        }

        //GRIsModuleInitialized
        public static bool IsModuleInitialized()
        {
            // InitConfirm uses this to skip configuration once the module reports itself
            // initialized.
            return RawAPI.GRIsModuleInitialized();
        }

        //GRGetModulePath
        public static string GetModulePath()
        {
            // Copied from the native buffer; a zero pointer gives null.
            return (Marshal.PtrToStringUni(RawAPI.GRGetModulePath()));
        }

        //GRGetModuleInfo
        public static string GetModuleInfo()
        {
            // Copied from the native buffer; a zero pointer gives null.
            return (Marshal.PtrToStringUni(RawAPI.GRGetModuleInfo()));
        }

        //GRGetModuleVersion
        public static string GetModuleVersion()
        {
            // Copied from the native buffer; a zero pointer gives null.
            return (Marshal.PtrToStringUni(RawAPI.GRGetModuleVersion()));
        }

        //GRGenerateBarcodeGraph
        public static string GenerateBarcodeGraph(string BarcodeParams)
        {
            // The parameter string is passed unchanged, and the result is copied into a new
            // string.
            return (Marshal.PtrToStringUni(RawAPI.GRGenerateBarcodeGraph(BarcodeParams)));
        }

        //GRReportCreate
        public static IntPtr ReportCreate()
        {
            // Returns a raw handle that no wrapper owns. The parameterless constructor pairs it
            // with ReportRelease through Release, and direct callers need the same pairing.
            return RawAPI.GRReportCreate();
        }

        //GRReportRelease
        public static void ReportRelease(IntPtr Handle)
        {
            // Frees whatever handle is given; no ownership check happens at this level.
            RawAPI.GRReportRelease(Handle);
        }
        /// <summary>
        /// Stores the path for every later construction, then tries to configure the module at
        /// once.
        /// </summary>
        public static void ConfigModulePath(string ModulePath)
        {
            _ModulePath = ModulePath;
            InitConfirm();
        }
        /// <summary>
        /// Frees the native report only when this instance created it, so wrappers around handles
        /// returned by FiringReport or ParentReport never release a report that another object
        /// owns. The finalizer also calls this method; a zero handle (never created, or already
        /// released, as _Free zeroes it) is skipped.
        /// </summary>
        public void Release()
        {
            if (selfCreated && handle != IntPtr.Zero)
            {
                ReportRelease(this.handle);
            }
            // _Free runs for owning and non-owning wrappers alike; only the native release above
            // depends on ownership.
            this._Free();
        }
        #endregion
    }
}
