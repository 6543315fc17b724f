/*
 * Reads the RateLimiting configuration section and, when Enabled is true, registers ASP.NET Core
 * rate limiting with an optional global fixed-window limiter per client IP and a named per-path
 * policy. Endpoint entries are flattened once at startup into a case-insensitive dictionary from
 * path to limits. The policy's partition callback reads that dictionary on each request. Rejected
 * requests get status 429 with a JSON body.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.RateLimiting;

namespace TorveLix.Core.BackgroundServices;

public static class RateLimiterExtensions
{
    public static IServiceCollection AddConfigurableRateLimiter(this WebApplicationBuilder builder)
    {
        var rateLimitSection = builder.Configuration.GetSection("RateLimiting");
        if (rateLimitSection == null)
            return builder.Services;

        // A missing Enabled key reads as false, so limiting stays off unless it is set explicitly.
        var enabled = rateLimitSection.GetValue<bool>("Enabled");
        if (!enabled)
            return builder.Services;

        var globalEnabled = rateLimitSection.GetValue<bool>("Global:Enabled");
        // A missing PermitLimit becomes 0, which keeps the global limiter from being installed by
        // the check further down.
        var globalPermitLimit = rateLimitSection.GetValue<int?>("Global:PermitLimit") ?? 0;
        var globalWindowSeconds = rateLimitSection.GetValue<int?>("Global:WindowSeconds") ?? 60;
        var globalQueueLimit = rateLimitSection.GetValue<int?>("Global:QueueLimit") ?? 0;

        var endpointRules = new Dictionary<string, (int PermitLimit, int WindowSeconds, int QueueLimit)>(StringComparer.OrdinalIgnoreCase);
        foreach (var endpointSection in rateLimitSection.GetSection("Endpoints").GetChildren())
        {
            // When both keys exist, Paths is used and Path is ignored.
            var pathText = (endpointSection.GetValue<string>("Paths") ?? endpointSection.GetValue<string>("Path") ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(pathText))
                continue;

            var permitLimit = endpointSection.GetValue<int?>("PermitLimit") ?? 0;
            var windowSeconds = endpointSection.GetValue<int?>("WindowSeconds") ?? 60;
            var queueLimit = endpointSection.GetValue<int?>("QueueLimit") ?? 0;
            // Entries without a positive PermitLimit add no rule, so their paths fall through to
            // the no-limit partition.
            if (permitLimit <= 0)
                continue;

            // Items are trimmed and given a leading slash, so "api/login, /api/register" becomes
            // "/api/login" and "/api/register".
            foreach (var path in pathText
                         .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                         .Select(p => p.StartsWith('/') ? p : $"/{p}")
                         .ToList())
            {
                if (string.IsNullOrWhiteSpace(path))
                    continue;

                // A path listed in several entries keeps the limits of the last one, and matching
                // ignores case because of the dictionary's comparer.
                endpointRules[path] = (permitLimit, windowSeconds, queueLimit);
            }
        }

        builder.Services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            options.OnRejected = (context, token) =>
            {
                context.HttpContext.Response.ContentType = "application/json";
                return new ValueTask(context.HttpContext.Response.WriteAsync(
                    "{\"message\":\"请求过于频繁\",\"status\":false,\"code\":429}",
                    token));
            };

            // The global limiter is applied only when its own Enabled flag is true and its
            // PermitLimit is positive.
            if (globalEnabled && globalPermitLimit > 0)
            {
                options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(httpContext =>
                {
                    // Each remote IP gets its own window, and requests with no known address all
                    // share the "unknown" window.
                    var partitionKey = httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
                    return RateLimitPartition.GetFixedWindowLimiter(partitionKey, _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = globalPermitLimit,
                        Window = TimeSpan.FromSeconds(globalWindowSeconds),
                        QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                        QueueLimit = globalQueueLimit,
                        AutoReplenishment = true
                    });
                });
            }

            // As a named policy, this limits only endpoints that opt in to "endpoint-path". Other
            // requests pass through it only with the global limiter.
            options.AddPolicy("endpoint-path", httpContext =>
            {
                var path = httpContext.Request.Path.Value ?? string.Empty;
                if (string.IsNullOrEmpty(path))
                    return RateLimitPartition.GetNoLimiter("empty-path");

                // The lookup is an exact match on the request path, without the query string. A
                // path with no configured rule gets an unlimited partition.
                if (!endpointRules.TryGetValue(path, out var rule))
                    return RateLimitPartition.GetNoLimiter("no-rule");

                // The key joins path and IP, so each client has its own window per path. For
                // example, with PermitLimit 5 and WindowSeconds 60, a sixth request within the
                // minute waits in a queue of at most QueueLimit requests and is otherwise
                // rejected.
                var partitionKey = $"{path}:{httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown"}";
                return RateLimitPartition.GetFixedWindowLimiter(partitionKey, _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = rule.PermitLimit,
                    Window = TimeSpan.FromSeconds(rule.WindowSeconds),
                    QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                    QueueLimit = rule.QueueLimit,
                    AutoReplenishment = true
                });
            });
        });

        return builder.Services;
    }
}
