/*
 * String helpers: GetDateTime yields null for text that does not parse, such as "abc", and
 * ReplacePath turns backslashes into slashes and leaves null as null.
 */
namespace TorveLix.Core.Extensions
{
    public static class StringExtension
    {
        public static DateTime? GetDateTime(this string value) => DateTime.TryParse(value, out DateTime date) ? date : null;

        /// <summary>统一路径分隔符</summary>
        public static string ReplacePath(this string path) => path?.Replace('\\', '/');
    }
}
