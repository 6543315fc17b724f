/*
 * Records data changes asynchronously. Callers write through the singleton ActionChangeChannel,
 * which builds a Sys_ActionLog entry at once with the table name, the change type, the serialized
 * before and after data, the request parameter and the current user. ActionChangeBackgroundService
 * reads the queue and saves each entry in its own service scope. On shutdown the channel is
 * completed, so the reader saves what is still queued and then ends.
 */
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions;
using TorveLix.Core.ManageUser;
using TorveLix.Core.Services;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.Log
{
    public enum ActionChangeType
    {
        Add,
        Update,
        Delete
    }

    /// <summary>数据变更队列（单例）：写入方入队，ActionChangeBackgroundService 存入 Sys_ActionLog</summary>
    public class ActionChangeChannel
    {
        /// <summary>
        /// The queue is unbounded, so TryWrite succeeds until Complete is called; after that, Write
        /// drops the entry without notice and WriteAsync throws ChannelClosedException.
        /// </summary>
        private readonly Channel<Sys_ActionLog> _channel = Channel.CreateUnbounded<Sys_ActionLog>();

        public ChannelReader<Sys_ActionLog> Reader => _channel.Reader;

        public void Write<T>(ActionChangeType changeType, T originalData, T changedData, string requestParameter)
            => _channel.Writer.TryWrite(Create(changeType, originalData, changedData, requestParameter));

        public async Task WriteAsync<T>(ActionChangeType changeType, T originalData, T changedData, string requestParameter)
            => await _channel.Writer.WriteAsync(Create(changeType, originalData, changedData, requestParameter));

        public void WriteRange<T>(ActionChangeType changeType, List<T> data, string requestParameter)
        {
            // Each item is logged as original data with no changed data, because default(T) is
            // null for reference types.
            foreach (T item in data) Write(changeType, item, default, requestParameter);
        }

        public async Task WriteRangeAsync<T>(ActionChangeType changeType, List<T> data, string requestParameter)
        {
            foreach (T item in data) await WriteAsync(changeType, item, default, requestParameter);
        }

        public void Complete() => _channel.Writer.TryComplete();

        /// <summary>
        /// The entry is built on the caller's thread, so the user comes from the caller's request,
        /// where the background service has none. TableName is the generic argument T, not the
        /// runtime type, so a call with T = object is stored as "Object". The user id is 0 when
        /// there is no request.
        /// </summary>
        private static Sys_ActionLog Create<T>(ActionChangeType changeType, T originalData, T changedData, string requestParameter) => new Sys_ActionLog
        {
            TableName = typeof(T).Name,
            ChangeType = changeType.ToString(),
            OriginalData = originalData?.Serialize(),
            ChangedData = changedData?.Serialize(),
            RequestParameter = requestParameter,
            User_Id = UserContext.Current?.UserId ?? 0,
            CreateDate = DateTime.Now
        };
    }

    /// <summary>把 ActionChangeChannel 收到的变更存入 Sys_ActionLog</summary>
    public class ActionChangeBackgroundService : BackgroundService
    {
        private readonly ActionChangeChannel _channel;
        private readonly IServiceScopeFactory _scopeFactory;

        public ActionChangeBackgroundService(ActionChangeChannel channel, IServiceScopeFactory scopeFactory)
        {
            _channel = channel;
            _scopeFactory = scopeFactory;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // The read is not tied to stoppingToken, so the loop ends only when the channel
                // has been completed and drained, and queued entries are still saved.
                await foreach (var log in _channel.Reader.ReadAllAsync())
                {
                    try
                    {
                        // A new scope for each entry gives the singleton service a fresh scoped
                        // SysDbContext, so one failed save does not affect the next entry.
                        using var scope = _scopeFactory.CreateScope();
                        var db = scope.ServiceProvider.GetRequiredService<SysDbContext>();
                        db.Add(log);
                        await db.SaveChangesAsync();
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Logger.Error("变更日志保存失败:" + ex.Message);
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            // Completing the writer first lets the read loop finish once the queue is empty.
            _channel.Complete();
            return base.StopAsync(cancellationToken);
        }
    }
}
