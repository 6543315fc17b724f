/*
 * JSON helpers, lenient conversions from arbitrary objects, and stamping of creator or modifier
 * fields on entities or dictionaries, using the field names from AppSetting. Entity stamps use the
 * given user, else the current user, else an empty UserInfo.
 */
using Newtonsoft.Json;
using TorveLix.Core.Configuration;
using TorveLix.Core.ManageUser;

namespace TorveLix.Core.Extensions
{
    public static class ObjectExtension
    {
        public static string Serialize(this object obj) => JsonConvert.SerializeObject(obj);

        /// <summary>
        /// Null or empty JSON gives default instead of throwing.
        /// </summary>
        public static T DeserializeObject<T>(this string json) => string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json);

        /// <summary>
        /// Parses the text form, so 5, "5" and 5L give 5, while null, "5.0" and "abc" give 0.
        /// </summary>
        public static int GetInt(this object obj) => obj != null && int.TryParse(obj.ToString(), out int value) ? value : 0;

        public static bool GetBool(this object obj)
        {
            string s = obj?.ToString();
            // "true" and "false" parse in any case; otherwise only "1" is true, so 1 gives true
            // and null gives false.
            return bool.TryParse(s, out bool value) ? value : s == "1";
        }

        /// <summary>
        /// Null or unparsable input gives null.
        /// </summary>
        public static Guid? GetGuid(this object obj) => Guid.TryParse(obj?.ToString(), out Guid value) ? value : null;

        /// <summary>写入创建人 id、创建人、创建时间（AppSetting.CreateMember 的字段）</summary>
        public static Dictionary<string, object> SetCreateDefaultVal(this Dictionary<string, object> data) => SetMember(data, AppSetting.CreateMember);

        /// <summary>写入修改人 id、修改人、修改时间（AppSetting.ModifyMember 的字段）</summary>
        public static Dictionary<string, object> SetModifyDefaultVal(this Dictionary<string, object> data) => SetMember(data, AppSetting.ModifyMember);

        /// <summary>按 AppSetting.CreateMember 的字段写入实体的创建人 id、创建人、创建时间</summary>
        public static T SetCreateDefaultVal<T>(this T entity, UserInfo userInfo = null) => SetMember(entity, AppSetting.CreateMember, userInfo);

        /// <summary>
        /// Works like SetCreateDefaultVal but takes the ModifyMember field names.
        /// </summary>
        public static T SetModifyDefaultVal<T>(this T entity, UserInfo userInfo = null) => SetMember(entity, AppSetting.ModifyMember, userInfo);

        private static T SetMember<T>(T entity, CreateMember member, UserInfo userInfo)
        {
            userInfo ??= UserContext.Current?.UserInfo ?? new UserInfo();
            // The lookup ignores case, and an unset field name or a missing property makes the
            // write do nothing; a value of the wrong type makes SetValue throw.
            void Set(string field, object value) => typeof(T).GetProperty(field ?? "", System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.SetValue(entity, value);
            Set(member?.UserIdField, userInfo.User_Id);
            Set(member?.UserNameField, userInfo.UserTrueName);
            // Stamps local time.
            Set(member?.DateField, DateTime.Now);
            return entity;
        }

        private static Dictionary<string, object> SetMember(Dictionary<string, object> data, CreateMember member)
        {
            UserContext user = UserContext.Current;
            // Only configured field names are written, and existing keys are overwritten; with no
            // current user the id becomes 0 and the name null.
            if (!string.IsNullOrEmpty(member?.UserIdField)) data[member.UserIdField] = user?.UserId ?? 0;
            if (!string.IsNullOrEmpty(member?.UserNameField)) data[member.UserNameField] = user?.UserInfo.UserTrueName;
            if (!string.IsNullOrEmpty(member?.DateField)) data[member.DateField] = DateTime.Now;
            return data;
        }
    }
}
