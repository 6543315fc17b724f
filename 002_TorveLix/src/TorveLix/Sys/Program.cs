using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using TorveLix.Core.Configuration;
using TorveLix.Core.BaseProvider.DictionaryComponent;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions.AutofacManager;
using TorveLix.Core.Licensing;
using TorveLix.Core.ManageUser;
using TorveLix.Core.SignalR;
using TorveLix.Core.WorkFlow;
using TorveLix.Core.Models;
using TorveLix.Core.UserManager;

var builder = WebApplication.CreateBuilder(args);
AppSetting.Init(builder.Configuration);

builder.Services.AddHttpContextAccessor();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
{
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
            if (context.HttpContext.Request.Path.StartsWithSegments("/hub/message")) context.Token ??= context.Request.Query["access_token"];
            return Task.CompletedTask;
        }
    };
});
builder.Services.AddDbContext<SysDbContext>();
builder.Services.AddScoped<UserContext>();
builder.Services.AddModule();
builder.Services.AddControllers().AddNewtonsoftJson();
builder.Services.AddSignalR();
// issue 5: until issue 4 joins BackgroundServices (AddBackgroundServices)
builder.Services.AddSingleton<TorveLix.Core.BackgroundServices.mail.IMailService, TorveLix.Core.BackgroundServices.mail.MailService>();
builder.Services.AddHostedService<TorveLix.Core.BackgroundServices.mail.MailBackgroundService>();

var app = builder.Build();
TorveLix.Core.Utilities.HttpContext.Configure(app.Services.GetRequiredService<IHttpContextAccessor>());
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<SysDbContext>();
    db.CreateMissingTables();
    TableColumnContext.Reload(db);
    DictionaryListService.Reload(db);
    IdentityCode.Reload(db);
}
WorkFlowContainer.Build();
LicenseRuntime.CheckEntityContract();

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapHub<MessageHub>("/hub/message");
app.Run();

public partial class Program { }
