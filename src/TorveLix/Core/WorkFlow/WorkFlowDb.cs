/*
 * Static helpers that persist workflow instances (Sys_WorkFlowTable with their
 * Sys_WorkFlowTableStep rows), their audit logs, and the business entity each instance belongs to.
 * Reads go through SysDb, and every instance query is narrowed to the current service id when
 * tenancy is on. Writes either only stage changes on SysDb and leave saving to the caller, or save
 * at once. ExecAuditTrans and AntiUpdate coordinate two contexts: the entity's own context and
 * SysDb. Each saves the entity status on the entity's context first, then writes the instance,
 * steps and log to SysDb, and only then commits or rolls back an optional SysDb transaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using TorveLix.Core.BaseProvider;
using TorveLix.Core.Configuration;
using TorveLix.Core.DBManager;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Enums;
using TorveLix.Core.Events;
using TorveLix.Core.Events.EventArg;
using TorveLix.Core.Extensions;
using TorveLix.Core.Services;
using TorveLix.Core.Utilities;
using TorveLix.Core.WorkFlow.Extensions;
using TorveLix.Entity;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.WorkFlow
{
    /// <summary>
    /// 方便静态类中获取EF上下文对象和值传递
    /// </summary>
    public static class WorkFlowDb
    {
        private static bool IsTenancy => WorkFlowGeneric.IsTenancy;

        /// <summary>
        /// WhereIF adds the condition only when tenancy is enabled; otherwise the query is returned
        /// unfiltered and instances from every service id are visible.
        /// </summary>
        private static IQueryable<Sys_WorkFlowTable> ApplyFlowTenancy(IQueryable<Sys_WorkFlowTable> query) =>
            query.WhereIF(IsTenancy, c => c.DbServiceId == ManageUser.UserContext.CurrentServiceId);

        /// <summary>
        /// SysDb
        /// </summary>
        public static SysDbContext SysDb => DBServerProvider.DbContext;

        public static async Task<List<Sys_WorkFlow>> GetInitFlowData(List<string> tables)
        {
            using SysDbContext db = new();
            // A short-lived SysDbContext is created and disposed when the method ends. The
            // Contains call is translated into a SQL IN over the given table names, so an empty
            // list returns no rows.
            return await db.Set<Sys_WorkFlow>().Where(c => tables.Contains(c.WorkTable)).ToListAsync();
        }

        /// <summary>
        ///  获取工作流表信息
        /// </summary>
        /// <param name="key"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static Sys_WorkFlowTable GetWorkFlowData(string key, string tableName)
        {
            // Draft and pending-submit instances are excluded, so a record still in 草稿 or 待提交 for
            // this key and table returns null here. GetTableWorkflow would still find it.
            return GetWorkFlowData(c => c.WorkTableKey == key && c.WorkTable == tableName && c.AuditStatus != (int)AuditStatus.草稿 && c.AuditStatus != (int)AuditStatus.待提交);
        }

        /// <summary>
        /// 获取工作流表信息
        /// </summary>
        /// <param name="where">条件</param>
        /// <returns></returns>
        public static Sys_WorkFlowTable GetWorkFlowData(Expression<Func<Sys_WorkFlowTable, bool>> where)
        {
            // Steps are eagerly loaded so callers can walk Sys_WorkFlowTableStep without another
            // query. The tenancy filter is applied before the caller's predicate picks the first
            // match.
            return ApplyFlowTenancy(SysDb.Set<Sys_WorkFlowTable>()
                        .Include(c => c.Sys_WorkFlowTableStep)).FirstOrDefault(where);
        }

        /// <summary>
        /// 获取工作流表信息
        /// </summary>
        /// <param name="where"></param>
        /// <returns></returns>
        public static List<Sys_WorkFlowTable> GetWorkFlowList(Expression<Func<Sys_WorkFlowTable, bool>> where)
        {
            return ApplyFlowTenancy(SysDb.Set<Sys_WorkFlowTable>()
                        .Include(c => c.Sys_WorkFlowTableStep)).Where(where).ToList();
        }

        /// <summary>
        /// 根据key获取T
        /// </summary>
        /// <param name="keyName">主键属性名</param>
        /// <param name="tableKey">表key属性值</param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static async Task<T> GetTableData<T>(string keyName, string tableKey) where T : class
        {
            // Builds an equality predicate on the property named keyName against tableKey. The row
            // is then read through the entity's own context rather than SysDb, so it works for
            // tables on any configured server.
            Expression<Func<T, bool>> expression = keyName.CreateExpression<T>(tableKey, LinqExpressionType.Equal, false);
            return await DbManger.GetDbContext<T>().SetDbSql<T>().Where(expression).FirstOrDefaultAsync();
        }

        /// <summary>
        /// 获取工作流步骤
        /// </summary>
        /// <param name="workFlowId">工作流Id</param>
        /// <returns></returns>
        public static List<Sys_WorkFlowStep> GetWorkFlowStep(Guid workFlowId)
        {
            // Steps are read untracked-filtered only by workflow id, with no tenancy filter.
            return SysDb.Set<Sys_WorkFlowStep>().Where(x => x.WorkFlow_Id == workFlowId).ToList();
        }

        /// <summary>
        /// 获取工作流表工作流数据是否存在
        /// </summary>
        /// <param name="workTableKey"></param>
        /// <param name="workFlowTableName"></param>
        /// <returns></returns>
        public static bool ExistsData(string workTableKey, string workFlowTableName = null)
        {
            // With the default null table name, EF's null semantics make this match only instances
            // whose WorkTable is null.
            return ApplyFlowTenancy(SysDb.Set<Sys_WorkFlowTable>())
                .Any(x => x.WorkTable == workFlowTableName && x.WorkTableKey == workTableKey);
        }

        /// <summary>
        /// 根据表与Key获取工作流信息
        /// </summary>
        /// <param name="table"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static Sys_WorkFlowTable GetTableWorkflow(string table, string key)
        {
            // Unlike GetWorkFlowData(key, tableName), this does not skip draft or pending-submit
            // instances, so it returns any existing instance for the record.
            return ApplyFlowTenancy(SysDb.Set<Sys_WorkFlowTable>()
                                   .Include(c => c.Sys_WorkFlowTableStep)).Where(x => x.WorkTable == table && x.WorkTableKey == key)
                                   .FirstOrDefault();
        }

        /// <summary>
        /// 获取审批实例日志
        /// </summary>
        /// <param name="workFlowTableId"></param>
        /// <returns></returns>
        public static List<Sys_WorkFlowTableAuditLog> GetWorkFlowAuditLogs(Guid workFlowTableId)
        {
            // Logs are returned in whatever order the database yields; no sort is applied.
            return SysDb.Set<Sys_WorkFlowTableAuditLog>().Where(x => x.WorkFlowTable_Id == workFlowTableId).ToList();
        }

        /// <summary>
        /// 获取当前实体对应的DbContext
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static BaseDbContext GetEntityDbContext<T>() where T : class
        {
            return DbManger.GetDbContext<T>();
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <returns></returns>
        public static T FindEntityById<T>(object id) where T : class
        {
            return GetEntityDbContext<T>().FindById<T>(id);
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity">实体</param>
        /// <param name="fields">属性</param>
        public static void UpdateEntity<T>(T entity, string[] fields, bool saveChanges = true) where T : class
        {
            // Only the listed fields are written. With saveChanges false the change stays pending
            // on the entity's context until something saves it.
            GetEntityDbContext<T>().Update(entity, fields, saveChanges);
        }

        /// <summary>
        /// 新增单个记录并保存
        /// </summary>
        /// <param name="workFlowTable"></param>
        /// <param name="log"></param>
        /// <param name="logHis"></param>
        /// <param name="defaultAuditStatus"></param>
        public static void InsertWorkFlowTable(Sys_WorkFlowTable workFlowTable, Sys_WorkFlowTableAuditLog log, List<Sys_WorkFlowTableAuditLog> logHis, AuditStatus defaultAuditStatus)
        {
            //把当前工作流信息保存到数据库中
            SysDb.Add(workFlowTable);
            // When the table's default status is draft or pending-submit, the submit log is not
            // written yet, so no audit entry exists before the record is actually submitted.
            switch (defaultAuditStatus)
            {
                case AuditStatus.草稿:
                case AuditStatus.待提交:
                    break;
                default:
                    if (log != null)
                        SysDb.Add(log);
                    break;
            }

            // 迁移的历史审批日志
            if (logHis != null && logHis.Count > 0)
            {
                foreach (var item in logHis)
                {
                    // History logs are re-pointed to the new instance's id, so earlier audit
                    // entries appear under this instance.
                    item.WorkFlowTable_Id = workFlowTable.WorkFlowTable_Id;
                }
                SysDb.AddRange(logHis);
            }

            SysDb.SaveChanges();
            // Detaching after the save stops SysDb from tracking the instance, so a later Update
            // or UpdateRange on a fresh copy with the same key does not hit a tracking conflict.
            SysDb.Detached(workFlowTable);
        }

        public static void SaveFlowStepSync(List<Sys_WorkFlowTable> updateCurrentStepList, List<Sys_WorkFlowTableStep> addSteps, List<Sys_WorkFlowTableStep> updateSteps)
        {
            if (updateCurrentStepList.Count() > 0)
            {
                // All three batches are staged and then written in the single SaveChanges below.
                // Instances only get CurrentStepId written, and existing steps only get their
                // linkage columns (NextStepId, ParentId, OrderId).
                SysDb.UpdateRange(updateCurrentStepList, x => new { x.CurrentStepId });
            }
            if (addSteps.Count() > 0)
            {
                SysDb.AddRange(addSteps);
            }
            if (updateSteps.Count() > 0)
            {
                SysDb.UpdateRange(updateSteps, x => new { x.NextStepId, x.ParentId, x.OrderId });
            }
            SysDb.SaveChanges();
        }

        /// <summary>
        /// 更新流程步骤
        /// </summary>
        /// <param name="steps"></param>
        public static void UpdateWorkFlowTableSteps(IEnumerable<Sys_WorkFlowTableStep> steps, bool saveChanges = false)
        {
            // Nothing is written until SysDb is saved unless saveChanges is true. ExecAuditTrans
            // relies on this by staging a step here and saving it together with the instance.
            SysDb.UpdateRange(steps,
                x => new
                {
                    x.AuditStatus,
                    x.AuditId,
                    x.Auditor,
                    x.AuditDate,
                    x.Remark
                }, saveChanges);

        }

        /// <summary>
        /// 更新流程步骤
        /// </summary>
        public static void UpdateWorkFlowTableStep(Sys_WorkFlowTableStep step, bool saveChanges = false)
        {
            SysDb.UpdateRange(new List<Sys_WorkFlowTableStep>() { step },
            x => new
            {
                x.AuditStatus,
                x.AuditId,
                x.AuditDate,
                x.Auditor,
                x.Remark
            }, saveChanges);
        }

        /// <summary>
        /// 添加审批日志
        /// </summary>
        /// <param name="log">审批日志</param>
        public static void AddWorkFlowAuditLog(Sys_WorkFlowTableAuditLog log, bool saveChanges = false)
        {
            // Without saveChanges the log is only staged on SysDb and goes out with the caller's
            // next SysDb save.
            SysDb.Add(log);
            if (saveChanges)
                SysDb.SaveChanges();
        }

        /// <summary>
        /// 该表已有流程数据，需要提交时掉用此方法,refash=true，更新单据状态为草稿
        /// 流程实例不存在时才会调用此此方法
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="workTable"></param>
        /// <param name="entity"></param>
        /// <param name="changeTableStatus">true将工作流实例状态更改为打开(可编辑)</param>
        public static void UpdateRewriteFlow<T>(Sys_WorkFlowTable workTable, T entity, bool changeTableStatus) where T : class
        {
            if (changeTableStatus)
            {
                var auditFiled = typeof(T).GetAuditFieldPropertyInfo();
                // When the entity type has no audit field, the method returns here, and neither
                // the instance nor its steps are written.
                if (auditFiled == null) return;
                var dbContext = DbManger.GetDbContext<T>();
                //需要分离实体对象，否则状态变了就无法跟踪改变
                dbContext.Entry(entity).State = EntityState.Detached;
                // The status is set on the detached copy and then written by column name, so only
                // the audit field changes in the entity's table.
                auditFiled.SetValue(entity, (int)AuditStatus.打开);
                //更改单据状态，为打开
                dbContext.Update(entity, new string[] { auditFiled.Name });
            }

            // Detaching and then updating makes EF treat every instance column as modified. The
            // steps that follow only write Enable and the audit columns, the status among them.
            SysDb.Entry(workTable).State = EntityState.Detached;
            SysDb.Update(workTable);
            SysDb.UpdateRange(workTable.Sys_WorkFlowTableStep, x => new
            {
                x.Enable,
                x.AuditStatus,
                x.AuditId,
                x.Auditor,
                x.AuditDate,
                x.Remark,
            });
            SysDb.SaveChanges();
        }

        public static void DeleteFlowData(Sys_WorkFlowTable flowTable)
        {
            SysDb.Set<Sys_WorkFlowTable>().Remove(flowTable);
            SysDb.SaveChanges();
        }

        public static void DeleteFlowData(Expression<Func<Sys_WorkFlowTable, bool>> where)
        {
            // ExecuteDelete issues one bulk DELETE straight to the database. It bypasses change
            // tracking and SaveChanges, so already-tracked instances are not marked deleted.
            WorkFlowGeneric.FilterFlowTenancy(SysDb.Set<Sys_WorkFlowTable>().Where(where)).ExecuteDelete();
        }

        /// <summary>
        /// 处理同意、不同意事务
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="workFlow"></param>
        /// <param name="entity"></param>
        /// <param name="status"></param>
        /// <param name="autditProperty"></param>
        /// <param name="log"></param>
        /// <param name="workFlowExecuted"></param>
        /// <returns></returns>
        public static WebResponseContent ExecAuditTrans<T>(Sys_WorkFlowTable workFlow, T entity, AuditStatus status, PropertyInfo autditProperty, Sys_WorkFlowTableAuditLog log, Func<T, AuditStatus, List<int>, bool, WebResponseContent> workFlowExecuted, Sys_WorkFlowTableStep nextStep, bool isLast, Sys_WorkFlowTableStep auditStep = null) where T : class
        {
            WebResponseContent response = new WebResponseContent().OK();
            BaseDbContext dbContext = DbManger.GetDbContext<T>();
            IDbContextTransaction trans = null;
            try
            {
                var service = typeof(T).GetTypeCustomValue<EntityAttribute>(c => c.DBServer);
                // A SysDb transaction is opened only when the entity lives on a server other than
                // SysDbContext and no transaction is already active. An outer transaction
                // therefore stays in charge, and entities stored in SysDbContext get none here.
                if (!string.IsNullOrEmpty(service) && service != nameof(SysDbContext) && SysDb.Database.CurrentTransaction == null)
                    trans = SysDb.Database.BeginTransaction();


                // The entity's status is saved at once on its own context, before any SysDb write.
                // The SysDb transaction does not include this save.
                // On final approval Audit has also set AuditDate, which is saved with the status.
                string auditDate = isLast && workFlow.AuditStatus == (int)AuditStatus.审核通过 ? typeof(T).GetProperties().FirstOrDefault(x => x.Name.ToLower() == "auditdate")?.Name : null;
                // The field list holds the audit field plus AuditDate only on final approval. For
                // example, a non-final step yields {AuditStatus} after the null is filtered out.
                dbContext.Update(entity, new string[] { typeof(T).GetAuditFieldPropertyInfo().Name, auditDate }.Where(x => x != null).ToArray(), true);

                dbContext.Detached(entity);

                if (log != null)
                    SysDb.Add(log);

                // Only these five instance columns are written, and the SaveChanges below sends
                // them together with the log and the audited step.
                workFlow.ModifyDate = DateTime.Now;
                SysDb.UpdateRange(new List<Sys_WorkFlowTable> { workFlow }, x => new
                {
                    x.AuditStatus,
                    x.CurrentOrderId,
                    x.CurrentStepId,
                    x.StepName,
                    x.ModifyDate
                }, false);

                if (auditStep != null)
                    UpdateWorkFlowTableStep(auditStep);



                SysDb.SaveChanges();
                SysDb.Detached(workFlow);
                dbContext.Detached(entity);

                // The callback gets the user ids of the next step's approvers. With no next step
                // it is passed step type 0 and a null value.
                if (workFlowExecuted != null)
                    response = workFlowExecuted(entity, status, WorkFlowGeneric.GetAuditUserIds(nextStep?.StepType ?? 0, nextStep?.StepValue), isLast);

                if (response.Status)
                {
                    trans?.Commit();
                    return response.OK();
                }
                // A failed callback response rolls back the SysDb transaction, if one was opened,
                // and that failed response is returned. The entity's status save above has already
                // been committed on its own context.
                trans?.Rollback();
            }
            catch (Exception ex)
            {
                trans?.Rollback();
                string errorMessage = $"审批异常:{ex.Message};{ex.InnerException}";
                Logger.Error(errorMessage);
                // The exception is logged and turned into an error response instead of being
                // rethrown, so callers must check Status.
                response.Error(errorMessage, false);
            }
            finally
            {
                trans?.Dispose();
            }
            return response;
        }

        /// <summary>
        /// 反审更新
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <param name="workFlow"></param>
        /// <param name="restart"></param>
        /// <param name="workTable"></param>
        /// <param name="steps"></param>
        /// <param name="auditLog"></param>
        /// <returns></returns>
        public static WebResponseContent AntiUpdate<T>(T entity, Sys_WorkFlowTable workFlow, bool restart, string workTable, List<Sys_WorkFlowTableStep> steps, Sys_WorkFlowTableAuditLog auditLog, bool isAnti, string msg) where T : class
        {
            WebResponseContent response = new WebResponseContent().OK();
            var dbContext = SysDb;
            BaseDbContext currentDb = DbManger.GetDbContext<T>();

            IDbContextTransaction trans = null;
            if (SysDb.Database.CurrentTransaction == null)
                trans = SysDb.Database.BeginTransaction();
            try
            {
                // Restart reopens the instance as 启动 and anything else voids it as 作废. A restart
                // on a table whose default status is draft or pending-submit uses that default
                // instead, for example 草稿.
                workFlow.AuditStatus = (int)(restart ? AuditStatus.启动 : AuditStatus.作废);
                if (restart)//将state更改草稿
                {
                    //重启流程时要判断一下该表格的默认的状态，这样重启更改的状态才不会影响后续的流程处理
                    var defaultAuditStatus = WorkFlowContainer.GetFlowOptions(x => x.WorkTable == workTable)?.FirstOrDefault()?.DefaultAuditStatus;
                    //如果 默认为草稿或者属待提交直接更改，否则按照启动设置
                    if (defaultAuditStatus == AuditStatus.草稿 || defaultAuditStatus == AuditStatus.待提交)
                        workFlow.AuditStatus = (int)defaultAuditStatus.Value;
                }

                dbContext.UpdateRange(new List<Sys_WorkFlowTable> { workFlow }
                , x => new
                {
                    x.AuditStatus,
                    x.CurrentStepId,
                    x.StepName
                }, false);

                if (steps.Count > 0)
                    SysDb.UpdateRange(steps, x => new
                    {
                        x.AuditStatus,
                        x.Remark,
                        x.AuditId,
                        x.AuditDate,
                        x.Auditor
                    }, false);

                dbContext.Add(auditLog);

                // This saves the entity's own context. The staged SysDb changes are written by the
                // SysDb save further down.
                currentDb.SaveChanges();

                var auditProperty = typeof(T).GetProperties().Where(x => x.Name.ToLower() == "auditstatus").FirstOrDefault();
                if (auditProperty == null)
                    return response.Error("表缺少审核状态字段：AuditStatus");

                auditProperty.SetValue(entity, workFlow.AuditStatus);

                currentDb.Update(entity, new string[] { auditProperty.Name }, true);

                // This writes the staged instance columns, step audit columns and the anti-audit
                // log in one save.
                SysDb.SaveChanges();
                //发送信息给当前步骤的审批人
                var currentStep = workFlow.Sys_WorkFlowTableStep.Where(x => x.StepId == workFlow.CurrentStepId).FirstOrDefault();
                if (currentStep != null)
                {
                    // The current step's filter comes from the cached flow options matched by
                    // workflow id, and it may be null when no options or filter match.
                    var flow = WorkFlowContainer.GetFlowOptions(x => x.WorkFlow_Id == workFlow.WorkFlow_Id)?.FirstOrDefault();
                    var filter = flow?.FilterList?.Where(x => x.StepId == currentStep.StepId)?.FirstOrDefault();
                    // A return to draft or pending-submit sends the document's creator a rollback
                    // message. Otherwise notices go to the current step's approvers.
                    if (workFlow.AuditStatus == (int)AuditStatus.草稿 || workFlow.AuditStatus == (int)AuditStatus.待提交)
                        workFlow.SendMail(filter, currentStep, dbContext, new List<int> { typeof(T).GetProperty(AppSetting.CreateMember.UserIdField)?.GetValue(entity).GetInt() ?? 0 }, msg ?? "[" + workFlow.WorkTableName + "]反审回退");
                    else
                        workFlow.SendMail(filter, currentStep, dbContext, null);
                }

                trans?.Commit();
            }
            catch (Exception ex)
            {
                trans?.Rollback();
                // Unlike ExecAuditTrans, failures are rethrown with the instance, the serialized
                // entity and the stack trace, after the rollback.
                throw new Exception($"反审更新异常,table:{workFlow},{entity.Serialize()},{ex.Message + ex.StackTrace}");
            }
            finally
            {
                trans?.Dispose();
            }
            // The success text depends on isAnti, 反审成功 for anti-audit and 撤回成功 for withdrawal, and
            // is passed through the translator.
            return response.OK(LanguageContainer.Translator(isAnti ? "反审成功" : "撤回成功"), hasToken: true);
        }

        public static void AddAuditLog<T>(object[] keys, int? auditStatus, string auditReason) where T : class
        {
            var logs = GetLogs<T>(keys, auditStatus, auditReason);

            SysDb.AddRange(logs);
            SysDb.SaveChanges();
        }

        public static async Task<int> AddAuditLogAysnc<T>(object[] keys, int? auditStatus, string auditReason) where T : class
        {
            var logs = GetLogs<T>(keys, auditStatus, auditReason);

            await SysDb.AddRangeAsync(logs);
            // Returns the number of rows SaveChangesAsync reports as written.
            return await SysDb.SaveChangesAsync();
        }

        private static List<Sys_WorkFlowTableAuditLog> GetLogs<T>(object[] keys, int? auditStatus, string auditReason) where T : class
        {
            var user = ManageUser.UserContext.Current.UserInfo;
            var dbServiceId = ManageUser.UserContext.CurrentServiceId;

            // Each key becomes one log row: its text goes into StepId, the entity type's name into
            // StepName, and the current service id into WorkFlowTable_Id, all stamped with the
            // current user and time.
            return keys.Select(id => new Sys_WorkFlowTableAuditLog
            {
                Id = Guid.NewGuid(),
                StepId = id?.ToString(),
                StepName = typeof(T).Name,
                WorkFlowTable_Id = dbServiceId,
                Auditor = user.UserTrueName,
                AuditDate = DateTime.Now,
                AuditId = user.User_Id,
                CreateDate = DateTime.Now,
                AuditStatus = auditStatus,
                AuditResult = auditReason,
                Remark = auditReason,
            }).ToList();
        }
    }
}
