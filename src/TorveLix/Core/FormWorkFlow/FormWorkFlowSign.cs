/*
 * Adds extra approver rows ("sign" steps) to a running form-workflow instance. Sign loads the
 * apply record with its steps and takes the first step matching the request's CurrentStepId as a
 * template. A "current" sign puts the new rows on that same node. Any other type inserts them as a
 * new node before or after it, shifting OrderId on existing steps and rewiring ParentId and
 * NextStepId between neighbours. The result goes to FlowDb.SaveSignAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorveLix.Core.Extensions;
using TorveLix.Core.Utilities;
using TorveLix.Entity.DomainModels;
using TorveLix.Core.ManageUser;
using TorveLix.Core;
using TorveLix.Core.Helpers;
using TorveLix.Core.WorkFlow;

namespace TorveLix.Core.FormWorkFlow
{
    public static class FormWorkFlowSign
    {
        public static async Task<WebResponseContent> Sign(FormWorkFlowSignInfo signInfo)
        {
            var content = new WebResponseContent(true);
            if (signInfo?.Rows == null || signInfo.Rows.Count == 0)
                return content.Error("请设置加签审批人", false);

            var flowApply = await FlowDb.GetFormWorkFlowApplyWithStepsAsync(signInfo.FormWorkFlowApply_Id);
            if (flowApply == null || flowApply.Sys_FormWorkFlowApplyStep?.Count == 0)
                return content.Error(LanguageContainer.Translator("未查到流程信息,请检查数据是否被删除"), false);

            // Several step rows can share one StepId, so this is a list; its first entry supplies
            // the links and order used below.
            List<Sys_FormWorkFlowApplyStep> currentSteps = flowApply.Sys_FormWorkFlowApplyStep.Where(c => c.StepId == signInfo.CurrentStepId).ToList();
            if (currentSteps.Count == 0)
                return content.Error("未查到当前审批节点", false);

            // SignType is compared with enum names: "current" and "before" match exactly, and
            // every other value, null included, takes the after-sign path.
            if (signInfo.SignType == FormWorkFlowSignType.current.ToString())
            {
                foreach (var nextStep in signInfo.Rows)
                {
                    // Each row gets a fresh key plus the current node's StepId, links and types,
                    // so it becomes one more approver on that node.
                    nextStep.WorkFlowApplyStep_Id = Guid.NewGuid();
                    nextStep.FormWorkFlowApply_Id = flowApply.FormWorkFlowApply_Id;
                    nextStep.NextStepId = currentSteps[0].NextStepId;
                    nextStep.ParentId = currentSteps[0].ParentId;
                    nextStep.StepAttrType = currentSteps[0].StepAttrType;
                    nextStep.StepType = currentSteps[0].StepType;
                    nextStep.FormWorkFlow_Id = currentSteps[0].FormWorkFlow_Id;
                    nextStep.StepId = currentSteps[0].StepId;

                    nextStep.SetCreateDefaultVal();
                }

                await FlowDb.SaveSignAsync(flowApply, currentSteps, signInfo.Rows);
            }
            else
            {
                //获取当前节点的上一个节点ID
                string parentId = flowApply.Sys_FormWorkFlowApplyStep.Where(c => c.OrderId < currentSteps[0].OrderId)
                     .OrderByDescending(c => c.OrderId).Select(c => c.StepId).FirstOrDefault();

                // parentId is the StepId of the step with the highest OrderId below the current
                // one, or null when the current step has the lowest OrderId.
                foreach (var nextStep in signInfo.Rows)
                {
                    nextStep.WorkFlowApplyStep_Id = Guid.NewGuid();
                    nextStep.FormWorkFlowApply_Id = flowApply.FormWorkFlowApply_Id;
                    //前加签下级的下一步开始为上级
                    if (signInfo.SignType == FormWorkFlowSignType.before.ToString())
                    {
                        // The links set here are overwritten in the relinking loop further down;
                        // only OrderId stays, and it equals the current OrderId.
                        nextStep.NextStepId = signInfo.CurrentStepId;
                        nextStep.ParentId = parentId;
                        nextStep.OrderId = currentSteps[0].OrderId;
                    }
                    else
                    {
                        //后加签下级的下一步开始序号加1
                        nextStep.OrderId = currentSteps[0].OrderId + 1;
                    }

                    nextStep.StepName = signInfo.StepName ?? "流程节点";
                    nextStep.AuditMethod = signInfo.AuditMethod;
                    nextStep.SourceType = "sign";
                    nextStep.StepAttrType = StepType.node.ToString();
                    nextStep.StepType = signInfo.AuditType;
                    nextStep.FormWorkFlow_Id = currentSteps[0].FormWorkFlow_Id;

                    nextStep.SetCreateDefaultVal();
                }

                //前加签
                if (signInfo.SignType == FormWorkFlowSignType.before.ToString())
                {
                    int? currentOrderId = currentSteps[0].OrderId;
                    // The new rows are not in this collection, so only existing steps shift; with
                    // >= the current step moves too, e.g. current at 3 goes to 4 while the new
                    // rows keep 3.
                    foreach (var item in flowApply.Sys_FormWorkFlowApplyStep.Where(p => p.OrderId >= currentOrderId))
                        item.OrderId = item.OrderId + 1;
                }
                else
                {
                    // With the current step at 3, a step at 4 becomes 6 and the new rows take 4.
                    foreach (var item in flowApply.Sys_FormWorkFlowApplyStep.Where(p => p.OrderId > currentSteps[0].OrderId))
                        item.OrderId = item.OrderId + 2;
                }

                //源头是前加签
                if (signInfo.SignType == FormWorkFlowSignType.before.ToString())
                {
                    // The apply's current position moves to the first new row, whose StepId is
                    // whatever the request sent, as this branch never assigns it.
                    flowApply.CurrentOrderId = signInfo.Rows[0].OrderId;
                    flowApply.CurrentStepId = signInfo.Rows[0].StepId;
                    flowApply.StepName = signInfo.StepName;
                    //查到当前节点的父节点，一般情况下只有一个父节点，但是会存在多个父节点的情况
                    var parentSteps = flowApply.Sys_FormWorkFlowApplyStep.Where(c => c.StepId == currentSteps[0].ParentId).ToList();
                    foreach (var item in signInfo.Rows)
                    {
                        item.NextStepId = currentSteps[0].StepId;
                        // A step whose StepId equals the current step's ParentId is preferred;
                        // otherwise the order-based parentId is used.
                        item.ParentId = parentSteps.Count > 0 ? parentSteps[0].StepId : parentId;
                    }

                    foreach (var item in parentSteps)
                        item.NextStepId = signInfo.Rows[0].StepId;

                    foreach (var item in currentSteps)
                        item.ParentId = signInfo.Rows[0].StepId;
                }
                else
                {
                    //后加签当前节点的下级节点
                    var childSteps = flowApply.Sys_FormWorkFlowApplyStep.Where(c => c.ParentId == currentSteps[0].StepId).ToList();
                    foreach (var item in signInfo.Rows)
                    {
                        item.ParentId = currentSteps[0].StepId;
                        // This reads the current step's old NextStepId before the later loop
                        // replaces it, so the order of these loops matters.
                        item.NextStepId = childSteps.Count > 0 ? childSteps[0].StepId : currentSteps[0].NextStepId;
                    }

                    foreach (var item in childSteps)
                        item.ParentId = signInfo.Rows[0].StepId;

                    foreach (var item in currentSteps)
                        item.NextStepId = signInfo.Rows[0].StepId;
                }

                // No current-step list is passed here; existing steps were edited in place on
                // flowApply's collection.
                await FlowDb.SaveSignAsync(flowApply, null, signInfo.Rows);
            }

            return content.OK("加签成功");
        }
    }

    /// <summary>
    /// Request body for Sign; Rows are filled in place and saved, and AuditMethod, AuditType and
    /// StepName are copied only into before and after rows.
    /// </summary>
    public class FormWorkFlowSignInfo
    {
        public string SignType { get; set; }

        public int AuditMethod { get; set; }

        public int AuditType { get; set; }
        public Guid FormWorkFlowApply_Id { get; set; }

        public Guid? CurrentWorkFlowApplyStep_Id { get; set; }

        public string CurrentStepId { get; set; }

        public List<Sys_FormWorkFlowApplyStep> Rows { get; set; }

        public string StepName { get; set; }
    }
}
