/*
 * Notification kinds for approvals and for workflow reminders and copies, numbered from 1.
 */
namespace TorveLix.Core.Enums
{
    public enum NotificationType
    {
        审批 = 1,
        业务流程提醒,
        业务流程抄送
    }
}
