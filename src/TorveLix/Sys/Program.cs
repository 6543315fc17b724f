/*
 * Configures and starts the web host. It loads settings and registers JWT bearer authentication,
 * SysDbContext, the user context, modules, background and hosted services, SignalR, monitoring and
 * controllers. Before serving, it uses one scope to create missing tables and reload
 * TableColumnContext, DictionaryListService and IdentityCode from the database, then builds
 * WorkFlowContainer and runs LicenseRuntime.CheckEntityContract. Only after that does it add
 * authentication, authorization, optional rate limiting, the controllers and the two hubs.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using TorveLix.Core.BackgroundServices;
using TorveLix.Core.Configuration;
using TorveLix.Core.BaseProvider.DictionaryComponent;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions.AutofacManager;
using TorveLix.Core.Filters;
using TorveLix.Core.Licensing;
using TorveLix.Core.Log;
using TorveLix.Core.ManageUser;
using TorveLix.Core.WorkFlow;
using TorveLix.Core.Models;
using TorveLix.Core.PerformanceMonitor;
using TorveLix.Core.SignalR;
using TorveLix.Core.UserManager;

// EPPlus draws image columns through System.Drawing.Common 6 (libgdiplus on Linux)
AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
var builder = WebApplication.CreateBuilder(args);
// Runs before the registrations because they read AppSetting, as the JWT options below do through
// AppSetting.Secret.
AppSetting.Init(builder.Configuration);

builder.Services.AddHttpContextAccessor();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
{
    // Keeps claim types as written in the token, so a "sub" claim stays "sub" instead of being
    // mapped to a longer ClaimTypes name.
    options.MapInboundClaims = false;
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = AppSetting.Secret.Issuer,
        ValidAudience = AppSetting.Secret.Audience,
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(AppSetting.Secret.JWT))
    };
    // SignalR connections from browsers carry the token as ?access_token=
    options.Events = new JwtBearerEvents
    {
        OnMessageReceived = context =>
        {
            // Only requests under /hub/message take a token from the access_token query value;
            // other paths, /hubs/performanceMonitor included, get none from this handler.
            if (context.HttpContext.Request.Path.StartsWithSegments("/hub/message")) context.Token ??= context.Request.Query["access_token"];
            return Task.CompletedTask;
        }
    };
});
builder.Services.AddDbContext<SysDbContext>();
// Code that asks for the base DbContext gets the same scoped SysDbContext instance.
builder.Services.AddScoped<DbContext>(sp => sp.GetRequiredService<SysDbContext>());
builder.Services.AddScoped<UserContext>();
builder.Services.AddModule();
builder.AddBackgroundServices();
builder.Services.AddSignalR().AddNewtonsoftJsonProtocol();
builder.Services.AddMonitor(builder);
builder.Services.AddHttpClient();
builder.Services.AddSingleton<WechatChannel>();
builder.Services.AddHostedService<WechatBackgroundService>();
builder.Services.AddSingleton<ActionChangeChannel>();
builder.Services.AddScoped<ActionChangeLog>();
builder.Services.AddHostedService<ActionChangeBackgroundService>();
builder.Services.AddControllersWithViews(options => options.Filters.Add<ActionExecuteFilter>()).AddNewtonsoftJson();

var app = builder.Build();
TorveLix.Core.Utilities.HttpContext.Configure(app.Services.GetRequiredService<IHttpContextAccessor>());
// SysDbContext is scoped, so it is resolved inside a scope that disposes the context once the
// startup work is done.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<SysDbContext>();
    // Creates the tables first so the reloads below find them.
    db.CreateMissingTables();
    TableColumnContext.Reload(db);
    DictionaryListService.Reload(db);
    IdentityCode.Reload(db);
}
WorkFlowContainer.Build();
LicenseRuntime.CheckEntityContract();

app.UseAuthentication();
app.UseAuthorization();
// A missing RateLimiting:Enabled key reads as false, which leaves rate limiting off.
bool rateLimiting = builder.Configuration.GetValue<bool>("RateLimiting:Enabled");
if (rateLimiting) app.UseRateLimiter();
var controllers = app.MapControllers();
if (rateLimiting) controllers.RequireRateLimiting("endpoint-path");
app.MapHub<PerformanceMonitorSignalR>("/hubs/performanceMonitor");
app.MapHub<MessageHub>("/hub/message");
app.Run();

public partial class Program { }
