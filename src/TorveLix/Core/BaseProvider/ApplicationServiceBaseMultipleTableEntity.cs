/*
 * Carries the extension-field values of one save: the main table's name and fields and, per detail
 * entity type, a list of detail rows. Each row holds its key, field values, an add flag and its
 * entity. ClearExtendFields empties them so the object can be reused.
 */
namespace TorveLix.Core.BaseProvider
{
    /// <summary>一次保存的主表与明细表扩展字段</summary>
    public class ApplicationServiceBaseMultipleTableEntity
    {
        public string MainTableName { get; set; }
        public Dictionary<string, object> MainFields { get; set; }
        /// <summary>明细实体类型 → 该明细表的数据</summary>
        public Dictionary<Type, EntityData> Data { get; } = new Dictionary<Type, EntityData>();

        public void ClearExtendFields()
        {
            MainTableName = null;
            MainFields = null;
            // Detail types stay in Data and only their row lists are emptied; a null row list is
            // skipped.
            foreach (var item in Data.Values) item.ExtendRows?.Clear();
        }
    }

    public class EntityData
    {
        public List<ExtendDetailRowPayload> ExtendRows { get; set; }
    }

    /// <summary>明细行的扩展字段值</summary>
    public class ExtendDetailRowPayload
    {
        public Dictionary<string, object> Fields { get; set; }
        public string DetailKeyValue { get; set; }
        public bool IsAdd { get; set; }
        public object DetailEntity { get; set; }
    }
}
