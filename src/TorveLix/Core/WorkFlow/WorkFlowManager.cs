/*
 * Checks whether the current user is an approver of a step by comparing the user's id, role ids or
 * department ids, as strings, with the step's comma-separated values.
 */
using TorveLix.Core.ManageUser;

namespace TorveLix.Core.WorkFlow
{
    public static class WorkFlowManager
    {
        /// <summary>当前用户是否是该节点的审批人（用户 id、所属角色或部门在 stepValue 中）</summary>
        public static bool CheckAuditUserValue(int? stepType, string stepValue)
        {
            if (string.IsNullOrEmpty(stepValue)) return false;
            // Empty entries are kept here, unlike in GetAuditUserIds; an empty entry simply never
            // matches.
            string[] values = stepValue.Split(',');
            UserContext user = UserContext.Current;
            // User and role ids must match exactly. Department ids ignore case, so an upper-case
            // Guid string still matches. Any other type returns false.
            return (StepType?)stepType switch
            {
                StepType.user => values.Contains(user.UserId.ToString()),
                StepType.role => user.RoleIds.Any(x => values.Contains(x.ToString())),
                StepType.department => user.DeptIds.Any(x => values.Contains(x.ToString(), StringComparer.OrdinalIgnoreCase)),
                _ => false
            };
        }

        public static List<int> GetAuditUserIds(int stepType, string stepValue) => WorkFlowGeneric.GetAuditUserIds(stepType, stepValue);
    }
}
