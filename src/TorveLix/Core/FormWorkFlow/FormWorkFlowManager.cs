/*
 * Runs form approval flows: Submit copies a flow definition into a new application and points it
 * at the first real node, and Audit moves an application between nodes according to each
 * approver's action. Step rows that share a StepId form one node, since a node with several users,
 * roles or departments gets one row per approver. GetNextStep follows NextStepId past cc nodes,
 * and both Submit and Audit use it to find the next node. The application's CurrentStepId,
 * StepName and CurrentOrderId say which node awaits action and are only changed together through
 * SetCurrent. Each operation saves through FlowDb before it sends notification mail through
 * FormWorkFlowNotify.
 */
using TorveLix.Core.Extensions;
using TorveLix.Core.ManageUser;
using TorveLix.Core.Utilities;
using TorveLix.Core.WorkFlow;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.FormWorkFlow
{
    /// <summary>申请的审批状态（Sys_FormWorkFlowApply.AuditStatus）</summary>
    public enum FlowApplyAuditState : byte
    {
        /// <summary>
        /// Audit treats a null AuditStatus like 待提交 (0) when it decides whether a terminate is
        /// allowed.
        /// </summary>
        待提交 = 0,
        审核中 = 1,
        审核通过 = 2,
        审核未通过 = 3,
        驳回 = 4,
        终止 = 5,
        撤销 = 6
    }

    public static class FormWorkFlowGeneric
    {
        /// <summary>当前节点的下一个节点的各行（跳过抄送节点，最后是结束节点）；没有时为空</summary>
        public static IEnumerable<Sys_FormWorkFlowApplyStep> GetNextStep<T>(T flowApply, Sys_FormWorkFlowApplyStep currentStep) where T : Sys_FormWorkFlowApply
        {
            // The search starts at the node after the current one, not at the current node itself.
            string nextStepId = currentStep.NextStepId;
            List<Sys_FormWorkFlowApplyStep> steps;
            // Each pass loads every row of the candidate node and skips it while it is a cc node;
            // e.g. A points to B (cc), and B points to C (two approver rows), so both C rows are
            // returned, and an id that matches no row gives an empty list.
            while ((steps = flowApply.Sys_FormWorkFlowApplyStep.Where(x => x.StepId == nextStepId).ToList()).Count > 0 && steps[0].StepAttrType == StepType.cc.ToString())
                nextStepId = steps[0].NextStepId;
            return steps;
        }
    }

    public static class FormWorkFlowManager
    {
        /// <summary>
        /// A row counts as still awaiting action when it was never audited, is 待审, or was set back
        /// to 反审.
        /// </summary>
        private static bool IsPending(Sys_FormWorkFlowApplyStep x) => x.AuditStatus == null || x.AuditStatus == (int)AuditStatus.待审 || x.AuditStatus == (int)AuditStatus.反审;

        /// <summary>
        /// 提交申请：把流程定义复制为申请（类型 1-3 的节点每个审批人一行；4-8 按提交人与表单数据 formData 解析），
        /// 当前节点为开始节点的下一个节点，写提交日志，通知该节点审批人
        /// </summary>
        public static async Task<WebResponseContent> Submit(Guid formWorkFlowId, Dictionary<string, string> formData)
        {
            // This response object is replaced by the dynamic-step result below, and later errors
            // and the final OK are written to that same object.
            WebResponseContent content = new WebResponseContent(true);
            Sys_FormWorkFlow flow = (await FlowDb.GetFormWorkFlowWithStepsAsync(formWorkFlowId)).FirstOrDefault();
            if (flow == null)
                return content.Error("未找到流程信息");
            Sys_FormWorkFlowApply flowApply = new Sys_FormWorkFlowApply
            {
                FormWorkFlowApply_Id = Guid.NewGuid(),
                FormWorkFlow_Id = flow.FormWorkFlow_Id,
                Name = flow.WorkName,
                AuditStatus = (byte)FlowApplyAuditState.审核中,
                DbServiceId = UserContext.CurrentServiceId
            }.SetCreateDefaultVal();
            // One application row per definition row; NextStepId, ParentId and OrderId are copied
            // unchanged, so the node chain and ordering stay the same as in the definition.
            flowApply.Sys_FormWorkFlowApplyStep = flow.Sys_FormWorkFlowStep.Select(x => new Sys_FormWorkFlowApplyStep
                {
                    WorkFlowApplyStep_Id = Guid.NewGuid(),
                    FormWorkFlowApply_Id = flowApply.FormWorkFlowApply_Id,
                    FormWorkFlow_Id = x.FormWorkFlow_Id,
                    StepId = x.StepId,
                    StepName = x.StepName,
                    StepAttrType = x.StepAttrType,
                    StepType = x.StepType,
                    StepValue = x.StepValue,
                    NextStepId = x.NextStepId,
                    ParentId = x.ParentId,
                    OrderId = x.OrderId,
                    Enable = x.Enable,
                    AuditMethod = x.AuditMethod,
                    StepEditForm = x.StepEditForm,
                    AttachType = x.AttachType,
                    AttachQty = x.AttachQty,
                    Weight = x.Weight
                }.SetCreateDefaultVal()).ToList();

            // Dynamic approver resolution runs before the form-field resolution; a failure in
            // either one returns before anything is saved.
            content = flowApply.Sys_FormWorkFlowApplyStep.ResolveDynamicAuditSteps(flow.WorkName);
            if (!content.Status)
                return content;
            foreach (var step in flowApply.Sys_FormWorkFlowApplyStep)
            {
                // The first step whose value cannot be resolved from formData stops the whole
                // submission.
                if (!step.TryResolveFormFieldStepValue(formData, flow.WorkName, out string errMsg))
                    return content.Error(errMsg, false);
            }
            //类型 1-3 的节点每个审批人一行（4、5、8 解析后也是 1-3）
            flowApply.Sys_FormWorkFlowApplyStep = flowApply.Sys_FormWorkFlowApplyStep.SelectMany(x => x.StepType is (int)StepType.user or (int)StepType.role or (int)StepType.department && x.StepValue?.Contains(',') == true
                ? x.StepValue.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(value =>
                {
                    // The row is copied through JSON so that each approver gets an independent row
                    // with its own id; e.g. StepValue "3,,7" becomes two rows with values "3" and
                    // "7" and the same StepId.
                    var row = x.Serialize().DeserializeObject<Sys_FormWorkFlowApplyStep>();
                    row.WorkFlowApplyStep_Id = Guid.NewGuid();
                    row.StepValue = value;
                    return row;
                })
                : new[] { x }).ToList();
            var startStep = flowApply.Sys_FormWorkFlowApplyStep.FirstOrDefault(x => x.StepAttrType == StepType.start.ToString());
            // The first current node is the first row of the node after start, past any cc nodes;
            // without a start row or a following node the submission fails.
            var firstStep = startStep == null ? null : FormWorkFlowGeneric.GetNextStep(flowApply, startStep).FirstOrDefault();
            if (firstStep == null)
                return content.Error("未找到流程节点信息");
            SetCurrent(flowApply, firstStep);

            // The application, its step rows and the submit log are saved before any mail is sent.
            await FlowDb.AddFormWorkFlowApplyAsync(flowApply, FormWorkFlowNotify.CreateSubmitLog(flowApply));
            FormWorkFlowNotify.SendMail(flowApply, FlowDb.GetStepConfig(flowApply.FormWorkFlow_Id, firstStep.StepId), firstStep);
            return content.OK(LanguageContainer.Translator("流程已提交"), flowApply.FormWorkFlowApply_Id);
        }

        /// <summary>
        /// 审批 Ids 中的申请：通过时或签节点直接流转，会签节点（AuditMethod=1）等本节点审批人都审批后流转，最后到结束节点为审核通过；
        /// 未通过、驳回结束流程；回退上一级节点、重新开始退回节点；终止（提交人也可以）结束流程
        /// </summary>
        public static async Task<WebResponseContent> Audit(AuditParam auditParam)
        {
            WebResponseContent content = new WebResponseContent(true);
            // A null parameter, a null id list or an empty id list are all rejected before
            // anything is loaded.
            if (auditParam?.Ids == null || auditParam.Ids.Count == 0)
                return content.Error("请选择数据");
            List<Sys_FormWorkFlowApply> flowApplies = FlowDb.GetFormWorkFlowApplies(auditParam.Ids);
            if (flowApplies.Count == 0)
                return content.Error("未查到流程信息,请检查数据是否被删除");
            foreach (var flowApply in flowApplies)
            {
                // Applications are audited and saved one at a time, so those handled before a
                // failing one remain saved when the loop returns that failure.
                content = await Audit(flowApply, auditParam);
                if (!content.Status)
                    return content;
            }
            return content;
        }

        private static async Task<WebResponseContent> Audit(Sys_FormWorkFlowApply flowApply, AuditParam auditParam)
        {
            WebResponseContent content = new WebResponseContent(true);
            AuditStatus status = auditParam.AuditStatus;
            FlowWriteState writeState = auditParam.FlowWriteState;
            bool terminate = writeState == FlowWriteState.终止;
            // Only 审核中 may be audited, except that a terminate is also accepted for 待提交; e.g. a
            // terminate on an application with a null status passes this check.
            if (flowApply.AuditStatus != (byte)FlowApplyAuditState.审核中 && !(terminate && flowApply.AuditStatus.GetValueOrDefault() == (byte)FlowApplyAuditState.待提交))
                return content.Error("只能审批审核中的数据");
            List<Sys_FormWorkFlowApplyStep> steps = flowApply.Sys_FormWorkFlowApplyStep;
            List<Sys_FormWorkFlowApplyStep> currentSteps = steps.Where(x => x.StepId == flowApply.CurrentStepId).ToList();
            if (currentSteps.Count == 0)
                return content.Error($"未查到流程节点[{flowApply.CurrentStepId}]信息,请检查数据是否被删除");
            // The current user may act only through a row that is still pending and whose StepType
            // and StepValue match that user, as judged by WorkFlowManager.CheckAuditUserValue.
            Sys_FormWorkFlowApplyStep auditStep = currentSteps.FirstOrDefault(x => IsPending(x) && WorkFlowManager.CheckAuditUserValue(x.StepType, x.StepValue));
            // The creator may terminate without being an approver; no step row is then updated,
            // and the first row of the node stands in for the current step.
            if (auditStep == null && !(terminate && flowApply.CreateID == UserContext.Current.UserId))
                return content.Error("当前用户不是该节点的审批人");
            Sys_FormWorkFlowApplyStep currentStep = auditStep ?? currentSteps[0];

            bool pass = status == AuditStatus.审核通过 && writeState == FlowWriteState.审批;
            //会签：本节点还有其他审批人未审批时停留在本节点
            bool stay = pass && currentSteps.Any(x => x.AuditMethod == 1) && currentSteps.Count(IsPending) > 1;
            // The next node is taken from the current row before any state changes, so every
            // branch below sees the same target.
            Sys_FormWorkFlowApplyStep nextStep = FormWorkFlowGeneric.GetNextStep(flowApply, currentStep).FirstOrDefault();
            if (pass && !stay && nextStep != null)
            {
                // These checks run before any row is changed, so an error leaves the application
                // exactly as it was loaded.
                var emptySteps = steps.Where(x => x.StepId == nextStep.StepId && string.IsNullOrEmpty(x.StepValue)).ToList();
                if (emptySteps.Any(x => x.StepType == (int)StepType.uss))
                    return content.Error(LanguageContainer.Translator("发起人未设置下一个节点的审批人信息,请等待发起人设置审批人后再操作"));
                if (emptySteps.Any(x => x.StepType == (int)StepType.sps))
                    return content.Error(LanguageContainer.Translator("请先设置下一个节点的审批人信息后再审批"));
            }

            UserInfo userInfo = UserContext.Current.UserInfo;
            if (auditStep != null)
            {
                auditStep.AuditStatus = (int)status;
                auditStep.AuditId = userInfo.User_Id;
                auditStep.Auditor = userInfo.UserTrueName;
                auditStep.AuditDate = DateTime.Now;
                auditStep.Remark = auditParam.AuditReason;
            }
            // The log entry points at the row that acted, or at the node's first row when the
            // creator terminates.
            Sys_FormWorkFlowAuditLog log = new Sys_FormWorkFlowAuditLog()
            {
                Id = Guid.NewGuid(),
                FormWorkFlowApply_Id = flowApply.FormWorkFlowApply_Id,
                FormWorkFlowStepApply_Id = currentStep.WorkFlowApplyStep_Id,
                StepId = currentStep.StepId,
                StepName = currentStep.StepName,
                AuditId = userInfo.User_Id,
                Auditor = userInfo.UserTrueName,
                AuditStatus = (int)status,
                AuditResult = auditParam.AuditReason,
                Remark = auditParam.AuditReason,
                AttachFile = auditParam.Attach,
                AuditDate = DateTime.Now,
                CreateDate = DateTime.Now
            };

            //notifyStep：通知该节点的审批人；toCreator：通知提交人
            Sys_FormWorkFlowApplyStep notifyStep = null;
            bool toCreator = false;
            if (terminate)
            {
                flowApply.AuditStatus = (byte)FlowApplyAuditState.终止;
                toCreator = true;
            }
            else if (writeState == FlowWriteState.重新开始 || writeState == FlowWriteState.回退上一级节点)
            {
                var startStep = steps.FirstOrDefault(x => x.StepAttrType == StepType.start.ToString());
                // Restart goes back to the first node after start, and falls back to the current
                // node if none can be found.
                if (writeState == FlowWriteState.重新开始)
                    notifyStep = (startStep == null ? null : FormWorkFlowGeneric.GetNextStep(flowApply, startStep).FirstOrDefault()) ?? currentStep;
                else
                    notifyStep = steps.Where(x => x.OrderId < currentStep.OrderId && x.StepAttrType == StepType.node.ToString())
                        .OrderByDescending(x => x.OrderId).FirstOrDefault() ?? currentStep;
                // Rows from the target through the current node are reset to pending, including
                // the row recorded above, so those nodes must be approved again; e.g. with nodes
                // at OrderId 2, 3 and 4, going back from 4 resets 3 and 4, and restarting resets 2
                // to 4. The audit log still records the action.
                foreach (var item in steps.Where(x => x.OrderId >= notifyStep.OrderId && x.OrderId <= currentStep.OrderId))
                {
                    item.AuditStatus = null;
                    item.AuditId = null;
                    item.AuditDate = null;
                    item.Auditor = null;
                    item.Remark = null;
                }
                SetCurrent(flowApply, notifyStep);
            }
            else if (stay)
            {
            }
            else if (pass && nextStep != null && nextStep.StepAttrType != StepType.end.ToString())
            {
                SetCurrent(flowApply, nextStep);
                notifyStep = nextStep;
            }
            else
            {
                // This branch ends the flow: a pass here means there is no next node or the next
                // node is the end node; 驳回 maps to 驳回, and any other result maps to 审核未通过.
                flowApply.AuditStatus = (byte)(pass ? FlowApplyAuditState.审核通过 : status == AuditStatus.驳回 ? FlowApplyAuditState.驳回 : FlowApplyAuditState.审核未通过);
                // On a pass the end node becomes current, so CurrentStepId reflects the finished
                // flow.
                if (nextStep != null && pass)
                    SetCurrent(flowApply, nextStep);
                toCreator = true;
            }
            flowApply.ModifyDate = DateTime.Now;
            flowApply.Modifier = userInfo.UserTrueName;

            // The application and the log are saved before any mail, and the mail goes either to
            // the creator or to the approvers of notifyStep.
            await FlowDb.SaveAuditAsync(flowApply, log);
            if (toCreator && flowApply.CreateID != null)
            {
                // Casting the stored byte back to FlowApplyAuditState puts the state's name, such
                // as 审核通过, into the mail title.
                string title = $"【{flowApply.Name}】审批流程【{(FlowApplyAuditState)flowApply.AuditStatus}】,审批结果：【{auditParam.AuditReason ?? ""}】";
                FormWorkFlowNotify.SendMail(flowApply, FlowDb.GetStepConfig(flowApply.FormWorkFlow_Id, currentStep.StepId), pass ? nextStep : null, flowApply.CreateID.Value, title);
            }
            else if (notifyStep != null)
            {
                // Approvers of the new current node are notified using that node's step
                // configuration.
                FormWorkFlowNotify.SendMail(flowApply, FlowDb.GetStepConfig(flowApply.FormWorkFlow_Id, notifyStep.StepId), notifyStep);
            }
            return content.OK(LanguageContainer.Translator("审核成功"));
        }

        /// <summary>
        /// Keeps the three current-step fields of the application in line with one step row.
        /// </summary>
        private static void SetCurrent(Sys_FormWorkFlowApply flowApply, Sys_FormWorkFlowApplyStep step)
        {
            flowApply.CurrentStepId = step.StepId;
            flowApply.StepName = step.StepName;
            flowApply.CurrentOrderId = step.OrderId;
        }
    }
}
