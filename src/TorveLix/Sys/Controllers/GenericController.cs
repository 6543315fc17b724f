/*
 * Exposes the generic table API under api/generic. Each action passes its request to the provider
 * returned by the injected factory's Provider property and wraps the result: as JSON for the data
 * actions, and as an xlsx download for Export and DownLoadTemplate.
 */
using Microsoft.AspNetCore.Mvc;
using TorveLix.Core.Generic;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Sys.Controllers
{
    /// <summary>按 Sys_TableInfo/Sys_TableColumn 配置的通用表接口；表名取自 body 的 TableName 或 ?tableName=</summary>
    [Route("api/generic")]
    public class GenericController : GenericBaseController
    {
        /// <summary>
        /// Content type of an xlsx workbook, shared by both file responses.
        /// </summary>
        private const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        private readonly IGenericDbProviderFactory _factory;

        public GenericController(IGenericDbProviderFactory factory)
        {
            _factory = factory;
        }

        [HttpPost("getPageData")]
        public async Task<IActionResult> GetPageData([FromBody] PageDataOptions options) => Json(await _factory.Provider.GetPageDataAsync(options));

        [HttpPost("getDetailPage")]
        public async Task<IActionResult> GetDetailPage([FromBody] PageDataOptions options) => Json(await _factory.Provider.GetDetailPageAsync(options));

        [HttpPost("add")]
        public async Task<IActionResult> Add([FromBody] SaveModel saveModel) => Json(await _factory.Provider.AddAsync(saveModel));

        [HttpPost("update")]
        public async Task<IActionResult> Update([FromBody] SaveModel saveModel) => Json(await _factory.Provider.UpdateAsync(saveModel));

        /// <summary>
        /// The body is a JSON array of keys of any type, such as [1,2]; it reaches the provider as
        /// a List&lt;object&gt;.
        /// </summary>
        [HttpPost("del")]
        public async Task<IActionResult> Del([FromBody] object[] keys) => Json(await _factory.Provider.DelAsync(keys.ToList()));

        /// <summary>
        /// The files bind by the form field name fileInput, not from a JSON body.
        /// </summary>
        [HttpPost("upload")]
        public async Task<IActionResult> Upload(List<IFormFile> fileInput) => Json(await _factory.Provider.UploadAsync(fileInput));

        [HttpPost("export")]
        public async Task<IActionResult> Export([FromBody] PageDataOptions options) =>
            File(await _factory.Provider.ExportAsync(options), Xlsx, options.TableName + ".xlsx");

        /// <summary>
        /// Not async: the provider's result goes straight to File, and the file name comes from the
        /// tableName query value.
        /// </summary>
        [HttpGet("downLoadTemplate")]
        public IActionResult DownLoadTemplate([FromQuery] string tableName) => File(_factory.Provider.DownLoadTemplateAsync(), Xlsx, tableName + ".xlsx");

        [HttpPost("import")]
        public async Task<IActionResult> Import(List<IFormFile> fileInput) => Json(await _factory.Provider.ImportAsync(fileInput));

        [HttpPost("audit")]
        public async Task<IActionResult> Audit([FromBody] object[] id, [FromQuery] int? auditStatus, [FromQuery] string auditReason) =>
            Json(await _factory.Provider.AuditAsync(id, auditStatus, auditReason));
    }
}
