/*
 * Gives static access to the current request's context through an accessor that Configure stores
 * once at startup.
 */
using Microsoft.AspNetCore.Http;

namespace TorveLix.Core.Utilities
{
    /// <summary>当前请求的 HttpContext，启动时由 Configure 接上 IHttpContextAccessor</summary>
    public static class HttpContext
    {
        private static IHttpContextAccessor _accessor;

        public static void Configure(IHttpContextAccessor accessor) => _accessor = accessor;

        /// <summary>
        /// Yields null until Configure runs, and also whenever the accessor has no request in
        /// flight.
        /// </summary>
        public static Microsoft.AspNetCore.Http.HttpContext Current => _accessor?.HttpContext;
    }
}
