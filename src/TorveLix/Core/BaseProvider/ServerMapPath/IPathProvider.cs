using Microsoft.AspNetCore.Hosting;
using TorveLix.Core.Extensions.AutofacManager;

namespace TorveLix.Core.BaseProvider.ServerMapPath
{
    /// <summary>
    /// 绝对路径服务接口
    /// </summary>
    public interface IPathProvider : IDependency
    {
        /// <summary>
        /// 获取绝对路径，使用虚拟路径，如："config/sqlserver.config"
        /// </summary>
        /// <param name="path">虚拟路径</param>
        string MapPath(string path);

        /// <summary>
        /// 获取绝对路径，使用虚拟路径 或 相对路径， 虚拟路径如："config/sqlserver.config", 相对路径，如"../netcore.pem"
        /// </summary>
        /// <param name="path">虚拟路径 或 相对路径</param>
        /// <param name="rootPath">是否vue跟自录地址 否则是 wwwroot</param>
        string MapPath(string path, bool rootPath);

        /// <summary>
        /// 获取宿主环境
        /// </summary>
        IWebHostEnvironment GetHostingEnvironment();
    }
}
