using Newtonsoft.Json;
using TorveLix.Core.Configuration;
using TorveLix.Core.ManageUser;

namespace TorveLix.Core.Extensions
{
    public static class ObjectExtension
    {
        public static string Serialize(this object obj) => JsonConvert.SerializeObject(obj);

        public static T DeserializeObject<T>(this string json) => string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json);

        public static int GetInt(this object obj) => obj != null && int.TryParse(obj.ToString(), out int value) ? value : 0;

        public static bool GetBool(this object obj)
        {
            string s = obj?.ToString();
            return bool.TryParse(s, out bool value) ? value : s == "1";
        }

        public static Guid? GetGuid(this object obj) => Guid.TryParse(obj?.ToString(), out Guid value) ? value : null;

        /// <summary>写入创建人 id、创建人、创建时间（AppSetting.CreateMember 的字段）</summary>
        public static Dictionary<string, object> SetCreateDefaultVal(this Dictionary<string, object> data) => SetMember(data, AppSetting.CreateMember);

        /// <summary>写入修改人 id、修改人、修改时间（AppSetting.ModifyMember 的字段）</summary>
        public static Dictionary<string, object> SetModifyDefaultVal(this Dictionary<string, object> data) => SetMember(data, AppSetting.ModifyMember);

        private static Dictionary<string, object> SetMember(Dictionary<string, object> data, CreateMember member)
        {
            UserContext user = UserContext.Current;
            if (!string.IsNullOrEmpty(member?.UserIdField)) data[member.UserIdField] = user?.UserId ?? 0;
            if (!string.IsNullOrEmpty(member?.UserNameField)) data[member.UserNameField] = user?.UserInfo.UserTrueName;
            if (!string.IsNullOrEmpty(member?.DateField)) data[member.DateField] = DateTime.Now;
            return data;
        }
    }
}
