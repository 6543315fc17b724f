using System.Net.Mail;

namespace TorveLix.Core.BackgroundServices.mail;


/// <summary>
/// 邮件消息模型
/// </summary>
public class MailRequestMessage
{
    /// <summary>
    /// 收件人
    /// </summary>
    public string? To { get; set; }

    /// <summary>
    /// 抄送
    /// </summary>
    public string? Cc { get; set; }

    /// <summary>
    /// 密送
    /// </summary>
    public string? Bcc { get; set; }

    /// <summary>
    /// 邮件主题
    /// </summary>
    public required string Subject { get; set; }

    /// <summary>
    /// 邮件内容
    /// </summary>
    public required string Body { get; set; }

    /// <summary>
    /// 是否为HTML格式
    /// </summary>
    public bool IsHtml { get; set; } = true;

    /// <summary>
    /// 附件列表（文件路径）
    /// </summary>
    public List<string> Attachments { get; set; } = new();

    /// <summary>
    /// 重要性级别
    /// </summary>
    public MailPriority Priority { get; set; } = MailPriority.Normal;

}
