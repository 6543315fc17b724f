/*
 * Before every action, this works out which generic table the request targets and stores its name
 * in GenericTableAsyncLocal, so services later in the same request can read it. The name comes
 * from the TableName property of a PageDataOptions or SaveModel argument, or else from the
 * tableName query value. If the name is missing, or matches zero or several TableInfo entries, the
 * action is stopped with a JSON result carrying status false. Past that point, each branch ends in
 * base.OnActionExecuting, after checks for anonymous access, super admin and an
 * ApiActionPermissionAttribute.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Reflection;
using TorveLix.Core.Controllers.Basic;
using TorveLix.Core.Dapper;
using TorveLix.Core.DBManager;
using TorveLix.Core.Enums;
using TorveLix.Core.Filters;
using TorveLix.Core.ManageUser;
using TorveLix.Core.UserManager;
using TorveLix.Core.Utilities;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.Generic
{
    [JWTAuthorize]
    [ApiController] 
    public class GenericBaseController : VolController
    { 
        public GenericBaseController()
        { 
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // 每个请求开始时清除AsyncLocal缓存，防止异步执行上下文复用导致的数据串扰
            GenericTableAsyncLocal.Clear();

            string TableName = null;

            // 1. 优先级1: 从Action参数中获取tableName
            if (context.ActionArguments?.Count > 0)
            {
                // 查找包含tableName属性的参数对象
                foreach (var argument in context.ActionArguments.Values.Where(argument => argument != null))
                {
                    // Matching is by exact runtime type, so subclasses of these models are not
                    // read. Each match overwrites TableName, so with two matching arguments the
                    // later one wins, even when its value is null.
                    var argumentType = argument.GetType();
                    // 检查是否为PageDataOptions或SaveModel类型
                    if (argumentType == typeof(PageDataOptions) ||
                        argumentType == typeof(SaveModel))
                    {
                        // The property is found by name on the argument's own type; if a type has
                        // no such property, GetProperty returns null and that argument is skipped.
                        var tableNameProperty = argumentType.GetProperty(nameof(PageDataOptions.TableName));
                        if (tableNameProperty != null)
                        {
                            TableName = tableNameProperty.GetValue(argument)?.ToString();
                        }
                    }
                }
            }

            // 2. 优先级2: 回退到query参数(兼容GET请求和特殊场景)
            if (string.IsNullOrEmpty(TableName))
            {
                // The query value converts implicitly from StringValues: an absent key gives null,
                // and repeated keys are joined with commas, so tableName=A&tableName=B gives
                // "A,B", which then fails the lookup below.
                TableName = HttpContext.Request.Query["tableName"];
            }

            // 检查是否存在非空参数且table参数为空
            if (string.IsNullOrEmpty(TableName))
            {
                // Setting context.Result stops the action from running, and the response becomes
                // this JSON.
                context.Result =GetResult( context, $"缺少参数table,请检查代码生成器生器Sys_TableInfo、Sys_TableColumn是否有当前表配置，或菜单设置的表名是否正确");
                return;
            }

           // Counting every match, instead of taking the first, lets the two checks below reject
           // both a missing and a duplicated configuration.
           var tableInfoList = TableColumnContext.TableInfo.Where(x=>x.TableName== TableName).ToList();

           if (tableInfoList.Count == 0)
           {
               context.Result =GetResult( context, "未找到表【" +  TableName+ "】 配置信息,请检查代码生成器配置是否存在当前表");
               return;
           } 
           if (tableInfoList.Count > 1)
           {
               context.Result =GetResult( context, "表【" +  TableName+ "】 存在多个配置信息,请检查代码生成器配置是否重复");
               return;
           }

            //设置当前表全局上下文
            GenericTableAsyncLocal.CurrentTableName = TableName;


            // 检查如果这是一个匿名请求，则返回结果
            if (context.Filters.Any(item => item is IAllowAnonymousFilter))
            {
                base.OnActionExecuting(context);
                return;
            }

            // Super administrators go straight to the base handler, without the permission
            // attribute lookup.
            if (UserContext.Current.IsSuperAdmin)
            {

                base.OnActionExecuting(context);
                return;
            }

            // 从当前执行的ActionDescriptor中获取ActionName
            var actionDescriptor = context.ActionDescriptor as ControllerActionDescriptor;
            // Only controller actions expose MethodInfo and ControllerTypeInfo, so any other
            // descriptor goes straight to the base handler.
            if (actionDescriptor == null)
            {
                base.OnActionExecuting(context);
                return;
            }

            // 从方法或控制器上获取ActionPermissionAttribute
            var actionPermissionAttribute =
                actionDescriptor.MethodInfo.CustomAttributes
                    .FirstOrDefault(a => a.AttributeType == typeof(ApiActionPermissionAttribute))
                ?? actionDescriptor.ControllerTypeInfo.CustomAttributes
                    .FirstOrDefault(a => a.AttributeType == typeof(ApiActionPermissionAttribute));

            // The attribute is read from the action method first, and from the controller type
            // only when the method has none.
            if (actionPermissionAttribute == null)
            {
                base.OnActionExecuting(context);
                return;
            }

            var actionPermissionOption = default(ActionPermissionOptions);
            // Constructor arguments are read as metadata, without creating the attribute; the
            // first non-null argument of type ActionPermissionOptions is kept.
            foreach (var argument in actionPermissionAttribute.ConstructorArguments)
            {
                if (argument.ArgumentType == typeof(ActionPermissionOptions))
                {
                    if (argument.Value != null)
                    {
                        actionPermissionOption = (ActionPermissionOptions)argument.Value;
                        break;
                    }
                }
            }

            if (object.Equals(actionPermissionOption, default(ActionPermissionOptions)))
            {
                base.OnActionExecuting(context);
                return;
            }

            base.OnActionExecuting(context);
            return;


            
        }
        /// <summary>
        /// 未授权访问接口后返回的Json
        /// 响应 状态返回的 status=false
        /// </summary>
        /// <param name="context"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private IActionResult GetResult(ActionExecutingContext context, string message)
        {
            // Json sets no status code, so the failure is sent as HTTP 200, and callers must check
            // status false in the body.
            return Json(new { status = false, message });
        }

    }
    
}
