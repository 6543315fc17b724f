/*
 * Text helpers: Translator returns its input unchanged, and TranslatorFormat fills "{$ts}"
 * placeholders in order from the arguments.
 */
using System.Text.RegularExpressions;

namespace TorveLix.Core
{
    /// <summary>界面文字：返回文字本身，{$ts} 依次填入参数</summary>
    public static class LanguageContainer
    {
        public static string Translator(string text) => text;

        public static string TranslatorFormat(string text, params object[] args)
        {
            if (text == null || args == null) return text;
            int i = 0;
            // The pattern is escaped because "$" and "{" are regex metacharacters; placeholders
            // beyond the arguments stay as they are, e.g. "{$ts} of {$ts}" with the single
            // argument 3 gives "3 of {$ts}".
            return Regex.Replace(text, Regex.Escape("{$ts}"), m => i < args.Length ? args[i++]?.ToString() : m.Value);
        }

        public static string TranslatorReplace(string text, params object[] args) => TranslatorFormat(text, args);
    }
}
