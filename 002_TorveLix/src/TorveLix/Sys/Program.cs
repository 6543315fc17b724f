using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using TorveLix.Core.Configuration;
using TorveLix.Core.BaseProvider.DictionaryComponent;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions.AutofacManager;
using TorveLix.Core.Licensing;
using TorveLix.Core.ManageUser;
using TorveLix.Core.Models;
using TorveLix.Core.UserManager;

// EPPlus draws image columns through System.Drawing.Common 6 (libgdiplus on Linux)
AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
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
});
builder.Services.AddDbContext<SysDbContext>();
builder.Services.AddScoped<UserContext>();
builder.Services.AddModule();
builder.Services.AddControllers().AddNewtonsoftJson();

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
LicenseRuntime.CheckEntityContract();

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program { }
