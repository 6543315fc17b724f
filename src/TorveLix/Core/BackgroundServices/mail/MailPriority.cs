/*
 * Defines three mail priority levels, numbered 0 to 2 from lowest.
 */
namespace TorveLix.Core.BackgroundServices.mail
{
    /// <summary>
    ///  邮件优先级
    /// </summary>
    public enum MailPriority
    {
        Low = 0,
        Normal = 1,
        High = 2
    }
}
