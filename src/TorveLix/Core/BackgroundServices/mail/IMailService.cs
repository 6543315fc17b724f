/*
 * Declares the mail-sending contract: three methods, each taking recipient, subject, body and an
 * HTML flag that defaults to true.
 */
namespace TorveLix.Core.BackgroundServices.mail
{
    public interface IMailService
    {

        Task SendAsync(string email, string subject, string body, bool isHtml = true);
        /// <summary>
        /// 发送邮件（异步队列模式，不阻塞主线程）
        /// </summary>
        Task SendQueuedAsync(string email, string subject, string body, bool isHtml = true);
        void Send(string email, string subject, string body, bool isHtml = true);
    }
}
