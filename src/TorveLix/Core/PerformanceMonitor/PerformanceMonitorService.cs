/*
 * Builds server performance snapshots by matching stored Sys_Monitor rows to this machine, using
 * its MAC address as the key. The current view takes the newest matching row and merges it with
 * live figures from the runtime and ComputerHelper. The history view returns a capped,
 * time-bounded series for the same host. Both queries run on the injected database context and
 * call GetCurrentServerMacAddress first, so rows written under a different MAC never match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using TorveLix.Core.EFDbContext;
using TorveLix.Entity.DomainModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace TorveLix.Core.PerformanceMonitor
{
    public class PerformanceMonitorService : IPerformanceMonitorService
    {
        /// <summary>
        /// The single context used by both queries; its Sys_Monitor rows are filtered by
        /// MacAddress.
        /// </summary>
        private readonly SysDbContext _dbContext;
        private readonly ILogger<PerformanceMonitorService> _logger;

        public PerformanceMonitorService(SysDbContext dbContext, ILogger<PerformanceMonitorService> logger)
        {
            _dbContext = dbContext;
            _logger = logger;
        }

        /// <summary>
        /// 获取当前服务器的主MAC地址
        /// </summary>
        private static string GetCurrentServerMacAddress()
        {
            try
            {
                // 获取所有活动网络接口（排除回环、隧道等非物理接口）
                var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);

                // A missing interface, an empty address or any exception all fall through to "-",
                // which then matches only rows whose MacAddress is "-".
                if (networkInterface != null)
                {
                    var macBytes = networkInterface.GetPhysicalAddress()?.GetAddressBytes();
                    if (macBytes != null && macBytes.Length > 0)
                    {
                        return string.Join("-", macBytes.Select(b => b.ToString("X2")));
                    }
                }
            }
            catch { }
            return "-";
        }
        public async Task<object> GetCurrentMetricsAsync(CancellationToken cancellationToken = default)
        {
            // 获取当前服务器的MAC地址，以此作为服务器唯一标识
            string currentMacAddress = GetCurrentServerMacAddress();
            // Highest Id is taken as the newest sample for this host.
            var latest = await _dbContext.Set<Sys_Monitor>()
                .Where(x => x.MacAddress == currentMacAddress)
                .OrderByDescending(x => x.Id)
                .FirstOrDefaultAsync(cancellationToken);

            var drives = new List<dynamic>();
            if (latest != null && !string.IsNullOrWhiteSpace(latest.DiskInfo))
            {
                // DiskInfo holds a JSON array; a literal "null" deserializes to null, so the
                // fallback keeps drives a non-null list.
                drives = JsonConvert.DeserializeObject<List<dynamic>>(latest.DiskInfo) ?? new List<dynamic>();
            }

            // Read through dynamic because GetSystemInformation returns an anonymous object; both
            // of its branches expose the same property names, so these member reads resolve either
            // way.
            dynamic sysInfo = GetSystemInformation();

            // With no stored row, the live hardware fields are still filled, but usage figures are
            // zeroed and the timestamp is the current time.
            if (latest == null)
            {
                return new
                {
                    hostName = "Unknown",
                    ip = "127.0.0.1",
                    macAddress = "-",
                    osArchitecture = sysInfo.Architecture,
                    osDescription = sysInfo.Version,
                    logicalProcessors = sysInfo.CpuCoreCount,
                    totalMemory = sysInfo.TotalMemory,
                    usedMemoryBytes = sysInfo.UsedMemory,
                    cpuUsagePercent = 0.0,
                    memoryUsagePercent = 0.0,
                    swapUsagePercent = 0.0,
                    loadAverage1m = 0.0,
                    gpuInfo = new List<object>(),
                    gpuActiveFans = 0,
                    gpuTemperature = 0,
                    drives = drives,
                    createTime = DateTime.Now
                };
            }

            // Stored values supply host identity and CPU/memory usage, while swap and load come
            // from the live reading, so the two can describe different moments.
            return new
            {
                hostName = latest.HostName ?? "Unknown",
                ip = latest.Ip ?? "127.0.0.1",
                macAddress = latest.MacAddress ?? "-",
                osArchitecture = sysInfo.Architecture,
                osDescription = sysInfo.Version,
                logicalProcessors = sysInfo.CpuCoreCount,
                totalMemory = sysInfo.TotalMemory,
                usedMemoryBytes = sysInfo.UsedMemory,
                cpuUsagePercent = latest.CpuUsage ?? 0.0m,
                memoryUsagePercent = latest.MemoryUsage ?? 0.0m,
                swapUsagePercent = sysInfo.SwapRate,
                loadAverage1m = sysInfo.LoadAverage1m,
                gpuInfo = new List<object>(),
                gpuActiveFans = 0,
                gpuTemperature = 0,
                drives = drives,
                createTime = latest.RecordTime
            };
        }

        /// <summary>
        /// Gathers OS, CPU count, memory, swap and load at call time.
        /// </summary>
        private static object GetSystemInformation()
        {
            try
            {
                var memoryMetrics = ComputerHelper.GetComputerInfo();
                var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture;

                return new
                {
                    Architecture = arch.ToString(),
                    Version = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                    CpuCoreCount = Environment.ProcessorCount,
                    TotalMemory = memoryMetrics.TotalRAM,
                    UsedMemory = memoryMetrics.UsedRam,
                    memoryMetrics.SwapRate,
                    memoryMetrics.LoadAverage1m
                };
            }
            catch (Exception ex)
            {
                // On failure it writes to the console rather than the logger and returns
                // placeholder values, so callers still get an object with every expected property.
                Console.WriteLine("获取系统信息失败：" + ex.Message);
                return new
                {
                    Architecture = "Unknown",
                    Version = "Unknown",
                    CpuCoreCount = 0,
                    TotalMemory = "0GB",
                    UsedMemory = "0GB",
                    SwapRate = 0.0,
                    LoadAverage1m = 0.0
                };
            }
        }

        /// <summary>
        /// Takes the newest 2000 rows by Id for this host recorded between from and to, re-sorted
        /// ascending so the caller gets oldest first.
        /// </summary>
        public async Task<object> GetHistoricalMetricsAsync(DateTime from, DateTime to)
        {
            // 获取当前服务器的MAC地址，以此作为服务器唯一标识
            string currentMacAddress = GetCurrentServerMacAddress();
            // The time window and host filter run in the database, and Take after the descending
            // sort keeps the newest rows; e.g. 3000 matches yield Ids from the newest down to the
            // 2000th newest.
            var list = await _dbContext.Set<Sys_Monitor>()
                .Where(x => x.MacAddress == currentMacAddress && x.RecordTime >= from && x.RecordTime <= to)
                .OrderByDescending(x => x.Id)
                .Select(x => new { x.Id, recordTime = x.RecordTime, cpuUsage = x.CpuUsage, memoryUsage = x.MemoryUsage })
                .Take(2000) // Limit to avoid heavy load
                .ToListAsync();

            // Re-sorting happens in memory after the cap, because sorting ascending before Take
            // would keep the oldest 2000 instead.
            return list.OrderBy(x => x.Id);
        }
    }
}
