/*
 * Sends email over SMTP either at once or by placing requests on a bounded in-memory channel for a
 * reader of MailQueue to send. The SMTP settings and the channel are static, so every MailService
 * instance shares one sender account and one queue. The static constructor reads the Mail
 * configuration section once, before any member is used. SendAsync builds and sends a message on
 * the spot, while Send and SendQueuedAsync only wrap the data in a MailRequest stamped with the
 * UTC creation time and enqueue it.
 */
using System.Net;
using System.Net.Mail;
using System.Threading.Channels;
using TorveLix.Core.Configuration;
using TorveLix.Core.Extensions;

namespace TorveLix.Core.BackgroundServices.mail
{
    public class MailService : IMailService
    {
        /// <summary>
        /// Holds at most 1000 requests; with Wait mode, WriteAsync waits for space when the channel
        /// is full, while TryWrite returns false at once.
        /// </summary>
        private static Channel<MailRequest> _mailQueue = Channel.CreateBounded<MailRequest>(
            new BoundedChannelOptions(1000)
            {
                FullMode = BoundedChannelFullMode.Wait
            });
        private static int port;
        /// <summary>
        /// Reads the field on each access, so callers see whichever channel OpenQueue last
        /// installed; references taken earlier keep the previous channel.
        /// </summary>
        public static Channel<MailRequest> MailQueue => _mailQueue;

        /// <summary>宿主停止时完成了写入；同一进程中再次启动的宿主（如测试）由邮件后台服务换用新队列</summary>
        public static void OpenQueue() => _mailQueue = Channel.CreateBounded<MailRequest>(new BoundedChannelOptions(1000) { FullMode = BoundedChannelFullMode.Wait });

        private static string address { get; set; }
        private static string authPwd { get; set; }
        private static string name { get; set; }
        private static string host { get; set; }
        private static bool enableSsl { get; set; }

        /// <summary>
        /// Runs once per process; the sender address read here is also the SMTP user name in
        /// SendEmailCoreAsync.
        /// </summary>
        static MailService()
        {
            var MailConfig = AppSetting.GetSection("Mail");
            address = MailConfig["Address"];
            authPwd = MailConfig["AuthPwd"];
            name = MailConfig["Name"];
            host = MailConfig["Host"];
            port = MailConfig["Port"].GetInt();
            enableSsl = MailConfig["EnableSsl"].GetBool();
        }

        #region 原始同步发送（保留，向后兼容）
        /// <summary>
        /// Enqueues without waiting; if the channel is full or its writing has been completed,
        /// TryWrite returns false and the mail is not queued.
        /// </summary>
        public void Send(string email, string subject, string body, bool isHtml = true)
        {
            if (string.IsNullOrEmpty(email)) return;

            var mailMessage = new MailRequestMessage
            {
                To = email,
                Subject = subject,
                Body = body,
                IsHtml = isHtml
            };

            // 直接写入队列，不阻塞调用线程
            _mailQueue.Writer.TryWrite(new MailRequest
            {
                MailMessage = mailMessage,
                CreatedAt = DateTime.UtcNow
            });
        }
        #endregion
        #region 异步发送
        public async Task SendAsync(string email, string subject, string body, bool isHtml = true)
        {
            await SendEmailCoreAsync(email, subject, body, isHtml).ConfigureAwait(false);
        }
        #endregion

        #region 队列发送（推荐用于生产）
        public async Task SendQueuedAsync(string email, string subject, string body, bool isHtml = true)
        {
            try
            {
                if (string.IsNullOrEmpty(email))
                {
                    return;
                }
                var mailMessage = new MailRequestMessage
                {
                    To = email,
                    Subject = subject,
                    Body = body,
                    IsHtml = isHtml
                };
                // 直接调用主要的发送方法
                await SendEmailQueuedAsync(mailMessage);

            }
            catch (Exception)
            {
                throw;
            }
        }



        #endregion
        #region 核心发送

        private async Task SendEmailCoreAsync(string emails, string subject, string body, bool isHtml = true)
        {
            var mailAddresses = new List<string>();
            if (!string.IsNullOrEmpty(emails))
            {
                foreach (var email in emails.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    mailAddresses.Add(email.Trim());
                }
            }

            // A null, empty or all-comma string leaves no recipients, so no server is contacted.
            if (mailAddresses.Count == 0) return;

            using var message = new MailMessage();

            message.From = new MailAddress(address, name);
            foreach (var addr in mailAddresses)
            {
                message.To.Add(addr);
            }

            message.Subject = subject;
            message.Body = body;
            message.IsBodyHtml = isHtml;
            // 创建SMTP客户端
            using var smtp = new SmtpClient
            {
                Host = host,              // SMTP服务器地址
                Port = port,              // SMTP服务器端口
                EnableSsl = enableSsl,    // 启用SSL
                Credentials = new NetworkCredential(
                    address,     // 发件人邮箱
                    authPwd           // QQ授权码（不是邮箱密码）
                ),
                DeliveryMethod = SmtpDeliveryMethod.Network,
                UseDefaultCredentials = false,
            };
            // A new client is built for each call and disposed, along with the message,
            // afterwards; send failures propagate to the SendAsync caller.
            await smtp.SendMailAsync(message);
        }
        #endregion



        #region 队列发送实现

        /// <summary>
        /// 发送单个邮件到队列
        /// </summary>
        /// <param name="mailMessage">邮件消息</param>
        private async Task SendEmailQueuedAsync(MailRequestMessage mailMessage)
        {
            var request = new MailRequest
            {
                MailMessage = mailMessage,
                CreatedAt = DateTime.UtcNow
            };
            // Waits while the channel holds 1000 requests; throws ChannelClosedException if
            // writing has been completed.
            await _mailQueue.Writer.WriteAsync(request).ConfigureAwait(false);
        }
        #endregion

    }
}
