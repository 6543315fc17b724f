/*
 * Registers the monitoring services: the broadcaster as a singleton, the metrics service as
 * scoped, and the collection loop only when configuration key "montior" equals exactly "1".
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace TorveLix.Core.PerformanceMonitor
{
    public static class MonitorExtensions
    {
        /// <summary>
        /// 性能监控：广播器、服务端数据聚合、数据采集与保存后台服务
        /// </summary>
        public static IServiceCollection AddMonitor(
            this IServiceCollection services,
            WebApplicationBuilder builder)
        {
            services.AddSingleton<IPerformanceMonitorBroadcaster, PerformanceMonitorBroadcaster>();
            services.AddScoped<IPerformanceMonitorService, PerformanceMonitorService>();
            // Any other value, or a missing key, leaves the loop unregistered, so no rows are
            // saved and its periodic broadcasts do not run.
            if (builder.Configuration["montior"] == "1")
                services.AddHostedService<MonitorBackgroundService>();
            return services;
        }
    }
}
