namespace gridreport
{
    // Values start at 1 like the sibling enums; the stand-in in stubs/gridreport reads the same numbers.
    public enum ExportType { XLS = 1, TXT, HTM, RTF, PDF, CSV, IMG }
    public enum DocType { Report = 1, Document }
    public enum PrintGenerateStyle { Default = 1, OnePass, TwoPass }
    public enum PictureAlignment { TopLeft = 1, Center, BottomRight }
    public enum PictureSizeMode { Clip = 1, Stretch, Zoom, Tile }
    public enum ParameterDataType { String = 1, Integer, Float, Boolean, DateTime }
    public enum SystemVarType { RecordCount = 1, RecordNo, PageCount, PageNumber }
}
