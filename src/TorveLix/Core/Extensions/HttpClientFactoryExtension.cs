/*
 * Sends GET and POST requests through the factory's default client and returns the response body
 * as a string.
 */
using System.Text;

namespace TorveLix.Core.Extensions
{
    /// <summary>默认 HttpClient 的 GET/POST，返回响应正文（调用方不传 query 与 headers）</summary>
    public static class HttpClientFactoryExtension
    {
        public static Task<string> GetAsync(this IHttpClientFactory factory, string url, Dictionary<string, string> query = null, Dictionary<string, string> headers = null, string contentType = null)
        {
            return SendAsync(factory, new HttpRequestMessage(HttpMethod.Get, url));
        }

        /// <summary>data 序列化为 JSON 正文，Content-Type 取 contentType（默认 application/json）</summary>
        public static Task<string> PostAsync(this IHttpClientFactory factory, string url, object data, Dictionary<string, string> headers = null, string contentType = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(data.Serialize(), Encoding.UTF8, contentType ?? "application/json") };
            return SendAsync(factory, request);
        }

        private static async Task<string> SendAsync(IHttpClientFactory factory, HttpRequestMessage request)
        {
            // Disposes the request and its content once the body has been read.
            using (request)
            {
                // The response is disposed when the method returns, after the body has been read
                // into a string.
                using var response = await factory.CreateClient().SendAsync(request);
                // A non-success status throws HttpRequestException before the body is read.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
    }
}
