/*
 * Attribute for controller classes or actions whose constructor takes an ActionPermissionOptions
 * value; by default only one is allowed per target and it is inherited.
 */
using TorveLix.Core.Enums;

namespace TorveLix.Core.Filters
{
    /// <summary>接口所需的权限</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiActionPermissionAttribute : Attribute
    {
        public ApiActionPermissionAttribute(ActionPermissionOptions actionPermission)
        {
        }
    }
}
