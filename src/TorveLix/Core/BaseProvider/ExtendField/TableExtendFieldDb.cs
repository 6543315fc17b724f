/*
 * Reads and writes Sys_TableExtendData rows, the extension values stored per table name, record
 * key and field, through the EF context obtained from DBServerProvider. Read-only lookups go
 * through QueryAsNoTracking, while FindForUpdate and LoadExistingForUpsert return tracked rows
 * that callers can change. Add, Update and Remove calls, single or batched, only stage changes,
 * and they reach the database when SaveChanges or ApplyUpsertChanges runs. The delete-by-key
 * methods instead send ExecuteDelete statements that run at once and bypass the change tracker.
 * Service ids pass through NormalizeServiceId, so Guid.Empty and null are treated alike.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorveLix.Core.DBManager;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions;
using TorveLix.Core.ManageUser;
using TorveLix.Core.Utilities;
using TorveLix.Core.WorkFlow;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.BaseProvider.ExtendField
{
    /// <summary>
    /// Sys_TableExtendData（动态字段扩展值表）·EF 访问集中处理。
    /// 约定：
    /// 1) 数据访问统一走 DBServerProvider.GetEFDbContext&lt;Sys_TableExtendData&gt;()，与项目其余代码一致；
    /// 2) 启用多租户时统一用 DbServiceId 过滤，所有读/删/查存在性查询方法均带同一多租户过滤；
    /// 3) 批量 upsert 的数据库提交推迟到 SaveChanges() 调用点，便于调用方最后统一落库。
    /// </summary>
    public static class TableExtendFieldDb
    {
        /// <summary>
        /// Each access asks the provider again, so staged changes are committed by SaveChanges only
        /// if the provider hands back the same context instance across these calls.
        /// </summary>
        private static BaseDbContext Db => DBServerProvider.GetEFDbContext<Sys_TableExtendData>();

        /// <summary>
        /// 当前用户的多租户标识。
        /// </summary>
        public static Guid? GetDbServiceId()
        {
            // Returned as is, without folding Guid.Empty to null; the methods that take it do that
            // themselves.
            return UserContext.CurrentServiceId;
        }

        /// <summary>
        /// 无跟踪查询入口：将 AsNoTracking、TableName 过滤、多租户 DbServiceId 过滤统一放在此方法，后续读取/删除/存在性检查都走它。
        /// </summary>
        public static IQueryable<Sys_TableExtendData> QueryAsNoTracking(string tableName, Guid? serviceId)
        {
            IQueryable<Sys_TableExtendData> query = Db.Set<Sys_TableExtendData>().AsNoTracking();
            // A null or empty table name drops the table filter, so the query spans every table's
            // rows.
            if (!string.IsNullOrEmpty(tableName))
            {
                query = query.Where(x => x.TableName == tableName);
            }
            return ApplyServiceIdFilter(query, serviceId);
        }

        /// <summary>
        /// 批量键加载：同表名 + 去重 keys，无需逐列单独查询。
        /// </summary>
        public static List<Sys_TableExtendData> LoadByTableKeys(string tableName, IEnumerable<string> tableKeyValues, Guid? serviceId)
        {
            // Null input yields null and the empty result below; empty strings and duplicates are
            // dropped, e.g. ["7", "", "7", null] becomes ["7"].
            List<string> keys = tableKeyValues?.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            if (keys == null || keys.Count == 0)
            {
                return new List<Sys_TableExtendData>();
            }

            return QueryAsNoTracking(tableName, serviceId)
                .Where(x => keys.Contains(x.TableKeyValue))
                .ToList();
        }

        /// <summary>
        /// 值唯一性检查：纯服务端比对，可选排除某个 TableKeyValue（更新场景下自身行不算重复）。
        /// </summary>
        public static bool ExistsUniqueValue(string tableName, string field, string text, Guid? serviceId, string excludeTableKeyValue = null)
        {
            // Matches the exact field and stored text, scoped by the same table and tenant filter
            // as other reads.
            IQueryable<Sys_TableExtendData> query = QueryAsNoTracking(tableName, serviceId)
                .Where(x => x.Field == field && x.ValueText == text);
            // On update the caller passes its own key, so its current row is not counted as a
            // duplicate of itself.
            if (!string.IsNullOrEmpty(excludeTableKeyValue))
            {
                query = query.Where(x => x.TableKeyValue != excludeTableKeyValue);
            }
            return query.Any();
        }

        /// <summary>
        /// 按 TableName + TableKeyValue + Field + 多租户查找单条扩展字段行（有跟踪），用于 Insert/Update 分流。
        /// </summary>
        public static Sys_TableExtendData FindForUpdate(Guid? serviceId, string tableName, string tableKeyValue, string field)
        {
            // Unlike ApplyServiceIdFilter, this lookup filters on DbServiceId whether or not
            // tenancy is on, and a null id matches only rows whose DbServiceId is null.
            Guid? serviceIdVal = NormalizeServiceId(serviceId);
            // No AsNoTracking here, so changes to the returned row are written by the next
            // SaveChanges.
            return Db.Set<Sys_TableExtendData>()
                .FirstOrDefault(x => x.TableName == tableName && x.TableKeyValue == tableKeyValue && x.Field == field && (serviceIdVal == null ? x.DbServiceId == null : x.DbServiceId == serviceIdVal));
        }

        /// <summary>
        /// 批量 Upsert 场景的存在性批量加载，返回按 TableName+TableKeyValue+Field 三键拼接的字典，全程有跟踪。
        /// </summary>
        public static Dictionary<string, Sys_TableExtendData> LoadExistingForUpsert(Guid? serviceId, string tableName, IEnumerable<string> tableKeyValues)
        {
            List<string> keys = tableKeyValues?.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            // Keys compare case-insensitively, so rows differing only in letter case share one
            // slot and the later row in the result wins.
            Dictionary<string, Sys_TableExtendData> map = new Dictionary<string, Sys_TableExtendData>(StringComparer.OrdinalIgnoreCase);
            // Unlike LoadByTableKeys, an empty table name returns an empty map instead of querying
            // all tables.
            if (string.IsNullOrEmpty(tableName) || keys == null || keys.Count == 0)
            {
                return map;
            }

            Guid? serviceIdVal = NormalizeServiceId(serviceId);
            IQueryable<Sys_TableExtendData> query = Db.Set<Sys_TableExtendData>()
                .Where(x => x.TableName == tableName && keys.Contains(x.TableKeyValue));
            // Separate branches make a null id match only null DbServiceId rows; like
            // FindForUpdate, this does not depend on the tenancy switch.
            query = serviceIdVal == null ? query.Where(x => x.DbServiceId == null) : query.Where(x => x.DbServiceId == serviceIdVal);

            List<Sys_TableExtendData> existing = query.ToList();
            foreach (Sys_TableExtendData row in existing)
            {
                // Callers must look rows up with BuildMapKey too, or the keys will not match.
                map[BuildMapKey(row.TableName, row.TableKeyValue, row.Field)] = row;
            }
            return map;
        }

        /// <summary>
        /// 新增扩展字段条目（延迟到统一 Save）。
        /// </summary>
        public static void Add(Sys_TableExtendData entity)
        {
            // A null entity is ignored instead of raising an error.
            if (entity == null)
            {
                return;
            }
            Db.Add(entity);
        }

        /// <summary>
        /// 批量新增扩展字段条目（延迟到统一 Save）。
        /// </summary>
        public static void AddRange(IEnumerable<Sys_TableExtendData> entities)
        {
            // Null items are skipped; a null or all-null input stages nothing.
            List<Sys_TableExtendData> list = entities?.Where(x => x != null).ToList();
            if (list == null || list.Count == 0)
            {
                return;
            }
            Db.AddRange(list);
        }

        /// <summary>
        /// 更新扩展字段条目（延迟到统一 Save）。
        /// </summary>
        public static void Update(Sys_TableExtendData entity)
        {
            if (entity == null)
            {
                return;
            }
            // Update marks the whole entity Modified, so SaveChanges writes every column, not only
            // changed ones.
            Db.Update(entity);
        }

        /// <summary>
        /// 批量更新扩展字段条目（延迟到统一 Save）。
        /// </summary>
        public static void UpdateRange(IEnumerable<Sys_TableExtendData> entities)
        {
            List<Sys_TableExtendData> list = entities?.Where(x => x != null).ToList();
            if (list == null || list.Count == 0)
            {
                return;
            }
            Db.UpdateRange(list);
        }

        /// <summary>
        /// 删除单条扩展字段条目（延迟到统一 Save）。
        /// </summary>
        public static void Remove(Sys_TableExtendData entity)
        {
            if (entity == null)
            {
                return;
            }
            Db.Remove(entity);
        }

        /// <summary>
        /// 批量删除扩展字段条目（延迟到统一 Save）。
        /// </summary>
        public static void RemoveRange(IEnumerable<Sys_TableExtendData> entities)
        {
            List<Sys_TableExtendData> list = entities?.Where(x => x != null).ToList();
            if (list == null || list.Count == 0)
            {
                return;
            }
            Db.RemoveRange(list);
        }

        /// <summary>
        /// 分批次批量 upsert：调用方构造好待新增/待修改/待删除的列表后集中调用，内部 AddRange + UpdateRange + RemoveRange 最终落库。
        /// </summary>
        public static void ApplyUpsertChanges(IList<Sys_TableExtendData> toAdd, IList<Sys_TableExtendData> toUpdate, IList<Sys_TableExtendData> toRemove)
        {
            // All three lists are staged first and then committed by one SaveChanges, so EF Core
            // sends them in a single transaction by default.
            AddRange(toAdd);
            UpdateRange(toUpdate);
            RemoveRange(toRemove);
            SaveChanges();
        }

        /// <summary>
        /// 统一落库：所有推迟提交的 Add/Update/Remove 操作在此批量提交。
        /// </summary>
        public static void SaveChanges()
        {
            // Only commits what the Add, Update and Remove methods staged; the ExecuteDelete
            // methods below do not need it.
            Db.SaveChanges();
        }

        /// <summary>
        /// 批量删除：按主表 TableName + MainKey 集合 + 多租户删除所有扩展字段行，同时清理 TextData 指向这些主键的记录。
        /// </summary>
        public static void DeleteByMainKeys(string tableName, IEnumerable<string> mainKeys, Guid? serviceId)
        {
            List<string> keys = mainKeys?.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            if (keys == null || keys.Count == 0)
            {
                return;
            }

            // Held in a local so both delete statements run on one context instance.
            BaseDbContext db = Db;
            // ExecuteDelete runs right away as a set-based statement; entities already tracked by
            // the context are not updated or detached.
            ApplyServiceIdFilter(db.Set<Sys_TableExtendData>().Where(x => x.TableName == tableName && keys.Contains(x.TableKeyValue)), serviceId)
                .ExecuteDelete();
            // Detail rows carry "mainTable:mainKey" in TextData, so only this table's details go.
            List<string> textKeys = keys.Select(x => MainKeyText(tableName, x)).ToList();
            // For table "Order" and key "5", this removes rows whose TextData is "Order:5"; no
            // TableName filter applies, so matching rows of any table are deleted.
            ApplyServiceIdFilter(db.Set<Sys_TableExtendData>().Where(x => textKeys.Contains(x.TextData)), serviceId)
                .ExecuteDelete();
        }

        /// <summary>
        /// 异步版本。
        /// </summary>
        public static async Task DeleteByMainKeysAsync(string tableName, IEnumerable<string> mainKeys, Guid? serviceId)
        {
            // Same steps as DeleteByMainKeys; the two awaited deletes are separate statements, so
            // if the second fails the first stays done unless the caller opened a transaction.
            List<string> keys = mainKeys?.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            if (keys == null || keys.Count == 0)
            {
                return;
            }

            BaseDbContext db = Db;
            await ApplyServiceIdFilter(db.Set<Sys_TableExtendData>().Where(x => x.TableName == tableName && keys.Contains(x.TableKeyValue)), serviceId)
                .ExecuteDeleteAsync();
            // Built the same way as CreateExtendData's mainKeyInTextData must be for these rows to
            // be found.
            List<string> textKeys = keys.Select(x => MainKeyText(tableName, x)).ToList();
            await ApplyServiceIdFilter(db.Set<Sys_TableExtendData>().Where(x => textKeys.Contains(x.TextData)), serviceId)
                .ExecuteDeleteAsync();
        }

        /// <summary>
        /// 按明细表 TableName + 明细主键删除扩展字段行（明细行被删除后，其扩展数据需同步清理）。
        /// </summary>
        public static void DeleteByDetailKeys(string detailTableName, IEnumerable<string> detailKeys, Guid? serviceId)
        {
            // Empty and duplicate keys are dropped; nothing runs if none are left.
            List<string> keys = detailKeys?.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            if (keys == null || keys.Count == 0)
            {
                return;
            }

            // Deletes only rows stored under the detail table itself; rows that point to a key
            // through TextData are left.
            ApplyServiceIdFilter(Db.Set<Sys_TableExtendData>().Where(x => x.TableName == detailTableName && keys.Contains(x.TableKeyValue)), serviceId)
                .ExecuteDelete();
        }

        /// <summary>
        /// 异步版本。
        /// </summary>
        public static async Task DeleteByDetailKeysAsync(string detailTableName, IEnumerable<string> detailKeys, Guid? serviceId)
        {
            // Same filtering and empty-input rule as the sync version.
            List<string> keys = detailKeys?.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            if (keys == null || keys.Count == 0)
            {
                return;
            }

            // Awaited single statement, running at once without SaveChanges.
            await ApplyServiceIdFilter(Db.Set<Sys_TableExtendData>().Where(x => x.TableName == detailTableName && keys.Contains(x.TableKeyValue)), serviceId)
                .ExecuteDeleteAsync();
        }

        /// <summary>
        /// 构造一个「可写入」的 Sys_TableExtendData 实例（填常用字段），仅创建对象、不落库。
        /// </summary>
        public static Sys_TableExtendData CreateExtendData(Guid? serviceId, string tableName, string tableKeyValue, string field, string text, decimal? number, DateTime? date, string mainKeyInTextData = null)
        {
            // The id comes from a new IdWorker instance on each call, and Guid.Empty is stored as
            // null so the tenant filters match it; the object is returned without being added to
            // the context.
            return new Sys_TableExtendData
            {
                ExtendId = new IdWorker(1, 1).NextId(),
                DbServiceId = NormalizeServiceId(serviceId),
                TableName = tableName,
                TableKeyValue = tableKeyValue,
                Field = field,
                ValueText = text,
                ValueNumber = number,
                ValueDate = date,
                TextData = mainKeyInTextData
            }.SetCreateDefaultVal<Sys_TableExtendData>(null);
        }

        private static IQueryable<Sys_TableExtendData> ApplyServiceIdFilter(IQueryable<Sys_TableExtendData> query, Guid? serviceId)
        {
            // The DbServiceId filter is added only when WorkFlowGeneric.IsTenancy is set;
            // otherwise rows of every service id match. Guid.Empty is folded to null, as writes
            // store it.
            Guid? serviceIdVal = NormalizeServiceId(serviceId);
            return query.WhereIF(WorkFlowGeneric.IsTenancy, x => x.DbServiceId == serviceIdVal);
        }

        /// <summary>
        /// Only Guid.Empty changes: it becomes null, while null and any other id pass through
        /// unchanged.
        /// </summary>
        private static Guid? NormalizeServiceId(Guid? serviceId)
        {
            return serviceId == Guid.Empty ? null : serviceId;
        }

        /// <summary>明细扩展行 TextData 中记录的主表与主键</summary>
        internal static string MainKeyText(string mainTableName, string mainKey) => $"{mainTableName}:{mainKey}";

        /// <summary>
        /// The "\0" separator keeps parts from running together: with ":" the pairs ("A:B", "C")
        /// and ("A", "B:C") would produce the same key.
        /// </summary>
        internal static string BuildMapKey(string tableName, string tableKeyValue, string field)
        {
            return $"{tableName}\0{tableKeyValue}\0{field}";
        }
    }
}
