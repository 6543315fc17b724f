using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Threading.Channels;
using TorveLix.Core.Services;

namespace TorveLix.Core.BackgroundServices.mail;

// 邮件后台服务
public class MailBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;

    public MailBackgroundService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        MailService.OpenQueue();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {

        Console.WriteLine("发送邮件服务已启动");
        while (true)
        {
            try
            {
                // ReadAsync waits until an item arrives and throws once the channel is completed
                // and drained, so the mails queued before a stop are still sent.
                var mailRequest = await MailService.MailQueue.Reader.ReadAsync();

                // A request over its retry limit is dropped; the loop goes on with the next one.
                if (mailRequest.RetryCount > mailRequest.MaxRetryCount)
                {

                    continue;
                }

                // A new scope per message keeps scoped services from outliving a single send.
                using var scope = _serviceProvider.CreateScope();
                var mailService = scope.ServiceProvider.GetRequiredService<IMailService>();

                try
                {
                    await mailService.SendAsync(
                        mailRequest.MailMessage.To,
                        mailRequest.MailMessage.Subject,
                        mailRequest.MailMessage.Body,
                        mailRequest.MailMessage.IsHtml
                    );

                }
                catch (Exception ex)
                {
                    // A failed send increments RetryCount and puts the request back on the queue.
                    mailRequest.RetryCount++;
                    MailService.MailQueue.Writer.TryWrite(mailRequest);
                    Console.WriteLine("邮件发送异常:" + ex.Message + ex.StackTrace);
                    // 记录发送失败日志
                    Logger.AddAsync("邮件发送异常:" + ex.Message + ex.StackTrace);

                }

            }
            catch (ChannelClosedException)
            {
                break;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                // On other errors the worker waits 5 seconds to avoid a tight failure loop; if
                // cancellation arrives during the wait it throws out of ExecuteAsync.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
        }
    }

    /// <summary>
    /// Completing the writer first stops new mail from being queued, and lets the reader finish
    /// once the queue is empty.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // 通知Channel不再接受新消息
        MailService.MailQueue.Writer.TryComplete();

        // 等待处理完成
        await base.StopAsync(cancellationToken);
    }
}
