/*
 * Applies one approval action to an entity that is already in a workflow. Audit finds the entity's
 * Sys_WorkFlowTable row by table name and primary key, then resolves the current and next steps
 * and stamps the pending approver row. It then either finishes the flow, advances it, or passes
 * rejection, rollback, restart and termination to ProcessRejectedOrUnAuditFlow. That helper calls
 * UpdateAuditStatus to rewind or reset steps before saving. The workflow object and its step list
 * are changed in place and shared by all three methods, so each WorkFlowDb.ExecAuditTrans call
 * comes after the changes it must save. The optional executing callback can veto before anything
 * is saved.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using TorveLix.Core.BaseProvider;
using TorveLix.Core.Configuration;
using TorveLix.Core.DBManager;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions;
using TorveLix.Core.Utilities;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.WorkFlow.Extensions
{
    /// <summary>
    /// Extension methods that move a business entity's workflow instance forward, back, to a
    /// restart, or to an end, based on one approver's decision.
    /// </summary>
    public static class WorkFlowAuditExtensions
    {
        /// <summary>
        /// 单据审核
        /// 判断主表数据流程和流程配置的当前节点是否一致，如果不一致提示未查到流程节点信息
        /// </summary>
        /// <typeparam name="T">审核只支持一对一主表的模型</typeparam>
        /// <param name="entity">主表实体</param>
        /// <param name="status">审核状态，通过，驳回，未通过</param>
        /// <param name="remark">审核备注</param>
        /// <param name="autditProperty">审核实体字段属性，默认查找AuditStatus</param>
        /// <param name="workFlowExecuting">执行回调方法</param>
        /// <param name="workFlowExecuted">执行回调方法 </param>
        /// <param name="init">是否初始化流程</param>
        /// <param name="initInvoke">初始化流程后执行的方法</param>
        /// <param name="flowWriteState">执行状态</param>
        /// <param name="workFlowTableName">账套主表表名</param>
        /// <returns>WebResponseContent</returns>
        public static WebResponseContent Audit<T>(this T entity,
            AuditStatus status,
            string remark,
            PropertyInfo autditProperty = null,
            Func<T, AuditStatus, bool, WebResponseContent> workFlowExecuting = null,
            Func<T/*审核实体*/,
            AuditStatus, /*审核状态*/
            List<int>/*流程中的审核人员*/,
            bool/*当前审核是否是最后一步*/,
            WebResponseContent
            > workFlowExecuted = null,
            bool init = false, Action<T, List<int>> initInvoke = null,
            FlowWriteState flowWriteState = FlowWriteState.审批,
            string workFlowTableName = null) where T : class
        {
            WorkFlowDb.GetEntityDbContext<T>();
            // The caller's property wins; otherwise the type's configured audit field is used, and
            // a name-based lookup further down is a second fallback.
            autditProperty ??= typeof(T).GetAuditFieldPropertyInfo();
            if (string.IsNullOrEmpty(workFlowTableName))
            {
                // Callers can pass a table name that differs from the entity's own table name;
                // every workflow lookup below uses whichever name ends up here.
                workFlowTableName = typeof(T).GetEntityTableName();
            }
            WebResponseContent response = new WebResponseContent(true);
            //流程初始化，流程挂单里面及流程数统一初始化
            if (init)
            {
                // Initialisation only checks that a workflow is configured for this table name and
                // fails early if not.
                if (!WorkFlowContainer.Exists<T>(workFlowTableName))
                {
                    return response.Error("未找到流程信息");
                }
            }
            var dbContext = DBServerProvider.DbContext;
            dbContext.QueryTracking = true;
            var keyProperty = typeof(T).GetKeyProperty();
            // The key is compared as a string against WorkTableKey, so the key value must not be
            // null.
            string key = keyProperty.GetValue(entity).ToString();
            var workTable = workFlowTableName;
            // 1.获取审核的数据以及审核步骤
            Sys_WorkFlowTable workFlow = WorkFlowDb.GetWorkFlowData(x => x.WorkTable == workTable && x.WorkTableKey == key);
            // When no instance is found under the given table name, the entity's bound table name
            // is tried. If both names are equal, the second query is skipped and the method
            // returns the error. A restart skips this step because it may have to create the
            // instance.
            if (workFlow == null && flowWriteState != FlowWriteState.重新开始)
            {
                // 新老账套兼容处理时添加，老账套的实体的表名和库中的表名一致，先查询实体绑定的表名对应的流程
                // 待处理单据
                string entityName = typeof(T).GetEntityTableName(false);
                if (entityName != workFlowTableName)
                    workFlow = WorkFlowDb.GetWorkFlowData(x => x.WorkTable == entityName && x.WorkTableKey == key);
                // 老账套审核时添加，因为老账套会判断实体绑定的表名和账套是否一致
                if (workFlow == null)
                {
                    return response.Error("未查到流程信息,请检查数据是否被删除");
                }
                // After a successful fallback, the bound name replaces the table name for every
                // later lookup and save.
                workFlowTableName = entityName;
                workTable = entityName;
            }

            #region 重新开始
            // Restart: with no stored data for this key, a fresh process is created; otherwise the
            // flow is anti-audited back to the first non-start step by OrderId.
            if (flowWriteState == FlowWriteState.重新开始)
            {
                if (!WorkFlowDb.ExistsData(key, workTable))
                {
                    return WorkFlowAddProccessExtensions.AddProcese(entity, false, true, null, false, workFlowTableName);
                }
                return WorkFlowAntiAuditExtensions.AntiUpdate<T>(new AntiData()
                {
                    AuditReason = remark,
                    IsFlow = true,
                    StepId = workFlow.Sys_WorkFlowTableStep.Where(x => x.StepAttrType != StepType.start.ToString())
                        .OrderBy(c => c.OrderId).Select(s => s.StepId).FirstOrDefault()
                }, entity, workFlowTableName, true, true, null);
            }
            #endregion
            // 2.更新审核步骤
            workFlow.AuditStatus = (int)status;
            // Finished flows store a text marker instead of a step id in CurrentStepId (see
            // below), so a later audit ends here unless some step carries that id.
            Sys_WorkFlowTableStep currentStep = workFlow.Sys_WorkFlowTableStep.Where(x => x.StepId == workFlow.CurrentStepId).FirstOrDefault();
            if (currentStep == null)
            {
                return response.Error($"未查到流程节点[{workFlow.CurrentStepId}]信息,请检查数据是否被删除");
            }
            //获取下一个节点
            Sys_WorkFlowTableStep nextStep = null;
            string nextStepId = null;
            // Several rows can share one StepId (parallel approvers on a node). Example: three
            // rows with StepId "A", one already approved and two null, gives count 2, so true.
            bool hasMultipleAudit = workFlow.Sys_WorkFlowTableStep.Where(x => x.StepId == workFlow.CurrentStepId && (x.AuditStatus == null || x.AuditStatus == (int)AuditStatus.待审)).Count() > 1;
            // Per-step options from the flow configuration. Null when none is configured, and then
            // rejections do not take the dedicated rejection path below.
            var filter = WorkFlowContainer.GetFlowOptions(x => x.WorkFlow_Id == workFlow.WorkFlow_Id).FirstOrDefault()?.FilterList?.Where(x => x.StepId == currentStep.StepId)?.FirstOrDefault();
            var userInfo = ManageUser.UserContext.Current.UserInfo;
            bool isSign = workFlow.Sys_WorkFlowTableStep.Any(x => x.SourceType == "sign" && x.StepId == currentStep.StepId && x.AuditMethod.GetValueOrDefault() == 1);
            // While other approvers on a countersign step are still pending, the flow stays on the
            // same node. Because nextStepId then equals the current id, the empty-approver check
            // is skipped and the advance below rewrites the same id.
            if (hasMultipleAudit && (isSign || filter?.AuditMethod == 1))
            {
                nextStepId = currentStep.StepId;
                nextStep = currentStep;
            }
            else
            {
                // Otherwise the next step comes from the flow graph and may be null or an end
                // step.
                nextStepId = WorkFlowGeneric.GetNextStepId(workFlow, currentStep);
                nextStep = workFlow.Sys_WorkFlowTableStep.Where(x => x.StepId == nextStepId).FirstOrDefault();
            }

            if (nextStep != null)
            {
                // The step name is set before the outcome is known; the rejection path may
                // overwrite it with the rewound step's name.
                workFlow.StepName = nextStep.StepName;
            }

            //审核通过，正常流转
            if (status == AuditStatus.审核通过 && flowWriteState == FlowWriteState.审批 && !string.IsNullOrEmpty(nextStepId) && nextStepId != currentStep.StepId)
            {
                var emptySteps = workFlow.Sys_WorkFlowTableStep.Where(x => x.StepId == nextStepId && string.IsNullOrEmpty(x.StepValue)).ToList();
                // The two step types give different messages: uss asks the user to wait for the
                // initiator to set approvers, and sps asks the user to set them first.
                if (emptySteps.Any(x => x.StepType == (int)StepType.uss))
                {
                    return response.Error(LanguageContainer.Translator("发起人未设置下一个节点的审批人信息,请等待发起人设置审批人后再操作"));
                }
                else if (emptySteps.Any(x => x.StepType == (int)StepType.sps))
                {
                    return response.Error(LanguageContainer.Translator("请先设置下一个节点的审批人信息后再审批"));
                }
            }
            Sys_WorkFlowTableStep auditStep = null;
            // Picks the first still-pending row of the current node that CheckAuditUserValue
            // accepts for its StepType and StepValue. If none matches, no row is stamped but the
            // log below is still written.
            auditStep = workFlow.Sys_WorkFlowTableStep.Where(x =>
                workFlow.CurrentStepId == x.StepId &&
                (x.AuditStatus == null || x.AuditStatus == (int)AuditStatus.待审) &&
                WorkFlowManager.CheckAuditUserValue(x.StepType, x.StepValue)).FirstOrDefault();
            if (auditStep != null)
            {
                auditStep.AuditId = userInfo.User_Id;
                auditStep.Auditor = userInfo.UserTrueName;
                auditStep.AuditDate = DateTime.Now;
                auditStep.AuditStatus = (int)status;
                auditStep.Remark = remark;
            }
            // The log is always tied to the current step, not the next one, and stores the remark
            // as both AuditResult and Remark.
            var auditLog = new Sys_WorkFlowTableAuditLog
            {
                Id = Guid.NewGuid(),
                StepId = currentStep.StepId,
                WorkFlowTable_Id = currentStep.WorkFlowTable_Id,
                WorkFlowTableStep_Id = currentStep.Sys_WorkFlowTableStep_Id,
                AuditDate = DateTime.Now,
                AuditId = userInfo.User_Id,
                Auditor = userInfo.UserTrueName,
                AuditResult = remark,
                Remark = remark,
                AuditStatus = (int)status,
                CreateDate = DateTime.Now,
                StepName = currentStep.StepName,
            };
            // An optional "attach" query-string value from the current HTTP request is stored on
            // the log.
            if (Utilities.HttpContext.Current.Request.Query.TryGetValue("attach", out Microsoft.Extensions.Primitives.StringValues v))
            {
                auditLog.AttachFile = v;
            }
            //被退回或者流程启动时要记录审核日志，如果启动时记录的日志不记录，
            //如果启动处理不当，节点审批时会加上，会和实际流程不匹配，不好处理
            if (filter != null && (flowWriteState != FlowWriteState.审批 || (status == AuditStatus.审核未通过 || status == AuditStatus.驳回)))
            {
                response = ProcessRejectedOrUnAuditFlow(workFlow, entity, filter, currentStep, flowWriteState,
                                     auditLog, status, remark, hasMultipleAudit, workFlowTableName, auditStep, workFlowExecuting, workFlowExecuted);
                return response;
            }
            // Last fallback is a case-insensitive property name match. Later steps call SetValue
            // on this property, so T needs a property found by one of the lookups.
            if (autditProperty == null)//在调用这个方法时autditProperty基本上不给值，需要基类值
            {
                autditProperty = typeof(T).GetProperties().Where(s => s.Name.ToLower() == "auditstatus").FirstOrDefault();
            }
            bool currentFlowIsLast = false;
            //当审批状态不是通过的时候没有下一个步骤,最后一个步骤:txt步骤类型为end且值(1,2)为空的时候文本为空
            if (nextStep == null || nextStep.StepAttrType == StepType.end.ToString() || string.IsNullOrEmpty(nextStep.StepValue))
            {
                //没有下一个步骤
                if (status == AuditStatus.审核通过)
                {
                    // A completed approval stores a marker text in CurrentStepId rather than a
                    // step id, and stamps an "auditdate" property if the entity has one.
                    workFlow.CurrentStepId = "审核完成";
                    //业务实体里面的审核日期有值则审核完成时间
                    var auditDate = typeof(T).GetProperties().Where(x => x.Name.ToLower() == "auditdate").FirstOrDefault();
                    if (auditDate != null)
                    {
                        auditDate.SetValue(entity, DateTime.Now);
                    }
                }
                else
                {
                    workFlow.CurrentStepId = "流程结束";
                }
                // This overrides the marker when the next step has no approvers and is not an end
                // step. Trace: nextStep null makes both null-conditionals yield null, so the
                // translated auto-end text is stored.
                if (string.IsNullOrEmpty(nextStep?.StepValue))
                {
                    if (nextStep?.StepAttrType != StepType.end.ToString())
                    {
                        workFlow.CurrentStepId = LanguageContainer.Translator("未找到下一个节点审批信息,流程自动结束");
                    }
                }
                workFlow.AuditStatus = (int)status;
                if (workFlowExecuting != null)
                {
                    // Callers are told this is the last step; a failed response returns before
                    // anything is saved.
                    response = workFlowExecuting(entity, status, true);
                    if (!response.Status)
                    {
                        return response;
                    }
                }
                autditProperty.SetValue(entity, (int)status);
                // The entity's audit field and the workflow row are saved together. Mail goes out
                // only if the save succeeds.
                response = WorkFlowDb.ExecAuditTrans(workFlow, entity, status, autditProperty, auditLog, workFlowExecuted, nextStep, true, auditStep);
                if (response.Status)
                {
                    WorkFlowMessageExtensions.SendMail(workFlow, filter, nextStep, dbContext, null, null);
                }
                return response;
            }
            if (nextStep == null)
            {
                currentFlowIsLast = true;
            }
            else if (workFlowExecuting != null || workFlowExecuted != null)
            {
                // Whether this is the final approval is computed only when a callback would use
                // it.
                currentFlowIsLast = WorkFlowGeneric.GetCurrentFlowIsLast(entity, workFlowTableName);
            }
            //业务逻辑
            if (workFlowExecuting != null)
            {
                response = workFlowExecuting(entity, status, currentFlowIsLast);
                if (!response.Status)
                {
                    return response;
                }
            }
            //不是最后一步且审核成功
            if (nextStep != null && status == AuditStatus.审核通过)
            {
                workFlow.CurrentStepId = nextStep.StepId;
                autditProperty.SetValue(entity, (int)AuditStatus.待审核);
                workFlow.AuditStatus = (int)AuditStatus.待审核;
            }
            else
            {
                // Non-approval statuses that reached here, such as a rejection with no step
                // options, are written to the entity as is and CurrentStepId is left unchanged.
                autditProperty.SetValue(entity, (int)status);
            }
            // Saves the step stamp, the log and the entity, with isLast from the calculation
            // above.
            response = WorkFlowDb.ExecAuditTrans(workFlow, entity, status, autditProperty, auditLog, workFlowExecuted, nextStep, currentFlowIsLast, auditStep);
            if (!response.Status)
            {
                return response;
            }
            // Empty messages default to the success text before translation.
            response.Message = LanguageContainer.Translator(response.Message ?? "审核成功");
            WorkFlowMessageExtensions.SendMail(workFlow, filter, nextStep, dbContext, null, null);
            return response;
        }

        /// <summary>
        /// Handles refusal, rejection, rollback, restart and termination. Log status is set first,
        /// then the callback veto, the entity field, step rewinding in UpdateAuditStatus and the
        /// save, followed by notices to the creator and to the step now current.
        /// </summary>
        private static WebResponseContent ProcessRejectedOrUnAuditFlow<T>(Sys_WorkFlowTable workFlow, T entity,
                                       FilterOptions filterOptions, Sys_WorkFlowTableStep currentStep,
                                       FlowWriteState flowWriteState, Sys_WorkFlowTableAuditLog log,
                                       AuditStatus status, string remark, bool isMultiAudit, string workFlowTableName, 
                                       Sys_WorkFlowTableStep auditStep,
                                       Func<T, AuditStatus, bool, WebResponseContent> workFlowExecuting = null,
                                       Func<T, AuditStatus, List<int>, bool, WebResponseContent> workFlowExecuted = null) where T : class
        {
            List<int> userIds = null;
            WebResponseContent webResponseContent = new WebResponseContent(true);
            var tableDbContext = WorkFlowDb.GetEntityDbContext<T>();
            var sysDbContext = WorkFlowDb.SysDb;
            // Rollback, restart and termination override the log's status. A plain 审批 write state
            // keeps the refused or rejected status passed in.
            switch (flowWriteState)
            {
                case FlowWriteState.回退上一级节点:
                    log.AuditStatus = (int)AuditStatus.待审核;
                    break;
                case FlowWriteState.重新开始:
                    log.AuditStatus = 0;
                    break;
                case FlowWriteState.终止:
                    log.AuditStatus = (int)AuditStatus.终止;
                    break;
            }
            //业务逻辑
            if (workFlowExecuting != null)
            {
                // The callback is always told this is the final step, since the flow does not
                // advance.
                webResponseContent = workFlowExecuting(entity, status, true);
                if (!webResponseContent.Status)
                {
                    return webResponseContent;
                }
            }
            // 审核结果
            var autditProperty = typeof(T).GetAuditFieldPropertyInfo();
            autditProperty.SetValue(entity, (int)status);
            //设置当前步骤审核结果（不通过she），并且更新下一个步骤（不通过时设置前面一步）
            webResponseContent = UpdateAuditStatus(tableDbContext, entity, workFlow, filterOptions, currentStep, status, remark, flowWriteState, isMultiAudit, workFlowTableName);
            if (!webResponseContent.Status)
            {
                return webResponseContent;
            }
            // The pre-rewind step is passed as the step argument with isLast false.
            webResponseContent = WorkFlowDb.ExecAuditTrans(workFlow, entity, status, autditProperty, log, workFlowExecuted, currentStep, false, auditStep);
            if (!webResponseContent.Status)
            {
                return webResponseContent;
            }
            // The creator-id field name comes from configuration. If the entity has that property,
            // the creator gets a message with workflow name, write state and remark.
            var CreateIdPro = typeof(T).GetProperty(AppSetting.CreateMember.UserIdField);

            if (CreateIdPro != null)
            {
                userIds = new List<int>() { CreateIdPro.GetValue(entity).GetInt() };
                string msg = $"【{workFlow.WorkName}】审批流程【{flowWriteState.ToString()}】,审批结果：【{remark ?? ""}】";
                WorkFlowMessageExtensions.SendMail(workFlow, filterOptions, currentStep, sysDbContext, userIds, msg);
            }
            // CurrentStepId may have moved in UpdateAuditStatus; it falls back to the original
            // step when the id is null or is not a step id.
            currentStep = workFlow.Sys_WorkFlowTableStep.Where(x => x.StepId == workFlow.CurrentStepId).FirstOrDefault() ?? currentStep;
            // Because && binds tighter than ||, this reads: rollback, or (refused and AuditRefuse
            // 1), or (rejected and AuditBack 1). Only a move to an earlier node notifies that
            // node's approvers.
            if (flowWriteState == FlowWriteState.回退上一级节点 ||
                (status == AuditStatus.审核未通过 && filterOptions.AuditRefuse == 1 || status == AuditStatus.驳回 && filterOptions.AuditBack == 1))
            {
                //通知第一步或者之前步骤让审批人发起人知道流程被退回流程结束邮件通知审核发起人
                WorkFlowMessageExtensions.SendMail(workFlow, filterOptions, currentStep, sysDbContext, null, null);
            }

            return webResponseContent;
        }
        /// <summary>
        /// 更新审核状态(未通过,驳回,结束流程,驳回,回退上一步)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="tableDbContext"></param>
        /// <param name="entity"></param>
        /// <param name="workFlow"></param>
        /// <param name="filterOptions"></param>
        /// <param name="currentStep"></param>
        /// <param name="status"></param>
        /// <param name="remark"></param>
        /// <param name="flowWriteState"></param>
        /// <param name="isMultiAudit"></param>
        /// <param name="workFlowTableName"></param>
        /// <returns></returns>
        private static WebResponseContent UpdateAuditStatus<T>(BaseDbContext tableDbContext, T entity, Sys_WorkFlowTable workFlow, FilterOptions filterOptions,
            Sys_WorkFlowTableStep currentStep, AuditStatus status, string remark, FlowWriteState flowWriteState, bool isMultiAudit, string workFlowTableName = null) where T : class
        {
            WebResponseContent response = new WebResponseContent(true);
            // Checked before any change, so a missing field leaves the workflow untouched.
            PropertyInfo auditProperty = typeof(T).GetProperties().Where(x => x.Name.ToLower() == "auditstatus").FirstOrDefault();
            if (auditProperty == null)
            {
                return response.Error($"表缺少审核状态字段：AuditStatus");
            }
            var sysDbContext = DBServerProvider.DbContext;
            //审核未通过或者驳回处理
            string rewindRemark = null;
            var userInfo = ManageUser.UserContext.Current.UserInfo;
            // Termination replaces the local status with 终止, so none of the remark branches below
            // match and no extra log is written; CurrentStepId is kept.
            if (flowWriteState == FlowWriteState.终止)
            {
                status = AuditStatus.终止;
                workFlow.AuditStatus = (int)status;
                auditProperty.SetValue(entity, (int)status);
            }
            else if (flowWriteState == FlowWriteState.回退上一级节点 || ((status == AuditStatus.审核未通过 && filterOptions.AuditRefuse == 1) || (status == AuditStatus.驳回 && filterOptions.AuditBack == 1)))
            {
                // Audit data on the preceding steps is cleared. The flow returns to preSteps[0]
                // unless that is the start step, in which case it stays on the current node; with
                // no preceding steps it also stays.
                var preSteps = WorkFlowGeneric.GetPreStep(workFlow, currentStep);
                if (preSteps.Count > 0)
                {
                    foreach (var item in preSteps)
                    {
                        item.AuditStatus = null;
                        item.AuditId = null;
                        item.AuditDate = null;
                        item.Auditor = null;
                        item.Remark = null;
                    }
                    WorkFlowDb.UpdateWorkFlowTableSteps(preSteps, false);
                    var backStep = preSteps[0].StepAttrType == StepType.start.ToString() ? currentStep : preSteps[0];
                    workFlow.CurrentStepId = backStep.StepId;
                    workFlow.StepName = backStep.StepName;
                }
                else
                {
                    workFlow.CurrentStepId = currentStep.StepId;
                    workFlow.StepName = currentStep.StepName;
                }
                //设置当前的节点的审批信息为空
                workFlow.Sys_WorkFlowTableStep.ForEach(x =>
                {
                    if (x.StepId == currentStep.StepId)
                    {
                        x.AuditStatus = null;
                        x.AuditId = null;
                        x.AuditDate = null;
                        x.Auditor = null;
                        x.Remark = null;
                        WorkFlowDb.UpdateWorkFlowTableStep(x, false);
                    }
                });
                // While the flow waits on the rewound node, both flow and entity show 待审核.
                workFlow.AuditStatus = (int)AuditStatus.待审核;
                auditProperty.SetValue(entity, (int)AuditStatus.待审核);

            }
            else if (flowWriteState == FlowWriteState.重新开始 || ((status == AuditStatus.审核未通过 && filterOptions.AuditRefuse == 2) || (status == AuditStatus.驳回 && filterOptions.AuditBack == 2)))
            {
                //单据重新由表单配置模块（流程开始节点）审核状态配置
                var defaultAuditStatus = WorkFlowContainer.GetFlowOptions(entity, workFlowTableName)?.DefaultAuditStatus;
                if (defaultAuditStatus == null)
                {
                    //兼容老的代发布配置
                    defaultAuditStatus = WorkFlowContainer.GetFlowOptions(x => x.WorkTable == workFlowTableName).Select(s => s.DefaultAuditStatus).FirstOrDefault();
                }
                bool isFormStatusConfig = false;
                // Only 草稿 or 待提交 defaults are applied; any other value, including null, sets the
                // entity field to 0 and the flow to 待审核.
                if (defaultAuditStatus == AuditStatus.草稿 || defaultAuditStatus == AuditStatus.待提交)
                {
                    isFormStatusConfig = true;
                    auditProperty.SetValue(entity, (int)defaultAuditStatus);
                }
                else
                {
                    auditProperty.SetValue(entity, 0);
                }
                // Null AuditStatus compares false in the >= test, so only node steps that were
                // already decided are cleared; unlike rollback, Remark is kept. Example: decided
                // nodes with OrderId 2 and 5 make the OrderId 2 node current.
                var nodeSteps = workFlow.Sys_WorkFlowTableStep.Where(x => x.StepAttrType == StepType.node.ToString() && x.AuditStatus >= 0).ToList();
                if (nodeSteps.Count > 0)
                {
                    //重新开始，设置所有节点步骤的的审核信息为空
                    foreach (var item in nodeSteps)
                    {
                        item.AuditStatus = null;
                        item.AuditId = null;
                        item.AuditDate = null;
                        item.Auditor = null;
                    }
                    workFlow.CurrentStepId = nodeSteps.OrderBy(c => c.OrderId).Select(s => s.StepId).FirstOrDefault();
                    workFlow.AuditStatus = isFormStatusConfig ? (int)defaultAuditStatus : (int)AuditStatus.待审核;
                    WorkFlowDb.UpdateWorkFlowTableSteps(nodeSteps, false);
                }
            }
            // Settings 1 and 2 get a rewind remark. Any other setting ends the flow: for example,
            // status 驳回 with AuditBack 0 nulls CurrentStepId and names the step 流程结束.
            if (AuditStatus.审核未通过 == status && filterOptions.AuditRefuse == 1)
            {
                rewindRemark = "审批未通过,返回上一节点";
            }
            else if (AuditStatus.审核未通过 == status && filterOptions.AuditRefuse == 2)
            {
                rewindRemark = "审批未通过,流程重新开始";
            }
            else if (AuditStatus.审核未通过 == status)
            {
                workFlow.CurrentStepId = null;
                workFlow.StepName = "流程结束";
            }
            else if (AuditStatus.驳回 == status && filterOptions.AuditBack == 1)
            {
                rewindRemark = "审批被驳回,返回上一节点";
            }
            else if (AuditStatus.驳回 == status && filterOptions.AuditBack == 2)
            {
                rewindRemark = "审批被驳回,流程重新开始";
            }
            else if (AuditStatus.驳回 == status)
            {
                workFlow.CurrentStepId = null;
                workFlow.StepName = "流程结束";
            }
            // This extra entry records the rewind on the current step, separate from the main log
            // that ExecAuditTrans writes.
            if (rewindRemark != null)
            {
                //当审核状态为未通过/驳回，并且当前步骤配置审批通过/被驳回后重新开始/回退到上一步骤时，需要记录当前操作日志，比如配置审核通过之后重新开始
                //当前配置为重新开始，那次审核操作会记录后回退上一步流程重新开始的审核日志
                WorkFlowDb.AddWorkFlowAuditLog(new Sys_WorkFlowTableAuditLog
                {
                    Id = Guid.NewGuid(),
                    StepId = currentStep.StepId,
                    WorkFlowTable_Id = currentStep.WorkFlowTable_Id,
                    WorkFlowTableStep_Id = currentStep.Sys_WorkFlowTableStep_Id,
                    AuditDate = DateTime.Now,
                    AuditId = userInfo.User_Id,
                    Auditor = userInfo.UserTrueName,
                    AuditResult = remark,
                    Remark = rewindRemark,
                    AuditStatus = (int)status,
                    CreateDate = DateTime.Now,
                    StepName = currentStep.StepName,
                }, false);
            }

            // Past the property check the method always reports success; the caller's save decides
            // the final result.
            return response.OK();
        }
    }
}
