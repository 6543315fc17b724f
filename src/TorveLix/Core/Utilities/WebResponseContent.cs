/*
 * Carries an API result as status, message and data. OK and Error change the same instance and
 * return it, so calls chain, as in Instance.Error("x").
 */
using TorveLix.Core.Enums;

namespace TorveLix.Core.Utilities
{
    /// <summary>接口返回结果</summary>
    public class WebResponseContent
    {
        public WebResponseContent()
        {
        }

        public WebResponseContent(bool status)
        {
            Status = status;
        }

        public bool Status { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }

        /// <summary>每次取得新的实例</summary>
        public static WebResponseContent Instance => new WebResponseContent();

        /// <summary>
        /// Stores the message as given, without translation, and replaces Data even when data is
        /// null.
        /// </summary>
        public WebResponseContent OK(string message = null, object data = null, bool hasToken = false)
        {
            Status = true;
            Message = message;
            Data = data;
            return this;
        }

        public WebResponseContent OK(ResponseType responseType, bool translate = true)
        {
            // Translation happens here once, because OK(string) does not translate again.
            return OK(Translate(GetMessage(responseType), translate));
        }

        /// <summary>
        /// Unlike OK(string), this translates the message unless translate is false, and it leaves
        /// Data unchanged.
        /// </summary>
        public WebResponseContent Error(string message = null, bool translate = true)
        {
            Status = false;
            Message = Translate(message, translate);
            return this;
        }

        public WebResponseContent Error(ResponseType responseType)
        {
            // Always translated, because Error(string)'s default translate of true applies.
            return Error(GetMessage(responseType));
        }

        private static string Translate(string message, bool translate) => translate ? LanguageContainer.Translator(message) : message;

        /// <summary>
        /// Values not listed fall back to the enum name, which is then translated like any other
        /// text.
        /// </summary>
        private static string GetMessage(ResponseType responseType) => responseType switch
        {
            ResponseType.SaveSuccess => "保存成功",
            ResponseType.EidtSuccess => "编辑成功",
            ResponseType.DelSuccess => "删除成功",
            ResponseType.KeyError => "主键不正确",
            _ => responseType.ToString()
        };
    }
}
