namespace TorveLix.Core.Configuration
{
    /// <summary>
    /// SysConfig表里config_name的稳定键名。改动会导致配置与代码对不上，请勿随意重命名。
    /// </summary>
    public static class GlobalConfigKeys
    {
        /// <summary>loginController 登录策略</summary>
        public struct Login
        {
            /// <summary>验证码开关 0/1</summary>
            public const string LoginCode = "loginCode";
            /// <summary>允许连续失败次数（0=禁用锁定）</summary>
            public const string FailTimes = "failTimes";
            /// <summary>锁定时长（分钟）</summary>
            public const string LockMin = "lockMin";
        }

        /// <summary>pwdController 密码策略</summary>
        public struct Pwd
        {
            /// <summary>启用密码策略 0/1</summary>
            public const string EnablePwd = "enablePwd";
            /// <summary>禁止密码包含登录名 0/1</summary>
            public const string NoUserName = "noUserName";
            /// <summary>禁止弱密码 0/1</summary>
            public const string NoWeak = "noWeak";
            /// <summary>弱密码清单（逗号分隔）</summary>
            public const string WeakPwd = "weakPwd";
            /// <summary>最小长度</summary>
            public const string MinLen = "minLen";
            /// <summary>最大长度</summary>
            public const string MaxLen = "maxLen";
            /// <summary>默认密码</summary>
            public const string DefaultPwd = "defaultPwd";
            /// <summary>密码强度：none/letterNum/mixed</summary>
            public const string Strength = "strength";
            /// <summary>强度：无要求（纯数字也可以）</summary>
            public const string StrengthNone = "none";
            /// <summary>强度：需字母+数字</summary>
            public const string StrengthLetterNum = "letterNum";
            /// <summary>强度：字母+数字+特殊字符</summary>
            public const string StrengthMixed = "mixed";
        }
    }
}
