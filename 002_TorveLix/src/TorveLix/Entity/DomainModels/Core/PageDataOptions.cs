namespace TorveLix.Entity.DomainModels
{
    /// <summary>表格查询参数</summary>
    public class PageDataOptions
    {
        public string TableName { get; set; }
        public int Page { get; set; }
        public int Rows { get; set; }
        public string Sort { get; set; }
        public string Order { get; set; }
        /// <summary>查询条件：List&lt;SearchParameters&gt; 的 json</summary>
        public string Wheres { get; set; }
        public List<SearchParameters> Filter { get; set; }
        public bool Export { get; set; }
        public object Value { get; set; }
        public string DetailTable { get; set; }
        public string[] Columns { get; set; }
    }

    public class SearchParameters
    {
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>=、like、in、&gt;=、&lt;=、isnull ...</summary>
        public string DisplayType { get; set; }
    }

    public class PageGridData<T>
    {
        public List<T> rows { get; set; }
        public int total { get; set; }
    }
}
