/*
 * Generic key/value pair; both parts can still be set after construction.
 */
namespace TorveLix.Entity.BaseModel
{
    /// <summary>键值对（下拉等列表用）</summary>
    public class bm<TKey, TValue>
    {
        public bm(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; set; }

        public TValue Value { get; set; }
    }
}
