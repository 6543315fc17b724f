using TorveLix.Core.Configuration;

namespace TorveLix.Core.WorkFlow
{
    public static class WorkFlowGeneric
    {
        /// <summary>多租户：按 DbServiceId 隔离数据</summary>
        public static bool IsTenancy => AppSetting.UseDynamicShareDB;
    }
}
