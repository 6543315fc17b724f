namespace TorveLix.Entity.SystemModels
{
    /// <summary>实体基类：SysDbContext 按此类型登记模型</summary>
    public abstract class BaseEntity
    {
    }
}
