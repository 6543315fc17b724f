/*
 * Carries one template message for a list of openids, together with its template data.
 */
namespace TorveLix.Core.WeChat
{
    /// <summary>公众号模板消息：发给每个 openid</summary>
    public class QueueMessage
    {
        public List<string> unionOpenids { get; set; }

        public string TempalteId { get; set; }

        /// <summary>模板数据，如 MessageTemplateSendDataDto</summary>
        public object Data { get; set; }

        /// <summary>
        /// A null list gives "T1:" for template T1; otherwise the result looks like "T1:a,b".
        /// </summary>
        public override string ToString() => $"{TempalteId}:{string.Join(",", unionOpenids ?? new List<string>())}";
    }
}
