/*
 * MVC action filter that runs MethodsValidator.ActionParamsValidator on each action's context
 * before the action executes; the after-execution hook does nothing.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using TorveLix.Core.ObjectActionValidator;

namespace TorveLix.Core.Filters
{
    public class ActionExecuteFilter : IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext context)
        {
            MethodsValidator.ActionParamsValidator(context);
        }
        public void OnActionExecuted(ActionExecutedContext context)
        { }
    }
}
