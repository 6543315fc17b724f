/*
 * Interfaces for reading current and historical machine metrics, both returned as untyped objects,
 * and for pushing current metrics to connected SignalR clients.
 */
namespace TorveLix.Core.PerformanceMonitor
{
    /// <summary>本机性能数据：当前与历史</summary>
    public interface IPerformanceMonitorService
    {
        Task<object> GetCurrentMetricsAsync(CancellationToken cancellationToken = default);

        Task<object> GetHistoricalMetricsAsync(DateTime from, DateTime to);
    }

    /// <summary>向 PerformanceMonitorSignalR 的客户端推送当前性能数据</summary>
    public interface IPerformanceMonitorBroadcaster
    {
        Task BroadcastPerformanceMetricsAsync();
    }
}
