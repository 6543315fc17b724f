/*
 * Generic service base for an entity type and its repository. It holds an optional hook that
 * narrows queries and writes the extension fields of a saved main row and its detail rows in one
 * batch upsert.
 */
using TorveLix.Core.BaseProvider.ExtendField;
using TorveLix.Entity.SystemModels;
using static TorveLix.Core.BaseProvider.ExtendField.ExtendFieldUpdateOrAddExtensions;

namespace TorveLix.Core.BaseProvider
{
    public abstract class ServiceBase<T, TRepository>
        where T : BaseEntity
        where TRepository : IRepository<T>
    {
        /// <summary>查询前对基础 IQueryable 的附加条件</summary>
        public Func<IQueryable<T>, IQueryable<T>> QueryRelativeExpression { get; set; }

        /// <summary>主表与明细保存后写入扩展字段：先主表，再明细行（TextData 记主表与主键）</summary>
        public void SaveExtendFields(T entity, ApplicationServiceBaseMultipleTableEntity multipleTableEntity)
        {
            SyncExtendDetailKeys(multipleTableEntity);
            string mainKey = GetEntityKeyValue(entity, typeof(T));
            // Main-table items come first; detail rows are appended after them, each tagged with
            // the main table name and key text.
            var items = BuildUpsertItems(typeof(T).Name, mainKey, multipleTableEntity.MainFields);
            // A detail type whose ExtendRows is null adds nothing.
            foreach (var item in multipleTableEntity.Data)
                foreach (var row in item.Value.ExtendRows ?? new List<ExtendDetailRowPayload>())
                    items.AddRange(BuildUpsertItems(item.Key.Name, row.DetailKeyValue, row.Fields, TableExtendFieldDb.MainKeyText(typeof(T).Name, mainKey)));
            BatchUpsertExtendFields(items, TableExtendFieldDb.GetDbServiceId());
        }
    }
}
