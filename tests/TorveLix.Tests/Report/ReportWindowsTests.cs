/*
 * Exercises the ReportWindows wrapper around a native report engine. The tests cover loading and
 * saving templates, binding XML data and parameters, exporting directly or through a prepared
 * option, generating documents, and raising managed events from native callbacks. Loaded returns a
 * report with a one-line template and two data rows, which several tests start from. Some tests
 * force garbage collection to show that handle ownership and event bindings survive finalization.
 */
using System.Runtime.CompilerServices;
using gridreport;
using TorveLix.Core.Report.PInvokeWindows;
using Xunit;

namespace TorveLix.Tests.Report
{
    /// <summary>The report wrapper against the engine stand-in stubs/gridreport (libgridreport.so).</summary>
    public class ReportWindowsTests
    {
        /// <summary>
        /// Two rows, so RecordCount is 2 and the exports list Ann with 2 and Bob with 5.
        /// </summary>
        const string Xml = "<?xml version=\"1.0\"?><xml><row><Name>Ann</Name><Qty>2</Qty></row><row><Name>Bob</Name><Qty>5</Qty></row></xml>";

        static ReportWindows Loaded()
        {
            var r = new ReportWindows();
            Assert.True(r.LoadFromStr("Title=Sales\n"));
            Assert.True(r.LoadDataFromXML(Xml));
            return r;
        }

        [Fact]
        public void ModuleIsConfiguredAndAnswers()
        {
            var dir = Path.GetTempPath();
            ReportWindows.ConfigModulePath(dir);
            Assert.True(ReportWindows.IsModuleInitialized());
            Assert.Equal(dir, ReportWindows.GetModulePath());
            Assert.Contains("gridreport", ReportWindows.GetModuleInfo());
            Assert.False(string.IsNullOrEmpty(ReportWindows.GetModuleVersion()));
        }

        /// <summary>
        /// Kept out of line so both wrappers become unreachable when it returns, which lets the
        /// caller's collection finalize them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void CreateWrapRelease()
        {
            // A wrapper built from an existing handle doesn't own it. Releasing the wrapper clears
            // only its own handle, and the owner still reads back its Title. Releasing the owner
            // clears its handle, and a second Release call is accepted.
            var r = new ReportWindows { Title = "Own" };
            Assert.NotEqual(IntPtr.Zero, r.NativeHandle);
            var wrap = new ReportWindows(r.NativeHandle);
            wrap.Release();
            Assert.Equal(IntPtr.Zero, wrap.NativeHandle);
            Assert.Equal("Own", r.Title);
            r.Release();
            Assert.Equal(IntPtr.Zero, r.NativeHandle);
            r.Release();
        }

        [Fact]
        public void ReportIsCreatedReleasedOnceAndWrappedWithoutOwning()
        {
            CreateWrapRelease();
            // Runs the finalizers of the already released owner and the wrapper within this test.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        [Fact]
        public void TemplateLoadsChangesAndSavesBack()
        {
            var r = new ReportWindows();
            // The template is made of key=value lines. Unit=2 reads back as Unit.Inch.
            Assert.True(r.LoadFromStr("Title=Sales\nUnit=2\n"));
            Assert.Equal("Sales", r.Title);
            Assert.Equal(Unit.Inch, r.Unit);
            r.Author = "Ann";
            r.ShowMoneyWidth = 1.5;
            var file = Path.GetTempFileName();
            // Values set through properties are written by both SaveToFile and SaveToStr, and a
            // second report loaded from the file reads the same four values back. LoadFromFile on
            // a missing path returns false.
            Assert.True(r.SaveToFile(file));
            Assert.Contains("Author=Ann", r.SaveToStr());
            var back = new ReportWindows();
            Assert.True(back.LoadFromFile(file));
            Assert.Equal(("Sales", "Ann", 1.5, Unit.Inch), (back.Title, back.Author, back.ShowMoneyWidth, back.Unit));
            Assert.False(back.LoadFromFile(file + ".none"));
        }

        [Fact]
        public void XmlDataAndParametersBind()
        {
            var r = Loaded();
            Assert.True(r.DataLoaded);
            Assert.Equal(2, r.SystemVarValue(SystemVarType.RecordCount));
            // Malformed XML makes the load return false. ParameterByName returns a wrapper with
            // the same native handle as the added parameter, and null for an unknown name.
            Assert.False(r.LoadDataFromXML("<xml><row>"));
            var p = r.AddParameter("Year", ParameterDataType.Integer);
            Assert.Equal(p.NativeHandle, r.ParameterByName("Year").NativeHandle);
            Assert.Null(r.ParameterByName("Month"));
        }

        [Fact]
        public void ExportsToFileThroughOptionsAndToBinary()
        {
            var r = Loaded();
            var file = Path.GetTempFileName();
            // The CSV export writes the template title line, then one comma-separated line per
            // row: "Sales", "Ann,2", "Bob,5".
            Assert.True(r.ExportDirect(ExportType.CSV, file, false, false));
            Assert.Equal("Sales\nAnn,2\nBob,5\n", File.ReadAllText(file));

            // PrepareExport creates the option object that Export then uses. The HTML-specific
            // view accepts PicturePath even though the export type is TXT. After UnprepareExport,
            // Export returns false.
            var option = r.PrepareExport(ExportType.TXT);
            option.FileName = file;
            option.AsE2HTMOption.PicturePath = "pics";
            Assert.Equal((file, ExportType.TXT, "pics"), (option.FileName, option.ExportType, option.AsE2HTMOption.PicturePath));
            Assert.NotNull(option.AsE2TXTOption);
            Assert.True(r.Export(false));
            Assert.Contains("Ann\t2", File.ReadAllText(file));
            Assert.NotNull(r.ExportToBinaryObject());
            r.UnprepareExport();
            Assert.False(r.Export(false));

            // Exporting directly to a binary object needs no prepared option.
            Assert.NotNull(r.ExportDirectToBinaryObject(ExportType.PDF));
        }

        [Fact]
        public void DocumentDataIsGenerated()
        {
            var r = Loaded();
            Assert.NotNull(r.GenerateDocumentData());
            var file = Path.GetTempFileName();
            r.GenerateDocumentFile(file);
            // Document output separates fields with tabs rather than commas.
            Assert.Equal("Sales\nAnn\t2\nBob\t5\n", File.ReadAllText(file));
        }

        [Fact]
        public void BoundEventsFireAfterGarbageCollection()
        {
            // Handlers are attached before BindEvents, and the repeated collections afterwards
            // show the native callbacks stay reachable. Good XML fires FetchRecord, bad XML fires
            // RuntimeError with id 1 and a message, and an export fires begin with its file name
            // and then end, in that order.
            var r = new ReportWindows();
            var seen = new List<string>();
            r.FetchRecord += () => seen.Add("fetch");
            r.RuntimeError += (id, msg) => seen.Add(id + " " + msg);
            r.ExportBegin += o => seen.Add("begin " + o.FileName);
            r.ExportEnd += o => seen.Add("end");
            r.BindEvents();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.True(r.LoadDataFromXML(Xml));
            Assert.False(r.LoadDataFromXML("<xml>"));
            var file = Path.GetTempFileName();
            r.ExportDirect(ExportType.TXT, file, false, false);
            Assert.Equal(new[] { "fetch", "1 XML data is not well formed", "begin " + file, "end" }, seen);
        }
    }
}
