/*
 * Per-request view of the signed-in user. The user id comes from the token's user_id claim, and
 * the user row, role ids and department ids are read from SysDbContext on first use and then
 * cached for the rest of the scoped instance's life. Static members read the ambient HttpContext,
 * so they give null outside a request.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TorveLix.Core.EFDbContext;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.ManageUser
{
    /// <summary>当前请求的用户：由 token 中的用户 id 从 Sys_User 读出，按请求注册为 scoped</summary>
    public class UserContext
    {
        /// <summary>token 中保存用户 id 的 claim</summary>
        public const string UserIdClaim = "user_id";

        /// <summary>token 中保存租户（服务）id 的 claim</summary>
        public const string ServiceIdClaim = "service_id";

        /// <summary>超级管理员角色 id</summary>
        public const int SuperAdminRoleId = 1;

        private readonly IHttpContextAccessor _accessor;
        private readonly SysDbContext _db;
        private UserInfo _userInfo;
        private List<int> _roleIds;
        private List<Guid> _deptIds;

        public UserContext(IHttpContextAccessor accessor, SysDbContext db)
        {
            _accessor = accessor;
            _db = db;
        }

        /// <summary>
        /// Null when there is no current HttpContext, or when no UserContext is registered.
        /// </summary>
        public static UserContext Current => Utilities.HttpContext.Current?.RequestServices.GetService<UserContext>();

        /// <summary>
        /// Null when the service_id claim is missing or is not a GUID.
        /// </summary>
        public static Guid? CurrentServiceId =>
            Guid.TryParse(Utilities.HttpContext.Current?.User.FindFirst(ServiceIdClaim)?.Value, out Guid id) ? id : null;

        /// <summary>
        /// Parsed again on each access; 0 when the claim is missing or not an integer.
        /// </summary>
        public int UserId => int.TryParse(_accessor.HttpContext?.User.FindFirst(UserIdClaim)?.Value, out int id) ? id : 0;

        /// <summary>
        /// When no row matches, an empty UserInfo (User_Id 0, Enable 0) is cached, so IsSuperAdmin
        /// is then false.
        /// </summary>
        public UserInfo UserInfo => _userInfo ??= _db.Set<Sys_User>().Where(x => x.User_Id == UserId)
            .Select(s => new UserInfo { User_Id = s.User_Id, UserName = s.UserName, UserTrueName = s.UserTrueName, Enable = s.Enable, Token = s.Token })
            .FirstOrDefault() ?? new UserInfo();

        public string UserTrueName => UserInfo.UserTrueName;

        /// <summary>
        /// Only enabled links (Enable equal to 1) count, and the list is cached after the first
        /// query.
        /// </summary>
        public List<int> RoleIds => _roleIds ??= _db.Set<Sys_UserRole>().Where(x => x.UserId == UserId && x.Enable == 1).Select(s => s.RoleId).ToList();

        public List<Guid> DeptIds => _deptIds ??= _db.Set<Sys_UserDepartment>().Where(x => x.UserId == UserId && x.Enable == 1).Select(s => s.DepartmentId).ToList();

        /// <summary>启用的用户属于超级管理员角色（Role_Id = 1）</summary>
        public bool IsSuperAdmin => UserInfo.Enable == 1 && RoleIds.Contains(SuperAdminRoleId);
    }
}
