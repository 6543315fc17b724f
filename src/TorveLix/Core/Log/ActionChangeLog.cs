/*
 * Forwards entity change records to ActionChangeChannel, but only for entity types that
 * ApplicationServiceBaseExtensions.IsTableActionLog accepts. Each public write method checks the
 * type T first and returns without writing when it is rejected. Otherwise it passes the change
 * type, data and request parameter straight to the channel. The single and range variants differ
 * only in which channel method they call, and the async variants await it.
 */
using TorveLix.Core.BaseProvider;

namespace TorveLix.Core.Log
{
    /// <summary>
    /// 行为变更日志门面：表白名单在发布边界拒绝。
    /// </summary>
    public class ActionChangeLog
    {
        private readonly ActionChangeChannel _changeChannel;

        public ActionChangeLog(ActionChangeChannel changeChannel)
        {
            _changeChannel = changeChannel;
        }

        /// <summary>
        /// changedData defaults to null, so a caller can log only the original state of one entity.
        /// </summary>
        public void Write<T>(ActionChangeType changeType, T originalData, T changedData = null, string requestParameter = null, bool vaildationTableLog = false) where T : class
        {
            if (!VaildationTableActionLog<T>(vaildationTableLog)) return;
            _changeChannel.Write(changeType, originalData, changedData, requestParameter);
        }

        public async Task WriteAsync<T>(ActionChangeType changeType, T originalData, T changedData = null, string requestParameter = null, bool vaildationTableLog = false) where T : class
        {
            if (!VaildationTableActionLog<T>(vaildationTableLog)) return;
            await _changeChannel.WriteAsync(changeType, originalData, changedData, requestParameter);
        }

        /// <summary>
        /// Range writes carry only original data, with no changed counterpart per item.
        /// </summary>
        public void WriteRange<T>(ActionChangeType changeType, List<T> originalData, string requestParameter = null, bool vaildationTableLog = false) where T : class
        {
            if (!VaildationTableActionLog<T>(vaildationTableLog)) return;
            _changeChannel.WriteRange(changeType, originalData, requestParameter);
        }

        public async Task WriteRangeAsync<T>(ActionChangeType changeType, List<T> originalData, string requestParameter = null, bool vaildationTableLog = false) where T : class
        {
            if (!VaildationTableActionLog<T>(vaildationTableLog)) return;
            await _changeChannel.WriteRangeAsync(changeType, originalData, requestParameter);
        }

        /// <summary>
        /// The result depends on typeof(T) alone, so one entity type is accepted or rejected the
        /// same way on every call.
        /// </summary>
        private static bool VaildationTableActionLog<T>(bool vaildationTableLog)
            => ApplicationServiceBaseExtensions.IsTableActionLog(typeof(T));
    }
}
