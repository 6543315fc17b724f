/*
 * Notifies the approvers of a flow step. It first sends an in-app message through IMessageService,
 * taken from the current request's services, and then optionally sends mail through IMailService
 * to their stored addresses.
 */
using Microsoft.Extensions.DependencyInjection;
using TorveLix.Core.BackgroundServices.mail;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Enums;
using TorveLix.Core.SignalR;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.WorkFlow.Extensions
{
    public static class WorkFlowMessageExtensions
    {
        /// <summary>
        /// 站内消息通知 userIds（为 null 时为 step 节点的审批人）；stepConfig.SendMail = 1 时同时发邮件到其 Sys_User.Email
        /// </summary>
        public static void SendMail(this Sys_WorkFlowTable workFlow, FilterOptions stepConfig, Sys_WorkFlowTableStep step, SysDbContext db, List<int> userIds = null, string title = null)
        {
            if (workFlow == null) return;
            // Approvers are gathered from every instance row that shares the step's StepId and
            // then de-duplicated, so a user reached by two rows gets one message.
            if (userIds == null && step != null)
                userIds = workFlow.Sys_WorkFlowTableStep.Where(x => x.StepId == step.StepId)
                    .SelectMany(x => WorkFlowManager.GetAuditUserIds(x.StepType.GetValueOrDefault(), x.StepValue)).Distinct().ToList();
            // With no recipients, neither a message nor a mail is sent.
            if (userIds == null || userIds.Count == 0) return;
            title ??= $"有新的审批流程【{workFlow.WorkName}】,节点【{step?.StepName}】";
            // Needs a current request: outside one, Current is null and this line throws.
            var services = Utilities.HttpContext.Current.RequestServices;
            services.GetRequiredService<IMessageService>().SendMessage(new MessageChannelData()
            {
                Code = "",
                UserIds = userIds,
                Status = true,
                MessageNotification = new MessageNotification()
                {
                    NotificationType = NotificationType.审批,
                    Title = "审批提醒",
                    Content = title,
                    TableKey = workFlow.WorkTableKey,
                    TableName = workFlow.WorkTable
                }
            });
            // Mail goes out only when the step config has SendMail set to 1; a null stepConfig
            // skips it.
            if (stepConfig?.SendMail != 1) return;
            // The query drops null and empty addresses, and the remaining ones go out in a single
            // comma-joined call.
            string[] emails = db.Set<Sys_User>().Where(x => userIds.Contains(x.User_Id) && x.Email != null && x.Email != "").Select(s => s.Email).ToArray();
            if (emails.Length > 0)
                services.GetRequiredService<IMailService>().Send(string.Join(",", emails), title, title, true);
        }
    }
}
