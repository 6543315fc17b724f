/*
 * Authorization attribute that authenticates with the JWT bearer scheme, usable on classes or
 * methods and repeatable on one target.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;

namespace TorveLix.Core.Filters
{
    /// <summary>JWT bearer 身份验证</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class JWTAuthorizeAttribute : AuthorizeAttribute
    {
        public JWTAuthorizeAttribute()
        {
            // Naming the scheme here means this check does not use the default authentication
            // scheme.
            AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme;
        }
    }
}
