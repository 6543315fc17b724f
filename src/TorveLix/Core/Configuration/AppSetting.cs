/*
 * Exposes configuration as static properties that Init fills once. The raw IConfiguration is kept
 * for lookups of each DbContext's type and connection under DbContexts:{name}. Until Init runs,
 * the properties keep their initial values and Configuration is null, so the lookup methods need
 * Init to have run.
 */
using Microsoft.Extensions.Configuration;

namespace TorveLix.Core.Configuration
{
    /// <summary>appsettings.json 的全局配置；启动时由 Init 装载，早于任何使用</summary>
    public static class AppSetting
    {
        public static IConfiguration Configuration { get; private set; }

        /// <summary>携带 token 的请求头</summary>
        public static string TokenHeaderName { get; private set; } = "Authorization";

        /// <summary>逻辑删除字段，为空时物理删除</summary>
        public static string LogicDelField { get; private set; }

        /// <summary>主键使用雪花 id</summary>
        public static bool UseSnow { get; private set; }

        public static bool UseSqlserver2008 { get; private set; }

        public static bool UseDynamicShareDB { get; private set; }

        /// <summary>租户字段</summary>
        public static string TenancyField { get; private set; }

        public static CreateMember CreateMember { get; private set; } = new CreateMember();

        public static ModifyMember ModifyMember { get; private set; } = new ModifyMember();

        public static Secret Secret { get; private set; } = new Secret();

        public static void Init(IConfiguration configuration)
        {
            Configuration = configuration;
            // A missing TokenHeaderName keeps the Authorization default.
            TokenHeaderName = configuration["TokenHeaderName"] ?? TokenHeaderName;
            LogicDelField = configuration["LogicDelField"];
            // GetValue<bool> gives false when the key is absent, as it does for the next two
            // flags.
            UseSnow = configuration.GetValue<bool>("UseSnow");
            UseSqlserver2008 = configuration.GetValue<bool>("UseSqlserver2008");
            UseDynamicShareDB = configuration.GetValue<bool>("UseDynamicShareDB");
            // An empty TenancyField is stored as null, so a null check covers both cases.
            TenancyField = string.IsNullOrEmpty(configuration["TenancyField"]) ? null : configuration["TenancyField"];
            // Missing sections still give non-null objects whose field names are null.
            CreateMember = configuration.GetSection("CreateMember").Get<CreateMember>() ?? new CreateMember();
            ModifyMember = configuration.GetSection("ModifyMember").Get<ModifyMember>() ?? new ModifyMember();
            Secret = configuration.GetSection("Secret").Get<Secret>() ?? new Secret();
        }

        public static IConfigurationSection GetSection(string key) => Configuration.GetSection(key);

        /// <summary>DbContext 名称对应的数据库类型："MySql"、"PgSql"、"MsSql"</summary>
        public static string GetDbType(string dbContextName) => Configuration[$"DbContexts:{dbContextName}:DbType"];

        /// <summary>
        /// Returns null when the name has no Connection entry.
        /// </summary>
        public static string GetConnectionString(string dbContextName) => Configuration[$"DbContexts:{dbContextName}:Connection"];
    }

    /// <summary>
    /// Names of the entity properties that receive the user id, the user name and the timestamp.
    /// </summary>
    public class CreateMember
    {
        public string UserIdField { get; set; }
        public string UserNameField { get; set; }
        public string DateField { get; set; }
    }

    /// <summary>
    /// Same three field names, bound from the ModifyMember section.
    /// </summary>
    public class ModifyMember : CreateMember
    {
    }

    /// <summary>
    /// Bound from the Secret section; values stay null when unset.
    /// </summary>
    public class Secret
    {
        public string JWT { get; set; }
        public string Issuer { get; set; }
        public string Audience { get; set; }
    }
}
