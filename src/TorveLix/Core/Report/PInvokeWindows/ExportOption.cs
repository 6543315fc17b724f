/*
 * Wraps a native export-option handle and exposes its settings as managed properties, with each
 * getter and setter forwarding that handle to a RawAPI call. The As* properties return a
 * format-specific option wrapper (cell, CSV, HTML, image, PDF, RTF, text, XLS) built on the
 * pointer the native side hands back. String properties convert between native UTF-16 pointers and
 * managed strings. No state is cached: every read goes to the native object again.
 */
using System;
using System.Runtime.InteropServices;

namespace TorveLix.Core.Report.PInvokeWindows
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class ExportOption : Base
    {
        /// <summary>
        /// The handle goes to the base class, and every member here reads it back to address the
        /// native object.
        /// </summary>
        public ExportOption(IntPtr _handle) : base(_handle) { }

        public E2CellOption AsE2CellOption
        {
            get
            {
                // A zero pointer becomes null rather than a wrapper around an invalid handle, so
                // callers must null-check each As* result; the other As* getters follow the same
                // rule.
                IntPtr result = RawAPI.GRExportOptionGetAsE2CellOption(handle);
                if (result == IntPtr.Zero) return null;
                else return new E2CellOption(result);
            }
        }

        public E2CSVOption AsE2CSVOption
        {
            get
            {
                IntPtr result = RawAPI.GRExportOptionGetAsE2CSVOption(handle);
                if (result == IntPtr.Zero) return null;
                else return new E2CSVOption(result);
            }
        }

        public E2HTMOption AsE2HTMOption
        {
            get
            {
                IntPtr result = RawAPI.GRExportOptionGetAsE2HTMOption(handle);
                if (result == IntPtr.Zero) return null;
                else return new E2HTMOption(result);
            }
        }

        public E2IMGOption AsE2IMGOption
        {
            get
            {
                IntPtr result = RawAPI.GRExportOptionGetAsE2IMGOption(handle);
                if (result == IntPtr.Zero) return null;
                else return new E2IMGOption(result);
            }
        }

        public E2PDFOption AsE2PDFOption
        {
            get
            {
                IntPtr result = RawAPI.GRExportOptionGetAsE2PDFOption(handle);
                if (result == IntPtr.Zero) return null;
                else return new E2PDFOption(result);
            }
        }

        public E2RTFOption AsE2RTFOption
        {
            get
            {
                IntPtr result = RawAPI.GRExportOptionGetAsE2RTFOption(handle);
                if (result == IntPtr.Zero) return null;
                else return new E2RTFOption(result);
            }
        }

        public E2TXTOption AsE2TXTOption
        {
            get
            {
                IntPtr result = RawAPI.GRExportOptionGetAsE2TXTOption(handle);
                if (result == IntPtr.Zero) return null;
                else return new E2TXTOption(result);
            }
        }

        public E2XLSOption AsE2XLSOption
        {
            get
            {
                IntPtr result = RawAPI.GRExportOptionGetAsE2XLSOption(handle);
                if (result == IntPtr.Zero) return null;
                else return new E2XLSOption(result);
            }
        }

        /// <summary>
        /// Read live from the native object on every access, so a change made elsewhere shows up on
        /// the next call.
        /// </summary>
        public gridreport.ExportType ExportType { get { return RawAPI.GRExportOptionGetExportType(handle); } }

        public string FileName
        {
            // PtrToStringUni copies UTF-16 characters up to the terminator, and a zero pointer
            // yields null instead of an empty string.
            get { return Marshal.PtrToStringUni(RawAPI.GRExportOptionGetFileName(handle)); }
            // The value is passed on with no check here.
            set { RawAPI.GRExportOptionSetFileName(handle, value); }
        }

        /// <summary>
        /// The three mail properties use the same get/set pattern as FileName.
        /// </summary>
        public string MailSubject
        {
            get { return Marshal.PtrToStringUni(RawAPI.GRExportOptionGetMailSubject(handle)); }
            set { RawAPI.GRExportOptionSetMailSubject(handle, value); }
        }

        public string MailText
        {
            get { return Marshal.PtrToStringUni(RawAPI.GRExportOptionGetMailText(handle)); }
            set { RawAPI.GRExportOptionSetMailText(handle, value); }
        }

        public string MailTo
        {
            get { return Marshal.PtrToStringUni(RawAPI.GRExportOptionGetMailTo(handle)); }
            set { RawAPI.GRExportOptionSetMailTo(handle, value); }
        }
    }
}
