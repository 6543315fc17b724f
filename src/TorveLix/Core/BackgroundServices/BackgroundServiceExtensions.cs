/*
 * Registers the mail sender as a singleton and the queued mail worker as a hosted service, then
 * adds rate limiting and returns the same service collection for chaining.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorveLix.Core.BackgroundServices.mail;

namespace TorveLix.Core.BackgroundServices
{
    /// <summary>
    /// 后台服务扩展
    /// </summary>
    public static class BackgroundServiceExtensions
    {
        /// <summary>
        /// 添加后台服务
        /// </summary>
        /// <param name="builder">Web应用程序构建器</param>
        /// <returns>服务集合</returns>
        public static IServiceCollection AddBackgroundServices(this WebApplicationBuilder builder)
        {
            // 注册邮件服务
            builder.Services.AddSingleton<IMailService, MailService>();
            builder.Services.AddHostedService<MailBackgroundService>();
            // Adding this may register nothing, since AddConfigurableRateLimiter returns early
            // unless the RateLimiting section's Enabled value is true.
            builder.AddConfigurableRateLimiter();
            return builder.Services;
        }
    }
}
