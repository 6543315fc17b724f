namespace TorveLix.Core
{

    /// <summary>
    /// The values run from 1 to 7, so default(LangType) is 0 and matches no language.
    /// </summary>
    public enum LangType
    {
        /// <summary>
        /// 简体中文
        /// </summary>
        简体中文 = 1,
        /// <summary>
        /// 繁体中文
        /// </summary>
        繁体中文 = 2,
        /// <summary>
        /// 英文
        /// </summary>
        英文 = 3,
        /// <summary>
        /// 法文
        /// </summary>
        法语 = 4,
        /// <summary>
        /// 西班牙语
        /// </summary>
        西班牙语 = 5,


        /// <summary>
        /// 俄语
        /// </summary>
        俄语 = 6,
        /// <summary>
        /// 阿拉伯语
        /// </summary>
        阿拉伯语 = 7,

    }

    /// <summary>
    /// Lowercase language codes, with a region only for the two Chinese forms. 越南语 "vi" has no
    /// LangType member, so not every code maps to a number.
    /// </summary>
    public struct LangConst
    {
        /// <summary>
        /// 简体中文
        /// </summary>
        public const string 简体中文 = "zh-cn";
        /// <summary>
        /// 繁体中文
        /// </summary>
        public const string 繁体中文 = "zh-tw";
        /// <summary>
        /// 英文
        /// </summary>
        public const string 英文 = "en";
        /// <summary>
        /// 法文
        /// </summary>
        public const string 法语 = "fr";

        /// <summary>
        /// 西班牙语
        /// </summary>
        public const string 西班牙语 = "es";

        /// <summary>
        /// 阿拉伯语
        /// </summary>
        public const string 阿拉伯语 = "ar";
        /// <summary>
        /// 俄语
        /// </summary>
        public const string 俄语 = "ru";
        /// <summary>
        /// 越南语
        /// </summary>
        public const string 越南语 = "vi";


    }
}
