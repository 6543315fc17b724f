/*
 * Checks which callers the license-admin attribute lets through to a probe controller hosted on a
 * MySQL-backed test host. Call sends one GET with an optional Authorization header and an optional
 * extra token header, and returns only the status code.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using TorveLix.Core.Licensing;
using Xunit;

namespace TorveLix.Tests.Licensing
{
    [LicenseAdmin]
    [Route("test/license-admin")]
    public class LicenseAdminProbeController : Controller
    {
        [HttpGet]
        public IActionResult Get() => Ok("ok");
    }

    public class LicenseAdminFilterTests
    {
        private static async Task<HttpStatusCode> Call(TestHost host, string header, string tokenHeader = null)
        {
            using var client = host.CreateClient();
            var request = new HttpRequestMessage(HttpMethod.Get, "/test/license-admin");
            if (header != null) request.Headers.TryAddWithoutValidation("Authorization", header);
            if (tokenHeader != null) request.Headers.TryAddWithoutValidation("X-Token", tokenHeader);
            return (await client.SendAsync(request)).StatusCode;
        }

        [Fact]
        public async Task AdminFilterRules()
        {
            var host = TestHost.For("MySql");
            // No header gives 401. A valid token for an ordinary account gives 403, and so does a
            // token for a disabled license_keeper account.
            Assert.Equal(HttpStatusCode.Unauthorized, await Call(host, null));
            string user = host.SaveUser(9101, "someone");
            Assert.Equal(HttpStatusCode.Forbidden, await Call(host, "Bearer " + user));
            string disabled = host.SaveUser(9102, "license_keeper", enable: 0);
            Assert.Equal(HttpStatusCode.Forbidden, await Call(host, "Bearer " + disabled));
            // Saving user 9103 again after its token was issued makes that first token answer 403.
            // Only the token from the latest save passes.
            string admin = host.SaveUser(9103, "admin");
            host.SaveUser(9103, "admin");
            Assert.Equal(HttpStatusCode.Forbidden, await Call(host, "Bearer " + admin));
            admin = host.SaveUser(9103, "admin");
            Assert.Equal(HttpStatusCode.OK, await Call(host, "Bearer " + admin));
            // The Bearer scheme is matched without regard to case.
            Assert.Equal(HttpStatusCode.OK, await Call(host, "bearer " + admin));
            // When TokenHeaderName is configured, the named header must carry the same token as
            // Authorization. A token that differs by one character is refused.
            host = TestHost.For("MySql", new() { ["TokenHeaderName"] = "X-Token" });
            Assert.Equal(HttpStatusCode.OK, await Call(host, "Bearer " + admin, admin));
            Assert.Equal(HttpStatusCode.Forbidden, await Call(host, "Bearer " + admin, admin + "x"));
        }
    }
}
