/*
 * Ties WechatChannel to the host's lifetime: the host awaits the channel's Run as ExecuteAsync,
 * and StopAsync completes the channel.
 */
using Microsoft.Extensions.Hosting;

namespace TorveLix.Core.SignalR
{
    /// <summary>运行 WechatChannel 的推送循环；停止时完成写入，循环发完已排队的消息后结束</summary>
    public class WechatBackgroundService : BackgroundService
    {
        private readonly WechatChannel _channel;

        public WechatBackgroundService(WechatChannel channel)
        {
            _channel = channel;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken) => _channel.Run();

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            // Run receives no token, so cancelling stoppingToken alone would not end it.
            // Completing first lets base.StopAsync's wait on that task finish.
            _channel.Complete();
            return base.StopAsync(cancellationToken);
        }
    }
}
