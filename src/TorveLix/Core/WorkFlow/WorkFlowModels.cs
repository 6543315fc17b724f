/*
 * Enums and small payloads shared by the flow code.
 */
namespace TorveLix.Core.WorkFlow
{
    /// <summary>审核状态：0 待审（节点未审），2 审批中</summary>
    public enum AuditStatus
    {
        /// <summary>
        /// Statuses are stored as ints, so (int)AuditStatus.待审 writes 0; changing a number changes
        /// what existing records mean.
        /// </summary>
        待审 = 0,
        审核通过 = 1,
        待审核 = 2,
        审核未通过 = 3,
        驳回 = 4,
        终止 = 5,
        草稿 = 6,
        待提交 = 7,
        打开 = 8,
        启动 = 9,
        作废 = 10,
        反审 = 11
    }

    public enum FlowWriteState
    {
        /// <summary>
        /// The later members take 1, 2 and 3 implicitly.
        /// </summary>
        审批 = 0,
        重新开始,
        回退上一级节点,
        终止
    }

    /// <summary>审批人类型（数值）与节点类型（名称，存于 StepAttrType）</summary>
    public enum StepType
    {
        user = 1,
        role = 2,
        department = 3,
        applicant = 6,
        uss = 9,
        sps = 10,
        /// <summary>
        /// start, node, end and cc (100–103) are compared and stored by name in StepAttrType
        /// through ToString, so renaming one changes stored values. The lower values are approver
        /// types cast from int.
        /// </summary>
        start = 100,
        node,
        end,
        cc
    }

    /// <summary>节点条件</summary>
    public class FieldFilter
    {
        public string Field { get; set; }
        public string Value { get; set; }
        public string FilterType { get; set; }
    }

    /// <summary>反审/撤回参数</summary>
    public class AntiData
    {
        public object Key { get; set; }
        public string StepId { get; set; }
        public string AuditReason { get; set; }
        public bool IsFlow { get; set; }
    }
}
