/*
 * Chooses the query text for a table search: super admins get null, and every other user gets
 * selectSql back unchanged. tableName, filters and parameters do not affect the result.
 */
using Dapper;
using TorveLix.Core.ManageUser;
using TorveLix.Core.UserManager;

namespace TorveLix.Core.Tenancy
{
    /// <summary>
    /// 租户综合工具：SQL 查询处理。
    /// </summary>
    public static class TenancySqlManager
    {
        #region SQL 拼接

        /// <summary>
        /// 超级管理员返回 null，其他用户返回原查询 SQL。
        /// </summary>
        public static string GetSearchSqlQuery(
            this string tableName,
            string selectSql,
            System.Collections.Generic.List<Entity.DomainModels.SearchParameters> filters,
            DynamicParameters parameters)
        {
            // Callers must handle the null returned here.
            if (UserContext.Current.IsSuperAdmin)
                return null;

            return selectSql;
        }

        #endregion
    }
}
