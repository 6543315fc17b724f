/*
 * Marks an entity class with the name of the database it belongs to.
 */
namespace TorveLix.Entity.AttributeManager
{
    /// <summary>实体所在库（DbContext 名称）</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EntityAttribute : Attribute
    {
        public string DBServer { get; set; }
    }
}
