/*
 * Static data-access helpers for the form workflow. They resolve a user's enabled departments and
 * roles, load workflow definitions and applications with their steps, and write applications, step
 * changes and audit logs. Every member reaches the database through the DbContext property. Reads
 * like GetStepConfig use AsNoTracking, while GetFormWorkFlowApplyWithStepsAsync enables
 * QueryTracking so the loaded application and steps can be edited and then persisted by the Save
 * methods. AddAuditLog only stages an entity, which is written by a later SaveChanges or
 * SaveChangesAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Linq;
using TorveLix.Core.ManageUser;
using TorveLix.Core.DBManager;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions;
using Microsoft.EntityFrameworkCore;
using TorveLix.Entity.DomainModels;
using TorveLix.Core.WorkFlow;

namespace TorveLix.Core.FormWorkFlow
{
    /// <summary>
    /// 工作节点数据库操作层
    /// </summary>
    public static class FlowDb
    {
        private static SysDbContext DbContext
        {
            get
            {
                // Each access re-reads DBServerProvider.DbContext, so entities staged or tracked
                // in one call are saved together only if a later call gets the same context
                // instance.
                return DBServerProvider.DbContext;
            }
        }

        #region 比较通用的

        /// <summary>
        /// 获取用户部门的上级部门
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static string GetParentDeptIds(int userId)
        {
            // Only user-department links with Enable == 1 count.
            List<Guid> deptIds = DbContext.Set<Sys_UserDepartment>().Where(x => x.Enable == 1 && x.UserId == userId).Select(s => s.DepartmentId).ToList();
            // Top-level departments (null ParentId) are dropped, and Distinct collapses
            // duplicates, so a user in two sibling departments yields a single parent id.
            List<Guid?> parentIds = DbContext.Set<Sys_Department>().Where(s => deptIds.Contains(s.DepartmentId) && s.ParentId != null).Select(s => s.ParentId).Distinct().ToList();
            // When nothing qualifies, the method returns null rather than an empty string.
            if (parentIds.Count > 0)
            {
                return string.Join(",", parentIds);
            }
            else
            {

                return null;
            }

        }



        /// <summary>
        /// 获取用户角色的上级角色
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static string GetParentRoleIds(int userId)
        {
            // The list is reused: first the user's enabled role ids, then replaced by their parent
            // role ids.
            List<int> roleIds = DbContext.Set<Sys_UserRole>().Where(x => x.Enable == 1 && x.UserId == userId).Select(s => s.RoleId).ToList();
            // ParentId > 0 excludes root roles. For example, roles 3 and 5 that both have parent 1
            // produce "1".
            roleIds = DbContext.Set<Sys_Role>().Where(s => roleIds.Contains(s.Role_Id) && s.ParentId > 0).Select(s => s.ParentId).Distinct().ToList();
            if (roleIds.Count > 0)
            {
                return string.Join(",", roleIds);
            }
            else
            {

                return null;
            }

        }


        /// <summary>
        /// 获取用户部门、角色
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static List<int> GetUserDeptRoleIds(int userId)
        {
            // The method collects role ids for every user sharing any of this user's enabled
            // departments, including the user, not just the user's own roles.
            var deptQuery = DbContext.Set<Sys_UserDepartment>().Where(x => x.Enable == 1 && x.UserId == userId);
            var userQuery = DbContext.Set<Sys_UserDepartment>().Where(x => x.Enable == 1 && deptQuery.Any(c => c.DepartmentId == x.DepartmentId)).Select(s => s.UserId);
            // Only enabled user-role links count, and Distinct removes role ids shared by several
            // colleagues.
            return DbContext.Set<Sys_UserRole>().Where(x => x.Enable == 1 && userQuery.Any(c => c == x.UserId)).Select(s => s.RoleId).Distinct().ToList();
        }


        /// <summary>
        /// 获取工作流和工作流的步骤
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async static Task<List<Sys_FormWorkFlow>> GetFormWorkFlowWithStepsAsync(Guid id)
        {
            // Include loads each definition's step collection in the same query.
            return await DbContext.Set<Sys_FormWorkFlow>().Where(x => x.FormWorkFlow_Id == id).Include(x => x.Sys_FormWorkFlowStep).ToListAsync();


        }


        /// <summary>
        /// 获取步骤配置信息
        /// </summary>
        /// <returns></returns>
        public static Sys_FormWorkFlowStep GetStepConfig(Guid? formWorkFlowId, string stepId)
        {
            // The step is returned untracked, so changes made to it are not saved by a later
            // SaveChanges.
            return DbContext.Set<Sys_FormWorkFlowStep>().AsNoTracking().Where(x => x.FormWorkFlow_Id == formWorkFlowId && x.StepId == stepId).FirstOrDefault();
        }



        #endregion

        #region 新增工作流申请

        public async static Task AddFormWorkFlowApplyAsync(Sys_FormWorkFlowApply data, Sys_FormWorkFlowAuditLog log = null)
        {

            // The application and the optional log are committed in one SaveChangesAsync call.
            await DbContext.Set<Sys_FormWorkFlowApply>().AddAsync(data);
            if (log != null)
                await DbContext.Set<Sys_FormWorkFlowAuditLog>().AddAsync(log);
            await DbContext.SaveChangesAsync();
        }
        #endregion

        public async static Task<Sys_FormWorkFlowApply> GetFormWorkFlowApplyWithStepsAsync(Guid applyId)
        {
            // The flag is set before querying and is not reset afterwards, so the returned
            // application and its steps stay editable through this context.
            DbContext.QueryTracking = true;

            return await DbContext.Set<Sys_FormWorkFlowApply>().Where(x => x.FormWorkFlowApply_Id == applyId).Include(x => x.Sys_FormWorkFlowApplyStep).FirstOrDefaultAsync();


        }


        /// <summary>
        /// 添加日志
        /// </summary>
        /// <param name="log"></param>
        public static void AddAuditLog(Sys_FormWorkFlowAuditLog log)
        {
            // Add only stages the log; it reaches the database when the context is next saved.
            DbContext.Set<Sys_FormWorkFlowAuditLog>().Add(log);
        }



        /// <summary>
        /// 保存审批
        /// </summary>
        /// <param name="flowApply"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public static async Task SaveAuditAsync(Sys_FormWorkFlowApply flowApply, Sys_FormWorkFlowAuditLog log)
        {
            // Update marks the application and every step as modified, so all of their columns are
            // written, not only changed ones.
            DbContext.Update(flowApply);
            DbContext.Set<Sys_FormWorkFlowApplyStep>().UpdateRange(flowApply.Sys_FormWorkFlowApplyStep);

            // The log is added in the same save, so the audit record and the new state commit
            // together.
            await DbContext.Set<Sys_FormWorkFlowAuditLog>().AddAsync(log);
            await DbContext.SaveChangesAsync();
        }




        /// <summary>
        /// 保存会签
        /// </summary>
        /// <param name="flowApply"></param>
        /// <param name="removeSteps"></param>
        /// <param name="addSteps"></param>
        public static async Task SaveSignAsync(Sys_FormWorkFlowApply flowApply, IEnumerable<Sys_FormWorkFlowApplyStep> removeSteps, IEnumerable<Sys_FormWorkFlowApplyStep> addSteps)
        {
            //删除本节点下所有，再添加回来
            if (removeSteps != null) DbContext.Set<Sys_FormWorkFlowApplyStep>().RemoveRange(removeSteps);
            // Null collections are skipped; the removals and additions are persisted in the single
            // save below.
            if (addSteps != null) await DbContext.Set<Sys_FormWorkFlowApplyStep>().AddRangeAsync(addSteps);
            DbContext.Update(flowApply);
            // The other steps are tracked, so their edited OrderId/NextStepId/ParentId are saved as well.


            await DbContext.SaveChangesAsync();
        }


        /// <summary>
        /// 保存反审核
        /// </summary>
        /// <param name="flowApply"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public static async Task SaveAntiAuditAsync(Sys_FormWorkFlowApply flowApply, List<Sys_FormWorkFlowApplyStep> steps, Sys_FormWorkFlowAuditLog log)
        {
            DbContext.Update(flowApply);
            // An empty step list skips UpdateRange, so only the application and the log are
            // written.
            if (steps.Count > 0)
            {
                DbContext.Set<Sys_FormWorkFlowApplyStep>().UpdateRange(steps);
            }

            await DbContext.Set<Sys_FormWorkFlowAuditLog>().AddAsync(log);
            await DbContext.SaveChangesAsync();
        }

        /// <summary>
        /// 获取工作流申请
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public static List<Sys_FormWorkFlowApply> GetFormWorkFlowApplies(List<Guid> ids)
        {

            // WhereIF receives the DbServiceId filter together with the CheckTenancy() result as
            // its condition. Ids with no matching row are simply absent from the result.
            return DbContext.Set<Sys_FormWorkFlowApply>()
                .WhereIF(WorkFlowContainer.CheckTenancy(), c => c.DbServiceId == UserContext.CurrentServiceId)
                .Where(x => ids.Contains(x.FormWorkFlowApply_Id)).Include(x => x.Sys_FormWorkFlowApplyStep).ToList();
        }


        public static void SaveChanges()
        {
            // This synchronous save flushes whatever is staged, such as logs added through
            // AddAuditLog.
            DbContext.SaveChanges();
        }

        /// <summary>
        /// 设置步骤审核人
        /// </summary>
        /// <param name="flowApply"></param>
        /// <param name="removeSteps"></param>
        /// <param name="addSteps"></param>
        /// <returns></returns>
        public static async Task SaveSetStepApproverAsync(Sys_FormWorkFlowApply flowApply, List<Sys_FormWorkFlowApplyStep> removeSteps, List<Sys_FormWorkFlowApplyStep> addSteps)
        {
            // Using ?.Count > 0 lets both null and empty lists skip the remove and add calls.
            if (removeSteps?.Count > 0) DbContext.Set<Sys_FormWorkFlowApplyStep>().RemoveRange(removeSteps);
            if (addSteps?.Count > 0) await DbContext.Set<Sys_FormWorkFlowApplyStep>().AddRangeAsync(addSteps);
            DbContext.Update(flowApply);
            await DbContext.SaveChangesAsync();
        }
    }
}
