/*
 * Gates login and admin-only endpoints on licence state. CanLogin admits an administrator account
 * whatever the licence says; any other account needs the status to be Valid or Expired.
 * LicenseAdminAttribute attaches LicenseAdminFilter. That filter returns 401 for unauthenticated
 * requests and 403 unless the resolved UserContext is an enabled administrator whose stored token
 * equals the request's header token.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using TorveLix.Core.ManageUser;
using TorveLix.Core.Configuration;

namespace TorveLix.Core.Licensing;

public static class LicenseAccess
{
    public const string UnregisteredLoginMessage = "系统未授权，请联系管理员处理！";

    public static bool CanLogin(string account, LicenseStatus status)
    {
        return LicenseProtocol.IsAdministrator(account) || status.State is "Valid" or "Expired";
    }

    public static bool IsAdministrator(UserContext context)
    {
        return context.UserId > 0
               && context.UserInfo.Enable == 1
               && LicenseProtocol.IsAdministrator(context.UserInfo.UserName);
    }
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class LicenseAdminAttribute : TypeFilterAttribute
{
    public LicenseAdminAttribute() : base(typeof(LicenseAdminFilter))
    {
        // Order int.MaxValue makes this filter run after authorization filters with a lower Order.
        Order = int.MaxValue;
    }
}

public sealed class LicenseAdminFilter : IAsyncAuthorizationFilter
{
    public Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        if (context.HttpContext.User.Identity?.IsAuthenticated != true)
        {
            context.Result = new UnauthorizedResult();
            return Task.CompletedTask;
        }

        var user = context.HttpContext.RequestServices.GetRequiredService<UserContext>();
        var token = context.HttpContext.Request.Headers[AppSetting.TokenHeaderName].ToString();
        // Strips a case-insensitive "Bearer " prefix of 7 characters, so "bearer abc" is compared
        // as "abc"; a bare token is compared unchanged.
        if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = token[7..];
        // An empty token is rejected even when the stored token is empty too, and the comparison
        // is ordinal and case-sensitive.
        if (!LicenseAccess.IsAdministrator(user) || string.IsNullOrEmpty(token) || !string.Equals(user.UserInfo.Token, token, StringComparison.Ordinal))
            context.Result = new ForbidResult();
        return Task.CompletedTask;
    }
}
