/*
 * Two string constants used by license models: a protocol identifier and a product name.
 */
namespace TorveLix.Core.Licensing;

/// <summary>授权模型共用的协议常量。</summary>
public static class SharedLicenseProtocol
{
    public const string SpruceOwnerV1 = "spruce-owner-v1";
    public const string Product = "Spruce";
}
