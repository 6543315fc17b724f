/*
 * Builds the audit entry for a form-workflow submission and notifies the users of a workflow step.
 * Every SendMail overload funnels into the five-argument version. For a normal step, that version
 * first notifies the cc step hanging off it (through SendCC). It then resolves the recipient ids
 * from the application's steps, pushes an in-app message, and emails only when the step
 * configuration has SendMail equal to 1. The current user and the services are read from
 * UserContext.Current and HttpContext.Current, and email addresses come from
 * DBServerProvider.DbContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorveLix.Core.ManageUser;
using Microsoft.Extensions.Primitives;
using TorveLix.Core.WorkFlow;
using TorveLix.Entity.DomainModels;
using TorveLix.Core.Extensions;
using Newtonsoft.Json;
using TorveLix.Core.Services;
using TorveLix.Core.BackgroundServices.mail;
using Microsoft.Extensions.Configuration;
using TorveLix.Core.Utilities;
using TorveLix.Entity.AttributeManager;
using TorveLix.Core.SignalR;
using TorveLix.Core.Enums;
using System.Data;
using TorveLix.Core.Const;
using TorveLix.Core.DBManager;

namespace TorveLix.Core.FormWorkFlow
{
    public static class FormWorkFlowNotify
    {


        /// <summary>
        /// Returns a new, unsaved log row with AuditStatus 0, recording that the current user
        /// submitted the application; the caller must persist it.
        /// </summary>
        public static Sys_FormWorkFlowAuditLog CreateSubmitLog(Sys_FormWorkFlowApply flowApply)
        {
            UserInfo UserInfo = UserContext.Current.UserInfo;
            return new Sys_FormWorkFlowAuditLog()
            {
                Id = Guid.NewGuid(),
                FormWorkFlowApply_Id = flowApply.FormWorkFlowApply_Id,
                CreateDate = DateTime.Now,
                AuditStatus = 0,
                Remark = $"[{UserInfo.UserTrueName}]提交了数据",
                AuditId = UserInfo.User_Id,
                Auditor = UserInfo.UserTrueName
            };
        }


        /// <summary>
        /// 发送邮件
        /// </summary>
        /// <param name="flowApply"></param>
        /// <param name="stepConfig"></param>
        public static void SendMail(Sys_FormWorkFlowApply flowApply, Sys_FormWorkFlowStep stepConfig, Sys_FormWorkFlowApplyStep nextStep)
        {
            // Passing null recipients and null title makes the main overload derive both from the
            // application and nextStep.
            SendMail(flowApply, stepConfig, nextStep, null, null);
        }

        /// <summary>
        /// 发送邮件,指定用户，指定邮件主题
        /// </summary>
        /// <param name="flowApply"></param>
        /// <param name="stepConfig"></param>
        /// <param name="nextStep"></param>
        public static void SendMail(Sys_FormWorkFlowApply flowApply, Sys_FormWorkFlowStep stepConfig, Sys_FormWorkFlowApplyStep nextStep, int userId, string title)
        {
            // Wraps a single user id so that only that user is notified for nextStep, with the
            // given title.
            SendMail(flowApply, stepConfig, nextStep, new List<int>() { userId }, title);
        }

        public static void SendMail(Sys_FormWorkFlowApply flowApply, Sys_FormWorkFlowStep stepConfig, List<Sys_FormWorkFlowApplyStep> nextSteps, List<int> userIds = null, string title = null)
        {
            // A null list sends nothing. Each step is then handled independently with the same
            // recipients and title, so an explicit userIds list is notified once per step.
            if (nextSteps == null)
                return;
            foreach (var item in nextSteps)
            {
                SendMail(flowApply, stepConfig, item, userIds, title);
            }
        }

        /// <summary>
        /// 发送邮件
        /// </summary>
        /// <param name="flowApply"></param>
        /// <param name="stepConfig"></param>
        /// <param name="nextStep"></param>
        public static void SendMail(Sys_FormWorkFlowApply flowApply, Sys_FormWorkFlowStep stepConfig, Sys_FormWorkFlowApplyStep nextStep, List<int> userIds, string title)
        {
            if (flowApply == null)
                return;
            // A null nextStep counts as not cc.
            bool isCC = nextStep?.StepAttrType == StepType.cc.ToString();
            if (!isCC)
            {
                // The cc step tied to nextStep is notified before nextStep's own recipients. It is
                // notified even if nextStep later turns out to have no recipients.
                SendCC(flowApply, stepConfig, nextStep);
            }
            var displayTitle = isCC ? "审批抄送" : "审批提醒";
            // A title given by the caller is kept; displayTitle only picks the in-app heading.
            title ??= $"有新的审批流程【{flowApply.Name}】,节点【{nextStep?.StepName}】";
            //发送邮件
            if (userIds == null && nextStep != null)
                userIds = flowApply.Sys_FormWorkFlowApplyStep.Where(x => x.StepId == nextStep.StepId).SelectMany(x =>
                           WorkFlowManager.GetAuditUserIds(x.StepType.GetValueOrDefault(), x.StepValue)).Distinct().ToList();
            // With no explicit ids and no nextStep, userIds stays null and nothing is sent. An
            // empty resolved list also ends here, before the message and the email.
            if (userIds == null || userIds.Count == 0)
                return;

            // The in-app message goes out whenever there are recipients, whatever stepConfig says
            // about email.
            HttpContext.Current.GetService<IMessageService>().SendMessage(new MessageChannelData()
            {
                Code = "",
                UserIds = userIds,
                MessageNotification = new MessageNotification()
                {
                    NotificationType = isCC ? NotificationType.业务流程抄送 : NotificationType.业务流程提醒,
                    Title = displayTitle,
                    Content = title,
                    TableKey = flowApply.FormWorkFlowApply_Id.ToString(),
                    TableName = typeof(Sys_FormWorkFlowApply).Name,
                    Creator = flowApply.Creator,
                    CreateID = flowApply.CreateID
                },
                Status = true
            });
            // A null stepConfig also skips email, because null != 1.
            if (stepConfig?.SendMail != 1)
            {
                return;
            }
            // Only users with a non-empty Email are mailed. If every recipient lacks one, the
            // method ends without email or log.
            var emails = DBServerProvider.DbContext.Set<Sys_User>().Where(x => userIds.Contains(x.User_Id) && x.Email != "").Select(s => s.Email).ToArray();
            if (emails.Length == 0)
                return;
 
            IMailService mailService = HttpContext.Current.GetService<IMailService>();
            // All addresses go into one message, separated by commas, and the same text serves as
            // both subject and body.
            mailService.Send(string.Join(",", emails), title, title, true);
            Logger.AddAsync($"表单流程发送邮件,流程名称：{flowApply.Name},流程id:{flowApply.FormWorkFlow_Id},步骤:{nextStep?.StepName},步骤Id:{nextStep?.StepId},收件人:{string.Join(";", emails)}");
        }


        /// <summary>
        /// 发送邮件
        /// </summary>   
        private static void SendCC(Sys_FormWorkFlowApply flowApply, Sys_FormWorkFlowStep stepConfig, Sys_FormWorkFlowApplyStep nextStep)
        {
            // Only a non-cc nextStep can have a cc child, so a cc step never triggers another cc
            // lookup. This keeps SendMail and SendCC from recursing endlessly.
            if (flowApply == null || nextStep == null ||
                nextStep.StepAttrType == StepType.cc.ToString()) {
                return;
            }
            // A cc step is found by its StepId matching nextStep.ParentId. Only the first match is
            // used.
            var ccStep = flowApply.Sys_FormWorkFlowApplyStep.FirstOrDefault(x => x.StepId == nextStep.ParentId && x.StepAttrType == StepType.cc.ToString());
            if (ccStep != null)
            {
                // The three-argument call resolves the cc step's own recipients and default title;
                // the caller's userIds and title are not passed on.
                SendMail(flowApply, stepConfig, ccStep);
            }
        }
    }
}
