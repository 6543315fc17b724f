/*
 * Plain user record that UserContext fills from Sys_User; Enable equal to 1 marks an enabled user.
 */
namespace TorveLix.Core.ManageUser
{
    public class UserInfo
    {
        public int User_Id { get; set; }
        public string UserName { get; set; }
        public string UserTrueName { get; set; }
        public int Enable { get; set; }
        public string Token { get; set; }
    }
}
