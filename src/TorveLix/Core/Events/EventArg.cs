// WorkFlowDb imports these namespaces; nothing in them is used yet
namespace TorveLix.Core.Events.EventArg
{
}
