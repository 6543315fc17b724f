/*
 * Registers each concrete class in this assembly that implements IDependency as a scoped service
 * under each of its other interfaces.
 */
using Microsoft.Extensions.DependencyInjection;

namespace TorveLix.Core.Extensions.AutofacManager
{
    /// <summary>实现此接口的类按其接口注册为 scoped 服务</summary>
    public interface IDependency
    {
    }

    public static class DependencyExtensions
    {
        /// <summary>注册 TorveLix.Core 中实现 IDependency 的类</summary>
        public static IServiceCollection AddModule(this IServiceCollection services)
        {
            // A class with no other interface registers nothing; a class with several gets one
            // registration per interface, and each registration yields its own instance within a
            // scope.
            foreach (Type type in typeof(IDependency).Assembly.GetTypes().Where(x => x.IsClass && !x.IsAbstract && typeof(IDependency).IsAssignableFrom(x)))
                foreach (Type service in type.GetInterfaces().Where(x => x != typeof(IDependency)))
                    services.AddScoped(service, type);
            return services;
        }
    }
}
