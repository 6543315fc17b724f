/*
 * Records server performance on a fixed 20-second loop as a hosted service. Each round reads CPU,
 * memory and disk figures and saves them as one Sys_Monitor row through a SysDbContext from a new
 * scope. If a broadcaster was injected, it then pushes the current metrics to clients. Host name,
 * IPv4 address and MAC are looked up once in the constructor and kept in static fields that every
 * row reuses. A failed round is logged and the loop continues, while cancellation ends it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Net.NetworkInformation;
using System.Net;
using TorveLix.Core.EFDbContext;
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorveLix.Entity.DomainModels;
using TorveLix.Core.Services;
using TorveLix.Core.Utilities;
using Newtonsoft.Json;

namespace TorveLix.Core.PerformanceMonitor
{
    /// <summary>
    /// 服务器性能后台采集：定时采集并写入 Sys_Monitor。
    /// 注意：BackgroundService 为单例 (Singleton)，切勿在字段中持有 IHttpContext/HttpContext 等作用域服务。
    /// 每次写入须创建 IServiceScope 并从 scope.ServiceProvider 解析 SysDbContext。
    /// </summary>
    public class MonitorBackgroundService : BackgroundService
    {
        /// <summary>
        /// Used to create one DI scope per round, so the scoped SysDbContext never outlives a
        /// single save.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<MonitorBackgroundService> _logger;
        private readonly IPerformanceMonitorBroadcaster _broadcaster;

        /// <summary>
        /// Delay between rounds in milliseconds; 20000 gives the 20 seconds shown in the startup
        /// message.
        /// </summary>
        private const int IntervalMs = 20000;
        // 启动阶段缓存的服务器静态信息（避免后台循环里做网络枚举）
        private static string _cachedHostName;
        private static string _cachedIp;
        private static string _cachedMac;

        public MonitorBackgroundService(
            IServiceScopeFactory scopeFactory,
            ILogger<MonitorBackgroundService> logger,
            IPerformanceMonitorBroadcaster broadcaster = null)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
            _broadcaster = broadcaster;
            // 启动时缓存服务器信息，确保 Host/IP/MAC 一定可用
            CacheServerInfo();
        }

        /// <summary>
        /// 缓存主机名、IP、MAC（只做一次，避免后台循环每次都查网络信息）
        /// </summary>
        private void CacheServerInfo()
        {
            // Even if the lookup throws, all three fields get the same fallbacks used for null
            // parts, so rows never depend on this succeeding.
            try
            {
                var (h, i, m) = GetHostAndNetwork();
                _cachedHostName = h ?? "Unknown";
                _cachedIp = i ?? "127.0.0.1";
                _cachedMac = m ?? "-";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "缓存服务器信息失败");
                _cachedHostName = "Unknown";
                _cachedIp = "127.0.0.1";
                _cachedMac = "-";
            }
        }

        /// <summary>
        /// Runs until the host stops: collect and save, broadcast, then wait. The broadcast follows
        /// the save in the same try, so a round whose save fails sends nothing.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Console.WriteLine($"服务性能监控启动，采集间隔：{IntervalMs / 1000} 秒");
            Logger.AddAsync($"服务性能监控启动，采集间隔：{IntervalMs / 1000} 秒");

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // 每轮独立 Scope：Scoped 的 SysDbContext 应在此解析
                    await CollectAndSaveAsync(stoppingToken);
                    if (_broadcaster != null) await _broadcaster.BroadcastPerformanceMetricsAsync();
                }
                catch (OperationCanceledException)
                {
                    // 正常关闭时任务被取消
                    break;
                }
                catch (Exception ex)
                {
                    // Other failures, such as a database error or unreadable CPU text, are only
                    // logged, so one bad round does not stop later ones.
                    _logger.LogError(ex, "采集或保存服务器监控数据失败");
                }

                try
                {
                    // Passing the token lets shutdown interrupt the wait instead of sleeping out
                    // the full interval.
                    await Task.Delay(IntervalMs, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            Logger.AddAsync("MonitorBackgroundService 已停止");
        }

        private async Task CollectAndSaveAsync(CancellationToken cancellationToken)
        {
            using var scope = _scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<SysDbContext>();

            var hostName = _cachedHostName;
            var ip = _cachedIp;
            var macAddress = _cachedMac;
            var compInfo = ComputerHelper.GetComputerInfo();
            var diskInfos = ComputerHelper.GetDiskInfos();

            decimal? cpuUsage = null;
            // Convert.ToDecimal throws on text it cannot read, which ends this round before
            // anything is saved.
            if (!string.IsNullOrWhiteSpace(compInfo?.CPURate))
                cpuUsage = Convert.ToDecimal(compInfo?.CPURate);

            decimal? memoryUsage = null;
            // The percent sign is trimmed and the value clamped to 0–100: "45.3%" becomes 45.3 and
            // "120" becomes 100; text that fails to parse leaves memory null.
            if (!string.IsNullOrWhiteSpace(compInfo?.RAMRate) && double.TryParse(compInfo.RAMRate.TrimEnd('%'), out var ramPercent))
                memoryUsage = (decimal)Math.Min(100, Math.Max(0, ramPercent));

            string diskInfoJson = null;
            // With no disks, DiskInfo stays null rather than an empty JSON array.
            if (diskInfos != null && diskInfos.Count > 0)
            {
                var diskList = diskInfos.Select(d => new
                {
                    d.DiskName,
                    d.TypeName,
                    d.TotalSize,
                    d.Used,
                    d.AvailableFreeSpace,
                    d.AvailablePercent
                }).ToList();
                // Stores a JSON array holding each disk's name, type, total size, used, available
                // free space and available percentage.
                diskInfoJson = JsonConvert.SerializeObject(diskList);
            }

            var entity = new Sys_Monitor
            {
                Id = new IdWorker(1, 1).NextId(),
                HostName = hostName ?? "Unknown",
                Ip = ip ?? "127.0.0.1",
                MacAddress = macAddress ?? "-",
                CpuUsage = cpuUsage,
                MemoryUsage = memoryUsage,
                BandwidthUsage = null,
                DiskInfo = diskInfoJson,
                RecordTime = DateTime.Now
            };

            dbContext.Set<Sys_Monitor>().Add(entity);
            // The token lets shutdown cancel a pending save; the loop catches the resulting
            // OperationCanceledException as a normal stop.
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        private static (string HostName, string Ip, string Mac) GetHostAndNetwork()
        {
            // Falls back to DNS only when the machine name is blank, and to "Unknown" if that
            // lookup throws.
            string hostName = Environment.MachineName;
            if (string.IsNullOrWhiteSpace(hostName))
            {
                try { hostName = Dns.GetHostName(); } catch { hostName = "Unknown"; }
            }

            string ipStr = "127.0.0.1";
            string macStr = "-";
            try
            {
                // Picks the first interface that is up and is neither loopback nor tunnel; on
                // machines with several interfaces, enumeration order decides which one.
                var ni = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
                if (ni != null)
                {
                    var ipInfo = ni.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    if (ipInfo != null) ipStr = ipInfo.Address.ToString();
                    var mac = ni.GetPhysicalAddress()?.GetAddressBytes();
                    // Each byte becomes two uppercase hex digits joined by dashes, e.g. bytes
                    // 0x0A,0x1B give "0A-1B"; an empty address keeps "-".
                    if (mac != null && mac.Length > 0)
                        macStr = string.Join("-", mac.Select(b => b.ToString("X2")));
                }
            }
            catch { }

            return (hostName, ipStr, macStr);
        }
    }
}
