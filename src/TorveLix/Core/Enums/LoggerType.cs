/*
 * Categories a log entry can be recorded under.
 */
namespace TorveLix.Core.Enums
{
    public enum LoggerType
    {
        Info,
        Error,
        Add,
        Audit
    }
}
