/*
 * Permission kinds an action can require, numbered from zero upward.
 */
namespace TorveLix.Core.Enums
{
    /// <summary>接口权限，None 不校验</summary>
    public enum ActionPermissionOptions
    {
        None = 0,
        Search,
        Add,
        Update,
        Delete,
        Import,
        Export,
        Upload,
        Audit
    }
}
