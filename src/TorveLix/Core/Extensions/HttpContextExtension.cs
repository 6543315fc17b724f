/*
 * Reads request values and resolves services from an HttpContext.
 */
using Microsoft.AspNetCore.Http;

namespace TorveLix.Core.Extensions
{
    public static class HttpContextExtension
    {
        /// <summary>取 query 或 form 中的值</summary>
        public static string Request(this HttpContext context, string key)
        {
            // A null context gives null; the form is read only when the query value is empty and
            // the body has a form content type.
            string value = context?.Request.Query[key];
            if (string.IsNullOrEmpty(value) && context?.Request.HasFormContentType == true)
                value = context.Request.Form[key];
            return value;
        }

        /// <summary>
        /// Returns null when the service is not registered or is not a T.
        /// </summary>
        public static T GetService<T>(this HttpContext context) where T : class => context.RequestServices.GetService(typeof(T)) as T;
    }
}
