/*
 * Keeps an in-memory registry of entity types that take part in workflows, keyed by each type's
 * short name. Register creates or updates an entry and EnsureRegistered adds an auto-registered
 * one only when that name is absent. The getters then look entries up by that key. Filter, form
 * and edit field lists come from the stored arrays when set. Auto-registered entries without them
 * fall back to column metadata from TableColumnContext.Data, and explicitly registered entries
 * fall back to empty arrays.
 */
using TorveLix.Core.UserManager;
using TorveLix.Entity.AttributeManager;
using TorveLix.Entity.BaseModel;
using System;
using System.Collections.Generic;
using System.Linq;


using TorveLix.Core.Extensions;
using TorveLix.Core.BaseProvider;
using TorveLix.Entity.DomainModels;
using Microsoft.EntityFrameworkCore;
using TorveLix.Core.Configuration;

namespace TorveLix.Core.WorkFlow
{
    public class WorkFlowTableRegistry
    {
        /// <summary>
        /// Keyed by Type.Name, without namespace, so two types with the same short name share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, WorkFlowTableConfig> _tables = new();

        /// <summary>
        /// 是否包含实体类型（用于防重复注册）
        /// </summary>
        public bool ContainsEntityType(Type type)
        {
            // Compares the Type itself across all entries, unlike Contains, which only checks the
            // name key.
            return _tables.Values.Any(x => x.EntityType == type);
        }

        /// <summary>
        /// 是否包含指定的工作表名称
        /// </summary>
        public bool Contains(string tableName)
        {
            return _tables.ContainsKey(tableName);
        }

        /// <summary>
        /// 注册工作表
        /// </summary>
        public void Register(Type type,string displayName,AuditStatus defaultAuditStatus,bool isAutoReg=false, string[] filterFields = null, string[] formFields = null, string[] editFields = null, WorkFlowFormDetails detailField = null)
        {
            // The first registration of a name creates the entry and binds it to this Type; later
            // calls with the same name reuse that entry and keep its original EntityType.
            if (!_tables.TryGetValue(type.Name, out var tableConfig))
            {
                tableConfig = new WorkFlowTableConfig
                {
                    EntityType = type
                };
                _tables[type.Name] = tableConfig;
            }
            // Display name, audit status and the auto flag are overwritten on every call, so a
            // later call with the default isAutoReg false turns an auto entry into an explicit
            // one.
            tableConfig.DisplayName = displayName;
            tableConfig.DefaultAuditStatus = defaultAuditStatus;
            tableConfig.IsAutoReg = isAutoReg;
            // Null field arrays leave earlier values in place. For example, registering Order with
            // filterFields ["A"] and then again with null keeps ["A"].
            if (filterFields != null)
            {
                tableConfig.FilterFields = filterFields;
            }
            if (formFields != null)
            {
                tableConfig.FormFields = formFields;
            }
            if (editFields != null)
            {
                tableConfig.EditFields = editFields;
            }
            if (detailField != null)
            {
                // Detail entries accumulate across calls and are not checked for duplicates.
                tableConfig.DetailFields.Add(detailField);
            }
        }

        /// <summary>
        /// 动态自动补注册（默认视为自动发现）
        /// </summary>
        public void EnsureRegistered(Type type,string displayName, AuditStatus defaultAuditStatus = AuditStatus.待审核)
        {
            // Matches by the short name the entries are keyed by, so an explicit registration of
            // this type, or of another type with its name, is never overwritten or marked
            // auto-registered here.
            if (Contains(type.Name)) return;
            
            // No field arrays are passed, so the field getters for this entry build their lists
            // from column metadata.
            Register(type, displayName, defaultAuditStatus, true);
        }


        /// <summary>    
        /// 获取实体类型
        /// </summary>
        public Type GetEntityType(string tableName)
        {
            // Returns null for an unknown name instead of throwing.
            if (!_tables.TryGetValue(tableName, out var tableConfig))
                return null;
            return tableConfig.EntityType;
        }

        /// <summary>
        /// 工作流使用
        /// </summary>
        /// <param name="workTable"></param>
        /// <returns></returns>
        public Type GetEntityTypeByWorkTable(string workTable)
        {
            // Matches on the mapped table name, not the registry key, and returns the first match
            // in dictionary order, or null if none matches.
            return _tables.Values
                   .Select(x => x.EntityType)
                   .FirstOrDefault(x => x.GetEntityTableName() == workTable);
        }

        /// <summary>
        /// 获取所有已注册的工作表名称
        /// </summary>
        public IEnumerable<string> GetTableNames()
        {
            return _tables.Keys;
        }

        /// <summary>
        /// 将已注册的工作表转换成 bm<string,string>(表名,显示名称) 结构的集合
        /// </summary>
        /// <returns></returns>
        public object GetDictionary()
        {
            // Returns a list of bm<string,string> pairs of key and display name, exposed as
            // object.
            return _tables.Select(s => new bm<string, string>(s.Key, s.Value.DisplayName)).ToList();
        }


