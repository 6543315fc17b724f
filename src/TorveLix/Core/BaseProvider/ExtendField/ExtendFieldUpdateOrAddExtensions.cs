/*
 * Separates extension-field values from incoming save and import data, validates them against the
 * column definitions from ExtendFieldContext, and writes them as Sys_TableExtendData rows through
 * TableExtendFieldDb. For a save, PrepareForSave and PrepareDetailRow move matching keys out of
 * the main and detail dictionaries into the multiple-table entity. BindLastExtendRowDetailEntity
 * attaches the entity built for the last queued detail row, and SyncExtendDetailKeys later copies
 * keys from those entities. ValidateForSave checks required, length and unique rules and returns
 * the first failure. BuildUpsertItems and BatchUpsertExtendFields then turn values into adds,
 * updates or deletes, and import pairs entities with extend rows by list index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TorveLix.Core.Extensions;
using TorveLix.Core.UserManager;
using TorveLix.Core.Utilities;
using TorveLix.Entity.DomainModels;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Core.BaseProvider.ExtendField
{
    /// <summary>
    /// 扩展字段增改扩展
    /// </summary>
    public static class ExtendFieldUpdateOrAddExtensions
    {
        /// <summary>
        /// The main table name is the entity type's Name, and only MainData is handled here; detail
        /// rows go through PrepareDetailRow one at a time.
        /// </summary>
        public static void PrepareForSave(this SaveModel saveModel, Type mainEntityType,
            ApplicationServiceBaseMultipleTableEntity multipleTableEntity)
        {
            // Runs before the null checks, so a reused entity loses fields from an earlier save
            // even when this call then returns early.
            multipleTableEntity?.ClearExtendFields();

            if (saveModel?.MainData == null || multipleTableEntity == null)
            {
                return;
            }

            PrepareMainSave(mainEntityType.Name, saveModel.MainData, multipleTableEntity);
        }

        /// <summary>
        /// Callers binding the detail entity must call BindLastExtendRowDetailEntity right after
        /// this, because binding targets the last queued payload.
        /// </summary>
        public static void PrepareDetailRow(this Type detailType, EntityData entityData,
            Dictionary<string, object> row, bool isAdd)
        {
            AppendDetailRowExtendFields(detailType, entityData, row, isAdd);
        }

        /// <summary>
        /// Main fields are checked without a shared uniqueness set, while each detail table gets
        /// its own set. Two rows in one detail table carrying the same unique value therefore fail
        /// even though neither is stored yet.
        /// </summary>
        public static WebResponseContent ValidateForSave(this SaveModel saveModel, Type mainEntityType,
            ApplicationServiceBaseMultipleTableEntity multipleTableEntity, bool isAdd)
        {
            var responseContent = new WebResponseContent(true);
            if (multipleTableEntity == null)
            {
                return responseContent;
            }

            if (multipleTableEntity.MainFields?.Count > 0)
            {
                // MainTableName is set by PrepareMainSave; the type name is the fallback when it
                // was not set.
                var mainTableName = multipleTableEntity.MainTableName ?? mainEntityType.Name;
                string currentMainKeyValue = null;
                // On update the main key from MainData is passed as the key to exclude, so a
                // record keeping its own unique value is not reported as a duplicate of itself.
                if (!isAdd)
                {
                    if (saveModel?.MainData != null)
                    {
                        var keyProperty = mainEntityType.GetKeyProperty();
                        if (saveModel.MainData.TryGetValue(keyProperty.Name, out var keyValue))
                        {
                            currentMainKeyValue = keyValue?.ToString();
                        }
                    }
                }
                responseContent = mainTableName.ValidateExtendFields(
                    multipleTableEntity.MainFields, isAdd, currentMainKeyValue);
                if (!responseContent.Status)
                {
                    return responseContent;
                }
            }

            foreach (var item in multipleTableEntity.Data)
            {
                var detailTable = item.Key.Name;
                var uniqueValues = new HashSet<string>();
                // Rows without fields are skipped, so they are never checked for required columns.
                foreach (var row in item.Value.ExtendRows ?? new List<ExtendDetailRowPayload>())
                {
                    if (row?.Fields == null || row.Fields.Count == 0)
                    {
                        continue;
                    }

                    // New rows exclude no key from the stored-value check, because they have no
                    // stored values yet.
                    responseContent = detailTable.ValidateExtendFields(row.Fields, row.IsAdd,
                        row.IsAdd ? null : row.DetailKeyValue, uniqueValues);
                    if (!responseContent.Status)
                    {
                        return responseContent;
                    }
                }
            }

            return responseContent;
        }

        public static void DeleteByMainKeys(this Type mainEntityType, IEnumerable<string> mainKeys)
        {
            // Skips the delete call entirely when no extend field is defined for this table name.
            if (!ExtendFieldContext.Exists(x => x.TableName == mainEntityType.Name))
            {
                return;
            }

            // Overload resolution picks the private string extension below, because the first
            // argument is now a string rather than a Type.
            DeleteByMainKeys(mainEntityType.Name, mainKeys);
        }

        public static async Task DeleteByMainKeysAsync(this Type mainEntityType, IEnumerable<string> mainKeys)
        {
            if (!ExtendFieldContext.Exists(x => x.TableName == mainEntityType.Name))
            {
                return;
            }

            await mainEntityType.Name.DeleteByMainKeysAsync(mainKeys);
        }

        /// <summary>
        /// 导入逐行已保存入库实体后的扩展字段持久化
        /// </summary>
        public static WebResponseContent PersistImportExtendFields<TEntity>(
            this Type entityType,
            List<TEntity> entities,
            List<Dictionary<string, object>> extendRows)
            where TEntity : BaseEntity
        {
            var tableName = entityType.Name;
            var responseContent = new WebResponseContent(true);

            if (entities == null || entities.Count == 0 ||
                extendRows == null || extendRows.Count == 0)
            {
                return responseContent;
            }

            if (!ExtendFieldContext.HasExtendFields(tableName))
            {
                return responseContent;
            }

            var keyProperty = typeof(TEntity).GetKeyProperty();
            // Entities and extend rows are paired by index; with 5 entities and 3 extend rows only
            // the first 3 entities are processed.
            var rowCount = Math.Min(entities.Count, extendRows.Count);
            var upsertItems = new List<ExtendFieldUpsertItem>();
            var uniqueValues = new HashSet<string>();

            for (var i = 0; i < rowCount; i++)
            {
                var fields = extendRows[i];
                if (fields == null || fields.Count == 0)
                {
                    continue;
                }

                // The key is read from the already saved entity; a row whose key is null or empty
                // is skipped without validation.
                var keyValue = keyProperty.GetValue(entities[i])?.ToString();
                if (string.IsNullOrEmpty(keyValue))
                {
                    continue;
                }

                // Each row is validated as an add, and uniqueValues is shared by all rows. The
                // first failure returns before any upsert or SaveChanges call, so a failing import
                // writes no extend values.
                responseContent = tableName.ValidateExtendFields(fields, isAdd: true, uniqueValues: uniqueValues);
                if (!responseContent.Status)
                {
                    return responseContent;
                }

                upsertItems.AddRange(BuildUpsertItems(tableName, keyValue, fields));
            }

            // All rows go into one batch followed by a single SaveChanges call.
            BatchUpsertExtendFields(upsertItems, TableExtendFieldDb.GetDbServiceId());
            TableExtendFieldDb.SaveChanges();

            return responseContent;
        }

        /// <summary>
        /// 将导入行的扩展列并入实体数据行
        /// </summary>
        public static object MergeImportRows<TEntity>(
            this Type entityType,
            List<TEntity> entities,
            List<Dictionary<string, object>> extendRows)
            where TEntity : BaseEntity
        {
            // The result is either the original entity list or a list of dictionaries, hence the
            // object return type.
            if (entities == null || entities.Count == 0)
            {
                return entities;
            }

            // The input list is returned as it is when no extend row has any value.
            if (extendRows == null || !extendRows.Any(x => x != null && x.Count > 0))
            {
                return entities;
            }

            var rows = new List<Dictionary<string, object>>();
            for (var i = 0; i < entities.Count; i++)
            {
                // Each entity is serialized and read back as a dictionary. Extend values then
                // overwrite keys of the same name, and the fallback dictionary is
                // case-insensitive.
                var row = entities[i].Serialize().DeserializeObject<Dictionary<string, object>>()
                          ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Entities past the end of extendRows, or with an empty row, are added with only
                // their own properties.
                if (i < extendRows.Count && extendRows[i]?.Count > 0)
                {
                    foreach (var field in extendRows[i])
                    {
                        row[field.Key] = field.Value;
                    }
                }

                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Every MainData key matching a defined extend column is copied into MainFields and
        /// removed from MainData, so MainData keeps only the remaining keys.
        /// </summary>
        private static void PrepareMainSave(this string tableName, Dictionary<string, object> mainData,
            ApplicationServiceBaseMultipleTableEntity multipleTableEntity)
        {
            if (mainData == null || !ExtendFieldContext.HasExtendFields(tableName))
            {
                return;
            }

            var columnNames = ExtendFieldContext.GetColumnNames(tableName);
            multipleTableEntity.MainTableName = tableName;
            multipleTableEntity.MainFields ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // ToList takes a snapshot of the keys, because removing entries while enumerating the
            // live key collection would throw.
            foreach (var fieldName in mainData.Keys.ToList())
            {
                if (!columnNames.Contains(fieldName))
                {
                    continue;
                }

                multipleTableEntity.MainFields[fieldName] = mainData[fieldName];
                mainData.Remove(fieldName);
            }
        }

        /// <summary>
        /// Applies the same split to one detail row and queues an ExtendDetailRowPayload only if at
        /// least one extend column was found.
        /// </summary>
        private static void AppendDetailRowExtendFields(this Type detailType, EntityData entityData,
            Dictionary<string, object> row, bool isAdd)
        {
            if (detailType == null || entityData == null || row == null || row.Count == 0)
            {
                return;
            }

            var tableName = detailType.Name;
            if (!ExtendFieldContext.HasExtendFields(tableName))
            {
                return;
            }

            var columnNames = ExtendFieldContext.GetColumnNames(tableName);
            var fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var fieldName in row.Keys.ToList())
            {
                if (!columnNames.Contains(fieldName))
                {
                    continue;
                }

                fields[fieldName] = row[fieldName];
                row.Remove(fieldName);
            }

            // No payload is queued here, which is why BindLastExtendRowDetailEntity must refuse a
            // payload that is already bound.
            if (fields.Count == 0)
            {
                return;
            }

            var keyProperty = detailType.GetKeyProperty();
            // The key is read after the extend keys are removed. For a new row it may be missing
            // or a placeholder, and SyncExtendDetailKeys later replaces it.
            row.TryGetValue(keyProperty.Name, out var detailKeyValue);
            entityData.ExtendRows ??= new List<ExtendDetailRowPayload>();
            entityData.ExtendRows.Add(new ExtendDetailRowPayload
            {
                Fields = fields,
                DetailKeyValue = detailKeyValue?.ToString(),
                IsAdd = isAdd
            });
        }

        /// <summary>
        /// Must be called right after the matching AppendDetailRowExtendFields call, since it binds
        /// to the last queued row. If that row has no fields, or is already bound because the
        /// current row queued none, nothing is bound.
        /// </summary>
        public static void BindLastExtendRowDetailEntity(this EntityData entityData, object detailEntity)
        {
            if (entityData?.ExtendRows == null || entityData.ExtendRows.Count == 0 || detailEntity == null)
            {
                return;
            }

            // The last element is the payload queued by the most recent
            // AppendDetailRowExtendFields call.
            var row = entityData.ExtendRows[^1];
            if (row.Fields == null || row.Fields.Count == 0 || row.DetailEntity != null)
            {
                return;
            }

            row.DetailEntity = detailEntity;
        }

        /// <summary>
        /// 补齐子表扩展行缺失的主键值（从绑定的子表实体读取）
        /// </summary>
        internal static void SyncExtendDetailKeys(ApplicationServiceBaseMultipleTableEntity multipleTableEntity)
        {
            // Reads keys from the bound entities, so generated keys appear only if this runs after
            // those entities are saved.
            if (multipleTableEntity?.Data == null)
            {
                return;
            }

            foreach (var item in multipleTableEntity.Data)
            {
                var keyProperty = item.Key.GetKeyProperty();
                foreach (var row in item.Value.ExtendRows ?? new List<ExtendDetailRowPayload>())
                {
                    // New rows take the key of their saved entity (a sent "0" or empty Guid is no
                    // key); other rows keep a known key. A row without a bound entity keeps its key.
                    if (!row.IsAdd && !string.IsNullOrEmpty(row.DetailKeyValue) || row.DetailEntity == null)
                    {
                        continue;
                    }

                    row.DetailKeyValue = keyProperty.GetValue(row.DetailEntity)?.ToString();
                }
            }
        }

        /// <summary>
        /// Goes over every defined column, not only the supplied keys. A required column missing
        /// from the dictionary therefore fails. The first broken rule is returned. Nothing is
        /// written before the whole save, so uniqueValues collects the unique values of the rows
        /// checked before this one in the same save or import.
        /// </summary>
        internal static WebResponseContent ValidateExtendFields(this string tableName, Dictionary<string, object> fields,
            bool isAdd, string excludeTableKeyValue = null, HashSet<string> uniqueValues = null)
        {
            var responseContent = new WebResponseContent(true);
            // Null or empty input passes at once, so required columns are enforced only when at
            // least one key was supplied.
            if (fields == null || fields.Count == 0)
            {
                return responseContent;
            }

            foreach (var column in ExtendFieldContext.GetColumns(tableName))
            {
                fields.TryGetValue(column.ColumnName, out var raw);
                var hasValue = HasValue(raw);
                // IsNull equal to 0 marks a required column.
                if (column.IsNull == 0 && !hasValue)
                {
                    return responseContent.Error(
                        LanguageContainer.Translator($"[{column.ColumnCnName ?? column.ColumnName}]不能为空"),
                        false);
                }

                if (!hasValue)
                {
                    continue;
                }

                var text = NormalizeText(raw);
                // Length is measured on the normalized text, so a list ["a","b"] counts as "a,b",
                // which is 3 characters.
                if (column.Maxlength > 0 && text?.Length > column.Maxlength)
                {
                    return responseContent.Error(
                        LanguageContainer.Translator($"[{column.ColumnCnName ?? column.ColumnName}]长度不能超过{column.Maxlength}"),
                        false);
                }

                // Set entries join the column name and the value with "\0", so the same text in
                // two columns does not collide. With no set, ?.Add yields null and only the
                // database check runs. An in-batch duplicate short-circuits the database query.
                if (column.IsUnique == 1 && (uniqueValues?.Add(column.ColumnName + "\0" + text) == false || TableExtendFieldDb.ExistsUniqueValue(tableName, column.ColumnName, text,
                        TableExtendFieldDb.GetDbServiceId(), excludeTableKeyValue)))
                {
                    return responseContent.Error(
                        LanguageContainer.Translator($"[{column.ColumnCnName ?? column.ColumnName}]值已存在"),
                        false);
                }
            }

            return responseContent;
        }

        /// <summary>
        /// Builds one item per supplied key that names a defined column, looked up
        /// case-insensitively; unknown keys are dropped. Null or empty values still produce items,
        /// so the batch can delete stored values.
        /// </summary>
        internal static List<ExtendFieldUpsertItem> BuildUpsertItems(string tableName, string tableKeyValue,
            Dictionary<string, object> fields, string mainKeyInTextData = null)
        {
            var items = new List<ExtendFieldUpsertItem>();
            if (string.IsNullOrEmpty(tableKeyValue) || fields == null || fields.Count == 0)
            {
                return items;
            }

            // ToDictionary throws if two column definitions share a name when case is ignored.
            var columnDefs = ExtendFieldContext.GetColumns(tableName)
                .ToDictionary(x => x.ColumnName, x => x, StringComparer.OrdinalIgnoreCase);
            foreach (var field in fields)
            {
                if (!columnDefs.TryGetValue(field.Key, out var def))
                {
                    continue;
                }

                items.Add(new ExtendFieldUpsertItem
                {
                    TableName = tableName,
                    TableKeyValue = tableKeyValue,
                    Field = field.Key,
                    Raw = field.Value,
                    Def = def,
                    MainKeyInTextData = mainKeyInTextData
                });
            }

            return items;
        }

        /// <summary>
        /// 批量新增/更新/删除扩展值：按表分组，每组查询一次已有数据
        /// </summary>
        internal static void BatchUpsertExtendFields(IReadOnlyList<ExtendFieldUpsertItem> items, Guid? serviceId)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }

            // Grouping ignores case, matching the column lookup, so one load of existing rows
            // covers all keys of a table.
            foreach (var group in items.GroupBy(x => x.TableName, StringComparer.OrdinalIgnoreCase))
            {
                var tableName = group.Key;
                var keyValues = group.Select(x => x.TableKeyValue).Distinct();
                var existingMap = TableExtendFieldDb.LoadExistingForUpsert(serviceId, tableName, keyValues);

                var toAdd = new List<Sys_TableExtendData>();
                var toUpdate = new List<Sys_TableExtendData>();
                var toDelete = new List<Sys_TableExtendData>();

                foreach (var item in group)
                {
                    // The lookup key combines table, row key and field name, matching how
                    // LoadExistingForUpsert fills the map.
                    var mapKey = TableExtendFieldDb.BuildMapKey(item.TableName, item.TableKeyValue, item.Field);
                    existingMap.TryGetValue(mapKey, out var existing);
                    // Parsed before the branch because both the add and the update paths need all
                    // three values.
                    item.Raw.ParseValue(item.Def, out var valueText, out var valueNumber, out var valueDate);

                    if (existing == null)
                    {
                        if (HasValue(item.Raw))
                        {
                            toAdd.Add(TableExtendFieldDb.CreateExtendData(serviceId, item.TableName,
                                item.TableKeyValue, item.Field, valueText, valueNumber, valueDate,
                                item.MainKeyInTextData));
                        }

                        continue;
                    }

                    if (!HasValue(item.Raw))
                    {
                        toDelete.Add(existing);
                        continue;
                    }

                    existing.ValueText = valueText;
                    existing.ValueNumber = valueNumber;
                    existing.ValueDate = valueDate;
                    // TextData is replaced only when a main key is supplied, so other updates keep
                    // the stored one.
                    if (!string.IsNullOrEmpty(item.MainKeyInTextData))
                    {
                        existing.TextData = item.MainKeyInTextData;
                    }

                    existing.SetModifyDefaultVal();
                    toUpdate.Add(existing);
                }

                // Changes are applied once per table group, after every item in it has been
                // sorted.
                TableExtendFieldDb.ApplyUpsertChanges(toAdd, toUpdate, toDelete);
            }
        }

        private static void DeleteByMainKeys(this string tableName, IEnumerable<string> mainKeys)
        {
            TableExtendFieldDb.DeleteByMainKeys(tableName, mainKeys, TableExtendFieldDb.GetDbServiceId());
        }

        private static async Task DeleteByMainKeysAsync(this string tableName, IEnumerable<string> mainKeys)
        {
            await TableExtendFieldDb.DeleteByMainKeysAsync(tableName, mainKeys, TableExtendFieldDb.GetDbServiceId());
        }

        /// <summary>
        /// Carries one field value from BuildUpsertItems to BatchUpsertExtendFields. Raw is the
        /// untouched incoming value, and Def decides which typed column is filled.
        /// </summary>
        internal sealed class ExtendFieldUpsertItem
        {
            public string TableName { get; init; }
            public string TableKeyValue { get; init; }
            public string Field { get; init; }
            public object Raw { get; init; }
            public TableColumnField Def { get; init; }
            public string MainKeyInTextData { get; init; }
        }

        /// <summary>
        /// Text is always filled from NormalizeText, even for blank input; number and date are set
        /// only when the value counts as present and parses.
        /// </summary>
        private static void ParseValue(this object raw, TableColumnField def, out string text, out decimal? number, out DateTime? date)
        {
            text = NormalizeText(raw);
            number = null;
            date = null;
            if (!HasValue(raw))
            {
                return;
            }

            // The same column the filters read. Tries the invariant culture (without thousands
            // separators, so a decimal comma is not read as one) first, then the current culture.
            // Text that cannot be parsed is still kept in ValueText, and number and date stay null.
            var mode = ExtendFieldDataSearchExtensions.GetStorageFieldName(def);
            // Example: "1.5" parses under the invariant culture. "1,5" fails there because the
            // comma is not allowed, then parses as 1.5 only under a current culture that uses a
            // decimal comma.
            if (mode == "ValueNumber" &&
                (decimal.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var n) ||
                 decimal.TryParse(text, out n)))
            {
                number = n;
            }
            else if (mode == "ValueDate" && DateTime.TryParse(text, out var d))
            {
                date = d;
            }
        }

        /// <summary>
        /// Whitespace-only strings and empty collections count as missing. A collection with any
        /// element, even null, counts as present, as do 0 and false.
        /// </summary>
        private static bool HasValue(object raw)
        {
            if (raw == null)
            {
                return false;
            }

            if (raw is string s)
            {
                return !string.IsNullOrWhiteSpace(s);
            }

            if (raw is IEnumerable enumerable && raw is not string)
            {
                foreach (var o in enumerable)
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Collections become their non-null elements joined by commas, so [1, null, 2] gives
        /// "1,2". Strings are returned as they are, without trimming.
        /// </summary>
        private static string NormalizeText(object raw)
        {
            if (raw == null)
            {
                return null;
            }

            if (raw is IEnumerable enumerable && raw is not string)
            {
                var arr = enumerable.Cast<object>()
                    .Select(x => x?.ToString())
                    .Where(x => x != null)
                    .ToArray();
                return string.Join(",", arr);
            }

            return raw.ToString();
        }

        /// <summary>
        /// Returns null when the key property holds null.
        /// </summary>
        internal static string GetEntityKeyValue(object entity, Type entityType)
        {
            return entityType.GetKeyProperty().GetValue(entity)?.ToString();
        }

    }
}
