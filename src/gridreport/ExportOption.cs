/*
 * Wraps native export-option objects in managed classes whose properties pass the stored handle to
 * RawAPI functions and convert what comes back. ExportOption holds the general settings: the
 * export type, the output file name and the mail subject, text and recipients. It also hands out
 * format-specific option objects, each built from a further native handle, or null when that
 * handle is zero. E2HTMOption and E2RTFOption extend E2CellOption with an HTML picture path and
 * RTF author and creator strings. Native strings are read as UTF-16 pointers with
 * Marshal.PtrToStringUni.
 */
using System;
using System.Runtime.InteropServices;

namespace gridreport
{
    /// <summary>
    /// 表示e2输出设置
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class ExportOption : Base
    {
        /// <summary>
        /// Passes the native handle to the base constructor, and every property below reads it back
        /// as this.handle, so a wrapper is usable only while that handle is.
        /// </summary>
        public ExportOption(IntPtr _handle) : base(_handle)
        {

        }
        /// <summary>
        /// 单元格对象
        /// </summary>
        public E2CellOption AsE2CellOption
        {
            get
            {
                // Each read builds a new wrapper, so two reads give distinct managed objects even
                // when the native side returns the same handle, and comparing them by reference
                // tells nothing.
                IntPtr tempHandle = RawAPI.GRExportOptionGetAsE2CellOption(this.handle);
                // A zero handle becomes null rather than a wrapper around IntPtr.Zero, so callers
                // must check for null before use; every As property below follows this same
                // pattern.
                if (tempHandle == IntPtr.Zero)
                {
                    return null;
                }
                return new E2CellOption(tempHandle);
            }

        }
        /// <summary>
        /// Excel转CSV的设置
        /// </summary>
        public E2CSVOption AsE2CSVOption
        {
            get
            {
                IntPtr tempHandle = RawAPI.GRExportOptionGetAsE2CSVOption(this.handle);
                if (tempHandle == IntPtr.Zero)
                {
                    return null;
                }
                return new E2CSVOption(tempHandle);
            }

        }
        /// <summary>
        /// Excel转HTML的设置
        /// </summary>
        public E2HTMOption AsE2HTMOption
        {
            get
            {
                IntPtr tempHandle = RawAPI.GRExportOptionGetAsE2HTMOption(this.handle);
                if (tempHandle == IntPtr.Zero)
                {
                    return null;
                }
                return new E2HTMOption(tempHandle);
            }

        }
        /// <summary>
        /// Excel转图片的设置
        /// </summary>
        public E2IMGOption AsE2IMGOption
        {
            get
            {
                IntPtr tempHandle = RawAPI.GRExportOptionGetAsE2IMGOption(this.handle);
                if (tempHandle == IntPtr.Zero)
                {
                    return null;
                }
                return new E2IMGOption(tempHandle);
            }

        }
        /// <summary>
        /// Excel转PDF的设置
        /// </summary>
        public E2PDFOption AsE2PDFOption
        {
            get
            {
                IntPtr tempHandle = RawAPI.GRExportOptionGetAsE2PDFOption(this.handle);
                if (tempHandle == IntPtr.Zero)
                {
                    return null;
                }
                return new E2PDFOption(tempHandle);
            }

        }
        /// <summary>
        /// Excel转RTF的设置
        /// </summary>
        public E2RTFOption AsE2RTFOption
        {
            get
            {
                IntPtr tempHandle = RawAPI.GRExportOptionGetAsE2RTFOption(this.handle);
                if (tempHandle == IntPtr.Zero)
                {
                    return null;
                }
                return new E2RTFOption(tempHandle);
            }

        }
        /// <summary>
        /// Excel转TXT的设置
        /// </summary>
        public E2TXTOption AsE2TXTOption
        {
            get
            {
                IntPtr tempHandle = RawAPI.GRExportOptionGetAsE2TXTOption(this.handle);
                if (tempHandle == IntPtr.Zero)
                {
                    return null;
                }
                return new E2TXTOption(tempHandle);
            }

        }
        /// <summary>
        /// 服务器端打印到Excel的设置
        /// </summary>
        public E2XLSOption AsE2XLSOption
        {
            get
            {
                IntPtr tempHandle = RawAPI.GRExportOptionGetAsE2XLSOption(this.handle);
                if (tempHandle == IntPtr.Zero)
                {
                    return null;
                }
                return new E2XLSOption(tempHandle);
            }

        }
        /// <summary>
        /// 输出类型
        /// </summary>
        public ExportType ExportType
        {
            get
            {
                // The native value is returned without conversion, and with no setter the export
                // type cannot be changed through this wrapper.
                return RawAPI.GRExportOptionGetExportType(this.handle);

            }

        }
        /// <summary>
        /// 输出文件名
        /// </summary>
        public string FileName
        {
            get
            {

                // Marshal.PtrToStringUni copies the UTF-16 text up to its terminator into a new
                // managed string and gives null for a zero pointer; the native pointer is not
                // released here.
                return Marshal.PtrToStringUni(RawAPI.GRExportOptionGetFileName(this.handle));

            }
            set
            {
                // The value goes to RawAPI unchecked, so null or empty strings reach native code
                // as they are.
                RawAPI.GRExportOptionSetFileName(this.handle, value);
            }
        }
        /// <summary>
        /// 邮件主题
        /// </summary>
        public string MailSubject
        {
            get
            {

                return Marshal.PtrToStringUni(RawAPI.GRExportOptionGetMailSubject(this.handle));

            }
            set
            {
                RawAPI.GRExportOptionSetMailSubject(this.handle, value);
            }
        }
        /// <summary>
        /// 邮件内容
        /// </summary>
        public string MailText
        {
            get
            {

                return Marshal.PtrToStringUni(RawAPI.GRExportOptionGetMailText(this.handle));

            }
            set
            {
                RawAPI.GRExportOptionSetMailText(this.handle, value);
            }
        }
        /// <summary>
        /// 邮件收件人, 多个地址使用分号(;)分割
        /// </summary>
        public string MailTo
        {
            get
            {

                // Several recipients travel as one semicolon-separated string, for example "a;b"
                // for two; the wrapper neither splits nor validates it.
                return Marshal.PtrToStringUni(RawAPI.GRExportOptionGetMailTo(this.handle));

            }
            set
            {
                RawAPI.GRExportOptionSetMailTo(this.handle, value);
            }
        }


    }
    /// <summary>
    /// 表示Excel输出Html的设置
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class E2HTMOption : E2CellOption
    {
        /// <summary>
        /// ExportOption.AsE2HTMOption builds this type from the handle the native side returns. It
        /// inherits the cell-level settings from E2CellOption.
        /// </summary>
        public E2HTMOption(IntPtr _handle) : base(_handle)
        {

        }


        /// <summary>
        /// 图片保存路径
        /// </summary>
        public string PicturePath
        {
            get
            {

                return Marshal.PtrToStringUni(RawAPI.GRE2HTMOptionGetPicturePath(this.handle));

            }
            set
            {
                // The path is passed on without any check that it exists or can be written.
                RawAPI.GRE2HTMOptionSetPicturePath(this.handle, value);

            }
        }

    }
    /// <summary>
    /// 表示Excel输出Rtf的设置
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class E2RTFOption : E2CellOption
    {
        /// <summary>
        /// ExportOption.AsE2RTFOption builds this type from the handle the native side returns.
        /// Cell-level settings come from E2CellOption, and only the two document strings below are
        /// added.
        /// </summary>
        public E2RTFOption(IntPtr _handle) : base(_handle)
        {

        }
        /// <summary>
        /// 小节的作者
        /// </summary>
        public string Author
        {
            get
            {

                return Marshal.PtrToStringUni(RawAPI.GRE2RTFOptionGetAuthor(this.handle));

            }
            set
            {
                // Author and Creator use separate RawAPI calls, so each has to be set on its own.
                RawAPI.GRE2RTFOptionSetAuthor(this.handle, value);
            }
        }
        /// <summary>
        /// 文档创建者
        /// </summary>
        public string Creator
        {
            get
            {

                return Marshal.PtrToStringUni(RawAPI.GRE2RTFOptionGetCreator(this.handle));

            }
            set
            {
                RawAPI.GRE2RTFOptionSetCreator(this.handle, value);

            }
        }
    }

}
