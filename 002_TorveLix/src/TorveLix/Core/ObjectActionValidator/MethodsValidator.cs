using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;

namespace TorveLix.Core.ObjectActionValidator
{
    public static class MethodsValidator
    {
        /// <summary>按参数及其对象属性上的验证特性检查 action 参数，不通过时返回 {status:false, message}</summary>
        public static void ActionParamsValidator(ActionExecutingContext context)
        {
            foreach (var parameter in context.ActionDescriptor.Parameters.OfType<ControllerParameterDescriptor>())
            {
                context.ActionArguments.TryGetValue(parameter.Name, out object value);
                var results = new List<ValidationResult>();
                var attributes = parameter.ParameterInfo.GetCustomAttributes<ValidationAttribute>(true);
                if (Validator.TryValidateValue(value, new ValidationContext(value ?? parameter) { MemberName = parameter.Name, DisplayName = parameter.Name }, results, attributes)
                    && (value == null || value is string || !value.GetType().IsClass || Validator.TryValidateObject(value, new ValidationContext(value), results, true)))
                    continue;
                context.Result = new JsonResult(new { status = false, message = results[0].ErrorMessage });
                return;
            }
        }
    }
}
