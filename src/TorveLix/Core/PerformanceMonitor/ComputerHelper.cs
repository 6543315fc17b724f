/*
 * Reads machine metrics on Linux. CPU load comes from two samples of /proc/stat, memory and swap
 * from /proc/meminfo, load from /proc/loadavg, and disks from DriveInfo. Sizes are reported as
 * "GB" strings and rates as percentages rounded to two places.
 */
using System.Globalization;

namespace TorveLix.Core.PerformanceMonitor
{
    /// <summary>本机 CPU、内存、交换区、负载与磁盘（Linux：/proc 与 DriveInfo）</summary>
    public static class ComputerHelper
    {
        public static ComputerInfo GetComputerInfo()
        {
            long[] first = ReadCpu();
            // Blocks the calling thread for 200 ms so the two counter samples have a span to
            // compare.
            Thread.Sleep(200);
            long[] second = ReadCpu();
            // Idle is the idle plus iowait counters; e.g. a total delta of 1000 with an idle delta
            // of 750 gives a CPU rate of 25.
            long total = second.Sum() - first.Sum(), idle = second[3] + second[4] - first[3] - first[4];
            // Each "Key: value kB" line becomes key to value times 1024, i.e. bytes; e.g.
            // "MemTotal: 16318312 kB" gives 16709951488.
            var mem = File.ReadAllLines("/proc/meminfo").Select(x => x.Split(':')).ToDictionary(x => x[0], x => long.Parse(x[1].Trim().Split(' ')[0]) * 1024.0);
            // Used memory is total minus available, so reclaimable cache is not counted as used.
            double used = mem["MemTotal"] - mem["MemAvailable"];
            return new ComputerInfo
            {
                CPURate = (total > 0 ? Math.Round(100.0 * (total - idle) / total, 2) : 0).ToString(CultureInfo.CurrentCulture),
                RAMRate = Math.Round(100 * used / mem["MemTotal"], 2).ToString(CultureInfo.CurrentCulture) + "%",
                TotalRAM = ToGB(mem["MemTotal"]),
                UsedRam = ToGB(used),
                SwapRate = mem["SwapTotal"] > 0 ? Math.Round(100 * (mem["SwapTotal"] - mem["SwapFree"]) / mem["SwapTotal"], 2) : 0,
                LoadAverage1m = double.Parse(File.ReadAllText("/proc/loadavg").Split(' ')[0], CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Only ready fixed drives with a nonzero size are kept, so AvailablePercent never divides
        /// by zero.
        /// </summary>
        public static List<DiskInfo> GetDiskInfos() => DriveInfo.GetDrives()
            .Where(x => x.IsReady && x.DriveType == DriveType.Fixed && x.TotalSize > 0)
            .Select(x => new DiskInfo
            {
                DiskName = x.Name,
                TypeName = x.DriveFormat,
                TotalSize = ToGB(x.TotalSize),
                Used = ToGB(x.TotalSize - x.AvailableFreeSpace),
                AvailableFreeSpace = ToGB(x.AvailableFreeSpace),
                AvailablePercent = Math.Round(100.0 * x.AvailableFreeSpace / x.TotalSize, 2)
            }).ToList();

        /// <summary>
        /// The first line has the form "cpu user nice system idle iowait irq softirq steal ...":
        /// the label is skipped and eight counters are kept, so index 3 is idle and index 4 is
        /// iowait.
        /// </summary>
        private static long[] ReadCpu() => File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();

        /// <summary>
        /// Divides by 1024 three times and rounds to one decimal; e.g. 16709951488 bytes gives
        /// "15.6GB".
        /// </summary>
        private static string ToGB(double bytes) => Math.Round(bytes / 1024 / 1024 / 1024, 1).ToString(CultureInfo.InvariantCulture) + "GB";
    }

    /// <summary>
    /// CPURate is a bare number, RAMRate carries a "%" suffix, and the RAM sizes are "GB" strings.
    /// </summary>
    public class ComputerInfo
    {
        public string CPURate { get; set; }
        public string RAMRate { get; set; }
        public string TotalRAM { get; set; }
        public string UsedRam { get; set; }
        public double SwapRate { get; set; }
        public double LoadAverage1m { get; set; }
    }

    public class DiskInfo
    {
        public string DiskName { get; set; }
        public string TypeName { get; set; }
        public string TotalSize { get; set; }
        public string Used { get; set; }
        public string AvailableFreeSpace { get; set; }
        public double AvailablePercent { get; set; }
    }
}
