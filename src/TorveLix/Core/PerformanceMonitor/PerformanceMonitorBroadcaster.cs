/*
 * Pushes current performance metrics to every connected SignalR client. It is registered as a
 * singleton and resolves the scoped metrics service from a new scope on each call, so that service
 * never lives longer than one broadcast.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace TorveLix.Core.PerformanceMonitor
{
    /// <summary>
    /// 性能监控SignalR广播器实现
    /// </summary>
    public class PerformanceMonitorBroadcaster : IPerformanceMonitorBroadcaster
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<PerformanceMonitorBroadcaster> _logger;
        private readonly IHubContext<PerformanceMonitorSignalR> _hubContext;

        public PerformanceMonitorBroadcaster(
            IServiceScopeFactory scopeFactory,
            ILogger<PerformanceMonitorBroadcaster> logger,
            IHubContext<PerformanceMonitorSignalR> hubContext)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
            _hubContext = hubContext;
        }

        /// <summary>
        /// 读取当前性能数据（每次一个 scope）并推送给所有客户端的 "ReceivePerformanceMetrics"
        /// </summary>
        public async Task BroadcastPerformanceMetricsAsync()
        {
            using var scope = _scopeFactory.CreateScope();
            // Exceptions from reading or sending are not caught here and reach the caller, where
            // the background loop logs them.
            var metrics = await scope.ServiceProvider.GetRequiredService<IPerformanceMonitorService>().GetCurrentMetricsAsync();
            // Clients must listen on the "ReceivePerformanceMetrics" method name to receive the
            // payload.
            await _hubContext.Clients.All.SendAsync("ReceivePerformanceMetrics", metrics);
        }
    }
}
