/*
 * Carries a request timestamp, a write flag and a get-only HttpContext for one request.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace TorveLix.Core.Services
{
    public class ActionObserver
    {
        public DateTime RequestDate { get; set; }
        public bool IsWrite { get; set; }

        public HttpContext HttpContext { get; }
    }
}
