/*
 * Hub endpoint for performance monitoring; it defines no client-callable methods, and its connect
 * and disconnect overrides only defer to the base Hub, so any messages reach clients through code
 * outside this class.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;

namespace TorveLix.Core.PerformanceMonitor
{
    public class PerformanceMonitorSignalR : Hub
    {
        private readonly ILogger<PerformanceMonitorSignalR> _logger;

        public PerformanceMonitorSignalR(ILogger<PerformanceMonitorSignalR> logger)
        {
            _logger = logger;
        }

        public override Task OnConnectedAsync()
        {
            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            return base.OnDisconnectedAsync(exception);
        }
    }
}
