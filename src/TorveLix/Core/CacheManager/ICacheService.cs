namespace TorveLix.Core.CacheManager
{
    /// <summary>
    /// The owner must dispose it. For Add and AddObject, an expireSeconds of -1 means the entry
    /// never expires. Both ListDequeue overloads take from the front, so items leave in first-in,
    /// first-out order. Get returns null for a missing key only where the implementation does so.
    /// </summary>
    public interface ICacheService: IDisposable
    {

        /// <summary>
        ///  判断是否存在
        /// </summary>
        bool Exists(string key);
        /// <summary>
        /// 添加
        /// </summary>
        void LPush(string key, string val);

        /// <summary>
        /// 添加
        /// </summary>
        void RPush(string key, string val);

        /// <summary>
        /// 出队 FIFO(先进先出)
        /// </summary>
        object ListDequeue(string key);

        /// <summary>
        /// 出队 FIFO(先进先出)，并返回T类型的对象
        /// </summary>
        T ListDequeue<T>(string key) where T : class;

        /// <summary>
        /// 移除list
        /// </summary>
        void ListRemove(string key, int keepIndex);


        /// <summary>
        /// 添加任意对象并设置缓存过期（-1代表不设置）
        /// </summary>
        bool AddObject(string key, object value, int expireSeconds = -1, bool isSliding = false);

        /// <summary>
        /// 添加值并设置缓存过期（-1代表不设置）
        /// </summary>
        bool Add(string key, string value, int expireSeconds = -1, bool isSliding = false);

        /// <summary>
        ///  移除某一个缓存值
        /// </summary>
        bool Remove(string key);
        /// <summary>
        /// 批量移除缓存
        /// </summary>
        void RemoveAll(IEnumerable<string> keys);

        /// <summary>
        /// 获取某一个key的缓存
        /// </summary>
        T Get<T>(string key) where T : class;

        /// <summary>
        /// 获取单个key的值
        /// </summary>
        string Get(string key);
    }
}
