using System;


namespace TorveLix.Core.BackgroundServices.mail;

// 邮件请求
public class MailRequest
{
    // 请求ID
    public Guid Id { get; set; } = Guid.NewGuid();

    // 邮件内容
    public required MailRequestMessage MailMessage { get; set; }

    // 重试次数
    public int RetryCount { get; set; } = 0;

    // 下次重试时间
    public DateTime? NextRetryTime { get; set; }

    // 请求创建时间
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 最大重试次数
    /// </summary>
    public int MaxRetryCount { get; set; } =5;
}
