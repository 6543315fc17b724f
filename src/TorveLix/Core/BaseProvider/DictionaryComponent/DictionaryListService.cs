/*
 * Holds the dictionary rows in a static list that Reload swaps wholesale for a fresh read through
 * the given context. Until the first Reload the list is empty, not null.
 */
using TorveLix.Core.EFDbContext;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.BaseProvider.DictionaryComponent
{
    /// <summary>数据字典（Sys_DictionaryList）缓存，启动时装载</summary>
    public static class DictionaryListService
    {
        public static List<DictionaryList> DictionaryLists { get; private set; } = new List<DictionaryList>();

        public static void Reload(SysDbContext db) => DictionaryLists = db.Set<DictionaryList>().ToList();
    }
}