        /// <summary>
        /// 获取中文名称
        /// </summary>
        public bool TryGetDisplayName(string tableName, out string displayName)
        {
            if (_tables.TryGetValue(tableName, out var tableConfig))
            {
                displayName = tableConfig.DisplayName;
                return true;
            }

            displayName = null;
            return false;
        }

        /// <summary>
        /// 获取默认审核状态
        /// </summary>
        public AuditStatus GetDefaultAuditStatus(string tableName)
        {
            // Names that were never registered get 待审核, the same default EnsureRegistered uses.
            if (!_tables.TryGetValue(tableName, out var tableConfig))
                return AuditStatus.待审核;
            return tableConfig.DefaultAuditStatus;
        }

        /// <summary>
        /// 获取详情类型列表
        /// </summary>
        public List<WorkFlowFormDetails> GetDetailFields(Type mainType)
        {
            // Looks up by mainType.Name, so any type with that short name finds this entry.
            if (!_tables.TryGetValue(mainType.Name, out var tableConfig))
                return new List<WorkFlowFormDetails>();
            // Auto entries rebuild the detail list from metadata on each call, ignoring any stored
            // DetailFields.
            if (tableConfig.IsAutoReg)
            {
                // For each detail type, keeps columns of its mapped table that are displayed,
                // drops the modify date and modifier user name columns named in AppSetting, and
                // orders the rest by OrderNo descending.
                return mainType.GetDetailTypes()
                          .Select(s => new WorkFlowFormDetails
                          {
                              MainTable = mainType.GetEntityTableName(),
                              Type = s,
                              FormFields = TableColumnContext.Data
                                      .Where(x =>  x.TableName == s.GetEntityTableName() && x.IsDisplay == 1 && x.ColumnName != AppSetting.ModifyMember.DateField && x.ColumnName != AppSetting.ModifyMember.UserNameField)
                                      .OrderByDescending(x => x.OrderNo).Select(b => b.ColumnName).ToArray()
                          }).ToList();
            }
            else
            {
                // Returns a new list, so callers can change it without touching the stored
                // entries.
                return tableConfig.DetailFields.ToList();
            }
        }



        /// <summary>
        /// 获取过滤字段
        /// </summary>
        public string[] GetFilterFields(string tableName)
        {
            if (!_tables.TryGetValue(tableName, out var tableConfig))
                return Array.Empty<string>();
            // An explicitly set array wins even for auto-registered entries.
            if(tableConfig.FilterFields != null)
                return tableConfig.FilterFields;
            if(!tableConfig.IsAutoReg)
                return Array.Empty<string>();
            // Uses every column whose TableName equals the given key, whether displayed or not.
            return TableColumnContext.Data.Where(x => x.TableName == tableName).Select(s => s.ColumnName).ToArray(); 
        }
        /// <summary>
        /// 获取表单字段
        /// </summary>
        public string[] GetFormFields(string tableName)
        {
            if (!_tables.TryGetValue(tableName, out var tableConfig))
                return Array.Empty<string>();   
            if(tableConfig.FormFields != null)
                return tableConfig.FormFields;
            if(!tableConfig.IsAutoReg)
                return Array.Empty<string>();
            // Unlike filter fields, only columns with IsDisplay equal to 1 are kept.
            return TableColumnContext.Data.Where(x => x.TableName == tableName && x.IsDisplay == 1).Select(s => s.ColumnName).ToArray();
            
        }
        /// <summary>    
        /// 获取可编辑字段
        /// </summary>
        public string[] GetEditFields(string tableName)
        {
            if (!_tables.TryGetValue(tableName, out var tableConfig))
                return Array.Empty<string>();
            if(tableConfig.EditFields!= null)
                return tableConfig.EditFields;
            if(!tableConfig.IsAutoReg)
                return Array.Empty<string>();
            // Keeps displayed columns that are not keys and whose IsExtendField is null or 0.
            return TableColumnContext.Data.Where(x => x.TableName == tableName && x.IsDisplay == 1 && x.IsKey != 1 && (x.IsExtendField ?? 0) == 0).Select(s => s.ColumnName).ToArray();
        }
    }

    /// <summary>
    /// Holds the registration state for one table. The three field arrays stay null until set, and
    /// that null is what makes the getters fall back.
    /// </summary>
    public class WorkFlowTableConfig
    {
       public Type EntityType { get; set; }
        public string DisplayName { get; set; }
        public AuditStatus DefaultAuditStatus  { get; set;}
        public bool IsAutoReg { get; set; }
        /// <summary>
        /// 过滤字段列表
        /// </summary>
        public string[] FilterFields { get; set; }
        /// <summary>
        /// 表单字段列表
        /// </summary>
        public string[] FormFields{ get; set; }
        /// <summary>
        /// 可编辑字段列表
        /// </summary>
        public string[]  EditFields { get; set; }
        /// <summary>
        /// 详情类型列表        
        /// </summary>
        public List<WorkFlowFormDetails> DetailFields { get; set; } = new List<WorkFlowFormDetails>();
    }


    /// <summary>
    /// Describes one detail type of a main table and the form fields shown for it.
    /// </summary>
    public class WorkFlowFormDetails
    {
        public string MainTable { get; set; }
        public Type Type { get; set; }
        public string[] FormFields { get; set; }

    }

}
