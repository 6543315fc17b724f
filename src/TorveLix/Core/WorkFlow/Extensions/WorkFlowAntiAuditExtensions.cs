/*
 * Rolls a workflow-tracked entity back to an earlier approval step. AntiUpdate reads the entity's
 * key, loads the workflow record for that table and key, and picks the target step. When
 * restarting without a StepId, the target is the first non-start step. It then clears the audit
 * fields of the target step and every later step, marks the record pending at the target step, and
 * builds one audit-log entry. Everything is passed to WorkFlowDb.AntiUpdate, whose result is
 * returned. When restart fills in the step, antiData.StepId is overwritten, so the caller's object
 * shows the chosen step afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Microsoft.Extensions.Primitives;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using TorveLix.Entity.DomainModels;
using TorveLix.Core.BaseProvider;
using TorveLix.Core.Utilities;
using TorveLix.Core.Enums;
using TorveLix.Core.ManageUser;
using TorveLix.Core.Extensions;

namespace TorveLix.Core.WorkFlow.Extensions
{
    /// <summary>
    /// 工作流反审扩展类 - 提供反审比人工审核和机器审核功能的API
    /// </summary>
    public static class WorkFlowAntiAuditExtensions
    {
        /// <summary>
        /// 反审比人工审核和机器审核 - 简化API,一句话完成反审核操作
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="antiData">反审数据,包含反审的步骤信息(StepId字段指定要反审到的步骤)和反审原因(AuditReason字段)。restart为false时必须提供StepId</param>
        /// <param name="entity">要反审的实体对象,必须能获取主键</param>
        /// <param name="workFlowTableName">工作流表名(如Sh_Contract)</param>
        /// <param name="restart">是否重新启动流程: true=未指定StepId时从第一个非开始步骤重新开始</param>
        /// <param name="isAnti">是否需要进行反审操作: true=执行正常反审流程,false=跳过反审操作直接更新业务数据</param>
        /// <param name="msg">自定义反审消息,如果不指定则自动生成"反审:XXX,退回节点[YYY]"</param>
        /// <returns>反审结果响应,包含成功或失败信息</returns>
        /// <remarks>
        /// 此方法封装了完整的反审核流程:
        /// 1. 自动获取实体主键和工作流表名
        /// 2. 根据StepId查找对应的步骤
        /// 3. 获取工作流记录
        /// 4. 更新工作流状态为待审核(AuditStatus = 2)
        /// 5. 记录反审历史日志
        /// 6. 保存实体数据
        /// 7. 原子化提交到数据库(工作流状态 + 审核日志 + 历史步骤)
        /// </remarks>
        public static WebResponseContent AntiUpdate<T>(this AntiData antiData, T entity, string workFlowTableName, bool restart = false, bool isAnti = true, string msg = null)
            where T : class
        {
            // This response object is only returned on the two early error paths; on success the
            // result comes from WorkFlowDb.AntiUpdate instead.
            WebResponseContent responseContent = new WebResponseContent();

            // ========== 步骤1: 获取实体主键 ==========
            // 使用反射获取实体的主键属性
            PropertyInfo property = EntityProperties.GetKeyProperty(typeof(T));
            // The key property must hold a value, since ToString is called on it directly. The key
            // is matched as text against WorkTableKey, so an integer key of 42 is looked up as
            // "42".
            string key = property.GetValue(entity).ToString();

            // 获取工作流表名(如果未提供则使用实体表名)
            string workTable = workFlowTableName ?? EntityProperties.GetEntityTableName(typeof(T), false);

            // ========== 步骤2: 获取工作流数据 ==========
            // 根据表名和主键查询工作流记录
            var WorkFlow_Table = WorkFlowDb.GetWorkFlowData(x => x.WorkTable == workTable && x.WorkTableKey == key);
            // Returning here happens before anything is changed, so a missing workflow record
            // leaves both the entity and antiData untouched.
            if (WorkFlow_Table == null)
            {
                return responseContent.Error(LanguageContainer.Translator("未查到流程信息,请检查数据是否被删除"), false);
            }

            // ========== 步骤3: 处理重新启动流程 ==========
            if (restart && string.IsNullOrEmpty(antiData.StepId))
            {
                // 如果是从头启动,需要从第一个非开始步骤开始
                antiData.StepId = WorkFlow_Table.Sys_WorkFlowTableStep
                    .Where(c => c.StepAttrType != StepType.start.ToString())
                    .OrderBy(c => c.OrderId)
                    .Select(s => s.StepId)
                    .FirstOrDefault();
            }

            // ========== 步骤4: 根据StepId查找步骤 ==========
            // 在已加载的步骤列表中，根据StepId查找对应的步骤
            Sys_WorkFlowTableStep step = WorkFlow_Table.Sys_WorkFlowTableStep.Where(c => c.StepId == antiData.StepId).FirstOrDefault();
            // The step is null when StepId matches no loaded step. This includes a null StepId
            // without restart, and a restart where the workflow has only a start step, so
            // FirstOrDefault above yielded null.
            if (step == null)
            {
                return responseContent.Error(LanguageContainer.Translator("未查到流程节点信息,请检查数据是否被删除"), false);
            }

            // ========== 步骤5: 清空以前审核记录 ==========
            // 反审时需要清空从该步骤开始的所有后续步骤的审核记录
            List<Sys_WorkFlowTableStep> resetStepList = WorkFlow_Table.Sys_WorkFlowTableStep
                .Where(c => c.OrderId >= step.OrderId)
                .ToList();

            // Steps are chosen by OrderId, not by position. With steps at OrderId 1, 2 and 3 and a
            // target at 2, steps 2 and 3 are reset and step 1 keeps its audit record. Steps
            // sharing the target's OrderId are reset too.
            foreach (var stepItem in resetStepList)
            {
                // These changes are made only on the loaded step objects. They are handed to
                // WorkFlowDb.AntiUpdate through resetStepList for saving.
                stepItem.AuditStatus = null;
                stepItem.AuditId = null;
                stepItem.AuditDate = null;
                stepItem.Auditor = null;
                stepItem.Remark = null;
            }

            var sysDbContext = WorkFlowDb.SysDb; // 初始化工作流服务
            var entityDbContext = WorkFlowDb.GetEntityDbContext<T>(); // 初始化业务实体服务

            // 获取当前用户信息
            UserInfo userInfo = UserContext.Current.UserInfo;

            // ========== 步骤6: 更新工作流状态为待审核(反审) ==========
            // 设置为待审核状态(用于反审)
            WorkFlow_Table.AuditStatus = (int)AuditStatus.待审核;

            // 设置当前步骤为反审的目标步骤
            WorkFlow_Table.CurrentStepId = step.StepId;
            // StepName must be set before the log entry is built, because the log's StepName and
            // default Remark read WorkFlow_Table.StepName. Built earlier, the log would record the
            // step being left rather than the target. For example, a reason of "x" and a target
            // named "A" give the Remark "反审:x,退回节点[A]".
            WorkFlow_Table.StepName = step.StepName;

            // ========== 步骤7: 创建审核历史日志 ==========
            // 记录从当前步骤反审到指定步骤的操作日志
            Sys_WorkFlowTableAuditLog auditLog = new Sys_WorkFlowTableAuditLog
            {
                Id = Guid.NewGuid(),
                StepId = WorkFlow_Table.CurrentStepId,                                       // 反审到的目标步骤
                WorkFlowTable_Id = WorkFlow_Table.WorkFlowTable_Id,                          // 工作流表ID
                WorkFlowTableStep_Id = step.Sys_WorkFlowTableStep_Id,                        // 反审到的目标步骤ID
                AuditDate = DateTime.Now,                                                    // 反审执行时间
                AuditId = userInfo.User_Id,                                                  // 反审操作人ID
                Auditor = userInfo.UserTrueName,                                             // 反审操作人姓名
                AuditResult = antiData.AuditReason,                                          // 反审原因
                Remark = msg ?? $"反审:{antiData.AuditReason ?? ""},退回节点[{WorkFlow_Table.StepName}]", // 反审备注
                AuditStatus = (int)AuditStatus.待审核,                                       // 状态为待审核
                CreateDate = DateTime.Now,                                                   // 记录创建时间
                StepName = WorkFlow_Table.StepName,                                          // 反审到的目标步骤名称
            };

            // ========== 步骤8: 执行反审操作 ==========
            // 调用工作流反审接口,将流程退回到指定步骤
            return WorkFlowDb.AntiUpdate<T>(entity, WorkFlow_Table, restart, workTable, resetStepList, auditLog, isAnti, msg);
        }
    }
}
