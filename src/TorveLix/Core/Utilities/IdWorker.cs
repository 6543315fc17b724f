/*
 * Generates 64-bit ids whose high bits count milliseconds since a fixed epoch, so ids from one
 * process rise over time.
 */
namespace TorveLix.Core.Utilities
{
    /// <summary>雪花 id：41 位毫秒时间、5 位数据中心、5 位机器、12 位序号；时间与序号为进程内共享，新建实例不会产生重复 id</summary>
    public class IdWorker
    {
        private const long Twepoch = 1288834974657L;
        private static readonly object Lock = new object();
        private static long _lastTimestamp = -1L;
        private static long _sequence;
        private readonly long _workerId;
        private readonly long _datacenterId;

        public IdWorker(long workerId, long datacenterId)
        {
            // Masking keeps only the low 5 bits, so 33 becomes 1.
            _workerId = workerId & 31;
            _datacenterId = datacenterId & 31;
        }

        public long NextId()
        {
            lock (Lock)
            {
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // If the clock moves back, the last timestamp is reused, so ids keep rising and
                // draw on the same sequence.
                if (timestamp < _lastTimestamp) timestamp = _lastTimestamp;
                if (timestamp == _lastTimestamp)
                {
                    // After 4096 ids in one millisecond, the sequence wraps to 0 and the loop
                    // spins until the clock passes the last timestamp.
                    _sequence = (_sequence + 1) & 4095;
                    if (_sequence == 0)
                        while ((timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) <= _lastTimestamp) { }
                }
                else
                {
                    _sequence = 0;
                }
                _lastTimestamp = timestamp;
                // For example, 1 ms after the epoch with datacenter 1, worker 2 and sequence 3
                // gives 4194304 + 131072 + 8192 + 3 = 4333571.
                return ((timestamp - Twepoch) << 22) | (_datacenterId << 17) | (_workerId << 12) | _sequence;
            }
        }
    }
}
