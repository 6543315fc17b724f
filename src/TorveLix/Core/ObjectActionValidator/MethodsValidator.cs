/*
 * Action-filter helper that replaces the action result with a JSON error when model validation
 * fails.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace TorveLix.Core.ObjectActionValidator
{
    public static class MethodsValidator
    {
        /// <summary>action 参数（及其对象属性）的验证特性未通过时返回 {status:false, message}</summary>
        public static void ActionParamsValidator(ActionExecutingContext context)
        {
            if (context.ModelState.IsValid) return;
            var error = context.ModelState.Values.SelectMany(x => x.Errors).First();
            // Only the first error is reported, an error with no text falls back to its
            // exception's message, and setting Result keeps the action from running.
            context.Result = new JsonResult(new { status = false, message = string.IsNullOrEmpty(error.ErrorMessage) ? error.Exception?.Message : error.ErrorMessage });
        }
    }
}
