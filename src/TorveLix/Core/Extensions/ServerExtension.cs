/*
 * Turns a virtual path into an absolute one by resolving IPathProvider from the current request's
 * services, so it only works while a request is current.
 */
using Microsoft.Extensions.DependencyInjection;
using TorveLix.Core.BaseProvider.ServerMapPath;

namespace TorveLix.Core.Extensions
{
    public static class ServerExtension
    {
        /// <summary>虚拟路径转绝对路径（IPathProvider）</summary>
        public static string MapPath(string path, bool rootPath) =>
            Utilities.HttpContext.Current.RequestServices.GetRequiredService<IPathProvider>().MapPath(path, rootPath);
    }
}
