using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using TorveLix.Core.Configuration;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Licensing;
using TorveLix.Core.ManageUser;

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
builder.Services.AddControllers().AddNewtonsoftJson();

var app = builder.Build();
TorveLix.Core.Utilities.HttpContext.Configure(app.Services.GetRequiredService<IHttpContextAccessor>());
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<SysDbContext>().CreateMissingTables();
LicenseRuntime.CheckEntityContract();

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program { }
