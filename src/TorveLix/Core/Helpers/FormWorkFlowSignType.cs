/*
 * Three insertion positions with implicit values 0, 1 and 2 in declaration order.
 */
namespace TorveLix.Core.Helpers
{
    /// <summary>加签方式：当前节点、节点前、节点后</summary>
    public enum FormWorkFlowSignType
    {
        current,
        before,
        after
    }
}
