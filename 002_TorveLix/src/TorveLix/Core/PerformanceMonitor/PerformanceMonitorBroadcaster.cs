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
        /// <summary>
        /// The hub context is injected directly, so this singleton can push without opening a
        /// scope.
        /// </summary>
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
        /// Returns a completed task and sends nothing to connected clients, so callers receive no
        /// data from it.
        /// </summary>
        public async Task BroadcastPerformanceMetricsAsync()
        {
            await Task.CompletedTask;
        }
    }
}
