/*
 * Collects the outcome, logs and object counts of a database copy.
 */
using System.Diagnostics;

namespace TorveLix.Core.DbManager.DbCopy
{
    /// <summary>数据库复制结果；耗时从创建起计</summary>
    public class CopyResult
    {
        /// <summary>
        /// Starts at construction and is never stopped, so ElapsedSeconds keeps growing for as long
        /// as the object lives.
        /// </summary>
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        public List<string> Logs { get; } = new List<string>();
        public bool Success { get; set; }
        public string Message { get; set; }
        public int TablesCount { get; set; }
        public int ViewsCount { get; set; }
        public int ProceduresCount { get; set; }
        public int FunctionsCount { get; set; }
        public int TriggersCount { get; set; }
        public long TotalRowsCopied { get; set; }
        public double ElapsedSeconds => _watch.Elapsed.TotalSeconds;
    }
}
