/*
 * Changes the state of a workflow application that has already been submitted. It can roll the
 * application back to an earlier step, cancel it, remind the current approvers, or fill in
 * approvers for steps that were left open. Each operation loads the application and its step rows
 * through FlowDb and checks AuditStatus against FlowApplyAuditState. It then edits the entities in
 * memory, usually records a Sys_FormWorkFlowAuditLog row, and persists through a FlowDb save call.
 * CancelAudit delegates revocation to AntiAudit and termination to FormWorkFlowManager.Audit, and
 * the acting user is read from UserContext.Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using TorveLix.Core.Extensions;
using TorveLix.Core.ManageUser;
using TorveLix.Core.Utilities;
using TorveLix.Core.WorkFlow;
using TorveLix.Entity.DomainModels;
using WebResponseContent = TorveLix.Core.Utilities.WebResponseContent;

namespace TorveLix.Core.FormWorkFlow
{
    /// <summary>
    /// 流程节点设置操作类
    /// </summary>
    public static class FormWorkFlowOperate
    {
        /// <summary>
        /// 反审核/撤回
        /// </summary>
        /// <param name="antiData"></param>
        /// <returns></returns>
        public static async Task<WebResponseContent> AntiAudit(AntiData antiData, bool restart = false, bool isAnti = true)
        {
            WebResponseContent responseContent = new WebResponseContent(true);
            if (antiData?.Key == null)
                return responseContent.Error("未获取到参数");
            // A key that does not parse as a Guid becomes Guid.Empty, and the next check rejects
            // it.
            Guid key = antiData.Key.ToString().GetGuid() ?? Guid.Empty;
            if (key == Guid.Empty)
                return responseContent.Error(LanguageContainer.Translator("未获取到主键"));

            // 使用异步查询
            Sys_FormWorkFlowApply flowApply = await FlowDb.GetFormWorkFlowApplyWithStepsAsync(key);

            if (flowApply == null || flowApply.Sys_FormWorkFlowApplyStep?.Count == 0)
                return responseContent.Error(LanguageContainer.Translator("未查到流程信息,请检查数据是否被删除"));

            // A plain rollback is refused for applications in 待提交, 终止 or 撤销. A restart skips this
            // check, which lets CancelAudit revoke applications that are still 待提交.
            if (!restart && (flowApply.AuditStatus.GetValueOrDefault() == (int)FlowApplyAuditState.待提交 || flowApply.AuditStatus == (int)FlowApplyAuditState.终止 || flowApply.AuditStatus == (int)FlowApplyAuditState.撤销))
                return responseContent.Error("只能选择已审核数据");

            if (restart && string.IsNullOrEmpty(antiData.StepId))
            {
                // A restart with no StepId picks the first non-start step by OrderId, so the whole
                // flow resets to its first real step. If there is no such step, StepId stays null
                // and the lookup below fails.
                antiData.StepId = flowApply.Sys_FormWorkFlowApplyStep
                    .Where(c => c.StepAttrType != StepType.start.ToString())
                    .OrderBy(c => c.OrderId)
                    .Select(s => s.StepId)
                    .FirstOrDefault();
            }

            Sys_FormWorkFlowApplyStep step = flowApply.Sys_FormWorkFlowApplyStep.FirstOrDefault(c => c.StepId == antiData.StepId);
            if (step == null)
                return responseContent.Error(LanguageContainer.Translator("未查到流程节点信息,请检查数据是否被删除"));

            // Every step at or after the target's OrderId is cleared, including the target and any
            // parallel rows sharing its OrderId. For example, with steps ordered 1, 2, 2, 3 and a
            // target at 2, the last three rows lose their audit data.
            List<Sys_FormWorkFlowApplyStep> steps = flowApply.Sys_FormWorkFlowApplyStep.Where(c => c.OrderId >= step.OrderId).ToList();
            foreach (var item in steps)
            {
                item.AuditStatus = null;
                item.AuditId = null;
                item.AuditDate = null;
                item.Auditor = null;
                item.Remark = null;
            }

            UserInfo currentUserInfo = UserContext.Current.UserInfo;
            // A restart sends the application back to 待提交 for the submitter. A rollback keeps it
            // 审核中 so review continues at the target step.
            flowApply.AuditStatus = restart ? (byte?)FlowApplyAuditState.待提交 : (byte?)FlowApplyAuditState.审核中;
            flowApply.CurrentStepId = step.StepId;
            flowApply.StepName = step.StepName;
            flowApply.CurrentOrderId = step.OrderId;
            flowApply.ModifyDate = DateTime.Now;
            flowApply.Modifier = currentUserInfo.UserTrueName;

            // StepName was already reassigned above, so the remark and log name the step the flow
            // returned to, not the step it left.
            Sys_FormWorkFlowAuditLog log = new Sys_FormWorkFlowAuditLog()
            {
                Id = Guid.NewGuid(),
                StepId = flowApply.CurrentStepId,
                FormWorkFlowApply_Id = flowApply.FormWorkFlowApply_Id,
                FormWorkFlowStepApply_Id = step.WorkFlowApplyStep_Id,
                AuditDate = DateTime.Now,
                AuditId = currentUserInfo.User_Id,
                Auditor = currentUserInfo.UserTrueName,
                AuditResult = antiData.AuditReason,
                Remark = restart ? antiData.AuditReason : $"反审:{antiData.AuditReason ?? ""},退回节点[{flowApply.StepName}]",
                AuditStatus = flowApply.AuditStatus,
                CreateDate = DateTime.Now,
                StepName = flowApply.StepName,
            };

            // Writes the application, the cleared steps and the log in one call.
            await FlowDb.SaveAntiAuditAsync(flowApply, steps, log);
            // CancelAudit passes isAnti false, so a revocation reports the withdrawal message
            // instead of the rollback message.
            return responseContent.OK(LanguageContainer.Translator(isAnti ? "反审成功" : "撤回成功"));
        }

        /// <summary>
        /// 取消审核（终止流程/撤销请求）
        /// </summary>
        /// <param name="antiData">包含流程ID和原因的参数</param>
        /// <param name="status">终止或撤销</param>
        /// <returns></returns>
        public static async Task<WebResponseContent> CancelAudit(AntiData antiData, int status)
        {
            WebResponseContent responseContent = new WebResponseContent(true);
            if (antiData?.Key == null)
                return responseContent.Error(LanguageContainer.Translator("未获取到主键"));

            Guid key = antiData.Key.ToString().GetGuid() ?? Guid.Empty;
            if (key == Guid.Empty)
                return responseContent.Error(LanguageContainer.Translator("未获取到主键"));

            var flowApply = await FlowDb.GetFormWorkFlowApplyWithStepsAsync(key);

            if (flowApply == null)
                return responseContent.Error(LanguageContainer.Translator("未查到数据,或者数据已被删除"));
            // Cancellation is allowed only while the application is 审核中 or 待提交.
            if (flowApply.AuditStatus.GetValueOrDefault() != (int)FlowApplyAuditState.审核中 && flowApply.AuditStatus.GetValueOrDefault() != (int)FlowApplyAuditState.待提交)
                return responseContent.Error(LanguageContainer.Translator("只能操作审批中的数据"));

            // A status of -1 means termination, and any other value means revocation. The reason
            // is prefixed with the actor, so "bad data" becomes "[name]终止了流程:bad data".
            string str = $"[{UserContext.Current.UserTrueName}]{LanguageContainer.Translator(status == -1 ? "终止了流程" : "撤销了流程")}";
            if (!string.IsNullOrEmpty(antiData.AuditReason))
                antiData.AuditReason = $"{str}:{antiData.AuditReason}";
            else antiData.AuditReason = str;
            // Termination runs through the normal audit path for this single id with the 终止 state.
            // Otherwise revocation restarts the flow through AntiAudit without the status check
            // that AntiAudit applies to plain rollbacks.
            if (status == -1)
                return await FormWorkFlowManager.Audit(new AuditParam() { Ids = new List<Guid>() { key }, AuditStatus = AuditStatus.终止, AuditReason = antiData.AuditReason, FlowWriteState = FlowWriteState.终止 });
            // 返回反审核结果
            return await FormWorkFlowOperate.AntiAudit(antiData, true, false);
        }

        /// <summary>
        /// 催办
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public static WebResponseContent UrgentAudit(object[] keys)
        {
            WebResponseContent responseContent = new WebResponseContent(true);
            if (keys == null || keys.Length == 0)
                return responseContent.Error("请选择数据");
            // Keys that fail to parse, or parse to an empty Guid, are dropped. Applications not in
            // 审核中 or 待提交 are skipped without any error.
            var flowApplys = FlowDb.GetFormWorkFlowApplies(keys.Select(x => x.ToString().GetGuid()).Where(x => x != null && x != Guid.Empty).Select(x => x.Value).ToList()).Where(x => x.AuditStatus == (int)FlowApplyAuditState.审核中 || x.AuditStatus == (int)FlowApplyAuditState.待提交).ToList();
            foreach (Sys_FormWorkFlowApply flowApply in flowApplys)
            {
                // Only node-type rows at the current step whose audit is still open (null, 待审 or
                // 反审) qualify. The first one supplies the log and message details, while the
                // message itself collects approvers from all rows sharing that StepId.
                List<Sys_FormWorkFlowApplyStep> steps = flowApply.Sys_FormWorkFlowApplyStep.Where(x => x.StepId == flowApply.CurrentStepId && x.StepAttrType == StepType.node.ToString() && (x.AuditStatus == null || x.AuditStatus == (int)AuditStatus.待审 || x.AuditStatus == (int)AuditStatus.反审)).ToList();
                if (steps.Count > 0)
                {
                    //发送消息
                    SendUrgentMessage(flowApply, steps[0]);
                    // One reminder log is added per qualifying application. Nothing is written
                    // until the single SaveChanges below.
                    FlowDb.AddAuditLog(new Sys_FormWorkFlowAuditLog()
                    {
                        Id = Guid.NewGuid(),
                        StepId = steps[0].StepId,
                        FormWorkFlowApply_Id = flowApply.FormWorkFlowApply_Id,
                        FormWorkFlowStepApply_Id = steps[0].WorkFlowApplyStep_Id,
                        AuditDate = DateTime.Now,
                        AuditId = UserContext.Current.UserId,
                        Auditor = UserContext.Current.UserTrueName,
                        AuditResult = null,
                        Remark = UserContext.Current.UserTrueName + "," + LanguageContainer.Translator("催办了流程"),
                        AuditStatus = flowApply.AuditStatus,
                        CreateDate = DateTime.Now,
                        StepName = steps[0].StepName
                    });
                }
            }
            // All reminder logs are committed together. The reply reports success even when no
            // application qualified.
            FlowDb.SaveChanges();
            return responseContent.OK(LanguageContainer.Translator("发送成功"));
        }

        #region 审批人

        /// <summary>
        /// 设置审批人
        /// </summary>
        /// <param name="formWorkFlowApplyId"></param>
        /// <param name="stepId"></param>
        /// <param name="stepType">1 用户，2 角色，3 部门, 6 申请人</param>
        /// <param name="stepValue"></param>
        /// <returns></returns>
        public static async Task<WebResponseContent> SetStepApprover(Guid formWorkFlowApplyId, string stepId, int stepType, string stepValue)
        {
            WebResponseContent responseContent = new WebResponseContent(true);
            if (formWorkFlowApplyId == Guid.Empty || string.IsNullOrEmpty(stepId))
                return responseContent.Error("参数不完整");

            // Only user, role, department or applicant are accepted. Any other type is rejected
            // before the database is touched.
            if (stepType != (int)StepType.user && stepType != (int)StepType.role && stepType != (int)StepType.department && stepType != (int)StepType.applicant)
                return responseContent.Error("审批类型无效");

            Sys_FormWorkFlowApply flowApply = await FlowDb.GetFormWorkFlowApplyWithStepsAsync(formWorkFlowApplyId);
            if (flowApply == null)
                return responseContent.Error("未找到流程数据");

            // Placeholder rows are those at the given StepId, of type uss or sps, with no
            // StepValue yet. Once they are filled they no longer match, so a second call for the
            // same step is refused.
            List<Sys_FormWorkFlowApplyStep> steps = flowApply.Sys_FormWorkFlowApplyStep
                .Where(x => x.StepId == stepId && (x.StepType == (int)StepType.uss || x.StepType == (int)StepType.sps) && string.IsNullOrEmpty(x.StepValue))
                .ToList();
            if (steps.Count == 0)
                return responseContent.Error("当前节点不需要设置审批人");

            // For uss steps, only the application's creator may choose the approvers.
            if (steps[0].StepType == (int)StepType.uss && (flowApply.CreateID == null || flowApply.CreateID != UserContext.Current.UserId))
                return responseContent.Error("只有提交人才能设置审批人");

            if (steps[0].StepType == (int)StepType.sps)
            {
                // For sps steps, the caller must be an approver of a still-open row at the current
                // step, as judged by CheckAuditUserValue.
                bool hasPreviousStepAuth = flowApply.Sys_FormWorkFlowApplyStep.Any(x => x.StepId == flowApply.CurrentStepId &&
                    (x.AuditStatus == null || x.AuditStatus == (int)AuditStatus.待审 || x.AuditStatus == (int)AuditStatus.反审) &&
                    WorkFlowManager.CheckAuditUserValue(x.StepType, x.StepValue));

                if (!hasPreviousStepAuth)
                    return responseContent.Error("只有上一节点审批人才能设置审批人");

                var currentStep = flowApply.Sys_FormWorkFlowApplyStep.FirstOrDefault(x => x.StepId == flowApply.CurrentStepId);
                // The target step must also be among the next steps of the current step, so
                // approvers can be set only one step ahead.
                if (currentStep == null || !FormWorkFlowGeneric.GetNextStep<Sys_FormWorkFlowApply>(flowApply, currentStep).Any(x => x.StepId == stepId))
                    return responseContent.Error("只能设置当前节点的下一节点审批人");
            }

            int actualStepType = stepType;
            string actualStepValue = stepValue;
            // The applicant choice is turned into a plain user step whose value is the creator's
            // id. This is why it skips the empty-value check below.
            if (actualStepType == (int)StepType.applicant)
            {
                actualStepType = (int)StepType.user;
                actualStepValue = flowApply.CreateID.ToString();
            }
            else if (string.IsNullOrWhiteSpace(actualStepValue))
            {
                return responseContent.Error("请选择审批对象");
            }

            Sys_FormWorkFlowApplyStep template = steps[0];
            List<Sys_FormWorkFlowApplyStep> newSteps = new List<Sys_FormWorkFlowApplyStep>();
            // A comma-separated value produces one step per entry, with blank entries skipped and
            // the rest trimmed. For example, "3, 7,," yields two steps with values "3" and "7".
            if (!string.IsNullOrEmpty(actualStepValue) && actualStepValue.Contains(','))
            {
                foreach (var userId in actualStepValue.Split(','))
                {
                    if (!string.IsNullOrWhiteSpace(userId))
                        newSteps.Add(CreateSetApproverStep(template, actualStepType, userId.Trim()));
                }
            }
            else
            {
                newSteps.Add(CreateSetApproverStep(template, actualStepType, actualStepValue));
            }

            // Hands over the matched placeholder rows and their replacements together for saving.
            await FlowDb.SaveSetStepApproverAsync(flowApply, steps, newSteps);
            return responseContent.OK("设置成功");
        }

        /// <summary>
        /// Copies the template's flow position and settings: StepId, OrderId, NextStepId, ParentId,
        /// audit method, attachments and weight. Only the type, the value and the creation fields
        /// differ, and each copy gets a fresh Guid.
        /// </summary>
        private static Sys_FormWorkFlowApplyStep CreateSetApproverStep(Sys_FormWorkFlowApplyStep template, int stepType, string stepValue)
        {
            UserInfo userInfo = UserContext.Current.UserInfo;
            return new Sys_FormWorkFlowApplyStep
            {
                WorkFlowApplyStep_Id = Guid.NewGuid(),
                FormWorkFlowApply_Id = template.FormWorkFlowApply_Id,
                FormWorkFlow_Id = template.FormWorkFlow_Id,
                StepId = template.StepId,
                StepName = template.StepName,
                StepAttrType = template.StepAttrType,
                NextStepId = template.NextStepId,
                ParentId = template.ParentId,
                StepType = stepType,
                StepValue = stepValue,
                OrderId = template.OrderId,
                Enable = template.Enable,
                AuditMethod = template.AuditMethod,
                StepEditForm = template.StepEditForm,
                AttachType = template.AttachType,
                AttachQty = template.AttachQty,
                Weight = template.Weight,
                CreateDate = DateTime.Now,
                CreateID = userInfo.User_Id,
                Creator = userInfo.UserTrueName
            };
        }

        private static void SendUrgentMessage(Sys_FormWorkFlowApply flowApply, Sys_FormWorkFlowApplyStep currentStep)
        {
            // Approver ids are gathered from every row sharing the step's StepId, because one step
            // can be split into several rows by SetStepApprover.
            List<int> userIds = new List<int>();
            foreach (Sys_FormWorkFlowApplyStep step in flowApply.Sys_FormWorkFlowApplyStep.Where(x => x.StepId == currentStep.StepId))
                userIds.AddRange(WorkFlowManager.GetAuditUserIds(step.StepType.GetValueOrDefault(), step.StepValue));

            // Removes duplicates so that a user reached through several rows gets one message. If
            // no approver resolves, nothing is sent.
            userIds = userIds.Distinct().ToList();
            if (userIds.Count == 0)
                return;

            string content = $"有新的审批流程【{flowApply.Name}】,节点【{currentStep.StepName}】";

            // Pushes the reminder to the resolved users. It carries the application id and the
            // entity name so the receiver can link back to the application.
            HttpContext.Current.GetService<SignalR.IMessageService>().SendMessage(new SignalR.MessageChannelData()
            {
                Code = "",
                UserIds = userIds,
                Status = true,
                MessageNotification = new SignalR.MessageNotification()
                {
                    Title = "审批提醒",
                    Content = content,
                    Creator = flowApply.Creator,
                    CreateID = flowApply.CreateID,
                    NotificationType = Enums.NotificationType.审批,
                    TableKey = flowApply.FormWorkFlowApply_Id.ToString(),
                    TableName = nameof(Sys_FormWorkFlowApply)
                }
            });
        }

        #endregion
    }
}
