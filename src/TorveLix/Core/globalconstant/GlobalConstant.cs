// ExtendFieldSearchExtensions imports this namespace; nothing in it is used yet
namespace TorveLix.Core.globalconstant
{
}
