/*
 * Carries one audit request for several records: their Ids, the AuditStatus to apply, an
 * AuditReason, an Attach value and a FlowWriteState.
 */
using System;
using System.Collections.Generic;
using TorveLix.Core.WorkFlow;

namespace TorveLix.Core.FormWorkFlow;

public class AuditParam
{
    public List<Guid> Ids { get; set; }
    public AuditStatus AuditStatus { get; set; }
    public string AuditReason { get; set; }
    public string Attach { get; set; }
    public FlowWriteState FlowWriteState { get; set; }
}
