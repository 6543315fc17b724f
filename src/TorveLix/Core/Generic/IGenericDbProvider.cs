/*
 * Contract for table-driven data work on the currently selected table: paging main or detail
 * grids, adding, updating, deleting by key, uploading, exporting, importing templates and
 * auditing. IGenericDbProviderFactory hands out the provider for that table.
 */
using Microsoft.AspNetCore.Http;
using TorveLix.Core.Utilities;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.Generic
{
    /// <summary>按 Sys_TableInfo/Sys_TableColumn 配置对当前表（GenericTableAsyncLocal）做增删改查</summary>
    public interface IGenericDbProvider
    {
        Task<PageGridData<dynamic>> GetPageDataAsync(PageDataOptions options, bool isDetail = false);
        Task<PageGridData<dynamic>> GetDetailPageAsync(PageDataOptions options);
        Task<WebResponseContent> AddAsync(SaveModel saveModel);
        Task<WebResponseContent> UpdateAsync(SaveModel saveModel);
        Task<WebResponseContent> DelAsync(List<object> keys, bool delDetail = true);
        Task<WebResponseContent> UploadAsync(List<IFormFile> files);
        Task<byte[]> ExportAsync(PageDataOptions loadData);
        /// <summary>
        /// Returns the template bytes directly rather than a Task.
        /// </summary>
        byte[] DownLoadTemplateAsync();
        Task<WebResponseContent> ImportAsync(List<IFormFile> fileInput);
        /// <summary>
        /// id carries the keys of the rows to audit, and auditStatus may be null.
        /// </summary>
        Task<WebResponseContent> AuditAsync(object[] id, int? auditStatus, string auditReason);
    }

    public interface IGenericDbProviderFactory
    {
        /// <summary>当前表的 provider</summary>
        IGenericDbProvider Provider { get; }
    }
}
